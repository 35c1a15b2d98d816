using System;
using System.Net;

namespace SyleLioClassLib
{
    public static partial class Util
    {
        /// <summary>
        /// True when the client address is in the allow-list: entries separated by lines, commas, semicolons or
        /// spaces, each an address ("10.1.2.3") or a network in CIDR form ("10.1.0.0/16").
        /// </summary>
        public static bool ValidateClientIp(string ipList, string clientIp)
        {
            IPAddress client;
            if (string.IsNullOrEmpty(ipList) || !IPAddress.TryParse((clientIp ?? string.Empty).Trim(), out client))
            {
                return false;
            }

            foreach (string entry in ipList.Split(new[] { '\r', '\n', ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // the entry's address and the number of leading bits that must match (all of them without a prefix)
                string[] parts = entry.Split('/');
                IPAddress network;
                if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out network) || network.AddressFamily != client.AddressFamily)
                {
                    continue;
                }
                byte[] networkBytes = network.GetAddressBytes();
                byte[] clientBytes = client.GetAddressBytes();
                int prefixLength = networkBytes.Length * 8;
                if (parts.Length == 2 && (!int.TryParse(parts[1], out prefixLength) || prefixLength < 0 || prefixLength > networkBytes.Length * 8))
                {
                    continue;
                }

                // compare whole bytes, then the bits left in the last one
                bool matches = true;
                for (int bit = 0; bit < prefixLength && matches; bit += 8)
                {
                    int bitsInByte = Math.Min(8, prefixLength - bit);
                    int mask = (0xFF << (8 - bitsInByte)) & 0xFF;
                    matches = (networkBytes[bit / 8] & mask) == (clientBytes[bit / 8] & mask);
                }
                if (matches)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
