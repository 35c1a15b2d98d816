/*
 * Numbers the two formats a partner user's password may be stored in.
 */
namespace SyleLioClassLib.Enums
{
    public enum PartnerUserPasswordFormatEnum
    {
        PLAIN = 0,
        BCRYPT = 1
    }
}
