namespace SyleLioClassLib.Enums
{
    /// <summary>The priority of a template's messages ([NotificationTemplate].[Priority]); e-mails carry it as their mail priority.</summary>
    public enum NotificationPriorityEnum
    {
        Normal = 0,
        Low = 1,
        High = 2
    }
}
