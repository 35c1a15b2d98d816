/*
 * Looks up one user on the auth server by sending a "find_user" JSON request and mapping the reply
 * into a User with its devices. The request is serialized twice: once to send, and once with the
 * login key masked for the trace file. SendRestJson posts it to EndPoint, and GetReponseCode
 * decides whether the reply is usable. Missing reply fields fall back to empty strings or default
 * numbers rather than failing. The method returns null when sending fails, when GetReponseCode
 * returns false, or when an exception is thrown; only the exception path sets _errorMsg and
 * ErrorCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable InconsistentNaming

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        public User FindUser(string username, bool checkEmail = false)
        {
            try
            {
                // When _useHttpHeader is set, login name and key go out as null in the body, and
                // checkEmail is passed through unchanged.
                var find = new
                {
                    type = "find_user",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    username = username,
                    checkEmail
                };
                var jsonReq = CreateJsonFromObject(find);
                // Separate copy for tracing with the login key masked, so the real key never
                // reaches the trace file; spAccountLoginKey stays null when header auth is used.
                var jsonLog = CreateJsonFromObject(new
                {
                    find.type,
                    find.spAccountLoginName,
                    spAccountLoginKey = find.spAccountLoginKey != null ? "********" : null,
                    find.username,
                    find.checkEmail
                });
                WriteTraceFile("", "[AuthServerRestApi] FindUser Request: {0}", jsonLog);
                if (SendRestJson(jsonReq, out var jsonResp, EndPoint) == true)
                {
                    dynamic json = ParseDynamicResponse(jsonResp);
                    if (GetReponseCode(json, "FindUser"))
                    {
                        var user = new User()
                        {
                            LoginName = json["username"]?.ToString() ?? "",
                            FirstName = json["firstName"]?.ToString() ?? "",
                            LastName = json["lastName"]?.ToString() ?? "",
                            Email = json["email"]?.ToString() ?? "",
                            CellPhone = json["mobile"]?.ToString() ?? ""
                        };
                        // A missing or non-numeric userStatus becomes 0, which the Enabled line
                        // treats as enabled; for example "2" gives Status 2 and Enabled false.
                        user.Status = Int16.TryParse(json["userStatus"]?.ToString() ?? "", out short outInt16) ? outInt16 : (short)0;
                        // ToLower makes the match case-insensitive, so "{RESET}" also flags a
                        // password reset; a missing pw gives false.
                        user.PasswordReset = json["pw"]?.ToString()?.ToLower()?.Equals("{reset}") ?? false;
                        user.BypassMFA = json["bypassMFA"]?.ToString()?.Equals("1") ?? false;
                        // Starts as an empty array so callers get an empty array, not null, when
                        // the reply has no Devices or they fail to parse.
                        user.Devices = new Device[0];
                        user.Enabled = (user.Status == 0);
                        if (json["Devices"] != null)
                        {
                            try
                            {
                                dynamic jsonDevices = json["Devices"];
                                if (jsonDevices != null)
                                {
                                    List<Device> devices = new List<Device>();
                                    foreach (dynamic dev in jsonDevices)
                                    {
                                        if (dev != null)
                                        {
                                            // SerialNumber falls back to psn when serialNumber is
                                            // absent, just as DeviceId falls back to tokenID.
                                            Device device = new Device()
                                            {
                                                PrintedSerialNumber = dev["psn"]?.ToString() ?? "",
                                                SerialNumber = dev["serialNumber"]?.ToString() ?? dev["psn"]?.ToString() ?? "",
                                            };
                                            device.DeviceType = Int16.TryParse(dev["deviceType"]?.ToString() ?? "", out outInt16) ? outInt16 : (short)0;
                                            device.OtpType = (Int32.TryParse(dev["otpType"]?.ToString() ?? "", out Int32 outInt32) ? outInt32 : 0);
                                            // OtpLength defaults to 6 when missing or unparseable,
                                            // unlike the other numeric device fields, which
                                            // default to 0.
                                            device.OtpLength = (Int32.TryParse(dev["otpLength"]?.ToString() ?? "", out Int32 _li) ? _li : 6);
                                            device.Status = Int16.TryParse(dev["deviceStatus"]?.ToString() ?? "", out outInt16) ? outInt16 : (short)0;
                                            device.TokenID = dev["tokenID"]?.ToString() ?? "";
                                            device.ActivationStatus = Int16.TryParse(dev["activationStatus"]?.ToString() ?? "", out outInt16) ? outInt16 : (short)0;
                                            device.TokenAlias = dev["tokenAlias"]?.ToString() ?? "";
                                            device.DeviceId = dev["deviceId"]?.ToString() ?? dev["tokenID"]?.ToString() ?? "";
                                            // Enabled only when deviceStatus parses to 0, so "1"
                                            // gives false; a missing or unparseable status leaves
                                            // the device enabled, although Status itself is then
                                            // 0.
                                            device.IsEnabled = Int16.TryParse(dev["deviceStatus"]?.ToString() ?? "", out outInt16) ? outInt16 == 0 : true;
                                            // Each device records the username passed in, not the
                                            // username returned in the reply.
                                            device.AssignedUsername = username;
                                            devices.Add(device);
                                        }
                                    }
                                    user.Devices = devices.ToArray();
                                }
                            }
                            catch (Exception e)
                            {
                                // A parse error in any device drops every device, but the user is
                                // still returned.
                                WriteTraceFile("", "[AuthServerRestApi] Error parsing devices: {0}", e.Message);
                                user.Devices = new Device[0];
                            }
                        }
                        return user;
                    }
                }
                else
                {
                    // Send failure is handed to FormatSendRestRequestFailed, and control falls
                    // through to return null.
                    FormatSendRestRequestFailed(jsonResp, EndPoint);
                }
            }
            catch (Exception e)
            {
                // Exceptions from building, sending or parsing end here; the message and
                // AuthServerApiRestError are stored for the caller, which receives null.
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return null;
        }
    }
}
