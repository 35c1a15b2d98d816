/*
 * Declares OTP request, validation, activation and sync. Request and validation are scoped to a
 * tenant, while activation and sync take the authenticated user and the client IP.
 */
using CymeDor.Models;
using CymeDor.Models.Otp;
using SolvoVex.Entity;

namespace CymeDor.Services;

public interface IOtpService
{
     ApiResponse OtpRequest(string deliveryMethod, SendOtpRequest request, Partner tenant);
     ApiResponse OtpValidate(ValidateOtpRequest request, Partner tenant, int offlineCodeCount = 0);
     ApiResponse OtpActivate(ActivateOtpRequest request, PartnerUser authenticatedUser, string clientIpAddress);
     /// <summary>
     /// Sync takes the same request type as activation.
     /// </summary>
     ApiResponse OtpSync(ActivateOtpRequest request, PartnerUser authenticatedUser, string clientIpAddress);
}
