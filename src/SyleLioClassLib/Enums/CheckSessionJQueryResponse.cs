namespace SyleLioClassLib.Enums
{
    /// <summary>Answer of a jQuery session check of the portal.</summary>
    public enum CheckSessionJQueryResponse
    {
        OK = 0,
        ALLOW = OK,
        GoodToGo = OK,
        SessionError = 1,
        DISALLOW = SessionError,
        NoSession = SessionError,
        IPMismatch = 2,
        BadFood = IPMismatch
    }
}
