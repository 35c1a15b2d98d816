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

        /// <summary>The address as text: an IPv6 one (IPv4 mapped into IPv6 as IPv4), else IPv4.</summary>
        public IpAddressData(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return;
            }

            IPAddress ip;
            if (IPAddress.TryParse(address.Trim(), out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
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

        /// <summary>The IPv4 address, else the IPv6 one.</summary>
        public override string ToString()
        {
            return IPv4 ?? IPv6 ?? string.Empty;
        }
    }
}
