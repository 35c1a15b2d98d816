/*
 * Serves the mobile app's token lifecycle: pre-provisioning, cancelling a pre-provision,
 * provisioning, updating the push token and removing a token. Each public method first calls
 * GetTokenData. It resolves the device by its identifier, runs a fixed sequence of eligibility
 * checks, and loads the assigned user and that user's tenant. A non-null ApiResponse from it ends
 * the request. The MobilePushNotification row for the device carries state between calls.
 * Pre-provisioning stores a random challenge in it, provisioning consumes that challenge to check
 * the attestation signature and records the device's public key, and update and remove then demand
 * a fresh signed challenge whenever that key is present. All reads and writes share one
 * SolvoVexContext, provisioning wraps its writes in a database transaction, and failures are
 * recorded through Utility.Log.Audit before the error response is returned.
 */
using Castle.Core.Internal;
using log4net;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FidoMdsDb.Context;
using CymeDor.Constants;
using CymeDor.FIDO.FIDO2;
using CymeDor.Models;
using CymeDor.Models.MobileApp;
using CymeDor.Utility;
using DalsaRo;
using DalsaRo.Configuration;
using DalsaRo.Extension;
using ElsaRix.JSON.Type;
using SolvoVex.Constant;
using SolvoVex.Context;
using SolvoVex.Entity;
using CymeDor.Logging;
using Device = SolvoVex.Entity.Device;


namespace CymeDor.Services
{
    /// <summary>
    /// Expected failures are returned as ApiResponse values with a ResponseStatusCode, not thrown.
    /// The private helpers use a null return to mean "checks passed, continue".
    /// </summary>
    internal class MobileAppService : IMobileAppService
    {
        /// <summary>
        /// One static logger is shared by every instance. The DebugWithContext and ErrorWithContext
        /// calls bracket each request with START and END markers.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(MobileAppService));

        /// <summary>
        /// All entity lookups, Update/Add/Remove calls and SaveChanges go through this one context.
        /// A change tracked earlier in a request is therefore written by whichever SaveChanges runs
        /// next in that request.
        /// </summary>
        private readonly SolvoVexContext _mfaDbCtx;
        private readonly FidoMdsDbContext _fidoMdsDbCtx;
        private readonly IAppSettings _config;
        /// <summary>
        /// Used only in TokenProvision, to process a FIDO attestation response supplied with the
        /// push device.
        /// </summary>
        private readonly IFido2Service _fido2Service;

        /// <summary>
        /// Stores the injected dependencies as given, without checking them for null.
        /// </summary>
        public MobileAppService(SolvoVexContext dbContext, FidoMdsDbContext fidoMdsDbCtx, IAppSettings config, IFido2Service fido2Service)
        {
            _mfaDbCtx = dbContext;
            _fidoMdsDbCtx = fidoMdsDbCtx;
            _config = config;
            _fido2Service = fido2Service;
        }

        /// <summary>
        /// First step of mobile provisioning. It validates the token, optionally authenticates the
        /// user, and for push-capable tokens issues a challenge that TokenProvision or
        /// TokenPreProvisionCancel must later present back. Non-push tokens get a success response
        /// with an empty TokenPreProvisionResponse and nothing is written.
        /// </summary>
        public ApiResponse TokenPreProvision(TokenPreProvisionRequest request, string ipAddress)
        {
            _log.DebugWithContext($"START: TokenId:{request.TokenId}");
            _log.DebugWithContext($"Request TokenId:{request.TokenId}, Username:{request.Username}, FidoAvailable:{request.FidoAvailable}, FidoUserVerifyingPlatformAuthenticatorAvailable:{request.FidoUserVerifyingPlatformAuthenticatorAvailable}");

            // Passing true makes GetTokenData reject tokens whose secret key has expired, but only
            // when the server setting enforces expiration; otherwise the expiry is only audited.
            var response = GetTokenData(request.TokenId, out Device token, out Partner partner, out PartnerUser partnerUser, true, ipAddress);
            if (response != null)
            {
                _log.DebugWithContext($"END: Token data retrieval failed: TokenId:{request.TokenId}");
                return response;
            }

            // The username/password check runs only when the token's mobile usage requires
            // credentials and the device is of the Mobile type; any other device type skips it
            // even if credentials are required.
            if (token.MobileUsage.RequireCredentials() && token.DeviceType == (short)DeviceType.Mobile)
            {
                response = AuthenticateRequestUsernamePassword(token, request.Username, request.Password, ipAddress, _config);
                if (response != null)
                {
                    _log.DebugWithContext($"END: Authentication failed: TokenId:{request.TokenId}");
                    return response;
                }
            }

            // The duplicate-enrollment check only runs here when the request names a push device;
            // a request without one goes straight on to the challenge step.
            if (request.PushDevice != null)
            {
                response = CheckMobileDeviceHasEnrolledPushTokenForUser(token, request.PushDevice, partnerUser, ipAddress);
                if (response != null)
                {
                    _log.DebugWithContext($"END: Push token already exists for mobile device: TokenId:{request.TokenId}");
                    return response;
                }
            }

            // Built before the push step so that the push branch can attach its data to the same
            // TokenPreProvisionResponse instance through the cast below.
            response = new ApiResponse
            {
                HttpStatusCode = HttpStatusCode.OK,
                Data = new TokenPreProvisionResponse(),
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.Success,
                    Message = null
                }
            };

            if (token.MobileUsage.IsPushCapable())
            {
                // Attestation options for FIDO
                var push = new TokenPreProvisionResponse.PushData();
                ((TokenPreProvisionResponse)response.Data).Push = push;
                // 32 random bytes. The base64url form of this value is what gets stored as
                // SignChallenge and later compared, so the app must echo the same bytes back.
                push.Challenge = Base64UrlData.Random(32);

                // Stays 0 unless the FIDO branch runs and the creation-options call sets it
                // through its out parameter. A value of 0 is stored as a null DeviceFidoAppId
                // below.
                int fidoApp = 0;
                // FIDO creation options are only produced when the app reports FIDO support and
                // the token's mobile usage includes push FIDO; otherwise the response carries just
                // the challenge.
                if (request.FidoAvailable && token.MobileUsage.HasPushFido())
                {
                    // Requests a resident (discoverable) credential. User verification is
                    // "required" when the app reports a user-verifying platform authenticator and
                    // "discouraged" when it does not. The token id is passed so the created
                    // options can be tied to this device.
                    push.PublicKeyCredentialCreationOptions = Fido2RegistrationService.CreatePublicKeyCredentialCreationOptionsResponse(new ServerPublicKeyCredentialCreationOptionsRequest
                    {
                        AuthenticatorSelection = new AuthenticatorSelectionCriteria
                        {
                            ResidentKey = "required",
                            RequireResidentKey = true,
                            UserVerification = request.FidoUserVerifyingPlatformAuthenticatorAvailable ? "required" : "discouraged"
                        }
                    }, partnerUser, _config, _mfaDbCtx, out fidoApp, token.Id);
                    // The options sent to the app carry no exclude-credentials list, whatever the
                    // creation call put there.
                    push.PublicKeyCredentialCreationOptions.ExcludeCredentials = null;
                    // Suffixes the display name with the printed serial in parentheses. For
                    // example, a display name "user" and serial 12345 become "user (12345)".
                    push.PublicKeyCredentialCreationOptions.User.DisplayName += $" ({token.PrintedSerialNumber})";
                }

                // Save push data
                var pushNotification = MobilePushNotification.GetByDeviceId(_mfaDbCtx, token.Id);
                // An existing row for the device is overwritten with the new challenge and FIDO
                // app id. Calling pre-provision twice therefore invalidates the earlier challenge:
                // only the latest one will match.
                if (pushNotification != null)
                {
                    pushNotification.DeviceFidoAppId = fidoApp > 0 ? fidoApp : (int?)null;
                    pushNotification.SignChallenge = push.Challenge.Base64UrlEncoded;

                    _mfaDbCtx.MobilePushNotification.Update(pushNotification);
                }
                else
                {
                    // A new row is a placeholder. User, device, endpoint and push Token are empty
                    // strings, and PartnerId becomes -1 when the token has no tenant. The empty
                    // Token is what lets TokenPreProvisionCancel recognise the row as not yet
                    // provisioned.
                    pushNotification = new MobilePushNotification
                    {
                        PartnerId = token.PartnerId ?? -1,
                        PartnerUser = string.Empty,
                        PartnerUserId = token.AssignedPartnerUserId,
                        DeviceId = token.Id,
                        Device = string.Empty,
                        RelyingPartnerEndpoint = string.Empty,
                        DeviceFidoAppId = fidoApp > 0 ? fidoApp : (int?)null,
                        SignChallenge = push.Challenge.Base64UrlEncoded,
                        Token = string.Empty,
                        CreateDate = DateTime.Now
                    };
                    _mfaDbCtx.MobilePushNotification.Add(pushNotification);
                }

                // Saved without an explicit transaction. A failure reports the exception message
                // in a BadRequest with GeneralError.
                try
                {
                    _mfaDbCtx.SaveChanges();
                }
                catch (Exception exception)
                {
                    _log.DebugWithContext($"END: Error saving MobilePushNotification: TokenId:{request.TokenId}");
                    return ApiResponse.BadRequest($"Error occurred while processing the request. Error: {exception.Message}", ResponseStatusCode.GeneralError);
                }
            }

            _log.DebugWithContext($"END: Success");
            return response;
        }

        /// <summary>
        /// Undoes a pre-provision. For push-capable tokens the pending push row and any linked FIDO
        /// app are deleted, but only when the caller presents the same challenge that
        /// pre-provisioning issued. No credentials or expiry check are required, and non-push
        /// tokens return success without changing anything.
        /// </summary>
        public ApiResponse TokenPreProvisionCancel(TokenPreProvisionCancelRequest request, string ipAddress)
        {
            _log.DebugWithContext($"START: TokenId:{request.TokenId}");

            // Passing false skips the secret-key expiry check, so an expired token can still be
            // cancelled.
            var response = GetTokenData(request.TokenId, out Device token, out Partner partner, out PartnerUser partnerUser, false, ipAddress);
            if (response != null)
            {
                return response;
            }

            // remove push data if applicable
            if (token.MobileUsage.IsPushCapable())
            {
                // Nothing to cancel without a push row, so the request is treated as an error
                // rather than a no-op.
                var pushNotification = MobilePushNotification.GetByDeviceId(_mfaDbCtx, token.Id);
                if (pushNotification == null)
                {
                    return ApiResponse.BadRequest($"Error occurred while processing the request: TokenId:{request.TokenId}", ResponseStatusCode.GeneralError);
                }

                // All four conditions must hold. The row's Token must still be empty (not yet
                // provisioned), the request must carry a challenge, the row must hold one, and the
                // row's challenge must equal the base64url encoding of the request's challenge.
                // After TokenProvision has run, Token is filled and SignChallenge is cleared, so
                // cancelling then always fails here.
                if (pushNotification.Token.IsNullOrEmpty() && !request.Challenge.IsNullOrEmpty() && !pushNotification.SignChallenge.IsNullOrEmpty() && pushNotification.SignChallenge.Equals(request.Challenge.Base64UrlEncoded))
                {
                    // RemoveMobileToken deletes the FIDO app and push row in its own transaction
                    // and reports false on any failure.
                    if (!RemoveMobileToken(token, pushNotification))
                    {
                        return ApiResponse.BadRequest($"Error occurred while processing the request: TokenId:{request.TokenId}", ResponseStatusCode.GeneralError);
                    }
                }
                else
                {
                    return ApiResponse.BadRequest($"Error occurred while processing the request: TokenId:{request.TokenId}", ResponseStatusCode.GeneralError);
                }
            }

            // Success is also returned for tokens that are not push-capable, where no data was
            // touched.
            return new ApiResponse
            {
                HttpStatusCode = HttpStatusCode.OK,
                Data = null,
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.Success,
                    Message = $"Removed pre-provisioned token: TokenId:{request.TokenId}"
                }
            };
        }

        /// <summary>
        /// Second step of provisioning. It authenticates, checks re-provisioning rules, and records
        /// the push device and its attestation key. It marks the device enabled and provisioned,
        /// then returns the OATH secret and/or push data the app needs. The outer try turns any
        /// unexpected exception into a BadRequest with GeneralError.
        /// </summary>
        public ApiResponse TokenProvision(TokenProvisionRequest request, string ipAddress)
        {
            _log.DebugWithContext($"START: TokenId:{request.TokenId}");

            ApiResponse response;
            try
            {
                response = GetTokenData(request.TokenId, out Device token, out Partner partner, out PartnerUser partnerUser, true, ipAddress);
                if (response != null)
                {
                    _log.DebugWithContext($"END: (GetTokenData) Token data retrieval failed: TokenId:{request.TokenId}");
                    return response;
                }

                // Same credential rule as pre-provisioning: only Mobile devices whose usage
                // requires credentials are checked.
                if (token.MobileUsage.RequireCredentials() && token.DeviceType == (short)DeviceType.Mobile)
                {
                    response = AuthenticateRequestUsernamePassword(token, request.Username, request.Password, ipAddress, _config);
                    if (response != null)
                    {
                        _log.DebugWithContext($"END: (AuthenticateRequestUsernamePassword) Authentication failed: TokenId:{request.TokenId}");
                        return response;
                    }
                }

                // Replaces whatever username the client sent with the stored login name. The push
                // row written below therefore records the canonical name.
                request.Username = partnerUser.LoginName;

                // Initialize Token fields
                token.PhysicalDeviceId = string.Empty;
                token.Status = (short)DeviceEnabledStatus.Enabled;

                // Set device provision date
                var reProvision = false;
                // Everything from here to Commit runs in one transaction. A return inside this
                // using block without Commit leaves the transaction uncommitted, and disposing it
                // rolls it back.
                using (var transaction = _mfaDbCtx.Database.BeginTransaction())
                {
                    // Only Mobile devices get the re-provisioning check, a new provision date and
                    // the push steps; other device types go straight to saving the token.
                    if ((DeviceType)token.DeviceType == DeviceType.Mobile)
                    {
                        // check if device is already (currently) provisioned
                        if (token.ProvisionDate != null)
                        {
                            // A token that already has a provision date may be provisioned again
                            // only if it has never validated an OTP and strict provisioning is
                            // off. For example, ProvisionDate set, LastOtpValidation null and
                            // StrictProvisioningOtp false leads to reProvision = true; any OTP
                            // validation or the strict flag leads to rejection.
                            if (token.LastOtpValidation != null || _config.Server.StrictProvisioningOtp)
                            {
                                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(partnerUser)
                                {
                                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                                    Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                                    Severity = (short)PartnerUserAuditSeverityType.Error,
                                    ResultCode = (int)ApiResponseCode.ServiceDeviceAlreadyProvisioned,
                                    PrintedSerialNumber = token.PrintedSerialNumber,
                                    Ipv4 = ipAddress,
                                    Result = $"Token {request.TokenId} was already provisioned. It cannot be re-provisioned. Your administrator can reset the token so you can provisioned it again."
                                });
                                // Rolled back explicitly before returning the
                                // DeviceAlreadyProvisioned error.
                                transaction.Rollback();
                                return ApiResponse.BadRequest($"Token {request.TokenId} is invalid.", ResponseStatusCode.DeviceAlreadyProvisioned);
                            }

                            // Only changes the success message at the end; the provisioning steps
                            // are the same as for a first provision.
                            reProvision = true;
                        }

                        // Local server time, overwriting any earlier provision date on
                        // re-provisioning.
                        token.ProvisionDate = DateTime.Now;

                        if (token.MobileUsage.IsPushCapable())
                        {
                            // Unlike pre-provisioning, this check runs for every push-capable
                            // token, with whatever PushDevice the request carries.
                            response = CheckMobileDeviceHasEnrolledPushTokenForUser(token, request.PushDevice, partnerUser, ipAddress);
                            if (response != null)
                            {
                                _log.DebugWithContext($"END: Push token already exists for device: TokenId:{request.TokenId}");
                                return response;
                            }

                            // Process Challenge
                            var tokenPushNotification = MobilePushNotification.GetByDeviceId(_mfaDbCtx, token.Id);
                            if (tokenPushNotification != null)
                            {
                                // Validate the Mobile attestation signature based on the existing challenge
                                if (tokenPushNotification.SignChallenge != null)
                                {
                                    // The challenge is read and then cleared so that it cannot be
                                    // used for a second provision; the cleared value is persisted
                                    // by the SaveChanges further down.
                                    var challenge = tokenPushNotification.SignChallenge;
                                    tokenPushNotification.SignChallenge = null;

                                    // Validate attestation
                                    try
                                    {
                                        // Checks the request's attestation signature against the
                                        // stored base64url challenge string. A false result is
                                        // audited as an invalid attestation, and an exception
                                        // becomes a GeneralError carrying its message.
                                        if (!request.ValidateSignature(challenge))
                                        {
                                            Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(partnerUser)
                                            {
                                                Type = (short)PartnerUserAuditType.ApplicationEvent,
                                                Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                                                Severity = (short)PartnerUserAuditSeverityType.Warning,
                                                ResultCode = (int)ApiResponseCode.InvalidOath,
                                                PrintedSerialNumber = token.PrintedSerialNumber,
                                                Ipv4 = ipAddress,
                                                Result = $"Token {request.TokenId} Invalid push attestation signature."
                                            });
                                            transaction.Rollback();
                                            return ApiResponse.BadRequest($"Token {request.TokenId} is invalid.", ResponseStatusCode.DeviceInvalid);
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        _log.DebugWithContext($"END: Signature validation error: TokenId:{request.TokenId}");
                                        transaction.Rollback();
                                        return ApiResponse.BadRequest($"Signature validation error: {exception.Message}", ResponseStatusCode.GeneralError);
                                    }

                                    // update mobile push data
                                    tokenPushNotification.SigningPublicKey = request.PushAttestation.PublicKey.Base64UrlEncoded;
                                    tokenPushNotification.PartnerUser = request.Username;
                                    tokenPushNotification.PartnerId = token.PartnerId ?? -1;
                                    // Recorded as FCM whenever no APNs section is present. A push
                                    // device with neither section is therefore stored as FCM with
                                    // a null Token, since both lookups use null-conditional
                                    // access.
                                    tokenPushNotification.PushType = request.PushDevice.Apns == null ? (int)MobilePushType.Fcm : (int)MobilePushType.Apns;
                                    tokenPushNotification.RelyingPartnerEndpoint = string.Empty;
                                    tokenPushNotification.Device = request.PushDevice.Name;
                                    // The APNs token takes precedence; the FCM token is used only
                                    // when there is no APNs section.
                                    tokenPushNotification.Token = request.PushDevice.Apns?.Token ?? request.PushDevice.Fcm?.Token;
                                    tokenPushNotification.ApnsTopic = request.PushDevice.Apns?.Topic;
                                    tokenPushNotification.CreateDate = DateTime.Now;
                                    tokenPushNotification.DeviceId = token.Id;
                                    // GetTokenData has already rejected unassigned tokens, so the
                                    // -1 fallback is not reached on this path.
                                    tokenPushNotification.PartnerUserId = token.AssignedPartnerUserId ?? -1;
                                }

                                // Update only marks the row as modified; the write happens at the
                                // SaveChanges below, inside the same transaction.
                                try
                                {
                                    _mfaDbCtx.MobilePushNotification.Update(tokenPushNotification);
                                }
                                catch (Exception exception)
                                {
                                    transaction.Rollback();
                                    _log.DebugWithContext($"END: Error updating MobilePushNotification: TokenId:{request.TokenId}");
                                    return ApiResponse.BadRequest($"Error occurred while processing the request. Error = {exception.Message}", ResponseStatusCode.GeneralError);
                                }
                            }
                            else
                            {
                                // With no pre-provisioned row, a new one is created without
                                // SignChallenge or SigningPublicKey. No attestation is checked,
                                // and later updates and removals of this row will not require a
                                // signature.
                                tokenPushNotification = new MobilePushNotification
                                {
                                    PartnerUser = request.Username,
                                    PartnerId = token.PartnerId ?? -1,
                                    PushType = request.PushDevice.Apns == null ? (int)MobilePushType.Fcm : (int)MobilePushType.Apns,
                                    RelyingPartnerEndpoint = string.Empty,
                                    Device = request.PushDevice.Name,
                                    Token = request.PushDevice.Apns?.Token ?? request.PushDevice.Fcm?.Token,
                                    ApnsTopic = request.PushDevice.Apns?.Topic,
                                    CreateDate = DateTime.Now,
                                    DeviceId = token.Id,
                                    PartnerUserId = token.AssignedPartnerUserId ?? -1
                                };

                                try
                                {
                                    _mfaDbCtx.MobilePushNotification.Add(tokenPushNotification);
                                }
                                catch (Exception exception)
                                {
                                    transaction.Rollback();
                                    _log.DebugWithContext($"END: Error adding MobilePushNotification: TokenId:{request.TokenId} ex:{exception.Message}");
                                    return ApiResponse.BadRequest($"ERROR: {exception.Message}", ResponseStatusCode.GeneralError);
                                }
                            }

                            // FIDO data (if applicable)
                            if (request.PushDevice != null && request.PushDevice.FidoAttestationResponse != null)
                            {
                                try
                                {
                                    var fidoResponse = _fido2Service.ProcessAttestationResponse(request.PushDevice.FidoAttestationResponse, ipAddress);
                                    if (fidoResponse != null && fidoResponse.HasError)
                                    {
                                        transaction.Rollback();
                                        _log.DebugWithContext($"END: FIDO Attestation error: TokenId:{request.TokenId} Message:{fidoResponse.Message}");
                                        return ApiResponse.BadRequest($"ERROR: {fidoResponse.Message}", ResponseStatusCode.GeneralError);
                                    }
                                }
                                catch (Exception exception)
                                {
                                    transaction.Rollback();
                                    _log.DebugWithContext($"END: FIDO Attestation exception: TokenId:{request.TokenId} ex:{exception.Message}");
                                    return ApiResponse.BadRequest($"FIDO Attestation apiResponse error: {exception.Message}", ResponseStatusCode.GeneralError);
                                }
                            }

                            // Writes the push row changes, including the cleared challenge, inside
                            // the transaction.
                            try
                            {
                                _mfaDbCtx.SaveChanges();
                            }
                            catch (Exception exception)
                            {
                                transaction.Rollback();
                                _log.DebugWithContext($"END: Error saving MobilePushNotification: TokenId:{request.TokenId} ex:{exception.Message}");
                                return ApiResponse.BadRequest($"Error occurred while processing the request. Error = {exception.Message}", ResponseStatusCode.GeneralError);
                            }
                        }
                    }

                    // Save Token
                    try
                    {
                        // Persists the enabled status, cleared PhysicalDeviceId and provision date
                        // set above.
                        _mfaDbCtx.Device.Update(token);
                        _mfaDbCtx.SaveChanges();
                    }
                    catch (Exception exception)
                    {
                        transaction.Rollback();
                        _log.DebugWithContext($"END: Error updating Device: TokenId:{request.TokenId} ex:{exception.Message}");
                        return ApiResponse.BadRequest($"Error occurred while processing the data. Error = {exception.Message}", ResponseStatusCode.GeneralError);
                    }

                    // Only after this commit are the push row and device changes durable together.
                    transaction.Commit();
                }

                // This check runs after the commit. A tenant without settings gets an error
                // response even though the device has already been saved as provisioned.
                var partnerSettings = partner.Settings;
                if (partnerSettings == null)
                {
                    Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(partnerUser)
                    {
                        Type = (short)PartnerUserAuditType.ApplicationEvent,
                        Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                        Severity = (short)PartnerUserAuditSeverityType.Warning,
                        ResultCode = (int)ApiResponseCode.InvalidOath,
                        PrintedSerialNumber = "",
                        Ipv4 = ipAddress,
                        Result = $"Tenant {token.PartnerId} settings not found."
                    });
                    return ApiResponse.BadRequest($"Token {request.TokenId} is invalid.", ResponseStatusCode.DeviceInvalid);
                }

                // The issuer is picked through IsNullOrWhiteSpaceUseDefault, from the token's own
                // issuer name, then the configured mobile issuer, then the literal default string.
                // Label and SerialNumber both come from GetMobileProvisioningLabel.
                var tokenProvisionResponse = new TokenProvisionResponse
                {
                    Issuer = (token.MobileTokenIssuerName ?? null).IsNullOrWhiteSpaceUseDefault(_config.Server.MobileProvisioningIssuer.IsNullOrWhiteSpaceUseDefault("PelreZa (default)")),
                    Label = token.GetMobileProvisioningLabel(),
                    Account = partner.DomainName,
                    Username = partnerUser.LoginName,
                    SerialNumber = token.GetMobileProvisioningLabel(),
                    DeviceExpiration = token.SecretKeyExpiration,
                    Exportable = false,
                    Version = token.DeviceVersion
                };

                if (token.MobileUsage.IsPushCapable())
                {
                    // The app receives the device's push provision token, which TokenUpdate later
                    // requires it to present. FidoCredentialId comes from the first push row's
                    // FIDO app key handle. It is null when there is no FIDO app or no collection,
                    // but an empty collection makes First throw, and the outer catch then returns
                    // GeneralError.
                    tokenProvisionResponse.Push = new PushToken
                    {
                        ProvisionToken = token.PushProvisionToken,
                        FidoCredentialId = token.MobilePushNotification?.First().DeviceFidoApp?.KeyHandleB64
                    };
                }

                if (token.MobileUsage.HasOath())
                {
                    // The secret is decrypted and sent as a hex string, two hex characters per
                    // byte, so a 20-byte key yields 40 characters.
                    var secretBytes = token.GetDecryptedSecretKeyBytes(_mfaDbCtx, _config);
                    var secretHex = new HexData(secretBytes);
                    tokenProvisionResponse.Oath = new OathToken
                    {
                        SecretKey = secretHex.HexString,
                        Algorithm = token.Algorithm,
                        OtpLength = token.OtpLength,
                    };

                    // ReSharper disable once SwitchStatementMissingSomeCases
                    switch ((OtpType)token.OtpType)
                    {
                        case OtpType.Event:
                        case OtpType.EventChallenge:
                        case OtpType.EventChallengePin:
                        case OtpType.EventPin:
                            // Offline is true only for EventPin. StartingCounter is stored as a
                            // string: "10" parses to 10, while a null or non-numeric value gives
                            // 0.
                            tokenProvisionResponse.Oath.Hotp = new HotpToken
                            {
                                Offline = token.OtpType == (short)OtpType.EventPin,
                                StartingCounter = int.TryParse(token.StartingCounter, out var c) ? c : 0,
                            };
                            break;

                        case OtpType.TimeBased:
                        case OtpType.TimeBasedPin:
                        case OtpType.TimeBasedFixed:
                            // The time step falls back to 30 seconds when OtpWindowSize is null.
                            // T0 is parsed from the same StartingCounter string, with 0 as the
                            // fallback.
                            tokenProvisionResponse.Oath.Totp = new TotpToken
                            {
                                TimeStep = token.OtpWindowSize ?? 30,
                                StartTimeSecsT0 = int.TryParse(token.StartingCounter, out var t0) ? t0 : 0,
                            };
                            break;
                    }
                }

                // The message distinguishes a re-provision from a first provision using the flag
                // set in the provision-date check.
                response = new ApiResponse
                {
                    HttpStatusCode = HttpStatusCode.OK,
                    Data = tokenProvisionResponse,
                    Status = new ResponseStatus
                    {
                        Code = ResponseStatusCode.Success,
                        Message = reProvision ? $"Token {token.PrintedSerialNumber} has been re-provisioned." : $"Token {token.PrintedSerialNumber} has been provisioned."
                    }
                };
            }
            catch (Exception exception)
            {
                // Logged at error level, unlike the debug-level END messages of the handled
                // failures.
                _log.ErrorWithContext($"END: General exception: TokenId:{request.TokenId} ex:{exception.Message}");
                return ApiResponse.BadRequest($"ERROR: {exception.Message}", ResponseStatusCode.GeneralError);
            }

            return response;
        }

        /// <summary>
        /// Returns null when the push device is not yet enrolled for this user. Otherwise it audits
        /// an error and returns PushTokenAlreadyExistsForDevice, which both pre-provisioning and
        /// provisioning pass straight back to the caller.
        /// </summary>
        private ApiResponse CheckMobileDeviceHasEnrolledPushTokenForUser(Device token, PushDevice pushDevice, PartnerUser partnerUser, string ipAddress)
        {
            if (MobilePushNotification.MobileDeviceHasEnrolledPushTokenForUser(_mfaDbCtx, pushDevice, partnerUser))
            {
                var msg = "A push token already exists for this user on this device.";
                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(partnerUser)
                {
                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                    Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                    Severity = (short)PartnerUserAuditSeverityType.Error,
                    ResultCode = (int)ApiResponseCode.ServicePushTokenAlreadyExistsForUser,
                    PrintedSerialNumber = token.PrintedSerialNumber,
                    Ipv4 = ipAddress,
                    Result = msg
                });
                return ApiResponse.BadRequest(msg, ResponseStatusCode.PushTokenAlreadyExistsForDevice);
            }

            return null;
        }

        /// <summary>
        /// Updates mobile users push token.  This token is used to push messages to the device using the specified vendors push API.
        /// </summary>
        public ApiResponse TokenUpdate(TokenUpdateRequest request, string ipAddress)
        {

            // The update is guarded twice: by the provision token issued at provisioning, and, for
            // rows that have a signing key, by a signed challenge.
            _log.DebugWithContext("START");

            // No expiry check here, so the push token of an expired token can still be updated.
            var response = GetTokenData(request.TokenId, out Device token, out Partner partner, out PartnerUser partnerUser, false, ipAddress);
            if (response != null)
            {
                return response;
            }

            // The request must present the exact provision token returned by TokenProvision (an
            // ordinal, case-sensitive comparison); a missing or different value is answered with
            // NotFound.
            if (token.PushProvisionToken.IsNullOrEmpty() || !token.PushProvisionToken.Equals(request.ProvisionToken))
            {

                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(partnerUser)
                {
                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                    Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                    Severity = (short)PartnerUserAuditSeverityType.Notice,
                    ResultCode = (int)ApiResponseCode.InvalidOath,
                    PrintedSerialNumber = "",
                    Ipv4 = ipAddress,
                    Result = "Cannot update this push token. Provision token is missing or invalid."
                });

                return ApiResponse.NotFound($"Invalid Token Id: {request.TokenId}", ResponseStatusCode.DeviceInvalid);
            }

            // Reused for the challenge round trip, where only the status code and Data are
            // changed.
            response = new ApiResponse
            {
                HttpStatusCode = HttpStatusCode.OK,
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.Success,
                    Message = null
                }
            };

            // Should we send the signature challenge?
            var tokenPushNotification = MobilePushNotification.GetByDeviceId(_mfaDbCtx, token.Id);
            // Two-round handshake for rows that have a signing key. A call without a signature
            // stores a new 32-byte challenge and returns 428 PreconditionRequired with it. The
            // repeated call carrying a signature is validated against the row. Rows without a
            // signing key skip the handshake.
            if (tokenPushNotification != null)
            {
                if (!tokenPushNotification.SigningPublicKey.IsNullOrEmpty())
                {
                    if (request.Signature.IsNullOrEmpty())
                    {
                        var challenge = Base64UrlData.Random(32);
                        response.Data = new TokenUpdateResponse { Challenge = challenge };

                        // Update native api server for registered device
                        try
                        {
                            // Stores the challenge on the row so the validation in the next call
                            // has something to check against. A failure here returns 500.
                            tokenPushNotification.SetSignChallenge(_mfaDbCtx, challenge);
                        }
                        catch (Exception ex)
                        {
                            return ApiResponse.InternalServerError($"Error occurred while processing the request. Error = {ex.Message}", ResponseStatusCode.GeneralError);
                        }

                        response.HttpStatusCode = HttpStatusCode.PreconditionRequired;
                        response.Status.Code = ResponseStatusCode.SignatureRequested;
                        return response;
                    }

                    var signatureMatches = request.ValidateSignature(tokenPushNotification);
                    // The challenge is cleared before the result is checked, so a failed signature
                    // also consumes it and the client must request a new challenge.
                    tokenPushNotification.ClearSignChallenge(_mfaDbCtx);

                    // A bad signature returns 412 PreconditionFailed with SignatureInvalid and
                    // leaves the push token unchanged.
                    if (!signatureMatches)
                    {
                        response.HttpStatusCode = HttpStatusCode.PreconditionFailed;
                        response.Status.Code = ResponseStatusCode.SignatureInvalid;
                        return response;
                    }
                }
            }
            else
            {
                // Unlike TokenRemove, a token with no push row is an error here, because there is
                // nothing to update.
                return ApiResponse.BadRequest("Error occurred while processing the request. Error = no push notification.", ResponseStatusCode.GeneralError);
            }

            // update push device token
            try
            {
                // Reached when the signature is valid or when the row has no signing key.
                tokenPushNotification.UpdateMobileDeviceToken(_mfaDbCtx, request.NewToken);
            }
            catch (Exception ex)
            {
                return ApiResponse.InternalServerError($"Error occurred while processing the request. Error = {ex.Message}", ResponseStatusCode.GeneralError);
            }

            return new ApiResponse
            {
                HttpStatusCode = HttpStatusCode.OK,
                Data = null,
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.Success,
                    Message = $"Mobile device token successfully updated."
                }
            };

        }

        /// <summary>
        /// Removes the device's push registration and any linked FIDO app. It uses the same
        /// challenge handshake as TokenUpdate but does not require the provision token. A token
        /// that is not push-capable, or has no push row, still gets the success response without
        /// any change.
        /// </summary>
        public ApiResponse TokenRemove(TokenRemoveRequest request, string ipAddress)
        {

            _log.DebugWithContext("START");

            // Expiry is not checked, so expired tokens can still be removed.
            var response = GetTokenData(request.TokenId, out Device token, out Partner partner, out PartnerUser partnerUser, false, ipAddress);
            if (response != null)
            {
                return response;
            }

            response = new ApiResponse
            {
                HttpStatusCode = HttpStatusCode.OK,
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.Success,
                    Message = null
                }
            };

            // remove push data if applicable
            if (token.MobileUsage.IsPushCapable())
            {
                var pushNotification = MobilePushNotification.GetByDeviceId(_mfaDbCtx, token.Id);
                if (pushNotification != null)
                {
                    if (!pushNotification.SigningPublicKey.IsNullOrEmpty())
                    {
                        if (request.Signature.IsNullOrEmpty())
                        {
                            // First round: a fresh 32-byte challenge is stored and returned with
                            // 428. Unlike TokenUpdate, a failure to store it is reported as
                            // BadRequest rather than 500.
                            var challenge = Base64UrlData.Random(32);
                            response.Data = new TokenRemoveResponse { Challenge = challenge };

                            // Update native api server for registered device
                            try
                            {
                                pushNotification.SetSignChallenge(_mfaDbCtx, challenge);
                            }
                            catch (Exception ex)
                            {
                                return ApiResponse.BadRequest($"Error occurred while processing the request. Error = {ex.Message}", ResponseStatusCode.GeneralError);
                            }

                            response.HttpStatusCode = HttpStatusCode.PreconditionRequired;
                            response.Status.Code = ResponseStatusCode.SignatureRequested;
                            return response;
                        }

                        var signatureMatches = request.ValidateSignature(pushNotification);
                        // Cleared whether or not the signature matched, so each challenge allows
                        // one attempt.
                        pushNotification.ClearSignChallenge(_mfaDbCtx);

                        if (!signatureMatches)
                        {
                            response.HttpStatusCode = HttpStatusCode.PreconditionFailed;
                            response.Status.Code = ResponseStatusCode.SignatureInvalid;
                            return response;
                        }
                    }


                    // Deletion happens only after a valid signature, or directly when the row has
                    // no signing key.
                    if (!RemoveMobileToken(token, pushNotification))
                    {
                        return ApiResponse.BadRequest($"Error occurred while processing the request.", ResponseStatusCode.GeneralError);
                    }
                }
            }

            return new ApiResponse
            {
                HttpStatusCode = HttpStatusCode.OK,
                Data = null,
                Status = new ResponseStatus
                {
                    Code = ResponseStatusCode.Success,
                    Message = $"Removed provisioned token."
                }
            };
        }

        /// <summary>
        /// Returns null when the supplied credentials identify the user assigned to this token
        /// within the token's tenant; otherwise it audits the failure and returns 401, or 500 for
        /// unexpected errors. The config argument is used for the lookup, while the login option
        /// flags are read from _config.
        /// </summary>
        private ApiResponse AuthenticateRequestUsernamePassword(Device token, string username, string password, string ipAddress, IAppSettings config)
        {
            try
            {
                // A token without a tenant cannot be matched to any user, so it is audited with -1
                // for tenant and user and rejected.
                if (!token.PartnerId.HasValue)
                {
                    Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(-1, -1, DateTime.Now)
                    {
                        Type = (short)PartnerUserAuditType.ApplicationEvent,
                        Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                        Severity = (short)PartnerUserAuditSeverityType.Warning,
                        ResultCode = (int)ApiResponseCode.InvalidLogin,
                        PrintedSerialNumber = "",
                        Ipv4 = ipAddress,
                        Result = $"Token tenant {token.PartnerId} does not exist."
                    });
                    return ApiResponse.Unauthorized("Login failed. Invalid username or password.", ResponseStatusCode.PartnerUserLoginFailed);
                }

                // The lookup is scoped to the token's tenant. The two server flags decide whether
                // an SSO name or an email alias is accepted as the username.
                var user = PartnerUser.GetByUsernameAndPassword(_mfaDbCtx, config, token.PartnerId.Value, username, password, _config.Server.AllowLoginSsoName, _config.Server.AllowEmailAsAccountAlias, true);
                if (user == null)
                {
                    Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(token.PartnerId.Value, -1, DateTime.Now)
                    {
                        Type = (short)PartnerUserAuditType.ApplicationEvent,
                        Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                        Severity = (short)PartnerUserAuditSeverityType.Warning,
                        ResultCode = (int)ApiResponseCode.InvalidLogin,
                        PrintedSerialNumber = token.PrintedSerialNumber,
                        Ipv4 = ipAddress,
                        Result = $"Login failed for {username}. Invalid username or password."
                    });
                    return ApiResponse.Unauthorized("Login failed. Invalid username or password.", ResponseStatusCode.PartnerUserLoginFailed);
                }

                // Valid credentials alone are not enough: the user must be in the token's tenant
                // and be the exact user the token is assigned to.
                if (token.PartnerId != user.PartnerId || token.AssignedPartnerUserId != user.Id)
                {
                    Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(token.PartnerId.Value, user.Id, DateTime.Now)
                    {
                        Type = (short)PartnerUserAuditType.ApplicationEvent,
                        Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                        Severity = (short)PartnerUserAuditSeverityType.Warning,
                        ResultCode = (int)ApiResponseCode.InvalidLogin,
                        PrintedSerialNumber = token.PrintedSerialNumber,
                        Ipv4 = ipAddress,
                        Result = "This token is not for this user."
                    });
                    return ApiResponse.Unauthorized("Login failed.", ResponseStatusCode.PartnerUserLoginFailed);
                }
            }
            catch (AuthenticationException exception)
            {
                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(exception.User)
                {
                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                    Action = (short)PartnerUserAuditEventType.AuthenticatedSSO,
                    Severity = (short)PartnerUserAuditSeverityType.Warning,
                    ResultCode = (int)ApiResponseCode.InvalidLogin,
                    PrintedSerialNumber = "",
                    Ipv4 = ipAddress,
                    Result = $"Login failed for {username}. {exception.Message}."
                });
                return ApiResponse.Unauthorized("Login failed.", ResponseStatusCode.PartnerUserLoginFailed);
            }
            catch (Exception exception)
            {
                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit
                {
                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                    Action = (short)PartnerUserAuditEventType.AuthenticatedSSO,
                    Severity = (short)PartnerUserAuditSeverityType.Error,
                    ResultCode = (int)ApiResponseCode.ServiceError,
                    PrintedSerialNumber = "",
                    Ipv4 = ipAddress,
                    Result = $"Login failed for {username}. {exception.Message}."
                });
                return ApiResponse.InternalServerError("Login error.", ResponseStatusCode.GeneralError);
            }

            return null;
        }

        /// <summary>
        /// Runs the shared eligibility checks in a fixed order: the token exists, is assigned, is
        /// not disabled, can be provisioned over the air, has an unexpired key when requested, has
        /// an existing assigned user, and that user has a tenant. The first failure is audited and
        /// returned. On success it returns null with all three outs set. On failure partner and
        /// partnerUser stay null unless set before the failing check, and token holds whatever the
        /// lookup found.
        /// </summary>
        private ApiResponse GetTokenData(string tokenId, out Device token, out Partner partner, out PartnerUser partnerUser, bool validateSecretKeyExpiration, string ipAddress)
        {

            _log.DebugWithContext("START");

            // Set up front because every out parameter must be assigned before the early returns.
            partner = null;
            partnerUser = null;

            token = Device.GetByUniqueIdentifier(_mfaDbCtx, -1, tokenId);
            if (token == null)
            {
                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit
                {
                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                    Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                    Severity = (short)PartnerUserAuditSeverityType.Notice,
                    ResultCode = (int)ApiResponseCode.InvalidOath,
                    PrintedSerialNumber = "",
                    Ipv4 = ipAddress,
                    Result = $"Token Identifier {tokenId} does not exist."
                });
                return ApiResponse.BadRequest($"Invalid Token Id: {tokenId}", ResponseStatusCode.DeviceInvalid);
            }

            // From here on AssignedPartnerUserId is known to have a value, which is why the later
            // audits and the user lookup use .Value directly.
            if (!token.AssignedPartnerUserId.HasValue)
            {
                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(token.PartnerId ?? -1)
                {
                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                    Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                    Severity = (short)PartnerUserAuditSeverityType.Notice,
                    ResultCode = (int)ApiResponseCode.ServiceTokenNotAssigned,
                    PrintedSerialNumber = token.PrintedSerialNumber,
                    Ipv4 = ipAddress,
                    Result = $"Token {token.PrintedSerialNumber} is not assigned to a user."
                });
                return ApiResponse.BadRequest($"Invalid Token Id: {tokenId}", ResponseStatusCode.DeviceNotAssigned);
            }

            if (token.IsDisabled)
            {
                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(token.PartnerId ?? -1, token.AssignedPartnerUserId.Value)
                {
                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                    Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                    Severity = (short)PartnerUserAuditSeverityType.Warning,
                    ResultCode = (int)ApiResponseCode.InvalidOath,
                    PrintedSerialNumber = token.PrintedSerialNumber,
                    Ipv4 = ipAddress,
                    Result = $"Token {tokenId} is disabled. The token must be enabled first."
                });
                return ApiResponse.BadRequest($"Invalid Token Id: {tokenId}", ResponseStatusCode.DeviceInvalid);
            }

            if (!token.CanProvisionOta)
            {
                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(token.PartnerId ?? -1, token.AssignedPartnerUserId.Value)
                {
                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                    Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                    Severity = (short)PartnerUserAuditSeverityType.Error,
                    ResultCode = (int)ApiResponseCode.InvalidOath,
                    PrintedSerialNumber = token.PrintedSerialNumber,
                    Ipv4 = ipAddress,
                    Result = $"Token {tokenId} cannot be provisioned. It is not a valid token type."
                });
                return ApiResponse.BadRequest($"Invalid Token Id: {tokenId}", ResponseStatusCode.DeviceInvalid);
            }

            // An expired key blocks the request only when the caller asked for the check and the
            // server enforces expiration. Without enforcement the expiry is audited at Notice
            // level and processing continues.
            if (validateSecretKeyExpiration && token.IsSecretKeyExpired)
            {
                if (_config.Server.ServerEnforceMobileTokenProvisioningExpiration)
                {
                    Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(token.PartnerId ?? -1, token.AssignedPartnerUserId.Value)
                    {
                        Type = (short)PartnerUserAuditType.ApplicationEvent,
                        Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                        Severity = (short)PartnerUserAuditSeverityType.Error,
                        ResultCode = (int)ApiResponseCode.ServiceTokenExpired,
                        PrintedSerialNumber = token.PrintedSerialNumber,
                        Ipv4 = ipAddress,
                        Result = "Token is expired."
                    });
                    return ApiResponse.BadRequest($"Token {token.PrintedSerialNumber} is not valid or ineligible for this request.", ResponseStatusCode.DeviceExpired);
                }
                else
                {
                    Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(token.PartnerId ?? -1, token.AssignedPartnerUserId.Value)
                    {
                        Type = (short)PartnerUserAuditType.ApplicationEvent,
                        Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                        Severity = (short)PartnerUserAuditSeverityType.Notice,
                        ResultCode = (int)ApiResponseCode.ServiceTokenExpired,
                        PrintedSerialNumber = token.PrintedSerialNumber,
                        Ipv4 = ipAddress,
                        Result = $"Token is expired but global server config settings are allowing it."
                    });
                }
            }

            // The user is loaded from the token's assignment. The tenant is then taken from the
            // user's Tenant rather than from token.PartnerId.
            partnerUser = PartnerUser.GetById(_mfaDbCtx, token.AssignedPartnerUserId.Value);
            if (partnerUser == null)
            {
                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(token.PartnerId ?? -1, token.AssignedPartnerUserId.Value)
                {
                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                    Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                    Severity = (short)PartnerUserAuditSeverityType.Notice,
                    ResultCode = (int)ApiResponseCode.InvalidOath,
                    PrintedSerialNumber = token.PrintedSerialNumber,
                    Ipv4 = ipAddress,
                    Result = $"Token {tokenId} is invalid. PartnerUserId {token.AssignedPartnerUserId} not set."
                });
                return ApiResponse.BadRequest($"Token Id {tokenId} is invalid.", ResponseStatusCode.DeviceInvalid);
            }

            partner = partnerUser.Tenant;
            if (partner == null)
            {
                Utility.Log.Audit(_mfaDbCtx, new PartnerUserAudit(token.PartnerId ?? -1, token.AssignedPartnerUserId.Value)
                {
                    Type = (short)PartnerUserAuditType.ApplicationEvent,
                    Action = (short)PartnerUserAuditEventType.TokenProvisioned,
                    Severity = (short)PartnerUserAuditSeverityType.Notice,
                    ResultCode = (int)ApiResponseCode.InvalidOath,
                    PrintedSerialNumber = token.PrintedSerialNumber,
                    Ipv4 = ipAddress,
                    Result = $"Token Id {tokenId} is invalid. PartnerId {token.PartnerId} not found."
                });
                return ApiResponse.BadRequest($"Token Id {tokenId} is invalid.", ResponseStatusCode.DeviceInvalid);
            }

            return null;
        }

        /// <summary>
        /// Deletes a push registration and, when it references one, its DeviceFidoapp row, both in
        /// one transaction. Returns true on success, and also when there is nothing to delete (null
        /// row). Returns false after rolling back on any exception, including one from the FIDO app
        /// lookup or the save.
        /// </summary>
        private bool RemoveMobileToken(Device token, MobilePushNotification mobilePushNotification)
        {
            _log.DebugWithContext("START");

            if (mobilePushNotification == null) return true;

            var transaction = _mfaDbCtx.Database.BeginTransaction();
            try
            {
                // The FIDO app is removed first, while its id is still available from the push
                // row; both deletions are written by the single SaveChanges below.
                if (mobilePushNotification.DeviceFidoAppId.HasValue)
                {
                    var deviceFidoApp = DeviceFidoapp.GetById(_mfaDbCtx, mobilePushNotification.DeviceFidoAppId.Value);
                    _mfaDbCtx.DeviceFidoapp.Remove(deviceFidoApp);
                }

                _mfaDbCtx.MobilePushNotification.Remove(mobilePushNotification);
                _mfaDbCtx.SaveChanges();
            }
            catch (Exception)
            {
                transaction.Rollback();
                return false;
            }

            // Committed only after SaveChanges succeeded; the rollback path returns before this
            // point.
            transaction.Commit();

            return true;
        }
    }
}
