/*
 * Search criteria for a token: optional tenant, user and token id, plus serial number.
 */
namespace CymeDor.Models.Administration;

public class TokenFindRequest
{
    public string? PartnerDomain { get; set; }
    public string? Username { get; set; }
    public string? TokenId { get; set; }
    public string PSN { get; set; }
}
