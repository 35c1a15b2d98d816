/*
 * Sends user, OTP and PIN checks to the auth server as JSON and reduces each answer to a bool.
 * Each method builds a request object with a type string, adds the login name and key only when
 * _useHttpHeader is false, serializes it and writes a trace line that never holds the password,
 * OTP or PIN. It then sends the request to EndPoint and turns the parsed response into the result
 * through GetReponseCode. A failed send goes through FormatSendRestRequestFailed, while an
 * exception stores its message in _errorMsg and sets ErrorCode to AuthServerApiRestError. Either
 * failure makes the method return false, and no method rethrows.
 */
using System;
using System.Net;
using Newtonsoft.Json;

// ReSharper disable once CheckNamespace
namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        /// <summary>
        /// When true, every method here passes null for the login name and key, so those
        /// credentials are left out of the JSON body.
        /// </summary>
        private bool _useHttpHeader;
        /// <summary>
        /// Written to ErrorCode by each catch block in these methods, together with the exception
        /// message in _errorMsg.
        /// </summary>
        public const int AuthServerApiRestError = 9999;

        public async System.Threading.Tasks.Task<bool> ValidateUserAsync(string username, string password)
        {
            try
            {
                var requestObject = new ValidateUserRequestObject("validate_user", username, password, _useHttpHeader ? null : LoginName, _useHttpHeader ? null : LoginKey);
                var requestJson = CreateJsonFromObject(requestObject);

                WriteTraceFile(username, "[AuthServerRestApi] Request: {0}", "validate_user");

                // The async send returns the success flag and the response text as a tuple, in
                // place of the out parameter the synchronous methods use.
                var (success, responseJson) = await SendRestJsonAsync(requestJson, EndPoint);

                if (success)
                {
                    dynamic responseData = ParseDynamicResponse(responseJson);
                    return GetReponseCode(responseData, username);
                }

                // Reached only when sending failed; after recording it the method falls through to
                // return false.
                FormatSendRestRequestFailed(responseJson, EndPoint);
            }
            catch (Exception exception)
            {
                _errorMsg = exception.Message;
                ErrorCode = AuthServerApiRestError;
            }

            return false;
        }

        public bool ValidateOtp(string username, string otp, string printedSerialNumber)
        {
            try
            {
                // The argument order differs from ValidateOtpPinMode: here the login name and key
                // come last, after the printed serial number.
                var requestObject = new ValidateOtpOathRequestObject("validate_oath_otp", username, otp,
                    printedSerialNumber, _useHttpHeader ? null : LoginName, _useHttpHeader ? null : LoginKey);
                var requestJson = CreateJsonFromObject(requestObject);

                WriteTraceFile(username, "[AuthServerRestApi] Request: {0}", "validate_oath_otp");

                if (SendRestJson(requestJson, out var responseJson, EndPoint))
                {
                    dynamic responseData = ParseDynamicResponse(responseJson);
                    return GetReponseCode(responseData, username);
                }
                FormatSendRestRequestFailed(responseJson, EndPoint);
            }
            catch (Exception exception)
            {
                _errorMsg = exception.Message;
                ErrorCode = AuthServerApiRestError;
                // This gives the same false as the fall-through below, so both failure paths end
                // alike.
                return false;
            }

            return false;
        }

        public bool ValidateUser(string username, string password, out string sessionToken, out Constants.AdminRoleEnum userRole)
        {
            // Both out values are set before the try, so every return path, including a caught
            // exception, leaves them defined.
            sessionToken = string.Empty;
            // A response without a readable role reports no role, never the Administrator one.
            userRole = Constants.AdminRoleEnum.None;
            try
            {
                var requestObject = new ValidateUserRequestObject("validate_user", username, password, _useHttpHeader ? null : LoginName, _useHttpHeader ? null : LoginKey);
                var requestJson = CreateJsonFromObject(requestObject);

                WriteTraceFile(username, "[AuthServerRestApi] Request: {0}", "validate_user");

                if (SendRestJson(requestJson, out var responseJson, EndPoint))
                {
                    dynamic responseData = ParseDynamicResponse(responseJson);
                    var responseCode = GetReponseCode(responseData, username);
                    if (responseCode)
                    {
                        if (responseData["sessionToken"] != null)
                        {
                            // sessionToken stays empty when the response code is false or the key
                            // is absent, and true can still be returned without a token.
                            sessionToken = responseData["sessionToken"];
                        }
                        if (responseData["userRole"] != null)
                        {
                            try
                            {
                                // Enum.Parse takes a member name such as "Administrator" or its
                                // number as text, for example "1"; anything else throws and is
                                // swallowed below.
                                userRole = (Constants.AdminRoleEnum)Enum.Parse(typeof(Constants.AdminRoleEnum), responseData["userRole"]);
                            }
                            catch (Exception)
                            {
                                // an unreadable role leaves the role None
                            }
                        }
                    }
                    // The server's result is returned whether or not a token or role was found.
                    return responseCode;
                }
                FormatSendRestRequestFailed(responseJson, EndPoint);
            }
            catch (Exception exception)
            {
                _errorMsg = exception.Message;
                ErrorCode = AuthServerApiRestError;
            }

            return false;
        }

        public bool ValidateOtpPinMode(string username, string otp)
        {
            try
            {
                var requestObject = new ValidateOtpPinModeRequestObject("validate_otp_pin_mode", _useHttpHeader ? null : LoginName, _useHttpHeader ? null : LoginKey, username, otp);

                var requestJson = CreateJsonFromObject(requestObject);

                // The trace gets an empty user name, and GetReponseCode below gets the method name
                // instead of the user name, so neither record is tied to the user.
                WriteTraceFile("", "[AuthServerRestApi] ValidateOtpPinMode Request: {0}", "validate_otp_pin_mode");

                if (SendRestJson(requestJson, out var responseJson, EndPoint))
                {
                    dynamic responseData = ParseDynamicResponse(responseJson);
                    return GetReponseCode(responseData, "ValidateOtpPinMode");
                }

                FormatSendRestRequestFailed(responseJson, EndPoint);
            }
            catch (Exception exception)
            {
                _errorMsg = exception.Message;
                ErrorCode = AuthServerApiRestError;
            }

            return false;
        }

        public bool ValidateOtpPinMode(string username, string otp, string pin, string printedSerialNumber)
        {
            try
            {
                // Same request type as the two-argument overload, with the PIN and printed serial
                // number added; the trace names the user but not the OTP or PIN.
                var requestObject = new ValidateOtpPinModeRequestObject("validate_otp_pin_mode", _useHttpHeader ? null : LoginName, _useHttpHeader ? null : LoginKey, username, otp, pin, printedSerialNumber);

                var requestJson = CreateJsonFromObject(requestObject);

                WriteTraceFile("", "[AuthServerRestApi] ValidateOtpPinMode Request:{0}:{1}", username, "validate_otp_pin_mode");

                if (SendRestJson(requestJson, out var responseJson, EndPoint))
                {
                    dynamic responseData = ParseDynamicResponse(responseJson);
                    return GetReponseCode(responseData, username);
                }

                FormatSendRestRequestFailed(responseJson, EndPoint);
            }
            catch (Exception exception)
            {
                _errorMsg = exception.Message;
                ErrorCode = AuthServerApiRestError;
            }

            return false;
        }
    }
}
