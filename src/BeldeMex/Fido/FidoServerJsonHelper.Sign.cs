/*
 * Handles a JSON sign request by checking a U2F signature against the authentication server. The
 * username and printed serial number come from the parameters or, if those are empty, from the
 * request. The request must also carry signatureData and clientData. The session id comes from the
 * request or from a keyHandle lookup in a dictionary kept in the page session. A database
 * connection is then opened for AuthServerApi.ValidateAppU2F, and on success the page is marked
 * OTP-validated and "hwk" is recorded as the auth method.
 */
using SyleLioClassLib;
using System;
using System.Collections.Generic;
using System.Web;
using SyleLioClassLib.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using SyleLioClassLib.Database;

namespace BeldeMex.Fido
{
    public partial class FidoServerJsonHelper

    {
        /// <summary>
        /// Non-empty username and printedSerialNumber arguments take priority over the request's
        /// "username" and "psn" fields. jsonIn is reused to hold the response object that is
        /// returned.
        /// </summary>
        private static Object ProcessSign(dynamic jsonIn, string username, string printedSerialNumber, spCommonPage sp)
        {
            if (username.IsNullOrEmpty())
            {
                if (jsonIn["username"] != null)
                {
                    username = jsonIn["username"].ToString();
                }
            }
            if (printedSerialNumber.IsNullOrEmpty())
            {
                if (jsonIn["psn"] != null)
                {
                    printedSerialNumber = jsonIn["psn"].ToString();
                }


            }

            // The request is rejected only when both identifiers are empty, so either one is
            // enough to get past this check.
            if (username.IsNullOrEmpty() && printedSerialNumber.IsNullOrEmpty())
            {
                return FormatError("sign", "user name and psn are missing in request", 9999);
            }
            if (jsonIn["signatureData"] == null)
            {
                return FormatError("sign", "signatureData missing in request", 9999);

            }

            string signatureData = jsonIn["signatureData"].ToString();


            if (jsonIn["clientData"] == null)
            {
                return FormatError("sign", "clientData missing in request", 9999);

            }
            string clientData = jsonIn["clientData"].ToString();


            string sessionId;
            // Without an explicit sessionId, the request needs a keyHandle plus a dictionary from
            // keyHandle to session id stored under "sign_sessionId_dict" in the session.
            if (jsonIn["sessionId"] == null)
            {
                if (jsonIn["keyHandle"] != null && sp.Session["sign_sessionId_dict"] != null)
                {

                    if (sp.Session["sign_sessionId_dict"] != null)
                    {
                        Dictionary<string, string> SignSessionIdDictionary = (Dictionary<string, string>)sp.Session["sign_sessionId_dict"];
                        if (SignSessionIdDictionary != null)
                        {
                            SignSessionIdDictionary.TryGetValue((string)jsonIn["keyHandle"].ToString(), out sessionId);
                            // A successful lookup clears the whole dictionary from the session, so
                            // a second sign request by keyHandle finds nothing and gets an error.
                            // After a miss the dictionary stays in place.
                            if (sessionId != null)
                                sp.Session["sign_sessionId_dict"] = null;
                            else
                            {
                                return FormatError("enroll", "sessionId missing  request", 9999);


                            }


                        }
                        else
                        {
                            return FormatError("enroll", "sessionId missing + keyhandle dict null  in request", 9999);


                        }

                    }
                    else
                    {
                        return FormatError("enroll", "sessionId missing in request", 9999);

                    }

                }
                else
                {
                    return FormatError("enroll", "sessionId missing keyhandle  or dictioary missing in request", 9999);


                }
            }
            else
            {


                sessionId = jsonIn["sessionId"].ToString();
            }
            try
            {
                Connection connection = new Connection();
                {
                    try
                    {
                        // OpenConnection is called only after Connect(false) reports success.
                        // Otherwise the connection's last error becomes the response.
                        if (connection.Connect(false))
                        {

                            connection.OpenConnection();
                            AuthServerApi authServerApi = new AuthServerApi();
                            if (authServerApi.ValidateAppU2F(
                                      connection,
           _partner,
                               username,
                               sessionId,
                               clientData,
                               signatureData

                                    ))


                            {

                                jsonIn = FormatGoodResponse("sign");
                                // The OTP flag and the "hwk" auth method are set only when
                                // ValidateAppU2F returns true.
                                sp.SetOtpValidated(true);
                                SsoUtil.RecordAuthMethod(sp.Session, "hwk");

                            }
                            else
                            {
                                // The server's error code is cast to short to fit FormatError's
                                // code parameter.
                                jsonIn = FormatError("sign", authServerApi.ErrorMsg, (short)authServerApi.ErrorCode.Code);


                            }



                        }
                        else
                        {


                            jsonIn = FormatError("sign", connection.GetLastError(), 9999);

                        }
                    }

                    catch (Exception exception)
                    {
                        jsonIn = FormatError("sign", exception.Message, 9999);

                    }
                    finally
                    {
                        // Runs whether validation succeeded, failed or threw, so the connection is
                        // closed and disposed on every path inside the outer try.
                        connection.CloseConnection();
                        connection.Dispose();
                    }
                }
            }
            catch (Exception exception)
            {
                jsonIn = FormatError("sign", exception.Message, 9999);


            }
            // Every path through the try blocks assigns jsonIn, so the caller gets a formatted
            // response object and not the original request.
            return jsonIn;
        }

    }
}
