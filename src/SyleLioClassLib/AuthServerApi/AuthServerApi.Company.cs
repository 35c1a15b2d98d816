using System.Collections.Generic;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib
{
    /// <summary>Enrolment of a new tenant (the portal's setup wizard).</summary>
    public partial class AuthServerApi
    {
        /// <summary>
        /// Adds a tenant with its settings (secrets kept by keyManagement's provider), its first
        /// user and that user's token of deviceType. The call is signed with the AuthServer login
        /// of the enrolling tenant, which must be allowed everything. administrator makes the user
        /// the new tenant's admin. Returns the licence tier (the licence type's id), the user's id,
        /// the new tenant's AuthServer login name and its id (customerId).
        /// </summary>
        public bool EnrollCompany(Connection conn, string partnerLoginName, string partnerLoginPassword, string companyName, string domainName,
            string firstName, string lastName, string loginName, string loginPassword, List<string> emails, string cellPhone, string deviceType,
            string licensedOptions, bool administrator, ref string licenseTier, ref string userId, ref string partnerAccountLoginName, ref string customerId,
            KeyProviderInfo keyManagement, MobileUsage mobileUsage)
        {
            // Only a tenant whose own login may call everything enrols tenants.
            TablePartner enrollingPartner = IsApiRequestAuthorized(conn, partnerLoginName, partnerLoginPassword, ApiPermissionsEnum.Everything, AuditAction.EnrollCompany);
            if (enrollingPartner == null)
            {
                return false;
            }
            if (companyName.IsNullOrEmpty() || domainName.IsNullOrEmpty())
            {
                return Audit(conn, AuditAction.EnrollCompany, Fail(AuditResultCode.Failure, "Tenant name or domain missing"), enrollingPartner, null, "Enrol tenant");
            }
            InterfacePartner partnerInterface = new InterfacePartner();
            if (partnerInterface.GetDomain(conn, domainName) != null)
            {
                return Audit(conn, AuditAction.EnrollCompany, Fail(AuditResultCode.Failure, "The domain is in use: " + domainName), enrollingPartner, null, "Enrol tenant");
            }

            // The tenant, its settings with the chosen key management and its SSO settings.
            TablePartner partner = new TablePartner
            {
                PartnerName = companyName,
                DomainName = domainName,
                PrintedSerialNumberPrefix = (domainName.Length < 4 ? "PRXF" : domainName.Substring(0, 4).ToUpperInvariant()) + "-",
                LicensedOptions = licensedOptions,
                LastUpdatedByFirstName = firstName,
                LastUpdatedByLastName = lastName
            };
            TablePartnerSettings settings = new InterfacePartnerSettings().GetDefaultSettings();
            settings.EncyptionType = (short)keyManagement.KeyProvider;
            TablePartnerSSOSettings ssoSettings = new InterfacePartnerSsoSettings().GetDefaultSettings(keyManagement, domainName);
            if (!partnerInterface.InsertPartner(conn, keyManagement, partner, settings, ssoSettings))
            {
                return Audit(conn, AuditAction.EnrollCompany, Fail(AuditResultCode.DatabaseError, partnerInterface.GetLastError()), enrollingPartner, null, "Enrol tenant");
            }

            // The first user with a token of the chosen kind.
            string deviceId = null;
            string singleUseStatus = null;
            string email = emails != null && emails.Count > 0 ? emails[0] : null;
            if (!EnrollUser(conn, partner, firstName, lastName, loginName, loginPassword, email, cellPhone, deviceType, null, null, null, null, null,
                    null, null, null, DeviceEnabledStatusEnum.Enabled, UserStatusEnum.Enabled, null, null, null, null, ref deviceId, 2, mobileUsage, null, null,
                    false, ref singleUseStatus, NotificationTransportEnum.Email))
            {
                return false;
            }
            TablePartnerUser user = LoadUser(conn, partner, loginName);
            if (administrator)
            {
                conn.Execute("UPDATE [PartnerUser] SET [Admin Privilege]='Y' WHERE [Id]=@p0", user.Id);
            }

            // What the caller is told of the new tenant.
            licenseTier = licensedOptions;
            userId = user.Id.ToString();
            partnerAccountLoginName = partner.AuthServerLoginName;
            customerId = partner.Id.ToString();
            return Audit(conn, AuditAction.EnrollCompany, true, partner, user, "Tenant enrolled " + companyName);
        }
    }
}
