/*
 * Creates, looks up, assigns, enables or disables, and deletes tenant devices ("tokens") for an
 * authenticated partner user, reading and writing through one EF Core context. Each public method
 * first resolves a target tenant id. That is the caller's own tenant, replaced by the tenant
 * matching PartnerDomain only when the caller has the "super admin" role. The methods then resolve
 * the named user within that tenant, load the device, check its partner and user ownership, and
 * only then change and save it. Outcomes come back as ApiResponse values, and the try blocks turn
 * any exception they catch into an error response carrying the exception's message.
 */
using Microsoft.EntityFrameworkCore;
using CymeDor.Constants;
using CymeDor.Models;
using CymeDor.Models.Administration;
using CymeDor.Utility;
using DalsaRo.Configuration;
using DalsaRo.Crypto;
using ElsaRix.JSON.Type;
using SolvoVex.Constant;
using SolvoVex.Context;
using SolvoVex.Entity;
using System.Linq;
using System.Net;

namespace CymeDor.Services;

/// <summary>
/// Calls share no per-call state: everything a call needs comes from its request, the caller object
/// and the database, and each method that writes ends with its own SaveChanges.
/// </summary>
public class AdminTokenService : IAdminTokenService
{
    /// <summary>
    /// All queries and saves of a call go through this one context, so the transaction opened in
    /// TokenDelete spans both of the SaveChanges calls made there.
    /// </summary>
    private readonly SolvoVexContext _dbContext;
    /// <summary>
    /// Used only to build a tenant's key management object from its PartnerSettings through
    /// KeyMangement.
    /// </summary>
    private readonly IAppSettings _config;

    /// <summary>
    /// Both dependencies are stored as given; no null check is made here.
    /// </summary>
    public AdminTokenService(SolvoVexContext dbContext, IAppSettings config)
    {
        _dbContext = dbContext;
        _config = config;
    }

    /// <summary>
    /// Creates a device for a user in the resolved tenant and returns it with freshly generated
    /// secrets. The checks run in a fixed order: tenant, then user, then printed serial number
    /// uniqueness. They sit outside the try, so an exception from them propagates to the caller
    /// instead of becoming the 500 response below.
    /// </summary>
    public ApiResponse TokenCreate(
        TokenCreateRequest request,
        PartnerUser authenticatedUser)
    {
        PartnerUser? partnerUser = null;
        // get tenant ID
        int tokenTenantId = authenticatedUser.Tenant!.Id;

        // For a caller without the role, PartnerDomain is ignored and the device always lands in
        // the caller's tenant; a super admin with a blank domain gets the same result.
        if (
            authenticatedUser.HasRole("super admin")
            && !string.IsNullOrWhiteSpace(request.PartnerDomain))
        {
            tokenTenantId = Partner
                .GetIdByDomainName(_dbContext, request.PartnerDomain);

            // A result of zero or below means no tenant matched the domain, and nothing has been
            // written yet.
            if (tokenTenantId <= 0)
            {
                return ApiResponse.BadRequest(
                    "Unknown tenant domain: '" + request.PartnerDomain + "'",
                    ResponseStatusCode.GeneralError);
            }
        }

        // find user
        if (!string.IsNullOrWhiteSpace(request.Username))
        {
            // The lookup is given tokenTenantId, so for a super admin who sets PartnerDomain the
            // name is resolved against that other tenant.
            partnerUser = PartnerUser.GetByUsernameOrOAuthToken(
                _dbContext,
                tokenTenantId,
                request.Username);

            if (partnerUser == null)
            {
                return ApiResponse.NotFound(
                    $"The specified user '{request.Username}' was not found.",
                    ResponseStatusCode.GeneralError);
            }
        }
        else
        {
            // Without a user name the token would go to the caller, who belongs to another tenant.
            if (tokenTenantId != authenticatedUser.Tenant!.Id)
            {
                return ApiResponse.BadRequest(
                    "A user name is required when creating a token for another tenant.",
                    ResponseStatusCode.GeneralError);
            }

            // Reaching this line means tokenTenantId equals the caller's tenant, so PartnerId and
            // the owner's tenant agree.
            partnerUser = authenticatedUser;
        }

        // check if psn exists
        if (Device.PrintedSerialNumberExists(_dbContext, request.PSN))
        {
            // The check runs on request.PSN even when it is blank; only the assignment below falls
            // back to a generated value for a blank PSN.
            return ApiResponse.BadRequest(
                $"A token with the printed serial number '{request.PSN}' already exists.",
                ResponseStatusCode.GeneralError);
        }

        // Everything from here on, including a missing master seed, a null nullable request field
        // hit by a cast, or a failed save, is reported as a 500 with the exception message.
        try
        {
            // add token
            int serialNumber = Device.GetNextSerialNumberForPartner(
                _dbContext,
                partnerUser.Tenant!);

            // PrintedSerialNumber is the request PSN when it is not blank, and otherwise is
            // generated from the owner tenant's prefix and serialNumber. OtpType comes from Fido
            // when present and from Oath otherwise, so one of the two must be supplied. The
            // Oath-only fields (window, drift, digits, PIN) fall back to defaults when Oath is
            // null. Counters start at "0" and are stored as text.
            var token = new Device
            {
                PartnerId = tokenTenantId,
                AssignedPartnerUserId = partnerUser.Id,
                DeviceType = (short)request.Type!,
                DeviceVersion = request.Version,
                Status = (short)request.Status!,
                ManufacturingDate = request.ManufactureDate,
                Manufacturer = request.Manufacturer,
                MobileTokenIssuerName = request.Issuer,
                SerialNumber = serialNumber,
                PrintedSerialNumber = !string.IsNullOrWhiteSpace(request.PSN) ? request.PSN : Device.GeneratePrintedSerialNumber(partnerUser.Tenant!.PrintedSerialNumberPrefix!, serialNumber),
                UniqueIdentifier = request.UniqueIdentifier,
                TokenAlias = request.Alias,
                OtpType = request.Fido != null ? (int)request.Fido.Type! : (int)request.Oath!.Type!,
                Usage = null,
                MobileUsageFlags = (int)request.MobileUsageFlags!,
                OtpWindowSize = request.Oath != null ? request.Oath.TimeStep : default,
                TimeDrift = request.Oath != null ? request.Oath.TimeDrift : default,
                NextCounter = "0",
                OtpLength = request.Oath != null ? request.Oath.Digits : default,
                StartingCounter = "0",
                Pin = request.Oath != null ? request.Oath.Pin : default,
                MaxUses = "9999999999",
                SecretKeyDerivationMethod = 0,
                SerialNumberDerivationMethod = 0
            };

            // encrypt token.SecretKey
            var partnerSettings = _dbContext.PartnerSettings!
                .FirstOrDefault(x => x.PartnerId == tokenTenantId)!;

            // km is built before the secrets are generated but is used only after the save, to
            // read SecretKey back.
            var km = partnerSettings.KeyMangement(_config);
            // Spaces are stripped so that a seed made only of spaces counts as unset; a null
            // MasterSeed throws here and also ends in the catch.
            string masterSeedStr = partnerUser.Tenant!.MasterSeed!.Replace(" ", "");

            if (string.IsNullOrWhiteSpace(masterSeedStr))
                throw new NullReferenceException("The tenant MasterSeed is not set.");

            // Three independent 20-byte random values, each stored as hex text.
            token.SecretKey = EncodedData.CreateRandom(20).HexString;
            token.SecretKeyChallengeClient = EncodedData.CreateRandom(20).HexString;
            token.SecretKeyChallengeServer = EncodedData.CreateRandom(20).HexString;
            // A 25-character generated password serves as the push provisioning token.
            token.PushProvisionToken = Password.GenerateStrongPassword(25, false);
            // The expiry is one year from the server's local time at creation.
            token.SecretKeyExpiration = DateTime.Now.AddYears(1);

            // Saving here, before SecretKey is overwritten below, means the database keeps the
            // value assigned above; the method does not save again, so the later change stays in
            // the returned object.
            _dbContext.Device!.Add(token);
            _dbContext.SaveChanges();

            // The response's SecretKey is the hex of what GetDecryptedSecretKeyEncodedBinaryData
            // returns when given the tenant's key management object.
            token.SecretKey = token.GetDecryptedSecretKeyEncodedBinaryData(km).HexString;

            // The whole Device entity, secrets included, is the response data.
            return ApiResponse.Created("Token successfully added.", token);
        }
        catch (Exception ex)
        {
            // return error
            return new ApiResponse
            {
                HttpStatusCode = System.Net.HttpStatusCode.InternalServerError,
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.GeneralError,
                    Message = "Error occurred while adding token. Error = " + ex.Message
                }
            };
        }
    }

    /// <summary>
    /// Looks up one device by TokenId or, when TokenId is empty, by printed serial number, and
    /// returns its response view. An assigned device is shown only to a request that names its
    /// owner. Username is optional here.
    /// </summary>
    public ApiResponse TokenFind(TokenFindRequest request, PartnerUser authenticatedUser)
    {
        PartnerUser? partnerUser = null;
        int tokenTenantId = authenticatedUser.Tenant!.Id;

        if (
            authenticatedUser.HasRole("super admin")
            && !string.IsNullOrWhiteSpace(request.PartnerDomain))
        {
            tokenTenantId = Partner
                .GetIdByDomainName(_dbContext, request.PartnerDomain);

            if (tokenTenantId <= 0)
            {
                return ApiResponse.BadRequest(
                    $"Unknown tenant domain '{request.PartnerDomain}'.",
                    ResponseStatusCode.GeneralError);
            }
        }

        try
        {
            Device? token = null;

            // find user
            if (!string.IsNullOrWhiteSpace(request.Username))
            {
                partnerUser = PartnerUser.GetByUsernameOrOAuthToken(_dbContext, tokenTenantId, request.Username);

                // A failed user lookup returns BadRequest here, whereas TokenCreate returns
                // NotFound.
                if (partnerUser == null)
                {
                    return ApiResponse.BadRequest(
                        $"The specified user '{request.Username}' was not found.",
                        ResponseStatusCode.GeneralError);
                }
            }

            // find token
            if (!string.IsNullOrEmpty(request.TokenId))
            {
                // TokenId takes precedence; PSN is used only when TokenId is null or empty, and is
                // then assumed to be non-null.
                token = Device
                    .GetByUniqueIdentifier(_dbContext, -1, request.TokenId);
            }
            else
            {
                token = Device
                    .GetByPrintedSerialNumber(_dbContext, request.PSN!);
            }

            if (token == null)
            {
                return ApiResponse.BadRequest(
                    $"Token {request.TokenId} not found",
                    ResponseStatusCode.GeneralError);
            }

            // For an assigned device the request must name a user, and that user must be the
            // owner. Example: for a device owned by user 7, a username resolving to id 7 returns
            // it, while one resolving to id 9 is refused. This path returns without reaching the
            // partner check below.
            if (token.AssignedPartnerUserId != null)
            {
                if (partnerUser == null)
                {
                    // The message names the serial number when TokenId is empty and the token id
                    // otherwise.
                    return ApiResponse.BadRequest(
                        $"Username not provided for " + (string.IsNullOrEmpty(request.TokenId) ? $"Serial number {request.PSN}" : $"Token {request.TokenId}"),
                        ResponseStatusCode.GeneralError);
                }
                else if (token.AssignedPartnerUserId != partnerUser.Id)
                {
                    return ApiResponse.BadRequest(
                        (string.IsNullOrEmpty(request.TokenId) ? $"Serial number {request.PSN}" : $"Token {request.TokenId}") + $" is not assigned to user {request.Username}",
                        ResponseStatusCode.GeneralError);
                }

                // get token
                var assignedToken = CommonUtility.GetTokenResponse(token, partnerUser);

                // return token
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.OK,
                    Data = assignedToken,
                    Status = new ResponseStatus
                    {
                        Code = ResponseStatusCode.Success,
                        Message = assignedToken == null ? "No data found" : string.Empty
                    }
                };
            }

            // For an unassigned device, a caller without the super admin role sees it only if it
            // belongs to the resolved tenant. PartnerId is nullable and compared with an int, so a
            // device with no partner also fails this test for such a caller.
            if (!authenticatedUser.HasRole("super admin") && token.PartnerId != tokenTenantId)
            {
                return ApiResponse.BadRequest(
                    (string.IsNullOrEmpty(request.TokenId) ? $"Serial number {request.PSN}" : $"Token {request.TokenId}") + $" is assigned to other partner",
                    ResponseStatusCode.GeneralError);
            }

            // Naming a user for an unassigned device is refused rather than ignored.
            if (!string.IsNullOrWhiteSpace(request.Username))
            {
                return ApiResponse.BadRequest(
                    (string.IsNullOrEmpty(request.TokenId) ? $"Serial number {request.PSN}" : $"Token {request.TokenId}") + $" is not assigned to user {request.Username}",
                    ResponseStatusCode.GeneralError);
            }

            // get token
            var availableToken = CommonUtility.GetTokenResponse(token, null);

            // The view is built with no user; a null view still returns OK, with "No data found"
            // as the message.
            return new ApiResponse
            {
                HttpStatusCode = HttpStatusCode.OK,
                Data = availableToken,
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.Success,
                    Message = availableToken == null ? "No data found" : string.Empty
                }
            };
        }
        catch (Exception ex)
        {
            // Exceptions here, including ones from GetTokenResponse, come back through BadRequest
            // with the message prefixed by "ERROR: ".
            return ApiResponse.BadRequest(
                "ERROR: " + ex.Message,
                ResponseStatusCode.GeneralError);
        }
    }

    /// <summary>
    /// Binds a device to, or releases it from, a named user of the resolved tenant, with isAssign
    /// choosing the direction. Unlike TokenCreate and TokenFind, the whole body, tenant resolution
    /// included, sits inside the try.
    /// </summary>
    public ApiResponse TokenAssignUnassign(
        TokenAssignUnassignRequest request,
        PartnerUser authenticatedUser,
        bool isAssign)
    {
        try
        {
            PartnerUser? partnerUser = null;

            // get tenant ID from token
            int tokenTenantId = authenticatedUser.Tenant!.Id;

            if (
                authenticatedUser.HasRole("super admin")
                && !string.IsNullOrWhiteSpace(request.PartnerDomain))
            {
                tokenTenantId = Partner
                    .GetIdByDomainName(_dbContext, request.PartnerDomain);

                if (tokenTenantId <= 0)
                {
                    return ApiResponse.BadRequest(
                        $"Unknown tenant domain '{request.PartnerDomain}'.",
                        ResponseStatusCode.GeneralError);
                }
            }

            // find user
            partnerUser = PartnerUser.GetByUsernameOrOAuthToken(
                _dbContext,
                tokenTenantId,
                request.Username!);

            // Username is required here: it is passed with the null-forgiving operator, and a
            // failed lookup ends the call.
            if (partnerUser == null)
            {
                return ApiResponse.BadRequest(
                    $"The specified user '{request.Username}' was not found.",
                    ResponseStatusCode.GeneralError);
            }

            // get partner settings
            var partnerSettings = _dbContext.PartnerSettings!
                .FirstOrDefault(x => x.PartnerId == tokenTenantId);

            // A tenant without PartnerSettings is refused here, before the device is loaded.
            if (partnerSettings == null)
            {
                return ApiResponse.BadRequest(
                    "Partner configuration not found.",
                    ResponseStatusCode.GeneralError);
            }

            var km = partnerSettings.KeyMangement(_config);

            // find token
            var token = Device
                .GetByPrintedSerialNumber(_dbContext, request.PSN!);

            if (token == null)
            {
                return ApiResponse.BadRequest(
                    $"Device with serial number {request.PSN} not found",
                    ResponseStatusCode.GeneralError);
            }

            // The partner check passes when the device has no partner, belongs to the resolved
            // tenant, or the caller is a super admin. Example: for a device of tenant 3 and a
            // caller of tenant 5 without the role, the request is refused.
            if (token.PartnerId != null && token.PartnerId != tokenTenantId && !authenticatedUser.HasRole("super admin"))
            {
                return ApiResponse.BadRequest(
                    $"Device with serial number {request.PSN} is assigned to different partner",
                    ResponseStatusCode.GeneralError);
            }

            // Assigning to the current owner again passes, while taking a device from another user
            // needs Force. A successful assign also moves the device into the resolved tenant and
            // enables it, so a disabled device comes back enabled.
            if (isAssign)
            {
                // Assign token
                if (
                    token.AssignedPartnerUserId != null
                    && !request.Force
                    && token.AssignedPartnerUserId != partnerUser.Id)
                {
                    return ApiResponse.BadRequest(
                        $"Serial number {request.PSN} is already in use",
                        ResponseStatusCode.GeneralError);
                }

                // PartnerId is overwritten, so a super admin, who skips the partner check above,
                // can move another tenant's device into tokenTenantId.
                token.PartnerId = tokenTenantId;
                token.AssignedPartnerUserId = partnerUser.Id;
                token.Status = DeviceEnabledStatus.Enabled;
            }
            else
            {
                // Unassign token
                if (token.AssignedPartnerUserId == null || token.AssignedPartnerUserId != partnerUser.Id)
                {
                    return ApiResponse.BadRequest(
                        $"Serial number {request.PSN} is not assigned to user {request.Username}",
                        ResponseStatusCode.GeneralError);
                }

                // Only the user link is cleared; PartnerId and Status keep their values, so the
                // device stays in its tenant with its current status.
                token.AssignedPartnerUserId = null;
            }

            // Update marks the device as modified before the single save.
            _dbContext.Device!.Update(token);
            _dbContext.SaveChanges();

            return new ApiResponse
            {
                HttpStatusCode = System.Net.HttpStatusCode.OK,
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.Success,
                    Message = isAssign ?
                        $"Device {request.PSN} successfully assigned to user {request.Username}" :
                        $"Device {request.PSN} successfully removed from user {request.Username}"
                }
            };
        }
        catch (Exception ex)
        {
            // Any exception from the lookups or the save ends here as BadRequest with the "ERROR:
            // " prefix.
            return ApiResponse.BadRequest(
                "ERROR: " + ex.Message,
                ResponseStatusCode.GeneralError);
        }
    }

    /// <summary>
    /// Sets a device's Status to enabled or disabled according to isEnable, for a named user. It
    /// runs the same tenant, user, settings and partner checks as assignment, in the same order.
    /// </summary>
    public ApiResponse TokenEnableDisable(
        TokenEnableDisableRequest request,
        PartnerUser authenticatedUser,
        bool isEnable)
    {
        try
        {
            PartnerUser? partnerUser = null;

            // get tenant ID from token
            int tokenTenantId = authenticatedUser.Tenant!.Id;

            if (
                authenticatedUser.HasRole("super admin")
                && !string.IsNullOrWhiteSpace(request.PartnerDomain))
            {
                tokenTenantId = Partner
                    .GetIdByDomainName(_dbContext, request.PartnerDomain);

                if (tokenTenantId <= 0)
                {
                    return ApiResponse.BadRequest(
                        $"Unknown tenant domain '{request.PartnerDomain}'.",
                        ResponseStatusCode.GeneralError);
                }
            }
            // find user
            partnerUser = PartnerUser.GetByUsernameOrOAuthToken(
                _dbContext,
                tokenTenantId,
                request.Username!);

            if (partnerUser == null)
            {
                return ApiResponse.BadRequest(
                    $"The specified user '{request.Username}' was not found.",
                    ResponseStatusCode.GeneralError);
            }

            // get partner settings
            var partnerSettings = _dbContext.PartnerSettings!
                .FirstOrDefault(x => x.PartnerId == tokenTenantId);

            if (partnerSettings == null)
            {
                return ApiResponse.BadRequest(
                    "Partner configuration not found.",
                    ResponseStatusCode.GeneralError);
            }

            var km = partnerSettings.KeyMangement(_config);

            // find token
            var token = Device
                .GetByPrintedSerialNumber(_dbContext, request.PSN!);

            if (token == null)
            {
                return ApiResponse.BadRequest(
                    $"Device with serial number {request.PSN} not found",
                    ResponseStatusCode.GeneralError);
            }

            if (token.PartnerId != null && token.PartnerId != tokenTenantId && !authenticatedUser.HasRole("super admin"))
            {
                return ApiResponse.BadRequest(
                    $"Device with serial number {request.PSN} is assigned to different partner",
                    ResponseStatusCode.GeneralError);
            }

            // The device must be unassigned or owned by the named user. An unassigned device can
            // therefore be switched by naming any user of the tenant, and its assignment is left
            // as it was.
            if (token.AssignedPartnerUserId != null && token.AssignedPartnerUserId != partnerUser.Id)
            {
                return ApiResponse.BadRequest(
                    $"Serial number {request.PSN} is already in use",
                    ResponseStatusCode.GeneralError);
            }

            // Only Status changes; the partner and user links are untouched.
            token.Status = isEnable ? DeviceEnabledStatus.Enabled : DeviceEnabledStatus.Disabled;

            _dbContext.Device!.Update(token);
            _dbContext.SaveChanges();

            return new ApiResponse
            {
                HttpStatusCode = System.Net.HttpStatusCode.OK,
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.Success,
                    Message = isEnable ?
                        $"Device {request.PSN} successfully enabled for user {request.Username}" :
                        $"Device {request.PSN} successfully disabled for user {request.Username}"
                }
            };
        }
        catch (Exception ex)
        {
            return ApiResponse.BadRequest(
                "ERROR: " + ex.Message,
                ResponseStatusCode.GeneralError);
        }
    }

    /// <summary>
    /// Removes a device and its push notification record inside one database transaction. Username
    /// is optional and defaults to the caller, which matters only when the device is assigned.
    /// </summary>
    public ApiResponse TokenDelete(
        TokenDeleteRequest request,
        PartnerUser authenticatedUser)
    {
        try
        {
            PartnerUser? partnerUser = null;

            // get tenant ID from token
            int tokenTenantId = authenticatedUser.Tenant!.Id;

            if (
                authenticatedUser.HasRole("super admin")
                && !string.IsNullOrWhiteSpace(request.PartnerDomain))
            {
                tokenTenantId = Partner
                    .GetIdByDomainName(_dbContext, request.PartnerDomain);

                if (tokenTenantId <= 0)
                {
                    return ApiResponse.BadRequest(
                        $"Unknown tenant domain '{request.PartnerDomain}'.",
                        ResponseStatusCode.GeneralError);
                }
            }

            // find user
            if (!string.IsNullOrWhiteSpace(request.Username))
            {
                partnerUser = PartnerUser.GetByUsernameOrOAuthToken(
                    _dbContext,
                    tokenTenantId,
                    request.Username);

                if (partnerUser == null)
                {
                    return ApiResponse.BadRequest(
                        $"The specified user '{request.Username}' was not found.",
                        ResponseStatusCode.GeneralError);
                }
            }
            else
            {
                // With no username, the caller is the owner that the device is compared against.
                partnerUser = authenticatedUser;
            }

            // get partner settings
            var partnerSettings = _dbContext.PartnerSettings!
                .FirstOrDefault(x => x.PartnerId == tokenTenantId);

            if (partnerSettings == null)
            {
                return ApiResponse.BadRequest(
                    "Partner configuration not found.",
                    ResponseStatusCode.GeneralError);
            }

            var km = partnerSettings.KeyMangement(_config);

            // find token
            var token = Device
                .GetByPrintedSerialNumber(_dbContext, request.PSN!);

            if (token == null)
            {
                return ApiResponse.BadRequest(
                    $"Token {request.PSN} not found.",
                    ResponseStatusCode.GeneralError);
            }

            // only verify partner when token is currently assigned to a partner
            if (token.PartnerId != null)
            {
                // A super admin gets no exemption here: the device's partner must equal
                // tokenTenantId, so deleting another tenant's device requires PartnerDomain set to
                // that tenant.
                if (token.PartnerId != tokenTenantId)
                {
                    return ApiResponse.BadRequest(
                        $"Partner serial number {request.PSN} is assigned to different partner",
                        ResponseStatusCode.GeneralError);
                }

                // This owner check sits inside the partner block, so it runs only for devices that
                // carry a partner.
                if (token.AssignedPartnerUserId != null && token.AssignedPartnerUserId != partnerUser.Id)
                {
                    return ApiResponse.BadRequest(
                        $"Deleting token failed. Token {request.PSN} is assigned to different user",
                        ResponseStatusCode.GeneralError);
                }
            }

            // disallow deleting a token that's unassigned but caller requested a specific user
            if (token.AssignedPartnerUserId == null && !string.IsNullOrWhiteSpace(request.Username))
            {
                return ApiResponse.BadRequest(
                    $"Specified token {request.PSN} is not assigned to user '{request.Username}'.",
                    ResponseStatusCode.GeneralError);
            }

            // delete token
            var transaction = _dbContext!.Database.BeginTransaction();

            // Both removals and their SaveChanges calls run inside the transaction, so a failure
            // in the second removal rolls back the first. token.Id is read after Remove, from the
            // in-memory entity.
            try
            {
                _dbContext.Device!.Remove(token);
                _dbContext.SaveChanges();

                // delete mobile notification
                MobilePushNotification? mobilePushNotification = MobilePushNotification
                    .GetByDeviceId(_dbContext, token.Id);

                // A device without a notification record is deleted just the same.
                if (mobilePushNotification != null)
                {
                    _dbContext.Remove(mobilePushNotification);
                    _dbContext.SaveChanges();
                }
            }
            catch (Exception ex2)
            {
                // The rollback leads straight to an error response here, and the outer catch is
                // not reached.
                transaction.Rollback();

                return ApiResponse.BadRequest(
                    "Error occurred while deleting token.Error = " + ex2.Message,
                    ResponseStatusCode.GeneralError);
            }

            // Commit sits outside the inner try, so a failing commit is reported by the outer
            // catch instead.
            transaction.Commit();

            return new ApiResponse
            {
                HttpStatusCode = System.Net.HttpStatusCode.OK,
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.Success,
                    Message = $"Token {request.PSN} deleted successfully."
                }
            };
        }
        catch (Exception ex)
        {
            // Failures before the transaction, such as lookup exceptions, are reported here with
            // their exception message.
            return ApiResponse.BadRequest(
                "Error occurred while deleting token. Error = " + ex.Message,
                ResponseStatusCode.GeneralError);
        }
    }
}
