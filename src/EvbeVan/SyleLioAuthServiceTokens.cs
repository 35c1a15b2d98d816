/*
 * Creates, checks and expires session tokens for a partner's user over WCF. Each operation builds
 * its own Connection and AuthServerApi, opens the connection through GetConnection, records the
 * caller's IP and authorizes the partner login for one API permission. It then delegates to the
 * API and copies the API's ErrorCode and ErrorMsg into the response, and the finally block closes
 * the connection whether the call returned early, finished or threw. A connection failure is
 * reported from the _errorCode and _errorMsg fields that GetConnection fills, and any exception
 * becomes code 9900 with the exception message. Per-call instancing gives each request its own
 * instance, so those two fields are not shared between requests.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

using SyleLioClassLib;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Database;
using Constants = SyleLioClassLib.Constants;


namespace EvbeVan
{
    /// <summary>
    /// Auth Server Session Tokens Service
    /// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SyleLioAuthServiceTokens : ISyleLioAuthServiceTokens
    {
        /// <summary>
        /// Written only by GetConnection and read right after it returns false within the same
        /// operation.
        /// </summary>
        private string _errorMsg = String.Empty;
        private int _errorCode = 0;

        /// <summary>
        /// Creates a session token for a partner user.
        /// </summary>
        /// <remarks>
        /// The user name and password are passed as parameters over the web service method.
        /// </remarks>
        /// <param name="authServerPartnerLoginName"></param>
        /// <param name="authServerPartnerLoginPassword"></param>
        /// <param name="authServerPartnerUserLoginName"></param>
        /// <param name="authServerPartnerUserLoginPassword"></param>
        /// <param name="durationMinutes"></param>
        /// <param name="tokentype"></param>
        /// <returns></returns>	
        public AuthServerSessionTokensResponseCreate CreateSessionToken(string authServerPartnerLoginName,
                                                                        string authServerPartnerLoginPassword,
                                                                        string authServerPartnerUserLoginName, string authServerPartnerUserLoginPassword,
                                                                        Int16 durationMinutes, int tokentype)
        {
            // Created per call and closed in the finally block even when GetConnection never
            // opened it.
            Connection conn = new Connection();
            AuthServerSessionTokensResponseCreate response = new AuthServerSessionTokensResponseCreate();

            try
            {
                // Parsed before the connection is opened; Enum.Parse accepts numeric text, so an
                // integer that names no member is not rejected here merely for being undefined.
                SecureSSOSessionTokenTypeEnum TempTypeEnum = (SecureSSOSessionTokenTypeEnum)Enum.Parse(typeof(SecureSSOSessionTokenTypeEnum), tokentype.ToString());

                if (GetConnection(conn))
                {
                    var _authServerService = new AuthServerApi();

                    // The IP is set before authorization, and its string form is passed again to
                    // CreateSessionToken below.
                    _authServerService.IpAddressData = new SyleLioClassLib.Models.IpAddressData(GetClientIPAddress());

                    TablePartner tablePartner = _authServerService.IsApiRequestAuthorized(conn,
                                                authServerPartnerLoginName,
                                                authServerPartnerLoginPassword,
                                                ApiPermissionsEnum.CreateSessionToken,
                                                Constants.AuditAction.CreateSessionToken);

                    // A null partner means authorization failed; the API's code and message are
                    // returned as they are, and the finally block still closes the connection.
                    if (tablePartner == null)
                    {
                        response.ErrorCode = _authServerService.ErrorCode.Code;
                        response.ErrorMsg = _authServerService.ErrorMsg;
                        return response;
                    }

                    // Passes the duration, the parsed token type and the caller's IP; the returned
                    // activation row is null when no token was produced, and the API's code and
                    // message are copied either way.
                    TablePartnerUserSSOActivation tablePartnerUserSSOActivation = _authServerService.CreateSessionToken(conn, tablePartner,
                                    authServerPartnerUserLoginName, authServerPartnerUserLoginPassword,
                                    durationMinutes, TempTypeEnum, _authServerService.IpAddressData.ToString());

                    response.ErrorCode = _authServerService.ErrorCode.Code;
                    response.ErrorMsg = _authServerService.ErrorMsg;

                    if (tablePartnerUserSSOActivation != null)
                    {
                        // Without an activation row, SessionToken stays null, since the default
                        // constructor sets only ErrorMsg.
                        response.SessionToken = tablePartnerUserSSOActivation.SSOMobileSessionToken;
                    }
                }
                else
                {
                    response.ErrorCode = this._errorCode;
                    response.ErrorMsg = this._errorMsg;
                }
            }
            catch (Exception ex)
            {
                // 9900 is also the code GetConnection reports, so only the message tells a
                // connection failure apart from any other exception.
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }

            return response;
        }
        /// <summary>
        /// Authorizes under the ExpireSessionToken permission and audit action, the same as
        /// ExpireSessionToken. It does not use authServerPartnerUserLoginName and reports validity
        /// only through the returned ErrorCode and ErrorMsg.
        /// </summary>
        public AuthServerSessionTokensResponse IsSessionTokenValid(string authServerPartnerLoginName,
                                                                        string authServerPartnerLoginPassword,
                                                                        string authServerPartnerUserLoginName,
                                                                        string sessionToken)
        {
            Connection conn = new Connection();
            AuthServerSessionTokensResponse response = new AuthServerSessionTokensResponse();

            try
            {
                if (GetConnection(conn))
                {
                    var _authServerService = new AuthServerApi();

                    _authServerService.IpAddressData = new SyleLioClassLib.Models.IpAddressData(GetClientIPAddress());

                    TablePartner tablePartner = _authServerService.IsApiRequestAuthorized(conn,
                                                authServerPartnerLoginName,
                                                authServerPartnerLoginPassword,
                                                ApiPermissionsEnum.ExpireSessionToken,
                                                Constants.AuditAction.ExpireSessionToken);

                    if (tablePartner == null)
                    {
                        response.ErrorCode = _authServerService.ErrorCode.Code;
                        response.ErrorMsg = _authServerService.ErrorMsg;
                        return response;
                    }

                    // The token is looked up by its id together with the caller's IP; nothing is
                    // returned, so the result comes from the API's error state read next.
                    _authServerService.IsSessionTokenValidBySessionTokenId(conn, tablePartner,
                                    sessionToken, _authServerService.IpAddressData.ToString()
                        );

                    response.ErrorCode = _authServerService.ErrorCode.Code;
                    response.ErrorMsg = _authServerService.ErrorMsg;
                }
                else
                {
                    response.ErrorCode = this._errorCode;
                    response.ErrorMsg = this._errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }

            return response;
        }
        /// <summary>
        /// Authorizes under the ExpireSessionToken permission and then expires the token, found by
        /// its id alone as IsSessionTokenValid finds it; authServerPartnerUserLoginName is not used.
        /// </summary>
        public AuthServerSessionTokensResponse ExpireSessionToken(string authServerPartnerLoginName,
                                                                        string authServerPartnerLoginPassword,
                                                                        string authServerPartnerUserLoginName,
                                                                        string sessionToken)
        {
            Connection conn = new Connection();
            AuthServerSessionTokensResponse response = new AuthServerSessionTokensResponse();

            try
            {
                if (GetConnection(conn))
                {
                    var _authServerService = new AuthServerApi();

                    _authServerService.IpAddressData = new SyleLioClassLib.Models.IpAddressData(GetClientIPAddress());

                    TablePartner tablePartner = _authServerService.IsApiRequestAuthorized(conn,
                                                authServerPartnerLoginName,
                                                authServerPartnerLoginPassword,
                                                ApiPermissionsEnum.ExpireSessionToken,
                                                Constants.AuditAction.ExpireSessionToken);

                    if (tablePartner == null)
                    {
                        response.ErrorCode = _authServerService.ErrorCode.Code;
                        response.ErrorMsg = _authServerService.ErrorMsg;
                        return response;
                    }

                    // the token expires now
                    _authServerService.ExpireTokenSession(conn, tablePartner, null,
                                    sessionToken, _authServerService.IpAddressData.ToString()
                        );

                    // The API's error state after ExpireTokenSession, which receives null as its
                    // third argument, is the whole result.
                    response.ErrorCode = _authServerService.ErrorCode.Code;
                    response.ErrorMsg = _authServerService.ErrorMsg;
                }
                else
                {
                    response.ErrorCode = this._errorCode;
                    response.ErrorMsg = this._errorMsg;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = 9900;
                response.ErrorMsg = ex.Message;
            }
            finally
            {
                conn.CloseConnection();
            }

            return response;
        }


        /// <summary>
        /// Returns true only when Connect(false) succeeds and OpenConnection does not throw.
        /// Otherwise it sets _errorCode to 9900 and _errorMsg to either the fixed settings message
        /// or the exception text, for the calling operation to copy into its response.
        /// </summary>
        private bool GetConnection(Connection conn)
        {
            try
            {
                // Load default configurable settings
                if (conn.Connect(false))
                {
                    // Open connection with settings from above
                    conn.OpenConnection();
                    return true;
                }
                this._errorCode = 9900;
                this._errorMsg = "Connection settings could not be loaded.";
            }
            catch (Exception ex)
            {
                this._errorCode = 9900;
                this._errorMsg = ex.Message;
            }
            return false;
        }
        /// <summary>
        /// Uses an as cast, so a null or differently typed endpoint property gives an empty string,
        /// unlike the UNAVAILABLE text the sync services return.
        /// </summary>
        private string GetClientIPAddress()
        {
            var _remoteEndpointMessageProperty = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            if (_remoteEndpointMessageProperty == null)
                return string.Empty;

            return _remoteEndpointMessageProperty.Address;
        }

    }

}
