/*
 * Fetches a user's registered U2F keys by posting a "pre_sign" JSON request to EndPoint and
 * turning each entry of the reply's SignRequest array into a U2FKeys object. It reads the class's
 * shared LoginName, LoginKey and _useHttpHeader, and records exceptions in _errorMsg and ErrorCode
 * instead of throwing. On any failure the caller receives an empty array, never null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace QuariVo {
    public partial class AuthServerRestApi {

        public U2FKeys[] GetKeys(string username, string printedSerialNumber, string appId) {
            // Stays empty unless SignRequest is parsed, so send failures, a false response code
            // and exceptions all return zero keys.
            var ret = new U2FKeys[0];
            int id = 0;
            DateTime updateDate = DateTime.MinValue;
            int state = 0;

            try {
                // Credentials go in the body only when _useHttpHeader is false; otherwise both are
                // sent as null.
                var surePassRequest = new {
                    type = "pre_sign",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    appId = appId,
                    psn = printedSerialNumber,
                    username = username
                };

                var jsonString = CreateJsonFromObject(surePassRequest);
                WriteTraceFile(username, "[AuthServerRestApi] GetKeys Request: {0}", RedactLoginKey(jsonString));

                string respJson;
                if (SendRestJson(jsonString, out respJson, EndPoint)) {
                    var respObj = ParseDynamicResponse(respJson);
                    var respCode  = GetReponseCode(respObj, username);

                    // A false response code skips parsing even when SignRequest is present.
                    if (respCode && respObj["SignRequest"] != null) {
                        var signRequests = respObj["SignRequest"];
                        if (signRequests != null) {
                            var keys = new List<U2FKeys>();
                            foreach (var k in signRequests) {
                                if (k != null) {
                                    // Missing text fields become empty strings; a missing or
                                    // non-integer id or state becomes 0, and an unparsable date
                                    // becomes DateTime.MinValue, so "state":"x" yields State 0.
                                    keys.Add(new U2FKeys {
                                        KeyHandle = (k["keyHandle"] ?? "").ToString(),
                                        AppId = (k["appId"] ?? "").ToString(),
                                        SecurityKeyName = (k["securityKeyName"] ?? "").ToString(),
                                        Version = (k["version"] ?? "").ToString(),
                                        Id = int.TryParse(k["id"]?.ToString(), out id) ? id : 0,
                                        LastUpdateDate = DateTime.TryParse(k["lastUpdateDate"]?.ToString(), out updateDate) ? updateDate : DateTime.MinValue,
                                        State = int.TryParse(k["state"]?.ToString(), out state) ? state : 0
                                    });
                                }
                            }

                            ret = keys.ToArray();
                        }
                    }
                }
                else {
                    // Reached only when SendRestJson itself reports failure.
                    FormatSendRestRequestFailed(respJson, EndPoint);
                }
            }
            catch (Exception ex) {
                // Callers must check ErrorCode to tell an exception from a user who simply has no
                // keys.
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return ret;
        }
    }
}
