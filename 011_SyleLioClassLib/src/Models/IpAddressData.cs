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
                return;
            if (IPAddress.TryParse(address.Trim(), out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (ip.IsIPv4MappedToIPv6)
                    IPv4 = ip.MapToIPv4().ToString();
                else
                    IPv6 = ip.ToString();
            }
            else
            {
                IPv4 = address.Trim();
            }
        }

        public override string ToString() => IPv4 ?? IPv6 ?? string.Empty;
    }

    /// <summary>One audit row as the event-log sync hands it out.</summary>
    public class EventLogRecord
    {
        public int RecordId { get; set; }
        public int EventId { get; set; }
        public string DateTime { get; set; }
        public int Severity { get; set; }
        public int ResultCode { get; set; }
        public int Type { get; set; }
        public string Message { get; set; }
        public int? PartnerUserId { get; set; }
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }
    }
}
