/*
 * Handles API requests that assign a device, identified by psn, to a user or unassign it. Applies
 * stores the request type, and Execute reads that stored value, so Applies must run first on the
 * same instance. Execute checks the username and psn, reads an optional force flag and traces the
 * request. It then opens a database connection, checks the partner's API authorization and
 * performs the device assignment. Execute returns either a good response or a formatted error,
 * tracing the response JSON on the paths that reach the end.
 */
using System;
using System.Web;
using SyleLioClassLib.Database;
using SyleLioClassLib.Models;
using SyleLioClassLib.Constants;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyleLioClassLib;

using SyleLioClassLib.Extensions;
using SyleLioClassLib.Enums;

namespace VelraVio.server.ApiActions
{
    public class DeviceManagement : ApiAction, IApiAction
    {
        /// <summary>
        /// Shared state between Applies and Execute: it picks assign versus unassign and labels
        /// every error and trace entry.
        /// </summary>
        string _requestType;

        //-------------------------------------------------------------------------------------
        public bool Applies(string type)
        {
            // Stored before the comparison, so a type that does not match still overwrites the
            // previous value.
            _requestType = type;

            return _requestType.Equals(Fido.server_response.ASSIGN_DEVICE, StringComparison.OrdinalIgnoreCase)
                || _requestType.Equals(Fido.server_response.UNASSIGN_DEVICE, StringComparison.OrdinalIgnoreCase);
        }

        //-----------------------------------------------------------------------------------------
        public object Execute(dynamic json, string username, spCommonPage sp, SyleLioClassLib.Database.TablePartner partner, bool trace, string serverAppId)
        {
            object response;
            string psn;
            Boolean force = false;
            Boolean assign = true;

            username = GetUsername(json, username);
            IpAddressData ipData = sp.GetIpAddressData();
            String uaData = ipData.ToString();

            // An empty username returns at once, before any trace of the request body and before
            // any database work.
            if (username.IsNullOrEmpty())
            {
                response = FormatError(_requestType, "user name is missing in request", SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, _requestType + ": Bad Request - No Username/psn", uaData, partner);
                return response;
            }

            if (json["psn"] != null)
                psn = json["psn"].ToString();
            else
            {
                response = FormatError(_requestType, "psn is missing in request", SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, _requestType + ": Bad Request - No Username/psn", uaData, partner);
                return response;
            }
            // Force defaults to false and becomes true only for "TRUE", "1" or "YES" in any case,
            // e.g. "yes" gives true while "on" or "2" give false; an empty value leaves the
            // default.
            if (json["force"] != null)
            {
                string forceValue;
                forceValue = json["force"].ToString();
                if (!forceValue.IsNullOrEmpty())
                {
                    if (forceValue.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
                        forceValue.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                        forceValue.Equals("YES", StringComparison.OrdinalIgnoreCase))
                        force = true;
                    else
                        force = false;
                }
            }

            // Any type other than UNASSIGN_DEVICE keeps assign true, so only an unassign request
            // passes false to DeviceAssignment.
            if (_requestType.Equals(Fido.server_response.UNASSIGN_DEVICE, StringComparison.OrdinalIgnoreCase))
                assign = false;

            try
            {
                string jsonIn = json.ToString();
                ApiAction.WriteTraceRequestJson(username, jsonIn, uaData, partner);

                Connection conn = new Connection();
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                        AuthServerApi api = new AuthServerApi { ApiRequestData = FormatJson(jsonIn), IpAddressData = ipData };

                        // Both assign and unassign requests are authorized against the
                        // AssignDevice permission and audit action.
                        TablePartner tpartner = api.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword,
                                SyleLioClassLib.Enums.ApiPermissionsEnum.AssignDevice,
                                AuditAction.AssignDevice);
                        // A null partner means the request was refused; this early return skips
                        // the response trace, though the finally block still closes the
                        // connection.
                        if (null == tpartner)
                        {
                            ApiAction.WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", _requestType,
                                api.ErrorMsg, api.ErrorCode), uaData, partner);
                            return FormatError(_requestType, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                        }

                        // On a false result, the error message and code are read from the same api
                        // instance that ran the assignment.
                        response = api.DeviceAssignment(conn, tpartner, username, psn, assign, force) ? 
                            FormatGoodResponse(_requestType) :
                            FormatError(_requestType, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                    }
                    else
                    {
                        response = FormatError(_requestType, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception e)
                {
                    response = FormatError(_requestType, e.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the connection block, such as converting the request to
                // text, writing the request trace or creating the Connection.
                response = FormatError(_requestType, e.Message, AuditResultCode.DiagnosticTrace, trace);

            }
            #region formatReturn
            // The response is serialized only to write the trace; the caller receives the original
            // object.
            JObject jresponse = JObject.FromObject(response);

            String ret = jresponse.ToString();
            ApiAction.WriteTraceResponseJson(username, ret, uaData, partner);
            #endregion
            return response;
        }

        //-----------------------------------------------------
        public DeviceManagement()
        {
        }
    }
}
