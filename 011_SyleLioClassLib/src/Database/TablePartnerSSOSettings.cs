namespace SyleLioClassLib.Database
{
    /// <summary>A row of [PartnerSSOSettings].</summary>
    public partial class TablePartnerSSOSettings
    {
        public int Id { get; set; }
        public int? PartnerId { get; set; }
        public short? AllowSingleFactor { get; set; }
        public short? AllowSSO { get; set; }
        public string LogoURL { get; set; }
        public short? AllowChangePassword { get; set; }
        public int? C2FAuthEngine { get; set; }
        public int? C1FAuthEngine { get; set; }
        public string C2FEndpoint { get; set; }
        public string C1FEndpoint { get; set; }
        /// <summary>The engine that checks a single-factor (password only) login.</summary>
        public int? SingleFactorAuthEngine { get => C1FAuthEngine; set => C1FAuthEngine = value; }
    }
}
