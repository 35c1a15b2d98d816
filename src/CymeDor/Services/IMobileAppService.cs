/*
 * Declares the mobile app token lifecycle calls: pre-provision, cancel pre-provision, provision,
 * update and remove. Each takes its own request type and an IP address and returns an ApiResponse.
 */
using CymeDor.Models;
using CymeDor.Models.MobileApp;

namespace CymeDor.Services;

public interface IMobileAppService
{
    ApiResponse TokenPreProvision(TokenPreProvisionRequest request, string ipAddress);
    ApiResponse TokenPreProvisionCancel(TokenPreProvisionCancelRequest request, string ipAddress);
    ApiResponse TokenProvision(TokenProvisionRequest request, string ipAddress);
    ApiResponse TokenUpdate(TokenUpdateRequest request, string ipAddress);
    ApiResponse TokenRemove(TokenRemoveRequest request, string ipAddress);
}
