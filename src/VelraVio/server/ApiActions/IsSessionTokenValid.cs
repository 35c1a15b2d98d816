/*
 * Answers an API request asking whether a session token is still valid. Execute reads the required
 * sessionToken and the optional sessionIp from the request JSON. It then opens a database
 * connection and authorizes the calling partner through AuthServerApi with that partner's
 * auth-server login. Only after that does it check the token with the partner that authorization
 * returned. Every outcome is written to the request trace, and the connection is closed in a
 * finally block once it exists.
 */
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Models;
using System;
using Constants = SyleLioClassLib.Constants;
using Enums = SyleLioClassLib.Enums;

namespace VelraVio.server.ApiActions
{
    public class IsSessionTokenValid : ApiAction, IApiAction
    {
        /// <summary>
        /// Compares against the action name case-insensitively, so any casing of the request type
        /// selects this action.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals( server_response.IS_SESSION_TOKEN_VALID, StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// The result is the object from either FormatGoodResponse or FormatError; only requests
        /// that carry a token reach the response trace at the end.
        /// </summary>
        public object Execute( dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId )
        {
            object response;

            // If the request has no sessionIp, this stays empty and the empty string is what the
            // token check receives.
            string sessionIp = string.Empty;

            // The username is resolved before any tracing, so every trace entry below uses the
            // resolved value.
            username = GetUsername( json, username );

            var ipAddressData = sp.GetIpAddressData();
            // The string form of the caller's IP data goes into every trace entry.
            var apiRequestData = ipAddressData.ToString();

            string sessionToken;

            if ( json["sessionToken"] != null )
            {
                sessionToken = json["sessionToken"].ToString();
            }
            else
            {
                // A missing token is rejected before any connection is opened, and the response
                // itself is not traced.
                response = FormatError( server_response.IS_SESSION_TOKEN_VALID, @"sessionToken is missing in request", Constants.AuditResultCode.DiagnosticTrace, trace );

                WriteTraceRequestError( username, server_response.IS_SESSION_TOKEN_VALID + ": sessionToken is missing in request", apiRequestData, partner );

                return response;
            }

            if ( json["sessionIp"] != null )
            {
                sessionIp = json["sessionIp"].ToString();
            }

            try
            {
                string reqJson = json.ToString();

                WriteTraceRequestJson( username, reqJson, apiRequestData, partner );

                var conn = new Connection();

                try
                {
                    if ( conn.Connect( false ) )
                    {
                        conn.OpenConnection();

                        var api = new AuthServerApi
                        {
                            ApiRequestData = FormatJson( reqJson ),
                            IpAddressData = ipAddressData
                        };

                        // A null result means the partner failed authorization, and api.ErrorMsg
                        // and api.ErrorCode carry the reason.
                        var tokenPartner = api.IsApiRequestAuthorized( conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword,
                            Enums.ApiPermissionsEnum.SESSION_TOKEN, Constants.AuditAction.CreateSessionToken );

                        if ( tokenPartner is null )
                        {
                            WriteTraceRequestError( username, string.Format( "{0}: Api Error={1} Code={2}", server_response.IS_SESSION_TOKEN_VALID, api.ErrorMsg, api.ErrorCode ), apiRequestData,  partner );

                            return FormatError( server_response.IS_SESSION_TOKEN_VALID, api.ErrorMsg,
                                Constants.AuditResultCode.Find( api.ErrorCode.Code ), trace );
                        }

                        // The check uses the partner returned by authorization, not the partner
                        // passed into Execute.
                        bool status = api.IsSessionTokenValidBySessionTokenId( conn, tokenPartner, username, sessionToken, sessionIp );

                        if ( !status )
                        {
                            WriteTraceRequestError( username, string.Format( "{0}: Api Error={1} Code={2}", server_response.IS_SESSION_TOKEN_VALID, api.ErrorMsg, api.ErrorCode ), apiRequestData, partner );
                        }

                        // For a failure, api.ErrorCode.Code is mapped through AuditResultCode.Find
                        // to choose the audit result code.
                        response = status ? FormatGoodResponse( server_response.IS_SESSION_TOKEN_VALID ) :
                            FormatError( server_response.IS_SESSION_TOKEN_VALID, api.ErrorMsg, Constants.AuditResultCode.Find( api.ErrorCode.Code ), trace );
                    }
                    else
                    {
                        WriteTraceRequestError( username, server_response.IS_SESSION_TOKEN_VALID + @": Error: " + conn.GetLastError(), apiRequestData, partner );

                        response = FormatError( server_response.IS_SESSION_TOKEN_VALID, conn.GetLastError(), Constants.AuditResultCode.DiagnosticTrace, trace );
                    }
                }
                catch ( Exception e )
                {
                    WriteTraceRequestError( username, server_response.IS_SESSION_TOKEN_VALID + @": Error: " + e.Message, apiRequestData, partner );

                    response = FormatError( server_response.IS_SESSION_TOKEN_VALID, e.Message, Constants.AuditResultCode.DiagnosticTrace, trace );
                }
                finally
                {
                    // This runs on every path after the connection is created, including the early
                    // return when authorization fails.
                    conn.CloseConnection();
                }
            }
            catch ( Exception ex )
            {
                WriteTraceRequestError( username, server_response.IS_SESSION_TOKEN_VALID + @": Error: " + ex.Message, apiRequestData, partner );

                response = FormatError( server_response.IS_SESSION_TOKEN_VALID, ex.Message, Constants.AuditResultCode.DiagnosticTrace, trace );
            }

            // Runs outside any try, so an exception while converting or tracing the response
            // reaches the caller.
            WriteTraceResponseJson( username, JObject.FromObject( response ).ToString(), apiRequestData, partner );

            return response;
        }
    }
}
