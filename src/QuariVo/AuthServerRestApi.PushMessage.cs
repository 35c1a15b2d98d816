using System;
using System.Linq;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        /// <summary>
        /// Sends Push message to AuthenticatorApp with specified delivery method
        /// </summary>
        /// <param name="username">Name of user to receive push message</param>
        /// <param name="deliveryMethod">Method of which to send push request</param>
        /// <param name="givenName">User Given Name</param>
        /// <param name="surName">User Surname</param>
        /// <param name="appName">Name to display to user for AppRegistration</param>
        /// <param name="action">Action to display to user</param>
        /// <param name="relyingParty">Name of customer service</param>
        /// <param name="pushToken">Returns Token</param>
        /// <returns></returns>
        public bool SendPushMessage(string username, Constants.SendPushMessageDeliveryMethods deliveryMethod, string givenName, string surName, string appName, string action, string relyingParty, out string pushToken)
        {
            // initialise output
            pushToken = string.Empty;
            // Every failure path (transport failure, error reply or exception) ends at the final
            // return false, leaving pushToken as the empty string set above.
            try
            {
                //Create Json string
                var json = new
                {
                    //operation
                    type = "send_push_message",
                    //login in the name of the customer
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    // Login password of the customer
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null, 
                    //username
                    username,
                    //delivery method
                    deliveryMethod = (int)deliveryMethod,
                    //givenname
                    given_name = givenName,
                    //surname
                    surname = surName,
                    //appname
                    appName,
                    //action 
                    authnReason = action,
                    //relying party
                    relyingPartyUrl = relyingParty
                };

                // Convert object to Json string
                var data = CreateJsonFromObject(json);
                // The logged request includes spAccountLoginName whenever _useHttpHeader is false, because it
                // is part of this JSON body; the login key is masked.
                WriteTraceFile("", "[AuthServerRestApi] SendPushMessage Request: {0}", RedactLoginKey(data));
                // send request to url specified by API
                string jsonOut;
                // On transport failure jsonOut still holds whatever the call produced, and it is
                // passed on to FormatSendRestRequestFailed to build the error.
                if (SendRestJson(data, out jsonOut, EndPoint))
                {

                    // A parse failure throws into the catch below, so a malformed reply is
                    // reported as AuthServerApiRestError rather than as a service error.
                    var res = ParseDynamicResponse(jsonOut);

                    // GetReponseCode decides success from the parsed reply; the method name is
                    // passed as its second argument, where the legacy overload passes the username
                    // instead.
                    var success = GetReponseCode(res, "SendPushMessage");

                    // check response and pushtoken
                    if (success && res["authnUserReqId"] != null)
                    {
                        //Get pushtoken returned from JSON
                        pushToken = res["authnUserReqId"].ToString();
                    }

                    // return response result
                    return success;

                }

                // otherwise format an exception
                FormatSendRestRequestFailed(jsonOut, EndPoint);
            }
            catch (Exception e)
            {
                //return exception error & code
                _errorMsg = e.Message;
                // Only the exception message is kept; the stack trace is lost.
                ErrorCode = AuthServerApiRestError;
            }
            // return false
            return false;
        }

        /// <summary>
        /// Convenience overload that always uses the PushAppQuestion delivery method.
        /// </summary>
        public bool SendPushMessage(string username, string message, string action = "Login")
        {
            // The token is discarded, so callers of this overload cannot follow up on the request.
            string pushToken;
            // The message goes as the relying party, the text the server adds to the push's question; the
            // push carries the given action, uses the username as both given name and surname, and uses
            // "SyleLio" as app name.
            return SendPushMessage(username, Constants.SendPushMessageDeliveryMethods.PushAppQuestion, username, username, "SyleLio", action, message, out pushToken);
        }

     
        /// <summary>
        /// Sends Push message to AuthenticatorApp with specified delivery method, maintained for backwards compatibility 
        /// </summary>
        /// <param name="username">Name of user to receive push message</param>
        /// <param name="sendMethod">Method of which to send push request</param>
        /// <param name="account"></param>
        /// <param name="displayLoginName"></param>
        /// <param name="appName">Name to display to user for AppRegistration</param>
        /// <param name="action">Action to display to user</param>
        /// <param name="relyingParty">Name of customer service</param>
        /// <param name="pushToken">Returns authentication request ID</param>
        /// <returns></returns>
        public bool SendPushMessageLegacy(string username, Constants.SendPushMessageDeliveryMethods sendMethod, string account, string displayLoginName, string appName, string action, string relyingParty, out string pushToken)
        {
            // Stays empty unless the call succeeds and the reply carries authnUserReqId.
            pushToken = string.Empty;
            // The legacy request sends deliveryMethod as a string and display_login_name, where the
            // newer call sends an integer deliveryMethod with given_name and surname.
            try
            {
                //Create Json string
                var json = new
                {
                    type = "send_push_message",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    username,
                    display_login_name = displayLoginName,
                    authnReason = action,
                    relyingPartyUrl = relyingParty,
                    appName,
                    deliveryMethod = ((int)sendMethod).ToString()
                };

                // Convert object to Json string
                var data = CreateJsonFromObject(json);
                // Unlike SendPushMessage and SendOtp, this trace call passes the username as its
                // first argument; the login key in the request data logged here is masked.
                WriteTraceFile(username, "[AuthServerRestApi] SendPushMessage Request: {0}", RedactLoginKey(data));

                // send request to url specified by API
                string jsonOut;
                if (SendRestJson(data, out jsonOut, EndPoint))
                {
                    var res = ParseDynamicResponse(jsonOut);
                    // The username is passed where the other methods pass a method name.
                    var success = GetReponseCode(res, username);
                    //Get authnUserReqId returned from JSON
                    if (success && res["authnUserReqId"] != null)
                    {
                        //Return authnUserReqId
                        pushToken = res["authnUserReqId"].ToString();
                    }

                    //return response result
                    return success;
                }

                // otherwise format an exception
                FormatSendRestRequestFailed(jsonOut, EndPoint);
            }
            catch (Exception e)
            {
                //return exception error & code
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            // return false
            return false;
        }

        /// <summary>
        /// Unlike the push methods, no token is returned; only the success flag tells the caller
        /// the outcome.
        /// </summary>
        public bool SendOtp(string username, Constants.SendOtpDeliveryMethods deliveryMethod)
        {
            try
            {
                //Create Json string
                var json = new
                {
                    type = "send_oath_otp",
                    spAccountLoginName = !_useHttpHeader ? LoginName : null,
                    spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
                    username,
                    deliveryMethod = (int)deliveryMethod
                };

                // Convert object to Json string
                var data = CreateJsonFromObject(json);
                // As with the push request, the login key in the traced data is masked.
                WriteTraceFile("", "[AuthServerRestApi] SendOtp Request: {0}", RedactLoginKey(data));

                // send request to url specified by API
                string jsonOut;
                if (SendRestJson(data, out jsonOut, EndPoint))
                {
                    // Any parse or lookup exception is caught below and reported as
                    // AuthServerApiRestError.
                    var res = ParseDynamicResponse(jsonOut);

                    //Get response result
                    return GetReponseCode(res, "SendOtp");
                }

                // otherwise format an exception
                FormatSendRestRequestFailed(jsonOut, EndPoint);
            }
            catch (Exception e)
            {
                //return exception error & code
                _errorMsg = e.Message;
                ErrorCode = AuthServerApiRestError;
            }
            // return false
            return false;
        }
    }
}
