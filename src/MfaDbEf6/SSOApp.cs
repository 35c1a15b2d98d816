/*
 * Holds one SSO app definition with its default identity-provider and service-provider settings as
 * plain properties. Partner_Id and Stock_App_Id are both nullable, so an app may exist without
 * either link. The type has no logic of its own.
 */
using System;

namespace MfaDbEf6
{
    public partial class SSOApp
    {
        public int Id { get; set; }
        public string SSO_App_Name { get; set; }
        public string SSO_IdP_Issuer { get; set; }
        public Nullable<int> Partner_Id { get; set; }
        /// <summary>
        /// The short-valued fields hold coded settings, and this type neither defines nor checks
        /// their values.
        /// </summary>
        public Nullable<short> SSO_Default_Subject_Type { get; set; }
        public Nullable<short> SSO_Default_Subject_Source { get; set; }
        public string SSO_Default_SP_Login_URL { get; set; }
        public string SSO_Default_SP_Logout_URL { get; set; }
        public string SSO_Default_Attribute_List_Value_Pairs { get; set; }
        public string SSO_Default_SP_Issuer { get; set; }
        public string SSO_App_Image_URL { get; set; }
        public Nullable<int> Stock_App_Id { get; set; }
        public string SSO_Default_Audience_URI { get; set; }
        public string SSO_Default_Assertion_Consumer_Service_URL { get; set; }
        public string SSO_Default_Relay_State { get; set; }
        public Nullable<short> SSO_Default_Allowable_Initiation { get; set; }
        /// <summary>
        /// Despite the HH_MM_SS in its name, this is a plain string, so parsing it and enforcing
        /// its format are left to the code that reads it.
        /// </summary>
        public string SSO_Default_Assertion_Time_Span_HH_MM_SS { get; set; }
        public Nullable<short> SSO_App_Type { get; set; }
    }
}
