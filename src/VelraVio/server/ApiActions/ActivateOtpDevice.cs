/*
 * Handles a request to activate a user's OTP token device. It first checks that the request
 * carries a username, psn, otp1 and otp2, and returns a traced error as soon as one is missing. It
 * then opens a database connection and confirms that the partner's auth-server login holds the
 * ActivateDevice permission. Finally it asks AuthServerApi to activate the device and turns the
 * outcome into a response object through FormatGoodResponse or FormatError.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using System;

namespace VelraVio.server.ApiActions
{
  public class ActivateOtpDevice : ApiAction, IApiAction
  {
    /// <summary>
    /// Compares the request type with the constant ignoring case, so a type that differs only in
    /// letter case still selects this action.
    /// </summary>
    public bool Applies(string type)
    {
      return type.Equals(server_response.ACTIVATE_OTP_DEVICE, StringComparison.OrdinalIgnoreCase);
    }

    public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
    {
      object returnObject;

      IpAddressData ipAddressData = sp.GetIpAddressData();
      // The text form of the caller's address is used only in trace entries.
      string ipAddress = ipAddressData.ToString();

      // GetUsername's result replaces the passed-in name; a null or empty result ends the request
      // before any field checks or database work.
      username = GetUsername(json, username);
      if (username.IsNullOrEmpty())
      {
        returnObject = FormatError(server_response.ACTIVATE_OTP_DEVICE, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
        WriteTraceRequestError(username, server_response.ACTIVATE_OTP_DEVICE + ": Bad Request - No Username", ipAddress, partner);
        return returnObject;
      }

      string psn;
      // Each required field is only checked for presence, so any value that is present, including
      // an empty string, passes through to activation.
      if (json["psn"] != null)
        psn = json["psn"].ToString();
      else
      {
        returnObject = FormatError(server_response.ACTIVATE_OTP_DEVICE, "psn is missing in request", AuditResultCode.DiagnosticTrace, trace);
        WriteTraceRequestError(username, server_response.ACTIVATE_OTP_DEVICE + ": Bad Request - No psn", ipAddress, partner);
        return returnObject;
      }

      string otp1;
      if (json["otp1"] != null)
        otp1 = json["otp1"].ToString();
      else
      {
        returnObject = FormatError(server_response.ACTIVATE_OTP_DEVICE, "OTP1 is missing in request", AuditResultCode.DiagnosticTrace, trace);
        WriteTraceRequestError(username, server_response.ACTIVATE_OTP_DEVICE + ": Bad Request - No otp1", ipAddress, partner);
        return returnObject;
      }

      string otp2;
      if (json["otp2"] != null)
        otp2 = json["otp2"].ToString();
      else
      {
        returnObject = FormatError(server_response.ACTIVATE_OTP_DEVICE, "OTP2 is missing in request", AuditResultCode.DiagnosticTrace, trace);
        WriteTraceRequestError(username, server_response.ACTIVATE_OTP_DEVICE + ": Bad Request - No otp2", ipAddress, partner);
        return returnObject;
      }

      try
      {
        // The raw request text is traced here and reused below as the API request data.
        string jsonString = json.ToString();
        WriteTraceRequestJson(username, jsonString, ipAddress, partner);

        Connection conn = new Connection();
        try
        {
          // OpenConnection runs only after Connect succeeds; a failed Connect is reported with the
          // connection's last error.
          if (conn.Connect(false))
          {
            conn.OpenConnection();

            AuthServerApi authServerApi = new AuthServerApi
            {
              ApiRequestData = FormatJson(jsonString),
              IpAddressData = ipAddressData
            };
            // Authorization uses the partner's stored auth-server credentials, not the username; a
            // null partner means the request is refused, with the reason left in ErrorMsg and
            // ErrorCode.
            TablePartner apiRequestPartner = authServerApi.IsApiRequestAuthorized(conn,
                                                                                  partner.AuthServerLoginName,
                                                                                  partner.AuthServerLoginPassword,
                                                                                  ApiPermissionsEnum.ActivateDevice,
                                                                                  AuditAction.ActivateDevice);
            if (apiRequestPartner == null)
            {
              WriteTraceRequestError(username, $"{server_response.ACTIVATE_OTP_DEVICE}: Api Error={authServerApi.ErrorMsg} Code={authServerApi.ErrorCode}", ipAddress, partner);
              // This early return still closes the connection in the finally block, but it skips
              // the response trace at the end.
              return FormatError(server_response.ACTIVATE_OTP_DEVICE, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
            }

            bool result = authServerApi.ActivateTokenDevice(conn, apiRequestPartner, username, otp1, otp2, psn);
            if (!result)
              WriteTraceRequestError(username, $"{server_response.ACTIVATE_OTP_DEVICE}: Api Error={authServerApi.ErrorMsg} Code={authServerApi.ErrorCode}", ipAddress, partner);

            // On failure, the auth server's numeric error code is mapped back to an audit result
            // code for the error response.
            returnObject = (result) ? FormatGoodResponse(server_response.ACTIVATE_OTP_DEVICE)
                                    : FormatError(server_response.ACTIVATE_OTP_DEVICE, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
          }
          else
          {
            WriteTraceRequestError(username, $"{server_response.ACTIVATE_OTP_DEVICE}: Error: {conn.GetLastError()}", ipAddress, partner);
            returnObject = FormatError(server_response.ACTIVATE_OTP_DEVICE, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
          }
        }
        catch (Exception ex)
        {
          // Catches failures during connection and activation work; the finally block below still
          // closes the connection.
          returnObject = FormatError(server_response.ACTIVATE_OTP_DEVICE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
        }
        finally
        {
          conn.CloseConnection();
        }
      }
      catch (Exception ex)
      {
        // Covers exceptions raised before the connection exists, such as while converting or
        // tracing the request.
        returnObject = FormatError(server_response.ACTIVATE_OTP_DEVICE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
      }

      // The response object is serialized only to record it in the trace, and this runs only for
      // paths that reach the end.
      WriteTraceResponseJson(username, JToken.FromObject(returnObject).ToString(), ipAddress, partner);


      return returnObject;
    }
  }
}
