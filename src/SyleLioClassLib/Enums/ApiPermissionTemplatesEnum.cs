namespace SyleLioClassLib.Enums
{
    /// <summary>
    /// Sets of permissions an admin starts a new API key from (ClientDetailKeys, the setup wizard);
    /// WebUtil.BuildApiKeyPermissionsGrid ticks the template's permissions.
    /// </summary>
    public enum ApiPermissionTemplatesEnum
    {
        /// <summary>What an authentication integration needs: sign-in, OTP and push, user look-up.</summary>
        DefaultPermissions = 0,

        /// <summary>Every permission, as for a tenant's administration tools.</summary>
        MfaApiAdmin = 1
    }
}
