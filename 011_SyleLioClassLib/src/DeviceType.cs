namespace SyleLioClassLib
{
    /// <summary>Kinds of token ([Device].[Device Type], a short the callers compare with these; the product's numbers, as 003's DeviceType).</summary>
    public static class DeviceType
    {
        public const short Hardware = 0;
        public const short Mobile = 9;
        public const short SMS = 7;
        public const short U2F = 12;
        public const short eProvisioning = 5;
    }
}
