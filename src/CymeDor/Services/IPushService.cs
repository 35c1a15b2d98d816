/*
 * Declares the push calls. Send, cancel and the authentication check take the authenticated user,
 * while PushResponse takes only its request and no user argument.
 */
using CymeDor.Models;
using CymeDor.Models.Push;
using SolvoVex.Entity;

namespace CymeDor.Services;

public interface IPushService
{
    ApiResponse SendPushMessage(SendPushMessageRequest request, PartnerUser authenticatedUser);
    ApiResponse PushResponse(PushResponseRequest request);
    ApiResponse CancelPushMessage(CancelPushMessageRequest cancelPushMessage, PartnerUser authenticatedUser);
    ApiResponse IsUserAuthenticated(IsUserPushAuthenticatedRequest isUserPushAuthenticated, PartnerUser authenticatedUser);

}
