/*
 * Handles administrative work on tenant user accounts: creating, searching, updating, changing
 * passwords, password recovery and deleting. Most methods first pick the target tenant: by default
 * it is the caller's own tenant, and a "super admin" caller can switch to another tenant by naming
 * its domain. They then load or build a PartnerUser through static helpers and work through the
 * single injected database context. Passwords pass through the tenant's key management provider:
 * they are encrypted before they are stored, and in UserUpdate they are also decrypted to compare
 * formats. Writes that must succeed together with a later step (token creation or sending a
 * notification email) run inside an explicit transaction, which is rolled back when that step
 * fails. Failures are mostly returned as ApiResponse objects that carry an HTTP status and a
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CymeDor.Models;
using CymeDor.Models.Administration;
using CymeDor.Utility;
using DalsaRo.Configuration;
using DalsaRo.Crypto;
using SolvoVex.Constant;
using SolvoVex.Entity;
using PartnerSettings = SolvoVex.Entity.PartnerSettings;

namespace CymeDor.Services
{
    /// <summary>
    /// Holds no state of its own beyond three injected dependencies. Every query, save and
    /// transaction goes through the one shared context, so entities loaded or staged in one call
    /// share that context's change tracker.
    /// </summary>
    public class AdminUserService : IAdminUserService
    {
        /// <summary>
        /// Used only by UserCreate, to create each OATH token listed in the request while the
        /// user-creation transaction is still open.
        /// </summary>
        private readonly IAdminTokenService _adminTokenService;
        /// <summary>
        /// The data context behind every lookup, insert, update and delete here. Transactions are
        /// begun on its Database property, so saves made through it between BeginTransaction and
        /// Commit are undone together on Rollback.
        /// </summary>
        private readonly SolvoVex.Context.SolvoVexContext _dbContext;
        /// <summary>
        /// Application settings read for the license check, key management selection, the SSO-name
        /// login flag, the PIN rules for password change and the default sender name and address
        /// for emails.
        /// </summary>
        private readonly IAppSettings _config;

        public AdminUserService(IAdminTokenService adminTokenService, SolvoVex.Context.SolvoVexContext dbContext, IAppSettings config)
        {
            _adminTokenService = adminTokenService;
            _dbContext = dbContext;
            _config = config;
        }

        /// <summary>
        /// Creates a user in four stages. It rejects the request early when the license is invalid,
        /// the tenant is unknown, the user limit is reached or the name is taken. It then opens a
        /// transaction and inserts the user, an SSO activation row, an optional group membership,
        /// an audit record and any requested OATH tokens. It commits only after every token
        /// succeeds and returns Created with the new user id.
        /// </summary>
        public ApiResponse UserCreate(UserCreateRequest request, PartnerUser authenticatedUser)
        {
            // The license is checked before anything else, and an invalid license is reported as
            // 500, not as a client error.
            MfaServerLicense mfaServerLicense = MfaServerLicense.Instance(_config);
            if (!mfaServerLicense.IsValid())
            {
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.InternalServerError,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.GeneralError,
                        Message = "The license is invalid."
                    }
                };
            }

            // Tenant.Id is nullable, and .Value is read on it unconditionally further down, so the
            // caller's tenant must have an id, or a super admin must supply a valid PartnerDomain.
            int? tenantId = authenticatedUser.Tenant.Id;

            // Only a super admin can redirect the new user to another tenant. For any other role,
            // PartnerDomain is ignored and the user lands in the caller's own tenant with no
            // error.
            if (authenticatedUser.HasRole("super admin"))
            {
                if (!string.IsNullOrWhiteSpace(request.PartnerDomain))
                {
                    tenantId = Partner.GetIdByDomainName(_dbContext, request.PartnerDomain);

                    // A looked-up id of zero or below is treated as an unknown domain and returns
                    // 400 before any database write.
                    if (tenantId <= 0)
                    {
                        return new ApiResponse
                        {
                            HttpStatusCode = HttpStatusCode.BadRequest,
                            Status = new ResponseStatus
                            {
                                Code = Constants.ResponseStatusCode.GeneralError,
                                Message = $"Unknown tenant domain '{request.PartnerDomain}'."
                            }
                        };
                    }
                }
            }

            // The limit check receives the resolved tenant id, so a super admin creating a user in
            // another tenant is checked against that tenant's id.
            if (!mfaServerLicense.IsWithinMaxUserLimit(_dbContext, tenantId.Value))
            {
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.InternalServerError,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.GeneralError,
                        Message = "Maximum number of users exceeded."
                    }
                };
            }
            // Usernames only need to be unique within the resolved tenant, because the check is
            // scoped by tenantId.
            if (PartnerUser.UsernameExists(_dbContext, tenantId.Value, request.Username))
            {
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.BadRequest,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.InvalidPartnerUserLogin,
                        Message = $"The username {request.Username} already exists."
                    }
                };
            }
            // When the server allows login by SSO name, the requested SsoIdentity must also not
            // match any existing username in the tenant. A null Server section skips this check
            // entirely.
            if (_config.Server != null && _config.Server.AllowLoginSsoName && PartnerUser.UsernameExists(_dbContext, tenantId.Value, request.SsoIdentity))
            {
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.BadRequest,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.InvalidPartnerUserLogin,
                        Message = $"The username {request.SsoIdentity} already exists."
                    }
                };
            }
            // The transaction opens only after all the read-only validation, so the early
            // rejections above need no rollback. Every failure path from here on must roll back.
            var transaction = _dbContext.Database.BeginTransaction();
            try
            {
                // The OrDefault variant falls back to configuration when the tenant has no
                // settings row, so creation does not fail for a tenant without its own settings;
                // UserUpdate uses GetByPartnerId instead and fails.
                PartnerSettings partnerSettings = PartnerSettings.GetByPartnerIdOrDefault(_dbContext, tenantId.Value, _config);
                // LoginPassword first holds the raw request password, but it is replaced by the
                // key-managed value further down before the entity is added to the context.
                PartnerUser userToAdd = new PartnerUser()
                {
                    FirstName = request.FirstName,
                    LastName = request.LastName,
                    CellPhone = request.MobileNumber,
                    CreatedDate = DateTime.Now,
                    DisabledDate = null,
                    Email = request.Email,
                    PartnerId = tenantId.Value,
                    LoginName = request.Username,
                    LoginPassword = request.Password
                };
                // SetRole returns null on success and a reason string on refusal. It receives the
                // caller, so whether a role may be granted can depend on who is asking. A refusal
                // maps to 403.
                string failureReason = userToAdd.SetRole(request.Role, authenticatedUser);
                if (failureReason != null)
                {
                    // Nothing has been written yet, so rolling back here only releases the
                    // transaction before it is disposed and the method returns.
                    transaction.Rollback();
                    transaction.Dispose();
                    return new ApiResponse
                    {
                        HttpStatusCode = HttpStatusCode.Forbidden,
                        Status = new ResponseStatus
                        {
                            Code = Constants.ResponseStatusCode.GeneralError,
                            Message = failureReason
                        }
                    };
                }

                // Turns a null password into an empty string, so the encryption calls below always
                // receive a non-null input.
                string pwd = string.IsNullOrEmpty(request.Password) ? string.Empty : request.Password;

                // The provider comes from the tenant settings combined with the app configuration.
                // The same provider choice must be used again when this value is later decrypted
                // in UserUpdate.
                KeyManagement keyMangement = partnerSettings.KeyMangement(_config);

                // None stores the password as given. The local provider encrypts in-process. Every
                // other listed provider goes through the remote encryption call. Both encrypting
                // paths return Base64 text. An unlisted provider throws, which the outer catch
                // turns into the generic "Enrolling user failed." response.
                switch (keyMangement.KeyMgmtProvider)
                {
                    case KeyManagement.KeyManagementProvider.None:
                        break;
                    case KeyManagement.KeyManagementProvider.SyleLioLocal:
                        pwd = keyMangement.LocalEncVariableStringDataToBase64(pwd);
                        break;
                    case KeyManagement.KeyManagementProvider.SyleLio:
                    case KeyManagement.KeyManagementProvider.SafeNet:
                    case KeyManagement.KeyManagementProvider.FutureEx:
                    case KeyManagement.KeyManagementProvider.nCipher:
                    case KeyManagement.KeyManagementProvider.Townsend:
                    case KeyManagement.KeyManagementProvider.CloudHsm:
                    case KeyManagement.KeyManagementProvider.Kms:
                        pwd = keyMangement.RemoteEncVariableStringDataToBase64(pwd);
                        break;
                    default:
                        transaction.Rollback();
                        transaction.Dispose();
                        throw new ArgumentException($"Invalid KeyMgmtProvider: {keyMangement.KeyMgmtProvider}");
                }

                userToAdd.LoginPassword = pwd;
                // This first SaveChanges inserts the user so that userToAdd.Id is populated. The
                // SSO activation row and the group membership below both reference that Id.
                _dbContext.PartnerUser.Add(userToAdd);
                _dbContext.SaveChanges();

                PartnerUserSsoactivation ssoNameEntry = new PartnerUserSsoactivation();
                // Falls back to the username when SsoIdentity is null or empty; otherwise the
                // identity is trimmed. Example: " jdoe " becomes "jdoe", while a whitespace-only
                // value such as "  " is not empty and trims to "".
                ssoNameEntry.SsoName = string.IsNullOrEmpty(request.SsoIdentity) ? request.Username : request.SsoIdentity.Trim();
                ssoNameEntry.PartnerUserId = userToAdd.Id;
                ssoNameEntry.PartnerId = userToAdd.PartnerId;
                // Each activation row gets a fresh identifier from
                // Password.GenerateUniqueIdentifier. The second SaveChanges writes the row inside
                // the same transaction.
                ssoNameEntry.UniqueId = Password.GenerateUniqueIdentifier();
                _dbContext.PartnerUserSsoactivation.Add(ssoNameEntry);
                _dbContext.SaveChanges();
                // Group membership is optional. A group name that does not exist in the tenant
                // rolls back the whole creation, including the user already saved, and returns
                // 500.
                if (!string.IsNullOrEmpty(request.GroupName))
                {
                    PartnerGroups group = PartnerGroups.FindGroupByGroupName(_dbContext, tenantId.Value, request.GroupName);
                    if (group != null)
                    {
                        PartnerGroupsUser partnerGroupsUser = new PartnerGroupsUser
                        {
                            PartnerId = tenantId.Value,
                            GroupId = group.Id,
                            PartnerUserId = userToAdd.Id
                        };
                        // Add only stages the membership in the change tracker. It is written when
                        // the shared context is next saved before Commit.
                        try
                        {
                            _dbContext.PartnerGroupsUser.Add(partnerGroupsUser);
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            return new ApiResponse
                            {
                                HttpStatusCode = HttpStatusCode.InternalServerError,
                                Status = new ResponseStatus
                                {
                                    Code = Constants.ResponseStatusCode.GeneralError,
                                    Message = $"Error adding group {request.GroupName}. Error = {ex.Message}"
                                }
                            };
                        }
                    }
                    else
                    {
                        // Rolling back here also removes the user and SSO rows saved earlier in
                        // this transaction.
                        transaction.Rollback();
                        return new ApiResponse
                        {
                            HttpStatusCode = HttpStatusCode.InternalServerError,
                            Status = new ResponseStatus
                            {
                                Code = Constants.ResponseStatusCode.GeneralError,
                                Message = $"Error adding group {request.GroupName}. Group does not exist."
                            }
                        };
                    }
                }
                // The audit record is attributed to the calling admin through the constructor
                // argument. Its numeric fields are passed through unchanged.
                PartnerUserAudit audit = new PartnerUserAudit(authenticatedUser)
                {
                    Type = 2,
                    Action = 6,
                    Severity = 1,
                    ResultCode = 0,
                    Result = $"User '{request.Username}' successfully enrolled."
                };

                // Log.Audit receives the same context, so the audit entry it writes falls inside
                // the open transaction and is undone if a token creation below fails.
                Log.Audit(_dbContext, audit, "UserCreate", 255);

                // Tokens are created only after the user row exists, because each one is tied to
                // the new user by name. Entries with a null Oath section are skipped without
                // error.
                if (request.Tokens != null && request.Tokens.Count > 0)
                {
                    //add tokens
                    foreach (var token in request.Tokens)
                    {
                        if (token.Oath != null)
                        {
                            try
                            {
                                // Missing token fields are filled in from the request, so each
                                // token defaults to the new user and to the same PartnerDomain
                                // that chose the tenant above.
                                if (string.IsNullOrWhiteSpace(token.Username))
                                {
                                    token.Username = request.Username;
                                }
                                if (string.IsNullOrWhiteSpace(token.PartnerDomain))
                                {
                                    token.PartnerDomain = request.PartnerDomain;
                                }

                                // Any non-zero status code from the token service aborts the whole
                                // creation. The transaction is rolled back and the token service's
                                // own response is returned unchanged.
                                var resp = _adminTokenService.TokenCreate(token, authenticatedUser);
                                if (resp.Status.Code != 0)
                                {
                                    transaction.Rollback();
                                    return resp;
                                }
                            }
                            catch (Exception)
                            {
                                // An exception thrown while creating a token is reported with a
                                // generic message; the exception text is not included.
                                transaction.Rollback();
                                return new ApiResponse
                                {
                                    HttpStatusCode = HttpStatusCode.InternalServerError,
                                    Status = new ResponseStatus
                                    {
                                        Code = Constants.ResponseStatusCode.GeneralError,
                                        Message = $"Error occurred while adding token for tenant user {request.Username}."
                                    }
                                };
                            }
                        }
                    }

                }
                // The commit happens only after every step, including all tokens, has succeeded.
                transaction.Commit();

                // The id is turned into text and parsed back as a JSON token, so it appears as a
                // number. Example: Id 42 gives {"userId": 42}.
                return ApiResponse.Created("User added successfully",
                                                new Newtonsoft.Json.Linq.JObject {
                                                    { "userId", Newtonsoft.Json.Linq.JToken.Parse(userToAdd.Id.ToString()) }
                                                });
            }
            catch (Exception)
            {
                // Any unexpected exception inside the transaction rolls back everything written so
                // far and returns a generic 500 without the exception text.
                transaction.Rollback();
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.InternalServerError,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.GeneralError,
                        Message = "Enrolling user failed."
                    }
                };
            }
        }
        /// <summary>
        /// Searches users only in the caller's own tenant (there is no super admin override here).
        /// Each match is mapped to a FindUserResponse that includes its tokens. The userList flag
        /// skips filter validation so that a list call with no filter can match everything.
        /// </summary>
        public ApiResponse UserFind(UserFindRequest request, PartnerUser authenticatedUser, bool userList = false)
        {
            int? tenantId = authenticatedUser.Tenant.Id;
            if (!userList) // do not validate if GetUserLists is calling find users API.
            {
                // On direct calls a filter is required and may not contain '%'. As a result, only
                // the list path (userList true) can reach the match-all "%" pattern set just
                // below.
                if (string.IsNullOrEmpty(request.QueryFilter) || request.QueryFilter.Contains("%"))
                {
                    return new ApiResponse
                    {
                        HttpStatusCode = HttpStatusCode.BadRequest,
                        Status = new ResponseStatus
                        {
                            Code = Constants.ResponseStatusCode.GeneralError,
                            Message = "Missing query filter or invalid wildcard."
                        }
                    };
                }
            }
            // Example: with userList true and QueryFilter null, the pattern becomes "%". With
            // userList true, a filter that contains '%' is passed through as is.
            string queryFilter = string.IsNullOrEmpty(request.QueryFilter) ? "%" : request.QueryFilter;
            // QueryFilterBy is optional. When given, it must equal the email or username filter
            // constant, ignoring case. A null or empty value is passed on to GetUserList
            // unchanged.
            if (!string.IsNullOrEmpty(request.QueryFilterBy) &&
                    !request.QueryFilterBy.Equals(PartnerUser.FilterTypeEmail, StringComparison.OrdinalIgnoreCase) &&
                    !request.QueryFilterBy.Equals(PartnerUser.FilterTypeUsername, StringComparison.OrdinalIgnoreCase))
            {
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.BadRequest,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.GeneralError,
                        Message = "Invalid query filter type."
                    }
                };
            }
            try
            {
                List<FindUserResponse> findUserResponses = new List<FindUserResponse>();
                var users = PartnerUser.GetUserList(_dbContext, tenantId.Value, queryFilter, request.QueryFilterBy);
                // UserStatus is 1 when DisabledDate is set and 0 otherwise, which matches the flag
                // UserUpdate writes. Each token's Status must have a value, because .Value is
                // read; a null makes the whole call return 500.
                findUserResponses = users.Select(x => new FindUserResponse
                {
                    FirstName = x.FirstName,
                    LastName = x.LastName,
                    Username = x.LoginName,
                    Mobile = x.CellPhone,
                    UserStatus = x.DisabledDate != null ? 1 : 0,
                    Email = x.Email,
                    Tokens = x.TokenList.Select(y => new UserTokens
                    {
                        Psn = y.PrintedSerialNumber,
                        DeviceStatus = y.Status.Value,
                        OtpType = y.OtpType,
                        DeviceType = y.DeviceType
                    }).ToList()
                }).ToList();

                FindUsers userResponse = new FindUsers
                {
                    Users = findUserResponses
                };

                // An empty result is still a 200 success. Only the message changes, to "Sorry, no
                // match found".
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.OK,
                    Data = userResponse,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.Success,
                        Message = userResponse.Users.Any() ? string.Empty : "Sorry, no match found"
                    }
                };
            }
            catch (Exception ex)
            {
                // Any exception from the query or the mapping becomes a 500 whose message includes
                // the exception text.
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.InternalServerError,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.GeneralError,
                        Message = $"Error occurred while processing request. Error = {ex.Message}"
                    }
                };
            }
        }
        /// <summary>
        /// Applies a partial update to one user: only fields supplied in the request are changed. A
        /// password change is checked against the user's role and re-encoded with the tenant's key
        /// management. SaveChanges runs only when at least one field was set, and the success
        /// response is returned even when nothing changed.
        /// </summary>
        public ApiResponse UserUpdate(UserUpdateRequest request, PartnerUser authenticatedUser)
        {
            try
            {
                int? tenantId = authenticatedUser.Tenant.Id;
                if (authenticatedUser.HasRole("super admin"))
                {
                    if (!string.IsNullOrWhiteSpace(request.PartnerDomain))
                    {
                        tenantId = Partner.GetIdByDomainName(_dbContext, request.PartnerDomain);

                        if (tenantId <= 0)
                        {
                            return new ApiResponse
                            {
                                HttpStatusCode = HttpStatusCode.BadRequest,
                                Status = new ResponseStatus
                                {
                                    Code = Constants.ResponseStatusCode.GeneralError,
                                    Message = $"Unknown tenant domain '{request.PartnerDomain}'."
                                }
                            };
                        }
                    }
                }

                // The user is looked up by request.Username within the resolved tenant. A missing
                // user returns 400 before any field is touched.
                PartnerUser entity = PartnerUser.GetByUsernameOrOAuthToken(_dbContext, tenantId.Value, request.Username);
                if (entity == null)
                {
                    return new ApiResponse
                    {
                        HttpStatusCode = HttpStatusCode.BadRequest,
                        Status = new ResponseStatus
                        {
                            Code = Constants.ResponseStatusCode.GeneralError,
                            Message = $"The specified user '{request.Username}' was not found."
                        }
                    };
                }

                bool isStateChanged = false;

                // UserStatus is three-state: true disables the user by stamping DisabledDate with
                // the current time, false re-enables by clearing it, and null leaves it alone.
                if (request.UserStatus != null)
                {
                    isStateChanged = true;
                    if (request.UserStatus == true)
                    {
                        entity.DisabledDate = DateTime.Now;
                    }
                    else
                    {
                        entity.DisabledDate = null;
                    }
                }

                // An empty string means "no change" for these fields, so this method cannot clear
                // an email, name or mobile number.
                if (!string.IsNullOrEmpty(request.Email))
                {
                    isStateChanged = true;
                    entity.Email = request.Email;
                }

                if (!string.IsNullOrEmpty(request.FirstName))
                {
                    isStateChanged = true;
                    entity.FirstName = request.FirstName;
                }

                if (!string.IsNullOrEmpty(request.LastName))
                {
                    isStateChanged = true;
                    entity.LastName = request.LastName;
                }

                if (!string.IsNullOrEmpty(request.Mobile))
                {
                    isStateChanged = true;
                    entity.CellPhone = request.Mobile;
                }

                // Only users whose role is "none" can have their password changed here. Any other
                // role returns 403 before SaveChanges, so field changes staged above are not saved
                // either.
                if (!string.IsNullOrEmpty(request.Password))
                {
                    // Change user password
                    var role = entity.GetRole();
                    if (!role.Equals("none", StringComparison.OrdinalIgnoreCase))
                    {
                        return new ApiResponse
                        {
                            HttpStatusCode = HttpStatusCode.Forbidden,
                            Status = new ResponseStatus
                            {
                                Code = Constants.ResponseStatusCode.GeneralError,
                                Message = $"Password change is not possible for the admin user {request.Username}. The administration portal must be used to change your password."
                            }
                        };
                    }

                    try
                    {
                        // The flag is raised before the settings lookup, but every failure inside
                        // this block returns before the save, so a failed password change writes
                        // nothing.
                        isStateChanged = true;
                        // Unlike UserCreate, this uses GetByPartnerId with no defaults, so a
                        // tenant without its own settings row cannot change passwords here and
                        // gets 400.
                        var tenantSettings = PartnerSettings.GetByPartnerId(_dbContext, tenantId.Value);
                        if (tenantSettings == null)
                        {
                            return new ApiResponse
                            {
                                HttpStatusCode = HttpStatusCode.BadRequest,
                                Status = new ResponseStatus
                                {
                                    Code = Constants.ResponseStatusCode.GeneralError,
                                    Message = "Tenant configuration not found."
                                }
                            };
                        }

                        KeyManagement keyMangement = tenantSettings.KeyMangement(_config);

                        // The stored password is first turned back into its stored form using the
                        // same provider that encrypted it. For the remote providers,
                        // DecryptVariableStringFromBase64 is the counterpart of the remote
                        // encryption call.
                        string password = entity.LoginPassword;
                        string pwd = string.Empty;
                        switch (keyMangement.KeyMgmtProvider)
                        {
                            case KeyManagement.KeyManagementProvider.None:
                                //do no decrypt. No key management set.
                                pwd = password;
                                break;
                            case KeyManagement.KeyManagementProvider.SyleLioLocal:
                                pwd = keyMangement.LocalDecVariableStringFromBase64(password);
                                break;
                            case KeyManagement.KeyManagementProvider.SyleLio:
                            case KeyManagement.KeyManagementProvider.SafeNet:
                            case KeyManagement.KeyManagementProvider.FutureEx:
                            case KeyManagement.KeyManagementProvider.nCipher:
                            case KeyManagement.KeyManagementProvider.Townsend:
                            case KeyManagement.KeyManagementProvider.CloudHsm:
                            case KeyManagement.KeyManagementProvider.Kms:
                                pwd = keyMangement.DecryptVariableStringFromBase64(password);
                                break;
                            default:
                                throw new ArgumentException($"Invalid KeyMgmtProvider: {keyMangement.KeyMgmtProvider}");
                        }
                        // Both the current and the new value are parsed into a format and a text.
                        // When the formats match, the new text is kept as given. When they differ,
                        // a current value that is not plain text gives "Password format
                        // mismatch."; otherwise the new text is hashed with HashLoginPasswordB64,
                        // using the current password's parsed data.
                        PartnerUserPassword partnerUserPassword = PartnerUser.GetPartnerUserPassword(pwd);
                        PartnerUserPassword newPartnerUserPassword = PartnerUser.GetPartnerUserPassword(request.Password);
                        if (partnerUserPassword.PasswordFormat != newPartnerUserPassword.PasswordFormat)
                        {
                            if (partnerUserPassword.PasswordFormat != PartnerUserPassword.PartnerUserPasswordFormat.PlainText)
                            {
                                return new ApiResponse
                                {
                                    HttpStatusCode = HttpStatusCode.BadRequest,
                                    Status = new ResponseStatus
                                    {
                                        Code = Constants.ResponseStatusCode.GeneralError,
                                        Message = "Password format mismatch."
                                    }
                                };
                            }
                            else //hash relevant
                            {
                                newPartnerUserPassword.PasswordText =
                                    PartnerUser.HashLoginPasswordB64(partnerUserPassword, newPartnerUserPassword.PasswordText);
                            }
                        }

                        // The result is encrypted with the same provider mapping that UserCreate
                        // uses, so later decryption in this method reads it back consistently.
                        switch (keyMangement.KeyMgmtProvider)
                        {
                            case KeyManagement.KeyManagementProvider.None:
                                //do no encrypt. No key management set.
                                pwd = newPartnerUserPassword.PasswordText;
                                break;
                            case KeyManagement.KeyManagementProvider.SyleLioLocal:
                                pwd = keyMangement.LocalEncVariableStringDataToBase64(newPartnerUserPassword.PasswordText);
                                break;
                            case KeyManagement.KeyManagementProvider.SyleLio:
                            case KeyManagement.KeyManagementProvider.SafeNet:
                            case KeyManagement.KeyManagementProvider.FutureEx:
                            case KeyManagement.KeyManagementProvider.nCipher:
                            case KeyManagement.KeyManagementProvider.Townsend:
                            case KeyManagement.KeyManagementProvider.CloudHsm:
                            case KeyManagement.KeyManagementProvider.Kms:
                                pwd = keyMangement.RemoteEncVariableStringDataToBase64(newPartnerUserPassword.PasswordText);
                                break;
                            default:
                                throw new ArgumentException($"Invalid KeyMgmtProvider: {keyMangement.KeyMgmtProvider}");
                        }
                        entity.LoginPassword = pwd;

                        // Example: PasswordExpirationDays 90 sets expiry to now plus 90 days. A
                        // null setting leaves the user's existing expiry date unchanged.
                        if (tenantSettings.PasswordExpirationDays != null)
                        {
                            entity.PasswordExpirationDate = DateTime.Now.AddDays(tenantSettings.PasswordExpirationDays.Value);
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while decrypting, parsing, hashing or encrypting returns 400
                        // without the exception text, and nothing is saved.
                        return new ApiResponse
                        {
                            HttpStatusCode = HttpStatusCode.BadRequest,
                            Status = new ResponseStatus
                            {
                                Code = Constants.ResponseStatusCode.GeneralError,
                                Message = $"Change password failed for {request.Username}"
                            }
                        };
                    }
                }

                // There is no explicit transaction here because there is only one SaveChanges. It
                // writes all staged field and password changes together.
                if (isStateChanged)
                {
                    _dbContext.PartnerUser.Update(entity);
                    _dbContext.SaveChanges();
                }

                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.OK,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.Success,
                        Message = $"User details updated successfully for {entity.LoginName}"
                    }
                };
            }
            catch (Exception ex)
            {
                // Exceptions from the tenant lookup, the user lookup or the save become a 500 that
                // includes the exception text.
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.InternalServerError,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.GeneralError,
                        Message = $"Error occurred while updating user details. Error = {ex.Message}"
                    }
                };
            }
        }
        /// <summary>
        /// Sets a new password for a user whose role is "none", checks it against the PIN rules,
        /// clears any recovery token, and then saves and sends a notification email inside one
        /// transaction. The password change is kept only if the email is sent.
        /// </summary>
        public ApiResponse UserChangePassword(UserChangePasswordRequest request, PartnerUser authenticatedUser)
        {
            try
            {
                PartnerUser entity = null;
                int? tenantId = authenticatedUser.Tenant.Id;
                if (authenticatedUser.HasRole("super admin"))
                {
                    if (!string.IsNullOrWhiteSpace(request.PartnerDomain))
                    {
                        tenantId = Partner.GetIdByDomainName(_dbContext, request.PartnerDomain);

                        if (tenantId <= 0)
                        {
                            return new ApiResponse
                            {
                                HttpStatusCode = HttpStatusCode.BadRequest,
                                Status = new ResponseStatus
                                {
                                    Code = Constants.ResponseStatusCode.GeneralError,
                                    Message = $"Unknown tenant domain '{request.PartnerDomain}'."
                                }
                            };
                        }
                    }
                }

                entity = PartnerUser.GetByUsernameOrOAuthToken(_dbContext, tenantId.Value, request.Username);
                if (entity == null)
                {
                    return new ApiResponse
                    {
                        HttpStatusCode = HttpStatusCode.BadRequest,
                        Status = new ResponseStatus
                        {
                            Code = Constants.ResponseStatusCode.GeneralError,
                            Message = $"The specified user '{request.Username}' was not found."
                        }
                    };
                }

                var role = entity.GetRole();
                // Same role rule as in UserUpdate: an admin role cannot be changed here and gets
                // 403 before anything is written.
                if (!role.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    return new ApiResponse
                    {
                        HttpStatusCode = HttpStatusCode.Forbidden,
                        Status = new ResponseStatus
                        {
                            Code = Constants.ResponseStatusCode.GeneralError,
                            Message = $"Password change is not possible for the admin user {request.Username}. The administration portal must be used to change your password."
                        }
                    };
                }

                // The format is checked only when a non-blank password is given. A blank password
                // skips validation and continues as an empty string.
                if (!string.IsNullOrWhiteSpace(request.Password))
                {
                    bool allowVpnPinReset = _config.AllowVpnPinReset;
                    // A configured length of 0 means "use the default". Example: 0 gives 6, and 8
                    // gives 8.
                    int passwordLength = (_config.AllowedVpnPinResetPinLength == 0) ? 6 : _config.AllowedVpnPinResetPinLength;
                    bool allowAlpha = _config.AllowVpnPinAlpha;

                    //check for checkPasswordPin
                    bool passwordPin = Password.IsValidPasswordPin(request.Password, allowVpnPinReset, passwordLength, allowAlpha);
                    if (!passwordPin)
                    {
                        return new ApiResponse
                        {
                            HttpStatusCode = HttpStatusCode.BadRequest,
                            Status = new ResponseStatus
                            {
                                Code = Constants.ResponseStatusCode.GeneralError,
                                Message = "Failed to process the request. The password is not in required format."
                            }
                        };
                    }
                }

                // An email address is required because the method always sends a notification. It
                // is checked before any write so that a user without an email is left unchanged.
                if (string.IsNullOrWhiteSpace(entity.Email))
                {
                    return ApiResponse.BadRequest($"Send change password email to {entity.LoginName} failed. This user does not have an email.", Constants.ResponseStatusCode.GeneralError);
                }

                // A sender address must come from either the request or the configured default.
                // Without one, the request fails before anything is written.
                if (string.IsNullOrWhiteSpace(request.FromEmailAddress) && string.IsNullOrWhiteSpace(_config.Email.DefaultFromEmailAddress))
                {
                    return ApiResponse.BadRequest("Unable to send email. Sender email is not specified for the system.", Constants.ResponseStatusCode.GeneralError);
                }

                // Settings are read directly for the resolved tenant with no default fallback, so
                // a missing row returns 400.
                PartnerSettings tenantSettings = _dbContext.PartnerSettings.FirstOrDefault(x => x.PartnerId == tenantId);
                if (tenantSettings == null)
                {
                    return new ApiResponse
                    {
                        HttpStatusCode = HttpStatusCode.BadRequest,
                        Status = new ResponseStatus
                        {
                            Code = Constants.ResponseStatusCode.GeneralError,
                            Message = "Tenant configuration not found."
                        }
                    };
                }

                // A blank password is normalised to an empty string before encryption, as in
                // UserCreate.
                string pwd = string.IsNullOrWhiteSpace(request.Password) ? string.Empty : request.Password;

                KeyManagement keyMangement = tenantSettings.KeyMangement(_config);

                // The password is encrypted and stored only when Directory matches the SyleLioID
                // enum name exactly (a case-sensitive string comparison). For any other directory,
                // the recovery token is still cleared, the save still runs and the email is still
                // sent.
                if (request.Directory == AuthenticationDirectory.SyleLioID.ToString())
                {
                    try
                    {
                        switch (keyMangement.KeyMgmtProvider)
                        {
                            case KeyManagement.KeyManagementProvider.None:
                                break;
                            case KeyManagement.KeyManagementProvider.SyleLioLocal:
                                pwd = keyMangement.LocalEncVariableStringDataToBase64(pwd);
                                break;
                            case KeyManagement.KeyManagementProvider.SyleLio:
                            case KeyManagement.KeyManagementProvider.SafeNet:
                            case KeyManagement.KeyManagementProvider.FutureEx:
                            case KeyManagement.KeyManagementProvider.nCipher:
                            case KeyManagement.KeyManagementProvider.Townsend:
                            case KeyManagement.KeyManagementProvider.CloudHsm:
                            case KeyManagement.KeyManagementProvider.Kms:
                                pwd = keyMangement.RemoteEncVariableStringDataToBase64(pwd);
                                break;
                            default:
                                throw new ArgumentException($"Invalid KeyMgmtProvider: {keyMangement.KeyMgmtProvider}");
                        }

                        entity.LoginPassword = pwd;

                        // The expiry is reset from the tenant setting only on this directory path.
                        // A null setting leaves the existing date unchanged.
                        if (tenantSettings.PasswordExpirationDays != null)
                        {
                            entity.PasswordExpirationDate = DateTime.Now.AddDays(tenantSettings.PasswordExpirationDays.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An encryption failure returns 400 with the exception text, before any
                        // save.
                        return new ApiResponse
                        {
                            HttpStatusCode = HttpStatusCode.BadRequest,
                            Status = new ResponseStatus
                            {
                                Code = Constants.ResponseStatusCode.GeneralError,
                                Message = $"Password change for {request.Username} failed. Error = {ex.Message}"
                            }
                        };
                    }

                }

                // Clearing both recovery fields stops a pending recovery token from being matched
                // later by UserPasswordRecoveryChangePassword.
                entity.PasswordRecoveryTokenExpirationDate = null;
                entity.PasswordRecoveryToken = null;
                // The transaction covers the save and the email, so a failed send undoes the saved
                // password and the cleared token.
                var transaction = _dbContext.Database.BeginTransaction();
                try
                {

                    _dbContext.PartnerUser.Update(entity);
                    _dbContext.SaveChanges();

                    // "Administrator" is used only when neither the request nor the configuration
                    // supplies a sender name. If the configuration has a name, it is used below.
                    if (string.IsNullOrWhiteSpace(request.FromEmailName) && string.IsNullOrWhiteSpace(_config.Email.DefaultFromEmailName))
                    {
                        request.FromEmailName = "Administrator";
                    }

                    try
                    {
                        // Request fields for body, subject, sender name and sender address each
                        // override a default only when they are not blank. The tenant id and key
                        // management are passed along with the message.
                        EmailUtility.SendEmail(_dbContext, new SendEmailRequest
                        {
                            ToEmailAddress = entity.Email,
                            ReceiverName = (entity.FirstName ?? string.Empty) + " " + entity.LastName,
                            SendEmailFormat = request.Html,
                            EmailBody = string.IsNullOrWhiteSpace(request.EmailBody) ?
                                    "\n" + " Your login password has been changed. If you did not make " +
                                    "this change please contact you adminstrator or login to the system immediately!!! " + "\n"
                                    : request.EmailBody,
                            EmailSubject = string.IsNullOrWhiteSpace(request.EmailSubject) ?
                                    "[SyleLioId] Password Change" : request.EmailSubject,
                            SenderName = string.IsNullOrWhiteSpace(request.FromEmailName) ?
                                    _config.Email.DefaultFromEmailName : request.FromEmailName,
                            FromEmailAddress = string.IsNullOrWhiteSpace(request.FromEmailAddress) ?
                                    _config.Email.DefaultFromEmailAddress : request.FromEmailAddress
                        }, tenantId.Value, keyMangement, _config);
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        return new ApiResponse
                        {
                            HttpStatusCode = HttpStatusCode.BadRequest,
                            Status = new ResponseStatus
                            {
                                Code = Constants.ResponseStatusCode.GeneralError,
                                Message = $"Error occurred while sending email. Error = {ex.Message}"
                            }
                        };
                    }

                    // The commit comes after SendEmail returns, so a stored password always had a
                    // notification attempt that did not throw.
                    transaction.Commit();

                    return new ApiResponse
                    {
                        HttpStatusCode = HttpStatusCode.OK,
                        Status = new ResponseStatus
                        {
                            Code = Constants.ResponseStatusCode.Success,
                            Message = $"Password updated successfully."
                        }
                    };
                }
                catch (Exception ex)
                {
                    // Failures of the update or save inside the transaction are rolled back and
                    // returned as 400 with the exception text.
                    transaction.Rollback();
                    return new ApiResponse
                    {
                        HttpStatusCode = HttpStatusCode.BadRequest,
                        Status = new ResponseStatus
                        {
                            Code = Constants.ResponseStatusCode.GeneralError,
                            Message = $"Password change for {request.Username} failed. Error = {ex.Message}"
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                // Outer catch for lookup failures before the transaction starts; they are also
                // reported as 400, not 500.
                return new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.BadRequest,
                    Status = new ResponseStatus
                    {
                        Code = Constants.ResponseStatusCode.GeneralError,
                        Message = $"Password change for {request.Username} failed. Error = {ex.Message}"
                    }
                };
            }
        }
        /// <summary>
        /// Completes password recovery. The user is found by the recovery token, and the request's
        /// hash must equal a signature computed over the stored token and expiry. An expired token
        /// is refused. The new password is then encrypted and saved, the token is cleared, and a
        /// notification is sent in one transaction. The tenant resolved from the caller is used
        /// only for the settings lookup and the email.
        /// </summary>
        public ApiResponse UserPasswordRecoveryChangePassword(UserPasswordRecoveryChangePasswordRequest request, PartnerUser authenticatedUser)
        {
            try
            {
                PartnerUser entity = null;
                int? tenantId = authenticatedUser.Tenant.Id;
                if (authenticatedUser.HasRole("super admin"))
                {
                    if (!string.IsNullOrWhiteSpace(request.PartnerDomain))
                    {
                        tenantId = Partner.GetIdByDomainName(_dbContext, request.PartnerDomain);

                        if (tenantId <= 0)
                        {
                            return new ApiResponse
                            {
                                HttpStatusCode = HttpStatusCode.BadRequest,
                                Status = new ResponseStatus
                                {
                                    Code = Constants.ResponseStatusCode.GeneralError,
                                    Message = $"Unknown tenant domain '{request.PartnerDomain}'."
                                }
                            };
                        }
                    }
                }

                // The lookup passes -1 as the tenant id rather than the resolved tenant. When no
                // user matches, the response reports the token as expired, the same message used
                // for a wrong hash or a passed expiry.
                entity = PartnerUser.GetPartnerUserByRecoveryPassword(_dbContext, -1, request.PasswordRecoveryToken);
                if (entity == null)
                {
                    return ApiResponse.BadRequest(($"Recovery token {request.PasswordRecoveryToken} has expired."), Constants.ResponseStatusCode.GeneralError);
                }

                if (string.IsNullOrWhiteSpace(entity.Email))
                {
                    return ApiResponse.BadRequest($"Send change password email to {entity.LoginName} failed. This user does not have an email.", Constants.ResponseStatusCode.GeneralError);
                }

                if (string.IsNullOrWhiteSpace(request.FromEmailAddress) && string.IsNullOrWhiteSpace(_config.Email.DefaultFromEmailAddress))
                {
                    return ApiResponse.BadRequest("Unable to send email. Sender email is not specified for the system.", Constants.ResponseStatusCode.GeneralError);
                }

                // The signed text is the token followed by its expiry date turned into a string by
                // concatenation, so the date text follows the current culture, and a null date
                // adds nothing. The request hash must then match exactly, case included.
                String signatureMessage = entity.PasswordRecoveryToken + entity.PasswordRecoveryTokenExpirationDate;
                String calculatedSignature = EncryptionTools.CreateSignature(signatureMessage);
                if (calculatedSignature.Equals(request.PasswordRecoveryTokenHash))
                {
                    // The expiry date must have a value, since .Value is read. A token counts as
                    // expired from the exact expiry moment onward, because a comparison result of
                    // zero also fails.
                    if (DateTime.Compare(DateTime.Now, entity.PasswordRecoveryTokenExpirationDate.Value) >= 0)
                    {
                        return ApiResponse.BadRequest(($"Recovery token {request.PasswordRecoveryToken} has expired."), Constants.ResponseStatusCode.GeneralError);
                    }

                    // Settings come from the tenant resolved from the caller or PartnerDomain, not
                    // from the PartnerId of the user found by token.
                    PartnerSettings tenantSettings = _dbContext.PartnerSettings.FirstOrDefault(x => x.PartnerId == tenantId);
                    if (tenantSettings == null)
                    {
                        return ApiResponse.BadRequest("Tenant configuration not found.", Constants.ResponseStatusCode.GeneralError);
                    }

                    // Unlike UserChangePassword, no PIN format check is applied here. A blank
                    // password becomes an empty string and is stored encrypted.
                    string pwd = string.IsNullOrWhiteSpace(request.Password) ? string.Empty : request.Password;

                    KeyManagement keyMangement = tenantSettings.KeyMangement(_config);

                    {
                        try
                        {

                            switch (keyMangement.KeyMgmtProvider)
                            {
                                case KeyManagement.KeyManagementProvider.None:
                                    break;
                                case KeyManagement.KeyManagementProvider.SyleLioLocal:
                                    pwd = keyMangement.LocalEncVariableStringDataToBase64(pwd);
                                    break;
                                case KeyManagement.KeyManagementProvider.SyleLio:
                                case KeyManagement.KeyManagementProvider.SafeNet:
                                case KeyManagement.KeyManagementProvider.FutureEx:
                                case KeyManagement.KeyManagementProvider.nCipher:
                                case KeyManagement.KeyManagementProvider.Townsend:
                                case KeyManagement.KeyManagementProvider.CloudHsm:
                                case KeyManagement.KeyManagementProvider.Kms:
                                    pwd = keyMangement.RemoteEncVariableStringDataToBase64(pwd);
                                    break;
                                default:
                                    throw new ArgumentException($"Invalid KeyMgmtProvider: {keyMangement.KeyMgmtProvider}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // An encryption failure returns 400 with the exception text before any
                            // save.
                            return ApiResponse.BadRequest($"Password change for {request.Username} failed. Error = {ex.Message}", Constants.ResponseStatusCode.GeneralError);
                        }

                        // The password is replaced on the tracked entity and written by the
                        // SaveChanges inside the transaction below.
                        entity.LoginPassword = pwd;

                        if (tenantSettings.PasswordExpirationDays != null)
                        {
                            entity.PasswordExpirationDate = DateTime.Now.AddDays(tenantSettings.PasswordExpirationDays.Value);
                        }
                    }

                    // Clearing the token and its expiry means the same recovery link cannot be
                    // used again once this change commits.
                    entity.PasswordRecoveryTokenExpirationDate = null;
                    entity.PasswordRecoveryToken = null;
                    // Same transaction pattern as UserChangePassword: if the email fails, the new
                    // password and the cleared token are both undone.
                    var transaction = _dbContext.Database.BeginTransaction();
                    try
                    {

                        _dbContext.PartnerUser.Update(entity);
                        _dbContext.SaveChanges();

                        if (string.IsNullOrWhiteSpace(request.FromEmailName) && string.IsNullOrWhiteSpace(_config.Email.DefaultFromEmailName))
                        {
                            request.FromEmailName = "Administrator";
                        }

                        try
                        {
                            EmailUtility.SendEmail(_dbContext, new SendEmailRequest
                            {
                                ToEmailAddress = entity.Email,
                                ReceiverName = (entity.FirstName ?? string.Empty) + " " + entity.LastName,
                                SendEmailFormat = request.Html,
                                EmailBody = string.IsNullOrWhiteSpace(request.EmailBody) ?
                                        "\n" + " Your login password has been changed. If you did not make " +
                                        "this change please contact you adminstrator or login to the system immediately!!! " + "\n"
                                        : request.EmailBody,
                                EmailSubject = string.IsNullOrWhiteSpace(request.EmailSubject) ?
                                        "[SyleLioId] Password Change" : request.EmailSubject,
                                SenderName = string.IsNullOrWhiteSpace(request.FromEmailName) ?
                                        _config.Email.DefaultFromEmailName : request.FromEmailName,
                                FromEmailAddress = string.IsNullOrWhiteSpace(request.FromEmailAddress) ?
                                        _config.Email.DefaultFromEmailAddress : request.FromEmailAddress
                            }, tenantId.Value, keyMangement, _config);
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            return ApiResponse.BadRequest("Error occurred while sending email." +
                                         $"Error = {ex.Message}", Constants.ResponseStatusCode.GeneralError);
                        }


                        transaction.Commit();
                        // Success is reported only after both the save and the email have
                        // completed.
                        return ApiResponse.OkSuccess("Password has been changed.");
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        return ApiResponse.BadRequest("Error occurred while updating password." +
                                        $"Error = {ex.Message}", Constants.ResponseStatusCode.GeneralError);
                    }
                }
                else
                {
                    return ApiResponse.BadRequest(($"Recovery token {request.PasswordRecoveryToken} has expired."), Constants.ResponseStatusCode.GeneralError);
                }
            }
            catch (Exception ex)
            {
                // Any earlier exception, such as a lookup failure or a null expiry, is reported as
                // 400 with the exception text.
                return ApiResponse.BadRequest($"Exception occurred sending users password." +
                                              $"Error = {ex.Message}", Constants.ResponseStatusCode.GeneralError);
            }
        }
        /// <summary>
        /// Deletes either the named user or, when no username is given, the calling user. It can
        /// also remove that user's audit and OTP rows, and it unassigns the user's devices instead
        /// of deleting them. All changes go to the database in one SaveChanges, and an audit entry
        /// is written afterwards.
        /// </summary>
        public ApiResponse UserDelete(UserDeleteRequest request, PartnerUser authenticatedUser)
        {
            bool removeRelated = false;
            try
            {
                PartnerUser tenantUser = null;
                int? tenantId = authenticatedUser.Tenant.Id;
                if (authenticatedUser.HasRole("super admin"))
                {
                    if (!string.IsNullOrWhiteSpace(request.PartnerDomain))
                    {
                        tenantId = Partner.GetIdByDomainName(_dbContext, request.PartnerDomain);

                        if (tenantId <= 0)
                        {
                            return ApiResponse.BadRequest($"Unknown tenant domain '{request.PartnerDomain}'.", Constants.ResponseStatusCode.GeneralError);
                        }
                    }
                }
                // A blank Username means the authenticated user deletes their own account.
                if (!string.IsNullOrWhiteSpace(request.Username))
                {
                    tenantUser = PartnerUser.GetByUsernameOrOAuthToken(_dbContext, tenantId.Value, request.Username);
                    if (tenantUser == null)
                    {
                        return ApiResponse.BadRequest($"The specified user '{request.Username}' was not found.", Constants.ResponseStatusCode.GeneralError);
                    }
                }
                else
                {
                    tenantUser = authenticatedUser;
                }

                // When RemoveRelated is false, the audit and OTP rows are left in place and only
                // the user row and its device assignments change.
                removeRelated = request.RemoveRelated;
                if (removeRelated)
                {
                    // Audit rows are matched by both user id and tenant, while OTP rows are
                    // matched by user id alone.
                    var tenantUserAudit = _dbContext.PartnerUserAudit.Where(s => s.PartnerUserId == tenantUser.Id && s.PartnerId == tenantUser.PartnerId).ToList();
                    _dbContext.PartnerUserAudit.RemoveRange(tenantUserAudit);

                    var partnerUserOtp = _dbContext.PartnerUserOtp.Where(s => s.PartnerUserId == tenantUser.Id).ToList();
                    _dbContext.PartnerUserOtp.RemoveRange(partnerUserOtp);

                }
                // Device rows are loaded and changed in memory, then written together with the
                // user removal by the single SaveChanges below. In Entity Framework that call
                // applies all staged changes as one unit.
                var deviceTokensList = _dbContext.Device.Where(s => s.AssignedPartnerUserId == tenantUser.Id && s.PartnerId == tenantUser.PartnerId).ToList();
                deviceTokensList.ForEach(s => s.AssignedPartnerUserId = null); //do not remove the system owned tokens
                _dbContext.PartnerUser.Remove(tenantUser);
                _dbContext.SaveChanges();

                // The audit record uses the deleted user's LoginName, which is still available on
                // the in-memory entity after removal.
                PartnerUserAudit audit = new PartnerUserAudit(authenticatedUser)
                {
                    Type = 2,
                    Action = 6,
                    Severity = 1,
                    ResultCode = 0,
                    Result = $"User '{tenantUser.LoginName}' deleted successfully."
                };

                // Written only after the delete has been saved, so a failed delete leaves no audit
                // entry.
                Log.Audit(_dbContext, audit, "UserDelete", 1209);

                return ApiResponse.OkSuccess($"User deleted successfully.");
            }
            catch (Exception)
            {
                // Any failure returns 400 without the exception text. The catch does not tell
                // apart a failed lookup from a failed save.
                return ApiResponse.BadRequest($"user delete failed.", Constants.ResponseStatusCode.GeneralError);
            }
        }
    }
}
