namespace SyleLioClassLib.Enums
{
    /// <summary>A policy's access on one day of the week (its [... Access Type] columns).</summary>
    public enum DaysAccessTypeEnum
    {
        NoAccess = 0,
        AnyTimeAccess = 1,
        TimeRestrictedAccess = 2
    }
}
