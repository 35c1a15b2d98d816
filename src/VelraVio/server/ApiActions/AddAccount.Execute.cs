/*
 * Handles an API request that enrols a user, a device, or both in one call. Execute first derives
 * three flags from the stored request type. It checks the username, names and optional hex secret
 * key before touching the database. It then opens a Connection, checks the calling partner's
 * permissions and hands every request field to AuthServerApi.EnrollUser along with a mode number.
 * Each outcome is returned as an object rather than thrown, and once the Connection exists it is
 * closed in a finally block whatever happens next.
 */
namespace VelraVio.server.ApiActions
{
    using System;
    using Newtonsoft.Json.Linq;
    using SyleLioClassLib;
    using SyleLioClassLib.Constants;
    using SyleLioClassLib.Database;
    using SyleLioClassLib.Enums;
    using SyleLioClassLib.Extensions;
    using SyleLioClassLib.Models;
    using VelraVio.server.Models;
    using static VelraVio.Fido.server_response;

    public partial class AddAccount : ApiAction, IApiAction
    {
        /// <summary>
        /// Enrols a user, a device for a user, or both, as the request type says: add_user adds the
        /// user only, add_oath_device / add_u2f_device a device only, add_oath_user / add_u2f_user
        /// both. The user part needs the CreateUser permission, the device part ModifyUserTokens,
        /// as in the HTML EnrollUser door.
        /// </summary>
        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object returnObject;
            string requestType = _requestType;
            // True only for the three request types that create a user; the same flag later
            // decides whether the CreateUser permission is checked.
            bool addUser = requestType.Equals(ADD_USER, StringComparison.OrdinalIgnoreCase) ||
                           requestType.Equals(ADD_OATH_USER_ACCOUNT, StringComparison.OrdinalIgnoreCase) ||
                           requestType.Equals(ADD_U2F_USER_ACCOUNT, StringComparison.OrdinalIgnoreCase);
            // Every type other than add_user counts as a device request. For example,
            // add_oath_user sets both flags and gives option 2, while add_user gives addDevice
            // false and option 0.
            bool addDevice = !requestType.Equals(ADD_USER, StringComparison.OrdinalIgnoreCase);
            // Only the two u2f types switch mobileUsage to the Fido flag; every other type,
            // add_user included, gets OfflineAllowed.
            bool u2f = requestType.Equals(ADD_U2F_USER_ACCOUNT, StringComparison.OrdinalIgnoreCase) ||
                       requestType.Equals(ADD_U2F_USER_DEVICE, StringComparison.OrdinalIgnoreCase);
            // 0 = add user only, 1 = add device only, 2 = add user and device
            int option = addUser ? (addDevice ? 2 : 0) : 1;

            IpAddressData ipAddressData = sp.GetIpAddressData();
            string ipAddress = ipAddressData.ToString();

            // The passed username is replaced by whatever GetUsername returns from the request and
            // it; an empty result stops the call before any database work.
            username = GetUsername(json, username);
            if (username.IsNullOrEmpty())
            {
                returnObject = FormatError(requestType, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, requestType + ": Bad Request - No Username", ipAddress, partner);
                return returnObject;
            }

            JObject request = (JObject)json;
            string firstName = GetJsonItem(request, "firstName");
            string lastName = GetJsonItem(request, "lastName");
            // Names are required only when a user is created, so a device-only request may leave
            // them out.
            if (addUser && (firstName.IsNullOrEmpty() || lastName.IsNullOrEmpty()))
            {
                returnObject = FormatError(requestType, "firstName or lastName is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, requestType + ": Bad Request - No firstName/lastName", ipAddress, partner);
                return returnObject;
            }

            string secretKeyHex = GetJsonItem(request, "secretKeyHex");
            // The hex key is optional, but if present it must convert to bytes; a null from ToByte
            // marks an unusable hex string and rejects the request.
            if (!secretKeyHex.IsNullOrEmpty() && secretKeyHex.ToByte() == null)
            {
                returnObject = FormatError(requestType, "secretKeyHex is invalid", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, requestType + ": Invalid - secretKeyHex", ipAddress, partner);
                return returnObject;
            }

            string deviceId = GetJsonItem(request, "deviceId");
            // Passed by ref to EnrollUser together with deviceId, but only deviceId reaches the
            // response.
            string singleUse = string.Empty;
            MobileUsage mobileUsage = u2f ? new MobileUsage(MobileUsage.FlagsEnum.Fido, 0) : new MobileUsage(MobileUsage.FlagsEnum.OfflineAllowed, 0);

            try
            {
                string jsonString = json.ToString();
                WriteTraceRequestJson(username, FormatJson(jsonString), ipAddress, partner);

                // From here an exception does not propagate; it becomes a DiagnosticTrace error
                // response.
                Connection conn = new Connection();
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();

                        AuthServerApi authServerApi = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(jsonString),
                            IpAddressData = ipAddressData
                        };

                        // Starts null, so a check that fails or is skipped leaves the request
                        // refused.
                        TablePartner apiRequestPartner = null;
                        // For a combined request the CreateUser check runs first, and the
                        // ModifyUserTokens check runs only if that one passed; its partner then
                        // replaces the first. A device-only request goes straight to
                        // ModifyUserTokens.
                        if (addUser)
                            apiRequestPartner = authServerApi.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.CreateUser, AuditAction.EnrollUser);
                        if (addDevice && (apiRequestPartner != null || !addUser))
                            apiRequestPartner = authServerApi.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.ModifyUserTokens, AuditAction.EnrollUser);
                        if (apiRequestPartner == null)
                        {
                            WriteTraceRequestError(username, $"{requestType}: Api Error={authServerApi.ErrorMsg} Code={authServerApi.ErrorCode}", ipAddress, partner);
                            // The authorisation error code is mapped back to an AuditResultCode.
                            // This return still passes through the finally that closes the
                            // connection, but it skips the response trace at the end.
                            return FormatError(requestType, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                        }

                        // option tells EnrollUser which parts to create, psn is passed as the
                        // partner device id, and deviceId may be rewritten through ref.
                        bool result = authServerApi.EnrollUser(conn, apiRequestPartner, firstName, lastName, username, GetJsonItem(request, "pw"),
                                                               GetJsonItem(request, "email"), GetJsonItem(request, "mobile"),
                                                               GetJsonItem(request, "deviceType"), GetJsonItem(request, "otpType"), GetJsonItem(request, "otpLength"), GetJsonItem(request, "otpWindow"),
                                                               GetJsonItem(request, "pin"), secretKeyHex, string.Empty, string.Empty, string.Empty,
                                                               DeviceEnabledStatusEnum.Enabled, UserStatusEnum.Enabled, GetJsonItem(request, "group"), string.Empty,
                                                               string.Empty, // partnerData
                                                               GetJsonItem(request, "psn"), // partnerDeviceId = printedSerialNumber
                                                               ref deviceId, option, mobileUsage, string.Empty /* clientDeviceId */, string.Empty /* clientDeviceOs */, false, ref singleUse,
                                                               GetJsonItem(request, "notification").ToNotificationTransport());
                        if (!result)
                            WriteTraceRequestError(username, $"{requestType}: Api Error={authServerApi.ErrorMsg} Code={authServerApi.ErrorCode}", ipAddress, partner);

                        // On success the response carries deviceId as EnrollUser left it; on
                        // failure it carries the API error message and code.
                        returnObject = result ? new AddAccountResponse(deviceId, requestType)
                                              : FormatError(requestType, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                    }
                    else
                    {
                        // A Connect that returns false is reported with the connection's own last
                        // error, both in the trace and in the response.
                        WriteTraceRequestError(username, $"{requestType}: Error: {conn.GetLastError()}", ipAddress, partner);
                        returnObject = FormatError(requestType, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    returnObject = FormatError(requestType, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // Runs on every exit from the inner try, whether Connect failed or the code
                    // returned early after authorisation.
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // Catches failures before the inner try, such as converting json to text, writing
                // the request trace or creating the Connection.
                returnObject = FormatError(requestType, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // The response object is serialised to JSON only to record it in the trace before it
            // is returned.
            WriteTraceResponseJson(username, JToken.FromObject(returnObject).ToString(), ipAddress, partner);
            return returnObject;
        }
    }
}
