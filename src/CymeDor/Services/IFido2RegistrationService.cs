/*
 * Declares FIDO2 registration in two calls: one starts it for a user, the other processes the
 * returned credential with an IP address.
 */
using CymeDor.FIDO.FIDO2;
using CymeDor.Models;
using SolvoVex.Entity;

namespace CymeDor.Services;

public interface IFido2RegistrationService
{
    FidoServiceResponse InitializeRegistration(ServerPublicKeyCredentialCreationOptionsRequest request, PartnerUser user);
    FidoServiceResponse ProcessRegistration(ServerPublicKeyCredential credential, string ipAddress);
}
