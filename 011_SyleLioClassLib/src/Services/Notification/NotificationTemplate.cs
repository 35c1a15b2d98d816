using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Services.Notification.Models
{
    public class NotificationTemplate
    {
        public NotificationTemplateEnum Template { get; set; }
        public NotificationTransportEnum Transport { get; set; }
        public string Body { get; set; }
    }
}
