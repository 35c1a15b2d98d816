/*
 * Numbers the ways a user search can filter users: all, starts-with, e-mail address, raw query.
 */
namespace SyleLioClassLib.Enums
{
    public enum FindUserFilterTypeEnum
    {
        FindUsersAll = 0,
        FindUsersStartsWith = 1,
        FindUsersEmailAddress = 2,
        FindUsersRawQuery = 3
    }
}
