/*
 * Holds the choices for one true-up report as an immutable value. The constructor takes every
 * setting at once and each property is get-only, so changing a setting means building a new
 * instance.
 */
namespace SyleLioClassLib.Services.TrueUpReport
{
    /// <summary>What a true-up report lists: which users, which of their columns, and the monthly fee a user.</summary>
    public class TrueUpReportSettings
    {
        /// <summary>
        /// The ten bool arguments sit side by side, so callers must pass them in exactly this
        /// order; the compiler cannot catch two swapped bools.
        /// </summary>
        public TrueUpReportSettings(bool includeNewUsers, bool includeExistingUsers, bool includeDisabledUsers, bool includeLoginName,
            bool includeUserRole, bool includeCreatedDate, bool includeLastLoginDate, bool includeUsername, bool includeDisabledDate,
            bool includeProratedMonths, decimal monthlyFee)
        {
            IncludeNewUsers = includeNewUsers;
            IncludeExistingUsers = includeExistingUsers;
            IncludeDisabledUsers = includeDisabledUsers;
            IncludeLoginName = includeLoginName;
            IncludeUserRole = includeUserRole;
            IncludeCreatedDate = includeCreatedDate;
            IncludeLastLoginDate = includeLastLoginDate;
            IncludeUsername = includeUsername;
            IncludeDisabledDate = includeDisabledDate;
            IncludeProratedMonths = includeProratedMonths;
            MonthlyFee = monthlyFee;
        }

        public bool IncludeNewUsers { get; }
        public bool IncludeExistingUsers { get; }
        public bool IncludeDisabledUsers { get; }
        public bool IncludeLoginName { get; }
        public bool IncludeUserRole { get; }
        public bool IncludeCreatedDate { get; }
        public bool IncludeLastLoginDate { get; }
        public bool IncludeUsername { get; }
        public bool IncludeDisabledDate { get; }
        public bool IncludeProratedMonths { get; }
        /// <summary>
        /// The fee is stored as given, and nothing here checks that it is zero or positive.
        /// </summary>
        public decimal MonthlyFee { get; }
    }
}
