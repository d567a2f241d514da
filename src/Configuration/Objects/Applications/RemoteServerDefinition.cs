/*
 * Turns text of the form "host:port" into an immutable remote server definition, where the host
 * part is a dotted-quad address, an address with a dotted-quad mask ("a/m") or a host name, and
 * the port part is one port or an "a-b" range. Parse checks the text and picks a
 * RemoteServerDefinitionType, then the constructor stores the parts and, for address forms,
 * derives the first and last address of the masked network. The type then drives
 * IsHostNameDefinition, IsIpDefinition and the ToString format. Every invalid input makes Parse
 * return null rather than throw.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace BelvoVik.Tac.Configuration.Objects.Applications
{
    public class RemoteServerDefinition
    {
        private readonly RemoteServerDefinitionType _type;

        private static readonly Regex IpAddressMatch = new Regex(@"^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$",
            RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Singleline);

        /// <summary>
        /// The lookahead limits the whole name to 1 to 253 characters; it is either one label or
        /// dotted labels ending in an alphabetic label of 2 to 63 letters, and no label starts or
        /// ends with a hyphen.
        /// </summary>
        private static readonly Regex HostNameMatch = new Regex(@"(?=^.{1,253}$)(^(((?!-)[a-zA-Z0-9-]{1,63}(?<!-))|((?!-)[a-zA-Z0-9-]{1,63}(?<!-)\.)+[a-zA-Z]{2,63})$)",
            RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Singleline);

        /// <summary>
        /// All-ones mask used when no subnet is given, so the start and end addresses both equal
        /// the address itself.
        /// </summary>
        private static readonly IPAddress Subnet255 = IPAddress.Parse("255.255.255.255");

        public RemoteServerDefinition(RemoteServerDefinitionType type, string hostName, IPAddress ipAddress, IPAddress subnet,
            ushort portStart,ushort portEnd)
        {
            HostName = hostName;
            IpAddress = ipAddress;
            PortEnd = portEnd;
            PortStart = portStart;
            Subnet = subnet;
            _type = type;

            if (ipAddress != null)
            {
                // A single address is the network of the single address mask
                byte[] address = ipAddress.GetAddressBytes();
                // Mask bytes are indexed by address position, so the mask needs at least as many
                // bytes as the address.
                byte[] mask = (subnet ?? Subnet255).GetAddressBytes();
                byte[] start = new byte[address.Length];
                byte[] end = new byte[address.Length];
                for (int i = 0; i < address.Length; i++)
                {
                    start[i] = (byte)(address[i] & mask[i]);
                    end[i] = (byte)(start[i] | ~mask[i]);
                }

                IpAddressStart = new IPAddress(start);
                IpAddressEnd = new IPAddress(end);
            }
        }

        public String HostName { get; private set; }

        public IPAddress IpAddress { get; private set; }

        public IPAddress IpAddressStart { get; private set; }

        public IPAddress IpAddressEnd { get; private set; }

        public ushort PortEnd { get; private set; }

        public ushort PortStart { get; private set; }

        public IPAddress Subnet { get; private set; }

        public RemoteServerDefinitionType Type { get { return _type; } }

        /// <summary>
        /// A None definition is neither a host-name nor an IP definition.
        /// </summary>
        public bool IsHostNameDefinition
        {
            get
            {
                return Type == RemoteServerDefinitionType.SingleHostNamePort ||
                       Type == RemoteServerDefinitionType.SingleHostNamePortRange;
            }
        }

        public bool IsIpDefinition
        {
            get
            {
                return Type == RemoteServerDefinitionType.IpRangePort || Type == RemoteServerDefinitionType.IpRangePortRange ||
                       Type == RemoteServerDefinitionType.SingleIpPort ||
                       Type == RemoteServerDefinitionType.SingleIpPortRange;
            }
        }

        public static RemoteServerDefinition Parse(String source)
        {
            if (String.IsNullOrEmpty(source))
            {
                return null;
            }
            // Empty entries are dropped, so "web::80" still yields two items, while text with more
            // than one colon yields more than two items and is rejected.
            String[] items = source.Split(new[] {':'}, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length != 2)
            {
                return null;
            }
            if (String.IsNullOrEmpty(items[0]))
            {
                return null;
            }
            String hostName = null;
            IPAddress ipAddress = null;
            IPAddress subnet = null;
            ushort start;
            ushort end = 0;
            RemoteServerDefinitionType type;
            // With exactly one slash both sides must be dotted quads; text with two or more
            // slashes falls to the else branch, where neither pattern allows a slash.
            String[] ipPattern = items[0].Split(new[] {'/'});
            if (ipPattern.Length == 2)
            {
                if (!IpAddressMatch.IsMatch(ipPattern[0]) || !IpAddressMatch.IsMatch(ipPattern[1]))
                {
                    return null;
                }
                if (!IPAddress.TryParse(ipPattern[0], out ipAddress) ||
                    !IPAddress.TryParse(ipPattern[1], out subnet))
                {
                    return null;
                }
                type = RemoteServerDefinitionType.IpRangePort;
            }
            else
            {
                // A dotted quad never matches the host pattern because its last label is numeric,
                // and the host-name branch is tested first when choosing the type; host names
                // leave ipAddress null, so no range is derived.
                bool hostMatch = HostNameMatch.IsMatch(items[0]);
                bool ipMatch = IpAddressMatch.IsMatch(items[0]);
                if (!ipMatch && !hostMatch)
                {
                    return null;
                }
                if (ipMatch)
                {
                    if (!IPAddress.TryParse(items[0], out ipAddress))
                    {
                        return null;
                    }
                }
                if (hostMatch)
                {
                    type = RemoteServerDefinitionType.SingleHostNamePort;
                    hostName = items[0];
                }
                else
                {
                    type = RemoteServerDefinitionType.SingleIpPort;
                }
            }
            // "8000-8010" splits into two ports, while "1-2-3" splits into three parts, falls to
            // the single-port branch and fails to parse there.
            String[] portPattern = items[1].Split(new[] {'-'});
            if (portPattern.Length == 2)
            {
                if (!ushort.TryParse(portPattern[0], out start) ||
                    !ushort.TryParse(portPattern[1], out end))
                {
                    return null;
                }
                // Zero is never accepted and equal bounds are allowed, so "80-80" is a valid
                // one-port range but "90-80" is rejected.
                if (end < start || end == 0 || start == 0)
                {
                    return null;
                }
                // Each single-port type is promoted to its range counterpart.
                if (type == RemoteServerDefinitionType.IpRangePort)
                {
                    type = RemoteServerDefinitionType.IpRangePortRange;
                }
                else if (type == RemoteServerDefinitionType.SingleHostNamePort)
                {
                    type = RemoteServerDefinitionType.SingleHostNamePortRange;
                }
                else if (type == RemoteServerDefinitionType.SingleIpPort)
                {
                    type = RemoteServerDefinitionType.SingleIpPortRange;
                }
            }
            else
            {
                // A single port must be 1 to 65535, and PortEnd stays 0 for these definitions.
                if (!ushort.TryParse(items[1], out start) || start == 0)
                {
                    return null;
                }
            }
            return new RemoteServerDefinition(type, hostName, ipAddress, subnet, start, end);
        }

        public override String ToString()
        {
            switch (_type)
            {
                case RemoteServerDefinitionType.None:
                    return "RemoteServerDefinition {N/A}";
                case RemoteServerDefinitionType.SingleIpPort:
                    return "RemoteServerDefinition {" + this.IpAddress?.ToString() + ":" + this.PortStart.ToString() + "}";
                case RemoteServerDefinitionType.SingleHostNamePort:
                    return "RemoteServerDefinition {" + this.HostName + ":" + this.PortStart.ToString() + "}";
                case RemoteServerDefinitionType.SingleIpPortRange:
                    return "RemoteServerDefinition {" + this.IpAddress?.ToString() + ":" + this.PortStart.ToString() + "-" + this.PortEnd.ToString() + "}";
                case RemoteServerDefinitionType.SingleHostNamePortRange:
                    return "RemoteServerDefinition {" + this.HostName + ":" + this.PortStart.ToString() + "-" + this.PortEnd.ToString() + "}";
                case RemoteServerDefinitionType.IpRangePort:
                    return "RemoteServerDefinition {" + this.IpAddress?.ToString() + "/" + this.Subnet?.ToString() + ":" + this.PortStart.ToString() + "}";
                case RemoteServerDefinitionType.IpRangePortRange:
                    return "RemoteServerDefinition {" + this.IpAddress?.ToString() + "/" + this.Subnet?.ToString() + ":" + this.PortStart.ToString() + "-" + this.PortEnd.ToString() + "}";
            }
            // Any type value without a case above falls back to the type name from
            // object.ToString.
            return base.ToString();
        }
    }
}
