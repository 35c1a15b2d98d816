using System;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using Twilio.Clients;
using Twilio.Http;

namespace SyleLioClassLib
{
    /// <summary>Messages to users: e-mail (SMTP of web.config's mailSettings), SMS and voice calls (Twilio), push (the push relay).</summary>
    public partial class AuthServerApi
    {
        /// <summary>
        /// Sends an e-mail through the SMTP server system.net/mailSettings names, else the
        /// tenant's [SMTP Server] ("host:port", with its user name and password), else appSetting
        /// Smtp.Server ("host:port").
        /// </summary>
        protected bool SendEmail(string from, string fromName, string to, string subject, string body, bool html)
        {
            return SendEmail(null, from, fromName, to, subject, body, html);
        }

        protected bool SendEmail(TablePartner partner, string from, string fromName, string to, string subject, string body, bool html)
        {
            if (to.IsNullOrEmpty())
            {
                return Fail(AuditResultCode.EmailSendError, "No e-mail address");
            }

            try
            {
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient())
                {
                    if (string.IsNullOrEmpty(client.Host))
                    {
                        string server = !string.IsNullOrEmpty(partner?.SMTPServer) ? partner.SMTPServer : SyleLioConfiguration.GetAppSetting("Smtp.Server");
                        if (string.IsNullOrEmpty(server))
                        {
                            return Fail(AuditResultCode.EmailSendError, "No SMTP server configured");
                        }

                        string[] parts = server.Split(':', ',');
                        client.Host = parts[0].Trim();
                        if (parts.Length > 1 && int.TryParse(parts[1], out int port))
                        {
                            client.Port = port;
                        }

                        if (!string.IsNullOrEmpty(partner?.SMTPServer) && !string.IsNullOrEmpty(partner.SMTPServerUsername))
                        {
                            client.Credentials = new System.Net.NetworkCredential(partner.SMTPServerUsername, partner.SMTPServerPassword);
                        }
                    }
                    message.From = from.IsNullOrEmpty() ? new MailAddress("noreply@localhost") : new MailAddress(from, fromName ?? string.Empty);
                    message.To.Add(to);
                    message.Subject = subject ?? string.Empty;
                    message.Body = body ?? string.Empty;
                    message.IsBodyHtml = html;
                    client.Send(message);
                }
                return true;
            }
            catch (Exception ex)
            {
                return Fail(AuditResultCode.EmailSendError, "E-mail not sent: " + ex.Message);
            }
        }

        /// <summary>A Twilio client for the tenant's gateway account, sent to the URL of appSetting Twilio.ApiUrl when set.</summary>
        protected static ITwilioRestClient TwilioClientFor(TablePartner partner)
        {
            string baseUrl = SyleLioConfiguration.TwilioApiUrl;
            if (baseUrl.IsNullOrEmpty())
            {
                return new TwilioRestClient(partner.SMSGatewayUserName, partner.SMSGatewayPassword);
            }

            System.Net.Http.HttpClient http = new System.Net.Http.HttpClient(new RedirectHandler(new Uri(baseUrl)) { InnerHandler = new HttpClientHandler() });
            return new TwilioRestClient(partner.SMSGatewayUserName, partner.SMSGatewayPassword, httpClient: new SystemNetHttpClient(http));
        }

        /// <summary>Sends Twilio's requests to another base URL (the local stand-in).</summary>
        private sealed class RedirectHandler : DelegatingHandler
        {
            private readonly Uri _base;
            public RedirectHandler(Uri baseUri) { _base = baseUri; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.RequestUri = new Uri(_base, request.RequestUri.PathAndQuery);
                return base.SendAsync(request, cancellationToken);
            }
        }

        protected internal bool SendSms(TablePartner partner, string to, string text)
        {
            if (to.IsNullOrEmpty())
            {
                return Fail(AuditResultCode.SMSSendError, "No mobile number");
            }

            try
            {
                Twilio.Rest.Api.V2010.Account.MessageResource.Create(
                    to: new Twilio.Types.PhoneNumber(to),
                    from: new Twilio.Types.PhoneNumber(partner.SMSGatewayProviderSpecific2 ?? partner.SMSGatewayProviderSpecific1),
                    body: text,
                    client: TwilioClientFor(partner));
                return true;
            }
            catch (Exception ex)
            {
                return Fail(AuditResultCode.SMSSendError, "SMS not sent: " + ex.Message);
            }
        }

        /// <summary>
        /// Calls the user; Twilio fetches the call's script from Listener.aspx with the message
        /// (base64url) and a signature over the user's [IV] and the time.
        /// </summary>
        protected internal bool SendVoice(Connection conn, TablePartner partner, TablePartnerUser user, string to, string text, bool ivr)
        {
            if (to.IsNullOrEmpty())
            {
                return Fail(AuditResultCode.SMSSendError, "No phone number");
            }

            try
            {
                if (user.IV.IsNullOrEmpty())
                {
                    user.IV = NewId(8);
                    conn.Execute("UPDATE [PartnerUser] SET [IV]=@p0 WHERE [Id]=@p1", user.IV, user.Id);
                }
                string dt = DateTime.UtcNow.ToString("o").ToUrlBase64();
                string sig = Util.CreateSmsSignature(user.IV, partner, dt.FromUrlBase64());
                string url = (SyleLioConfiguration.AuthorizationServerUrl ?? string.Empty).TrimEnd('/') + "/Listener.aspx?id=" + user.IV.UrlEncode() +
                          "&msg=" + text.ToUrlBase64() + "&sig=" + sig + "&dt=" + dt + (ivr ? "&i=1" : string.Empty);
                Twilio.Rest.Api.V2010.Account.CallResource.Create(
                    to: new Twilio.Types.PhoneNumber(to),
                    from: new Twilio.Types.PhoneNumber(partner.SMSGatewayProviderSpecific2 ?? partner.SMSGatewayProviderSpecific1),
                    url: new Uri(url),
                    client: TwilioClientFor(partner));
                return true;
            }
            catch (Exception ex)
            {
                return Fail(AuditResultCode.SMSSendError, "Call not placed: " + ex.Message);
            }
        }

        /// <summary>Posts a push request to the push relay (appSetting Push.ServerEndPoint), which forwards it to the phone.</summary>
        protected bool SendPush(string deviceToken, string pushType, string requestId, string title, string message)
        {
            string endpoint = SyleLioConfiguration.PushServerEndPoint;
            if (endpoint.IsNullOrEmpty())
            {
                return Fail(AuditResultCode.PushSendError, "No push server configured (Push.ServerEndPoint)");
            }

            try
            {
                string body = new Newtonsoft.Json.Linq.JObject
                {
                    ["token"] = deviceToken,
                    ["type"] = pushType,
                    ["requestId"] = requestId,
                    ["title"] = title,
                    ["message"] = message
                }.ToString();
                using (System.Net.Http.HttpClient http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    HttpResponseMessage response = http.PostAsync(endpoint, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        return Fail(AuditResultCode.PushSendError, "Push server answered " + (int)response.StatusCode);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return Fail(AuditResultCode.PushSendError, "Push not sent: " + ex.Message);
            }
        }

        protected int OtpLifetimeSeconds(Connection conn, TablePartner partner, bool email)
        {
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id);
            return (email ? settings?.EmailOTPLifeTimeSeconds : settings?.SMSOTPLifeTimeSeconds) ?? 300;
        }

        /// <summary>
        /// Sends the user a fresh one-time code (digits, or letters and digits with alphaNumeric) by
        /// SMS, e-mail or voice call (deliveryMethod: DeliveryMethodEnum) to the user's number or
        /// address or alternateAddress; ValidateOtp accepts it until it expires.
        /// </summary>
        public bool SendOtp(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber, string alternateAddress,
            short deliveryMethod, bool alphaNumeric = false, string message = null, string templateName = null)
        {
            Ok();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.SendOTP, false, partner, null, "Send one-time code");
            }

            TableDevice device = UserDevices(conn, user).FirstOrDefault(d => (printedSerialNumber.IsNullOrEmpty() || d.PrintedSerialNumber == printedSerialNumber) && d.Status.GetValueOrDefault() == 0);
            if (device == null)
            {
                return Audit(conn, AuditAction.SendOTP, Fail(AuditResultCode.NoDevicesAvailable, "The user has no enabled token"), partner, user, "Send one-time code");
            }

            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id);
            bool email = deliveryMethod == (short)DeliveryMethodEnum.DeliveryEmail;
            string code = alphaNumeric ? RandomAlphaNumeric(device.OTPLength > 0 ? device.OTPLength : 6) : RandomDigits(device.OTPLength > 0 ? device.OTPLength : 6);
            conn.Execute("UPDATE [Device] SET [SendOTP]=@p0, [SendOTP Expiration Date]=@p1 WHERE [Id]=@p2",
                code, DateTime.Now.AddSeconds(OtpLifetimeSeconds(conn, partner, email)), device.Id);
            string template = !message.IsNullOrEmpty() ? message : (email ? settings?.SendOTPEmailBody : settings?.SendOTPSMSMessage);
            string text = template.IsNullOrEmpty() ? GetSystemMessage("ASAPI_OTP_MESSAGE").Replace("%1", code)
                : template.Contains("%1") ? template.Replace("%1", code) : template + " " + code;
            bool ok;
            if (email)
            {
                ok = SendEmail(partner, settings?.SendOTPEmailFromAddress ?? partner.EmailFromAddress, settings?.SendOTPEmailFromName ?? partner.EmailFromName,
                    alternateAddress.IsNullOrEmpty() ? user.Email : alternateAddress,
                    settings?.SendOTPEmailSubject ?? GetSystemMessage("ASAPI_OTP_EMAIL_SUBJECT"), text, EmailFormat.Find(settings?.SendeMailFormat) == EmailFormat.Html);
            }
            else if (deliveryMethod == (short)DeliveryMethodEnum.DeliveryPhoneCall)
            {
                ok = SendVoice(conn, partner, user, alternateAddress.IsNullOrEmpty() ? user.CellPhone : alternateAddress, string.Join(";", code.Select(c => c.ToString())), false);
            }
            else
            {
                ok = SendSms(partner, alternateAddress.IsNullOrEmpty() ? user.CellPhone : alternateAddress, text);
            }

            return Audit(conn, AuditAction.SendOTP, ok, partner, user, "One-time code sent");
        }
    }
}
