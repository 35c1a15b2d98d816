/*
 * Exposes per-call WCF operations for U2F/FIDO security keys, facet lists, user validation and
 * enrollment, push messages and one-time passwords. Every operation follows one path.
 * GetConnection opens a database Connection, and an AuthServerApi is built with the caller's
 * address from GetClientIPAddress. Most operations then authorize the partner credentials through
 * IsApiRequestAuthorized. Most that take a user login name pass it through GetRealUsername first.
 * Finally the API's ErrorCode and ErrorMsg are copied into the response. Each operation closes its
 * connection in a finally block. When the connection fails, the response carries the error fields
 * that GetConnection left behind.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using PribeRio;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using Constants = SyleLioClassLib.Constants;
using System.ServiceModel.Channels;

namespace DalriTra
{
    /// <summary>
    /// PerCall gives every request its own instance, so the _errorCode and _errorMsg that
    /// GetConnection writes belong to that one request and are not shared across concurrent calls
    /// despite ConcurrencyMode.Multiple.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SyleLioAuthServiceU2F : ISyleLioAuthServiceU2F
    {
        /// <summary>
        /// Holds the code that GetConnection sets when it fails; it stays 0 unless GetConnection
        /// failed.
        /// </summary>
        private int _errorCode;
        /// <summary>
        /// Only GetConnection writes this; it holds the reason the connection could not be made.
        /// </summary>
        private string _errorMsg = string.Empty;

        /// <summary>
        /// Deletes one security key of a user, with keyIdentifierType choosing how keyIdentifier is
        /// matched; the API call does its own partner checks, since no IsApiRequestAuthorized call
        /// appears here.
        /// </summary>
        public AuthServerU2FResponse DeleteSecurityKey(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string appId, string keyIdentifier, short keyIdentifierType)
        {
            // Created before the try so the finally can call CloseConnection on every path,
            // including a failed GetConnection or an exception.
            var conn = new Connection();
            var response = new AuthServerU2FResponse();

            try
            {
                if (GetConnection(conn))
                {
                    // Enum.Parse reads the short's decimal text, so keyIdentifierType 2 becomes
                    // "2" and then the enum member with value 2; a numeric string for an undefined
                    // value still parses without throwing.
                    var deleteSecurityKeyIndicator = (DeleteSecurityKeyIndicatorEnum)Enum.Parse(typeof(DeleteSecurityKeyIndicatorEnum), keyIdentifierType.ToString());
                    // The remote address is attached to the API object before any call, so each
                    // API operation below can use it; it is an empty string when no endpoint
                    // property exists.
                    var api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    // The user argument may be a session token; GetRealUsername returns the
                    // matching login name or the argument unchanged.
                    api.DeleteSecurityKey(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, GetRealUsername(conn, authServerPartnerUserLoginName), appId, keyIdentifier, deleteSecurityKeyIndicator);

                    // The API reports its outcome through its own ErrorCode and ErrorMsg rather
                    // than a return value, so they are read right after the call.
                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;
                }
                else
                {
                    // Connection failure: these are the values GetConnection just set, 9900 plus
                    // the failure text.
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed Enum.Parse or one from the API, becomes the
                // generic code 9900 with the exception text.
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }

            return response;
        }

        /// <summary>
        /// Removes all of the user's keys for appId through the same API method as
        /// DeleteSecurityKey, passing a null identifier and the All indicator, so there is no
        /// identifier type to parse.
        /// </summary>
        public AuthServerU2FResponse DeleteAllSecurityKeys(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string appId)
        {
            var conn = new Connection();
            var response = new AuthServerU2FResponse();

            try
            {
                if (GetConnection(conn))
                {
                    var api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    api.DeleteSecurityKey(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, GetRealUsername(conn, authServerPartnerUserLoginName), appId, null, DeleteSecurityKeyIndicatorEnum.All);
                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }

            return response;
        }

        /// <summary>
        /// Takes no user argument: only the partner credentials and appId reach the API, which
        /// returns the facet strings.
        /// </summary>
        public AuthServerU2FResponseGetFacetList GetFacetU2FList(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string appId)
        {
            var conn = new Connection();
            var response = new AuthServerU2FResponseGetFacetList();
            
            try
            {
                if (GetConnection(conn))
                {
                    var api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    var facetList = api.GetU2FFacetList(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, appId);
                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;
                    // The facets are copied only when the code equals NoError; on any other code
                    // FacetList keeps whatever default the response type gives it.
                    if (response.ErrorCode == (int)AuthServerApiErrorCodes.NoError)
                    {
                        // Copies the list into an array in the same order, so a list of three
                        // facets becomes an array of length 3 with index 0 first.
                        var value = new string[facetList.Count];
                        for (var i = 0; i < facetList.Count; i++)
                        {
                            value[i] = facetList[i];
                        }
                        response.FacetList = value;
                    }
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }

            return response;
        }

        /// <summary>
        /// First half of app key enrollment: after authorization it gets server challenge data for
        /// the user and the user's already registered keys as sign data.
        /// </summary>
        public AuthServerU2FResponseEnrollAppU2FInit EnrollAppU2FInit(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string appId)
        {
            var conn = new Connection();
            var response = new AuthServerU2FResponseEnrollAppU2FInit();
            // Starts as an empty list and is passed by ref, so the API may fill it or replace it,
            // including with null, which is why it is checked before use.
            var signData = new List<TableDeviceFIDOApp>();

            try
            {
                if (GetConnection(conn))
                {
                    var api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    // A null partner means the credentials or the EnrollAppFido2 permission were
                    // refused; the early return still runs the finally and closes the connection.
                    var partner = api.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.EnrollAppFido2, Constants.AuditAction.EnrollAppFido2);
                    if (partner == null)
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                        return response;
                    }

                    // The name is resolved after authorization, so a refused partner never
                    // triggers the session token lookup.
                    var serverData = api.EnrollAppU2FInit(conn, partner, GetRealUsername(conn, authServerPartnerUserLoginName), appId, ref signData);
                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;

                    // Server data and sign data are read only on code 0; on any other code the
                    // response carries just the error fields.
                    if (response.ErrorCode == 0)
                    {
                        response.AppIDB64Hash = serverData.AppIdHashB64;
                        response.ChallengeB64Hash = serverData.ChallengeHashB64;
                        response.SessionIDB64 = serverData.SessionIdB64;

                        if (signData != null)
                        {
                            // Maps each stored record to the wire type one to one, so a user with
                            // two registered keys gets a SignData array of two entries in list
                            // order.
                            var value = new AuthServerU2FResponseSignData[signData.Count];
                            for (var i = 0; i < signData.Count; i++)
                            {
                                var x = new AuthServerU2FResponseSignData
                                {
                                    AppID = signData[i].AppIdFriendlyName,
                                    ChallengeB64 = signData[i].ChallengeHashB64,
                                    SessionIDB64 = signData[i].SessionIdB64,
                                    KeyHandleB64 = signData[i].KeyHandleB64,
                                    SecurityKeyName = signData[i].UserDefinedName,
                                    Transports = signData[i].SupportedTransports
                                };
                                value[i] = x;
                            }
                            response.SignData = value;
                        }
                    }
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        /// <summary>
        /// Checks the partner credentials and the user's password together in one API call; the
        /// login name is used as given, without GetRealUsername.
        /// </summary>
        public AuthServerU2FResponse ValidateU2FUser(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string authServerPartnerUserPassword)
        {
            Connection conn = new Connection();
            AuthServerU2FResponse response = new AuthServerU2FResponse();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    TablePartnerUser partnerUser = api.ValidateUser(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, authServerPartnerUserLoginName, authServerPartnerUserPassword, true, LoginUserTypeEnum.AdminPortalUser, true);

                    // Success is judged by a non-null user record; ErrorCode is set to 0 and
                    // ErrorMsg keeps the response's default.
                    if (partnerUser != null)
                    {
                        response.ErrorCode = 0;
                    }
                    else
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                    }
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        /// <summary>
        /// Enrolls a user, and with onlyAddDevice set it takes the client-with-software-device
        /// path; the new device id comes back in the response.
        /// </summary>
        public AuthServerU2FResponseAddUser AddU2FUser(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string firstName, string lastName, string loginName, string loginPassword, string email, string mobilePhone, bool onlyAddDevice, short notificationMethod)
        {
            Connection conn = new Connection();
            AuthServerU2FResponseAddUser response = new AuthServerU2FResponseAddUser();
            string deviceId = string.Empty;
            const string osId = "12";

            try
            {
                if (GetConnection(conn))
                {
                    // Only two request types can arise here: false gives AddClient and true gives
                    // AddClientWithSoftwareDevice.
                    int requestType = onlyAddDevice ? (int)AddU2FUserRequestTypeEnum.AddClientWithSoftwareDevice : (int)AddU2FUserRequestTypeEnum.AddClient;
                    AuthServerApi api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    string sms;
                    TablePartner partner = null;

                    // For AddClient this first check needs CreateApplicationUser;
                    // AddClientWithSoftwareDevice skips it and starts with partner still null.
                    if ((requestType == (int)AddU2FUserRequestTypeEnum.AddClient) || (requestType == (int)AddU2FUserRequestTypeEnum.NoOption))
                    {
                        partner = api.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.CreateApplicationUser, Constants.AuditAction.EnrollUser);
                        if (partner == null)
                        {
                            response.ErrorCode = api.ErrorCode.Code;
                            response.ErrorMsg = api.ErrorMsg;
                            return response;
                        }
                    }

                    if ((requestType == (int)AddU2FUserRequestTypeEnum.AddClient) || (requestType == (int)AddU2FUserRequestTypeEnum.AddClientWithSoftwareDevice))
                    {
                        // Both request types reaching here need EnrollSoftwareClientDevice, and
                        // this result replaces any partner from the first check, so for AddClient
                        // both permissions must pass.
                        partner = api.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.EnrollSoftwareClientDevice, Constants.AuditAction.EnrollUser);
                    }

                    // Catches a refusal of the second check, or a partner still null when neither
                    // check ran.
                    if (partner == null)
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                        return response;
                    }

                    // The deviceId and sms out values are written by EnrollUser; the mobile usage
                    // is fixed to the Fido flag and the admin role to API.
                    api.EnrollUser(conn, partner, firstName, lastName, loginName, loginPassword, email, mobilePhone, osId, ((int)OsTypeEnum.iOS).ToString(), "6", "256", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, DeviceEnabledStatusEnum.Enabled, UserStatusEnum.Enabled, string.Empty,
                        string.Empty, string.Empty, string.Empty, out deviceId, requestType, new Constants.MobileUsage(Constants.MobileUsage.FlagsEnum.Fido), String.Empty, String.Empty, false, out sms, notificationMethod.ToString().ToNotificationTransport(), true, AdminRoleEnum.API, null, null);

                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;
                    // DeviceId is copied whatever the error code, so on failure it holds what
                    // EnrollUser left in the out value.
                    response.DeviceId = deviceId;
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        /// <summary>
        /// Pairs with EnrollAppU2FInit: same EnrollAppFido2 permission and audit action, then the
        /// registration, session and client data go to the API for the resolved user.
        /// </summary>
        public AuthServerU2FResponseEnrollAppU2F EnrollAppU2F(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string printedSerialNumber, string securityKeyName, string b64RegistrationData, string b64SessionId, string b64ClientData, string version)
        {
            Connection conn = new Connection();
            AuthServerU2FResponseEnrollAppU2F response = new AuthServerU2FResponseEnrollAppU2F();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    TablePartner partner = api.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.EnrollAppFido2, Constants.AuditAction.EnrollAppFido2);
                    if (partner == null)
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                        return response;
                    }

                    api.EnrollAppU2F(conn, partner, GetRealUsername(conn, authServerPartnerUserLoginName), printedSerialNumber, securityKeyName, b64RegistrationData, b64SessionId, b64ClientData, version);
                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        /// <summary>
        /// Begins key signing: after ValidateAppFido2 authorization it asks the API for sign data
        /// of the user's keys for appId.
        /// </summary>
        public AuthServerU2FResponseSignAppU2FInit SignAppU2FInit(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string appId, string authServerPartnerUserLoginName)
        {
            Connection conn = new Connection();
            AuthServerU2FResponseSignAppU2FInit response = new AuthServerU2FResponseSignAppU2FInit();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    TablePartner partner = api.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.ValidateAppFido2, Constants.AuditAction.ValidateAppFido2);
                    if (partner == null)
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                        return response;
                    }

                    var signData = api.ValidateAppU2FInit(conn, partner, appId, GetRealUsername(conn, authServerPartnerUserLoginName), null);
                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;

                    // Unlike EnrollAppU2FInit, sign data is copied whenever the list is non-null,
                    // even when ErrorCode is not 0.
                    if (signData != null)
                    {
                        var value = new AuthServerU2FResponseSignData[signData.Count];
                        for (var i = 0; i < signData.Count; i++)
                        {
                            var x = new AuthServerU2FResponseSignData
                            {
                                AppID = signData[i].AppIdFriendlyName,
                                ChallengeB64 = signData[i].ChallengeHashB64,
                                SessionIDB64 = signData[i].SessionIdB64,
                                KeyHandleB64 = signData[i].KeyHandleB64,
                                SecurityKeyName = signData[i].UserDefinedName,
                                Transports = signData[i].SupportedTransports
                            };
                            value[i] = x;
                        }
                        response.SignData = value;
                    }
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        /// <summary>
        /// Completes signing under the same ValidateAppFido2 permission as SignAppU2FInit, passing
        /// session, browser and signature data to the API.
        /// </summary>
        public AuthServerU2FResponseSignAppU2F SignAppU2F(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string printedSerialNumber, string b64SessionId, string b64BrowserData, string b64SignData)
        {
            Connection conn = new Connection();
            AuthServerU2FResponseSignAppU2F response = new AuthServerU2FResponseSignAppU2F();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    TablePartner partner = api.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.ValidateAppFido2, Constants.AuditAction.ValidateAppFido2);
                    if (partner == null)
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                        return response;
                    }

                    api.ValidateAppU2F(conn, partner, GetRealUsername(conn, authServerPartnerUserLoginName), b64SessionId, b64BrowserData, b64SignData);
                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        /// <summary>
        /// Has no catch block, so an exception leaves the method after the finally closes the
        /// connection, instead of becoming code 9900 in the response.
        /// </summary>
        public AuthServerU2FResponseSendPush SendPushMessage(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string printedSerialNumber, short deliveryMethod, string appName, string account, string reason, string relyingPartyUrl)
        {
            Connection conn = new Connection();
            AuthServerU2FResponseSendPush response = new AuthServerU2FResponseSendPush();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    // The permission follows the delivery method: PushQrCode needs
                    // SendPushActiveSessionData, WearableDevice needs SendPushWearableDeviceData,
                    // and any other value needs SendPush.
                    ApiPermissionsEnum requestedDeliveryMethod = ApiPermissionsEnum.SendPush;
                    if (deliveryMethod == (int)DeliveryMethodEnum.PushQrCode)
                    { requestedDeliveryMethod = ApiPermissionsEnum.SendPushActiveSessionData; }
                    else if (deliveryMethod == (int)DeliveryMethodEnum.WearableDevice)
                    { requestedDeliveryMethod = ApiPermissionsEnum.SendPushWearableDeviceData; }

                    TablePartner partner = api.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, requestedDeliveryMethod, Constants.AuditAction.SendOTP);
                    if (partner == null)
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                        return response;
                    }

                    string authnReqId;
                    // The API writes the request id into authnReqId; it is returned even when
                    // ErrorCode reports a failure.
                    api.SendPushMessage(conn, partner, GetRealUsername(conn, authServerPartnerUserLoginName), string.Empty, deliveryMethod, appName, account, reason, relyingPartyUrl, string.Empty, string.Empty, out authnReqId, null);

                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;
                    // IsUserPushAuthenticated takes an id of this kind as its authnReqId argument.
                    response.AuthnUserReqId = authnReqId;
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        /// <summary>
        /// Has no catch block, so an exception propagates to the caller after the connection is
        /// closed; the outcome is read only from the API's error fields.
        /// </summary>
        public AuthServerU2FResponse IsUserPushAuthenticated(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string authnReqId)
        {
            Connection conn = new Connection();
            AuthServerU2FResponse response = new AuthServerU2FResponse();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    TablePartner partner = api.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.ValidatePush, Constants.AuditAction.OTPValidation);

                    if (partner == null)
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                        return response;
                    }

                    api.IsUserPushAuthenticated(conn, partner, GetRealUsername(conn, authServerPartnerUserLoginName), authnReqId);
                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        /// <summary>
        /// Has no catch block, so exceptions propagate after the finally closes the connection.
        /// </summary>
        public AuthServerU2FResponse SendOTP(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string printedSerialNumber, short deliveryMethod)
        {
            Connection conn = new Connection();
            AuthServerU2FResponse response = new AuthServerU2FResponse();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    // Sms needs SendOtpSms, Email needs SendOtpEmail, and any other deliveryMethod
                    // value keeps SendOtpBoth.
                    var requestedDeliveryMethod = ApiPermissionsEnum.SendOtpBoth;
                    switch (deliveryMethod)
                    {
                        case (int)DeliveryMethodEnum.Sms:
                            requestedDeliveryMethod = ApiPermissionsEnum.SendOtpSms;
                            break;
                        case (int)DeliveryMethodEnum.Email:
                            requestedDeliveryMethod = ApiPermissionsEnum.SendOtpEmail;
                            break;
                    }

                    TablePartner partner = api.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, requestedDeliveryMethod, Constants.AuditAction.SendOTP);
                    if (partner == null)
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                        return response;
                    }

                    // The raw deliveryMethod is still passed on, so the permission checked and the
                    // delivery requested come from the same value.
                    api.SendOtp(conn, partner, GetRealUsername(conn, authServerPartnerUserLoginName), printedSerialNumber, string.Empty, deliveryMethod, false, null, null);
                    response.ErrorCode = api.ErrorCode.Code;
                    response.ErrorMsg = api.ErrorMsg;
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        public AuthServerU2FResponse ValidateOTP(string authServerPartnerLoginName, string authServerPartnerLoginPassword, string authServerPartnerUserLoginName, string authOtp, string printedSerialNumber)
        {
            Connection conn = new Connection();
            AuthServerU2FResponse response = new AuthServerU2FResponse();

            try
            {
                if (GetConnection(conn))
                {
                    AuthServerApi api = new AuthServerApi { IpAddressData = new IpAddressData(GetClientIPAddress()) };
                    TablePartner partner = api.IsApiRequestAuthorized(conn, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.ValidateOTP, Constants.AuditAction.OTPValidation);
                    if (partner == null)
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                        return response;
                    }

                    // A true result sets code 0 and leaves ErrorMsg at its default; false copies
                    // the API's error fields.
                    bool success = api.ValidateOtp(conn, partner, GetRealUsername(conn, authServerPartnerUserLoginName), authOtp, printedSerialNumber);

                    if (success)
                    {
                        response.ErrorCode = 0;
                    }
                    else
                    {
                        response.ErrorCode = api.ErrorCode.Code;
                        response.ErrorMsg = api.ErrorMsg;
                    }
                }
                else
                {
                    response.ErrorCode = _errorCode;
                    response.ErrorMsg = _errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }
            return response;
        }

        /// <summary>
        /// Looks up the SSO activation record for a mobile session token through
        /// InterfacePartnerUserSsoActivation, optionally with the mobile address.
        /// </summary>
        protected TablePartnerUserSSOActivation GetSessionTokenBySessionTokenId(Connection conn, string sessionTokenId, string mobileIp = null)
        {
            var fPartnerUserSso = new InterfacePartnerUserSsoActivation();
            return fPartnerUserSso.FindAccountByMobileSessionToken(conn, sessionTokenId, mobileIp);
        }

        /// <summary>
        /// Returns the argument unchanged unless it is a session token whose activation record
        /// leads to a partner user with matching partner and user ids. A plain login name finds no
        /// record and passes straight through, so callers may send either form.
        /// </summary>
        protected string GetRealUsername(Connection conn, string sessionToken)
        {
            var tPartnerUserSso = GetSessionTokenBySessionTokenId(conn, sessionToken);
            if (tPartnerUserSso == null)
            {
                return sessionToken;
            }

            var fPartnerUser = new InterfacePartnerUser();
            var tPartnerUser = fPartnerUser.GetPartnerUser(conn, tPartnerUserSso.PartnerUserId);
            if (tPartnerUser == null)
            {
                return sessionToken;
            }

            // Both ids on the user record must agree with the activation record before its login
            // name is trusted as the result.
            if (tPartnerUser.PartnerId != tPartnerUserSso.PartnerId || tPartnerUser.Id != tPartnerUserSso.PartnerUserId)
            {
                return sessionToken;
            }

            if (tPartnerUser.Id != tPartnerUserSso.PartnerUserId)
            {
                return sessionToken;
            }

            // Reached only when the token, the user and the id checks all line up.
            return tPartnerUser.LoginName;
        }

        /// <summary>
        /// Returns true only after both Connect(false) and OpenConnection succeed. On false it
        /// leaves 9900 and a message in the instance fields for the caller to copy. Exceptions are
        /// caught here, so callers see only the return value.
        /// </summary>
        private bool GetConnection(Connection conn)
        {
            try
            {
                // Connect(false) returning false without an exception sets the error fields
                // to the generic error code.
                if (conn.Connect(false))
                {
                    // Runs only after Connect succeeded; an exception here is caught below and
                    // leaves the same 9900 code.
                    conn.OpenConnection();
                    return true;
                }
                _errorCode = 9900;
                _errorMsg = "Could not connect to the database.";
            }
            catch (Exception ex)
            {
                // Exception text replaces the fixed message so the response shows the actual
                // cause.
                _errorCode = 9900;
                _errorMsg = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// OperationContext.Current is set only while a WCF operation runs, so this is called from
        /// inside the operations; it reads the remote endpoint property of the incoming message.
        /// </summary>
        private string GetClientIPAddress()
        {
            var requestProperty = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

            if (requestProperty == null)
            {
                // With no endpoint property the API receives an empty address instead of an
                // exception.
                return string.Empty;
            }

            return requestProperty.Address;
        }
    }
}
