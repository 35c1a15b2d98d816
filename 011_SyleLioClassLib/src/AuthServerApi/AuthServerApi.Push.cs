using System;
using System.Data;
using System.Linq;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib
{
    /// <summary>
    /// Push approval, kept in [PartnerUser] as MessageReceiver (the SMS/IVR reply) reads it: while
    /// a request is pending [Push Token] holds its id, [SMSEmail] its expiry (DateTime.ToBinary,
    /// local time) and [Push Token Type] its transport (0 SMS, 2 app, 4 voice/IVR); [PushChallenge]
    /// keeps the id. A "yes" clears [Push Token] and moves the expiry on by the code lifetime; a
    /// "no" or a cancel clears them all.
    /// </summary>
    public partial class AuthServerApi
    {
        public const string PushTypeSms = "0";
        public const string PushTypeApp = "2";
        public const string PushTypeVoice = "4";

        /// <summary>
        /// Starts a push request for the user (deliveryMethod: 0 = a question by SMS answered Y/N,
        /// 2 = a push to the app through the relay, 4 = a voice call asking for a key) about action
        /// on account in appName (for relyingParty); pushAuthKey is its id.
        /// </summary>
        public bool SendPushMessage(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber, short deliveryMethod,
            string appName, string account, string action, string relyingParty, string voiceMessage, string alternateAddress, out string pushAuthKey,
            string templateName = null)
        {
            Ok();
            pushAuthKey = null;
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.SendPushMessage, false, partner, null, "Push request");
            }

            string requestId = NewId();

            string text = $"{appName} {action} {account}".Trim() + (relyingParty.IsNullOrEmpty() ? string.Empty : " - " + relyingParty);
            string type = deliveryMethod.ToString();
            bool ok;
            if (type == PushTypeSms)
            {
                ok = SendSms(partner, alternateAddress.IsNullOrEmpty() ? user.CellPhone : alternateAddress, text + " Reply Y to approve or N to deny.");
            }
            else if (type == PushTypeVoice)
            {
                ok = SendVoice(conn, partner, user, alternateAddress.IsNullOrEmpty() ? user.CellPhone : alternateAddress,
                    voiceMessage.IsNullOrEmpty() ? text : voiceMessage, true);
            }
            else
            {
                type = PushTypeApp;
                DataTable registration = conn.Select("SELECT [Token],[Push Type] FROM [MobilePushNotification] WHERE [Partner User Id]=@p0 ORDER BY [Id] DESC", user.Id);
                if (registration.Rows.Count == 0)
                {
                    return Audit(conn, AuditAction.SendPushMessage, Fail(AuditResultCode.NoPushTokenForUser, "The user has no phone registered for push"), partner, user, "Push request");
                }

                ok = SendPush(Convert.ToString(registration.Rows[0][0]), Convert.ToString(registration.Rows[0][1]), requestId, appName, text);
            }
            if (ok)
            {
                user.PushToken = requestId;
                user.PushTokenType = type;
                user.PushChallenge = requestId;
                user.SMSEmail = DateTime.Now.AddSeconds(OtpLifetimeSeconds(conn, partner, false)).ToBinary().ToString();
                user.UpdatePushRequestInfo(conn);
                pushAuthKey = requestId;
            }
            return Audit(conn, AuditAction.SendPushMessage, ok, partner, user, "Push request sent");
        }

        /// <summary>The phone's answer to a push request (token: the phone's registered push token, when it sends one).</summary>
        public bool ValidatePushMessageToken(Connection conn, TablePartner partner, string requestId, string deviceToken, bool authenticated)
        {
            Ok();
            TablePartnerUser user = requestId.IsNullOrEmpty() ? null : new InterfacePartnerUser().FindPartnerUserByPushToken(conn, partner.Id, requestId);
            if (user == null)
            {
                return Audit(conn, AuditAction.PushAuthValidation, Fail(AuditResultCode.PushExpiredFailure, "No pending push request with this id"), partner, null, "Push answer");
            }
            // the app's push answer carries no token (the request id, a random secret it was sent,
            // stands for it); an answer that names a token must come from the user's phone
            int known = deviceToken.IsNullOrEmpty() ? 1 : Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [MobilePushNotification] WHERE [Partner User Id]=@p0 AND [Token]=@p1", user.Id, deviceToken));
            if (known == 0)
            {
                return Audit(conn, AuditAction.PushAuthValidation, Fail(AuditResultCode.NoPushTokenForUser, "The answer does not come from the user's phone"), partner, user, "Push answer");
            }

            if (!long.TryParse(user.SMSEmail, out long expiry) || DateTime.FromBinary(expiry) <= DateTime.Now)
            {
                authenticated = false;
            }

            user.PushToken = null;
            if (authenticated)
            {
                user.SMSEmail = DateTime.Now.AddSeconds(OtpLifetimeSeconds(conn, partner, false)).ToBinary().ToString();
            }
            else
            {
                user.SMSEmail = null;
                user.PushChallenge = null;
                user.PushTokenType = null;
            }
            user.UpdatePushRequestInfo(conn);
            conn.Execute("UPDATE [MobilePushNotification] SET [Last Used Date]=NOW() WHERE [Partner User Id]=@p0 AND [Token]=@p1", user.Id, deviceToken);
            return Audit(conn, AuditAction.PushAuthValidation, true, partner, user, authenticated ? "Push approved" : "Push denied");
        }

        /// <summary>
        /// The state of the user's push request requestId: approved (true, used up by this
        /// check), pending (PushFailure 9116), expired (PushExpiredFailure 9111) or denied,
        /// cancelled or unknown (PushDeclined).
        /// </summary>
        protected bool CheckPushRequest(Connection conn, TablePartnerUser user, string requestId)
        {
            if (requestId.IsNullOrEmpty() || user.PushChallenge != requestId)
            {
                return Fail(AuditResultCode.PushDeclined, "The push request was denied or cancelled");
            }

            bool expired = !long.TryParse(user.SMSEmail, out long binary) || DateTime.FromBinary(binary) <= DateTime.Now;
            if (!user.PushToken.IsNullOrEmpty())
            {
                return expired ? Fail(AuditResultCode.PushExpiredFailure, "The push request has expired") : Fail(AuditResultCode.PushFailure, "The push request is not answered yet");
            }

            if (expired)
            {
                return Fail(AuditResultCode.PushExpiredFailure, "The push approval has expired");
            }

            user.SMSEmail = null;
            user.PushChallenge = null;
            user.PushTokenType = null;
            user.UpdatePushRequestInfo(conn);
            return true;
        }

        public bool IsUserPushAuthenticated(Connection conn, TablePartner partner, string userLogin, string requestId)
        {
            Ok();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return false;
            }

            bool ok = CheckPushRequest(conn, user, requestId);
            if (!ok && ErrorCode == AuditResultCode.PushFailure)
            {
                return false;
            }

            return Audit(conn, AuditAction.AuthVerifyPushLogin, ok, partner, user, "Push approved");
        }

        public bool CancelPushMessage(Connection conn, string loginName, string password, string userLogin, string requestId, bool notify, bool autoCancel)
        {
            TablePartner partner = IsApiRequestAuthorized(conn, loginName, password, ApiPermissionsEnum.SendOneTimePasswordPush | ApiPermissionsEnum.Authenticate, AuditAction.SendPushMessage);
            if (partner == null)
            {
                return false;
            }

            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return false;
            }

            if (user.PushChallenge.IsNullOrEmpty() || (!requestId.IsNullOrEmpty() && user.PushChallenge != requestId))
            {
                return Audit(conn, AuditAction.SendPushMessage, Fail(AuditResultCode.PushExpiredFailure, "No such push request"), partner, user, "Push cancel");
            }

            user.PushToken = null;
            user.SMSEmail = null;
            user.PushChallenge = null;
            user.PushTokenType = null;
            user.UpdatePushRequestInfo(conn);
            return Audit(conn, AuditAction.SendPushMessage, true, partner, user, autoCancel ? "Push request timed out" : "Push request cancelled");
        }

        /// <summary>The phone replaced its push token (updateType: the push service's type).</summary>
        public bool UpdateMobilePushNotification(Connection conn, int updateType, string oldToken, string newToken, string deviceId, string provisionToken)
        {
            Ok();
            TableDevice device = FindDevice(conn, null, deviceId);
            if (device == null || device.PushProvisionToken.IsNullOrEmpty() || device.PushProvisionToken != provisionToken)
            {
                return Fail(AuditResultCode.DeviceInvalid, "Unknown device or wrong provision token");
            }

            int changed = conn.Execute("UPDATE [MobilePushNotification] SET [Token]=@p0, [Push Type]=@p1, [Last Used Date]=NOW() WHERE [Device Id]=@p2 AND [Token]=@p3",
                newToken, updateType, device.Id, oldToken);
            return changed > 0 || Fail(AuditResultCode.NoPushTokenForUser, "The old push token is not registered");
        }

        /// <summary>Removes a phone's push registration (the token's [Unique Identifier] and its provision token).</summary>
        public bool DeleteMobilePushNotification(Connection conn, string deviceId, string provisionToken)
        {
            Ok();
            TableDevice device = FindDevice(conn, null, deviceId);
            if (device == null || (!device.PushProvisionToken.IsNullOrEmpty() && device.PushProvisionToken != provisionToken))
            {
                return Fail(AuditResultCode.DeviceInvalid, "Unknown device or wrong provision token");
            }

            conn.Execute("DELETE FROM [MobilePushNotification] WHERE [Device Id]=@p0", device.Id);
            return true;
        }

        /// <summary>
        /// Records a transaction the user approved or denied ([PartnerUserTransaction]) and tells
        /// the user by SMS and/or e-mail.
        /// </summary>
        public bool UpdateTransactionStatus(Connection conn, string loginName, string password, string userLogin, string approvalCode, string referenceCode,
            bool pushSms, bool pushEmail, AuthServerTransactionStatusEnum status)
        {
            TablePartner partner = IsApiRequestAuthorized(conn, loginName, password, ApiPermissionsEnum.TransactionProcessing, AuditAction.TransactionStatus);
            if (partner == null)
            {
                return false;
            }

            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.TransactionStatus, false, partner, null, "Transaction status");
            }

            string approved = status == AuthServerTransactionStatusEnum.Approved ? "Y" : "N";
            string text = $"Transaction {referenceCode} {(approved == "Y" ? "approved" : "denied")}";
            int updated = conn.Execute("UPDATE [PartnerUserTransaction] SET [Approved]=@p0, [Review Date]=NOW(), [Approval Code]=@p1 WHERE [Partner Id]=@p2 AND [Partner User Id]=@p3 AND [Transaction Reference Code]=@p4",
                approved, approvalCode, partner.Id, user.Id, referenceCode);
            if (updated == 0)
            {
                conn.Execute("INSERT INTO [PartnerUserTransaction] ([Partner Id],[Partner User Id],[Transaction Date],[Approval Code],[Review Date],[Approved],[Transaction Reference Code],[Message]) VALUES (@p0,@p1,NOW(),@p2,NOW(),@p3,@p4,@p5)",
                    partner.Id, user.Id, approvalCode, approved, referenceCode, text);
            }

            bool ok = true;
            if (pushSms)
            {
                ok &= SendSms(partner, user.CellPhone, text);
            }

            if (pushEmail)
            {
                ok &= SendEmail(partner, partner.EmailFromAddress, partner.EmailFromName, user.Email, text, text, false);
            }

            return Audit(conn, AuditAction.TransactionStatus, ok, partner, user, text);
        }
    }
}
