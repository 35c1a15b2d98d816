using System.Collections.Generic;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;

namespace SyleLioClassLib.Services.Notification
{
    /// <summary>A message to send with a tenant's template (NotificationService.SendNotification).</summary>
    public class NotificationRequest
    {
        public int PartnerId { get; set; }

        /// <summary>The user the message is about; its names fill the user placeholders.</summary>
        public int PartnerUserId { get; set; }

        public NotificationTemplateEnum TemplateCode { get; set; }

        public NotificationTransportEnum NotificationType { get; set; }

        /// <summary>E-mail addresses or phone numbers.</summary>
        public List<string> Recipients { get; set; }

        /// <summary>Values of the template's placeholders; they win over the ones of the user and tenant.</summary>
        public Dictionary<string, string> Placeholders { get; set; }

        public IpAddressData IpAddressData { get; set; }

        /// <summary>The name of one of the tenant's templates of the code; null: its default.</summary>
        public string TemplateName { get; set; }
    }
}
