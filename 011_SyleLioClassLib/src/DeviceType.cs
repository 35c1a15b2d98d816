namespace SyleLioClassLib
{
    /// <summary>Kinds of token ([Device].[Device Type], a short the callers compare with these).</summary>
    public static class DeviceType
    {
        public const short Hardware = 0;
        public const short Mobile = 1;
        public const short SMS = 2;
        public const short Email = 3;
        public const short U2F = 4;
        public const short eProvisioning = 5;
    }
}
