/*
 * Builds JSON requests that search for users and create a user on the auth server, sends them to
 * EndPoint through SendRestJson, and reads the reply as a dynamic object. The server login and key
 * go in the request body only when _useHttpHeader is false. Each request is traced with its
 * secrets masked. Once a request is under way, exceptions are not thrown to the caller: the
 * message goes to _errorMsg and ErrorCode becomes AuthServerApiRestError. FindUsers then returns
 * an empty array and AddUser returns false.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        /// <summary>
        /// Maps the filter type to the server's filter string, and both Name and LoginName send
        /// "all". An unknown enum value throws ArgumentOutOfRangeException before the try block, so
        /// that error reaches the caller instead of being recorded.
        /// </summary>
        public UserListItem[] FindUsers(string filter, Constants.FindUserFilterType filterType)
        {
            // Starts as an empty array, so a failed send, a bad response code, a missing Users
            // list or a caught exception all return an empty array rather than null.
            UserListItem[] results = new UserListItem[0];
            string requestFilterType;

            switch (filterType)
            {
                case Constants.FindUserFilterType.Email:
                    requestFilterType = "email";
                    break;
                case Constants.FindUserFilterType.Name:
                    requestFilterType = "all";
                    break;
                case Constants.FindUserFilterType.LoginName:
                    requestFilterType = "all";
                    break;
                case Constants.FindUserFilterType.Raw:
                    requestFilterType = "rawQuery";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("filterType", filterType, null);
            }

            try
            {
                var findUser = new
                {
                    RequestType = "find_users",
                    AuthserverUsername = _useHttpHeader ? null : LoginName,
                    AuthserverPassword = _useHttpHeader ? null : LoginKey,
                    FilterValue = filter,
                    FilterType = requestFilterType
                };

                string requestJson = CreateJsonFromObject(findUser);
                // With _useHttpHeader set, the password field is null and the masking step skips
                // it.
                WriteTraceFile("find_users", "[AuthServerRestApi] FindUsers Request: {0}", MaskSecretsForTrace(requestJson, findUser.AuthserverPassword));

                string responseJson;
                if (SendRestJson(requestJson, out responseJson, EndPoint))
                {
                    dynamic response = ParseDynamicResponse(responseJson);

                    // The && short-circuits, so Users is read only after GetReponseCode reports
                    // success.
                    if (GetReponseCode(response, "find_users")
                        && response["Users"] != null)
                    {
                        dynamic users = response["Users"];
                        if (users != null)
                        {
                            // Convert JSON array to simple array
                            var userList = new List<UserListItem>();
                            // Null entries are skipped. A missing "Login Name" becomes an empty
                            // string, and a missing or non-numeric Id becomes 0; for example,
                            // "12a" fails TryParse and yields 0.
                            foreach (dynamic listItem in (System.Collections.IEnumerable)users)
                            {
                                if (listItem != null)
                                {
                                    userList.Add(new UserListItem
                                                {
                                                    LoginName = (listItem["Login Name"] ?? "").ToString(),
                                                    Id = int.TryParse((listItem["Id"] == null) ? null : listItem["Id"].ToString(), out int id) ? id : 0,
                                                });
                                }
                            }

                            results = userList.ToArray();
                        }
                    }
                }
                else
                {
                    // The result stays empty after the failure is reported.
                    FormatSendRestRequestFailed(responseJson, EndPoint);
                }
            }
            catch (Exception exception)
            {
                _errorMsg = exception.Message;
                ErrorCode = AuthServerApiRestError;
            }

            return results;
        }

        /// <summary>
        /// userStatus is sent as its decimal text, and notification as its enum member name (for
        /// example "Email"), not as a number. The return value is whatever GetReponseCode decides
        /// about the reply.
        /// </summary>
        public bool AddUser(string username, string password, string firstName, string lastName, string email, string mobile, string group, 
            string ssoId, int userStatus, Constants.NotificationTransport notification)
        {
            try
            {
                var addUser = new
                {
                    RequestType = "add_user",
                    AuthserverUsername = _useHttpHeader ? null : LoginName,
                    AuthserverPassword = _useHttpHeader ? null : LoginKey,
                    Reference = username,
                    PersonFirstName = firstName,
                    PersonLastName = lastName,
                    PersonPhone = mobile,
                    PersonEmail = email,
                    RegistrationPassword = password,
                    RegistrationSsoIdNewValue = ssoId,
                    RegistrationStatus = userStatus.ToString(),
                    RegistrationGroups = group,
                    RegistrationNotificationTransport = notification.ToString()
                };

                string requestJson = CreateJsonFromObject(addUser);
                // Masks both the server key and the new user's password, and the trace entry is
                // keyed by the username.
                WriteTraceFile(username, "[AuthServerRestApi] AddUser Request: {0}", MaskSecretsForTrace(requestJson, addUser.AuthserverPassword, password));
                string responseJson;
                if (SendRestJson(requestJson, out responseJson, EndPoint))
                {
                    dynamic response = ParseDynamicResponse(responseJson);
                    return GetReponseCode(response, username);
                }

                // Reached only when the send fails, and the method then falls through to return
                // false.
                FormatSendRestRequestFailed(responseJson, EndPoint);
            }
            catch (Exception exception)
            {
                _errorMsg = exception.Message;
                ErrorCode = AuthServerApiRestError;
            }

            return false;
        }

        /// <summary>
        /// Sends an empty password, mobile, group and SSO id, with status 1 and email notification.
        /// </summary>
        public bool AddUser(string username, string firstName, string lastName, string email)
        {
            return AddUser(username, "", firstName, lastName, 
                email, 
                "",
                "",
                "",
                1,
                Constants.NotificationTransport.Email);
        }

        /// <summary>
        /// JsonConvert.ToString turns each secret into its quoted, escaped JSON literal (abc
        /// becomes "abc"), so the match follows the value as it was serialized and is replaced by a
        /// masked string. Null or empty secrets are skipped, and a null json or a null secrets
        /// array returns the input unchanged.
        /// </summary>
        private static string MaskSecretsForTrace(string json, params string[] secrets)
        {
            if (json == null || secrets == null)
            {
                return json;
            }

            foreach (string secret in secrets)
            {
                if (!string.IsNullOrEmpty(secret))
                {
                    json = json.Replace(JsonConvert.ToString(secret), "\"********\"");
                }
            }

            return json;
        }
    }
}
