/*
 * Handles requests to disable or enable a device for a user. Applies stores the request type in a
 * field, and Execute reads it back to choose between disable and enable, so Execute must follow
 * Applies on the same instance. Execute checks that a username and psn are present and logs the
 * request. It then opens a database connection, checks the partner's API credentials for device
 * permission, asks the auth server API to update the device status and logs the response.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using SyleLioClassLib.Extensions;

using VelraVio;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;

namespace VelraVio.server.ApiActions
{
    public class DeviceStatus : ApiAction, IApiAction
    {
        /// <summary>
        /// Holds the type last passed to Applies. Execute uses it for the disable/enable choice and
        /// as the type echoed in every response it builds.
        /// </summary>
        string _requestType;

        public bool Applies(string type)
        {
            _requestType = type;
            // The match ignores case, so a lower-case form of either constant also applies. Any
            // other type returns false but still overwrites the stored field.
            return _requestType.Equals(server_response.DISABLE_DEVICE, StringComparison.OrdinalIgnoreCase) ||
                   _requestType.Equals(server_response.ENABLE_DEVICE, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object result;
            string psn;
            bool disableDevice;

            // Any accepted type other than the disable constant means enable, which holds because
            // Applies accepts only those two.
            disableDevice = _requestType.Equals(server_response.DISABLE_DEVICE, StringComparison.OrdinalIgnoreCase);
            // The username checked below is whatever GetUsername returns from the body and the
            // passed value, not the parameter as received.
            username = GetUsername(json, username);
            IpAddressData ipAddressData = sp.GetIpAddressData();
            string ipAddress = ipAddressData.ToString();

            // Both validation failures return before the request is traced or a connection is
            // made, and they also skip the response trace at the end.
            if (username.IsNullOrEmpty())
            {
                result = FormatError(_requestType, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, _requestType + ": Bad Request - No Username/psn", ipAddress, partner);
                return result;
            }

            // Any JSON value under psn is taken through ToString, so a non-string value passes
            // this check.
            if (json["psn"] != null)
            {
                psn = json["psn"].ToString();
            }
            else
            {
                result = FormatError(_requestType, "psn is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, _requestType + ": Bad Request - No Username/psn", ipAddress, partner);
                return result;
            }

            try
            {
                //Write trace request
                string request = json.ToString();
                WriteTraceRequestJson(username, request, ipAddress, partner);

                Connection conn = new Connection();
                // The inner try ties the finally close to this connection. The outer catch covers
                // failures before it, such as tracing the request or constructing the connection.
                try
                {
                    if (conn.Connect(false) == true)
                    {
                        conn.OpenConnection();
                        AuthServerApi api = new AuthServerApi();
                        api.ApiRequestData = FormatJson(request);
                        api.IpAddressData = ipAddressData;
                        // Authorization yields the partner record to act on, or null on failure,
                        // with the reason left in api.ErrorMsg and api.ErrorCode.
                        TablePartner partnerAuth = api.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, 
                                                                         ApiPermissionsEnum.DEVICE_API, AuditAction.AssignDevice);
                        if (partnerAuth != null)
                        {
                            // The update receives the authorized partner returned above, not the
                            // caller-supplied one.
                            if (api.DeviceStatusUpdate(conn, partnerAuth, username, psn, disableDevice) == true)
                            {
                                result = ApiAction.FormatGoodResponse(_requestType);
                            }
                            else
                            {
                                result = FormatError(_requestType, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                            }
                        }
                        else
                        {
                            // This path returns directly, so finally still closes the connection
                            // but the response trace at the end is not written. The error is
                            // logged here instead.
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", _requestType, api.ErrorMsg, api.ErrorCode), ipAddress, partner);
                            return FormatError(_requestType, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                        }
                    }
                    else
                    {
                        // When Connect returns false, the error response carries the connection's
                        // last error message.
                        result = FormatError(_requestType, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ee)
                {
                    result = FormatError(_requestType, ee.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception ee)
            {
                result = FormatError(_requestType, ee.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            //Write trace REsponse
            string response = JToken.FromObject(result).ToString();
            WriteTraceResponseJson(username, response, ipAddress, partner);
            return result;
        }
    }
}
