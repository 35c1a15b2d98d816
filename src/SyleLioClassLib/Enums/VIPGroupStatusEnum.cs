namespace SyleLioClassLib.Enums
{
    /// <summary>A user's VIP class ([PartnerUser].[VIP]): help desk roles may not delete VIP users.</summary>
    public enum VIPGroupStatusEnum
    {
        None = 0,
        ClassOne = 1,
        ClassTwo = 2
    }
}
