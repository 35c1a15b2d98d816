/*
 * Declares the two FIDO2 authentication steps. Initialization takes the tenant and user;
 * processing takes the returned credential plus an optional IP address, session type and tenant.
 */
using CymeDor.FIDO.FIDO2;
using CymeDor.Models;
using SolvoVex.Entity;

namespace CymeDor.Services;

public interface IFido2AuthenticationService
{
    FidoServiceResponse InitializeAuthentication(ServerPublicKeyCredentialGetOptionsRequest request, Partner tenant, PartnerUser user);
    FidoServiceResponse ProcessAuthentication(ServerPublicKeyCredential credential, string? ipAddress = null, string? sessionType = "legacy", Partner? apiKeyTenant = null);
}
