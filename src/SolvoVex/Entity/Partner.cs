/*
 * Loads partner site configuration rows and checks each lookup against the address of the
 * connecting server. The lookups that return a Partner store the caller's connectedServerIp on it
 * and check that address against the ServerIpList column. Only when the check passes do they load
 * PartnerSettings and return the partner; a failed check returns null, just as a missing row does.
 * ServerIpList holds newline-separated entries, each either a CIDR range or a plain address
 * prefix.
 */
using Microsoft.EntityFrameworkCore;
using SolvoVex.Constant;
using SolvoVex.Context;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Net;

namespace SolvoVex.Entity
{
    /// <summary>
    /// 
    /// PARTNERS
    /// Site configurations
    /// 
    /// </summary>
    public class Partner
    {
        /// <summary>
        /// Not stored in the database; each lookup sets it just before IsValidIp reads it.
        /// </summary>
        [NotMapped]
        public string ConnectedServerIp { get; set; }

        /// <summary>
        /// Filled only by LoadSettings, so a Partner obtained any other way has null here until
        /// LoadSettings is called.
        /// </summary>
        [NotMapped]
        public PartnerSettings Settings { get; private set; }

        public void LoadSettings(SolvoVexContext db)
        { 
            Settings = PartnerSettings.GetByPartnerId(db, Id);
        }

        /// <summary>
        /// Returns null both when no PartnerName matches and when ConnectedServerIp fails the
        /// ServerIpList check.
        /// </summary>
        public static Partner GetByName(SolvoVexContext db, string name, string connectedServerIp = null)
        {
            var partner = db.Partner.FirstOrDefault(partner => partner.PartnerName == name);

            if (partner != null)
            {
                partner.ConnectedServerIp = connectedServerIp;
                if (partner.IsValidIp())
                {
                    partner.LoadSettings(db);

                    return partner;
                }
            }

            return null;
        }

        /// <summary>
        /// Follows the same steps as GetByName, keyed on DomainName instead.
        /// </summary>
        public static Partner GetByDomainName(SolvoVexContext db, string domainName, string connectedServerIp = null)
        {
            var partner = db.Partner.FirstOrDefault(partner => partner.DomainName == domainName);

            if (partner != null)
            {
                partner.ConnectedServerIp = connectedServerIp;
                if (partner.IsValidIp())
                {
                    partner.LoadSettings(db);

                    return partner;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first matching Id, or -1 when no partner has this domain name. Only the Id
        /// is read, so no IP check or settings load happens here.
        /// </summary>
        public static int GetIdByDomainName(SolvoVexContext db, string domainName, string connectedServerIp = null)
        {
            var partners = db.Partner.Where(partner => partner.DomainName == domainName);
            if (partners.Any())
            {
                return partners.Select(partner => partner.Id).First();
            }

            return -1;
        }

        /// <summary>
        /// Method to get a Partner based on Login Name and Login Password.
        /// </summary>
        public static Partner GetByLoginNameAndKey(SolvoVexContext db, string loginName, string loginPassword, string ConnectedServerIp = null)
        {
           // PartnerApi holds the access login and key. The row matching both is joined to its
           // Partner on PartnerId, and the first result is taken.
           Partner partner = db.PartnerApi
                        .Where(api => api.AccessLogin == loginName && api.AccessKey == loginPassword)
                        .Join(db.Partner,
                            api => api.PartnerId,
                            partner => partner.Id,
                            (api, partner) => partner)
                        .FirstOrDefault();
            
            if (partner != null)
            {
                partner.ConnectedServerIp = ConnectedServerIp;
                if (partner.IsValidIp())
                {
                    partner.LoadSettings(db);
                    return partner;
                }
            }

            return null;
        }

        public static Partner GetById(SolvoVexContext db, int partnerId, string ConnectedServerIp = null)
        {
            Partner partner = db.Partner.FirstOrDefault(partner => partner.Id == partnerId);
            
            if (partner != null) 
            {
                partner.ConnectedServerIp = ConnectedServerIp;
                if (partner.IsValidIp())
                {
                    partner.LoadSettings(db);
                    return partner;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true when ConnectedServerIp matches at least one ServerIpList entry, either as a
        /// CIDR range or as a prefix that ends on an address separator.
        /// </summary>
        private bool IsValidIp()
        {
            // An empty list means no restriction, so any caller passes, even one with no address.
            if (String.IsNullOrEmpty(ServerIpList))
                return true;

            // Once a list exists, a caller with no address is rejected.
            if (String.IsNullOrEmpty(ConnectedServerIp))
                return false;

            // Entries are split on newlines. Carriage returns and surrounding spaces are stripped,
            // and blank entries are skipped.
            string[] ips = ServerIpList.Split('\n');
            for (int i = 0; i < ips.Length; i++)
            {
                ips[i] = ips[i].Replace("\r", "");
                ips[i] = ips[i].Replace("\n", "");
                ips[i] = ips[i].Trim();

                if (!String.IsNullOrEmpty(ips[i]))
                {
                    // IPAddress.Parse of the entry or of ConnectedServerIp, or int.Parse of the
                    // prefix length, can throw. The catch moves to the next entry, so that entry
                    // is not tried as a prefix either.
                    try
                    {
                        bool isValid = IsIpInCidrRange(ConnectedServerIp, ips[i]);
                        if (isValid)
                        { 
                            return true;
                        }                        
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    string ip = ips[i];
                    if (ConnectedServerIp.StartsWith(ip, StringComparison.Ordinal))
                    {
                        int length = ip.Length;
                        if (ConnectedServerIp.Length == length
                            || ip.EndsWith(".") || ip.EndsWith(":")
                            || ConnectedServerIp[length] == '.' || ConnectedServerIp[length] == ':')
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the network bits of ipAddress with a range written as "address/length". Returns
        /// false for empty input, a part count other than two after splitting on '/', or mismatched
        /// address families.
        /// </summary>
        private static bool IsIpInCidrRange(string ipAddress, string cidrMask)
        {
            if (String.IsNullOrEmpty(ipAddress) || String.IsNullOrEmpty(cidrMask))
            {
                return false;
            }

            String[] parts = cidrMask.Split('/');
            if (parts.Length != 2)
            {
                return false;
            }

            // Length 0 matches everything. It is handled here because C# masks an int shift count
            // to five bits, so -1 << 32 would equal -1, a full mask instead of an empty one.
            if (parts[1].Equals("0"))
            {
                return true;
            }

            // retrieving network-bits of incoming ip-address, by performing bitwise AND between the netaddress and its netmask
            var netAddress = IPAddress.Parse(parts[0]);
            var parsedIpAddress = IPAddress.Parse(ipAddress);
            if (netAddress.AddressFamily != parsedIpAddress.AddressFamily)
            {
                return false;
            }
            // Only the first four address bytes are read into an int in host byte order, so for
            // IPv6 only the leading 32 bits take part.
            var netToMatch = BitConverter.ToInt32(netAddress.GetAddressBytes(), 0);
            var ipAddressToMatch = BitConverter.ToInt32(parsedIpAddress.GetAddressBytes(), 0);
            var subnetMask = IPAddress.HostToNetworkOrder(-1 << (32 - int.Parse(parts[1])));

            return (ipAddressToMatch & subnetMask) == (netToMatch & subnetMask);
        }

        public int Id { get; set; }
        public string PartnerName { get; set; }
        public string MasterSeed { get; set; }
        public DateTime LastUpdated { get; set; }
        public string LastUpdatedByFirstName { get; set; }
        public string LastUpdatedByLastName { get; set; }
        public string AuthServerLoginName { get; set; }
        public string AuthServerLoginPassword { get; set; }
        public string PrintedSerialNumberPrefix { get; set; }
        public short? SmsGatewayProvider { get; set; }
        public string SmtpServer { get; set; }
        public string SmtpServerUsername { get; set; }
        public string SmtpServerPassword { get; set; }
        public string LicensedOptions { get; set; }
        public string SmsSid { get; set; }
        public string SmsGatewayUserName { get; set; }
        public string SmsGatewayPassword { get; set; }
        public string SmsGatewayProviderSpecific1 { get; set; }
        public string SmsGatewayProviderSpecific2 { get; set; }
        /// <summary>
        /// Holds the newline-separated CIDR ranges or address prefixes that IsValidIp reads; null
        /// or empty lets every connected server through.
        /// </summary>
        public string ServerIpList { get; set; }
        public string RadiusClientIpList { get; set; }
        public string RadiusSecret { get; set; }
        public string RadiusClientPort { get; set; }
        public string RadiusClientProxy { get; set; }
        public string RadiusClientProxySecret { get; set; }
        public string DomainName { get; set; }
    }
}
