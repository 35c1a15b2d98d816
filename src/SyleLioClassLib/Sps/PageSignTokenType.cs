namespace SyleLioClassLib.Sps
{
    /// <summary>What a signed page token is for; its number is the minutes the token lives.</summary>
    public enum PageSignTokenType : short
    {
        U2F_AUTHENTICATE = 5
    }
}
