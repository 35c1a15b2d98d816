/*
 * Looks up and manages a user's authentication devices through the AuthServer REST endpoint.
 * FindDeviceByType reads the user record with FindUser and scans its Devices array. Each other
 * method builds an anonymous request object keyed by a "type" string, serializes it with
 * CreateJsonFromObject, posts it to EndPoint with SendRestJson, and turns the reply into a bool
 * through ParseDynamicResponse and GetReponseCode. Account login name and key go into the request
 * body only when _useHttpHeader is false. These methods record exceptions in _errorMsg and
 * ErrorCode instead of rethrowing them, so callers should check those fields after a false or null
 * result.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        /// <summary>
        /// Helper method to find device details by username and device type from AuthServer
        /// Returns device details if found, null if not found or error occurs
        /// </summary>
        public Device FindDeviceByType(string username, int deviceType)
        {
            // The try also covers FindUser, so an exception thrown during the lookup ends in a
            // null result with the error fields set, the same as a failure in the scan.
            try
            {
                // Get user details first
                User userDetails = FindUser(username, false);
                
                // If FindUser returns null, or the user has a null or empty Devices array, the
                // null-conditional check fails and the "no devices" trace is written instead.
                if (userDetails?.Devices != null && userDetails.Devices.Length > 0)
                {
                    // Look for device with matching type
                    foreach (var device in userDetails.Devices)
                    {
                        // The first match in array order wins. If a user holds two devices of type
                        // 3, only the one that comes first in Devices is returned.
                        if (device.DeviceType == deviceType)
                        {
                            WriteTraceFile( username, "[AuthServerRestApi] FindDeviceByType found device: PSN={0}, Type={1}", 
                                   device.PrintedSerialNumber, device.DeviceType);
                            return device;
                        }
                    }
                    
                    WriteTraceFile( username, "[AuthServerRestApi] FindDeviceByType: No device found with type {0} for user {1}", 
                           deviceType, username);
                }
                else
                {
                    WriteTraceFile( username, "[AuthServerRestApi] FindDeviceByType: No devices found for user {0}", username);
                }
            }
            catch (Exception ex)
            {
                // This method sets the error fields only here. The not-found paths return null
                // without touching them.
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
                WriteTraceFile( username, "[AuthServerRestApi] FindDeviceByType error: {0}", ex.Message);
            }
            
            // Null means either "no matching device" or "error", and callers can only tell them
            // apart by the error state.
            return null; // Return null if not found or error
        }
        
        /// <summary>
        /// Assign a device to a user
        /// Returns true if device was successfully assigned, false otherwise
        /// </summary>
        public bool AssignDevice(string username, string printedSerialNumber)
        {
            try
            {
                // When _useHttpHeader is true, the login name and key are set to null in the body.
                // Otherwise they travel inside the JSON itself.
                var requestRecord = new { 
                    type = "assign_device",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    username = username,
                    psn = printedSerialNumber
                };
                
                string json = CreateJsonFromObject(requestRecord);
                // The full JSON is traced only when it carries no account credentials. When
                // LoginKey is in the body, the trace shows "[redacted]" instead.
                WriteTraceFile(username, "[AuthServerRestApi] AssignDevice Request: {0}", _useHttpHeader ? json : "[redacted]");
                
                // A false return from SendRestJson sends control to the failure formatter. The
                // jsonResponse filled by the call is still passed along for the error text.
                if ( SendRestJson(json, out var jsonResponse, EndPoint))
                {
                    var parsedResponse = ParseDynamicResponse(jsonResponse);
                    // The bool from GetReponseCode is the method's result, so the server's
                    // response code alone decides success once the transport succeeded.
                    return GetReponseCode(parsedResponse, username);
                }
                else
                {
                    // After the failure is formatted, control falls through to the final return
                    // false.
                    FormatSendRestRequestFailed(jsonResponse, EndPoint);
                }
            }
            catch (Exception e)
            {
                // Only the exception message is kept. ErrorCode is set to the generic REST error
                // value, whatever the cause was.
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            
            return false;
        }
        
        /// <summary>
        /// Update device status (enable/disable) for a user
        /// Returns true if device status was successfully updated, false otherwise
        /// </summary>
        public bool UpdateDeviceStatus(string username, string printedSerialNumber, bool enabled)
        {
            try
            {
                // The enabled flag picks the request type: true sends "enable_device" and false
                // sends "disable_device". The rest of the record matches AssignDevice.
                var requestRecord = new { 
                    type = enabled ? "enable_device" : "disable_device",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    username = username,
                    psn = printedSerialNumber
                };
                
                string json = CreateJsonFromObject(requestRecord);
                WriteTraceFile(username, "[AuthServerRestApi] UpdateDeviceStatus Request: {0}", _useHttpHeader ? json : "[redacted]");
                
                if ( SendRestJson(json, out var jsonResponse, EndPoint))
                {
                    var parsedResponse = ParseDynamicResponse(jsonResponse);
                    return GetReponseCode(parsedResponse, username);
                }
                else
                {
                    FormatSendRestRequestFailed(jsonResponse, EndPoint);
                }
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            
            return false;
        }
        
        /// <summary>
        /// Delete a device/token
        /// Returns true if device was successfully deleted, false otherwise
        /// </summary>
        public bool DeleteToken(string username, string printedSerialNumber)
        {
            try
            {
                // The device is identified by the username plus printed serial number and sent
                // with the "delete_device" type. Success depends on the parsed response code, as
                // in the other requests.
                var requestRecord = new { 
                    type = "delete_device",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    username = username,
                    psn = printedSerialNumber
                };
                
                string json = CreateJsonFromObject(requestRecord);
                WriteTraceFile(username, "[AuthServerRestApi] DeleteToken Request: {0}", _useHttpHeader ? json : "[redacted]");
                
                if ( SendRestJson(json, out var jsonResponse, EndPoint))
                {
                    var parsedResponse = ParseDynamicResponse(jsonResponse);
                    return GetReponseCode(parsedResponse, username);
                }
                else
                {
                    FormatSendRestRequestFailed(jsonResponse, EndPoint);
                }
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            
            return false;
        }
        
        // oath
        /// <summary>
        /// Activate an OTP device
        /// Returns true if device was successfully activated, false otherwise
        /// </summary>
        public bool ActivateOtpDevice(string username, string otp1, string otp2, int syncSize, string printedSerialNumber)
        {
            try
            {
                // Both one-time codes and the printed serial number are sent along with the user.
                // The server decides from them whether the device is activated.
                var requestRecord = new { 
                    type = "active_oath_device",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    username = username,
                    otp1 = otp1,
                    otp2 = otp2,
                    psn = printedSerialNumber
                };
                
                // Serialization happens before tracing, so the traced text is exactly what
                // SendRestJson receives whenever it is not redacted.
                string json = CreateJsonFromObject(requestRecord);
                WriteTraceFile(username, "[AuthServerRestApi] ActivateOtpDevice Request: {0}", _useHttpHeader ? json : "[redacted]");
                
                if ( SendRestJson(json, out var jsonResponse, EndPoint))
                {
                    var parsedResponse = ParseDynamicResponse(jsonResponse);
                    return GetReponseCode(parsedResponse, username);
                }
                else
                {
                    FormatSendRestRequestFailed(jsonResponse, EndPoint);
                }
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            
            return false;
        }
        
        /// <summary>
        /// Synchronizes an OATH device with the same request shape and flow as ActivateOtpDevice,
        /// but with the "sync_oath_device" type. It returns the parsed response code's result, or
        /// false after a transport failure or exception.
        /// </summary>
        public bool SyncOtp(string username, string otp1, string otp2, int syncSize, string printedSerialNumber)
        {
            try
            {
                var requestRecord = new { 
                    type = "sync_oath_device",
                    spAccountLoginName = _useHttpHeader ? null : LoginName,
                    spAccountLoginKey = _useHttpHeader ? null : LoginKey,
                    username = username,
                    otp1 = otp1,
                    otp2 = otp2,
                    psn = printedSerialNumber
                };
                
                string json = CreateJsonFromObject(requestRecord);
                // The same redaction rule applies here: the body is traced only when credentials
                // travel in the HTTP header.
                WriteTraceFile(username, "[AuthServerRestApi] SyncOtp Request: {0}", _useHttpHeader ? json : "[redacted]");
                
                if ( SendRestJson(json, out var jsonResponse, EndPoint))
                {
                    var parsedResponse = ParseDynamicResponse(jsonResponse);
                    return GetReponseCode(parsedResponse, username);
                }
                else
                {
                    FormatSendRestRequestFailed(jsonResponse, EndPoint);
                }
            }
            catch (Exception e)
            {
                // The exception is caught here rather than passed up, so a caller sees only false
                // plus the stored message and ErrorCode.
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            
            // This is reached only after a send failure or an exception. A completed exchange has
            // already returned through GetReponseCode.
            return false;
        }
    }
}
