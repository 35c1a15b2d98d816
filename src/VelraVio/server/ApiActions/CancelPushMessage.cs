/*
 * Handles an API request that cancels a pending push message for a user. The request must carry a
 * username and an authnUserReqId; it is then traced, a database connection is opened, the
 * partner's rights are checked, and the cancel call is made. Failures inside the request handling
 * become formatted error responses rather than thrown exceptions, and the connection is closed
 * once it has been created.
 */
using System;
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace VelraVio.server.ApiActions {
  public class CancelPushMessage : ApiAction, IApiAction {
    /// <summary>
    /// The request type is compared with the cancel constant ignoring case, so any letter casing of
    /// that type selects this action.
    /// </summary>
    public bool Applies(string type) {
      return type.Equals(server_response.CANCEL_PUSH_MESSAGE, StringComparison.OrdinalIgnoreCase);
    }

    public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId) {
      // Everything below uses the name returned by GetUsername, which is given both the json and
      // the caller's name.
      username = GetUsername(json, username);
      object serverResponse;

      var ipaddressdata = sp.GetIpAddressData();
      var fromAddress = ipaddressdata.ToString();

      // check for missing username
      if (username.IsNullOrEmpty()) {
        serverResponse = FormatError(server_response.CANCEL_PUSH_MESSAGE, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
        WriteTraceRequestError(username, server_response.CANCEL_PUSH_MESSAGE + ": Bad Request - No username", fromAddress, partner);
        return serverResponse;
      }

      var authnUserReqId = string.Empty;
      // A missing authnUserReqId returns an error without writing a trace entry, unlike the
      // missing-username case above.
      if (json["authnUserReqId"] != null)
        authnUserReqId = json["authnUserReqId"].ToString();
      else {
        serverResponse = FormatError(server_response.CANCEL_PUSH_MESSAGE, "authnUserReqId parameter is mandatory and is missing.", AuditResultCode.DiagnosticTrace, trace);
        return serverResponse;
      }

      try {
        string requestJson = json.ToString();
        WriteTraceRequestJson(username, requestJson, fromAddress, partner);

        var conn = new Connection();
        try {
          // When Connect fails, the else branch reports the connection's last error as the
          // response.
          if (conn.Connect(false)) {
            conn.OpenConnection();

            var api = new AuthServerApi {
              ApiRequestData = FormatJson(requestJson),
              IpAddressData = ipaddressdata
            };
            // The push rights, as the cancel below asks for them again. A null result means the
            // partner is not authorised, and the error message and code are left on api.
            var serverPartner = api.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.SendOneTimePasswordPush | ApiPermissionsEnum.Authenticate, AuditAction.SendPushMessage);

            if (serverPartner == null) {
              WriteTraceRequestError(username, $"{server_response.CANCEL_PUSH_MESSAGE}: Api Error={api.ErrorMsg} Code={api.ErrorCode}", fromAddress, partner);
              // The API error code is mapped to an audit result code so the caller sees the same
              // code the server reported.
              serverResponse = FormatError(server_response.CANCEL_PUSH_MESSAGE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
              return serverResponse;
            }

            // The cancel is sent with the authorised server partner's credentials and the user
            // name resolved through the connection. A false result gives an error built from api,
            // and success gives a bare response carrying only the type.
            serverResponse = api.CancelPushMessage(conn, serverPartner.AuthServerLoginName, serverPartner.AuthServerLoginPassword, GetRealUserName(conn, username), authnUserReqId, true, false) == false
                               ? FormatError(server_response.CANCEL_PUSH_MESSAGE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace)
                               : new server_response(server_response.CANCEL_PUSH_MESSAGE);
          } else // could not connect
          {
            WriteTraceRequestError(username, server_response.CANCEL_PUSH_MESSAGE + ": Error: " + conn.GetLastError(), fromAddress, partner);
            serverResponse = FormatError(server_response.CANCEL_PUSH_MESSAGE, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
          }
        } catch (Exception te) {
          WriteTraceRequestError(username, server_response.CANCEL_PUSH_MESSAGE + ": Error: " + te.Message, fromAddress, partner);
          serverResponse = FormatError(server_response.CANCEL_PUSH_MESSAGE, te.Message, AuditResultCode.DiagnosticTrace, trace);
        } finally {
          // This also runs on the early return for an unauthorised partner, so the connection is
          // closed on that path too.
          conn.CloseConnection();
        }
      } catch (Exception e) {
        // Catches failures outside the connection block, such as serialising the request, writing
        // its trace, creating the connection or closing it.
        WriteTraceRequestError(username, server_response.CANCEL_PUSH_MESSAGE + ": Error: " + e.Message, fromAddress, partner);
        serverResponse = FormatError(server_response.CANCEL_PUSH_MESSAGE, e.Message, AuditResultCode.DiagnosticTrace, trace);
      }

      // Only the paths that do not return early reach here, so the early error returns skip the
      // response trace.
      var responseJSON = JToken.FromObject(serverResponse).ToString();
      WriteTraceResponseJson(username, responseJSON, fromAddress, partner);

      return serverResponse;
    }
  }
}
