/*
 * Handles JSON requests by reading the Server.AppId setting from the root web.config, loading the
 * partner row for the given id from the database, then parsing the JSON and dispatching on its
 * "type" value to the pre_enroll, enroll, pre_sign, sign or trace handler. Both steps run before
 * dispatch and store their results in the static fields, which the handlers share with
 * ProcessRequest. Every path returns a serialized server_response: setup, parsing, type and
 * exception failures carry code 9999, and FormatGoodResponse builds the "OK" reply with code 0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using System;
using System.Configuration;
using System.Web.Configuration;

namespace BeldeMex.Fido
{
    public partial class FidoServerJsonHelper
    {

        /// <summary>
        /// Static fields are shared by every request in the process, so concurrent calls overwrite
        /// each other's app id; the partner is kept per thread.
        /// </summary>
        [ThreadStatic]
        private static TablePartner _partner;
        private static string _serverAppId;

        public static bool UserVerified { get; set; }

        public static string ProcessRequest(string jsonStringIn, string username, string printedSerialNumber, int partnerId , spCommonPage sp)
        {
            // Reset to false at the start of every call.
            UserVerified = false;
            
            // Stays empty until "type" is read, so an exception raised before dispatch is reported
            // with an empty type.
            string incomingType = string.Empty;
            object error;
            try
            {
                string configMsg;

                // GetServerParameters returns true on failure, so this branch handles a missing
                // Server.AppId and configMsg holds that message.
                if (GetServerParameters(out configMsg))
                {
                    error = FormatError("generic", configMsg, 9999);
                    return JObject.FromObject(error).ToString();
                }
                string messageCode = string.Empty;
                _partner = GetPartner(partnerId, ref messageCode);
                if (_partner == null)
                {
                    error = FormatError("generic", messageCode, 9999);
                    return JObject.FromObject(error).ToString();
                }

                // DeserializeObject returns null for empty or null JSON input, hence the check;
                // malformed JSON throws instead and ends in the catch below.
                dynamic jsonIn = JsonConvert.DeserializeObject(jsonStringIn);

                if(jsonIn == null)
                {
                    error = FormatError("generic", "Invalid Json request", 9999);
                    return JObject.FromObject(error).ToString();
                }

                // A missing key yields null here, giving a "type missing" error rather than an
                // exception.
                if (jsonIn["type"] == null)
                    error = FormatError("generic", "type missing in request", 9999);
                else
                {
                    // The lowercase value is what the catch reports; matching also ignores case,
                    // so "Pre_Enroll" becomes "pre_enroll" and takes the first branch.
                    incomingType = jsonIn["type"].ToString().ToLower().ToString();
                    if (incomingType.Equals("pre_enroll", StringComparison.OrdinalIgnoreCase))
                        error = ProcessPreEnollment(jsonIn, username, sp);
                    else if (incomingType.Equals("enroll", StringComparison.OrdinalIgnoreCase))
                        error = ProcessEnrollment(jsonIn, username, printedSerialNumber, sp);
                    else if (incomingType.Equals("pre_sign", StringComparison.OrdinalIgnoreCase))
                        error = ProcessPreSign(jsonIn, username, printedSerialNumber, sp);
                    else if (incomingType.Equals("sign", StringComparison.OrdinalIgnoreCase))
                        error = ProcessSign(jsonIn, username, printedSerialNumber, sp);
                    else if (incomingType.Equals("trace", StringComparison.OrdinalIgnoreCase))
                        error = ProcessTrace(jsonIn, username);
                    else
                        error = FormatError("generic", "Invalid Type=" + jsonIn["type"], 9999);
                }
            }
            catch (Exception x)
            {
                // Any exception from parsing or a handler becomes a 9999 response tagged with the
                // type read so far.
                error = FormatError(incomingType, x.Message, 9999);
            }

            return JObject.FromObject(error).ToString();
        }

        /// <summary>
        /// rc is the response code; every error built in this file uses 9999.
        /// </summary>
        private static object FormatError(string type, string msg, short rc)
        {
            return new server_response(type, msg, rc);
        }

        private static object FormatGoodResponse(string type)
        {
            return new server_response(type, "OK", 0);
        }

        /// <summary>
        /// Opens the root web.config on every call and returns an empty string when there are no
        /// app settings or the key is absent, so callers test for empty.
        /// </summary>
        private static string GetConfigServer(string parameter)
        {
            Configuration rootWebConfig =
                WebConfigurationManager.OpenWebConfiguration("~");
            if (rootWebConfig.AppSettings.Settings.Count > 0)
            {
                KeyValueConfigurationElement customSetting =
                    rootWebConfig.AppSettings.Settings[parameter];
                if (customSetting != null)
                    return customSetting.Value;
            }
            return string.Empty;
        }

        
        /// <summary>
        /// Returns the partner or null; on null, messageCode holds the error from the partner
        /// lookup, the failed connect, or the exception message. The finally block closes and
        /// disposes the connection on every path, including the early return.
        /// </summary>
        private static TablePartner GetPartner(int partnerId, ref string messageCode)
        {
            Connection conn = new Connection();
            InterfacePartner ipar = new InterfacePartner();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    TablePartner partner = ipar.GetPartner(conn, partnerId);
                    if (partner != null)
                        return partner;
                    messageCode = ipar.GetLastError();
                }
                else
                    messageCode = conn.GetLastError();
            }
            catch (Exception x)
            {
                messageCode = x.Message;
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Returns true on failure: with Server.AppId absent, result is true and configMsg is
        /// "ServerError. Server.AppId missing"; otherwise _serverAppId is set, configMsg becomes
        /// "OK" and false is returned.
        /// </summary>
        private static bool GetServerParameters(out string configMsg)
        {
            configMsg = string.Empty;
            bool result = false;
            string serverAppId = GetConfigServer("Server.AppId");
            if (!serverAppId.IsNullOrEmpty())
                _serverAppId = serverAppId;
            else
            {
                configMsg += "ServerError. Server.AppId missing";
                result = true;
            }

            if (configMsg.IsNullOrEmpty())
                configMsg = "OK";
            return result;
        }
    }
}
