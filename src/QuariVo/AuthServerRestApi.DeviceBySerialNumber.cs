/*
 * Sends device commands to the auth server's REST endpoint, each keyed by a printed serial number.
 * Every method follows one path: build an anonymous request object, serialize it to JSON, write a
 * trace with the login key masked, then post it to EndPoint. A successful send parses the response
 * body and returns whatever GetReponseCode yields. A failed send passes the body to
 * FormatSendRestRequestFailed and returns false. Any exception is caught, its message kept in
 * _errorMsg and ErrorCode set to AuthServerApiRestError, so callers get false rather than a throw.
 */
using System;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        public bool EnableDevice(string printedSerialNumber)
        {
            try
            {
                // Credentials go in the body only when _useHttpHeader is false; otherwise both
                // fields are null. The type string selects the operation.
                var request = new
                {
                    type = "enable_device",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    psn = printedSerialNumber
                };

                // Create JSON payload to transmit
                var jsonMsg = CreateJsonFromObject(request);
                // The serial number is the trace's first argument, and the logged JSON has the
                // login key replaced by MaskLoginKeyForTrace.
                WriteTraceFile(printedSerialNumber, "[AuthServerRestApi] EnableDevice Request: {0}", MaskLoginKeyForTrace(jsonMsg));

                // Send JSON Message
                if (SendRestJson(jsonMsg, out var responseBody, EndPoint))
                {
                    dynamic response = ParseDynamicResponse(responseBody);
                    // The boolean result comes from GetReponseCode on the parsed response, so a
                    // successful send can still return false.
                    return GetReponseCode(response, printedSerialNumber);
                }
                // Reached only when SendRestJson reports failure; execution then falls through to
                // return false.
                FormatSendRestRequestFailed(responseBody, EndPoint);
            }
            catch (Exception e)
            {
                // Exceptions from serialization, sending or parsing all end here; _errorMsg and
                // ErrorCode are the caller's only record of them.
                _errorMsg  = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        public bool DisableDevice(string printedSerialNumber)
        {
            try
            {
                var request = new
                {
                    type = "disable_device",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    psn = printedSerialNumber
                };

                // Create JSON payload to transmit
                var jsonMsg = CreateJsonFromObject(request);
                WriteTraceFile(printedSerialNumber, "[AuthServerRestApi] DisableDevice Request: {0}", MaskLoginKeyForTrace(jsonMsg));

                // Send JSON Message
                if (SendRestJson(jsonMsg, out var responseBody, EndPoint))
                {
                    dynamic response = ParseDynamicResponse(responseBody);
                    return GetReponseCode(response, printedSerialNumber);
                }
                FormatSendRestRequestFailed(responseBody, EndPoint);
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        public bool DeleteDevice(string printedSerialNumber)
        {
            try
            {
                var request = new
                {
                    type = "delete_device",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    psn = printedSerialNumber
                };

                // Create JSON payload to transmit
                var jsonMsg = CreateJsonFromObject(request);
                WriteTraceFile(printedSerialNumber, "[AuthServerRestApi] DeleteDevice Request: {0}", MaskLoginKeyForTrace(jsonMsg));

                // Send JSON Message
                if (SendRestJson(jsonMsg, out var responseBody, EndPoint))
                {
                    dynamic response = ParseDynamicResponse(responseBody);
                    return GetReponseCode(response, printedSerialNumber);
                }
                FormatSendRestRequestFailed(responseBody, EndPoint);
            }
            catch (Exception e)
            {
                _errorMsg  = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        public bool UnassignDevice(string username, string printedSerialNumber)
        {
            try
            {
                // Unlike the other commands, this request also carries the username. The username,
                // not the serial number, is then passed to the trace and to GetReponseCode.
                var request = new
                {
                    type = "unassign_device",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    username = username,
                    psn = printedSerialNumber
                };

                // Create JSON payload to transmit
                var jsonMsg = CreateJsonFromObject(request);
                WriteTraceFile(username, "[AuthServerRestApi] UnassignDevice Request: {0}", MaskLoginKeyForTrace(jsonMsg));

                // Send JSON Message
                if (SendRestJson(jsonMsg, out var responseBody, EndPoint))
                {
                    dynamic response = ParseDynamicResponse(responseBody);
                    return GetReponseCode(response, username);
                }
                FormatSendRestRequestFailed(responseBody, EndPoint);
            }
            catch (Exception e)
            {
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        // Keeps the login key out of the trace file
        private string MaskLoginKeyForTrace(string jsonMsg)
        {
            // string.Replace throws on a null or empty search string, so an unset LoginKey returns
            // the JSON unchanged instead of failing. A null or empty message is also returned as
            // is.
            if (string.IsNullOrEmpty(jsonMsg) || string.IsNullOrEmpty(LoginKey))
            {
                return jsonMsg;
            }
            // Every occurrence is masked, including any in other fields. For example, with
            // LoginKey "k9", "\"spAccountLoginKey\":\"k9\"" becomes
            // "\"spAccountLoginKey\":\"********\"". When _useHttpHeader is true the key field is
            // null, so usually nothing is replaced.
            return jsonMsg.Replace(LoginKey, "********");
        }
    }
}
