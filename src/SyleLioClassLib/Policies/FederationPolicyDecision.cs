using System;
using System.Collections.Generic;
using System.Data;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;

namespace SyleLioClassLib.Policies
{
    /// <summary>
    /// Decides whether a user may sign on to one of the tenant's SAML2 apps now: the access
    /// policies ([PartnerSSOAppsPolicies]) that cover the app ([PartnerSSOAppsPoliciesApps]) and
    /// apply to one of the user's roles ([PartnerUserSSO] with [PartnerSSORolesUsers]) are tried in
    /// turn; the first that lets the user in from the caller's address, on this day and at this
    /// time (in the session's time zone), allows it.
    /// </summary>
    public class FederationPolicyDecision
    {
        private readonly Connection _conn;
        private readonly TablePartnerUser _partnerUser;
        private readonly int _ssoAppId;
        private readonly string _callerIpAddress;
        private readonly string _timeZone;

        /// <summary>Why the last Evaluate denied the access (null when it allowed it).</summary>
        public string LastError { get; private set; }

        /// <summary>The last Evaluate's outcome.</summary>
        public FederationPolicyResult Result { get; private set; }

        public FederationPolicyDecision(Connection conn, TablePartnerUser partnerUser, int ssoAppId, string callerIpAddress,
            string timeZone, string apiKeyName, IpAddressData ipAddressData)
        {
            _conn = conn;
            _partnerUser = partnerUser;
            _ssoAppId = ssoAppId;
            _callerIpAddress = callerIpAddress;
            _timeZone = timeZone;
            Result = new FederationPolicyResult
            {
                PartnerId = partnerUser.PartnerId,
                PartnerUserId = partnerUser.Id,
                SsoAppId = ssoAppId,
                CallerIpAddress = ipAddressData != null ? ipAddressData.ToString() : callerIpAddress,
                ApiKeyName = apiKeyName
            };
        }

        /// <summary>True when one of the user's policies for the app allows the access now.</summary>
        public bool Evaluate(FederationInitiator initiator)
        {
            Result.Initiator = initiator.ToString();
            Result.Allowed = false;
            Result.PolicyId = null;
            Result.PolicyName = null;

            // the policies of the app that apply to the user's roles
            List<TablePartnerSSOAppsPolicies> policies = GetUserPoliciesForApp();
            if (policies.Count == 0)
            {
                return Deny("No access policy gives the user this application");
            }

            // the time of day in the session's time zone
            DateTime now = GetLocalTime();

            // the first policy that lets the user in decides
            string reason = null;
            foreach (TablePartnerSSOAppsPolicies policy in policies)
            {
                reason = CheckPolicy(policy, initiator, now);
                if (reason == null)
                {
                    LastError = null;
                    Result.Allowed = true;
                    Result.Reason = null;
                    Result.PolicyId = policy.Id;
                    Result.PolicyName = policy.AppPolicyName;
                    return true;
                }
            }
            return Deny(reason);
        }

        private bool Deny(string reason)
        {
            LastError = reason;
            Result.Reason = reason;
            return false;
        }

        /// <summary>Null when the policy allows the access, else why it does not.</summary>
        private string CheckPolicy(TablePartnerSSOAppsPolicies policy, FederationInitiator initiator, DateTime now)
        {
            // how the policy lets users start the app
            SSOAppsStartOptionsEnum startOption = (SSOAppsStartOptionsEnum)policy.PartnerUserIdentityType;
            if (startOption == SSOAppsStartOptionsEnum.ProviderInitiated && initiator == FederationInitiator.IdentityProvider)
            {
                return "Policy '" + policy.AppPolicyName + "' allows the application to be started by the service provider only";
            }
            if (startOption == SSOAppsStartOptionsEnum.IdpOnly && initiator == FederationInitiator.ServiceProvider)
            {
                return "Policy '" + policy.AppPolicyName + "' allows the application to be started from the identity provider only";
            }

            // the caller's address must start with one of the listed prefixes
            if (!string.IsNullOrWhiteSpace(policy.IPWhiteListPrefix) && !IsAddressListed(policy.IPWhiteListPrefix, _callerIpAddress))
            {
                return "Policy '" + policy.AppPolicyName + "' does not allow access from " + _callerIpAddress;
            }

            // the day's access type and hours
            short? accessType;
            string startTime;
            string endTime;
            GetDay(policy, now.DayOfWeek, out accessType, out startTime, out endTime);
            DaysAccessTypeEnum dayAccess = (DaysAccessTypeEnum)accessType.GetValueOrDefault((short)DaysAccessTypeEnum.AnyTimeAccess);
            if (dayAccess == DaysAccessTypeEnum.NoAccess)
            {
                return "Policy '" + policy.AppPolicyName + "' does not allow access on " + now.DayOfWeek;
            }
            if (dayAccess == DaysAccessTypeEnum.TimeRestrictedAccess)
            {
                TimeSpan start = ParseTime(startTime, TimeSpan.Zero);
                TimeSpan end = ParseTime(endTime, new TimeSpan(23, 59, 59));
                if (now.TimeOfDay < start || now.TimeOfDay > end)
                {
                    return "Policy '" + policy.AppPolicyName + "' allows access on " + now.DayOfWeek + " from " + startTime + " to " + endTime + " only";
                }
            }
            return null;
        }

        /// <summary>The tenant's policies that cover the app and are given to one of the user's roles.</summary>
        private List<TablePartnerSSOAppsPolicies> GetUserPoliciesForApp()
        {
            DataTable rows = _conn.Select(
                "SELECT DISTINCT p.* FROM [PartnerSSOAppsPolicies] p " +
                "JOIN [PartnerSSOAppsPoliciesApps] pa ON pa.[SSO Apps Policies Id]=p.[Id] " +
                "JOIN [PartnerUserSSO] us ON us.[App Policy Id]=p.[Id] " +
                "JOIN [PartnerSSORolesUsers] ru ON ru.[Role Id]=us.[Partner Group Id] " +
                "WHERE p.[Partner Id]=@p0 AND pa.[SSO App Id]=@p1 AND ru.[Partner User Id]=@p2 ORDER BY p.[Id]",
                _partnerUser.PartnerId, _ssoAppId, _partnerUser.Id);
            return RowMapper.All<TablePartnerSSOAppsPolicies>(rows);
        }

        /// <summary>Now in the session's time zone (the server's own when it names none or an unknown one).</summary>
        private DateTime GetLocalTime()
        {
            if (!string.IsNullOrEmpty(_timeZone))
            {
                try
                {
                    return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, _timeZone);
                }
                catch (TimeZoneNotFoundException)
                {
                }
                catch (InvalidTimeZoneException)
                {
                }
            }
            return DateTime.Now;
        }

        private static bool IsAddressListed(string prefixList, string address)
        {
            // prefixes are separated by commas, semicolons or blanks
            foreach (string prefix in prefixList.Split(new[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrEmpty(address) && address.StartsWith(prefix.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>"H:M" on a 24-hour clock (as the portal writes it); the fallback when it does not parse.</summary>
        private static TimeSpan ParseTime(string time, TimeSpan fallback)
        {
            string[] parts = (time ?? string.Empty).Split(':');
            int hours;
            int minutes;
            if (parts.Length == 2 && int.TryParse(parts[0], out hours) && int.TryParse(parts[1], out minutes))
            {
                return new TimeSpan(hours, minutes, 0);
            }
            return fallback;
        }

        private static void GetDay(TablePartnerSSOAppsPolicies policy, DayOfWeek day, out short? accessType, out string startTime, out string endTime)
        {
            // the three columns of the day
            switch (day)
            {
                case DayOfWeek.Monday:
                    accessType = policy.MondayAccessType;
                    startTime = policy.MondayStartTime;
                    endTime = policy.MondayEndTime;
                    break;
                case DayOfWeek.Tuesday:
                    accessType = policy.TuesdayAccessType;
                    startTime = policy.TuesdayStartTime;
                    endTime = policy.TuesdayEndTime;
                    break;
                case DayOfWeek.Wednesday:
                    accessType = policy.WednesdayAccessType;
                    startTime = policy.WednesdayStartTime;
                    endTime = policy.WednesdayEndTime;
                    break;
                case DayOfWeek.Thursday:
                    accessType = policy.ThursdayAccessType;
                    startTime = policy.ThursdayStartTime;
                    endTime = policy.ThursdayEndTime;
                    break;
                case DayOfWeek.Friday:
                    accessType = policy.FridayAccessType;
                    startTime = policy.FridayStartTime;
                    endTime = policy.FridayEndTime;
                    break;
                case DayOfWeek.Saturday:
                    accessType = policy.SaturdayAccessType;
                    startTime = policy.SaturdayStartTime;
                    endTime = policy.SaturdayEndTime;
                    break;
                default:
                    accessType = policy.SundayAccessType;
                    startTime = policy.SundayStartTime;
                    endTime = policy.SundayEndTime;
                    break;
            }
        }
    }
}
