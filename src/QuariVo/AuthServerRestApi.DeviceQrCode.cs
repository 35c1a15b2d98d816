/*
 * Sends device requests to the auth server: fetching a device QR code URL (in a current and a
 * legacy form) and renaming a FIDO device. Each method builds a JSON request that carries the
 * account login name and key unless header authentication is on, and writes it to the trace file
 * with the key redacted. It then posts the request to EndPoint, parses the reply dynamically and
 * checks it with GetReponseCode before reading any fields. Errors are reported through the shared
 * _errorMsg and ErrorCode fields, and FormatSendRestRequestFailed handles failed sends.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace QuariVo
{
    public partial class AuthServerRestApi : RestApi
    {
        /// <summary>
        /// Get QRCodeURL for device registration and on boarding
        /// </summary>
        /// <returns>URL for obtaining the barcode for device QR registration and on boarding</returns>
        public string GetDeviceQrCode(string username, string activationId, string accountName, string customChartUrl, out string spMobileActivationUri,
            Boolean base64Format = false)
        {
            // The result stays empty when the send fails, the response code is rejected or
            // QRCodeURL is absent; only an exception returns null.
            string barcodeURL = string.Empty;
            // The out value is set before the try so that it is assigned on every path, including
            // the catch that returns early.
            spMobileActivationUri = string.Empty;

            try
            {
                // With header authentication, the login name and key go as null so that
                // credentials come only from the HTTP header.
                var jsonToSend = new
                {
                    type = "get_oath_device_qrcode",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    username,
                    accountName = accountName,
                    customChartUrl = customChartUrl,
                    format = base64Format ? "base64": null,
                    deviceId = activationId
                };

                // This one serialized string is used for both the trace and the send, so the trace
                // matches the request body.
                string jsonText = CreateJsonFromObject(jsonToSend);
                WriteTraceFile(username, "[AuthServerRestApi] GetDeviceQrCode Request: {0}", RedactLoginKey(jsonText));

                // When the send fails, result is passed to FormatSendRestRequestFailed instead of
                // being parsed.
                if (SendRestJson(jsonText, out var result, EndPoint))
                {
                    dynamic jsonResponse = ParseDynamicResponse(result);

                    // Neither output is read unless GetReponseCode accepts the response, so a
                    // rejected reply leaves both empty.
                    if (GetReponseCode(jsonResponse, username))
                    {
                        // Each key is checked for null on its own, so a reply holding only
                        // QRCodeURL still returns the URL and leaves the activation URI empty.
                        if (jsonResponse["QRCodeURL"] != null)
                        {
                            barcodeURL = jsonResponse["QRCodeURL"].ToString();
                        }

                        if (jsonResponse["SPMobileInstantActivationUri"] != null)
                        {
                            spMobileActivationUri = jsonResponse["SPMobileInstantActivationUri"].ToString();
                        }
                    }
                }
                else
                {
                    FormatSendRestRequestFailed(result, EndPoint);
                }
            }
            catch (Exception ex)
            {
                // An exception from building, sending or parsing is recorded in the error fields,
                // and the method returns null instead of an empty string.
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
                return null;
            }

            return barcodeURL;
        }

        /// <summary>
        /// Get QRCodeURL for device registration and on boarding
        /// </summary>
        /// <returns>URL for obtaining the barcode for device QR registration and on boarding</returns>
        [Obsolete("Use GetDeviceQrCode method instead - this legacy method is provided for backward compatibility")]
        public string GetDeviceQrCodeLegacy(string username, string activationId, string accountName, string customChartUrl, out string spMobileActivationUri,
            Boolean base64Format = false)
        {
            string barcodeURL = string.Empty;
            spMobileActivationUri = string.Empty;

            try
            {
                // The request text is built by hand in a fixed order: server account info, type,
                // username, accountName, customChartUrl, optional format, then deviceId, which is
                // the only property passed true and is appended just before the closing brace.
                StringBuilder os = new StringBuilder();
                os.Append("{");
                AddServerAccountInfo(os);
                os.Append(CreateJsonStringProperty("type", "get_oath_device_qrcode", false));

                os.Append(CreateJsonStringProperty("username", username, false));
                os.Append(CreateJsonStringProperty("accountName", accountName, false));
                os.Append(CreateJsonStringProperty("customChartUrl", customChartUrl, false));
                // When base64Format is false, the format property is left out entirely.
                if (base64Format)
                {
                    os.Append(CreateJsonStringProperty("format", "base64", false));
                }
                os.Append(CreateJsonStringProperty("deviceId", activationId, true));

                os.Append("}");

                // This traces the builder's text, the same as the request that is sent, with the
                // login key masked.
                WriteTraceFile(username, "[AuthServerRestApi] Request: {0}", RedactLoginKey(os.ToString()));

                if (SendRestJson(os.ToString(), out var result, EndPoint))
                {
                    dynamic jsonResponse = ParseDynamicResponse(result);

                    if (GetReponseCode(jsonResponse, username))
                    {
                        // The dynamic values are assigned directly and converted to string at
                        // runtime, with no null check or ToString call as in GetDeviceQrCode.
                        barcodeURL = jsonResponse["QRCodeURL"];

                        spMobileActivationUri = jsonResponse["SPMobileInstantActivationUri"];
                    }
                }
                else
                {
                    FormatSendRestRequestFailed(result, EndPoint);
                }
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
                return null;
            }

            return barcodeURL;
        }


        /// <summary>
        /// Update Fido device display name
        /// </summary>
        /// <returns>True if the display name is updated</returns>
        public bool UpdateDeviceUserDefinedName(string username, int deviceId, string userDefinedName)
        {
            try
            {
                // The integer deviceId is sent as a string, and username is used only for tracing
                // and for GetReponseCode, not in the request body.
                var jsonToSend = new
                {
                    type = "update_fido_device_name",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    deviceId = deviceId.ToString(),
                    userDefinedName
                };

                string jsonText = CreateJsonFromObject(jsonToSend);
                WriteTraceFile(username, "[AuthServerRestApi] UpdateDeviceUserDefinedName Request: {0}", RedactLoginKey(jsonText));

                if (SendRestJson(jsonText, out var result, EndPoint))
                {
                    dynamic jsonResponse = ParseDynamicResponse(result);

                    // The method returns GetReponseCode's verdict; a failed send or an exception
                    // falls through to false.
                    return GetReponseCode(jsonResponse, username);
                }
                else
                {
                    FormatSendRestRequestFailed(result, EndPoint);
                }
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

    }
}
