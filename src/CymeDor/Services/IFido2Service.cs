/*
 * Declares processing of FIDO2 assertion and attestation responses. The assertion call has an
 * optional IP, a session type that defaults to "legacy", and a tenant.
 */
using CymeDor.FIDO.FIDO2;
using CymeDor.Models;
using SolvoVex.Entity;

namespace CymeDor.Services;

public interface IFido2Service
{
    FidoServiceResponse ProcessAssertionResponse(ServerPublicKeyCredential credential, string ipAddress = null, string sessionType = "legacy", Partner apiKeyTenant = null);
    FidoServiceResponse ProcessAttestationResponse(ServerAuthenticatorAttestationResponse response, string ipAddress);
}
