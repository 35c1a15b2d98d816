/*
 * Holds one [Partner] row, a tenant's settings, with each property filled from the column whose
 * name, without spaces and underscores and with case ignored, is the same.
 */
using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [Partner] (a tenant).</summary>
    public partial class TablePartner
    {
        public int Id { get; set; }
        public string PartnerName { get; set; }
        public string MasterSeed { get; set; }
        /// <summary>
        /// This property is not nullable, so a NULL [Last Updated] column leaves it at
        /// DateTime.MinValue.
        /// </summary>
        public DateTime LastUpdated { get; set; }
        public string LastUpdatedByFirstName { get; set; }
        public string LastUpdatedByLastName { get; set; }
        public string AuthServerLoginName { get; set; }
        public string AuthServerLoginPassword { get; set; }
        public string PrintedSerialNumberPrefix { get; set; }
        public short? SMSGatewayProvider { get; set; }
        public string SMTPServer { get; set; }
        public string SMTPServerUsername { get; set; }
        public string SMTPServerPassword { get; set; }
        public string EmailSubject { get; set; }
        public string EmailFromName { get; set; }
        public string EmailFromAddress { get; set; }
        public string EmailBody { get; set; }
        public string LicensedOptions { get; set; }
        public string SMSSid { get; set; }
        public string SMSGatewayUserName { get; set; }
        /// <summary>
        /// This property and SMSGatewayUserName reduce to the same matching name in RowMapper,
        /// which keeps only one property for each name. Because this one only reads and writes
        /// SMSGatewayUserName, either choice fills and saves the same value, and callers may use
        /// either spelling.
        /// </summary>
        public string SMSGatewayUsername
        {
            get
            {
                return SMSGatewayUserName;
            }
            set
            {
                SMSGatewayUserName = value;
            }
        }
        public string SMSGatewayPassword { get; set; }
        public string SMSGatewayProviderSpecific1 { get; set; }
        public string SMSGatewayProviderSpecific2 { get; set; }
        public string DomainName { get; set; }
        /// <summary>The addresses a tenant's API calls may come from, one a line (empty: any).</summary>
        public string ServerIPList { get; set; }
        /// <summary>The second factors the portal's login offers the tenant's admins, comma-separated (SENDSMS, PUSHAPP ...; NONE: none).</summary>
        public string RadiusClientIPList { get; set; }
    }
}
