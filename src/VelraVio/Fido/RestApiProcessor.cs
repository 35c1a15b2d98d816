/*
 * Routes a JSON REST request to the first ApiActionFactory action that accepts its type and
 * returns that action's result serialized as a JSON string. ProcessRequest first reloads settings
 * through GetServerParameters. It then sets the partner: from the database via GetPartner when a
 * session exists, or from login credentials for sessionless requests that need them. _serverAppId
 * and _partner are per-thread fields set during each call and handed to the action, while the
 * trace and provisioning flags are shared by all threads. Errors pass through FormatError, and
 * WriteTrace logs through an SPLog that writes audit records.
 */
using Newtonsoft.Json.Linq;
using System;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Database;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Services.Audit;
using SoltaVex.Logger;
using SyleLioClassLib.Models;
using VelraVio.server.ApiActions;

namespace VelraVio.Fido
{
    public class RestApiProcessor
    {

        //the following parameters are from the Web.config file
        static bool _devTraceOn;
        /// <summary>
        /// Replaced on each call by Server.AllowDirectProvisioning, which also defaults to true;
        /// when false, the device-provisioning types need credentials even without a session.
        /// </summary>
        static bool _allowDirectProvisioning = true;
        /// <summary>
        /// One copy per thread; GetServerParameters loads it from configuration on every call, and
        /// some sessionless request types then overwrite it with the request's appId.
        /// </summary>
        [ThreadStatic]
        private static string _serverAppId;
        /// <summary>
        /// One copy per thread, passed to the chosen action and read by WriteTrace for the domain
        /// name.
        /// </summary>
        [ThreadStatic]
        private static TablePartner _partner;
        
        /// <summary>
        /// Each logged message becomes a debug-severity trace audit record; GetServerParameters
        /// switches TraceOn from configuration.
        /// </summary>
        private static readonly SPLog log = new SPLog((string errorMessage) =>
        {
            AuditService.WriteAuditRecord(AuditAction.Trace, AuditResultCode.SystemTrace, AuditSeverity.Debug, AuditType.QueueWriter, errorMessage);
        });
        
        /// <summary>
        /// Returns either the serialized result of the matching action or a serialized
        /// server_response error.
        /// </summary>
        public static string ProcessRequest(dynamic jsonIn, string loginName, string loginPassword, string requestType, spCommonPage sp, string username = null)
        {
            Object returnVal;


            try
            {

                // The Equals checks below are case-sensitive, so the type is lowercased first; a
                // null type throws here, and the catch then builds an error whose type is null.
                requestType = requestType.ToLower();
                string clsLibMsg;

                // A true result means failure, which happens when AppId is missing; clsLibMsg then
                // holds the reason.
                bool readParametersError = GetServerParameters(out clsLibMsg);
                if (readParametersError)
                {
                    returnVal = FormatError(server_response.GENERIC, clsLibMsg, AuditResultCode.DiagnosticTrace);
                    return JToken.FromObject(returnVal).ToString();
                }

                if (sp.m_ospSession == null)
                {

                    // Default empty partner for exempt requests. The condition below asks for
                    // credentials on every type except the five device types and GET_SYSTEM_TIME.
                    // The five device types also need credentials when _allowDirectProvisioning is
                    // false, but GET_SYSTEM_TIME never does.
                    _partner = new TablePartner();

                    // device provisioning requests need a login when direct provisioning is not allowed
                    if (!requestType.Equals(server_response.PROVISION_OATH_DEVICE) &&
                        !requestType.Equals(server_response.PROVISION_DEVICE) &&
                        !requestType.Equals(server_response.PROVISION_PUSH_DEVICE) &&
                        !requestType.Equals(server_response.DELETE_PUSH_USER_DEVICE) &&
                        !requestType.Equals(server_response.UPDATE_PUSH_USER_DEVICE) &&
                        !requestType.Equals(server_response.GET_SYSTEM_TIME) ||
                        requestType.Equals(server_response.PROVISION_PUSH_DEVICE) && !_allowDirectProvisioning ||
                        requestType.Equals(server_response.DELETE_PUSH_USER_DEVICE) && !_allowDirectProvisioning ||
                        requestType.Equals(server_response.UPDATE_PUSH_USER_DEVICE) && !_allowDirectProvisioning ||
                        requestType.Equals(server_response.PROVISION_DEVICE) && !_allowDirectProvisioning ||
                        requestType.Equals(server_response.PROVISION_OATH_DEVICE) && !_allowDirectProvisioning)
                    {
                        // If either argument is empty, both are replaced by the spAccountLoginName
                        // and spAccountLoginKey fields of the request.
                        if (loginName.IsNullOrEmpty() || @loginPassword.IsNullOrEmpty())
                        {

                            if (jsonIn["spAccountLoginName"] == null)
                            {
                                returnVal = FormatError(server_response.GENERIC, "spAccountLoginName missing in request", AuditResultCode.DiagnosticTrace);

                                WriteTrace(string.Empty, "spAccountLoginName missing in request", sp);
                                return JToken.FromObject(returnVal).ToString();
                            }

                            loginName = jsonIn["spAccountLoginName"].ToString().ToLower();

                            if (jsonIn["spAccountLoginKey"] == null)
                            {
                                returnVal = FormatError(server_response.GENERIC, "spAccountLoginKey missing in request", AuditResultCode.DiagnosticTrace);

                                WriteTrace(string.Empty, "spAccountLoginKey missing in request", sp);
                                return JToken.FromObject(returnVal).ToString();
                            }

                            // The key is lowercased like the name, so a mixed-case key reaches
                            // TablePartner in lower case.
                            loginPassword = jsonIn["spAccountLoginKey"].ToString().ToLower();
                        }

                        _partner = new TablePartner
                                       {
                                           AuthServerLoginName = loginName,
                                           AuthServerLoginPassword = loginPassword
                                       };
                    }
                }
                else
                {
                    // With a session, the partner comes from the current user's PartnerId, and a
                    // null result means the lookup failed, with onError giving the reason.
                    _partner = GetPartner(sp.m_ospSession.CurrentUser.PartnerId, out string onError);
                    if (_partner == null)
                    {
                        returnVal = FormatError(server_response.GENERIC, "Invalid Partner", AuditResultCode.DiagnosticTrace);
                        WriteTrace("null", $"Invalid Partner Session. Error={onError} ", sp);
                        return JToken.FromObject(returnVal).ToString();
                    }
                }

                if (sp.m_ospSession == null)
                {
                    // Only these four sessionless types must supply an appId, which replaces the
                    // configured one for this call.
                    if (requestType.Equals(server_response.PRE_ENROLL)
                        || requestType.Equals(server_response.PRE_SIGN)
                        || requestType.Equals(server_response.DELETE_ALL_SECRET_KEYS)
                        || requestType.Equals(server_response.DELETE_SECRET_KEY)
                        )
                    {
                        if (jsonIn["appId"] == null)
                        {
                            returnVal = FormatError(server_response.GENERIC, "appid missing in request", AuditResultCode.DiagnosticTrace);
                            WriteTrace("null", "appid missing in request.", sp);
                            return JToken.FromObject(returnVal).ToString();
                        }
                        _serverAppId = jsonIn["appId"].ToString().ToLower();
                    }
                }


                // Actions are tried in list order and the first whose Applies is true handles the
                // request, so the order decides which action wins when types overlap.
                var actionFactory = new ApiActionFactory();
                foreach (var action in actionFactory.Actions)
                {

                    if (action.Applies(requestType))
                    {
                        returnVal = action.Execute(jsonIn, username, sp, _partner, _devTraceOn, _serverAppId);
                        return JToken.FromObject(returnVal).ToString();
                    }
                }

                // No action matched; the message quotes the request's "type" field rather than the
                // lowercased requestType.
                returnVal = FormatError(server_response.GENERIC, $"Invalid Type={jsonIn["type"]}", AuditResultCode.DiagnosticTrace);
                WriteTrace("null", $"Invalid Type={jsonIn["type"]}", sp);
            }
            catch (Exception ex)
            {
                // Unlike the other errors, the response type here is the request type instead of
                // GENERIC.
                returnVal = FormatError(requestType, ex.Message, AuditResultCode.DiagnosticTrace);
            }



            return JToken.FromObject(returnVal).ToString();

        }



        //convert error to json format
        private static Object FormatError(string type, string msg, AuditResultCode auditResultCode)
        {
            // Only DiagnosticTrace messages are masked. For example, "appid missing in request" is
            // replaced by the generic text unless Server.RestTrace is "2".
            if (auditResultCode == AuditResultCode.DiagnosticTrace)
            {
                if (_devTraceOn == false)
                {
                    msg = "data is missing/incorrect/error";
                }
            }

            // The audit code is narrowed to short for the response.
            return new server_response(type, msg, (short)auditResultCode.Code);
        }


        //get partner from the database
        private static TablePartner GetPartner(int partnerId, out string messageCode)
        {
            // Returns the partner, or null with messageCode filled from the interface error, the
            // connection error or the exception message.
            var sylelioConnection = new Connection();
            var interfacePartner = new InterfacePartner();

            messageCode = string.Empty;
            try
            {
                if (sylelioConnection.Connect(false))
                {
                    sylelioConnection.OpenConnection();
                    var partner = interfacePartner.GetPartner(sylelioConnection, partnerId);
                    if (partner != null)
                    {
                        return partner;
                    }

                    messageCode = @interfacePartner.GetLastError();
                }
                else
                {
                    messageCode = sylelioConnection.GetLastError();
                }
            }
            catch (Exception exception)
            {
                messageCode = exception.Message;
            }
            finally
            {
                // Runs on every path, including a failed Connect and an early return of the
                // partner.
                sylelioConnection.CloseConnection();
            }

            return null;
        }


        //method to read parameters from the web.config file
        private static bool GetServerParameters(out string configMsg)
        {
            // Returns true only for a missing AppId; the trace and provisioning settings are still
            // read in that case.
            configMsg = string.Empty;
            var returnVal = false;

            var configString = SyleLioConfiguration.AppId;
            if (!string.IsNullOrEmpty(configString))
            {
                _serverAppId = configString;
            }
            else
            {
                configMsg = configMsg + "ServerError. Server.AppId missing";
                returnVal = true;
            }

            // "true" or "1" turns on tracing only, and "2" also turns on dev tracing; any other
            // value leaves both flags as they were.
            configString = SyleLioConfiguration.GetAppSetting("Server.RestTrace");
            if (!configString.IsNullOrEmpty())
            {
                if (configString.Equals("true", StringComparison.OrdinalIgnoreCase) || configString.Equals("1", StringComparison.OrdinalIgnoreCase))
                {
                    log.TraceOn = true;
                }
                if (configString.Equals("2", StringComparison.OrdinalIgnoreCase))
                {
                    log.TraceOn = true;
                    _devTraceOn = true;
                }
            }

            _allowDirectProvisioning = SyleLioConfiguration.GetConfigParameterBool("Server.AllowDirectProvisioning", true);

            // The message reads "OK" only when nothing went wrong.
            if (configMsg.IsNullOrEmpty())
            {
                configMsg = "OK";
            }

            return returnVal;
        }


        #region Logging


        /// <summary>
        /// Does nothing while tracing is off; otherwise it logs the partner's domain, or "null",
        /// together with the caller's IP and the message.
        /// </summary>
        private static void WriteTrace(string username, string inJson, spCommonPage sp)
        {
            if (log.TraceOn == false)
            {
                return;
            }

            var domainName = _partner != null && !_partner.DomainName.IsNullOrEmpty()
                ? _partner.DomainName
                : "null";

            log.TraceWithPath(domainName, username, "ServerProxy|{0}|{1}", (sp.GetIpAddressData()).ToString(), inJson);
        }
        #endregion

    }
}
