/*
 * Handles an API request that starts a directory sync. It reads "last", "group" and "adusers" from
 * the JSON request in that order and returns a formatted error as soon as one is missing or cannot
 * be converted. The users are copied into a SyncDirectoryUser array. A database connection is then
 * opened, the partner's auth server credentials are checked for the directory sync permission, and
 * the users, group and last flag are passed to the sync call. Request errors are written to the
 * trace with the session username, client IP data and partner, and once the connection exists the
 * finally block closes it.
 */
using Newtonsoft.Json.Linq;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;
using VelraVio.Fido;
using SyleLioClassLib;
using static SyleLioClassLib.AuthServerApi;

namespace VelraVio.server.ApiActions
{
    /// <summary>
    /// Api Action to Start Directory Sync
    /// </summary>
    public class StartDirectorySync : ApiAction, IApiAction
    {
        /// <summary>
        /// Checks Start Directory Sync Action
        /// </summary>
        /// <param name="type">Request Type Action Command</param>
        /// <returns></returns>
        public bool Applies(string type)
        {
            return type.Equals(server_response.DIRECTORY_SYNC_START, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Executes to Start Directory Sync
        /// </summary>
        /// <param name="json">Json Request</param>
        /// <param name="username">Session Username</param>
        /// <param name="sp">Common Page</param>
        /// <param name="partner">Partner Object</param>
        /// <param name="trace">Trace Flag</param>
        /// <param name="serverAppId">Server Application Id</param>
        /// <returns></returns>
        public object Execute(
            dynamic json,
            string username,
            spCommonPage sp,
            TablePartner partner,
            bool trace,
            string serverAppId)
        {
            // Defaults to true and keeps that value when "last" is present but cannot be cast to
            // bool, because the catch below swallows the conversion error.
            bool isLast = true;
            // Only read at the sync call, and each path that leaves it unassigned returns before
            // reaching that call.
            short groupId;
            object returnValue;
            // Filled from "adusers" further down, where a missing or empty list ends the request,
            // so by the sync call it holds at least one user.
            SyncDirectoryUser[] users = null;

            // Read once, then reused as text for trace entries and as the object handed to the
            // API.
            IpAddressData ipAddressData = sp.GetIpAddressData();
            string ipData = ipAddressData.ToString();
            try
            {
                if (json["last"] != null)
                {
                    // A value such as "yes" cannot convert and throws; the catch below leaves
                    // isLast at true and processing continues.
                    isLast = (bool)json["last"];
                }
                else
                {
                    // A missing "last" ends the request here with a diagnostic trace result code.
                    returnValue = FormatError(
                         server_response.DIRECTORY_SYNC_START,
                         "last is missing in request. set to true",
                         AuditResultCode.DiagnosticTrace, trace);

                    WriteTraceRequestError(
                        username,
                        $"{server_response.DIRECTORY_SYNC_START}: {server_response.DIRECTORY_SYNC_START}: Bad Request - No last",
                        ipData, partner);

                    return returnValue;
                }
            }
            catch (System.Exception)
            {
                // set true
            }

            try
            {
                if (json["group"] != null)
                {
                    // The cast throws for non-numeric text or for numbers outside the short range,
                    // such as 40000, which sends control to the catch below.
                    groupId = (short)json["group"];
                }
                else
                {
                    returnValue = FormatError(
                        server_response.DIRECTORY_SYNC_START,
                        "group is missing in request.",
                        AuditResultCode.PartnerUserNotFound, trace);

                    WriteTraceRequestError(
                        username,
                        $"{server_response.DIRECTORY_SYNC_START}: {server_response.DIRECTORY_SYNC_START}: Bad Reques  - No group",
                        ipData, partner);

                    return returnValue;
                }
            }
            catch (System.Exception)
            {
                // Reached when the cast fails, so the message quotes the rejected value back to
                // the caller.
                returnValue = FormatError(
                    server_response.DIRECTORY_SYNC_START,
                    $"group of {json["group"].ToString()} is invalid. must be a numeric value request.",
                    AuditResultCode.PartnerUserNotFound, trace);

                WriteTraceRequestError(
                    username,
                    $"{server_response.DIRECTORY_SYNC_START}: {server_response.DIRECTORY_SYNC_START}: Bad Request - No group",
                    ipData, partner);

                return returnValue;
            }

            try
            {
                // If the list or any user field fails to convert, the catch below ends the
                // request with an error response.
                if (json["adusers"] != null)
                {
                    // If "adusers" is not a JSON array, the dynamic conversion throws and falls
                    // into the catch below.
                    JArray adusers = json["adusers"];
                    // An empty array, as in "adusers": [], is rejected because a sync needs at
                    // least one user.
                    if (adusers == null || adusers.Count < 1)
                    {
                        returnValue = FormatError(
                            server_response.DIRECTORY_SYNC_START,
                            "adusers is missing in request or has no users to process.",
                            AuditResultCode.PartnerUserNotFound, trace);

                        WriteTraceRequestError(
                            username,
                            $"{server_response.DIRECTORY_SYNC_START}: {server_response.DIRECTORY_SYNC_START}: Bad Request  - No last",
                            ipData, partner);

                        return returnValue;
                    }

                    // Each element must be a JSON object: a property missing from it casts to a
                    // null string, while an element that is not an object throws and lands in the
                    // catch below.
                    users = new SyncDirectoryUser[adusers.Count];
                    for (int x = 0; x < adusers.Count; x++)
                    {
                        users[x] = new SyncDirectoryUser()
                        {
                            SirName = (string)adusers[x]["SirName"],
                            GivenName = (string)adusers[x]["GivenName"],
                            Username = (string)adusers[x]["Username"],
                            Email = (string)adusers[x]["Email"],
                            MobileNumber = (string)adusers[x]["MobileNumber"],
                            Status = (string)adusers[x]["Status"],
                            AdditionalStatusInfo = (string)adusers[x]["AdditionalStatusInfo"],
                        };
                    }
                }
                else
                {
                    returnValue = FormatError(
                        server_response.DIRECTORY_SYNC_START,
                        "adusers is missing in request. set to true",
                        AuditResultCode.DiagnosticTrace, trace);

                    WriteTraceRequestError(
                        username,
                        $"{server_response.DIRECTORY_SYNC_START}: {server_response.DIRECTORY_SYNC_START}: Bad Request  - No last",
                        ipData, partner);

                    return returnValue;
                }
            }
            catch (System.Exception)
            {
                // The user list could not be read, so no sync is started.
                returnValue = FormatError(
                    server_response.DIRECTORY_SYNC_START,
                    "adusers is invalid in request.",
                    AuditResultCode.PartnerUserNotFound, trace);

                WriteTraceRequestError(
                    username,
                    $"{server_response.DIRECTORY_SYNC_START}: {server_response.DIRECTORY_SYNC_START}: Bad Request - Invalid adusers",
                    ipData, partner);

                return returnValue;
            }

            try
            {
                // The whole request is turned back into text, written to the trace, and later
                // passed through FormatJson as the API's request data.
                string request = json.ToString();

                WriteTraceRequestJson(string.Empty, request, ipData, partner);

                // The finally below closes this connection whether the connect attempt fails,
                // authorization returns early or an exception is thrown.
                Connection conn = new Connection();
                try
                {
                    // Connect(false) must succeed before the connection is opened; on failure the
                    // else branch reports conn.GetLastError() instead.
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();

                        AuthServerApi api = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(request),
                            IpAddressData = ipAddressData,
                        };

                        // Authorization uses the session partner's auth server login and password
                        // and requires the DirectorySync permission; the partner record it returns
                        // is the one given to the sync call, and on null the API's ErrorMsg and
                        // ErrorCode describe the refusal.
                        TablePartner authorizedPartner = api.IsApiRequestAuthorized(
                            conn,
                            partner.AuthServerLoginName,
                            partner.AuthServerLoginPassword,
                            ApiPermissionsEnum.DirectorySync,
                            AuditAction.UserSynchronization);

                        if (authorizedPartner == null)
                        {
                            WriteTraceRequestError(
                                username,
                                $"{server_response.DIRECTORY_SYNC_START}: {server_response.DIRECTORY_SYNC_START}: Api Error={api.ErrorMsg} Code={api.ErrorCode}",
                                ipData, partner);

                            // The API's numeric error code is mapped back to an audit result code,
                            // so the response carries the reason for the refusal.
                            returnValue = FormatError(
                                server_response.DIRECTORY_SYNC_START,
                                api.ErrorMsg,
                                AuditResultCode.Find(api.ErrorCode.Code), trace);
                            // This return skips the response trace at the end of the method,
                            // though the finally still closes the connection.
                            return returnValue;
                        }

                        // The boolean result of the sync selects the response: true gives a plain
                        // success response, false an error built from the API's last message and
                        // code.
                        returnValue = api.SyncDirectory(
                            conn,
                            authorizedPartner,
                            users,
                            groupId,
                            isLast)
                            ? FormatGoodResponse(server_response.DIRECTORY_SYNC_START)
                            : FormatError(
                                server_response.DIRECTORY_SYNC_START,
                                api.ErrorMsg,
                                AuditResultCode.Find(api.ErrorCode.Code), trace);
                    }
                    else
                    {
                        WriteTraceRequestError(
                            username,
                            $"{server_response.DIRECTORY_SYNC_START}: {server_response.DIRECTORY_SYNC_START}: Error: {conn.GetLastError()}",
                            ipData, partner);

                        returnValue = FormatError(
                            server_response.DIRECTORY_SYNC_START,
                            conn.GetLastError(),
                            AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (System.Exception ex)
                {
                    // Errors from connecting, authorization or the sync are caught here, so the
                    // finally still closes the connection and a response is still returned and
                    // traced.
                    WriteTraceRequestError(username, $"{server_response.DIRECTORY_SYNC_START}: {server_response.DIRECTORY_SYNC_START}: Error: {ex.Message}", ipData, partner);

                    returnValue = FormatError(
                        server_response.DIRECTORY_SYNC_START,
                        ex.Message,
                        AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (System.Exception ex)
            {
                // Catches failures outside the inner block, such as turning the request into text,
                // writing its trace, creating the connection or closing it.
                WriteTraceRequestError(username, $"{server_response.DIRECTORY_SYNC_START}: {server_response.DIRECTORY_SYNC_START}: Error: {ex.Message}", ipData, partner);

                returnValue = FormatError(
                    server_response.DIRECTORY_SYNC_START,
                    ex.Message,
                    AuditResultCode.DiagnosticTrace, trace);
            }

            // Only requests that reach the connection stage get their response traced here;
            // validation errors and refused authorization have already returned.
            WriteTraceResponseJson(
                string.Empty,
                ((JObject)JToken.FromObject(returnValue)).ToString(),
                ipData, partner);

            return returnValue;
        }
    }
}
