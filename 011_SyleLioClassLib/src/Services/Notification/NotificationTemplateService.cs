using System.Collections.Generic;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Services.Notification.Models;

namespace SyleLioClassLib.Services.Notification
{
    /// <summary>
    /// The text a notification is sent with: the tenant's own ([PartnerSettings] Send IVR
    /// Success/Failure for the IVR answers) or else the built-in one. Placeholders are written
    /// {Name} and filled by RenderTemplate.
    /// </summary>
    public class NotificationTemplateService
    {
        private static readonly Dictionary<NotificationTemplateEnum, string> Defaults = new Dictionary<NotificationTemplateEnum, string>
        {
            { NotificationTemplateEnum.TEMPLATE_PREFERRED_OFFLINE_AUTH_DENY, "You are not permitted access. Goodbye!" },
            { NotificationTemplateEnum.NOTIFICATION_IVR_APPROVED, "Thank you {FirstName}. Your request has been approved. Goodbye!" },
            { NotificationTemplateEnum.NOTIFICATION_IVR_REJECT, "Your request has been denied. If you did not start it, call {SupportPhone}. Goodbye!" }
        };

        public NotificationTemplate GetEffectiveTemplate(Connection conn, int partnerId, NotificationTemplateEnum template, NotificationTransportEnum transport)
        {
            string body = null;
            var settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partnerId);
            if (template == NotificationTemplateEnum.NOTIFICATION_IVR_APPROVED)
                body = settings?.SendIVRSuccess;
            else if (template == NotificationTemplateEnum.NOTIFICATION_IVR_REJECT)
                body = settings?.SendIVRFailure;
            if (string.IsNullOrEmpty(body))
                Defaults.TryGetValue(template, out body);
            return body == null ? null : new NotificationTemplate { Template = template, Transport = transport, Body = body };
        }

        public string RenderTemplate(NotificationTemplate template, Dictionary<string, string> placeholders)
        {
            var text = template?.Body ?? string.Empty;
            if (placeholders != null)
            {
                foreach (var pair in placeholders)
                    text = text.Replace("{" + pair.Key + "}", pair.Value ?? string.Empty);
            }
            return text;
        }
    }
}
