/*
 * Enrolls a user, a token, or both for an authorized partner from GET query values, and replies
 * with result lines HTML-encoded inside a textarea. ProcessRequest reads the partner credentials,
 * picks the option from OAD, checks the required names and the optional secret key, and then calls
 * EnrollUserAccount. EnrollUserAccount opens a database connection, checks the partner's
 * permissions for that option, and passes everything to AuthServerApi.EnrollUser. It writes a
 * code, a message and, on success, the device id that the API leaves in its ref parameter. The
 * page's own errors use 8000 for missing names, 8100 for a bad key and 9900 for exceptions.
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

namespace AuthServerAPIHTML {
    public partial class EnrollUser : System.Web.UI.Page {
        protected void Page_Load(object sender, System.EventArgs e) {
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
        /// The option decides which permissions the partner must hold: 0 needs CreateUser, 1 needs
        /// ModifyUserTokens, and 2 needs both, checked in that order. deviceId goes in by ref, so
        /// the value written on success is whatever EnrollUser leaves in it.
        /// </summary>
        private void EnrollUserAccount(string partnerLoginName, string partnerLoginPassword, string firstName, string lastName,
                                       string loginName, string loginPassword, string email,
                                       string cellPhone,
                                       string deviceType, string otpType, string otpLength, string otpWindow,
                                       string otppin,
                                       string secretKey, string td, string psn, string deviceId,
                                       string groupName,
                                       int option, string notificationMethod, StringBuilder sb) {
            // The connection is closed in finally on every path, including both authorization
            // refusals.
            Connection conn = new Connection();
            try {
                if (conn.Connect(false)) {
                    conn.OpenConnection();
                }

                TablePartner tablePartner = null;

                AuthServerApi authServerApi = new AuthServerApi();
                authServerApi.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(this.Context);
                // For option 2 the CreateUser check must pass first; a refusal here returns before
                // the token permission is tried.
                if (option == 2 || option == 0) {
                    tablePartner = authServerApi.IsApiRequestAuthorized(conn, partnerLoginName, partnerLoginPassword, ApiPermissionsEnum.CreateUser, AuditAction.EnrollUser);
                    if (tablePartner == null) {
                        sb.Append(authServerApi.ErrorCode.Code); sb.Append('\n');
                        sb.Append(authServerApi.ErrorMsg.Replace('\n', ' ')); sb.Append('\n');
                        return;
                    }
                }

                // This check replaces tablePartner, so for option 2 a partner holding CreateUser
                // but not ModifyUserTokens ends with null and is refused below. For option 0 this
                // block is skipped, and the result of the first check stands.
                if (option == 2 || option == 1) {
                    tablePartner = authServerApi.IsApiRequestAuthorized(conn, partnerLoginName, partnerLoginPassword, ApiPermissionsEnum.ModifyUserTokens, AuditAction.EnrollUser);
                }
                // Options outside 0 to 2 skip both checks and reach here with tablePartner still
                // null; ProcessRequest only ever passes 0, 1 or 2.
                if (tablePartner == null) {
                    sb.Append(authServerApi.ErrorCode.Code); sb.Append('\n');
                    sb.Append(authServerApi.ErrorMsg.Replace('\n', ' ')); sb.Append('\n');
                    return;
                }

                // Get a singleUse status for the user:
                string singleUse = string.Empty;

                // td and psn go in as the partner data and the partner device id. The device and
                // the user are created enabled, with offline mobile use allowed, and singleUse is
                // passed by ref.
                if (authServerApi.EnrollUser(conn, tablePartner, firstName, lastName, loginName, loginPassword, email, cellPhone, deviceType, otpType, otpLength, otpWindow, otppin, secretKey, string.Empty, string.Empty, string.Empty, DeviceEnabledStatusEnum.Enabled, UserStatusEnum.Enabled, groupName, string.Empty,
                                                td, // partnerData
                                                psn, // partnerDeviceId = printedSerialNumber
                                                ref deviceId, option, new MobileUsage(MobileUsage.FlagsEnum.OfflineAllowed, 0), string.Empty /* clientDeviceId */, string.Empty /* clientDeviceOs */, false, ref singleUse, notificationMethod.ToNotificationTransport())) {

                    sb.Append("0000"); sb.Append('\n');
                    sb.Append("OK"); sb.Append('\n');
                    sb.Append(deviceId); sb.Append('\n');
                }
                else {
                    sb.Append(authServerApi.ErrorCode.ToString()); sb.Append('\n');
                    sb.Append(authServerApi.ErrorMsg.Replace('\n', ' ')); sb.Append('\n');
                }

                return;
            }
            catch (Exception ex) {
                sb.Append("9900"); sb.Append('\n');
                sb.Append(ex.Message.Replace('\n', ' ')); sb.Append('\n');
                return;
            }
            finally {
                conn.CloseConnection();
            }
        }

        private void ProcessRequest(StringBuilder sb) {
            string strHash;
            string strJson;

            if (!WebUtil.GetHttpGetRequestCreds(this, Context, out strHash, out strJson, sb)) {
                return;
            }

            // OAD "0" adds only the user and "1" adds only a token; an absent or empty OAD, or any
            // other text such as "5", keeps the default 2.
            int iOAD = 2;  // Default = add user and token
            string sOAD = Request.QueryString["OAD"]; // option
            string sUFN = string.Empty;
            string sULN = string.Empty;
            if (!sOAD.IsNullOrEmpty()) {
                if (sOAD.Equals(0.ToString())) {  // add user only
                    iOAD = 0;
                }
                else if (sOAD.Equals(1.ToString())) {  // add token only
                    iOAD = 1;
                }
            }

            // Names are only required when a user is created, so for option 1 sUFN and sULN stay
            // empty strings.
            if ((iOAD == 2) || (iOAD == 0)) {
                sUFN = Request.QueryString["UFN"]; // firstName
                if (sUFN.IsNullOrEmpty()) {
                    sb.Append("8000"); sb.Append('\n');
                    sb.Append("UFN parameter missing or empty"); sb.Append('\n');
                    return;
                }

                sULN = Request.QueryString["ULN"]; // lastName
                if (sULN.IsNullOrEmpty()) {
                    sb.Append("8000"); sb.Append('\n');
                    sb.Append("ULN parameter missing or empty"); sb.Append('\n');
                    return;
                }
            }

            string sULO = Request.QueryString["ULO"];  // loginName
            string sULP = Request.QueryString["ULP"];  // loginPassword
            string sDT = Request.QueryString["DT"];    // deviceType
            string sPWT = Request.QueryString["PWT"];  // otpType
            string sPWL = Request.QueryString["PWL"];  // otpLength
            string sPWW = Request.QueryString["PWW"];  // otpWindow
            string sPWI = Request.QueryString["PWI"];  // otpPin
            string sDID = Request.QueryString["DID"];  // deviceId
            string sENM = Request.QueryString["ENM"];  // notificationMethod
            string sUEM = Request.QueryString["UEM"];  // email
            string sUCP = Request.QueryString["UCP"];  // cellPhone
            string sSKYH = Request.QueryString["SKYH"]; // secretKeyHex
            string sSKYB64 = Request.QueryString["SKYB64"]; // secretKeyBase64
            string sPSN = Request.QueryString["psn"];  // printedSerialNumber
            string sTD = Request.QueryString["TD"];    // partnerData
            string sGN = Request.QueryString["GN"];    // groupName

            // SKYH wins when both key forms are given. SKYB64 is read only when SKYH is null or
            // empty, and it is turned into hex so that both paths end in sSKYH.
            if (!sSKYH.IsNullOrEmpty()) {
                // A null result from ToByte rejects the hex key with 8100.
                if (sSKYH.ToByte() == null) {
                    sb.Append("8100"); sb.Append('\n');
                    sb.Append("SKYH parameter is invalid"); sb.Append('\n');
                    return;
                }
            }
            else if (!sSKYB64.IsNullOrEmpty()) {
                byte[] sKey;
                try {
                    sKey = Convert.FromBase64String(sSKYB64);
                }
                catch (FormatException) {
                    sb.Append("8100"); sb.Append('\n');
                    sb.Append("SKYB64 parameter is invalid"); sb.Append('\n');
                    return;
                }
                // Input that decodes to an empty array, such as text made only of whitespace
                // (which FromBase64String skips), is refused as well.
                if (sKey.Length == 0) {
                    sb.Append("8100"); sb.Append('\n');
                    sb.Append("SKYB64 parameter is invalid"); sb.Append('\n');
                    return;
                }

                sSKYH = sKey.ToHex();
            }

            // The length test covers both key forms. When neither form is given and SKYH was
            // absent, sSKYH is null, and the enrollment goes ahead without a key.
            if ((sSKYH != null) && (sSKYH.Length != 20)) {
                sb.Append("8100"); sb.Append('\n');
                sb.Append("SecretKey is invalid wrong length"); sb.Append('\n');
                return;
            }

            // The argument order differs from the read order: td and psn come before the device
            // id, and the option precedes the notification method.
            EnrollUserAccount(strHash, strJson, sUFN, sULN, sULO, sULP, sUEM, sUCP, sDT, sPWT, sPWL, sPWW, sPWI, sSKYH, sTD, sPSN, sDID, sGN, iOAD, sENM, sb);
        }
    }
}
