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
            ClearError();
            pushAuthKey = null;
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.SendPushMessage, false, partner, null, "Push request");
            }

            // the request's id and what it asks
            string requestId = NewId();
            string text = $"{appName} {action} {account}".Trim();
            if (!relyingParty.IsNullOrEmpty())
            {
                text += " - " + relyingParty;
            }

            // the question by SMS, a voice call or a push to the user's app
            string phone = alternateAddress;
            if (phone.IsNullOrEmpty())
            {
                phone = user.CellPhone;
            }
            string type = deliveryMethod.ToString();
            bool sent;
            if (type == PushTypeSms)
            {
                sent = SendSms(partner, phone, text + " Reply Y to approve or N to deny.");
            }
            else if (type == PushTypeVoice)
            {
                string spoken = voiceMessage;
                if (spoken.IsNullOrEmpty())
                {
                    spoken = text;
                }
                sent = SendVoice(conn, partner, user, phone, spoken, true);
            }
            else
            {
                type = PushTypeApp;
                DataTable registration = conn.Select("SELECT [Token],[Push Type] FROM [MobilePushNotification] WHERE [Partner User Id]=@p0 ORDER BY [Id] DESC", user.Id);
                if (registration.Rows.Count == 0)
                {
                    return Audit(conn, AuditAction.SendPushMessage, Fail(AuditResultCode.NoPushTokenForUser, "The user has no phone registered for push"), partner, user, "Push request");
                }

                sent = SendPush(Convert.ToString(registration.Rows[0][0]), Convert.ToString(registration.Rows[0][1]), requestId, appName, text);
            }

            // a request sent waits for its answer until the code lifetime runs out
            if (sent)
            {
                user.PushToken = requestId;
                user.PushTokenType = type;
                user.PushChallenge = requestId;
                user.SMSEmail = DateTime.Now.AddSeconds(OtpLifetimeSeconds(conn, partner, false)).ToBinary().ToString();
                user.UpdatePushRequestInfo(conn);
                pushAuthKey = requestId;
            }
            return Audit(conn, AuditAction.SendPushMessage, sent, partner, user, "Push request sent");
        }

        /// <summary>The phone's answer to a push request (token: the phone's registered push token, when it sends one).</summary>
        public bool ValidatePushMessageToken(Connection conn, TablePartner partner, string requestId, string deviceToken, bool authenticated)
        {
            ClearError();
            // the user whose request this is
            TablePartnerUser user = null;
            if (!requestId.IsNullOrEmpty())
            {
                user = new InterfacePartnerUser().FindPartnerUserByPushToken(conn, partner.Id, requestId);
            }
            if (user == null)
            {
                return Audit(conn, AuditAction.PushAuthValidation, Fail(AuditResultCode.PushExpiredFailure, "No pending push request with this id"), partner, null, "Push answer");
            }
            // the app's push answer carries no token (the request id, a random secret it was sent,
            // stands for it); an answer that names a token must come from the user's phone
            int known = 1;
            if (!deviceToken.IsNullOrEmpty())
            {
                known = Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [MobilePushNotification] WHERE [Partner User Id]=@p0 AND [Token]=@p1", user.Id, deviceToken));
            }
            if (known == 0)
            {
                return Audit(conn, AuditAction.PushAuthValidation, Fail(AuditResultCode.NoPushTokenForUser, "The answer does not come from the user's phone"), partner, user, "Push answer");
            }

            // an answer after the request expired denies it
            long expiry;
            if (!long.TryParse(user.SMSEmail, out expiry) || DateTime.FromBinary(expiry) <= DateTime.Now)
            {
                authenticated = false;
            }

            // approved: the approval holds for the code lifetime; denied: the request is gone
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
            // the phone was used now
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

            // [SMSEmail] holds the time the request (or its approval) expires
            long binary;
            bool expired = !long.TryParse(user.SMSEmail, out binary) || DateTime.FromBinary(binary) <= DateTime.Now;

            // [Push Token] is still set while the request waits for its answer
            if (!user.PushToken.IsNullOrEmpty())
            {
                if (expired)
                {
                    return Fail(AuditResultCode.PushExpiredFailure, "The push request has expired");
                }
                return Fail(AuditResultCode.PushFailure, "The push request is not answered yet");
            }

            if (expired)
            {
                return Fail(AuditResultCode.PushExpiredFailure, "The push approval has expired");
            }

            // the approval is used up
            user.SMSEmail = null;
            user.PushChallenge = null;
            user.PushTokenType = null;
            user.UpdatePushRequestInfo(conn);
            return true;
        }

        /// <summary>Polls the user's push request: true once approved; a pending request is not audited.</summary>
        public bool IsUserPushAuthenticated(Connection conn, TablePartner partner, string userLogin, string requestId)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return false;
            }

            bool approved = CheckPushRequest(conn, user, requestId);
            if (!approved && ErrorCode == AuditResultCode.PushFailure)
            {
                return false;
            }

            return Audit(conn, AuditAction.AuthVerifyPushLogin, approved, partner, user, "Push approved");
        }

        /// <summary>Cancels the user's push request (the one named, when requestId is given).</summary>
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

            // the request is gone
            user.PushToken = null;
            user.SMSEmail = null;
            user.PushChallenge = null;
            user.PushTokenType = null;
            user.UpdatePushRequestInfo(conn);
            return Audit(conn, AuditAction.SendPushMessage, true, partner, user, autoCancel ? "Push request timed out" : "Push request cancelled");
        }

        /// <summary>Cancels the user's pending push request, whichever it is (the portal login's cancel button).</summary>
        public bool CancelPushMessageInternal(Connection conn, TablePartner partner, TablePartnerUser user)
        {
            ClearError();
            // the request is gone
            user.PushToken = null;
            user.SMSEmail = null;
            user.PushChallenge = null;
            user.PushTokenType = null;
            user.UpdatePushRequestInfo(conn);
            return Audit(conn, AuditAction.SendPushMessage, true, partner, user, "Push request cancelled");
        }

        /// <summary>The phone replaced its push token (updateType: the push service's type).</summary>
        public bool UpdateMobilePushNotification(Connection conn, int updateType, string oldToken, string newToken, string deviceId, string provisionToken)
        {
            ClearError();
            // the token, proven by its provision token
            TableDevice device = FindDevice(conn, null, deviceId);
            if (device == null || device.PushProvisionToken.IsNullOrEmpty() || device.PushProvisionToken != provisionToken)
            {
                return Fail(AuditResultCode.DeviceInvalid, "Unknown device or wrong provision token");
            }

            // the old push token is replaced
            int changed = conn.Execute("UPDATE [MobilePushNotification] SET [Token]=@p0, [Push Type]=@p1, [Last Used Date]=NOW() WHERE [Device Id]=@p2 AND [Token]=@p3",
                newToken, updateType, device.Id, oldToken);
            if (changed == 0)
            {
                return Fail(AuditResultCode.NoPushTokenForUser, "The old push token is not registered");
            }
            return true;
        }

        /// <summary>Removes a phone's push registration (the token's [Unique Identifier] and its provision token).</summary>
        public bool DeleteMobilePushNotification(Connection conn, string deviceId, string provisionToken)
        {
            ClearError();
            // the token, proven by its provision token when it has one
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

            // the user's answer on the transaction's row, which is added when there is none
            string approved = "N";
            string text = $"Transaction {referenceCode} denied";
            if (status == AuthServerTransactionStatusEnum.Approved)
            {
                approved = "Y";
                text = $"Transaction {referenceCode} approved";
            }
            int updated = conn.Execute("UPDATE [PartnerUserTransaction] SET [Approved]=@p0, [Review Date]=NOW(), [Approval Code]=@p1 WHERE [Partner Id]=@p2 AND [Partner User Id]=@p3 AND [Transaction Reference Code]=@p4",
                approved, approvalCode, partner.Id, user.Id, referenceCode);
            if (updated == 0)
            {
                conn.Execute("INSERT INTO [PartnerUserTransaction] ([Partner Id],[Partner User Id],[Transaction Date],[Approval Code],[Review Date],[Approved],[Transaction Reference Code],[Message]) VALUES (@p0,@p1,NOW(),@p2,NOW(),@p3,@p4,@p5)",
                    partner.Id, user.Id, approvalCode, approved, referenceCode, text);
            }

            // the user is told as asked
            bool sent = true;
            if (pushSms)
            {
                sent &= SendSms(partner, user.CellPhone, text);
            }

            if (pushEmail)
            {
                sent &= SendEmail(partner, partner.EmailFromAddress, partner.EmailFromName, user.Email, text, text, false);
            }

            return Audit(conn, AuditAction.TransactionStatus, sent, partner, user, text);
        }
    }
}
