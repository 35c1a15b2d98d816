/*
 * Answers push-device add and provisioning requests without enrolling anything. Applies stores the
 * request type in a field, and Execute later reads that field for its error responses. Execute
 * traces the request and opens a database Connection. If it connects, Execute returns an error
 * built from an AuthServerApi whose ErrorCode is preset to ApiAccessViolation. A failed connect or
 * any exception gives a DiagnosticTrace error instead, and the connection is closed in a finally
 * block.
 */
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using System;

namespace VelraVio.server.ApiActions
{
    public class AddPushAccount : ApiAction, IApiAction
    {
        /// <summary>
        /// Overwritten by every Applies call, even one that returns false, so Execute reports the
        /// type from the most recent Applies call.
        /// </summary>
        string _requestType;

        public bool Applies(string type)
        {
            _requestType = type;
            // Matches only the push-device add and provision types, ignoring case.
            return _requestType.Equals(Fido.server_response.ADD_PUSH_USER_DEVICE, StringComparison.OrdinalIgnoreCase) || _requestType.Equals(Fido.server_response.PROVISION_PUSH_DEVICE, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The request is only turned into text for the trace and the FormatJson request data,
        /// never parsed, so no field in it changes the result.
        /// </summary>
        public object Execute(object json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object response;

            SyleLioClassLib.Models.IpAddressData ipData = sp.GetIpAddressData();
            string ipAddress = ipData.ToString();

            try
            {
                string jsonReq = json.ToString();

                WriteTraceRequestJson(username, jsonReq, ipAddress, partner);

                Connection c = new Connection();

                try
                {
                    if (c.Connect(false))
                    {
                        c.OpenConnection();

                        SyleLioClassLib.AuthServerApi authServerApi = new SyleLioClassLib.AuthServerApi
                        {
                            ApiRequestData = FormatJson(jsonReq),
                            IpAddressData = ipData,
                            ErrorCode = AuditResultCode.ApiAccessViolation
                        };
                        // Only the error code is set above, so the message is whatever
                        // AuthServerApi holds by default. This return skips the response trace at
                        // the end, though the finally still closes the connection.
                        WriteTraceRequestError(username, $"{_requestType}: Api Error={authServerApi.ErrorMsg} Code={authServerApi.ErrorCode}", ipAddress, partner);
                        return FormatError(_requestType, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                    }
                    else
                    {
                        // A failed Connect is not written to the request-error trace here; it only
                        // appears in the response and its trace.
                        response = FormatError(_requestType, c.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    response = FormatError(_requestType, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally { c.CloseConnection(); }
            }
            catch (Exception ex)
            {
                // Catches failures before the inner try, such as converting json to text, writing
                // the request trace or creating the Connection.
                response = FormatError(_requestType, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            WriteTraceResponseJson(username, JToken.FromObject(response).ToString(), ipAddress, partner);
            return response;
        }
    }
}
