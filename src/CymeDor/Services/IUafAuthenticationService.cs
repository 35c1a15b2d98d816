/*
 * Declares the UAF transaction pair: start one for a tenant with optional content, then process
 * the response.
 */
using CymeDor.FIDO.UAF;
using CymeDor.Models;
using SolvoVex.Entity;

namespace CymeDor.Services;

public interface IUafAuthenticationService
{

    FidoServiceResponse InitializeTransaction(Partner tenant, string? transactionContent = null);
    FidoServiceResponse ProcessTransaction(AuthenticationResponse response, string ipAddress);
}
