/*
 * Asks an authentication server which verification methods a user has, identified by username and
 * printed serial number, and adds thin wrappers over other members of the same partial class. The
 * request is serialized to JSON, written to a trace, sent to EndPoint, and the reply is parsed and
 * checked by the response-code helper before any methods are read.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        public bool GetVerifyMethodsWithPsn(string username, string printedSerialNumber, out string[] methods)
        {
            // Callers get a one-element array holding "NA" when the send fails, an exception is
            // thrown, or the reply carries no methods list.
            methods = new[] { "NA" };

            try
            {
                var request = new
                {
                    type = "get_verified_methods",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    printedSerialNumber,
                    username
                };

                var r = CreateJsonFromObject(request);

                WriteTraceFile(username, "[AuthServerRestApi] GetVerifyMethodsWithPsn Request: {0}", RedactLoginKey(r));

                if (SendRestJson(r, out string rResult, EndPoint))
                {
                    dynamic response = ParseDynamicResponse(rResult);

                    var result = GetReponseCode(response, username);

                    if (result && response["methods"] != null)
                    {
                        var responseMethods = response["methods"];

                        if (responseMethods != null)
                        {
                            List<string> vmethods = new List<string>();

                            // Null entries are skipped, so the result can be shorter than the
                            // server's list, and an empty list replaces "NA" with an empty array.
                            foreach (var m in responseMethods)
                            {
                                if (m != null)
                                {
                                    vmethods.Add(m.ToString());
                                }
                            }

                            methods = vmethods.ToArray();
                        }
                    }

                    // The response-code result is returned even when no methods were read.
                    return result;
                }

                FormatSendRestRequestFailed(rResult, EndPoint);
            }
            catch (Exception e)
            {
                // Any exception becomes the stored error message and the AuthServerApiRestError
                // code, and the method then returns false.
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }

            return false;
        }

        public bool GetSystemTime()
        {
            return GetSystemTime(out long _);
        }

        public string[] GetVerifiedMethods(string username)
        {
            GetVerifyMethods(username, "", out string[] methods);

            // A null out value becomes an empty array, so this never returns null.
            return methods ?? new string[0];
        }

        public string CreateSessionToken(string username)
        {
            // Passes an empty string and 60, discards the other two outputs, and maps a null token
            // to an empty string.
            CreateMobileSessionToken(username, "", 60, out string sessionToken, out string _, out string _);

            return sessionToken ?? "";
        }
    }
}
