/*
 * Exposes SOAP web methods that let a partner enroll users, provision devices and QR codes,
 * validate OTPs, create server challenges, activate or resynchronize tokens, and create or update
 * user transactions. Most methods follow one pattern: build a Connection and a response object,
 * open the database through GetConnection, create an AuthServerApi stamped with the caller's IP
 * address, often check credentials and a permission with IsApiRequestAuthorized, run the
 * operation, and copy ErrorCode.Code and ErrorMsg into the response. Every method closes its
 * connection in a finally block. Each call gets its own connection and AuthServerApi, so no state
 * is shared between requests.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using SyleLioClassLib;
using SyleLioClassLib.Utility;
using Enums = SyleLioClassLib.Enums;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;




namespace AuthServerAPISOA
{
    public class AuthServerService : System.Web.Services.WebService
    {
        /// <summary>
        /// The partner credentials go straight to CreateTransaction instead of being checked here
        /// with IsApiRequestAuthorized, so any authorization failure shows up through that call's
        /// error fields. The error fields are copied whatever the outcome, and
        /// TransactionApprovalCode is set only when a transaction record comes back.
        /// </summary>
        [WebMethod(Description = "Create User Transaction Record")]
        public AuthServerResponseCreateTransaction CreateUserTransaction(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string loginName, string transactionMessage, string referenceCode, bool sendSMS, bool sendEmail)
        {
            Connection conn = new Connection();
            // The response object exists before the try block, so it can be returned even when
            // nothing inside the try runs.
            AuthServerResponseCreateTransaction resp = new AuthServerResponseCreateTransaction();
            try
            {
                // When GetConnection returns false, the body is skipped and resp is returned just
                // as it was constructed; the finally block still closes the connection. Every web
                // method below uses this same guard.
                if (GetConnection(conn, resp.ErrorMsg, resp.ErrorCode) == true)
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);
                    TablePartnerUserTransaction transaction = authServerApi.CreateTransaction(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, loginName, transactionMessage, referenceCode, sendSMS, sendEmail);

                    resp.ErrorCode = authServerApi.ErrorCode.Code;
                    resp.ErrorMsg = authServerApi.ErrorMsg;
                    if (transaction != null)
                    {
                        resp.TransactionApprovalCode = transaction.ApprovalCode;
                    }
                }
            }
            finally
            {
                // Runs on every path. An exception from the API call is not caught in this method,
                // so it leaves the web method after this close.
                conn.CloseConnection();
            }
            return resp;
        }

        /// <summary>
        /// The approve flag picks the new status: true gives Approved and false gives Denied, and
        /// no other status can be requested through this method. The credentials are passed into
        /// UpdateTransactionStatus rather than checked here.
        /// </summary>
        [WebMethod(Description = "Update User Transaction Status")]
        public AuthServerResponse UpdateUserTransactionStatus(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string loginName, string approvalCode, string referenceCode,
            bool sendSMS, bool sendEmail, bool approve)
        {
            Connection conn = new Connection();
            AuthServerResponse resp = new AuthServerResponse();
            try
            {
                if (GetConnection(conn, resp.ErrorMsg, resp.ErrorCode) == true)
                {

                    Enums.AuthServerTransactionStatusEnum status = (approve == true) ? Enums.AuthServerTransactionStatusEnum.Approved : Enums.AuthServerTransactionStatusEnum.Denied;
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);
                    authServerApi.UpdateTransactionStatus(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, loginName, approvalCode, referenceCode, sendSMS, sendEmail, status);
                    resp.ErrorCode = authServerApi.ErrorCode.Code;
                    resp.ErrorMsg = authServerApi.ErrorMsg;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return resp;
        }

        [WebMethod(Description = "On-line User Enrollment")]
        public AuthServerResponseEnrollUser EnrollUser(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string firstName, string lastName, string loginName, String loginPassword, string email, string cellPhone, Int16 deviceType, Int16 otpType, Int16 otpLength, Int16 otpWindow, String otpPIN, string deviceId, bool onlyAddDevice, Int16 notificationMethod)
        {
            Connection conn = new Connection();
            AuthServerResponseEnrollUser resp = new AuthServerResponseEnrollUser();
            TablePartner partnerUserState = null;

            try
            {
                if (GetConnection(conn, resp.ErrorMsg, resp.ErrorCode) == true)
                {
                    // Only two request types are ever chosen here. onlyAddDevice set to false
                    // gives UserAndDevice, and set to true gives DeviceOnly, so the Optional case
                    // tested below is never chosen by this method.
                    int apiEnrollType = onlyAddDevice ? (int)AuthServerApi.EnrollApiRequestType.DeviceOnly : (int)AuthServerApi.EnrollApiRequestType.UserAndDevice;

                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);

                    // For UserAndDevice the partner must first pass the EnrollUser permission
                    // check. A failure returns at once, so the second check never runs.
                    if (apiEnrollType == (int)AuthServerApi.EnrollApiRequestType.UserAndDevice || apiEnrollType == (int)AuthServerApi.EnrollApiRequestType.Optional)
                    {
                        partnerUserState = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, Enums.ApiPermissionsEnum.EnrollUser, AuditAction.EnrollUser);
                        if (partnerUserState == null)
                        {
                            resp.ErrorCode = authServerApi.ErrorCode.Code;
                            resp.ErrorMsg = authServerApi.ErrorMsg;
                            return resp;
                        }
                    }

                    if (apiEnrollType == (int)AuthServerApi.EnrollApiRequestType.UserAndDevice || apiEnrollType == (int)AuthServerApi.EnrollApiRequestType.DeviceOnly)
                    {
                        // This overwrites partnerUserState, so for UserAndDevice the partner from
                        // this AddUserDevice check is the one used for enrollment. For DeviceOnly
                        // it is the only check.
                        partnerUserState = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, Enums.ApiPermissionsEnum.AddUserDevice, AuditAction.EnrollUser);
                    }

                    // After a passing first check, this test sees only the second result. For
                    // example, a partner with EnrollUser but without AddUserDevice fails here.
                    if (partnerUserState == null)
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                        return resp;
                    }


                    // userGroup is passed by ref, but whatever EnrollUser leaves in it is not put
                    // into the response.
                    String userGroup = string.Empty;

                    bool force = true;

                    MobileUsage mobileUsage = new MobileUsage(MobileUsage.FlagsEnum.MFA_Device);

                    // The numeric device and OTP settings are passed as strings, and
                    // notificationMethod becomes its decimal text (2 becomes "2") before
                    // ToNotificationTransport is applied. The profile, fallback and library
                    // arguments are fixed empty strings, the statuses passed are Enabled and
                    // Active with the MobileDeviceUser role, and deviceId goes by ref.
                    authServerApi.EnrollUser(
                    conn, partnerUserState, firstName, lastName, loginName, loginPassword, email, cellPhone,
                    deviceType.ToString(), otpType.ToString(), otpLength.ToString(), otpWindow.ToString(), otpPIN,
                    string.Empty, // integration library
                    string.Empty, string.Empty, string.Empty, string.Empty, // mobile profile
                    Enums.DeviceEnabledStatusEnum.Enabled, Enums.UserStatusEnum.Active, string.Empty,
                    string.Empty, string.Empty, string.Empty, // OTB fallback stuff
                    ref deviceId, apiEnrollType,
                    mobileUsage, // mobileUsage
                    string.Empty, string.Empty,
                    force,
                    ref userGroup, ((Int16)notificationMethod).ToString().ToNotificationTransport(), true,
                    Enums.AdminRoleEnum.MobileDeviceUser, (string)null, (string)null);

                    resp.ErrorCode = authServerApi.ErrorCode.Code;
                    resp.ErrorMsg = authServerApi.ErrorMsg;

                    // This is set even when enrollment failed. It then holds whatever EnrollUser
                    // left in the ref variable, which may be the caller's own value.
                    resp.DeviceId = deviceId;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return resp;
        }


        /// <summary>
        /// Reads the server clock through Util.GetCurrentUnixTime but still needs a working
        /// database connection; if GetConnection fails, ServerTime is left unset.
        /// </summary>
        [WebMethod(Description = "Get the system time")]
        public AuthServerResponseGetSystemTime GetSystemTime()
        {
            Connection conn = new Connection();
            AuthServerResponseGetSystemTime resp = new AuthServerResponseGetSystemTime();


            try
            {
                if (GetConnection(conn, resp.ErrorMsg, resp.ErrorCode) == true)
                {
                    AuthServerApi authServerApi = new AuthServerApi();

                    // The AuthServerApi here runs no operation and gets no IP address, so the
                    // error fields copied below are just its initial values.
                    long serverTime = SyleLioClassLib.Util.GetCurrentUnixTime();

                    resp.ErrorCode = authServerApi.ErrorCode.Code;
                    resp.ErrorMsg = authServerApi.ErrorMsg;
                    resp.ServerTime = serverTime;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return resp;
        }

        /// <summary>
        /// Unlike most methods here, this takes a user login name and password rather than partner
        /// credentials, and no IsApiRequestAuthorized check runs before ProvisionDevice. The out
        /// provisioning data is not put into the response.
        /// </summary>
        [WebMethod(Description = "Provision Device")]
        public AuthServerResponseProvisionDevice ProvisionDevice(string authServerPartnerUserLoginName, string AuthServerPartnerUserPassword, string deviceID, string physicalDeviceId)
        {
            Connection conn = new Connection();
            AuthServerResponseProvisionDevice resp = new AuthServerResponseProvisionDevice();
            try
            {
                if (GetConnection(conn, resp.ErrorMsg, resp.ErrorCode) == true)
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);
                    AuthServerApi.ProvisionMobile mobileProvisioningData;
                    TableDevice devInfo = authServerApi.ProvisionDevice(conn, authServerPartnerUserLoginName, AuthServerPartnerUserPassword, deviceID, physicalDeviceId, false, string.Empty, (string)null, 0, string.Empty, string.Empty, out mobileProvisioningData);

                    // The error fields are copied before the device fields, so a later
                    // configuration failure overwrites them.
                    resp.ErrorCode = authServerApi.ErrorCode.Code;
                    resp.ErrorMsg = authServerApi.ErrorMsg;

                    if (devInfo != null)
                    {

                        // Device settings are returned only when the AuthorizationServerUrl
                        // setting is non-empty. If it is empty or null, the response carries
                        // InvalidDeviceConfig and no device fields.
                        string authorizationServerURLInConfigSetting = SyleLioConfiguration.AuthorizationServerUrl;

                        if (authorizationServerURLInConfigSetting.IsNullOrEmpty() == false)
                        {
                            // Any exception while copying turns the result into
                            // InvalidDeviceConfig. For example, a null OTPWindowSize makes .Value
                            // throw. Fields assigned before the throw stay set in the response.
                            try
                            {
                                resp.Auth_Server_URL = authorizationServerURLInConfigSetting;
                                resp.DeviceVersion = devInfo.DeviceVersion;
                                resp.OTPType = (short)devInfo.OTPType;
                                resp.NextCounter = devInfo.NextCounter.ToInt64();
                                resp.MaxUses = devInfo.MaxUses.ToInt64();
                                resp.OTPLength = devInfo.OTPLength;
                                resp.OTPWindowSize = devInfo.OTPWindowSize.Value.ToInt16();
                                resp.printedSerialNumber = devInfo.PrintedSerialNumber;
                                resp.SecretKey = devInfo.SecretKey;
                                resp.StartingCounter = devInfo.StartingCounter.ToInt16();
                                resp.SecretKeyOCRAClient = devInfo.SecretKeyChallengeClient;
                                resp.SecretKeyOCRAServer = devInfo.SecretKeyChallengeServer;
                            }
                            catch (Exception)
                            {
                                resp.ErrorCode = AuditResultCode.InvalidDeviceConfig.Code;
                                // The message text is looked up by key through GetSystemMessage
                                // rather than taken from the failed device.
                                resp.ErrorMsg = authServerApi.GetSystemMessage("AuthServerAPISOA_InvalidDeviceConfig");
                            }
                        }
                        else
                        {
                            resp.ErrorCode = AuditResultCode.InvalidDeviceConfig.Code;
                            resp.ErrorMsg = authServerApi.GetSystemMessage("AuthServerAPISOA_InvalidDeviceConfigNoAuthServerURLInWeconfig");
                        }
                    }
                }
            }
            finally
            {
                conn.CloseConnection();
            }

            return resp;
        }

        /// <summary>
        /// Requires the DeviceProvisioning permission. Success is judged only by
        /// ProvisionGoogleDeviceQR returning a non-empty string, and ErrorMsg is not set on that
        /// path.
        /// </summary>
        [WebMethod(Description = "Get URL of QRCode to Provision device")]
        public AuthServerResponseProvisionQRCode ProvisionQRCode(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string deviceName)
        {
            Connection conn = new Connection();
            AuthServerResponseProvisionQRCode resp = new AuthServerResponseProvisionQRCode();
            try
            {
                if (GetConnection(conn, resp.ErrorMsg, resp.ErrorCode) == true)
                {
                    string qrCode;

                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);
                    TablePartner partner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, Enums.ApiPermissionsEnum.DeviceProvisioning, AuditAction.DeviceProvisioning);
                    if (partner == null)
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                        return resp;
                    }

                    qrCode = authServerApi.ProvisionGoogleDeviceQR(conn, partner, authServerPartnerUserLoginName, string.Empty, string.Empty, deviceName, true, (string)null, false, true);
                    if (string.IsNullOrEmpty(qrCode) == false)
                    {
                        // ErrorCode is forced to 0 here instead of being copied from the API.
                        resp.ErrorCode = 0;
                        resp.QRCodeURLCode = qrCode;
                    }
                    else
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
            }
            finally
            {
                conn.CloseConnection();
            }

            return resp;
        }

        /// <summary>
        /// Needs the PerformOnTimeRequest permission and is audited as OTPValidation.
        /// </summary>
        [WebMethod(Description = "Validate on OTP for a specific user")]
        public AuthServerResponseValidate ValidateOTP(string AuthServerPartnerLoginName, string AuthServerPartnerLoginPassword, string AuthServerPartnerUserLoginName, string AuthOTP, string PrintedSerialNumber)
        {
            Connection conn = new Connection();
            AuthServerResponseValidate resp = new AuthServerResponseValidate();
            try
            {
                if (GetConnection(conn, resp.ErrorMsg, resp.ErrorCode) == true)
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);

                    TablePartner partner = authServerApi.IsApiRequestAuthorized(conn, AuthServerPartnerLoginName, AuthServerPartnerLoginPassword, Enums.ApiPermissionsEnum.PerformOnTimeRequest, AuditAction.OTPValidation);
                    if (partner == null)
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                        return resp;
                    }

                    // On success ErrorCode is set to 0 and the API's OcraServerCode is returned.
                    // On failure the API's code and message are returned instead, with no server
                    // code.
                    if (authServerApi.ValidateOtp(conn, partner, AuthServerPartnerUserLoginName, AuthOTP, PrintedSerialNumber))
                    {
                        resp.ErrorCode = 0;
                        resp.OCRAServerCode = authServerApi.OcraServerCode;
                    }
                    else
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return resp;
        }


        /// <summary>
        /// Same shape as ValidateOTP, but it checks the CreateServerChallenge permission. The
        /// challenge reaches the caller through OcraServerCode only when CreateServerChallenge
        /// returns true.
        /// </summary>
        [WebMethod(Description = "Create Server Challenge Code")]
        public AuthServerResponseCreateServerChallenge CreateServerChallenge(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string printedSerialNumber)
        {
            Connection conn = new Connection();
            AuthServerResponseCreateServerChallenge resp = new AuthServerResponseCreateServerChallenge();
            try
            {
                if (GetConnection(conn, resp.ErrorMsg, resp.ErrorCode) == true)
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);
                    TablePartner partner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, Enums.ApiPermissionsEnum.CreateServerChallenge, AuditAction.CreateServerChallenge);
                    if (partner == null)
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                        return resp;
                    }

                    if (authServerApi.CreateServerChallenge(conn, partner, authServerPartnerUserLoginName, printedSerialNumber))
                    {
                        resp.ErrorCode = 0;
                        resp.OCRAServerCode = authServerApi.OcraServerCode;
                    }
                    else
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return resp;
        }

        /// <summary>
        /// Checks the DeviceStatusUpdate permission and is audited as OTPValidation. Both OTP
        /// values and the printed serial number go to ActivateTokenDevice.
        /// </summary>
        [WebMethod(Description = "Activate a token by serial number")]
        public AuthServerResponse ActivateDevice(string AuthServerPartnerLoginName, string AuthServerPartnerLoginPassword, string AuthServerPartnerUserLoginName, string Otp1, string Otp2, string PrintedSerialNumber)
        {
            Connection conn = new Connection();
            AuthServerResponse resp = new AuthServerResponse();
            try
            {
                if (GetConnection(conn, resp.ErrorMsg, resp.ErrorCode) == true)
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);

                    TablePartner partner = authServerApi.IsApiRequestAuthorized(conn, AuthServerPartnerLoginName, AuthServerPartnerLoginPassword, Enums.ApiPermissionsEnum.DeviceStatusUpdate, AuditAction.OTPValidation);
                    if (partner == null)
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                        return resp;
                    }

                    // Success reports only ErrorCode 0, with no message and no device data.
                    if (authServerApi.ActivateTokenDevice(conn, partner, AuthServerPartnerUserLoginName, Otp1, Otp2, PrintedSerialNumber))
                    {
                        resp.ErrorCode = 0;
                    }
                    else
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return resp;
        }
        /// <summary>
        /// Checks DeviceResynch and audits as ReSyncDevice. otp1 and otp2 go to ReSyncTokenDevice
        /// together with the printed serial number.
        /// </summary>
        [WebMethod(Description = "Synchronize a token by serial number")]
        public AuthServerResponse SynchronizeDevice(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string otp1, string otp2, string printedSerialNumber)
        {
            Connection conn = new Connection();
            AuthServerResponse resp = new AuthServerResponse();
            try
            {
                if (GetConnection(conn, resp.ErrorMsg, resp.ErrorCode) == true)
                {
                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(Context);

                    TablePartner partner = authServerApi.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, Enums.ApiPermissionsEnum.DeviceResynch, AuditAction.ReSyncDevice);
                    if (partner == null)
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                        return resp;
                    }

                    // Success reports ErrorCode 0 with no message; failure copies the API's code
                    // and message.
                    if (authServerApi.ReSyncTokenDevice(conn, partner, authServerPartnerUserLoginName, otp1, otp2, printedSerialNumber))
                    {
                        resp.ErrorCode = 0;
                    }
                    else
                    {
                        resp.ErrorCode = authServerApi.ErrorCode.Code;
                        resp.ErrorMsg = authServerApi.ErrorMsg;
                    }
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return resp;
        }

        /// <summary>
        /// Returns true only when Connect(false) reports true and OpenConnection does not throw. A
        /// false Connect returns false without an exception.
        /// </summary>
        private bool GetConnection(Connection conn, String ErrorMsg, int ErrorCode)
        {
            try
            {
                // Exceptions from Connect or OpenConnection are caught below, so a connection
                // failure reaches the web methods as false and never as an exception.
                if (conn.Connect(false) == true)
                {
                    conn.OpenConnection();
                    return true;
                }
            }
            catch (Exception e)
            {
                ErrorCode = 9900;
                ErrorMsg = e.Message;
            }
            return false;
        }
    }
}
