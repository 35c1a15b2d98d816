/*
 * Provides shared helpers for API actions. These build server_response objects for success and
 * error replies, mask sensitive JSON fields before the JSON is traced, resolve a session token to
 * a partner user's login name, and derive a device activation status. One static logger is shared
 * by all subclasses. The three trace writers format a record only when that logger has tracing on.
 */
#pragma warning disable CS8632

using System;
using Newtonsoft.Json.Linq;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Audit;


namespace VelraVio.server.ApiActions
{

    public abstract class ApiAction
    {
        public ApiAction()
        {

        }

        /// <summary>
        /// A DiagnosticTrace code with trace off swaps the detailed message for a generic
        /// quiet-mode text, so request detail stays in logs. All other codes return the message
        /// unchanged, and the code is narrowed to short for the response.
        /// </summary>
        protected object FormatError(string type, string message, AuditResultCode resultCode, bool trace)
        {
            if (resultCode == AuditResultCode.DiagnosticTrace && !trace)
            {
                message = "Request data is missing, incorrect, error. system is in quiet mode. Turn on tracing to see full message or review server logs/audit trail.";
            }

            return new Fido.server_response(type, message, (short)resultCode.Code);
        }

        protected static object FormatGoodResponse(string type)
        {
            return new Fido.server_response(type, "OK", (short)AuditResultCode.Success.Code);
        }
        /// <summary>
        /// The logger's callback turns each error message it is handed into an audit record of
        /// Trace action, SystemTrace result, Warning severity and Administrator type.
        /// </summary>
        private static readonly SoltaVex.Logger.SPLog _log = new SoltaVex.Logger.SPLog(errorMessage =>
        {
            AuditService.WriteAuditRecord(
                AuditAction.Trace,
                AuditResultCode.SystemTrace,
                SyleLioClassLib.Constants.AuditSeverity.Warning,
                SyleLioClassLib.Constants.AuditType.Administrator,
                errorMessage);
        });

        private static TablePartnerUserSSOActivation GetSessionTokenBySessionTokenId(Connection conn, string sessionTokenId)
        {
            return new InterfacePartnerUserSsoActivation().FindAccountByMobileSessionToken(conn, sessionTokenId);
        }


        public static string FormatJson(string json)
        {
            // Each listed field is masked only when present and non-empty at the top level of the
            // JSON. Other fields are left untouched.
            var fieldsToMask = new[] { "pw", "secretKeyHex", "secretKeyHexBase64", "otp", "spAccountLoginName", "spAccountLoginKey", "newToken", "oldToken", "deviceId",
                "provisionToken", "tokenId" };
            return MaskFields(json, fieldsToMask);
        }

        /// <summary>
        /// A missing property yields an empty string rather than null, so MaskFields can test the
        /// value with IsNullOrEmpty.
        /// </summary>
        public static string GetJsonItem(JObject obj, string prop)
        {
            string vale = string.Empty;
            if (obj[prop] != null)
            {
                vale = (string)obj[prop];
            }
            return vale;
        }
        public static string MaskFields(string Json, string[] fieldsToMask)
        {
            // JObject.Parse throws when the input is not a JSON object, so callers must pass
            // object JSON.
            JObject jobj = JObject.Parse(Json);

            for (int i = 0; i < fieldsToMask.Length; i++)
            {
                string valStr = GetJsonItem(jobj, fieldsToMask[i]);
                if (!valStr.IsNullOrEmpty())
                {
                    // start is the position argument handed to the Mask extension. For example, a
                    // 10-character login name gives 2, an 8-character otp or deviceId gives 4, and
                    // keys, secrets and pw give 0.
                    int start;
                    if (fieldsToMask[i].Equals("spAccountLoginName"))
                    {
                        start = valStr.Length / 5;
                    }
                    else if (fieldsToMask[i].Equals("spAccountLoginKey") ||
                        fieldsToMask[i].Equals("secretKeyHex") ||
                        fieldsToMask[i].Equals("secretKeyHexBase64") ||
                        fieldsToMask[i].Equals("pw"))
                    {
                        start = 0;
                    }
                    else if (fieldsToMask[i].Equals("otp"))
                    {
                        start = valStr.Length / 2;
                    }
                    else
                    {
                        start = valStr.Length / 2;
                    }

                    // The masked value replaces the original in the parsed object, so the returned
                    // string is a re-serialization, not the caller's original text.
                    jobj[fieldsToMask[i]] = valStr.Mask(start);
                }
            }

            return jobj.ToString();
        }

        /// <summary>
        /// Returns 0 when the device has no ProvisionDate and 1 when it is provisioned but has no
        /// OTP validation yet. It returns 2 when it is provisioned and an OTP has been validated.
        /// LastOTPValidation is consulted only after ProvisionDate is set.
        /// </summary>
        protected static short GetActivationStatus(TableDevice device)
        {
            short status = 0;
            if (device.ProvisionDate.HasValue)
            {
                if (!device.LastOTPValidation.HasValue)
                {
                    status = 1;
                }
                else
                {
                    status = 2;
                }
            }
            return status;
        }

        protected static string GetRealUserName(Connection conn, string sessionToken)
        {
            // When no activation matches the token, or the partner user is missing, the token
            // itself is returned.
            var partnerUserSsoActivation = GetSessionTokenBySessionTokenId(conn, sessionToken);
            if (partnerUserSsoActivation == null)
            {
                return sessionToken;
            }
            var interfacePartnerUser = new SyleLioClassLib.Database.InterfacePartnerUser();
            var partnerUser = interfacePartnerUser.GetPartnerUser(conn, partnerUserSsoActivation.PartnerUserId);
            if (partnerUser == null)
            {
                return sessionToken;
            }

            // The activation counts only when both its partner id and user id agree with the
            // loaded user. Otherwise the token is returned instead of a login name.
            if (partnerUser.PartnerId != partnerUserSsoActivation.PartnerId || partnerUser.Id != partnerUserSsoActivation.PartnerUserId)
            {
                // the session token is not for this user
                return sessionToken;
            }

            // the session token is for this user
            return partnerUser.LoginName;

        }

        protected static string GetUsername(dynamic json, string username)
        {
            // An explicit username wins. The request's "username" field is used only when the
            // argument is null or empty and that field exists.
            return (username.IsNullOrEmpty() && json["username"] != null) ? json["username"].ToString() : username;
        }

        protected static void WriteTraceRequestError(string username, string inJson, string ipAddress, TablePartner partner)
        {
            if (_log.TraceOn)
            {
                // The partner's domain name becomes the trace path. A null partner or empty domain
                // falls back to the literal text "null".
                string domainName = (partner != null && !partner.DomainName.IsNullOrEmpty()) ? partner.DomainName : "null";
                _log.TraceWithPath(domainName, username, "ServerProxy|{0}|RequestError|{1}",
                    ipAddress, inJson);
            }
        }

        protected static void WriteTraceRequestJson(string username, string inJson, string ipAddress, TablePartner partner)
        {
            if (_log.TraceOn)
            {
                string domainName = (partner != null && !partner.DomainName.IsNullOrEmpty()) ? partner.DomainName : "null";
                // Same layout as the error trace, tagged Request.
                _log.TraceWithPath(domainName, username, "ServerProxy|{0}|Request|{1}",
                    ipAddress, inJson);
            }
        }

        protected static void WriteTraceResponseJson(string username, string inJson, string ipAddress, SyleLioClassLib.Database.TablePartner partner)
        {
            if (_log.TraceOn)
            {
                string domainName = (partner != null && !partner.DomainName.IsNullOrEmpty()) ? partner.DomainName : "null";
                // Same layout, tagged Response.
                _log.TraceWithPath(domainName, username, "ServerProxy|{0}|Response|{1}",
                    ipAddress, inJson);
            }
        }
    }
}
