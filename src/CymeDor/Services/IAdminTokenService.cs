/*
 * Declares the admin token operations. Each takes a typed request and the authenticated partner
 * user and returns an ApiResponse. The assign and enable calls also take a bool that picks one of
 * two opposite actions in the same method.
 */
using CymeDor.Models;
using CymeDor.Models.Administration;
using SolvoVex.Entity;

namespace CymeDor.Services;

public interface IAdminTokenService
{
    ApiResponse TokenCreate(TokenCreateRequest request, PartnerUser authenticatedUser);
    ApiResponse TokenAssignUnassign(TokenAssignUnassignRequest request, PartnerUser authenticatedUser, bool isAssign);
    ApiResponse TokenFind(TokenFindRequest request, PartnerUser authenticatedUser);
    ApiResponse TokenDelete(TokenDeleteRequest request, PartnerUser authenticatedUser);
    ApiResponse TokenEnableDisable(TokenEnableDisableRequest request, PartnerUser authenticatedUser, bool isEnable);
}
