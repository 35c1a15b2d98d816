using System;
using System.Collections.Generic;
using System.Net.Mail;
using SyleLioClassLib.Configuration;

namespace SyleLioClassLib.Services.Email
{
    /// <summary>
    /// Sends e-mail through the SMTP server system.net/mailSettings names, else the one of
    /// appSetting Smtp.Server ("host:port"). A failure throws (SmtpException, FormatException).
    /// </summary>
    public class EmailService
    {
        /// <summary>
        /// One message to every address of to (toName: the display name when there is one
        /// address), a copy to every address of cc (null: none).
        /// </summary>
        public void Send(string fromAddress, string fromName, string subject, string body, List<string> to, string toName, List<string> cc,
            MailPriority priority, bool isHtml = false)
        {
            using (MailMessage message = new MailMessage())
            using (SmtpClient client = new SmtpClient())
            {
                // Without mailSettings the server comes from the appSetting.
                if (string.IsNullOrEmpty(client.Host))
                {
                    string server = SyleLioConfiguration.GetAppSetting("Smtp.Server");
                    if (string.IsNullOrEmpty(server))
                    {
                        throw new InvalidOperationException("No SMTP server configured (appSetting Smtp.Server)");
                    }
                    string[] parts = server.Split(':', ',');
                    client.Host = parts[0].Trim();
                    int port;
                    if (parts.Length > 1 && int.TryParse(parts[1], out port))
                    {
                        client.Port = port;
                    }
                }

                // Sender, receivers and the text.
                string sender = string.IsNullOrEmpty(fromAddress) ? SyleLioConfiguration.DefaultFromEmailAddress : fromAddress;
                message.From = new MailAddress(string.IsNullOrEmpty(sender) ? "noreply@localhost" : sender, fromName ?? string.Empty);
                foreach (string address in to)
                {
                    message.To.Add(to.Count == 1 && !string.IsNullOrEmpty(toName) ? new MailAddress(address, toName) : new MailAddress(address));
                }
                if (cc != null)
                {
                    foreach (string address in cc)
                    {
                        message.CC.Add(address);
                    }
                }
                message.Subject = subject ?? string.Empty;
                message.Body = body ?? string.Empty;
                message.IsBodyHtml = isHtml;
                message.Priority = priority;
                client.Send(message);
            }
        }
    }
}
