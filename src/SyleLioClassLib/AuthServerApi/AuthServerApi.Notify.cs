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

        /// <summary>Sends an e-mail, through the tenant's SMTP server when web.config names none.</summary>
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
                    // the server web.config names, else the tenant's, else appSetting Smtp.Server
                    if (string.IsNullOrEmpty(client.Host))
                    {
                        string server = partner?.SMTPServer;
                        if (string.IsNullOrEmpty(server))
                        {
                            server = SyleLioConfiguration.GetAppSetting("Smtp.Server");
                        }
                        if (string.IsNullOrEmpty(server))
                        {
                            return Fail(AuditResultCode.EmailSendError, "No SMTP server configured");
                        }

                        // "host:port"
                        string[] parts = server.Split(':', ',');
                        client.Host = parts[0].Trim();
                        int port;
                        if (parts.Length > 1 && int.TryParse(parts[1], out port))
                        {
                            client.Port = port;
                        }

                        // the tenant's server takes the tenant's account
                        if (!string.IsNullOrEmpty(partner?.SMTPServer) && !string.IsNullOrEmpty(partner.SMTPServerUsername))
                        {
                            client.Credentials = new System.Net.NetworkCredential(partner.SMTPServerUsername, partner.SMTPServerPassword);
                        }
                    }
                    // the message
                    if (from.IsNullOrEmpty())
                    {
                        message.From = new MailAddress("noreply@localhost");
                    }
                    else
                    {
                        message.From = new MailAddress(from, fromName ?? string.Empty);
                    }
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

            // Twilio's requests go to the base URL set
            RedirectHandler handler = new RedirectHandler(new Uri(baseUrl));
            handler.InnerHandler = new HttpClientHandler();
            System.Net.Http.HttpClient http = new System.Net.Http.HttpClient(handler);
            return new TwilioRestClient(partner.SMSGatewayUserName, partner.SMSGatewayPassword, httpClient: new SystemNetHttpClient(http));
        }

        /// <summary>Sends Twilio's requests to another base URL (the local stand-in).</summary>
        private sealed class RedirectHandler : DelegatingHandler
        {
            private readonly Uri _base;

            public RedirectHandler(Uri baseUri)
            {
                _base = baseUri;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.RequestUri = new Uri(_base, request.RequestUri.PathAndQuery);
                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>Sends an SMS from the tenant's gateway number.</summary>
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
                // the user's [IV] names the user to the listener; made when the user has none
                if (user.IV.IsNullOrEmpty())
                {
                    user.IV = NewId(8);
                    conn.Execute("UPDATE [PartnerUser] SET [IV]=@p0 WHERE [Id]=@p1", user.IV, user.Id);
                }

                // the listener's address with the message, the time and their signature
                string time = DateTime.UtcNow.ToString("o").ToUrlBase64();
                string signature = Util.CreateSmsSignature(user.IV, partner, time.FromUrlBase64());
                string url = (SyleLioConfiguration.AuthorizationServerUrl ?? string.Empty).TrimEnd('/') + "/Listener.aspx?id=" + user.IV.UrlEncode() +
                    "&msg=" + text.ToUrlBase64() + "&sig=" + signature + "&dt=" + time;
                if (ivr)
                {
                    url += "&i=1";
                }

                // the call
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
                // the request the relay forwards
                string body = new Newtonsoft.Json.Linq.JObject
                {
                    ["token"] = deviceToken,
                    ["type"] = pushType,
                    ["requestId"] = requestId,
                    ["title"] = title,
                    ["message"] = message
                }.ToString();
                using (System.Net.Http.HttpClient http = new System.Net.Http.HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(15);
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

        /// <summary>How long a code sent by e-mail (or else by SMS) holds: the tenant's setting, 300 seconds without one.</summary>
        protected int OtpLifetimeSeconds(Connection conn, TablePartner partner, bool email)
        {
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id);
            int? seconds;
            if (email)
            {
                seconds = settings?.EmailOTPLifeTimeSeconds;
            }
            else
            {
                seconds = settings?.SMSOTPLifeTimeSeconds;
            }
            return seconds ?? 300;
        }

        /// <summary>
        /// Sends the user a fresh one-time code (digits, or letters and digits with alphaNumeric) by
        /// SMS, e-mail or voice call (deliveryMethod: DeliveryMethodEnum) to the user's number or
        /// address or alternateAddress; ValidateOtp accepts it until it expires.
        /// </summary>
        public bool SendOtp(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber, string alternateAddress,
            short deliveryMethod, bool alphaNumeric = false, string message = null, string templateName = null)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.SendOTP, false, partner, null, "Send one-time code");
            }

            // the user's enabled token (the one named) keeps the code
            TableDevice device = UserDevices(conn, user).FirstOrDefault(candidate => (printedSerialNumber.IsNullOrEmpty() || candidate.PrintedSerialNumber == printedSerialNumber)
                && candidate.Status.GetValueOrDefault() == 0);
            if (device == null)
            {
                return Audit(conn, AuditAction.SendOTP, Fail(AuditResultCode.NoDevicesAvailable, "The user has no enabled token"), partner, user, "Send one-time code");
            }

            // a fresh code of the token's length, kept until the code lifetime runs out
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id);
            bool email = deliveryMethod == (short)DeliveryMethodEnum.DeliveryEmail;
            int length = device.OTPLength > 0 ? device.OTPLength : 6;
            string code;
            if (alphaNumeric)
            {
                code = RandomAlphaNumeric(length);
            }
            else
            {
                code = RandomDigits(length);
            }
            conn.Execute("UPDATE [Device] SET [SendOTP]=@p0, [SendOTP Expiration Date]=@p1 WHERE [Id]=@p2",
                code, DateTime.Now.AddSeconds(OtpLifetimeSeconds(conn, partner, email)), device.Id);

            // the text: the message given, else the tenant's, else the system's; %1 is the code
            string template = message;
            if (template.IsNullOrEmpty())
            {
                template = email ? settings?.SendOTPEmailBody : settings?.SendOTPSMSMessage;
            }
            string text;
            if (template.IsNullOrEmpty())
            {
                text = GetSystemMessage("ASAPI_OTP_MESSAGE").Replace("%1", code);
            }
            else if (template.Contains("%1"))
            {
                text = template.Replace("%1", code);
            }
            else
            {
                text = template + " " + code;
            }

            // by e-mail, a call that reads the code out, or SMS
            bool sent;
            if (email)
            {
                string address = alternateAddress.IsNullOrEmpty() ? user.Email : alternateAddress;
                sent = SendEmail(partner, settings?.SendOTPEmailFromAddress ?? partner.EmailFromAddress, settings?.SendOTPEmailFromName ?? partner.EmailFromName,
                    address, settings?.SendOTPEmailSubject ?? GetSystemMessage("ASAPI_OTP_EMAIL_SUBJECT"), text, EmailFormat.Find(settings?.SendeMailFormat) == EmailFormat.Html);
            }
            else if (deliveryMethod == (short)DeliveryMethodEnum.DeliveryPhoneCall)
            {
                string phone = alternateAddress.IsNullOrEmpty() ? user.CellPhone : alternateAddress;
                sent = SendVoice(conn, partner, user, phone, string.Join(";", code.Select(character => character.ToString())), false);
            }
            else
            {
                string phone = alternateAddress.IsNullOrEmpty() ? user.CellPhone : alternateAddress;
                sent = SendSms(partner, phone, text);
            }

            return Audit(conn, AuditAction.SendOTP, sent, partner, user, "One-time code sent");
        }
    }
}
