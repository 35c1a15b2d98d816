/*
 * Sends user-account commands to the auth server as JSON posted to EndPoint: update, delete,
 * password change and verify-method lookup. Each method builds an anonymous object whose type
 * field names the command, serializes it with CreateJsonFromObject, writes a trace entry and sends
 * it with SendRestJson. After a completed send, the parsed response goes to GetReponseCode, whose
 * bool becomes the result. A failed send calls FormatSendRestRequestFailed and returns false. An
 * exception stores its message in _errorMsg and sets ErrorCode to AuthServerApiRestError, so
 * callers read those fields for detail behind a false.
 */
using System;
using System.Collections.Generic;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        /// <summary>
        /// Returns true only when the send completes and GetReponseCode accepts the parsed
        /// response.
        /// </summary>
        public bool UpdateUser(string username, string firstName, string lastName, string email, string mobile)
        {
            try
            {
                // When _useHttpHeader is set, spAccountLoginName and spAccountLoginKey are null here, so the
                // server is expected to get credentials another way instead of in the body.
                var @params = new
                {
                    type = "update_user",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    username,
                    firstName,
                    lastName,
                    email,
                    mobile
                };
                var request = CreateJsonFromObject(@params);
                // Only the username and the command name go into the trace, not the names, email
                // or mobile being set.
                WriteTraceFile(username,
                    $"[{nameof(AuthServerRestApi)}] {nameof(UpdateUser)} Request:{{0}}:{{1}}", username, "update_user");
                if (SendRestJson(request, out var response, EndPoint))
                {
                    dynamic jsonObj = ParseDynamicResponse(response);
                    return GetReponseCode(jsonObj, username);
                }
                else
                {
                    // After this call, control falls out of the if and reaches the final return
                    // false.
                    FormatSendRestRequestFailed(response, EndPoint);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from serializing, sending or parsing all end here, and the method
                // then returns false.
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        /// <summary>
        /// Sends an empty string for mobile, so the field is still present in the request body.
        /// </summary>
        public bool UpdateUser(string username, string firstName, string lastName, string email)
        {
            return UpdateUser(username, firstName, lastName, email, "");
        }

        /// <summary>
        /// removeRelated is sent as the string "1" or "0" rather than a JSON boolean, so passing
        /// true puts removeRelated "1" in the body.
        /// </summary>
        public bool DeleteUser(string username, bool removeRelated = false)
        {
            try
            {
                var @params = new
                {
                    type = "delete_user",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    username,
                    removeRelated = removeRelated ? "1" : "0"
                };

                var request = CreateJsonFromObject(@params);
                WriteTraceFile(username, $"[{nameof(AuthServerRestApi)}] {nameof(DeleteUser)} Request:{{0}}:{{1}}", username, "delete_user");
                if (SendRestJson(request, out var response, EndPoint))
                {
                    dynamic jsonObj = ParseDynamicResponse(response);
                    return GetReponseCode(jsonObj, username);
                }
                else
                {
                    FormatSendRestRequestFailed(response, EndPoint);
                }
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        public bool DeleteUser(string username)
        {
            // The request then carries removeRelated "0".
            return DeleteUser(username, false);
        }

        /// <summary>
        /// The new password goes in the pw field beside the email fields. html becomes "1" or "0",
        /// and directory is sent as the enum's integer value, SyleLio unless the caller passes
        /// another.
        /// </summary>
        public bool ChangeUserPassword(string username, string newPassword, string fromEmailAddress, string fromEmailName, string emailSubject, string emailBody, bool html,Constants.AuthenticationDirectory authenticationDirectory= Constants.AuthenticationDirectory.SyleLio)
        {
            try
            {
                var @params = new
                {
                    type = "change_user_password",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    username,
                    pw = newPassword,
                    fromEmailName,
                    fromEmailAddress,
                    emailSubject,
                    emailBody,
                    html = html ? "1" : "0",
                    directory = (int)authenticationDirectory
                };

                var request = CreateJsonFromObject(@params);
                // An empty string is passed as WriteTraceFile's first argument here, where
                // UpdateUser and DeleteUser pass the username. The password is not among the
                // traced values.
                WriteTraceFile("", $"[{nameof(AuthServerRestApi)}] ChangeUserPassword Request:{{0}}:{{1}}", username, "change_user_password");

                if (SendRestJson(request, out var response, EndPoint))
                {
                    dynamic jsonObj = ParseDynamicResponse(response);
                    // A fixed label, not the username, is passed to GetReponseCode.
                    return GetReponseCode(jsonObj, "password_recovery_change_password");
                }
                FormatSendRestRequestFailed(response, EndPoint);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }


        public bool GetVerifyMethods(string username, string password, out string[] methods)
        {
            // Set before the try so that every return path, including failed sends and exceptions,
            // leaves methods as a non-null array.
            methods = new string[0];
            try
            {
                var @params = new
                {
                    type = "get_verify_methods",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    username,
                    password
                };

                var request = CreateJsonFromObject(@params);
                WriteTraceFile("", $"[{nameof(AuthServerRestApi)}] {nameof(GetVerifyMethods)} Request:{{0}}:{{1}}", username, "get_verify_methods");
                if (SendRestJson(request, out var response, EndPoint))
                {
                    dynamic jsonObj = ParseDynamicResponse(response);
                    bool isSuccess = GetReponseCode(jsonObj, "GetVerifyMethods");

                    // Methods are read only when GetReponseCode reports success and the response
                    // has a methods entry. Otherwise the empty array stays in place.
                    if (isSuccess && jsonObj["methods"] != null)
                    {
                        var methodList = new List<string>();
                        // Null entries are skipped and every other entry is turned into a string
                        // with ToString, so a three-item list with one null gives a two-element
                        // array.
                        foreach (var method in jsonObj["methods"])
                        {
                            if (method != null)
                            {
                                methodList.Add(method.ToString());
                            }
                        }
                        methods = methodList.ToArray();
                    }
                    // This can be true while methods is still empty, when a successful response
                    // carries no methods entry.
                    return isSuccess;
                }
                FormatSendRestRequestFailed(response, EndPoint);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        /// <summary>
        /// Sends an empty password and turns any failure into an empty array, so from the return
        /// value alone a caller cannot tell a failed call from a user with no methods.
        /// </summary>
        public string[] GetVerifyMethods(string username)
        {
            if (GetVerifyMethods(username, string.Empty, out var methods))
            {
                return methods;
            }
            return new string[0];
        }
    }
}
