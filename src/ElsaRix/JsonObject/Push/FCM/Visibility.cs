namespace ElsaRix.JsonObject.Push.FCM;

/// <summary>
/// Controls when a notification is displayed on a device.
/// 
/// Members
/// VISIBILITY_UNSPECIFIED    Defaults to PRIVATE.
/// PRIVATE    Shows this notification on all lock screens, but conceals sensitive or private information on secure lock screens.
/// PUBLIC    Shows this notification in its entirety on all lock screens.
/// SECRET    Does not reveal any part of this notification on a secure lock screen.
/// </summary>
public enum Visibility
{
    /// <summary>
    /// Defaults to PRIVATE.
    /// </summary>
    VISIBILITY_UNSPECIFIED = 1,
    /// <summary>
    /// Shows this notification on all lock screens,
    /// but conceals sensitive or private information on secure lock screens.
    /// </summary>
    PRIVATE = 2,
    /// <summary>
    /// Shows this notification in its entirety on all lock screens.
    /// </summary>
    PUBLIC = 3,
    /// <summary>
    /// Does not reveal any part of this notification on a secure lock screen.
    /// </summary>
    SECRET = 4
}
