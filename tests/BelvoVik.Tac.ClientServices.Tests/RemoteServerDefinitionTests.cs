using BelvoVik.Tac.Configuration.Objects.Applications;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Tests
{
    public class RemoteServerDefinitionTests
    {
        [Theory]
        [InlineData("server.example.com:443", RemoteServerDefinitionType.SingleHostNamePort, "RemoteServerDefinition {server.example.com:443}", null, null)]
        [InlineData("10.0.0.5:8000-8010", RemoteServerDefinitionType.SingleIpPortRange, "RemoteServerDefinition {10.0.0.5:8000-8010}", "10.0.0.5", "10.0.0.5")]
        [InlineData("192.168.1.0/255.255.255.0:22", RemoteServerDefinitionType.IpRangePort, "RemoteServerDefinition {192.168.1.0/255.255.255.0:22}", "192.168.1.0", "192.168.1.255")]
        [InlineData("localhost:80-90", RemoteServerDefinitionType.SingleHostNamePortRange, "RemoteServerDefinition {localhost:80-90}", null, null)]
        public void ParseGivesTypePartsAndAddressRange(string source, RemoteServerDefinitionType type, string text, string start, string end)
        {
            RemoteServerDefinition definition = RemoteServerDefinition.Parse(source);

            Assert.Equal(type, definition.Type);
            Assert.Equal(text, definition.ToString());
            Assert.Equal(start, definition.IpAddressStart?.ToString());
            Assert.Equal(end, definition.IpAddressEnd?.ToString());
            Assert.Equal(start != null, definition.IsIpDefinition);
            Assert.Equal(start == null, definition.IsHostNameDefinition);
        }

        [Theory]
        [InlineData("")]
        [InlineData("server.example.com")]
        [InlineData("server.example.com:0")]
        [InlineData("10.0.0.5:8010-8000")]
        [InlineData("10.0.0.256:80")]
        [InlineData("192.168.1.0/255.255.255.256:22")]
        public void ParseRefusesWhatIsNoDefinition(string source)
        {
            Assert.Null(RemoteServerDefinition.Parse(source));
        }
    }
}
