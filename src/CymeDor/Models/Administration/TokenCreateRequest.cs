namespace CymeDor.Models.Administration;

public class TokenCreateRequest
{
    /// <summary>Only a super admin may name another tenant.</summary>
    public string? PartnerDomain { get; set; }

    /// <summary>The user the token is assigned to; the caller when empty.</summary>
    public string? Username { get; set; }

    /// <summary>Printed serial number; generated when empty.</summary>
    public string? PSN { get; set; }

    public short? Type { get; set; }
    public short? Status { get; set; }
    public string Version { get; set; }
    public string ManufactureDate { get; set; }
    public string Manufacturer { get; set; }
    public string Issuer { get; set; }
    public string UniqueIdentifier { get; set; }
    public string Alias { get; set; }
    public int? MobileUsageFlags { get; set; } = 0;
    public OathToken? Oath { get; set; }
    public FidoToken? Fido { get; set; }

    public class OathToken
    {
        /// <summary>An OtpType value.</summary>
        public int? Type { get; set; }
        public int Digits { get; set; } = 6;
        public short? TimeStep { get; set; }
        public short? TimeDrift { get; set; }
        public string Pin { get; set; }
    }

    public class FidoToken
    {
        /// <summary>A TokenFidoType value.</summary>
        public int? Type { get; set; }
    }
}
