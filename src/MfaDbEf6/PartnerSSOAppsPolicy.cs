/*
 * Entity for a partner's SSO access policy. For each weekday it holds a start time, an end time
 * and a nullable access type code. It also holds an IP white-list prefix, a single-factor setting
 * and a user identity type. Start and end times are strings, so comparing them with a clock time
 * means parsing them first, and a null value leaves that day's window unset.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class PartnerSSOAppsPolicy
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public string App_Policy_Name { get; set; }
        public Nullable<short> Partner_User_Identity_Type { get; set; }
        public string Monday_Start_Time { get; set; }
        public string Monday_End_Time { get; set; }
        public string Tuesday_Start_Time { get; set; }
        public string Tuesday_End_Time { get; set; }
        public string Wednesday_Start_Time { get; set; }
        public string Wednesday_End_Time { get; set; }
        public string Thursday_Start_Time { get; set; }
        public string Thursday_End_Time { get; set; }
        public string Friday_Start_Time { get; set; }
        public string Friday_End_Time { get; set; }
        public string Saturday_Start_Time { get; set; }
        public string Saturday_End_Time { get; set; }
        public string Sunday_Start_Time { get; set; }
        public string Sunday_End_Time { get; set; }
        public string IP_White_List_Prefix { get; set; }
        public string Allow_Single_Factor { get; set; }
        /// <summary>
        /// Access type codes follow the time pairs in the same day order, Monday through Sunday,
        /// one per day.
        /// </summary>
        public Nullable<short> Monday_Access_Type { get; set; }
        public Nullable<short> Tuesday_Access_Type { get; set; }
        public Nullable<short> Wednesday_Access_Type { get; set; }
        public Nullable<short> Thursday_Access_Type { get; set; }
        public Nullable<short> Friday_Access_Type { get; set; }
        public Nullable<short> Saturday_Access_Type { get; set; }
        public Nullable<short> Sunday_Access_Type { get; set; }
    }
}
