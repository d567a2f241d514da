using System.Configuration;

namespace BelvoVik.Tac.ClientServices.HostCore.Config
{
    /// <summary>
    /// One URL binding: &lt;add protocol="http" host="localhost" port="8731" /&gt;.
    /// </summary>
    public class BindingConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("protocol", DefaultValue = "http")]
        public string Protocol
        {
            get { return (string)this["protocol"]; }
        }

        [ConfigurationProperty("host", IsRequired = true)]
        public string Host
        {
            get { return (string)this["host"]; }
        }

        [ConfigurationProperty("port", IsRequired = true)]
        public int Port
        {
            get { return (int)this["port"]; }
        }

        /// <summary>
        /// Gets the binding as an HttpListener prefix.
        /// </summary>
        public override string ToString()
        {
            return Protocol + "://" + Host + ":" + Port + "/";
        }
    }
}
