namespace SyleLioClassLib.Enums
{
    /// <summary>Outcome of a phone reply to a push/SMS/IVR request.</summary>
    public enum ResponseCodesEnum
    {
        PushRequestApproved = 0,
        PushRequestDeclined = 1,
        PushRequestCanceled = 2
    }
}
