namespace SyleLioClassLib.Enums
{
    /// <summary>The stock app behind an SSO app template or a tenant's app ([Stock App Id]); -1: defined by the user.</summary>
    public enum SSOAppsStockAppIdEnum
    {
        UserDefined = -1
    }
}
