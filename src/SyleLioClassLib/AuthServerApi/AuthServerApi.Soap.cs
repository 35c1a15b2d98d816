using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib
{
    /// <summary>
    /// The forms of the AuthServer API only its SOAP doors call (AuthServerAPISOA, PribeRio,
    /// DalriTra, EvbeVan, DirectorySyncServiceLib, EventLogSyncServiceLib).
    /// </summary>
    public partial class AuthServerApi
    {
        /// <summary>What an enrolment asks for: EnrollUser's options (0 user, 1 token, 2 both).</summary>
        public enum EnrollApiRequestType
        {
            Optional = 0,
            DeviceOnly = 1,
            UserAndDevice = 2
        }

        /// <summary>An audit row of no tenant, on a connection of its own.</summary>
        public void WriteAuditRecord(AuditAction action, AuditResultCode code, AuditSeverity severity, AuditType type, string message)
        {
            WriteAuditRecord(action, code, severity, type, message, -1, -1);
        }

        /// <summary>An audit row of the tenant, on a connection of its own.</summary>
        public void WriteAuditRecord(AuditAction action, AuditResultCode code, AuditSeverity severity, AuditType type, string message, int partnerId)
        {
            WriteAuditRecord(action, code, severity, type, message, partnerId, -1);
        }

        /// <summary>The session token check by the token alone (any user of the tenant).</summary>
        public bool IsSessionTokenValidBySessionTokenId(Connection conn, TablePartner partner, string token, string ipAddress)
        {
            return IsSessionTokenValidBySessionTokenId(conn, partner, null, token, ipAddress);
        }

        /// <summary>
        /// Opens a transaction for the user to approve ([PartnerUserTransaction], Approved null)
        /// with a new 6-digit approval code, and sends the user the message with the code by SMS
        /// and/or e-mail. UpdateTransactionStatus later approves or denies it.
        /// </summary>
        public TablePartnerUserTransaction CreateTransaction(Connection conn, string loginName, string password, string userLogin, string message,
            string referenceCode, bool sendSms, bool sendEmail)
        {
            TablePartner partner = IsApiRequestAuthorized(conn, loginName, password, ApiPermissionsEnum.TransactionProcessing, AuditAction.TransactionStatus);
            if (partner == null)
            {
                return null;
            }

            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                Audit(conn, AuditAction.TransactionStatus, false, partner, null, "Create transaction");
                return null;
            }

            // the transaction with its approval code
            string code = RandomDigits(6);
            int id = conn.Insert("INSERT INTO [PartnerUserTransaction] ([Partner Id],[Partner User Id],[Transaction Date],[Approval Code],[Transaction Reference Code],[Message]) VALUES (@p0,@p1,NOW(),@p2,@p3,@p4)",
                partner.Id, user.Id, code, referenceCode, message);
            // the message with the code, by SMS and/or e-mail
            string text = (message + " Approval code: " + code).Trim();
            bool sent = true;
            if (sendSms)
            {
                sent &= SendSms(partner, user.CellPhone, text);
            }

            if (sendEmail)
            {
                sent &= SendEmail(partner.EmailFromAddress, partner.EmailFromName, user.Email, "Transaction " + referenceCode, text, false);
            }

            if (!sent)
            {
                AuditResultCode failure = AuditResultCode.EmailSendError;
                if (sendSms)
                {
                    failure = AuditResultCode.SMSSendError;
                }
                Fail(failure, "The transaction message could not be sent");
            }

            Audit(conn, AuditAction.TransactionStatus, sent, partner, user, "Transaction created " + referenceCode);
            return RowMapper.First<TablePartnerUserTransaction>(conn.Select("SELECT * FROM [PartnerUserTransaction] WHERE [Id]=@p0", id));
        }

        /// <summary>The origins ([FIDOFacetList].[Facet App]) the tenant trusts for a U2F app id.</summary>
        public List<string> GetU2FFacetList(Connection conn, string loginName, string password, string appId)
        {
            TablePartner partner = IsApiRequestAuthorized(conn, loginName, password, ApiPermissionsEnum.ValidateAppU2F | ApiPermissionsEnum.EnrollAppFido2, AuditAction.ValidateAppFido2);
            if (partner == null)
            {
                return null;
            }

            // the tenant's facets of the app id
            DataTable rows = conn.Select("SELECT [Facet App] FROM [FIDOFacetList] WHERE [Partner Id]=@p0 AND [AppId]=@p1 ORDER BY [Id]", partner.Id, appId);
            ClearError();
            return rows.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[0])).ToList();
        }

        /// <summary>
        /// ValidateUser; an AdminPortalUser must also hold an administrator role of the portal.
        /// </summary>
        public TablePartnerUser ValidateUser(Connection conn, TablePartner partner, string userLogin, string password, bool checkPassword,
            LoginUserTypeEnum userType, bool audit)
        {
            // the password, then the portal role the portal's login needs
            TablePartnerUser user = ValidateUser(conn, partner, userLogin, password);
            if (user != null && userType == LoginUserTypeEnum.AdminPortalUser && SyleLioUserRoleUtility.GetAdminRole(user) == AdminRoleEnum.None)
            {
                Fail(AuditResultCode.RoleViolation, "The user is not an administrator");
                Audit(conn, AuditAction.LoginFailed, false, partner, user, "Validate user " + userLogin);
                return null;
            }
            return user;
        }

        /// <summary>ValidateUser after authorising the partner system (permission Login).</summary>
        public TablePartnerUser ValidateUser(Connection conn, string loginName, string password, string userLogin, string userPassword, bool checkPassword,
            LoginUserTypeEnum userType, bool audit)
        {
            TablePartner partner = IsApiRequestAuthorized(conn, loginName, password, ApiPermissionsEnum.Login, AuditAction.LoginFailed);
            if (partner == null)
            {
                return null;
            }
            return ValidateUser(conn, partner, userLogin, userPassword, checkPassword, userType, audit);
        }

        /// <summary>
        /// The QR provisioning form of PribeRio: the other arguments as AuthServerAPISOA passes
        /// them (default chart URL, account name shown).
        /// </summary>
        public string ProvisionGoogleDeviceQR(Connection conn, TablePartner partner, string userLogin, string deviceId, string physicalDeviceId, string accountName,
            bool useChartImage)
        {
            return ProvisionGoogleDeviceQR(conn, partner, userLogin, deviceId, physicalDeviceId, accountName, useChartImage, null, false, true);
        }

        // EnrollUser as the SOAP doors call it. The user they create gets no portal role (the role
        // they name is always an end-user one), so the role is not stored.

        /// <summary>PribeRio's form: EnrollUser and the new user's (end-user) role.</summary>
        public bool EnrollUser(Connection conn, TablePartner partner, string firstName, string lastName, string loginName, string loginPassword, string email,
            string cellPhone, string deviceType, string otpType, string otpLength, string otpWindow, string otpPin, string secretKeyHex,
            string unused1, string unused2, string unused3, DeviceEnabledStatusEnum deviceStatus, UserStatusEnum userStatus, string groupName, string unused4,
            string partnerData, string partnerDeviceId, ref string deviceId, int option, MobileUsage mobileUsage, string clientDeviceId, string clientDeviceOs,
            bool singleUse, ref string singleUseStatus, NotificationTransportEnum notification, bool apiRequest, AdminRoleEnum role)
        {
            return EnrollUser(conn, partner, firstName, lastName, loginName, loginPassword, email, cellPhone, deviceType, otpType, otpLength, otpWindow, otpPin,
                secretKeyHex, unused1, unused2, unused3, deviceStatus, userStatus, groupName, unused4, partnerData, partnerDeviceId, ref deviceId, option,
                mobileUsage, clientDeviceId, clientDeviceOs, singleUse, ref singleUseStatus, notification);
        }

        /// <summary>DalriTra's form: the token id and status come back as out values.</summary>
        public bool EnrollUser(Connection conn, TablePartner partner, string firstName, string lastName, string loginName, string loginPassword, string email,
            string cellPhone, string deviceType, string otpType, string otpLength, string otpWindow, string otpPin, string secretKeyHex,
            string unused1, string unused2, string unused3, DeviceEnabledStatusEnum deviceStatus, UserStatusEnum userStatus, string groupName, string unused4,
            string partnerData, string partnerDeviceId, out string deviceId, int option, MobileUsage mobileUsage, string clientDeviceId, string clientDeviceOs,
            bool singleUse, out string singleUseStatus, NotificationTransportEnum notification, bool apiRequest, AdminRoleEnum role, string userPrincipalName,
            string externalId)
        {
            deviceId = string.Empty;
            singleUseStatus = string.Empty;
            return EnrollUser(conn, partner, firstName, lastName, loginName, loginPassword, email, cellPhone, deviceType, otpType, otpLength, otpWindow, otpPin,
                secretKeyHex, unused1, unused2, unused3, deviceStatus, userStatus, groupName, unused4, partnerData, partnerDeviceId, ref deviceId, option,
                mobileUsage, clientDeviceId, clientDeviceOs, singleUse, ref singleUseStatus, notification);
        }

        /// <summary>
        /// AuthServerAPISOA's form: an integration library and four mobile-profile fields (none of
        /// them stored) instead of the key and the three unused fields; the key is generated.
        /// </summary>
        public bool EnrollUser(Connection conn, TablePartner partner, string firstName, string lastName, string loginName, string loginPassword, string email,
            string cellPhone, string deviceType, string otpType, string otpLength, string otpWindow, string otpPin, string integrationLibrary,
            string mobileProfile1, string mobileProfile2, string mobileProfile3, string mobileProfile4, DeviceEnabledStatusEnum deviceStatus,
            UserStatusEnum userStatus, string groupName, string unused4, string partnerData, string partnerDeviceId, ref string deviceId, int option,
            MobileUsage mobileUsage, string clientDeviceId, string clientDeviceOs, bool singleUse, ref string singleUseStatus, NotificationTransportEnum notification,
            bool apiRequest, AdminRoleEnum role, string userPrincipalName, string externalId)
        {
            return EnrollUser(conn, partner, firstName, lastName, loginName, loginPassword, email, cellPhone, deviceType, otpType, otpLength, otpWindow, otpPin,
                null, null, null, null, deviceStatus, userStatus, groupName, unused4, partnerData, partnerDeviceId, ref deviceId, option,
                mobileUsage, clientDeviceId, clientDeviceOs, singleUse, ref singleUseStatus, notification);
        }
    }
}
