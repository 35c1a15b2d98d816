/*
 * Looks up a device by printed serial number and token ID through one "find_device" REST call, and
 * maps the reply onto a new Device. The request goes to EndPoint, the reply is parsed as dynamic
 * JSON, and its response code decides whether fields are read. Failures and exceptions yield null,
 * and exceptions also set _errorMsg and ErrorCode.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        public Device FindDeviceByTokenId(string printedSerialNumber, string tokenId)
        {
            try
            {
                // The login name and key go into the body only when _useHttpHeader is false;
                // otherwise both are null.
                FindDeviceRequestObject<string, string, string, string, string> obj = new FindDeviceRequestObject<string, string, string, string, string>("find_device", (!_useHttpHeader) ? LoginName : null, (!_useHttpHeader) ? LoginKey : null, printedSerialNumber, tokenId);
                string dataString = CreateJsonFromObject(obj);

                // A second, matching request with the key replaced by "***" is built, so the trace
                // holds the masked key rather than the real one.
                string traceString = CreateJsonFromObject(new FindDeviceRequestObject<string, string, string, string, string>("find_device", (!_useHttpHeader) ? LoginName : null, (!_useHttpHeader) ? "***" : null, printedSerialNumber, tokenId));
                WriteTraceFile("find_device", "[AuthServerRestApi] FindDeviceByTokenId Request: {0}", traceString);

                string jsonResponseString;
                if (SendRestJson(dataString, out jsonResponseString, EndPoint))
                {
                    dynamic jsonResult = ParseDynamicResponse(jsonResponseString);
                    // When the response code check fails, no Device is built and execution falls
                    // through to return null.
                    if (GetReponseCode(jsonResult, "find_device"))
                    {
                        Device device = new Device();
                        {
                            // Missing string fields become empty strings rather than null.
                            device.PrintedSerialNumber = jsonResult["psn"]?.ToString() ?? "";
                            short outDeviceType;
                            // Numeric fields default to 0 when absent or unparsable: a missing
                            // "deviceType" gives TryParse(null) = false, and "abc" also gives 0.
                            device.DeviceType = short.TryParse(jsonResult["deviceType"]?.ToString(), out outDeviceType) ? outDeviceType : (short)0;
                            int outOtpType;
                            device.OtpType = int.TryParse(jsonResult["otpType"]?.ToString(), out outOtpType) ? outOtpType : 0;
                            short outDeviceStatus;
                            device.Status = short.TryParse(jsonResult["deviceStatus"]?.ToString(), out outDeviceStatus) ? outDeviceStatus : (short)0;
                            device.TokenID = jsonResult["tokenID"]?.ToString() ?? "";
                            device.AssignedUsername = jsonResult["username"]?.ToString() ?? "";
                            device.Email = jsonResult["email"]?.ToString() ?? "";
                            short outActivationStatus;
                            device.ActivationStatus = short.TryParse(jsonResult["activationStatus"]?.ToString(), out outActivationStatus) ? outActivationStatus : (short)0;
                            device.TokenAlias = jsonResult["tokenAlias"]?.ToString() ?? "";
                        }
                        return device;
                    }
                }
                else
                    FormatSendRestRequestFailed(jsonResponseString, EndPoint);
            }
            catch (Exception e)
            {
                // The exception message is kept for callers, and the method still returns null.
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return null;
        }
    }
}
