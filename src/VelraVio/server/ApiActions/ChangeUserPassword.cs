/*
 * Handles a change-password API request. It checks the username and password, reads an optional
 * directory code and optional notification email fields, and logs the request with the password
 * masked. It then opens a database connection and checks that the calling partner's auth-server
 * login is authorized for reset-PIN access. If so, it changes the password through AuthServerApi.
 * Every outcome becomes a response object from FormatGoodResponse or FormatError, and only the
 * paths that reach the end log that response.
 */
using System;
using System.Web;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;

namespace VelraVio.server.ApiActions
{
    public class ChangeUserPassword : ApiAction, IApiAction
    {
        /// <summary>
        /// Matches the request type against the change-password constant, ignoring case.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(Fido.server_response.CHANGE_USER_PASSWORD, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Early validation and authorization failures return straight away, so they skip the
        /// response trace at the end of the method.
        /// </summary>
        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object returnObj;
            var password = string.Empty;
            var fromEmailName = string.Empty;
            var fromEmailAddress = string.Empty;
            var emailSubject = string.Empty;
            var emailBody = string.Empty;
            var html = false;
            var directory = AuthenticationDirectoryEnum.Unspecified;
            // From here on, username is whatever GetUsername returns for this request and the
            // caller-supplied name.
            username = GetUsername(json, username);

            var ipAddressData = sp.GetIpAddressData();
            var ipAddressText = ipAddressData.ToString();

            if (username.IsNullOrEmpty())
            {
                returnObj = FormatError(Fido.server_response.CHANGE_USER_PASSWORD, "username is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, Fido.server_response.CHANGE_USER_PASSWORD + ": Bad Request - No Username", ipAddressText, partner);
                return returnObj;
            }

            // A missing pw leaves the password empty, and IsPasswordPinOk then judges that empty
            // value.
            if (json["pw"] != null)
            {
                password = json["pw"].ToString();
            }

            if (!Util.IsPasswordPinOk(password))
            {
                returnObj = FormatError(Fido.server_response.CHANGE_USER_PASSWORD, "data is missing/incorrect in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, Fido.server_response.CHANGE_USER_PASSWORD + ": Bad Request - Invalid Pin", ipAddressText, partner);
                return returnObj;
            }

            if (json["directory"] != null)
            {
                // Maps the numeric code to a directory, so 1 is Local, 2 is Remote and 3 is
                // ReadOnly. Any other number, such as 0 or 4, leaves it Unspecified. A value that
                // cannot convert to int throws here, outside the try blocks below, so it does not
                // become an error response.
                int d = (int)json["directory"];
                if (d == 1) directory = AuthenticationDirectoryEnum.Local;
                else if (d == 3) directory = AuthenticationDirectoryEnum.ReadOnly;
                else if (d == 2) directory = AuthenticationDirectoryEnum.Remote;
            }

            // A request with no recognized directory must still carry a non-empty pw.
            if (directory == AuthenticationDirectoryEnum.Unspecified && password.IsNullOrEmpty())
            {
                returnObj = FormatError(Fido.server_response.CHANGE_USER_PASSWORD, "pw is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, Fido.server_response.CHANGE_USER_PASSWORD + ": Bad Request - No pw", ipAddressText, partner);
                return returnObj;
            }

            if (json["fromEmailName"] != null)
            {
                fromEmailName = json["fromEmailName"].ToString();
            }

            if (json["fromEmailAddress"] != null)
            {
                fromEmailAddress = json["fromEmailAddress"].ToString();
            }

            if (json["emailSubject"] != null)
            {
                emailSubject = json["emailSubject"].ToString();
            }

            if (json["emailBody"] != null)
            {
                emailBody = json["emailBody"].ToString();
            }

            if (json["html"] != null)
            {
                // Converts the value's text to an integer and looks it up with EmailFormat.Find.
                // The flag is true only when the result is EmailFormat.Html.
                html = EmailFormat.Find(((string)json["html"].ToString()).ToInt32()) == EmailFormat.Html;
            }

            try
            {
                // id keeps the full, unmasked request text, because the authorization call below
                // needs it as ApiRequestData.
                var id = json.ToString();
                string traceText = id;
                JObject traceObj = json as JObject;
                if (traceObj != null && traceObj["pw"] != null)
                {
                    // Masks a clone, so the request object itself keeps the real password.
                    var masked = (JObject)traceObj.DeepClone();
                    masked["pw"] = "********";
                    traceText = masked.ToString();
                }
                WriteTraceRequestJson(username, traceText, ipAddressText, partner);

                // The inner try's finally closes this connection on every path, including when
                // Connect fails and the connection was never opened.
                var conn = new SyleLioClassLib.Database.Connection();

                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();

                        var api = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(id),
                            IpAddressData = ipAddressData
                        };
                        // Checks the partner's credentials for ResetUserPinAccess. A null result
                        // means the request was refused, and the reason is left in api.ErrorMsg
                        // and api.ErrorCode.
                        var result = api.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.ResetUserPinAccess, AuditAction.ChangeUserPassword);
                        if (result == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", Fido.server_response.CHANGE_USER_PASSWORD, api.ErrorMsg, api.ErrorCode), ipAddressText, partner);
                            // The API error code is turned into an audit result code, so the
                            // caller sees the authorization failure's own code rather than
                            // DiagnosticTrace.
                            returnObj = FormatError(Fido.server_response.CHANGE_USER_PASSWORD, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                            return returnObj;
                        }

                        // The email fields are passed along, but skipNotification is set to true
                        // for this call.
                        var ok = api.ChangeUserPassword(conn, result, username, fromEmailAddress, fromEmailName, emailSubject, emailBody, password, html, directory, skipNotification: true);
                        if (!ok)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", Fido.server_response.CHANGE_USER_PASSWORD, api.ErrorMsg, api.ErrorCode), ipAddressText, partner);
                        }

                        // On failure the response carries the API's own message and its mapped
                        // code.
                        returnObj = ok ? FormatGoodResponse(Fido.server_response.CHANGE_USER_PASSWORD) : FormatError(Fido.server_response.CHANGE_USER_PASSWORD, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                    }
                    else
                    {
                        WriteTraceRequestError(username, Fido.server_response.CHANGE_USER_PASSWORD + ": Error: " + conn.GetLastError(), ipAddressText, partner);
                        returnObj = FormatError(Fido.server_response.CHANGE_USER_PASSWORD, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures during the database work and turns them into an error
                    // response, so they still reach the response trace below.
                    WriteTraceRequestError(username, Fido.server_response.CHANGE_USER_PASSWORD + ": Error: " + ex.Message, ipAddressText, partner);
                    returnObj = FormatError(Fido.server_response.CHANGE_USER_PASSWORD, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the database work, such as while building the masked
                // trace text.
                WriteTraceRequestError(username, Fido.server_response.CHANGE_USER_PASSWORD + ": Error: " + ex.Message, ipAddressText, partner);
                returnObj = FormatError(Fido.server_response.CHANGE_USER_PASSWORD, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // Serializes the response object with JToken.FromObject so it can be written as JSON
            // text.
            WriteTraceResponseJson(username, JToken.FromObject(returnObj).ToString(), ipAddressText, partner);

            return returnObj;
        }
    }
}
