/*
 * Handles an update-user API request. It reads the target username and optional profile fields
 * from a dynamic JSON body, checks each against length or phone-format limits, and builds a
 * TablePartnerUser holding only the values that were supplied. An invalid field ends the request
 * early with a formatted error and a trace entry. A valid request is traced with its password
 * masked, a database connection is opened, the partner's auth-server credentials are checked for
 * the UpdateUser permission, and the change is applied through AuthServerApi. The resulting
 * response object is traced as JSON and returned.
 */
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using ElsaRix.Types;
using System;

#nullable disable
namespace VelraVio.server.ApiActions
{
    public class UpdateUser : ApiAction, IApiAction
    {
        /// <summary>
        /// The request type is compared case-insensitively, so any casing of the UPDATE_USER
        /// constant selects this action.
        /// </summary>
        public bool Applies(string type) => type.Equals(server_response.UPDATE_USER, StringComparison.OrdinalIgnoreCase);

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            // The username is resolved through GetUsername from the request body and the passed
            // value. Every later check and trace call uses the resolved name.
            username = (string)GetUsername(json, username);
            object obj;
            IpAddressData local = sp.GetIpAddressData();
            // The client IP data is serialized once here and passed as context to every trace call
            // below, on both error and success paths.
            string json1 = local.ToString();
            if (username.IsNullOrEmpty())
            {
                obj = (object)FormatError(server_response.UPDATE_USER, "username is missing in request", AuditResultCode.DiagnosticTrace, trace);
                ApiAction.WriteTraceRequestError(username, server_response.UPDATE_USER + ": Bad Request - No Username/psn", json1, partner);
                return obj;
            }
            // The 50-character limit is checked before any database work, so a 51-character name
            // is rejected here with no connection opened.
            if (username.Length > 50)
            {
                obj = (object)FormatError(server_response.UPDATE_USER, "username is invalid", AuditResultCode.DiagnosticTrace, trace);
                ApiAction.WriteTraceRequestError(username, server_response.UPDATE_USER + ": Invalid - username is too long", json1, partner);
                return obj;
            }
            TablePartnerUser user1 = new TablePartnerUser()
            {
                LoginName = username
            };
            // This flag tells AuthServerApi.UpdateUser whether to apply the disabled date. Any
            // non-empty userStatus sets it. Only "DISABLED" or "1" (any casing) stamps
            // DisabledDate with the current local time. Another value such as "ACTIVE" sets the
            // flag but leaves DisabledDate null.
            bool updateDisabledDate = false;
            if (json["userStatus"] != null)
            {
                string str = (string)json["userStatus"].ToString();
                if (!str.IsNullOrEmpty())
                {
                    updateDisabledDate = true;
                    if (str.Equals("DISABLED", StringComparison.OrdinalIgnoreCase) || str.Equals("1", StringComparison.OrdinalIgnoreCase))
                        user1.DisabledDate = new DateTime?(DateTime.Now);
                }
            }
            // Each optional field follows the same rule: a missing or empty value leaves the
            // property unset, and a value over its limit rejects the whole request. The limits are
            // 50 characters for first and last name, 100 for email and 175 for pw.
            if (json["firstName"] != null)
            {
                string id = (string)json["firstName"].ToString();
                if (!id.IsNullOrEmpty())
                {
                    if (id.Length > 50)
                    {
                        obj = (object)FormatError(server_response.UPDATE_USER, "firstName is invalid", AuditResultCode.DiagnosticTrace, trace);
                        ApiAction.WriteTraceRequestError(username, server_response.UPDATE_USER + ": Invalid - firstName is too long", json1, partner);
                        return obj;
                    }
                    user1.FirstName = id;
                }
            }
            if (json["lastName"] != null)
            {
                string id = (string)json["lastName"].ToString();
                if (!id.IsNullOrEmpty())
                {
                    if (id.Length > 50)
                    {
                        obj = (object)FormatError(server_response.UPDATE_USER, "lastName is invalid", AuditResultCode.DiagnosticTrace, trace);
                        ApiAction.WriteTraceRequestError(username, server_response.UPDATE_USER + ": Invalid - lastName is too long", json1, partner);
                        return obj;
                    }
                    user1.LastName = id;
                }
            }
            if (json["email"] != null)
            {
                string id = (string)json["email"].ToString();
                if (!id.IsNullOrEmpty())
                {
                    if (id.Length > 100)
                    {
                        obj = (object)FormatError(server_response.UPDATE_USER, "email is invalid", AuditResultCode.DiagnosticTrace, trace);
                        ApiAction.WriteTraceRequestError(username, server_response.UPDATE_USER + ": Invalid - email is too long", json1, partner);
                        return obj;
                    }
                    user1.Email = id;
                }
            }
            if (json["pw"] != null)
            {
                string id = (string)json["pw"].ToString();
                if (!id.IsNullOrEmpty())
                {
                    if (id.Length > 175)
                    {
                        obj = (object)FormatError(server_response.UPDATE_USER, "pw is invalid", AuditResultCode.DiagnosticTrace, trace);
                        ApiAction.WriteTraceRequestError(username, server_response.UPDATE_USER + ": Invalid - pw is too long", json1, partner);
                        return obj;
                    }
                    user1.LoginPassword = id;
                }
            }
            if (json["mobile"] != null)
            {
                string input = (string)json["mobile"].ToString();
                if (!input.IsNullOrEmpty())
                {
                    (PhoneNumber phoneNumber, string error, string pretty) = PhoneNumber.TryCreate(input, "US");
                    // PhoneNumber.TryCreate parses the input with "US" as the default region. A
                    // non-null error rejects the request and includes that error text in the
                    // reply. Otherwise the number is stored in its E164 form.
                    if (error != null)
                    {
                        obj = (object)FormatError(server_response.UPDATE_USER, "mobile is invalid: " + error, AuditResultCode.DiagnosticTrace, trace);
                        ApiAction.WriteTraceRequestError(username, server_response.UPDATE_USER + ": Invalid - mobile format error", json1, partner);
                        return obj;
                    }
                    user1.CellPhone = phoneNumber.E164;
                }
            }
            // The SSO provider defaults to an empty string and is otherwise passed through exactly
            // as received, with no length or format check.
            string ssoProvider = string.Empty;
            if (json["ssoIdentity"] != null)
                ssoProvider = (string)json["ssoIdentity"].ToString();
            try
            {
                // The full request text in str2 goes to AuthServerApi as ApiRequestData. Only the
                // traced copy has pw masked. It is masked on a deep clone, so the request object
                // itself keeps the real password.
                string str2 = (string)json.ToString();
                string traceJson = str2;
                JObject requestObject = ((object)json) as JObject;
                if (requestObject != null && requestObject["pw"] != null)
                {
                    JObject traceObject = (JObject)requestObject.DeepClone();
                    traceObject["pw"] = "********";
                    traceJson = traceObject.ToString();
                }
                ApiAction.WriteTraceRequestJson(username, traceJson, json1, partner);
                Connection conn = new Connection();
                try
                {
                    // If Connect returns false, no authorization or update is attempted, and the
                    // connection's last error becomes the reply.
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                        AuthServerApi authServerApi = new AuthServerApi()
                        {
                            ApiRequestData = ApiAction.FormatJson(str2),
                            IpAddressData = local
                        };
                        // A null result means the stored partner credentials were rejected or lack
                        // the UpdateUser permission, and the reason is read from ErrorMsg and
                        // ErrorCode. On success, the returned partner record, not the incoming
                        // one, is used for the update. Traces still use the incoming partner.
                        TablePartner partner1 = authServerApi.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.UpdateUser, AuditAction.UpdateUser);
                        if (partner1 == null)
                        {
                            ApiAction.WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", (object)server_response.UPDATE_USER, (object)authServerApi.ErrorMsg, (object)authServerApi.ErrorCode), json1, partner);
                            obj = (object)FormatError(server_response.UPDATE_USER, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                            return obj;
                        }
                        bool flag2;
                        // The same result both triggers the error trace and chooses between the
                        // good response and an error built from AuthServerApi's error code.
                        if (!(flag2 = authServerApi.UpdateUser(conn, partner1, user1, updateDisabledDate, ssoProvider)))
                        {
                            ApiAction.WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", (object)server_response.UPDATE_USER, (object)authServerApi.ErrorMsg, (object)authServerApi.ErrorCode), json1, partner);
                        }
                        obj = flag2 ? (object)ApiAction.FormatGoodResponse(server_response.UPDATE_USER) : (object)FormatError(server_response.UPDATE_USER, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                    }
                    else
                    {
                        ApiAction.WriteTraceRequestError(username, server_response.UPDATE_USER + ": Error: " + conn.GetLastError(), json1, partner);
                        obj = (object)FormatError(server_response.UPDATE_USER, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions thrown after the connection object exists, including from
                    // authorization or update, become an error reply with a DiagnosticTrace code
                    // rather than propagating to the caller.
                    ApiAction.WriteTraceRequestError(username, server_response.UPDATE_USER + ": Error: " + ex.Message, json1, partner);
                    obj = (object)FormatError(server_response.UPDATE_USER, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // This runs on every exit from the inner try, including the early return after
                    // an authorization failure, so the connection is closed on each of those
                    // paths.
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // This outer handler covers failures in request tracing and in constructing the
                // Connection, which happen outside the inner try.
                ApiAction.WriteTraceRequestError(username, server_response.UPDATE_USER + ": Error: " + ex.Message, json1, partner);
                obj = (object)FormatError(server_response.UPDATE_USER, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }
            // The response is converted to a JObject to produce its trace text. The validation
            // failures and the authorization rejection return earlier and are not traced here.
            ApiAction.WriteTraceResponseJson(username, ((object)((JObject)JToken.FromObject(obj))).ToString(), json1, partner);
            return obj;
        }
    }
}
