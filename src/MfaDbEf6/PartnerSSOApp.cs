/*
 * Entity for an SSO application set up by a partner. It holds service provider login and logout
 * URLs, identity and service provider issuers, audience, assertion consumer and relay state
 * values, attribute pairs and an image URL. Nullable short codes give the subject type and source,
 * the allowed initiation and the app type.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class PartnerSSOApp
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int SSO_App_Id { get; set; }
        public string SSO_App_Name { get; set; }
        public Nullable<short> SSO_Subject_Type { get; set; }
        public Nullable<short> SSO_Subject_Source { get; set; }
        public string SSO_SP_Login_URL { get; set; }
        public string SSO_SP_Logout_URL { get; set; }
        public string SSO_Attribute_List_Value_Pairs { get; set; }
        public string SSO_IdP_Issuer { get; set; }
        public string SSO_SP_Issuer { get; set; }
        public string SSO_App_Image_URL { get; set; }
        public string SSO_Audience_URI { get; set; }
        public string SSO_Assertion_Consumer_Service_URL { get; set; }
        public string SSO_Relay_State { get; set; }
        /// <summary>
        /// The assertion lifetime is held as a string, so callers must parse it before use.
        /// </summary>
        public string SSO_Assertion_Time_Span_HH_MM_SS { get; set; }
        public Nullable<int> Stock_App_Id { get; set; }
        public Nullable<short> SSO_Allowable_Initiation { get; set; }
        public Nullable<short> SSO_App_Type { get; set; }
    }
}
