/*
 * Handles an API request for an OATH device QR code. It reads the username, the device or token id
 * and display options from the JSON request, then checks the partner's auth-server credentials
 * over a database connection. If that check passes, it asks the server API to provision the device
 * QR. The result is either the returned image URL or, for base64 format, the URL of an image
 * rendered by WebUtil. Each failure is traced and returned as a formatted error, and paths that
 * reach the end also trace the response JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using VelraVio.server.Models;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using System;
using System.Web.UI.WebControls;

namespace VelraVio.server.ApiActions
{
  public class GetDeviceQRCode : ApiAction, IApiAction
  {
    /// <summary>
    /// Matches the request type against the QR-code action name, ignoring case.
    /// </summary>
    public bool Applies(string type)
    {
      return type.Equals(server_response.GET_OATH_USER_DEVICE_QRCODE, StringComparison.OrdinalIgnoreCase);
    }

    public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
    {
      object result;
      string tokenId = string.Empty;
      string physicalCode = string.Empty;
      string accountName = string.Empty;
      bool bUseUrlLinkImage = false;
      bool showSyleLioLogoOnImage = true;
      bool showAccountTextForSyleLio = true;
      // The effective username comes from GetUsername using both the request JSON and the passed
      // value; an empty result ends the request before any database work.
      username = GetUsername(json, username);
      IpAddressData ipAddressData = sp.GetIpAddressData();
      // The caller's IP data as a string, passed to every trace call below.
      string eid = ipAddressData.ToString();
      if (username.IsNullOrEmpty())
      {
        result = FormatError(server_response.GET_OATH_USER_DEVICE_QRCODE, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
        WriteTraceRequestError(username, server_response.GET_OATH_USER_DEVICE_QRCODE + ": Bad Request - No Username", eid, partner);
        return result;
      }
      // Starts from the configured chart URL; a customChartUrl in the request replaces it.
      string customQrUrl = SyleLioConfiguration.CustomChartUrl;
      if (json["customChartUrl"] != null)
      {
        customQrUrl = json["customChartUrl"].ToString();
      }
      // Base64 format turns on image rendering, hides the logo and clears the chart URL, so it
      // overrides any customChartUrl read just above.
      if ((json["format"] != null) && (json["format"].ToString()
                                       .Equals("base64", StringComparison.OrdinalIgnoreCase)))
      {
        bUseUrlLinkImage = true;
        showSyleLioLogoOnImage = false;
        customQrUrl = string.Empty;
      }
      // deviceId wins when both ids are present; a request with neither is rejected.
      if (json["deviceId"] != null)
      {
        tokenId = json["deviceId"].ToString();
      } else if (json["tokenId"] != null)
      {
        tokenId = json["tokenId"].ToString();
      }
      else
      {
        result = FormatError(server_response.GET_OATH_USER_DEVICE_QRCODE, "deviceId/tokenId is missing in request",AuditResultCode.DiagnosticTrace, trace);
        WriteTraceRequestError(username, server_response.GET_OATH_USER_DEVICE_QRCODE + ": Bad Request - No Token Id", eid, partner);
        return result;
      }
      // physicalCode and accountName are optional and stay empty strings when absent.
      if (json["physicalCode"] != null)
      {
        physicalCode = json["physicalCode"].ToString();
      }
      if (json["accountName"] != null)
      {
        accountName = json["accountName"].ToString();
      }

      try
      {
        string strToLog = json.ToString();
        WriteTraceRequestJson(username, strToLog, eid, partner);

        var conn = new Connection();
        try
        {
          // A failed connect yields an error built from the connection's last error; the finally
          // block still closes the connection.
          if (!conn.Connect(false))
            result = FormatError(server_response.GET_OATH_USER_DEVICE_QRCODE, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
          else
          {
            conn.OpenConnection();

            var serverApi = new AuthServerApi() { ApiRequestData = ApiAction.FormatJson(strToLog), IpAddressData = ipAddressData };
            // Checks the partner's stored auth-server login for the authenticate permission; a
            // null result means the check failed and serverApi holds the error.
            TablePartner partner0 = serverApi.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.authenticate, AuditAction.DeviceProvisioning);
            if (partner0 == null)
            {
              WriteTraceRequestError(username, $"{server_response.GET_OATH_USER_DEVICE_QRCODE}: Api Error={serverApi.ErrorMsg} Code={serverApi.ErrorCode}", eid, partner);
              result = FormatError(server_response.GET_OATH_USER_DEVICE_QRCODE, serverApi.ErrorMsg, AuditResultCode.Find(serverApi.ErrorCode.Code), trace);
              // Returning here still runs the finally block, but skips the response trace at the
              // end.
              return result;
            }
            else
            {
              string qrCodeImageUrl = serverApi.ProvisionGoogleDeviceQR(conn, partner0, username, tokenId, physicalCode, accountName, showSyleLioLogoOnImage, customQrUrl, false, showAccountTextForSyleLio);
              // An empty URL signals that provisioning failed, with details in serverApi's error
              // fields.
              if (qrCodeImageUrl.IsNullOrEmpty())
                result = FormatError(server_response.GET_OATH_USER_DEVICE_QRCODE, serverApi.ErrorMsg, AuditResultCode.Find(serverApi.ErrorCode.Code), trace);
              else
              {
                // The URL is drawn into a temporary Image control, and that control's ImageUrl
                // replaces the returned URL.
                if (bUseUrlLinkImage)
                {
                  var imgQRsm = new Image();
                  WebUtil.RenderQrCode(imgQRsm, qrCodeImageUrl);
                  qrCodeImageUrl = imgQRsm.ImageUrl;
                  imgQRsm.Dispose();
                }
                // The response also carries the instant activation link produced by the
                // provisioning call.
                result = new GetOathDeviceQRCodeResponse(qrCodeImageUrl, serverApi.SpMobileRemoteInstantActivationLink,
                  server_response.GET_OATH_USER_DEVICE_QRCODE);
              }
            }
          }
        }
        catch (Exception ex)
        {
          WriteTraceRequestError(username, $"{server_response.GET_OATH_USER_DEVICE_QRCODE}: Error: {ex.Message}", eid, partner);
          result = FormatError(server_response.GET_OATH_USER_DEVICE_QRCODE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
        }
        finally
        {
          conn.CloseConnection();
        }
      }
      catch (Exception ex)
      {
        WriteTraceRequestError(username, $"{server_response.GET_OATH_USER_DEVICE_QRCODE}: Error: {ex.Message}", eid, partner);
        result = FormatError(server_response.GET_OATH_USER_DEVICE_QRCODE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
      }
      // Serializes whichever result was set, success or error, for the trace.
      WriteTraceResponseJson(username, JToken.FromObject(result).ToString(), eid, partner);
      return result;
    }
  }
}
