namespace SyleLioClassLib.Constants
{
    /// <summary>What the ADFS adapter asks for: the second factor only, or the password too.</summary>
    public enum AuthenticationMode
    {
        SecondFactorOnly = 1,
        FirstAndSecondFactor = 2
    }
}
