/*
 * Declares the user administration calls: create, delete, find, update and two password changes.
 * Each takes a typed request and the authenticated partner user and returns an ApiResponse.
 */
using CymeDor.Models;
using CymeDor.Models.Administration;
using SolvoVex.Entity;

namespace CymeDor.Services;

public interface IAdminUserService
{
    ApiResponse UserCreate(UserCreateRequest request, PartnerUser authenticatedUser);

    ApiResponse UserDelete(UserDeleteRequest request, PartnerUser authenticatedUser);

    /// <summary>
    /// The list flag defaults to false, so callers that pass only the request and user get the
    /// non-list form.
    /// </summary>
    ApiResponse UserFind(UserFindRequest request, PartnerUser authenticatedUser, bool list = false);


    ApiResponse UserUpdate(UserUpdateRequest request, PartnerUser authenticatedUser);

    ApiResponse UserChangePassword(UserChangePasswordRequest request, PartnerUser authenticatedUser);

    ApiResponse UserPasswordRecoveryChangePassword(UserPasswordRecoveryChangePasswordRequest request, PartnerUser authenticatedUser);

}
