using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Mail;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Services.Email;
using SyleLioClassLib.Services.Notification.Models;

namespace SyleLioClassLib.Services.Notification
{
    /// <summary>
    /// Sends notifications: e-mail through EmailService, SMS and voice calls through the
    /// tenant's gateway account (Twilio), with the tenant's template of the message.
    /// </summary>
    public class NotificationService
    {
        /// <summary>An e-mail of the given text, no template.</summary>
        public NotificationResult SendEmailDirect(string fromEmail, string fromName, string subject, string body, List<string> recipients, bool isHtml)
        {
            try
            {
                new EmailService().Send(fromEmail, fromName, subject, body, recipients, null, null, MailPriority.Normal, isHtml);
                return NotificationResult.Succeeded();
            }
            catch (Exception exception)
            {
                return NotificationResult.Failed(exception.Message);
            }
        }

        /// <summary>
        /// Sends the request's message to each recipient with the tenant's template of its code
        /// (or the one named TemplateName), the placeholders filled from the user, the tenant and
        /// the request.
        /// </summary>
        public NotificationResult SendNotification(Connection conn, NotificationRequest request)
        {
            try
            {
                if (request.Recipients == null || request.Recipients.Count == 0)
                {
                    return NotificationResult.Failed("No recipient");
                }

                // The template: the named one of the tenant, else the one its messages use.
                NotificationTemplateService templateService = new NotificationTemplateService();
                NotificationTemplate template = null;
                if (!string.IsNullOrEmpty(request.TemplateName))
                {
                    template = templateService.GetTemplateByName(conn, request.PartnerId, request.TemplateCode, request.NotificationType, request.TemplateName);
                }
                if (template == null)
                {
                    template = templateService.GetEffectiveTemplate(conn, request.PartnerId, request.TemplateCode, request.NotificationType);
                }
                if (template == null)
                {
                    return NotificationResult.Failed("No " + request.NotificationType + " template " + request.TemplateCode + " found. " + templateService.GetLastError());
                }

                // The texts, with the user's, the tenant's and the request's values.
                TablePartner partner = new InterfacePartner().GetPartner(conn, request.PartnerId);
                TablePartnerUser user = new InterfacePartnerUser().GetPartnerUser(conn, request.PartnerUserId);
                Dictionary<string, string> placeholders = new PlaceholderBuilder
                {
                    User = user,
                    Tenant = partner,
                    ServerUrl = SyleLioConfiguration.AuthorizationServerUrl ?? string.Empty,
                    LoginUrl = SyleLioConfiguration.AuthorizationServerUrl ?? string.Empty,
                    SupportEmail = SyleLioConfiguration.SupportToEmailAddress ?? string.Empty,
                    SupportPhone = SyleLioConfiguration.SupportContactPhoneNumber ?? string.Empty,
                    CurrentDate = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    CurrentTime = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    IpAddress = request.IpAddressData?.ToString()
                }.ToDictionary();
                if (request.Placeholders != null)
                {
                    foreach (KeyValuePair<string, string> pair in request.Placeholders)
                    {
                        placeholders[pair.Key] = pair.Value;
                    }
                }
                string body = templateService.RenderTemplate(template, placeholders);
                string subject = templateService.RenderSubject(template.Subject, placeholders);

                // Each transport sends the text its way.
                switch (request.NotificationType)
                {
                    case NotificationTransportEnum.Email:
                        new EmailService().Send(template.FromAddress, template.FromName, subject, body, request.Recipients, null, null,
                            (MailPriority)template.Priority, template.ContentFormat == NotificationContentFormatEnum.Html);
                        return NotificationResult.Succeeded();
                    case NotificationTransportEnum.Sms:
                    case NotificationTransportEnum.Voice:
                        return SendByGateway(conn, partner, user, request, body);
                    default:
                        return NotificationResult.Failed("Unsupported notification type: " + request.NotificationType);
                }
            }
            catch (Exception exception)
            {
                return NotificationResult.Failed(exception.Message);
            }
        }

        /// <summary>An SMS or a voice call to each number, through the tenant's gateway account.</summary>
        private static NotificationResult SendByGateway(Connection conn, TablePartner partner, TablePartnerUser user, NotificationRequest request, string text)
        {
            if (partner == null)
            {
                return NotificationResult.Failed("Tenant not found");
            }
            AuthServerApi api = new AuthServerApi();
            foreach (string number in request.Recipients)
            {
                // A call needs the user: its answer page is signed with the user's key.
                bool sent = request.NotificationType == NotificationTransportEnum.Sms
                    ? api.SendSms(partner, number, text)
                    : user != null && api.SendVoice(conn, partner, user, number, text, false);
                if (!sent)
                {
                    return NotificationResult.Failed(user == null ? "User not found" : api.ErrorMsg);
                }
            }
            return NotificationResult.Succeeded();
        }
    }
}
