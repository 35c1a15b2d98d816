/*
 * Declares UAF registration, which starts from a session token and finishes with the response. Two
 * deregistration calls take a single deregisterAaid or an array of them, and another call exposes
 * a SolvoVexContext.
 */
using CymeDor.FIDO.UAF;
using CymeDor.Models;
using SolvoVex.Context;
using SolvoVex.Entity;

namespace CymeDor.Services;

public interface IUafRegistrationService
{

    SolvoVexContext GetConstructorParameter();
    FidoServiceResponse InitializeRegistration(string sessionToken);
    FidoServiceResponse ProcessRegistration(RegistrationResponse response);
    FidoServiceResponse ConformanceDeregistration(PartnerUser user, string deregisterAaid, bool deregisterAll);
    FidoServiceResponse InitializeDeregistration(PartnerUser user, string[] deregisterAaid, bool deregisterAll);
}
