/*
 * Holds a tenant's app access policy: a name, a user identity type, a start time, an end time and
 * an access type for each weekday, an IP prefix list, and a single-factor setting.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerSsoappsPolicies
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string AppPolicyName { get; set; }
        public short? PartnerUserIdentityType { get; set; }
        /// <summary>
        /// Each day has its own start, end and access type; the times are strings and must be
        /// parsed to compare with a clock.
        /// </summary>
        public string MondayStartTime { get; set; }
        public string MondayEndTime { get; set; }
        public string TuesdayStartTime { get; set; }
        public string TuesdayEndTime { get; set; }
        public string WednesdayStartTime { get; set; }
        public string WednesdayEndTime { get; set; }
        public string ThursdayStartTime { get; set; }
        public string ThursdayEndTime { get; set; }
        public string FridayStartTime { get; set; }
        public string FridayEndTime { get; set; }
        public string SaturdayStartTime { get; set; }
        public string SaturdayEndTime { get; set; }
        public string SundayStartTime { get; set; }
        public string SundayEndTime { get; set; }
        public string IpWhiteListPrefix { get; set; }
        /// <summary>
        /// A string here, whereas PartnerSsosettings keeps AllowSingleFactor as short?, so
        /// comparing the two needs a conversion.
        /// </summary>
        public string AllowSingleFactor { get; set; }
        /// <summary>
        /// One nullable short per weekday; null means no access type is set for that day.
        /// </summary>
        public short? MondayAccessType { get; set; }
        public short? TuesdayAccessType { get; set; }
        public short? WednesdayAccessType { get; set; }
        public short? ThursdayAccessType { get; set; }
        public short? FridayAccessType { get; set; }
        public short? SaturdayAccessType { get; set; }
        public short? SundayAccessType { get; set; }
    }
}
