/*
 * Each constant is a Session key. Pages that share a value must use the same string, so changing
 * one breaks that sharing.
 */
namespace SyleLioClassLib.SessionVariable
{
    /// <summary>Names of the portal's Session values shared between pages.</summary>
    public static class SessionVariableName
    {
        public const string FilterPartnerId = "FilterPartnerId";

        public const string FilterGroupId = "FilterGroupId";

        public const string GroupsCurrentPage = "GroupsCurrentPage";

        public const string DeletedGroupIds = "DeletedGroupIds";

        public const string DeleteDeviceAudit = "DeleteDeviceAudit";
    }
}
