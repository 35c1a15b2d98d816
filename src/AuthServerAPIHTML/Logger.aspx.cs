/*
 * Handles a signed callback that confirms a one-time code and stores an expiry time on the partner
 * user. ProcessRequest reads id and sig, plus an optional dt that must be at most 30 seconds old,
 * then calls LogSendOtp. LogSendOtp finds the user by id as a push token, finds its partner,
 * verifies the signature, and saves now plus the partner's email OTP lifetime in SMSEmail. Once
 * the user is found, each failure path except an exception also calls ClearInternalId to blank
 * that field. Each outcome is recorded as a High-severity audit record.
 */
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
using System.Web.UI;

namespace AuthServerAPIHTML
{
    public partial class Logger : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            ProcessRequest();
        }

        /// <summary>
        /// Sets SMSEmail to null and saves it. Any exception is swallowed, so a failed cleanup
        /// never reaches the caller, which has already logged its own failure.
        /// </summary>
        private void ClearInternalId(Connection conn, TablePartnerUser partnerUser)
        {
            try
            {
                partnerUser.SMSEmail = null;
                partnerUser.UpdateSmsInternalId(conn);
            }
            catch
            { }
        }

        /// <summary>
        /// internalId is matched as a push token with partner id -1. dt is passed to signature
        /// verification without decoding and may be empty, since ProcessRequest allows that. Any
        /// exception logs "bad sig" with the incoming sig.
        /// </summary>
        private void LogSendOtp(Connection conn, string internalId, string sig, string dt)
        {
            try
            {
                InterfacePartnerUser partnerUserInterface = new InterfacePartnerUser();
                TablePartnerUser partnerUser = partnerUserInterface.FindPartnerUserByPushToken(conn, -1, internalId);
                if (partnerUser == null)
                {
                    WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, "id " + internalId + " not found");
                    return;
                }
                InterfacePartner interfacePartner = new InterfacePartner();
                TablePartner partner = interfacePartner.GetPartner(conn, partnerUser.PartnerId);
                if (partner == null)
                {
                    WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, string.Format("partner {0} not found", partnerUser.PartnerId));
                    ClearInternalId(conn, partnerUser);
                    return;
                }

                if (!Util.VerifySmsSignature(internalId, partner, dt, sig))
                {
                    WriteLogMessage(partner.Id, partnerUser.Id, AuditResultCode.SMSReceiveFailure, "bad sig " + sig);
                    ClearInternalId(conn, partnerUser);
                    return;
                }

                string email = "y";

                if (email.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                    email.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                    email.Equals("YES", StringComparison.OrdinalIgnoreCase) ||
                    email.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    // save the time that was allotted to this credential.
                    InterfacePartnerSettings interfacePartnerSettings = new InterfacePartnerSettings();
                    TablePartnerSettings partnerSettings = interfacePartnerSettings.FindPartnerSettingsByPartnerId(conn, partner.Id);
                    if (partnerSettings == null)
                    {
                        WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, string.Format("partnersettings {0} not found", partner.Id));
                        ClearInternalId(conn, partnerUser);
                        return;
                    }
                    // The expiry is local now plus EmailOTPLifeTimeSeconds, or 180 s if that is
                    // unset. Example: at 12:00:00 with a lifetime of 300, the stored value is
                    // 12:05:00, formatted by ToString in the current culture.
                    DateTime dtAllotedTime = DateTime.Now;
                    int iAllotedSeconds = 180;
                    if (partnerSettings.EmailOTPLifeTimeSeconds.HasValue)
                    {
                        iAllotedSeconds = partnerSettings.EmailOTPLifeTimeSeconds.Value;
                    }
                    dtAllotedTime = dtAllotedTime.AddSeconds(iAllotedSeconds);
                    partnerUser.SMSEmail = dtAllotedTime.ToString();
                    // This is the same update call ClearInternalId uses, but here it stores the
                    // expiry instead of null.
                    partnerUser.UpdateSmsInternalId(conn);
                    WriteLogMessage(partner.Id, partnerUser.Id, AuditResultCode.Success, String.Empty);
                }
                else
                {
                    WriteLogMessage(partner.Id, partnerUser.Id, AuditResultCode.SMSReceiveFailure, "user did not accept. Response= " + email);
                    ClearInternalId(conn, partnerUser);
                }
            }
            catch (Exception)
            {
                WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, "bad sig " + sig);
            }
        }

        private void ProcessRequest()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect())
                    conn.OpenConnection();
                string id = Request.QueryString["id"];
                if (id.IsNullOrEmpty())
                {
                    WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, "id missing");
                    return;
                }
                string sig = Request.QueryString["sig"];
                if (sig.IsNullOrEmpty())
                {
                    WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, "sig missing");
                    return;
                }
                string dt = Request.QueryString["dt"];
                // dt is optional. When present, it is parsed in the current culture and must be no
                // more than 30 seconds older than local now. Example: a dt of 12:00:00 is accepted
                // until 12:00:30. An unparseable dt logs the parse message and stops.
                if (!dt.IsNullOrEmpty())
                {
                    try
                    {
                        if (DateTime.Parse(dt).AddSeconds(30) < DateTime.Now)
                        {
                            WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, "time expired");
                            return;
                        }
                    }
                    catch (Exception aex)
                    {
                        WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, aex.Message);
                        return;
                    }
                }
                LogSendOtp(conn, id, sig, dt);
            }
            catch (Exception e)
            {
                WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, e.Message);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Always uses High severity and the SMS system messages. Success ignores msg; other codes
        /// put msg in place of %1.
        /// </summary>
        private void WriteLogMessage(int partnerId, int partnerUserId, AuditResultCode code, string msg)
        {
            AuthServerApi api = new AuthServerApi();
            api.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(this.Context);
            string strMsg = (code == AuditResultCode.Success) ?
                api.GetSystemMessage("ASAPI_PARTNER_USER_RECEIVE_OTP_SMS_SUCCESS") :
                api.GetSystemMessage("ASAPI_PARTNER_USER_RECEIVE_OTP_SMS_FAILED").Replace("%1", msg);
            api.WriteAuditRecord(AuditAction.ReceiveSmsReply, code, AuditSeverity.High, AuditType.PartnerUser, strMsg, partnerId, partnerUserId);
        }
    }
}
