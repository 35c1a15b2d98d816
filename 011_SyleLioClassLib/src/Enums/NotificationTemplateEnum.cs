namespace SyleLioClassLib.Enums
{
    /// <summary>Message templates a tenant may customise.</summary>
    public enum NotificationTemplateEnum
    {
        TEMPLATE_PREFERRED_OFFLINE_AUTH_DENY = 1,
        NOTIFICATION_IVR_APPROVED = 2,
        NOTIFICATION_IVR_REJECT = 3
    }
}
