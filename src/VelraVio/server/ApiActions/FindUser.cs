/*
 * Handles a find-user API request by resolving the requested name, checking that the calling
 * partner may use the find-user permission, and returning that user's profile and devices, or a
 * formatted error. The stored login password is decrypted according to the partner's key provider
 * and is returned only when it is not a bcrypt hash. Apart from the early returns for a missing
 * name or an unauthorized partner, the result is written to the response trace at the end, and for
 * a found user the traced copy carries an empty password.
 */
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using VelraVio.server.Models;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;

namespace VelraVio.server.ApiActions
{
    public class FindUser : ApiAction, IApiAction
    {
        public bool Applies(string type)
        {
            // Matches the request type against the find-user constant, ignoring case.
            return type.Equals(server_response.FIND_USER, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object ret;
            object traceRet = null;
            var isDiscoverable = false;
            // The name is resolved before the empty check, so the check applies to the name
            // actually used for the lookup.
            username = GetUsername(json, username);
            var clientIp = sp.GetIpAddressData();
            // This string form of the client IP data is used only in trace entries.
            var serverIp = clientIp.ToString();
            if (username.IsNullOrEmpty())
            {
                WriteTraceRequestError(username, $"{server_response.FIND_USER}: No username provided.", serverIp, partner);
                ret = FormatError(server_response.FIND_USER, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
                return ret;
            }

            // checkEmail is optional; when it is present and true, FindUserEx is used instead of
            // FindUser.
            if (json["checkEmail"] != null)
                isDiscoverable = (bool)json["checkEmail"];
            try
            {
                var sRequest = (string)json.ToString();
                WriteTraceRequestJson(username, sRequest, serverIp, partner);

                // The finally block closes this connection on every path through the inner try,
                // including the early return for an unauthorized partner and any exception.
                var con = new Connection();
                try
                {
                    if (con.Connect(false))
                    {
                        con.OpenConnection();
                        var apiDataAccess = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(sRequest),
                            IpAddressData = clientIp
                        };

                        // A null result means the partner's credentials were rejected for this
                        // permission; the error code is then mapped through AuditResultCode.Find.
                        var reqPartner = apiDataAccess.IsApiRequestAuthorized(con, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.FIND_USER, AuditAction.FindUser);

                        if (reqPartner == null)
                        {
                            WriteTraceRequestError(username, $"{server_response.FIND_USER}: Api Error={apiDataAccess.ErrorMsg} Code={apiDataAccess.ErrorCode}", serverIp, partner);
                            ret = FormatError(server_response.FIND_USER, apiDataAccess.ErrorMsg, AuditResultCode.Find(apiDataAccess.ErrorCode.Code), trace);
                            // This return skips the response trace written at the end of the
                            // method.
                            return ret;
                        }

                        var user = isDiscoverable ? apiDataAccess.FindUserEx(con, reqPartner, username, true) : apiDataAccess.FindUser(con, reqPartner, username);

                        if (user != null)
                        {
                            var partnerUser = new InterfacePartnerUser();
                            var devices = new InterfaceDevice().FindDeviceByPrintedSerialNumber(con, user.Id, null);
                            var km = new InterfacePartnerSettings().GetKeyProviderInfo(con, user.PartnerId);
                            var userPassword = string.Empty;
                            // A LOCAL provider decrypts locally, NONE_BASE64 leaves the stored
                            // value untouched, and any other provider decrypts remotely.
                            if (!user.LoginPassword.IsNullOrEmpty())
                            {
                                if (km.KeyProvider == KeyManagementProviderEnum.LOCAL)
                                {
                                    user.LoginPassword = km.LocalDecVariableStringFromBase64(user.LoginPassword);
                                }
                                else if (km.KeyProvider != KeyManagementProviderEnum.NONE_BASE64)
                                {
                                    user.LoginPassword = km.RemoteDecVariableStringFromBase64(user.LoginPassword);
                                }

                                // A bcrypt hash is never sent back, so userPassword stays empty
                                // and the client receives an empty password.
                                if (partnerUser.GetPasswordType(user.LoginPassword).PasswordFormat != PartnerUserPasswordFormatEnum.BCRYPT)
                                {
                                    userPassword = user.LoginPassword;
                                }
                            }

                            // When no device list comes back, this stays null and the response
                            // carries a null device array rather than an empty one.
                            FindDeviceExtendedResponse[] findDeviceExtendedResponses = null;
                            if (devices != null)
                            {
                                findDeviceExtendedResponses = new FindDeviceExtendedResponse[devices.Length];
                                var i = 0;
                                foreach (var d in devices)
                                {
                                    // The assigned flag is 1 when AssignedPartnerUserId has a
                                    // value, otherwise 0, and the assigned id then defaults to -1.
                                    // Each entry is tagged with the find-device type and repeats
                                    // the user's login name and email.
                                    findDeviceExtendedResponses[i] = new FindDeviceExtendedResponse(d.DeviceType, d.OTPType, d.OTPLength, (short)(d.AssignedPartnerUserId.HasValue ? 1 : 0), d.Status.GetValueOrDefault(), d.AssignedPartnerUserId.GetValueOrDefault(-1), user.LoginName, user.Email, d.UniqueIdentifier, d.PrintedSerialNumber, d.TokenAlias, GetActivationStatus(d), server_response.FIND_DEVICE);
                                    i++;
                                }
                            }

                            // The local function captures user and the device array, so the
                            // returned and traced responses differ only in the password. A set
                            // DisabledDate yields 1, and null or empty name, phone and email
                            // fields become empty strings.
                            FindUserResponse BuildResponse(string password)
                            {
                                return new FindUserResponse(user.DisabledDate.HasValue ? 1 : 0,
                                    user.LoginName,
                                    password,
                                    user.FirstName.IsNullOrEmpty() ? string.Empty : user.FirstName,
                                    user.LastName.IsNullOrEmpty() ? string.Empty : user.LastName,
                                    user.CellPhone.IsNullOrEmpty() ? string.Empty : user.CellPhone,
                                    user.Email.IsNullOrEmpty() ? string.Empty : user.Email,
                                    user.BypassMFA == 1,
                                    user.VIP == 1,
                                    SyleLioUserRoleUtility.GetAdminRole(user),
                                    server_response.FIND_USER,
                                    findDeviceExtendedResponses);
                            }

                            ret = BuildResponse(userPassword);
                            // traceRet keeps the decrypted password out of the response trace.
                            traceRet = BuildResponse(string.Empty);
                        }
                        else
                        {
                            WriteTraceRequestError(username, $"{server_response.FIND_USER}: Api Error={apiDataAccess.ErrorMsg} Code={apiDataAccess.ErrorCode}", serverIp, partner);
                            ret = FormatError(server_response.FIND_USER, apiDataAccess.ErrorMsg, AuditResultCode.Find(apiDataAccess.ErrorCode.Code), trace);
                        }
                    }
                    else
                    {
                        WriteTraceRequestError(username, server_response.FIND_USER + ": Error: " + con.GetLastError(), serverIp, partner);
                        ret = FormatError(server_response.FIND_USER, con.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures during the database work, after which the finally block
                    // still closes the connection.
                    WriteTraceRequestError(username, server_response.FIND_USER + ": Error: " + ex.Message, serverIp, partner);
                    ret = FormatError(server_response.FIND_USER, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    con.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the database block, such as serializing or tracing the
                // request or closing the connection.
                WriteTraceRequestError(username, server_response.FIND_USER + ": Error: " + ex.Message, serverIp, partner);
                ret = FormatError(server_response.FIND_USER, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // The traced JSON uses the password-free copy when a user was found, otherwise the
            // same error object that is returned.
            WriteTraceResponseJson(username, JObject.FromObject(traceRet ?? ret).ToString(), serverIp, partner);
            return ret;
        }
    }
}
