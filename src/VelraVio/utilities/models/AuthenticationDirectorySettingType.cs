namespace VelraVio.utilities.models
{
    /// <summary>The tenant's directory authentication type as the session keeps it (spSession.DirAuthType): None = no directory.</summary>
    public static class AuthenticationDirectorySettingType
    {
        public const short None = 0;
    }
}
