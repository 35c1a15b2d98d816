/*
 * Checks a one-time password for a partner's user or token and can return offline codes, replying
 * with result lines HTML-encoded inside a textarea. Partner credentials come straight from the PLN
 * and PLP query values, both required, and at least one of PUL or PS must be given. ProcessRequest
 * turns OCODES into a short through ConvertIdToInt16 and calls CheckOtp. CheckOtp authorizes the
 * partner for GetUserStatus and runs AuthServerApi.ValidateOtpOfflineCodes. On success it writes
 * 0000, OK, the server code and the offline codes.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;


using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using VelraVio;

namespace AuthServerAPIHTML
{
    public partial class ValidateOtp : System.Web.UI.Page
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<html>");
            sb.Append('\n');
            sb.Append("<textarea rows=80 cols=20>");
            sb.Append('\n');
            StringBuilder body = new StringBuilder();
            ProcessRequest(body);
            sb.Append(HttpUtility.HtmlEncode(body.ToString()));
            sb.Append("</textarea>");
            sb.Append('\n');
            sb.Append("</html>");
            Response.Write(sb.ToString());
        }

        /// <summary>
        /// CheckOtp
        /// </summary>
        /// <returns></returns>
        private bool CheckOtp(string partnerLoginName, string partnerLoginPassword, string partnerUserLogin, string otp, string printedSerialNumber, short codes, StringBuilder sb)
        {
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                }

                AuthServerApi authServerApi = new AuthServerApi();
                authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(this.Context);
                // A refused partner returns false. Every other path returns true, including a
                // failed validation and an exception, so the result only tells whether
                // authorization failed.
                TablePartner tablePartner = authServerApi.IsApiRequestAuthorized(conn, partnerLoginName, partnerLoginPassword, ApiPermissionsEnum.GetUserStatus, AuditAction.FindUser);
                if (tablePartner == null)
                {
                    sb.Append(authServerApi.ErrorCode.Code); sb.Append('\n');
                    sb.Append(authServerApi.ErrorMsg.Replace('\n', ' ')); sb.Append('\n');
                    return false;
                }


                // codes is the requested number of offline codes; 0 is passed when OCODES is
                // absent or cannot be converted.
                if (authServerApi.ValidateOtpOfflineCodes(conn, tablePartner, partnerUserLogin, otp, printedSerialNumber, codes))
                {
                    sb.Append("0000"); sb.Append('\n');
                    sb.Append("OK"); sb.Append('\n');
                    sb.Append(authServerApi.OcraServerCode); sb.Append('\n');
                    sb.Append(authServerApi.OfflineCodes); sb.Append('\n');
                }
                else
                {
                    sb.Append(authServerApi.ErrorCode.Code); sb.Append('\n');
                    sb.Append(authServerApi.ErrorMsg.Replace('\n', ' ')); sb.Append('\n');
                }

                return true;
            }
            catch (Exception ex)
            {
                // This page uses 9901 for exceptions, where the other pages use 9900.
                sb.Append("9901"); sb.Append('\n');
                sb.Append(ex.Message.Replace('\n', ' ')); sb.Append('\n');
                return true;
            }
            finally
            {
                // The connection is closed on every return, including the false return for a
                // refused partner.
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Turns a query value into a short without throwing: null or empty gives 0, and any
        /// exception from ToInt16, for example on "abc", also leaves 0, while "12" gives 12.
        /// </summary>
        private static short ConvertIdToInt16(string sId)
        {
            // Default to zero
            short oResult = 0;

            // String is empty then set to zero
            if (sId.IsNullOrEmpty())
            {
                return oResult;
            }

            // Try to convert it
            try
            {
                oResult = sId.ToInt16();
            }
            catch
            {
            }
            // Return the result
            return oResult;
        }

        private void ProcessRequest(StringBuilder sb)
        {
            string sPLN = Request.QueryString["PLN"]; // partnerLoginName
            if (sPLN.IsNullOrEmpty())
            {
                sb.Append("8000"); sb.Append('\n');
                sb.Append("PLN parameter missing or empty"); sb.Append('\n');
                return;
            }

            string sPLP = Request.QueryString["PLP"]; // partnerLoginPassword
            if (sPLP.IsNullOrEmpty())
            {
                sb.Append("8000"); sb.Append('\n');
                sb.Append("PLP parameter missing or empty"); sb.Append('\n');
                return;
            }

            // O is not checked here, so a missing password is passed on as null.
            string sO = Request.QueryString["O"]; // otp
            string sOCODES = Request.QueryString["OCODES"]; // number of offline codes

            short nCodes = 0;
            if (!sOCODES.IsNullOrEmpty())
            {
                nCodes = ConvertIdToInt16(sOCODES);
            }

            string sPUL = Request.QueryString["PUL"]; // partnerUserLogin
            string sPSN = Request.QueryString["PS"];  // printedSerialNumber
            // Either identifier is enough: PUL set with PS empty passes, while both empty stops
            // with 8000.
            if (sPUL.IsNullOrEmpty() && sPSN.IsNullOrEmpty())
            {
                sb.Append("8000"); sb.Append('\n');
                sb.Append("PUL parameter and PS are both missing or empty. You must specify one or the other"); sb.Append('\n');
                return;
            }

            CheckOtp(sPLN, sPLP, sPUL, sO, sPSN, nCodes, sb);
        }
    }
}
