using System.Net;
using System.Net.Sockets;

namespace SyleLioClassLib.Models
{
    /// <summary>The caller's address, split into the IPv4 and IPv6 audit columns.</summary>
    public class IpAddressData
    {
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }

        public IpAddressData()
        {
        }

        public IpAddressData(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return;
            }

            if (IPAddress.TryParse(address.Trim(), out IPAddress ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (ip.IsIPv4MappedToIPv6)
                {
                    IPv4 = ip.MapToIPv4().ToString();
                }
                else
                {
                    IPv6 = ip.ToString();
                }
            }
            else
            {
                IPv4 = address.Trim();
            }
        }

        public override string ToString()
        {
            return IPv4 ?? IPv6 ?? string.Empty;
        }
    }
}
