namespace SyleLioClassLib.Enums
{
    /// <summary>The format of a template's body ([NotificationTemplate].[ContentFormat]); SMS and voice are text.</summary>
    public enum NotificationContentFormatEnum
    {
        Text = 0,
        Html = 1
    }
}
