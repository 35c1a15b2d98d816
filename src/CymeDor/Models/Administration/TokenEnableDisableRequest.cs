/*
 * Names the tenant, user and serial number of a token to enable or disable.
 */
namespace CymeDor.Models.Administration;

public class TokenEnableDisableRequest
{
    public string? PartnerDomain { get; set; }
    public string Username { get; set; }
    public string PSN { get; set; }
}
