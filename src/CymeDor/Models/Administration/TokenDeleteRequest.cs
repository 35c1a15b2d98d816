/*
 * Names a token to delete by serial number, with optional tenant and user.
 */
namespace CymeDor.Models.Administration;

public class TokenDeleteRequest
{
    public string? PartnerDomain { get; set; }
    public string? Username { get; set; }
    public string PSN { get; set; }
}
