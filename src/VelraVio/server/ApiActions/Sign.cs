/*
 * Handles the login-commit step of a security-key sign-in by checking the request, finding the
 * session id for the challenge, and asking the auth server to verify the signed response. Execute
 * first requires a username or psn, signatureData and clientData. It takes the session id from the
 * request or, failing that, from a per-session dictionary keyed by keyHandle. It then opens a
 * database connection, checks that the partner is authorized, and passes the data to
 * ValidateAppU2F. A successful check marks the web session's OTP as validated. Every outcome is
 * returned as a response object rather than thrown.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using Constants = SyleLioClassLib.Constants;
using Enums = SyleLioClassLib.Enums;

namespace VelraVio.server.ApiActions
{
    /// <summary>
    /// webauthn.login api - commit login
    /// </summary>
    public class Sign : ApiAction, IApiAction
    {
        /// <summary>
        ///  returns true if action applies to api method type
        /// </summary>
        /// <param name="type">api method type</param>
        public bool Applies(string type)
        {
            // The comparison ignores case, so a type that differs from server_response.SIGN only
            // in letter casing still applies.
            if (type.Equals(server_response.SIGN, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Validation failures return early with an error object after writing only an error trace.
        /// Paths that reach the database write a response trace at the end, except the unauthorized
        /// return.
        /// </summary>
        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            
            // The username argument is replaced by what GetUsername returns for this request and
            // the passed value.
            username = GetUsername(json, username);
            object responseObject;
            string sessionId;
            // The IP data object is kept for AuthServerApi, and its string form is used in every
            // trace call.
            var ipData = sp.GetIpAddressData();
            var ipAddress = ipData.ToString();
            // psn defaults to an empty string so the check below treats an absent psn the same as
            // an empty one.
            var psn = string.Empty;
            if (json["psn"] != null)
            {
                psn = json["psn"].ToString(); 
            }


                
            // Only one of the two identifiers is required; a request carrying just a psn, or just
            // a username, passes this check.
            if (username.IsNullOrEmpty() && psn.IsNullOrEmpty())
            {
                responseObject = FormatError(server_response.SIGN,
                    "user name and psn are missing in request",
                    Constants.AuditResultCode.DiagnosticTrace, trace);
                const string Message = server_response.SIGN + ": Bad Request - user name and psn are missing in request";
                WriteTraceRequestError(username, Message, ipAddress, partner);
                return responseObject;
            }

            if (json["signatureData"] == null)
            {
                responseObject = FormatError(server_response.SIGN,
                    "signatureData missing in request",
                    Constants.AuditResultCode.DiagnosticTrace, trace);
                const string Message = server_response.SIGN + ": Bad Request - signatureData missing in request";
                WriteTraceRequestError(username, Message, ipAddress, partner);
                return responseObject;
            }

            // signatureData and clientData are kept as plain strings and handed unchanged to
            // ValidateAppU2F.
            var signatureData = json["signatureData"].ToString();

            if (json["clientData"] == null)
            {
                responseObject = FormatError(server_response.SIGN,
                    "clientData missing in request",
                    Constants.AuditResultCode.DiagnosticTrace, trace);
                const string Message = server_response.SIGN + ": Bad Request - clientData missing in request";
                WriteTraceRequestError(username, Message, ipAddress, partner);
                return responseObject;
            }

            var clientData = json["clientData"].ToString();

            // Without an explicit sessionId, the id is looked up in the session dictionary
            // "sign_sessionId_dict" using the request's keyHandle. For example, keyHandle "k1"
            // with a dictionary holding {"k1":"s9"} yields sessionId "s9".
            if (json["sessionId"] == null)
            {
                if (json["keyHandle"] != null && sp.Session["sign_sessionId_dict"] != null)
                {
                    if (sp.Session["sign_sessionId_dict"] != null)
                    {
                        var arr = (Dictionary<string, string>)sp.Session["sign_sessionId_dict"];
                        if (arr != null)
                        {
                            string keyHandle = json["keyHandle"].ToString();
                            // TryGetValue sets sessionId to null when the key handle is not in the
                            // dictionary, and the check below relies on that.
                            arr.TryGetValue(keyHandle, out sessionId);
                            if (sessionId != null)
                            {
                                // After a hit the whole dictionary is dropped, including entries
                                // for other key handles. A later request in the same session that
                                // omits sessionId therefore gets a "sessionId missing" error.
                                sp.Session["sign_sessionId_dict"] = null;
                            }
                            else
                            {
                                responseObject = FormatError(server_response.SIGN, "sessionId missing  request",
                                    Constants.AuditResultCode.DiagnosticTrace, trace);

                                const string Message = server_response.SIGN + ": Bad Request - sessionId missing in request";
                                WriteTraceRequestError(username, Message, ipAddress, partner);
                                return responseObject;
                            }
                        }
                        else
                        {
                            responseObject = FormatError(server_response.SIGN,
                                "sessionId missing + key handle dictionary null  in request",
                                Constants.AuditResultCode.DiagnosticTrace, trace);
                            const string Message = server_response.SIGN + ": Bad Request - sessionId missing in request";
                            WriteTraceRequestError(username, Message, ipAddress, partner);
                            return responseObject;
                        }
                    }
                    else
                    {
                        responseObject = FormatError(server_response.SIGN, "sessionId missing in request",
                            Constants.AuditResultCode.DiagnosticTrace, trace);

                        const string Message = server_response.SIGN + ": Bad Request - sessionId missing in request";
                        WriteTraceRequestError(username, Message, ipAddress, partner);
                        return responseObject;
                    }
                }
                else
                {
                    responseObject = FormatError(server_response.SIGN,
                        "sessionId missing key handle  or dictionary missing in request",
                        Constants.AuditResultCode.DiagnosticTrace, trace);

                    const string Message = server_response.SIGN + ": Bad Request - sessionId missing in request";
                    WriteTraceRequestError(username, Message, ipAddress, partner);
                    return responseObject;
                }
            }
            else
            {
                // An explicit sessionId takes precedence, and the session dictionary is left
                // untouched in this case.
                sessionId = json["sessionId"].ToString();
            }

            // This outer handler catches failures from tracing the request or constructing the
            // Connection, which happen before the inner try starts.
            try
            {
                // The full request JSON is traced before any database work, so it is recorded even
                // if the connection fails.
                string jsonString = json.ToString();
                WriteTraceRequestJson(username, jsonString, ipAddress, partner);
                var conn = new Connection();
                try
                {
                    // Connect(false) decides whether any server work happens. When it fails, the
                    // error text comes from conn.GetLastError() and no validation is attempted.
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                        var api = new AuthServerApi {ApiRequestData = FormatJson(jsonString), 
                            IpAddressData = ipData};

                        // The partner's auth-server login must hold the TransactionProcessing
                        // permission. A null key means the request is not authorized, and
                        // api.ErrorMsg and api.ErrorCode describe why.
                        var key = api.IsApiRequestAuthorized(conn, 
                            partner.AuthServerLoginName,
                            partner.AuthServerLoginPassword,
                            Enums.ApiPermissionsEnum.TransactionProcessing,
                            Constants.AuditAction.ValidateAppFido2);

                        if (key == null)
                        {
                            WriteTraceRequestError(username,
                                string.Format("{0}: Api Error={1} Code={2}", server_response.SIGN, api.ErrorMsg,
                                    api.ErrorCode), ipAddress, partner);

                            responseObject = FormatError(server_response.SIGN,
                                api.ErrorMsg,
                                Constants.AuditResultCode.Find(api.ErrorCode.Code), trace);
                            // This return leaves from inside the try, so the finally still closes
                            // the connection, but the response trace at the end is skipped.
                            return responseObject;
                        }

                        // GetRealUserName resolves the stored user name through the open
                        // connection. The resolved session id links this response to the challenge
                        // it answers.
                        var valid = api.ValidateAppU2F(conn, key, GetRealUserName(conn, username), sessionId, clientData, signatureData);

                        if (valid)
                        {
                            responseObject = FormatGoodResponse(server_response.SIGN);
                            // Only a successful validation sets the OTP flag; a failed one leaves
                            // the web session's flag as it was.
                            sp.SetOtpValidated(true);
                        }
                        else
                        {
                            WriteTraceRequestError(username,
                                string.Format("{0}: Api Error={1} Code={2}", server_response.SIGN, api.ErrorMsg,
                                    api.ErrorCode), ipAddress, partner);
                            // The api's numeric error code is mapped through AuditResultCode.Find,
                            // so the client sees the server's own result code rather than a
                            // generic diagnostic one.
                            responseObject = FormatError(server_response.SIGN,
                                api.ErrorMsg,
                                Constants.AuditResultCode.Find(api.ErrorCode.Code), trace);
                        }
                    }
                    else
                    {
                        WriteTraceRequestError(username, server_response.SIGN + ": Error: " + conn.GetLastError(),
                            ipAddress,
                            partner);
                        responseObject = FormatError(server_response.SIGN,
                            conn.GetLastError(), Constants.AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, server_response.SIGN + ": Error: " + ex.Message, ipAddress,
                        partner);
                    responseObject = FormatError(server_response.SIGN,
                        ex.Message, Constants.AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // Runs on every inner path, including the early return and caught exceptions,
                    // so the connection is always closed once this try is entered.
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                WriteTraceRequestError(username, server_response.SIGN + ": Error: " + ex.Message, ipAddress, partner);
                responseObject = FormatError(server_response.SIGN,
                    ex.Message, Constants.AuditResultCode.DiagnosticTrace, trace);
            }

            // JObject.FromObject serializes whichever response object was chosen, good or error,
            // so the trace records exactly what is returned.
            WriteTraceResponseJson(username, JObject.FromObject(responseObject).ToString(), ipAddress, partner);
            return responseObject;
        }
    }
}
