/*
 * Handles the two account-verification request types. It reads the user name and optional fields
 * from the request JSON and authorizes the calling partner for viewing user accounts. It then
 * either looks up the user with no password check, returning a disabled flag, admin role and
 * device list, or validates the password and issues a session token. Request and response JSON are
 * written to the trace log, with any password masked first. Applies must run before Execute,
 * because Execute puts the request type that Applies stored into every response.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using VelraVio.server.Models;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Utility;

namespace VelraVio.server.ApiActions {
    public class ValidateUserAccount : ApiAction, IApiAction {
        /// <summary>
        /// Set by Applies, whether or not the type matches, and echoed by Execute in each response
        /// and error.
        /// </summary>
        private string _requestType;

        /// <summary>
        /// Both comparisons ignore case, so a request type in any letter case is accepted.
        /// </summary>
        public bool Applies( string type ) {
            _requestType = type;
            return _requestType.Equals( server_response.VERIFY_U2F_USER_ACCOUNT,
                       StringComparison.OrdinalIgnoreCase )
                   || _requestType.Equals( server_response.VERIFY_USER_ACCOUNT, StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// The result is either a response object or FormatError output. The returns for a missing
        /// user name and for an unauthorized partner skip the response trace at the end.
        /// </summary>
        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace,
                              string serverAppId) {
                object output;
                string password = string.Empty, ssoIpAddress = string.Empty;
                bool noAuth = false;
                // Token lifetime used when the request has no sessionTokenDurationMinutes field.
                short sessionTokenDurationMinutes = 30;

                username = GetUsername(json, username);

                IpAddressData ipData = sp.GetIpAddressData();
                string ipAddress = ipData.ToString();

                // Checked before any trace is written or any database work starts, so this error
                // is returned with no trace logging at all.
                if ( username.IsNullOrEmpty() ) {
                    output = FormatError( _requestType, "user name is missing in request",
                        AuditResultCode.DiagnosticTrace, trace );
                    return output;
                }

                if ( json[ "pw" ] != null ) password = json[ "pw" ].ToString();

                if ( json[ "sessionIp" ] != null ) ssoIpAddress = json[ "sessionIp" ].ToString();

                // Only the exact string "1" selects the password-less lookup path; any other value
                // keeps password validation.
                if ( json[ "noAuth" ] != null && json[ "noAuth" ].ToString().Equals( "1" ) ) {
                    noAuth = true;
                }

                if ( json[ "sessionTokenDurationMinutes" ] != null ) {
                    // This cast runs before either try block, so an exception from it is not
                    // turned into a FormatError result.
                    sessionTokenDurationMinutes = (short)json[ "sessionTokenDurationMinutes" ];
                }

                try {
                    string jsonString      = json.ToString();
                    string traceJsonString = jsonString;
                    // The password is masked on a parsed copy, so the trace never holds it while
                    // jsonString still carries it to the api.
                    if ( !password.IsNullOrEmpty() ) {
                        JObject traceJson = JObject.Parse( jsonString );
                        traceJson[ "pw" ] = "****";
                        traceJsonString = traceJson.ToString();
                    }
                    WriteTraceRequestJson( username, traceJsonString, ipAddress, partner );

                    // Closed in the finally block whether the inner block succeeds, fails or
                    // returns early.
                    Connection db = new Connection();

                    try {
                        bool connect = db.Connect( false );

                        // When Connect returns false, the text from db.GetLastError becomes the
                        // error.
                        if ( connect ) {
                            db.OpenConnection();

                            // api takes FormatJson data
                            AuthServerApi api = new AuthServerApi {
                                ApiRequestData = FormatJson( jsonString ), IpAddressData = ipData
                            };

                            // A null result means the partner credentials were rejected for
                            // VIEW_USER_ACCOUNT; api.ErrorMsg and api.ErrorCode then describe why,
                            // and LoginFailed is passed as the audit action.
                            TablePartner findPartner = api.IsApiRequestAuthorized( db, partner.AuthServerLoginName,
                                partner.AuthServerLoginPassword, ApiPermissionsEnum.VIEW_USER_ACCOUNT,
                                AuditAction.LoginFailed );

                            if ( findPartner == null ) {
                                return FormatError( _requestType, api.ErrorMsg,
                                    AuditResultCode.Find( api.ErrorCode.Code ), trace );
                            }
                            else {
                                // On this path the user is only looked up: no password is checked
                                // and no session token is created.
                                if ( noAuth ) {
                                    TablePartnerUser findUser = api.FindUser( db, findPartner, username );

                                    if ( findUser != null ) {
                                        // Called with the user's id and a null serial number; a
                                        // null result gives a response with no device list.
                                        TableDevice[] devices = new InterfaceDevice().FindDeviceByPrintedSerialNumber(
                                            db, findUser.Id, null );

                                        int role = (int)SyleLioUserRoleUtility.GetAdminRole( findUser );

                                        if ( devices != null ) {
                                            // Devices are copied in order, so three devices fill
                                            // entries 0 to 2 of a three-element array.
                                            FindUserDeviceListResponse[] listDevices =
                                                new FindUserDeviceListResponse[ devices.Length ];
                                            int i = 0;
                                            foreach ( TableDevice device in devices ) {
                                                listDevices[ i ] = new FindUserDeviceListResponse(
                                                    device.PrintedSerialNumber, device.DeviceType, device.OTPType,
                                                    device.Status.GetValueOrDefault(), device.UniqueIdentifier );
                                                i++;
                                            }

                                            // The disabled flag is 1 when DisabledDate has any
                                            // value and 0 when it is null.
                                            output = new ValidateUserResponse(
                                                findUser.DisabledDate.HasValue ? 1 : 0, role,
                                                _requestType, listDevices );
                                        }
                                        else {
                                            output = new ValidateUserResponse(
                                                findUser.DisabledDate.HasValue ? 1 : 0, role, _requestType, null );
                                        }
                                    }
                                    else {
                                        output = FormatError( _requestType, api.ErrorMsg,
                                            AuditResultCode.Find( api.ErrorCode.Code ), trace );
                                    }
                                }
                                else {
                                    // Password path: the user must pass validation before a
                                    // session can be created.
                                    TablePartnerUser
                                        user = api.ValidateUser( db, findPartner, username, password );

                                    if ( user == null ) {
                                        output = FormatError( _requestType, api.ErrorMsg,
                                            AuditResultCode.Find( api.ErrorCode.Code ), trace );
                                    }
                                    else {
                                        // The token is issued for the user's stored LoginName
                                        // rather than the request's name, with the requested
                                        // lifetime and the sessionIp from the request, which is
                                        // empty when absent.
                                        TablePartnerUserSSOActivation session
                                            = api.CreateSessionToken( db, findPartner, user.LoginName,
                                                password, sessionTokenDurationMinutes, SecureSSOSessionTokenTypeEnum.ACTIVE_DIRECTORY,
                                                ssoIpAddress );
                                                // The role is computed here but used only when a
                                                // session is returned.
                                                int role = (int)SyleLioUserRoleUtility.GetAdminRole( user );

                                        if ( session == null ) {
                                            output = FormatError( _requestType, api.ErrorMsg,
                                                AuditResultCode.Find( api.ErrorCode.Code ), trace );
                                        }
                                        else {
                                            output = new ValidateAccountResponse(
                                                session.SSOMobileSessionToken, _requestType, role );
                                        }
                                     }
                                }
                            }
                        }
                        else {
                            output = FormatError( _requestType, db.GetLastError(),
                                AuditResultCode.DiagnosticTrace, trace );
                        }
                    }
                    catch ( Exception e ) {
                        // Errors from the database work end up here, and the finally block still
                        // closes the connection.
                        output = FormatError( _requestType, e.Message, AuditResultCode.DiagnosticTrace, trace );
                    }
                    finally {
                        db.CloseConnection();
                    }
                }
                catch ( Exception e ) {
                    // Catches failures before the connection exists, such as parsing the JSON for
                    // masking or writing the request trace.
                    output = FormatError( _requestType, e.Message, AuditResultCode.DiagnosticTrace, trace );
                }

                // Every result that reaches this point, success or error, is serialized and traced
                // before it is returned.
                string j = JToken.FromObject( output ).ToString();
                WriteTraceResponseJson( username, j, ipAddress, partner );

                return output;
            } 
    }
}
