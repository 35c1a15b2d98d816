/*
 * Checks a U2F enrollment request and passes it to the auth-server SDK, returning a formatted
 * success or error object. The username and psn arguments win over the request's values.
 * Registration data, client data and a session id are required, and the session id may come from
 * the session state instead of the request. It then opens a database connection, calls
 * EnrollAppU2F with the fixed "U2F_V2" version, and turns the outcome, a failed connect or an
 * exception into a response object.
 */
using Newtonsoft.Json;
using SyleLioClassLib.Extensions;
using System;
using System.Web;

namespace BeldeMex.Fido
{
    public partial class FidoServerJsonHelper
    {
        private static object ProcessEnrollment(dynamic jsonIn, string username, string printedSerialNumber, spCommonPage sp)
        {
            #region Obtain Keys, and other params

            string code = string.Empty;
            string securityKeyName = string.Empty;
            string session_id;
            object errorResult;
            object result;

            // The JSON value fills in only when the argument is null or empty, so a
            // caller-supplied value always takes precedence.
            if (username.IsNullOrEmpty() && jsonIn["username"] != null)
            {
                username = jsonIn["username"].ToString();
            }
            if (printedSerialNumber.IsNullOrEmpty() && jsonIn["psn"] != null)
            {
                printedSerialNumber = jsonIn["psn"].ToString();
            }

            if (jsonIn["securityKeyName"] != null)
            {
                securityKeyName = jsonIn["securityKeyName"].ToString();
            }

            if (jsonIn["code"] != null)
            {
                code = jsonIn["code"].ToString();
            }

            // Only one identity is needed: a request with username but no psn, or psn but no
            // username, passes this check.
            if (username.IsNullOrEmpty() && printedSerialNumber.IsNullOrEmpty())
            {
                errorResult = FormatError(STEP.enroll.ToString(), "user name and psn are missing in request", 9999);
                return errorResult;
            }

            if (jsonIn["registrationData"] == null)
            {
                errorResult = FormatError(STEP.enroll.ToString(), "registrationData missing in request", 9999);
                return errorResult;
            }
            string reg_data = jsonIn["registrationData"].ToString();

            if (jsonIn["clientData"] == null)
            {
                errorResult = FormatError(STEP.enroll.ToString(), "clientData missing in request", 9999);
                return errorResult;
            }
            string clientData = jsonIn["clientData"].ToString();

            // When the request has no sessionId, the value stored in the enroll_sessionId session
            // slot is used and then cleared. A retry without sessionId therefore gets the
            // "sessionId missing" error.
            if (jsonIn["sessionId"] == null)
            {
                if(sp.Session["enroll_sessionId"] != null)
                {
                    session_id = (string)sp.Session["enroll_sessionId"];
                    sp.Session["enroll_sessionId"] = null;
                }
                else
                {
                    errorResult = FormatError(STEP.enroll.ToString(), "sessionId missing in request", 9999);
                    return errorResult;
                }                    
            }
            else
            {
                session_id = jsonIn["sessionId"].ToString();
            }

            #endregion

            try
            {
                SyleLioClassLib.Database.Connection db = new SyleLioClassLib.Database.Connection();
                try
                {
                    // If Connect returns false, the connection's last error text becomes the
                    // message, with code 9999.
                    if (db.Connect(false))
                    {
                        db.OpenConnection();
                        SyleLioClassLib.AuthServerApi sdk = new SyleLioClassLib.AuthServerApi();
                        if (sdk.EnrollAppU2F(db, _partner, username, code, securityKeyName, reg_data, session_id, clientData, "U2F_V2"))
                        {
                            result = FormatGoodResponse(STEP.enroll.ToString());
                        }
                        else
                        {
                            // The SDK's numeric error code is narrowed to short for the response.
                            result = FormatError(STEP.enroll.ToString(), sdk.ErrorMsg, (short)sdk.ErrorCode.Code);
                        }
                    }
                    else
                    {
                        result = FormatError(STEP.enroll.ToString(), db.GetLastError(), 9999);
                    }
                }
                catch (Exception exp)
                {
                    result = FormatError(STEP.pre_enroll.ToString(), exp.Message, 9999);
                }
                finally
                {
                    // Runs on success, failure and exception alike, so the connection is always
                    // closed and disposed once it has been created.
                    db.CloseConnection();
                    db.Dispose();
                }
            }
            catch (Exception exp)
            {
                // Catches anything thrown outside the inner try, such as by the Connection
                // constructor or by the cleanup calls in finally.
                result = FormatError(STEP.pre_enroll.ToString(), exp.Message, 9999);
            }
            return result;
        }
    }
}
