/*
 * Starts an event-log synchronization for a partner. Applies matches the request type, and Execute
 * traces the incoming JSON, reads optional parameters with defaults and opens a database
 * connection. It then checks the partner's API permission and asks AuthServerApi to sync event log
 * records. Success becomes an EventLogSyncResponse, and a null sync result, connection failure or
 * exception becomes a FormatError object, which is traced as JSON before being returned. A refused
 * permission also returns a FormatError object, but it returns early without that final trace.
 */
using System;
using System.Timers;
using Newtonsoft.Json.Linq;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Database;
using VelraVio.server.Models;
using VelraVio.Fido;

namespace VelraVio.server.ApiActions
{
    public class StartEventLogSync : ApiAction, IApiAction
    {
        /// <summary>
        /// The comparison is ordinal and ignores case, and it is called on type itself, so a null
        /// type throws instead of returning false.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.EVENT_LOG_SYNC_START, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Execute EventLogSyncStart action
        /// </summary>
        /// <param name="json"></param>
        /// <param name="username"></param>
        /// <param name="sp"></param>
        /// <param name="partner"></param>
        /// <param name="trace"></param>
        /// <param name="serverAppId"></param>
        /// <returns res></returns>
        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object res;
            // This runs before the outer try, so a failure here reaches the caller instead of
            // becoming an error response.
            var ipAddressData = sp.GetIpAddressData();
            var ipAddr = ipAddressData.ToString();
            try
            {

                // store request data
                var requestJson = json.ToString();
                WriteTraceRequestJson(username, requestJson, ipAddr, partner);

                // These defaults stay when a field is absent or null, or when its value can't be
                // converted. Each field is read in its own try with an empty catch, so one bad
                // field never stops the others or fails the request. For example,
                // {"maxRecords":"abc"} throws on the int cast and leaves maxRecords at 1.
                string format = "piped";
                int maxRecords = 1;
                DateTime? startDateUtc = null;
                DateTime? endDateUtc = null;
                bool ignoreSyncStatus = false;

                try
                {
                    // check for format
                    // default is piped
                    if (json.format != null)
                        format = json.format.ToString().ToLower();
                }
                catch { }

                try
                {
                    // check presence of maxRecords
                    // default is 1
                    if (json.maxRecords != null)
                        maxRecords = (int)json.maxRecords;
                }
                catch { }

                try
                {
                    // check presence of startDateUtc
                    // default is null
                    if (json.startDateUtc != null)
                        startDateUtc = (DateTime)json.startDateUtc;
                }
                catch { }

                try
                {
                    // check presence of endDateUtc
                    // default is null
                    if (json.endDateUtc != null)
                        endDateUtc = (DateTime)json.endDateUtc;
                }
                catch { }

                try
                {
                    // check presence of ignoreSyncStatus
                    // default is false
                    if (json.ignoreSyncStatus != null)
                        ignoreSyncStatus = (bool)json.ignoreSyncStatus;
                }
                catch { }

                // open database connection as current auth server
                Connection db = new Connection();
                try
                {
                    // When Connect fails, no query runs and the error text from GetLastError is
                    // reported with the DiagnosticTrace result code.
                    if (db.Connect(false))
                    {
                        // open database
                        db.OpenConnection();
                        // check api permissions
                        AuthServerApi api = new AuthServerApi();

                        // The request JSON and caller IP are set on the api object before
                        // authorization, so they are there when IsApiRequestAuthorized checks the
                        // partner's login against the event log permission and audit action.
                        api.ApiRequestData = FormatJson(requestJson);
                        api.IpAddressData = ipAddressData;
                        var connectSpAsApi = api.IsApiRequestAuthorized(db, partner.AuthServerLoginName,
                            partner.AuthServerLoginPassword, ApiPermissionsEnum.EventLogSynchronization, AuditAction.EventLogSynchronization);
                        // A null connection means authorization was refused. The early return
                        // still runs the finally that closes the connection, but it skips the
                        // response trace at the end of Execute.
                        if (connectSpAsApi == null)
                        {
                            WriteTraceRequestError(username, server_response.EVENT_LOG_SYNC_START + ": " + server_response.EVENT_LOG_SYNC_START + ": Api Error=" + api.ErrorMsg + " Code=" + api.ErrorCode, ipAddr, partner);
                            res = FormatError(server_response.EVENT_LOG_SYNC_START, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                            return res;
                        }
                        AuthServerApi.EventLogSyncResult result = api.SyncEventLogEx(db,
                            connectSpAsApi, format, maxRecords, startDateUtc, endDateUtc, ignoreSyncStatus);
                        // A null result carries its reason in api.ErrorMsg and api.ErrorCode, the
                        // same way as a refused authorization.
                        if (result == null)
                        {
                            WriteTraceRequestError(username, server_response.EVENT_LOG_SYNC_START + ": " + server_response.EVENT_LOG_SYNC_START + ": Api Error=" + api.ErrorMsg + " Code=" + api.ErrorCode, ipAddr, partner);
                            res = FormatError(server_response.EVENT_LOG_SYNC_START, api.ErrorMsg,
                                AuditResultCode.Find(api.ErrorCode.Code), trace);
                        }
                        else if (result.Format == AuthServerApi.EventLogSyncFormat.JsonArray)
                        {
                            // For the JsonArray format, the response holds the record count and
                            // records, labelled "json", with a null message. Any other format
                            // sends only the message text.
                            res = new EventLogSyncResponse(null, result.Severity, result.ResultCode,
                                server_response.EVENT_LOG_SYNC_START, "json", result.Count, result.Records);
                        }
                        else
                        {
                            res = new EventLogSyncResponse(result.Message, result.Severity, result.ResultCode,
                                server_response.EVENT_LOG_SYNC_START);
                        }
                    }
                    else
                    {
                        WriteTraceRequestError(username, server_response.EVENT_LOG_SYNC_START + ": " + server_response.EVENT_LOG_SYNC_START + ": Error: " + db.GetLastError(), ipAddr, partner);
                        res = FormatError(server_response.EVENT_LOG_SYNC_START, db.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, server_response.EVENT_LOG_SYNC_START + ": " + server_response.EVENT_LOG_SYNC_START + ": Error: " + ex.Message, ipAddr, partner);
                    res = FormatError(server_response.EVENT_LOG_SYNC_START, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // This runs on every path out of the inner try, including the early return and
                    // a failed Connect.
                    db.CloseConnection();
                }
            }
            catch (Exception e)
            {
                // This catches failures outside the database block, such as in converting the
                // request to text or in tracing it.
                WriteTraceRequestError(username, server_response.EVENT_LOG_SYNC_START + ": " + server_response.EVENT_LOG_SYNC_START + ": Error: " + e.Message, ipAddr, partner);
                res = FormatError(server_response.EVENT_LOG_SYNC_START, e.Message, AuditResultCode.DiagnosticTrace, trace);
            }
            // The response object is turned into a JToken and cast to JObject so it can be written
            // to the trace as JSON text.
            WriteTraceResponseJson(string.Empty, ((JObject)JToken.FromObject(res)).ToString(), ipAddr, partner);
            return res;
        }
    }
}
