/*
 * Answers an inbound voice-call webhook with XML that reads a one-time-code message to the caller.
 * ProcessRequest opens a database connection, reads msg, i, id, sig and dt from the query string,
 * decides whether signature checks apply, and passes everything to LogSendOtp; the connection is
 * closed in its finally block. LogSendOtp resolves the partner user and partner and verifies the
 * signature. It then writes either a repeat-and-hang-up script or, for IVR calls, a Gather that
 * sends the keypress to MessageReceiver.aspx. Failures, and every step when tracing is on, become
 * audit records through WriteLogMessage.
 */
using NebulaRnD.TwilioServer;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Utility;
using Enums = SyleLioClassLib.Enums;
using System;
using System.Web;
using System.Web.UI;

namespace AuthServerAPIHTML
{
    /// <summary>
    /// To be called by Twilio upon receipt of a response to the OTP
    /// </summary>
    public partial class Listener : Page
    {
        /// <summary>
        /// Set from Server.IvrSmsTrace at the start of ProcessRequest, before any trace check and
        /// before LogSendOtp reads it.
        /// </summary>
        private bool debug;

        protected void Page_Load(object sender, EventArgs e)
        {
            ProcessRequest();
        }

        /// <summary>
        /// Builds the IVR reply. The Gather collects one digit and sends it by GET to
        /// authServerUrl. If no input arrives within ivrTimeOut seconds, the call continues to the
        /// deny Say. Pressing ivrKillKey ends input early. msg is inserted as given, so the caller
        /// must pass it already HTML-encoded, while denymsg is encoded here. Example: a timeout of
        /// 10 and the key "*" give timeout="10" finishOnKey="*".
        /// </summary>
        private static string GetGatherXml(string authServerUrl, string msg, string denymsg, int ivrTimeOut, string ivrKillKey)
        {
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            xml = xml + "<Response>";
            // authServerUrl goes into the attribute unescaped, so its query separators must
            // already be written as &amp;, as LogSendOtp does.
            xml += string.Format("<Gather method=\"GET\" action=\"{0}\" timeout=\"{1}\" numDigits=\"1\" finishOnKey=\"{2}\">", authServerUrl, ivrTimeOut, ivrKillKey);
            xml += "<Say>";
            xml += msg;
            xml += "</Say>";
            xml += "</Gather>";
            xml += "<Say>";
            xml += HttpUtility.HtmlEncode(denymsg);
            xml += "</Say>";
            xml += "</Response>";

            return xml;
        }

        /// <summary>
        /// When allowAnonymousCall is false, id is looked up as a partner user, its partner is
        /// fetched, and sig is checked against dt after URL-safe Base64 decoding. Any miss writes a
        /// High audit record and returns without writing a response body. When it is true, those
        /// checks are skipped and both ids stay -1. An exception is logged with whichever ids were
        /// resolved by then.
        /// </summary>
        private void LogSendOtp(Connection conn, string id, string sig, string msg, string dt, bool ivr, bool allowAnonymousCall)
        {
            // -1 means not resolved. These values go into audit records and, in the IVR branch,
            // into the settings and template lookups.
            int partnerUserId = -1;
            int tPartnerId = -1;
            try
            {
                if (!allowAnonymousCall)
                {
                    InterfacePartnerUser interfacePartnerUser = new InterfacePartnerUser();
                    TablePartnerUser tPartnerUser = interfacePartnerUser.FindPartnerUserByIv(conn, id);
                    if (tPartnerUser == null)
                    {
                        WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.High,
                            "Listener.aspx:LogSendOtp: id=" + id + " exception=tPartnerUser == null " + interfacePartnerUser.GetLastError());
                        return;
                    }
                    partnerUserId = tPartnerUser.Id;
                    tPartnerId = tPartnerUser.PartnerId;
                    InterfacePartner interfacePartner = new InterfacePartner();
                    TablePartner tPartner = interfacePartner.GetPartner(conn, tPartnerId);
                    if (tPartner == null)
                    {
                        WriteLogMessage(tPartnerId, partnerUserId, AuditResultCode.SMSReceiveFailure, AuditSeverity.High,
                            String.Format("Listener.aspx:LogSendOtp: id={0} partnerid={1} exception={2}", id, tPartnerId, "partnerid not found"));
                        return;
                    }
                    // Only the decoded dt is verified; the raw dt is what gets logged and
                    // forwarded in the IVR url.
                    if (!Util.VerifySmsSignature(id, tPartner, dt.FromUrlBase64(), sig))
                    {
                        WriteLogMessage(tPartnerId, partnerUserId, AuditResultCode.SMSReceiveFailure, AuditSeverity.High,
                            String.Format("Listener.aspx:LogSendOtp: id={0} partnerid={1} sig={2} dt={3} exception={4}",
                            id, tPartnerId, sig, dt, "invalid signature"));
                        return;
                    }
                }
                // msg arrives as URL-safe Base64. It is decoded and HTML-encoded so it can be
                // embedded in XML, and semicolons in the result separate the phrases spoken below.
                string p2 = msg.FromUrlBase64().HtmlEncode();
                string xml;
                if (!ivr)
                {
                    Response response = new Response();
                    // If decoding yields null, the reply is just the pause and the hangup.
                    if (p2 != null)
                    {
                        string[] words = p2.Split(';');
                        // The whole phrase list is spoken three times. Example: "Your code;;0 - 5
                        // - 1" splits into three parts, so each pass says "Your code", pauses 1 s,
                        // says a blank, says "0 - 5 - 1", and pauses 1 s.
                        for (int i = 0; i < 3; ++i)
                        {
                            foreach (var word in words)
                            {
                                if (word.IsNullOrEmpty())
                                    response.AddSay(" ");
                                else
                                {
                                    response.AddSay(word);
                                    response.AddPause(1);
                                }
                            }
                        }
                    }
                    // After the three passes, a 5-second pause and a hangup end the call.
                    response.AddPause(5);
                    response.AddHangup();
                    response.Respond();
                    xml = response.Xml;
                }
                else
                {
                    // Defaults are a 10-second gather timeout, "*" as the finish key, and an empty
                    // server URL, which the next line turns into "/".
                    int ivrTimeOut = SyleLioConfiguration.GetConfigParameterInt("Server.IvrTimeout", 10);
                    string ivrKillKey = SyleLioConfiguration.GetConfigParameter("Server.IvrCancelKey", "*");
                    string url = SyleLioConfiguration.GetConfigParameter("Authorization.ServerURL", string.Empty);
                    // Adds a trailing slash only when one is missing, so the page name joins
                    // cleanly.
                    url = (url.EndsWith("/")) ? url : url + "/";
                    // Forwards the original id, msg, sig and dt URL-encoded, and adds i=1 and
                    // p2=1. The separators are &amp; because the url is placed in an XML attribute
                    // without further escaping.
                    url = url + "MessageReceiver.aspx?id=" + HttpUtility.UrlEncode(id) + "&amp;msg=" + HttpUtility.UrlEncode(msg) +
                        "&amp;sig=" + HttpUtility.UrlEncode(sig) + "&amp;dt=" + HttpUtility.UrlEncode(dt) + "&amp;i=1&amp;p2=1";
                    InterfacePartnerSettings interfacePartnerSettings = new InterfacePartnerSettings();
                    TablePartnerSettings tPartnerSettings = interfacePartnerSettings.FindPartnerSettingsByPartnerId(conn, tPartnerId);
                    // A missing settings row is only logged; the reply is still built.
                    if (tPartnerSettings == null)
                        WriteLogMessage(tPartnerId, partnerUserId, AuditResultCode.SMSReceiveFailure, AuditSeverity.High, string.Format("partnersettings {0} not found", tPartnerId));

                    var notificationTemplateService = new NotificationTemplateService();
                    // If the template or its body is null, the fixed deny text on the next line is
                    // used.
                    var tNotificationTemplate = notificationTemplateService.GetEffectiveTemplate(conn, tPartnerId,
                        Enums.NotificationTemplateEnum.TEMPLATE_PREFERRED_OFFLINE_AUTH_DENY,
                        Enums.NotificationTransportEnum.IVR_CALL);
                    var denymsg = tNotificationTemplate?.Body ?? "You are not permitted access. Goodbye!";
                    xml = GetGatherXml(url, p2, denymsg, ivrTimeOut, ivrKillKey);
                    if (debug)
                        WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.Info, "query=" + url);
                }
                // Discards anything already buffered so the body holds only the XML.
                Response.Clear();
                Response.ContentType = "text/xml";
                Response.Write(xml);
                if (debug)
                {
                    WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.Info, " xml=" + xml);
                    // The success record is written only in trace mode.
                    WriteLogMessage(-1, -1, AuditResultCode.Success, AuditSeverity.Success, string.Empty);
                }
            }
            catch (Exception e)
            {
                WriteLogMessage(tPartnerId, partnerUserId, AuditResultCode.SMSReceiveFailure, AuditSeverity.High,
                    "Listener.aspx: id= " + id + " exception " + e.Message);
            }
        }

        /// <summary>
        /// Any missing msg stops processing. When signatures are required, a missing id, sig or dt
        /// also stops it. Each stop logs a record and returns with no XML body. The connection is
        /// opened only if Connect succeeds. The finally block closes it on every path, including
        /// early returns.
        /// </summary>
        private void ProcessRequest()
        {
            Connection conn = new Connection();
            string id = string.Empty;
            string sig = string.Empty;
            string dt = string.Empty;
            string msg = string.Empty;
            bool ivr = false;

            try
            {
                if (conn.Connect())
                    conn.OpenConnection();

                // Must run before the debug checks below and before LogSendOtp.
                debug = SyleLioConfiguration.GetConfigParameterBool("Server.IvrSmsTrace", false);

                // mobile sent by the voice sender input
                // id = partneruser id 
                // sig = hash of id||key
                // msg = Did you just initiate a new transaction with xxx by pressing the 4 along with the code being authenticated i.e. 81453.
                //       Your code is 0 - 5 - 1
                // dt = time to send
                // optional 
                //	i = ivr, to make call, use Twilio
                if (debug)
                    WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.High, "Listener.aspx:ProcessRequest: inbound query:" + Request.Url.Query);
                msg = Request.QueryString["msg"];
                if (msg.IsNullOrEmpty())
                {
                    WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.High, "Listener.aspx:ProcessRequest: msg missing:" + Request.Url.Query);
                    return;
                }

                // Only "1" after trimming selects IVR. A missing value is logged, and any other
                // value also leaves ivr false.
                string querystringivr = Request.QueryString["i"];
                if (querystringivr.IsNullOrEmpty())
                {
                    WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.High, "Listener.aspx:ProcessRequest: t missing: ivr is set to false");
                }
                else if (querystringivr.Trim().Equals("1")) ivr = true;

                // YES, TRUE or 1 in any letter case enables anonymous mode. Any other value,
                // including empty, keeps signature checks on.
                string allowAnonymousCall = SyleLioConfiguration.AllowAnonymousOtpCall;
                bool allowAnonymousCallFlag = false;
                if (!allowAnonymousCall.IsNullOrEmpty())
                {
                    if (allowAnonymousCall.Equals("YES", StringComparison.OrdinalIgnoreCase) ||
                        allowAnonymousCall.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
                        allowAnonymousCall.Equals("1", StringComparison.OrdinalIgnoreCase))
                    {
                        allowAnonymousCallFlag = true;
                        if (debug)
                            WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.Medium, "AllowAnonymousCall = true. Signature verification is bypassed");
                    }
                }

                // IVR calls always need id, sig, dt and a verified signature, whatever the
                // anonymous setting says.
                if (ivr)
                {
                    allowAnonymousCallFlag = false;
                }
                // In anonymous mode, id, sig and dt are not read and stay empty strings.
                if (!allowAnonymousCallFlag)
                {
                    id = Request.QueryString["id"];
                    if (id.IsNullOrEmpty())
                    {
                        WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.High, "Listener.aspx:id missing:" + Request.Url.Query);
                        return;
                    }
                    if (debug)
                        WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.High, "Listener.aspx: id found:" + id);
                    sig = Request.QueryString["sig"];
                    if (sig.IsNullOrEmpty())
                    {
                        WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.High, "sListener.aspx: sig missing:" + Request.Url.Query);
                        return;
                    }
                    dt = Request.QueryString["dt"];
                    if (dt.IsNullOrEmpty())
                    {
                        WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.High, "Listener.aspx: dt missing:" + Request.Url.Query);
                        return;
                    }
                }
                LogSendOtp(conn, id, sig, msg, dt, ivr, allowAnonymousCallFlag);
            }
            catch (Exception e)
            {
                WriteLogMessage(-1, -1, AuditResultCode.SMSReceiveFailure, AuditSeverity.High, "id= " + id + " exception " + e.Message);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Writes one ReceiveSmsReply audit record tagged with the client IP, using a new
        /// AuthServerApi on each call. Success uses the voice success system message and ignores
        /// msg. Any other code substitutes msg for %1 in the voice failure message.
        /// </summary>
        private void WriteLogMessage(int partnerId, int partnerUserId, AuditResultCode code, AuditSeverity severity, string msg)
        {
            AuthServerApi api = new AuthServerApi();
            api.IpAddressData = SyleLioIpAddressUtility.GetIPAddress(this.Context);
            string strMsg = (code == AuditResultCode.Success) ?
                api.GetSystemMessage("ASAPI_PARTNER_USER_RECEIVE_OTP_VOICE_SUCCESS") :
                api.GetSystemMessage("ASAPI_PARTNER_USER_RECEIVE_OTP_VOICE_FAILED").Replace("%1", msg);
            api.WriteAuditRecord(AuditAction.ReceiveSmsReply, code, severity, AuditType.PartnerUser, strMsg, partnerId, partnerUserId);
        }
    }
}
