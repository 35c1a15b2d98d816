/*
 * Holds one partner's SSO settings as plain settable properties with no logic of its own. Every
 * column except Id is nullable or a reference type, so any setting may be absent.
 */
using System;

namespace MfaDbEf6
{
    public partial class PartnerSSOSetting
    {
        public int Id { get; set; }
        public Nullable<int> Partner_Id { get; set; }
        /// <summary>
        /// The Allow_ flags are nullable shorts rather than bools, so callers decide how null and
        /// each number are read.
        /// </summary>
        public Nullable<short> Allow_Single_Factor { get; set; }
        public Nullable<short> Allow_SSO { get; set; }
        public string Logo_URL { get; set; }
        public Nullable<short> Allow_Change_Password { get; set; }
        public string SSO_PW { get; set; }
        public string SSO_Cert { get; set; }
        public string SSO_Cert_Public { get; set; }
        public Nullable<int> C2F_Auth_Engine { get; set; }
        public Nullable<int> C1F_Auth_Engine { get; set; }
        public string C2F_Endpoint { get; set; }
        public string C1F_Endpoint { get; set; }
    }
}
