/*
 * Entity for a partner account: name, master seed, printed serial prefix, and settings for
 * outgoing email, the SMS gateway, the RADIUS client and the domain, plus last-update audit
 * fields. The auth server, SMTP, SMS gateway and RADIUS credentials are plain string properties,
 * so any encoding of them is done by the code that reads or writes this class.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class Partner
    {
        public int Id { get; set; }
        public string Partner_Name { get; set; }
        public string Master_Seed { get; set; }
        public System.DateTime Last_Updated { get; set; }
        public string Last_Updated_By_First_Name { get; set; }
        public string Last_Updated_By_Last_Name { get; set; }
        public string Auth_Server_Login_Name { get; set; }
        public string Auth_Server_Login_Password { get; set; }
        public string Printed_Serial_Number_Prefix { get; set; }
        public Nullable<short> SMS_Gateway_Provider { get; set; }
        public string SMTP_Server { get; set; }
        public string SMTP_Server_Username { get; set; }
        public string SMTP_Server_Password { get; set; }
        public string Email_Subject { get; set; }
        public string Email_From_Name { get; set; }
        public string Email_From_Address { get; set; }
        public string Email_Body { get; set; }
        public Nullable<short> Email_Type { get; set; }
        public string Licensed_Options { get; set; }
        public string SMS_Sid { get; set; }
        public string SMS_Gateway_User_Name { get; set; }
        public string SMS_Gateway_Password { get; set; }
        public string SMS_Gateway_Provider_Specific1 { get; set; }
        public string SMS_Gateway_Provider_Specific2 { get; set; }
        /// <summary>
        /// Server and RADIUS client IP lists are each one string, so splitting them into addresses
        /// is left to the code that reads them.
        /// </summary>
        public string Server_IP_List { get; set; }
        public string Radius_Client_IP_List { get; set; }
        public string Radius_Secret { get; set; }
        public string Radius_Client_Port { get; set; }
        public string Radius_Client_Proxy { get; set; }
        public string Radius_Client_Proxy_Secret { get; set; }
        public string Domain_Name { get; set; }
    }
}
