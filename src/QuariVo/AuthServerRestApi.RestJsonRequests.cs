/*
 * Builds, sends and checks JSON requests to the authentication server for push device provisioning
 * and removal, tap-auth replies, OATH token registration, token activation messages and directory
 * sync batches. Each public method follows the same path: it fills a private request class
 * (derived from RestJsonRequestBase), serializes it, writes a trace entry with secrets masked,
 * posts it to EndPoint and reads the reply through ParseDynamicResponse and GetReponseCode. The
 * methods share the instance's login name and key, the _useHttpHeader switch, and the _errorMsg
 * and ErrorCode fields that record failures. Exceptions are caught rather than thrown, so callers
 * see only a false or null result.
 */
using System;
using System.Net;
using Newtonsoft.Json;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        /// <summary>
        /// Request body for "provision_push_device"; each field maps to the JSON key in its
        /// attribute, so the C# names need not match the wire names.
        /// </summary>
        private class RestJsonPushProvisionRequest : RestJsonRequestBase
        {
            [JsonProperty("username")]
            public string Username;
            [JsonProperty("password")]
            public string Password;
            [JsonProperty("activationId")]
            public string ActivationId;
            [JsonProperty("push_type")]
            public int PushType;
            [JsonProperty("device_name")]
            public string DeviceName;
            [JsonProperty("token")]
            public string Token;
            [JsonProperty("relyingPartner")]
            public string RelyingParty;
        }
        /// <summary>
        /// Returns the server's provisionToken as a string on success, or null when sending fails,
        /// the reply code is not accepted, or any exception is thrown.
        /// </summary>
        public string ProvisionPushDevice(string username, string password, string activationId, Constants.PushMobileOsType pushType,
            string deviceName, string token, string relyingPartner)
        {
            try
            {
                // When _useHttpHeader is true the account login name and key are left null in the
                // body; otherwise they travel inside the JSON.
                var jsonReq = new RestJsonPushProvisionRequest
                {
                    Type = "provision_push_device",
                    AccountLoginName = !_useHttpHeader ? LoginName : null,
                    AccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    Username = username,
                    Password = password,
                    PushType = (int)pushType,
                    DeviceName = deviceName,
                    Token = token,
                    RelyingParty = relyingPartner,
                    ActivationId = activationId
                };
                // The string that is sent is serialized here, before the password is masked;
                // moving the masking above this line would send "*****" to the server as the
                // password.
                var reqStr = CreateJsonFromObject(jsonReq);
                jsonReq.Password = "*****";
                // The trace re-serializes the now-masked object, so the log carries "*****" for
                // the password and RedactLoginKey masks the account key.
                WriteTraceFile(username,"[AuthServerRestApi] ProvisionPushDevice Request: {0}", RedactLoginKey(CreateJsonFromObject(jsonReq))); 
                string reply;

                if (SendRestJson(reqStr, out reply, EndPoint))
                {
                    dynamic obj = ParseDynamicResponse(reply);
                    if (GetReponseCode(obj, username))
                    {
                        // The null-conditional operator makes this return null instead of throwing
                        // when the provisionToken value is null.
                        return obj["provisionToken"]?.ToString();
                    }

                    return null;
                }
                else
                {
                    // A failed send falls through to the final return null, so the caller cannot
                    // tell a transport failure from a rejected request by the result alone.
                    FormatSendRestRequestFailed(reply,EndPoint);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including serialization or parsing errors, is turned into a
                // stored message and AuthServerApiRestError rather than passed on.
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return null;
        }

        /// <summary>
        /// Request body for "delete_push_user_device"; unlike the other request classes it sets
        /// Type in its constructor, and the object initializer below does not overwrite it.
        /// </summary>
        private class RestJsonDeletePushUserDeviceRequest : RestJsonRequestBase
        {
            public RestJsonDeletePushUserDeviceRequest()
            {
                Type = "delete_push_user_device";
            }
            [JsonProperty("push_type")]
            public int PushType { get; set; }
            [JsonProperty("url")]
            public string PushUrl { get; set; }
            [JsonProperty("device_name")]
            public string Device { get; set; }
            [JsonProperty("token")]
            public string Token { get; set; }
            [JsonProperty("username")]
            public string Username { get; set; }
        }
        /// <summary>
        /// Returns true only when the send succeeds and GetReponseCode accepts the reply; every
        /// other path returns false.
        /// </summary>
        public bool DeletePushMobileUserDevice(string username, Constants.PushMobileOsType pushType, 
            string url, string device, string token)
        {
            try
            {
                var jsonReq = new RestJsonDeletePushUserDeviceRequest
                {
                    AccountLoginName = !_useHttpHeader ? LoginName : null,
                    AccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    PushType = (int)pushType,
                    PushUrl = url,
                    Username = username,
                    Token = token,
                    Device = device
                };
                var reqStr = CreateJsonFromObject(jsonReq);
                // This request holds no password; the trace logs the string that is sent, with the login key masked.
                WriteTraceFile("","[AuthServerRestApi] DeletePushMobileUserDevice Request: {0}", RedactLoginKey(reqStr));
                string reply;

                if (SendRestJson(reqStr, out reply, EndPoint))
                {
                    dynamic obj = ParseDynamicResponse(reply);
                    // Here the request type, not the username, is passed as GetReponseCode's
                    // second argument.
                    return GetReponseCode(obj, jsonReq.Type);
                }
                FormatSendRestRequestFailed(reply,EndPoint);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        /// <summary>
        /// Reply sent back to the server after a tap authentication; despite the name it is posted
        /// as a request of type "tap_auth_response".
        /// </summary>
        private class RestJsonAuthTapResponse : RestJsonRequestBase
        {
            [JsonProperty("id")]
            public int RequestId;
            [JsonProperty("request_id")]
            public int SyleLioRequestId;
            [JsonProperty("appReqId")]
            public string TxnId;
            [JsonProperty("message")]
            public string AppMessage;
            [JsonProperty("code")]
            public int AppErrorCode;
        }

        /// <summary>
        /// The same requestId fills both the "id" and "request_id" JSON keys, and errorCode and
        /// errorMessage go out as "code" and "message".
        /// </summary>
        public bool SendTapAuthPushNotificationResponse(string appReqId, int requestId, int errorCode, string errorMessage)
        {
            try
            {
                var jsonReq = new RestJsonAuthTapResponse
                {
                    Type = "tap_auth_response",
                    AccountLoginName = !_useHttpHeader ? LoginName : null,
                    AccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    RequestId = requestId,
                    SyleLioRequestId = requestId,
                    TxnId = appReqId,
                    AppMessage = errorMessage,
                    AppErrorCode = errorCode
                };
                var reqStr = CreateJsonFromObject(jsonReq);
                // The body holds no user secret, so the sent string is traced directly with only
                // the login key masked.
                WriteTraceFile("", "[AuthServerRestApi] SendTapAuthPushNotificationResponse Request: {0}", RedactLoginKey(reqStr));
                string reply;

                if (SendRestJson(reqStr, out reply, EndPoint))
                {
                    dynamic obj = ParseDynamicResponse(reply);
                    return GetReponseCode(obj, jsonReq.Type);
                }
                FormatSendRestRequestFailed(reply,EndPoint);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        /// <summary>
        /// Body for the "add_oath_device" request without serial number, PIN or secret; several
        /// numeric settings are carried as strings, while device_usage and auth_type stay integers.
        /// </summary>
        private class RestJsonAddOathTokenRequestLegacy : RestJsonRequestBase
        {
            [JsonProperty("username")]
            public string Username;
            [JsonProperty("time_drift")]
            public string TimeDrift;
            [JsonProperty("deviceType")]
            public string DeviceType;
            [JsonProperty("device_usage")]
            public int DeviceUsage;
            [JsonProperty("auth_type")]
            public int AuthenticationType;
            [JsonProperty("otpWindow")]
            public string WindowSize;
            [JsonProperty("notification")]
            public string Notification;
            [JsonProperty("device_status")]
            public string DeviceStatus;
            [JsonProperty("otpType")]
            public string OtpType;
        }
        /// <summary>
        /// Registers an OATH device for a user using numeric settings only, and reports success
        /// through the reply code.
        /// </summary>
        public bool AddOathToken(string username, short deviceType, short otpType,
            short windowSize, short timeDrift,short deviceStatus, 
            Constants.DeviceUsage usage, Constants.DevicePushAuthentication auth,
            Constants.NotificationTransport notification)
        {
            try
            {
                // The short values become decimal strings, e.g. windowSize 3 gives "3"; usage and
                // auth are cast to their integer values, and notification.ToString() gives the
                // enum member name, e.g. Sms gives "Sms".
                var jsonReq = new RestJsonAddOathTokenRequestLegacy
                {
                    Type = "add_oath_device",
                    AccountLoginName = !_useHttpHeader ? LoginName : null,
                    AccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    Username = username,
                    TimeDrift = timeDrift.ToString(),
                    DeviceType = deviceType.ToString(),
                    DeviceUsage = (int)usage,
                    AuthenticationType = (int)auth,
                    WindowSize = windowSize.ToString(),
                    Notification = notification.ToString(),
                    DeviceStatus = deviceStatus.ToString(),
                    OtpType = otpType.ToString()
                };
                var reqStr = CreateJsonFromObject(jsonReq); 
                // Nothing in this body is masked apart from the login key, since it carries no PIN
                // or secret.
                WriteTraceFile(username,"[AuthServerRestApi] AddOathToken Request: {0}", RedactLoginKey(reqStr));
                string reply;
                if (SendRestJson(reqStr, out reply, EndPoint))
                { 
                    dynamic obj = ParseDynamicResponse(reply);

                    return GetReponseCode(obj, username);
                }
                FormatSendRestRequestFailed(reply,EndPoint);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }
        
        /// <summary>
        /// Body for "add_oath_device" that also carries the printed serial number, PIN and hex
        /// secret key; it has no device_status field, unlike the other add_oath_device body.
        /// </summary>
        private class RestJsonAddOathTokenRequest : RestJsonRequestBase
        {
            [JsonProperty("username")]
            public string Username { get; set; }
            [JsonProperty("psn")]
            public string PrintedSerialNumber { get; set; }
            [JsonProperty("pin")]
            public string Pin { get; set; }
            [JsonProperty("secretKeyHex")]
            public string SecretKeyHex { get; set; }
            [JsonProperty("time_drift")]
            public string TimeDrift { get; set; }
            [JsonProperty("deviceType")]
            public string DeviceType { get; set; }
            [JsonProperty("device_usage")]
            public int DeviceUsage { get; set; }
            [JsonProperty("auth_type")]
            public int AuthenticationType { get; set; }
            [JsonProperty("otpWindow")]
            public string WindowSize { get; set; }
            [JsonProperty("notification")]
            public string Notification { get; set; }
            [JsonProperty("otpType")]
            public string OtpType { get; set; }
        }
        /// <summary>
        /// Same flow as AddOathToken, with the PIN and secret included in the request and hidden in
        /// the trace.
        /// </summary>
        public bool AddOathTokenEx(string username, string printedSerialNumber, string pin, string secretKeyHex,
            short deviceType, short otpType,
            short windowSize, short timeDrift,
            Constants.DeviceUsage usage, Constants.DevicePushAuthentication auth,
            Constants.NotificationTransport notification)
        {
            try
            {
                var jsonReq = new RestJsonAddOathTokenRequest
                {
                    Type = "add_oath_device",
                    AccountLoginName = !_useHttpHeader ? LoginName : null,
                    AccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    Username = username,
                    PrintedSerialNumber = printedSerialNumber,
                    Pin = pin,
                    SecretKeyHex = secretKeyHex,
                    TimeDrift = timeDrift.ToString(),
                    DeviceType = deviceType.ToString(),
                    DeviceUsage = (int)usage,
                    AuthenticationType = (int)auth,
                    WindowSize = windowSize.ToString(),
                    Notification = notification.ToString(),
                    OtpType = otpType.ToString()
                };
                // The outgoing string is captured before Pin and SecretKeyHex are overwritten, so
                // the server receives the real values.
                var reqStr = CreateJsonFromObject(jsonReq); 
                jsonReq.Pin = "*****";
                jsonReq.SecretKeyHex = "*****";
                // Serializing again after masking yields a trace copy where both the PIN and the
                // secret key read "*****".
                WriteTraceFile(username,"[AuthServerRestApi] AddOathTokenEx Request: {0}", RedactLoginKey(CreateJsonFromObject(jsonReq)));
                string reply;
                if (SendRestJson(reqStr, out reply, EndPoint))
                {
                    dynamic obj = ParseDynamicResponse(reply);

                    return GetReponseCode(obj, username);
                }
                FormatSendRestRequestFailed(reply,EndPoint);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        /// <summary>
        /// Body for "send_device_activation", naming the user, the printed serial number, an
        /// optional server endpoint and the delivery channel.
        /// </summary>
        private class RestJsonSendActivationMessage : RestJsonRequestBase
        {
            [JsonProperty("username")]
            public string Username;
            [JsonProperty("psn")]
            public string PrintedSerialNumber;
            [JsonProperty("serverEndpoint")]
            public string Endpoint;
            [JsonProperty("deliveryMethod")]
            public string DeliveryMethod;
        }

        /// <summary>
        /// Asks the server to send a token activation message to the user over SMS or email.
        /// </summary>
        public bool SendTokenActivation(string username, string printedSerialNumber, string serverEndpoint, 
            Constants.NotificationTransport deliveryMethod)
        {
            try
            {
                // A null or empty serverEndpoint becomes string.Empty, so the field always holds a
                // string; NotificationTransport.Sms maps to "sms" and every other value maps to
                // "email".
                var jsonReq = new RestJsonSendActivationMessage
                {
                    Type = "send_device_activation",
                    AccountLoginName = !_useHttpHeader ? LoginName : null,
                    AccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    Username = username,
                    Endpoint = string.IsNullOrEmpty(serverEndpoint) ? string.Empty : serverEndpoint,
                    DeliveryMethod = deliveryMethod == Constants.NotificationTransport.Sms ? "sms" : "email",
                    PrintedSerialNumber = printedSerialNumber
                };
                var reqStr = CreateJsonFromObject(jsonReq);
                WriteTraceFile(username,"[AuthServerRestApi] SendTokenActivation Request: {0}", RedactLoginKey(reqStr));
                string reply;
                if (SendRestJson(reqStr, out reply, EndPoint))
                {
                    dynamic obj = ParseDynamicResponse(reply);
                    return GetReponseCode(obj, username);
                }
                FormatSendRestRequestFailed(reply,EndPoint);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;
        }

        /// <summary>
        /// Body for "directory_sync_start", holding one batch of directory users, a group number, a
        /// last-batch flag and optional token settings.
        /// </summary>
        private class RestJsonDirectorySyncRequest : RestJsonRequestBase
        {
            [JsonProperty("adusers")]
            public DirectorySyncUser[] AdUsers;
            [JsonProperty("group")]
            public int Group;
            [JsonProperty("last")]
            public bool Last;
            [JsonProperty("createToken")]
            public bool CreateToken;
            [JsonProperty("settings_map")]
            public DirectorySyncHeaderToken TokenSettings;
        }

        /// <summary>
        /// Sends one batch of directory users; the last flag is passed through as sent by the
        /// caller.
        /// </summary>
        public bool SyncDirectory(DirectorySyncUser[] adusers, int group, bool last, DirectorySyncHeaderToken token)
        {
            try
            {
                // CreateToken is derived from the token argument, so a null token gives
                // createToken false with a null settings_map, and any token gives true.
                var jsonReq = new RestJsonDirectorySyncRequest
                {
                    Type = "directory_sync_start",
                    AccountLoginName = !_useHttpHeader ? LoginName : null,
                    AccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    AdUsers = adusers,
                    Group = group,
                    Last = last,
                    CreateToken = token != null,
                    TokenSettings = token
                };
                // This request is serialized directly with JsonSettings.Indented instead of
                // through CreateJsonFromObject as the other methods do.
                var reqStr = Newtonsoft.Json.JsonConvert.SerializeObject(jsonReq, JsonSettings.Indented);
                WriteTraceFile("","[AuthServerRestApi] SyncDirectory Request: {0}", RedactLoginKey(reqStr));
                string reply;
                if (SendRestJson(reqStr, out reply, EndPoint))
                {
                    dynamic obj = ParseDynamicResponse(reply);
                    return GetReponseCode(obj, jsonReq.Type);
                }
                FormatSendRestRequestFailed(reply,EndPoint);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
            }
            return false;

        }

        /// <summary>
        /// Awaitable form of SyncDirectory that builds the body from DirectorySyncHeader and uses
        /// SendRestJsonAsync in place of the blocking send.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SyncDirectoryAsync(DirectorySyncUser[] adusers, int group,
            bool last, DirectorySyncHeaderToken token)
        {
            try
            {
                
                // we can just use the detailed class as we are doing the same thing
                var jsonReq = new DirectorySyncHeader
                {
                    Type = "directory_sync_start",
                    AdUsers = adusers,
                    Group = group,
                    Last = last,
                    CreateToken = token != null,
                    TokenSettings = token
                };
                // The login fields are set after construction, and only when _useHttpHeader is
                // false, so they keep whatever DirectorySyncHeader holds by default otherwise.
                if (!_useHttpHeader)
                {
                    jsonReq.AccountLoginName = LoginName;
                    jsonReq.AccountLoginKey = LoginKey;
                }
                var reqStr = Newtonsoft.Json.JsonConvert.SerializeObject(jsonReq, JsonSettings.Indented);
                WriteTraceFile("","[AuthServerRestApi] Request: {0}", RedactLoginKey(reqStr));
                // The tuple's first item is the success flag and the second is the reply text,
                // which also goes to FormatSendRestRequestFailed when sending fails.
                var (item1, item2) = await SendRestJsonAsync(reqStr, EndPoint);
                if (item1)
                {
                    dynamic obj = ParseDynamicResponse(item2);
                    // The label passed here to GetReponseCode differs from the request type
                    // written to the body.
                    return GetReponseCode(obj, "event_log_sync_start");
                }
                FormatSendRestRequestFailed(item2,EndPoint);
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                ErrorCode = AuthServerApiRestError;
                // The exception path returns false directly, which matches the value at the end of
                // the method.
                return false;
            }

            return false;
        }
    }
}
