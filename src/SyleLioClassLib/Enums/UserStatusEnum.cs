/*
 * A user's status as a short: 0 enabled (alias Active), 1 disabled.
 */
namespace SyleLioClassLib.Enums
{
    public enum UserStatusEnum : short
    {
        Enabled = 0,
        Active = Enabled,
        Disabled = 1
    }
}
