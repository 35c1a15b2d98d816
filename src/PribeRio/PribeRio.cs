/*
 * Exposes a WCF service whose operations let a partner system drive one-time-password, push,
 * transaction, enrollment, provisioning and password-recovery work against a database-backed auth
 * server. Nearly every operation follows the same path: open a fresh Connection through
 * GetConnection, build a new AuthServerApi tagged with the caller's IP, check the partner's
 * credentials against one permission and audit action, call one AuthServerApi method, then copy
 * its error code and message into a response object. The connection is always closed in a finally
 * block. GetConnection reports its own failures through the instance fields _errorCode and
 * _errorMsg, which the calling operation reads in its else branch.
 */
using System;
using System.Web;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using Util = SyleLioClassLib.Util;

namespace PribeRio
{
    /// <summary>
    /// PerCall gives each incoming call its own service instance, so the _errorCode and _errorMsg
    /// fields below belong to a single request and are not shared between concurrent calls even
    /// with ConcurrencyMode.Multiple.
    /// </summary>
    [ServiceBehavior(InstanceContextMode=InstanceContextMode.PerCall, ConcurrencyMode=ConcurrencyMode.Multiple)]
    public class PribeRio : IPribeRio
    {
        /// <summary>
        /// HTML email body for password recovery; it carries a %reseturl% token, and this class
        /// passes the body and the reset base URL separately to SendPasswordRecoveryEmail without
        /// replacing the token itself.
        /// </summary>
        private const string DefaultForgotPasswordBody = "<p>Hello,</p>" +
            "<p>We have received a request to reset the password on your account.</p>" +
            "<p>If you did not request a password reset then please ignore this email.</p>" +
            "<p>To reset your password click the link below here. Please note this link is only valid for 30 minutes.</p>" +
            "<p>%reseturl%</p>" +
            "<p>The SyleLioID Team</p>";

        /// <summary>
        /// Subject line sent together with DefaultForgotPasswordBody by SendPasswordRecoveryEmail.
        /// </summary>
        private const string DefaultForgotPasswordSubject = "[SyleLioId] Your recovery request.";
    
        /// <summary>
        /// Error code left by the last GetConnection call: reset to 0 at its start, set to 9900
        /// when the database cannot be reached.
        /// </summary>
        private int _errorCode;
        /// <summary>
        /// Message paired with _errorCode; each operation copies both into its response when
        /// GetConnection returns false.
        /// </summary>
        private string _errorMsg = string.Empty;

        /// <summary>
        /// Creates an approval transaction for a user and returns its approval code; exceptions
        /// become error code 9900 with the exception message.
        /// </summary>
        public AuthServerResponseCreateTransaction CreateUserTransaction(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string loginName, string transactionMessage, string referenceCode, bool sendSms, bool sendEmail)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponseCreateTransaction();

            try
            {
                // GetConnection both connects and opens; on false it has already filled _errorCode
                // and _errorMsg, which the else branch copies out.
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    // The caller's address comes from the WCF message properties, or is the text
                    // "unknown" when it is not there.
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    // No separate IsApiRequestAuthorized call is made here; the partner
                    // credentials go directly into CreateTransaction together with the user and
                    // delivery flags.
                    var transaction = authServerApi.CreateTransaction(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, loginName, transactionMessage, referenceCode, sendSms, sendEmail);
                    // The API's error code and message are copied whether or not a transaction
                    // came back, so a failed call still reports the reason.
                    returnData.ErrorCode = authServerApi.ErrorCode.Code;
                    returnData.ErrorMsg = authServerApi.ErrorMsg;

                    // The approval code is filled only when a transaction object was returned;
                    // otherwise the response holds just the error fields.
                    if (transaction != null)
                    {
                        returnData.TransactionApprovalCode = transaction.ApprovalCode;
                    }
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;

                }
            }
            catch (Exception ex)
            {
                // 9900 is the catch-all code used across this class for both database connection
                // failures and unexpected exceptions.
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                // The finally block runs on every exit path, including early returns inside try,
                // so the connection is closed exactly once per call.
                conn.CloseConnection();
            }
            return returnData;
        }

        /// <summary>
        /// Looks up an SSO activation row by mobile session token id; mobileIp is optional and
        /// GetRealUsername leaves it null.
        /// </summary>
        private TablePartnerUserSSOActivation GetSessionTokenBySessionTokenId(Connection conn, string sessionTokenId, string mobileIp = null)
        {
            var db = new InterfacePartnerUserSsoActivation();
            return db.FindAccountByMobileSessionToken(conn, sessionTokenId, mobileIp);
        }
        
        /// <summary>
        /// Turns a value that may be a mobile session token into the partner user's login name, and
        /// otherwise hands the input back unchanged. For example, a token that matches an
        /// activation row for partner 5 and user 42, where user 42 belongs to partner 5, yields
        /// user 42's LoginName; a plain login name finds no activation row and comes back as is.
        /// </summary>
        private string GetRealUsername(Connection conn, string sessionToken)
        {
            var sessionTokenByTokenId = GetSessionTokenBySessionTokenId(conn, sessionToken);
            // No matching activation: the value is treated as an ordinary login name.
            if (sessionTokenByTokenId == null)
            {
                return sessionToken;
            }
            
            var db = new InterfacePartnerUser();
            var partnerUser = db.GetPartnerUser(conn, sessionTokenByTokenId.PartnerUserId);
            // The activation points at a user that no longer loads, so the raw input is returned.
            if (partnerUser == null)
            {
                return sessionToken;
            }
            
            // The user must belong to the same partner as the activation row and carry its user id
            // before the login name is substituted.
            if (partnerUser.PartnerId != sessionTokenByTokenId.PartnerId || partnerUser.Id != sessionTokenByTokenId.PartnerUserId)
            {
                return sessionToken;
            }
            
            if (partnerUser.Id != sessionTokenByTokenId.PartnerUserId)
            {
                return sessionToken;
            }
            
            // Only here, after every check has passed, is the stored login name used in place of
            // the token.
            return partnerUser.LoginName;
        }

        /// <summary>
        /// Asks whether a user has answered a push authentication request identified by authnReqId;
        /// the result is reported only through ErrorCode and ErrorMsg. There is no catch block, so
        /// an exception leaves the method after the finally closes the connection.
        /// </summary>
        public AuthServerResponse IsUserPushAuthenticated(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string authnReqId)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponse();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    // The partner must hold the ValidateOTP permission; the check is audited as
                    // OTPValidation.
                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.ValidateOTP, AuditAction.OTPValidation);
                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        // Early return when the partner check fails; the finally block still
                        // closes the connection.
                        return returnData;
                    }

                    // The user argument may be a session token, so it goes through GetRealUsername
                    // before the check.
                    authServerApi.IsUserPushAuthenticated(conn, tablePartner, GetRealUsername(conn, authServerPartnerUserLoginName), authnReqId);
                    returnData.ErrorCode = authServerApi.ErrorCode.Code;
                    returnData.ErrorMsg = authServerApi.ErrorMsg;
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }
        
        /// <summary>
        /// Sends a push authentication request to a user and returns the request id the caller
        /// later polls with IsUserPushAuthenticated. As with IsUserPushAuthenticated, exceptions
        /// are not caught here.
        /// </summary>
        public AuthServerResponseSendPush SendPushMessage(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string printedSerialNumber, short deliveryMethod, string appName, string account, string reason, string relyingParty)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponseSendPush();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    ApiPermissionsEnum apiPermissionsEnum = ApiPermissionsEnum.SendPushAuth;
                    // The required permission depends on the transport: deliveryMethod equal to
                    // the FirebaseCloudMessaging value needs SendFCMPushAuth, the Email value
                    // needs SendEmailPushAuth, and any other value falls back to SendPushAuth.
                    if(deliveryMethod == (int) ECommunicationTransport.FirebaseCloudMessaging) {
                        apiPermissionsEnum = ApiPermissionsEnum.SendFCMPushAuth;
                    } else if(deliveryMethod == (int) ECommunicationTransport.Email) {
                        apiPermissionsEnum = ApiPermissionsEnum.SendEmailPushAuth;                        
                    }
                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, apiPermissionsEnum, AuditAction.SendOTP);
                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }

                    // The user name is resolved through GetRealUsername; the three String.Empty
                    // arguments are passed as fixed values, and the out parameter receives the id
                    // of the new request.
                    authServerApi.SendPushMessage(conn, tablePartner, GetRealUsername(conn, authServerPartnerUserLoginName), String.Empty, deliveryMethod, appName, account, reason, relyingParty, String.Empty, String.Empty, out var authnUserReqId);
                    returnData.ErrorCode = authServerApi.ErrorCode.Code;
                    returnData.ErrorMsg = authServerApi.ErrorMsg;
                    // AuthnUserReqId is copied even when the API reports an error, in which case
                    // it holds whatever the out parameter received.
                    returnData.AuthnUserReqId = authnUserReqId;
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        /// <summary>
        /// Sends a one-time password to a user by the chosen delivery method; exceptions are not
        /// caught here.
        /// </summary>
        public AuthServerResponse SendOTP(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName,
            string printedSerialNumber, string alternateDeliveryLocation, short deliveryMethod)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponse();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    ApiPermissionsEnum apiPermissionsEnum = ApiPermissionsEnum.SendOTPWindow;
                    // deliveryMethod picks the permission: 1 needs SendOTPSMS, 2 needs
                    // SendOTPEmail, and anything else, such as 0 or 3, needs SendOTPWindow.
                    switch (deliveryMethod)
                    {
                        case 1: //SMS
                            apiPermissionsEnum = ApiPermissionsEnum.SendOTPSMS;
                            break;
                        case 2: //eMail
                            apiPermissionsEnum = ApiPermissionsEnum.SendOTPEmail;
                            break;
                        default:
                            break;
                    }

                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, apiPermissionsEnum, AuditAction.SendOTP);
                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }

                    // Unlike the push operations, the user name is passed exactly as given,
                    // without GetRealUsername; the last three arguments are passed as false, null
                    // and null.
                    authServerApi.SendOtp(conn, tablePartner, authServerPartnerUserLoginName, printedSerialNumber, alternateDeliveryLocation, deliveryMethod, false, null, null);
                    returnData.ErrorCode = authServerApi.ErrorCode.Code;
                    returnData.ErrorMsg = authServerApi.ErrorMsg;
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        /// <summary>
        /// Approves or rejects an existing transaction, identified by approval code and reference
        /// code, and returns the resulting error code and message.
        /// </summary>
        public AuthServerResponse UpdateUserTransactionStatus(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string loginName, string approvalCode, string referenceCode, bool sendSMS, bool sendEmail, bool approve)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponse();

            try
            {
                if (GetConnection(conn))
                {
                    // The boolean approve maps to one of two statuses only: true gives Approved,
                    // false gives Rejected.
                    AuthServerTransactionStatusEnum status = approve ? AuthServerTransactionStatusEnum.Approved : AuthServerTransactionStatusEnum.Rejected;
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    // As in CreateUserTransaction, the partner credentials go straight into the
                    // API call rather than through IsApiRequestAuthorized first.
                    authServerApi.UpdateTransactionStatus(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, loginName, approvalCode, referenceCode, sendSMS, sendEmail, status); 
                    returnData.ErrorCode = authServerApi.ErrorCode.Code;
                    returnData.ErrorMsg = authServerApi.ErrorMsg;
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        /// <summary>
        /// Enrolls a user with a device, or only adds a device to an existing user when
        /// onlyAddDevice is true, and returns the device id. The numeric device and OTP settings
        /// are passed to the API as strings.
        /// </summary>
        public AuthServerResponseEnrollUser EnrollUser(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string firstName,
            string lastName,
            string loginName,
            string loginPassword,
            string email,
            string cellPhone,
            short deviceType,
            short otpType,
            short otpLength,
            short otpWindow,
            string otpPIN,
            string deviceId,
            bool onlyAddDevice,
            short notificationMethod)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponseEnrollUser();

            try
            {
                // onlyAddDevice true gives mode 1, which adds a device only; false gives mode 2,
                // which creates the user and a device.
                var enrollMode = onlyAddDevice ? 1 : 2;

                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    string info = string.Empty;
                    TablePartner tablePartner = null;

                    // In mode 2 the partner must first hold AddUpdateDelete, audited as
                    // EnrollUser; a failure returns at once.
                    if (enrollMode == 2 || enrollMode == 0)
                    {
                        tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.AddUpdateDelete, AuditAction.EnrollUser);
                        if (tablePartner == null)
                        {
                            returnData.ErrorCode = authServerApi.ErrorCode.Code;
                            returnData.ErrorMsg = authServerApi.ErrorMsg;
                            return returnData;
                        }
                    }

                    // Both modes then require RequestDevice. In mode 2 this second check
                    // overwrites tablePartner, so the call goes ahead only if both permissions
                    // pass.
                    if (enrollMode == 2 || enrollMode == 1)
                    {
                        tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName,
                            authServerPartnerLoginPassword, ApiPermissionsEnum.RequestDevice, AuditAction.EnrollUser);
                    }

                    // Covers a failed RequestDevice check, where the API has left its error code
                    // and message.
                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }

                    // Many settings are fixed here: the device starts Disabled, the user Active,
                    // the role is the default end-user role, and the notification method short is
                    // turned into a transport through its string form.
                    authServerApi.EnrollUser(
                        conn, 
                        tablePartner, 
                        firstName, 
                        lastName, 
                        loginName, 
                        loginPassword,
                        email, 
                        cellPhone, 
                        deviceType.ToString(), 
                        otpType.ToString(), 
                        otpLength.ToString(), 
                        otpWindow.ToString(), 
                        otpPIN,
                        String.Empty, 
                        String.Empty, 
                        String.Empty, 
                        String.Empty, 
                        DeviceEnabledStatusEnum.Disabled,
                        UserStatusEnum.Active, 
                        String.Empty, 
                        String.Empty, 
                        String.Empty, 
                        String.Empty,
                        ref deviceId, 
                        enrollMode, 
                        new MobileUsage(MobileUsage.FlagsEnum.RequestDevice), 
                        string.Empty,
                        string.Empty,
                        false,
                        ref info,
                        notificationMethod.ToString().ToNotificationTransport(), 
                        true, 
                        AdminRoleEnum.STdefaultEndUserRole);
                    
                    returnData.ErrorCode = authServerApi.ErrorCode.Code;
                    returnData.ErrorMsg = authServerApi.ErrorMsg;
                    // deviceId is passed by ref, so the response carries whatever value EnrollUser
                    // left in it after the call.
                    returnData.DeviceId = deviceId;
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        
        /// <summary>
        /// Returns the server's current Unix time. It still opens a database connection, so an
        /// unreachable database gives error 9900 instead of a time.
        /// </summary>
        public AuthServerResponseGetSystemTime GetSystemTime()
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponseGetSystemTime();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    // The time comes from Util.GetCurrentUnixTime, not from the database.
                    long serverTime = Util.GetCurrentUnixTime();

                    // The error fields come from a freshly built AuthServerApi that has made no
                    // calls, so they hold its initial values.
                    returnData.ErrorCode = authServerApi.ErrorCode.Code;
                    returnData.ErrorMsg = authServerApi.ErrorMsg;
                    returnData.ServerTime = serverTime;
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        /// <summary>
        /// Provisions a device for a user who signs in with their own user credentials, not partner
        /// credentials, and returns the token settings a client needs to generate codes.
        /// </summary>
        public AuthServerResponseProvisionDevice ProvisionDevice(
            string authServerPartnerUserLoginName, 
            string authServerPartnerUserPassword, 
            string deviceID, 
            string physicalDeviceId)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponseProvisionDevice();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    AuthServerApi.ProvisionMobile provMobile;
                    // The user credentials and device ids go straight into ProvisionDevice; the
                    // remaining arguments are passed as fixed empty or zero values, and the out
                    // ProvisionMobile result is not read afterwards.
                    TableDevice device = authServerApi.ProvisionDevice(conn, authServerPartnerUserLoginName, authServerPartnerUserPassword, 
                        deviceID, physicalDeviceId, false, String.Empty, null, 0, String.Empty, String.Empty, out provMobile);

                    returnData.ErrorCode = authServerApi.ErrorCode.Code;
                    returnData.ErrorMsg = authServerApi.ErrorMsg;

                    // A null device means provisioning failed, and the API's error code and
                    // message already copied above are all the response carries.
                    if (device != null)
                    {
                        // Without a configured authorization server URL the client could not be
                        // told where to authenticate, so the device data is withheld and
                        // InvalidDeviceConfig is reported.
                        string authServerUrl = SyleLioConfiguration.AuthorizationServerUrl;
                        if (!authServerUrl.IsNullOrEmpty())
                        {
                            // The field copies include type conversions; if any of them throws,
                            // the catch reports InvalidDeviceConfig, and fields copied before the
                            // failure remain set in the response.
                            try
                            {
                                returnData.Auth_Server_URL = authServerUrl;
                                returnData.DeviceVersion = device.DeviceVersion;
                                returnData.OTPType = (short)device.OTPType;
                                returnData.NextCounter = device.NextCounter.ToInt64();
                                returnData.MaxUses = device.MaxUses.ToInt64();
                                returnData.OTPLength = device.OTPLength;
                                returnData.OTPWindowSize = device.OTPWindowSize.Value.ToInt16();
                                returnData.PrintedSerialNumber = device.PrintedSerialNumber;
                                returnData.SecretKey = device.SecretKey;
                                returnData.StartingCounter = device.StartingCounter.ToInt16();
                                returnData.SecretKeyOCRAClient = device.SecretKeyChallengeClient;
                                returnData.SecretKeyOCRAServer = device.SecretKeyChallengeServer;

                            }
                            catch (Exception)
                            {
                                // The message text is looked up by key through GetSystemMessage
                                // rather than written here.
                                returnData.ErrorCode = AuditResultCode.InvalidDeviceConfig.Code;
                                returnData.ErrorMsg = authServerApi.GetSystemMessage("AuthServerAPISOA_InvalidDeviceConfig");
                            }
                        }
                        else
                        {
                            returnData.ErrorCode = AuditResultCode.InvalidDeviceConfig.Code;
                            returnData.ErrorMsg = authServerApi.GetSystemMessage("AuthServerAPISOA_InvalidDeviceConfigNoAuthServerURLInWeconfig");
                        }
                    }
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        /// <summary>
        /// Provisions a device for a user and returns a QR code value for an authenticator app.
        /// Requires the ProvisionDevice permission, audited as DeviceProvisioning.
        /// </summary>
        public AuthServerResponseProvisionQRCode ProvisionQRCode(
            string authServerPartnerLoginName, 
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName, 
            string deviceID,            
            string accountName)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponseProvisionQRCode();
            // Always sent as an empty string; callers cannot supply a physical device id through
            // this operation.
            string physicalDeviceId = string.Empty;
            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn,
                        authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.ProvisionDevice,
                        AuditAction.DeviceProvisioning);
                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }

                    // The final argument is passed as true.
                    string qrCode =
                        authServerApi.ProvisionGoogleDeviceQR(conn, tablePartner, authServerPartnerUserLoginName,
                            deviceID, physicalDeviceId, accountName, true); 
                    
                    // Success is judged by a non-empty QR string, not by the API's error code, and
                    // ErrorCode is then forced to 0.
                    if (!qrCode.IsNullOrEmpty())
                    {
                        returnData.ErrorCode = 0;
                        returnData.QRCodeURLCode = qrCode;
                    }
                    else
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        
        /// <summary>
        /// Checks a user's one-time password and, on success, returns the OCRA server code that the
        /// API set during validation.
        /// </summary>
        public AuthServerResponseValidate ValidateOTP(string authServerPartnerLoginName, string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName, string authOTP, string printedSerialNumber)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponseValidate();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword,
                        ApiPermissionsEnum.ValidateOTP, AuditAction.OTPValidation);

                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }

                    // On a false result the API's own error code and message explain why
                    // validation failed.
                    if (authServerApi.ValidateOtp(conn, tablePartner, authServerPartnerUserLoginName, authOTP, printedSerialNumber))
                    {
                        returnData.ErrorCode = 0;
                        returnData.OCRAServerCode = authServerApi.OcraServerCode;
                    }
                    else
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }
   

        /// <summary>
        /// Stores a new password for a partner user, on a connection the caller has already opened;
        /// this method neither opens nor closes it. On success the response is returned with no
        /// fields changed; an empty password, a missing user or a failed update all report
        /// PartnerUserLoginFailed with the database layer's last error.
        /// </summary>
        public AuthServerResponseValidate UpdateUserPassword(Connection conn, string authServerPartnerLoginName, string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName, string password)
        {
            var returnData = new AuthServerResponseValidate();
            InterfacePartnerUser databasePartnerUser = new InterfacePartnerUser();
            AuthServerApi authServerApi = new AuthServerApi();
            authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
            // Requires the ChangePassword permission, audited as UpdateUser, using the partner
            // credentials passed in.
            TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword,
                ApiPermissionsEnum.ChangePassword, AuditAction.UpdateUser);

            if (tablePartner == null)
            {
                returnData.ErrorCode = authServerApi.ErrorCode.Code;
                returnData.ErrorMsg = authServerApi.ErrorMsg;
                return returnData;
            }

            // The user is looked up within the authorized partner only, so the same login name
            // under another partner is not matched.
            TablePartnerUser partnerUser = databasePartnerUser.FindPartnerUser(conn, tablePartner.Id, authServerPartnerUserLoginName);

            if (partnerUser == null)
            {
                returnData.ErrorCode = AuditResultCode.PartnerUserLoginFailed.Code;
                returnData.ErrorMsg = databasePartnerUser.GetLastError();

                return returnData;
            }

            var partnerSettings = new InterfacePartnerSettings();
            // The partner's key provider decides below how the password is encoded before it is
            // stored.
            KeyProviderInfo keyManagement = partnerSettings.GetKeyProviderInfo(conn, tablePartner.Id);

            // An empty or null password skips the update and falls through to the failure response
            // at the end.
            if (!password.IsNullOrEmpty())
            {
                switch (keyManagement.KeyProvider)
                {
                    // FileEnc encodes the password to Base64 through the key provider and then
                    // jumps to the WcfEnc case to store it.
                    case KeyManagementProviderEnum.FileEnc:
                        password = keyManagement.LocalEncVariableStringDataToBase64(password);
                        goto case KeyManagementProviderEnum.WcfEnc;
                    // Each of these external key providers applies the same encoding and then
                    // jumps to the WcfEnc case, so this encoding runs once before storing.
                    case KeyManagementProviderEnum.AwsKms:
                    case KeyManagementProviderEnum.Pkcs11:
                    case KeyManagementProviderEnum.AzrKms:
                    case KeyManagementProviderEnum.Gcp:
                    case KeyManagementProviderEnum.HashVault:
                    case KeyManagementProviderEnum.AzrKeyVault:
                    case KeyManagementProviderEnum.AwsKmsWrap:
                        password = keyManagement.LocalEncVariableStringDataToBase64(password);
                        goto case KeyManagementProviderEnum.WcfEnc;
                    // WcfEnc stores the password as it stands at this point: raw when this case
                    // was chosen directly, encoded when reached by goto.
                    case KeyManagementProviderEnum.WcfEnc:
                        partnerUser.LoginPassword = password;

                        if (databasePartnerUser.UpdatePassword(conn, partnerUser))
                        {
                            // A successful update returns the response untouched, with its default
                            // error fields.
                            return returnData;
                        }


                        // A failed update leaves the switch and reaches the failure response
                        // below.
                        break;
                    default:
                        // A provider value not listed above throws; callers such as
                        // ValidateOTPPinMode turn the exception into error 9900.
                        throw new ArgumentOutOfRangeException();
                }
            }
            // Reached when the password was empty or the update failed.
            returnData.ErrorCode = AuditResultCode.PartnerUserLoginFailed.Code;
            returnData.ErrorMsg = databasePartnerUser.GetLastError();

            return returnData;
        }
        

        /// <summary>
        /// Validates a one-time password and, when a PIN is given, also stores that PIN as the
        /// user's password. Requires the AuthAdmin permission, audited as OTPValidation.
        /// </summary>
        public AuthServerResponseValidate ValidateOTPPinMode(string authServerPartnerLoginName, string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName, string authOTP, string printedSerialNumber, string pin)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponseValidate();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword,
                        ApiPermissionsEnum.AuthAdmin, AuditAction.OTPValidation);

                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }

                    if (authServerApi.ValidateOtp(conn, tablePartner, authServerPartnerUserLoginName, authOTP, printedSerialNumber))
                    {
                        returnData.ErrorCode = 0;
                        returnData.OCRAServerCode = authServerApi.OcraServerCode;

                        // An empty pin ends the call after validation, with the OCRA server code
                        // in the response.
                        if (!pin.IsNullOrEmpty())
                        {
                            // The whole response is replaced by UpdateUserPassword's result, so
                            // the caller then receives that method's error fields and not the
                            // OCRAServerCode set just above. Both steps share this method's
                            // connection, which stays open until its finally.
                            returnData = UpdateUserPassword(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, 
                                authServerPartnerUserLoginName, pin);
                        }
                    }
                    else
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        /// <summary>
        /// Checks a user, either by password or, when noAuth is true, by login name alone, and
        /// lists the user's devices. ErrorCode is Success, or PinResetMode when the lookup flagged
        /// a PIN reset.
        /// </summary>
        public AuthServerResponseValidateUser ValidateUser(string authServerPartnerLoginName, string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName, string authServerPartnerUserPassword, bool noAuth)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponseValidateUser();
            // Only the noAuth path sets this flag, so a password check never returns PinResetMode.
            var isPinReset = false;
            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    
                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword,
                        ApiPermissionsEnum.Login, AuditAction.LoginFailed);
                    if (tablePartner == null)
                    {
                        // A failed partner check is reported as PartnerUserLoginFailed, not with
                        // the API's own code, though the API's message is kept.
                        returnData.ErrorCode = AuditResultCode.PartnerUserLoginFailed.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }

                    TablePartnerUser tablePartnerUser;
                    // With noAuth the password is not checked: the user only has to exist under
                    // the authorized partner.
                    if (noAuth)
                    {
                        var sDb = new InterfacePartnerUser();
                        tablePartnerUser =sDb.FindPartnerUser(conn, tablePartner.Id, authServerPartnerUserLoginName);
                        if (tablePartnerUser == null)
                        {
                            returnData.ErrorCode = AuditResultCode.PartnerUserLoginFailed.Code;

                            returnData.ErrorMsg = sDb.GetLastError();
                            return returnData;
                        }

                        // PinResetMode is read from the database object right after the lookup
                        // that set it.
                        isPinReset = sDb.PinResetMode;
                    }
                    else
                    {
                        // Password check through the API as an end user; the two true arguments
                        // are passed as fixed values.
                        tablePartnerUser = authServerApi.ValidateUser(conn, tablePartner, authServerPartnerUserLoginName, 
                            authServerPartnerUserPassword, true, LoginUserTypeEnum.EndUser, true);
                    }

                    if (tablePartnerUser != null)
                    {
                        InterfaceDevice deviceDb = new InterfaceDevice();
                        // Despite its name, the lookup is given the user's id and returns the
                        // user's device rows.
                        TableDevice[] partnerUserDeviceList = deviceDb.FindDeviceByPrintedSerialNumber(conn, tablePartnerUser.Id);

                        if (partnerUserDeviceList != null && partnerUserDeviceList.Length > 0)
                        {
                            // The Device array is created only when at least one device exists;
                            // otherwise the response leaves it at its default.
                            returnData.Device = new Device[partnerUserDeviceList.Length];

                            for (int i = 0; i < partnerUserDeviceList.Length; i++)
                            {
                                returnData.Device[i] = new Device();
                                returnData.Device[i].DeviceType = partnerUserDeviceList[i].DeviceType;
                                returnData.Device[i].DeviceOTPType = (short) partnerUserDeviceList[i].OTPType;
                                returnData.Device[i].DeviceOTPLength = (short) partnerUserDeviceList[i].OTPLength;

                                // The serial number is copied only when present, so devices
                                // without one keep the Device object's default.
                                if (!partnerUserDeviceList[i].PrintedSerialNumber.IsNullOrEmpty())
                                {
                                    returnData.Device[i].DeviceSerialNumber = partnerUserDeviceList[i].PrintedSerialNumber;
                                }
                            }
                        }

                        // Reached only when a user was found, whether or not any devices were
                        // found.
                        returnData.ErrorCode = isPinReset ? AuditResultCode.PinResetMode.Code : AuditResultCode.Success.Code;
                    }
                    else
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        /// <summary>
        /// Sends a password recovery email to a user. It needs the ForgotPassword permission,
        /// audited as PasswordRecovery, and a configured default sender address.
        /// </summary>
        public AuthServerResponse SendPasswordRecoveryEmail(string authServerPartnerLoginName, string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponse();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword,
                        ApiPermissionsEnum.ForgotPassword, AuditAction.PasswordRecovery);

                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }

                    string fromEmailAddress = SyleLioConfiguration.DefaultFromEmailAddress;

                    // Without a default sender address the call stops with code 9999 before
                    // anything is sent.
                    if (fromEmailAddress.IsNullOrEmpty())
                    {
                        returnData.ErrorCode = 9999;
                        returnData.ErrorMsg = "System.DefaultFromEmailAddress not set";
                        return returnData;
                    }

                    // The body and subject are the fixed defaults declared at the top of the
                    // class.
                    string emailBody = DefaultForgotPasswordBody;
                    string emailSubject = DefaultForgotPasswordSubject;

                    string resetBaseUrl = SyleLioConfiguration.AuthorizationServerUrl;

                    if (!resetBaseUrl.IsNullOrEmpty())
                    {
                        // Rewrites the auth server URL into the recovery page URL: for example
                        // "host/AuthServer/" becomes "host/forgotpassword_recovery.aspx". An empty
                        // or null URL is passed on unchanged.
                        resetBaseUrl = resetBaseUrl.Replace("AuthServer/", "forgotpassword_recovery.aspx");
                    }

                    // The reset base URL and the body with its %reseturl% token are both handed to
                    // the API; the final argument is passed as true.
                    if (authServerApi.SendPasswordRecoveryEmail(conn, tablePartner, authServerPartnerUserLoginName, 
                        emailSubject, emailBody, resetBaseUrl, true) == true)
                    {
                        returnData.ErrorCode = 0;
                    }
                    else
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        /// <summary>
        /// Creates a server challenge for a user's device, chosen by printed serial number, and
        /// returns the OCRA server code. Requires the AuthAdmin2 permission, audited as
        /// CreateServerChallenge.
        /// </summary>
        public AuthServerResponseCreateServerChallenge CreateServerChallenge(string authServerPartnerLoginName,
            string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string printedSerialNumber)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponseCreateServerChallenge();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword,
                        ApiPermissionsEnum.AuthAdmin2, AuditAction.CreateServerChallenge);

                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }

                    // On success the OCRA code comes from the API object's state after the call,
                    // not from the return value.
                    if (authServerApi.CreateServerChallenge(conn, tablePartner, authServerPartnerUserLoginName, printedSerialNumber))
                    {
                        returnData.ErrorCode = 0;
                        returnData.OCRAServerCode = authServerApi.OcraServerCode;
                    }
                    else
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }
        
        /// <summary> Activates a device (after device is provisioned at Auth Server) </summary>
        /// <param name="authServerPartnerLoginName">partner login name</param>
        /// <param name="authServerPartnerLoginPassword">partner login pass</param>
        /// <param name="authServerPartnerUserLoginName">partner user login name</param>
        /// <param name="otp1">OTP Sampling 1</param>
        /// <param name="otp2">OTP sampling 2</param>
        /// <param name="printedSerialNumber">Printed Serial Number, if available, null otherwise</param>
        /// <returns> Response with the error code and message </returns>
        public AuthServerResponse ActivateDevice(string authServerPartnerLoginName, string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName, string otp1, string otp2, string printedSerialNumber)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponse();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    // Requires the ActivateDevice permission and is audited under the same action.
                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName,
                        authServerPartnerLoginPassword, ApiPermissionsEnum.ActivateDevice, AuditAction.ActivateDevice);

                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }
                    
                    // Two one-time password samples from the device are passed together; the API's
                    // boolean result alone decides between code 0 and its error fields.
                    if (authServerApi.ActivateTokenDevice(conn, tablePartner, authServerPartnerUserLoginName, otp1, otp2,
                        printedSerialNumber))
                    {
                        returnData.ErrorCode = 0;
                    }
                    else
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }
        
        /// <summary>
        /// Resynchronizes a user's token device from two consecutive one-time password samples.
        /// Requires the SyncDevice permission, audited as ReSyncDevice.
        /// </summary>
        public AuthServerResponse SynchronizeDevice(string authServerPartnerLoginName, string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName, string otp1, string otp2, string printedSerialNumber)
        {
            Connection conn = new Connection();
            var returnData = new AuthServerResponse();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = new IpAddressData(GetClientIPAddress());
                    TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword,
                        ApiPermissionsEnum.SyncDevice, AuditAction.ReSyncDevice);

                    if (tablePartner == null)
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                        return returnData;
                    }

                    // On false the API's error code and message explain why resynchronization
                    // failed.
                    if (authServerApi.ReSyncTokenDevice(conn, tablePartner, authServerPartnerUserLoginName, otp1, otp2, printedSerialNumber))
                    {
                        returnData.ErrorCode = 0;
                    }
                    else
                    {
                        returnData.ErrorCode = authServerApi.ErrorCode.Code;
                        returnData.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
                else
                {
                    returnData.ErrorCode = _errorCode;
                    returnData.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                returnData.ErrorCode = 9900;
                returnData.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return returnData;
        }

        /// <summary>
        /// Connects and opens the given connection, returning true on success. On failure it
        /// returns false and leaves the reason in _errorCode and _errorMsg, 9900 with either a
        /// fixed text or the exception message, instead of throwing.
        /// </summary>
        private bool GetConnection(Connection conn)
        {
            try
            {
                // Cleared first so a successful connection never leaves error values behind for
                // the caller to read.
                _errorCode = 0;
                _errorMsg = string.Empty;

                // Connect(false) has to succeed before OpenConnection is called; a false result
                // falls through to the fixed error message below.
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    return true;
                }

                _errorCode = 9900;
                _errorMsg = "Unable to connect to the database.";
            }
            catch (Exception ex)
            {
                // Exceptions from either Connect or OpenConnection are caught here, so the public
                // operations only see a false return.
                _errorCode = 9900;
                _errorMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Returns the caller's IP address, or "unknown" when it is not available.
        /// </summary>
        /// <returns></returns>
        private string GetClientIPAddress()
        {
            // Reads the remote endpoint property from the current WCF operation context; the as
            // cast gives null when the property is missing or of another type.
            var endpoint = OperationContext.Current.IncomingMessageProperties[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name] as System.ServiceModel.Channels.RemoteEndpointMessageProperty;

            if (endpoint == null)
            {
                // The fallback text is what AuthServerApi receives through IpAddressData when no
                // endpoint is known.
                return "unknown";
            }

            return endpoint.Address;
        }

    }
}
