/*
 * Verifies WebAuthn/FIDO2 registration (attestation) and sign-in (assertion) responses against
 * records in the MFA database. On success it updates the stored credential and, for sign-in, can
 * issue a session token. Registration starts from the pending DeviceFidoapp row found by challenge
 * and runs client data, origin, RP ID hash, flag, algorithm, attestation and metadata trust-path
 * checks. It then either removes that row or fills in the public key, credential ID and counter.
 * Sign-in finds the row by credential ID, checks device, tenant, challenge and client data,
 * verifies the signature with the stored key, requires an increasing signature counter and may
 * create a legacy or JWT session token. Both paths share the origin rule in IsValidRelatedOrigin,
 * and both write their outcomes to the audit log through the same MFA context.
 */
using FidoMdsDb.Context;
using FidoMdsDb.Entity;
using log4net;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Org.BouncyCastle.Utilities.Encoders;
using CymeDor.Constants.FIDO2;
using CymeDor.FIDO.FIDO2;
using CymeDor.Logging;
using CymeDor.Models;
using CymeDor.Utility;
using DalsaRo;
using DalsaRo.Configuration;
using DalsaRo.Crypto;
using ElsaRix.JSON.Type;
using SolvoVex;
using SolvoVex.Constant;
using SolvoVex.Context;
using SolvoVex.Entity;
using SessionType = CymeDor.Constants.FIDO2.SessionType;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;

namespace CymeDor.Services
{
    /// <summary>
    /// Holds one MFA context for device, partner, challenge, session and audit rows, and one
    /// metadata context for attestation checks. Both public methods change tracked entities and
    /// call SaveChanges on the MFA context at several points, so an entity change made earlier in a
    /// request is written by whichever later save runs on that context.
    /// </summary>
    public class Fido2Service : IFido2Service
    {
        /// <summary>
        /// Every SaveChanges in this class goes through this context, so each call writes all
        /// pending changes tracked on it, not only the ones made just before it.
        /// </summary>
        private readonly SolvoVexContext _mfaDbCtx;
        /// <summary>
        /// Passed to attestation statement verification and used for the AAGUID metadata lookup
        /// during registration; the sign-in path never touches it.
        /// </summary>
        private readonly FidoMdsDbContext _fidoMdsDbCtx;
        /// <summary>
        /// Supplies the RP ID, the configured origin, the related-origins cache lifetime, the
        /// offline credential switch and the JWT signing secret.
        /// </summary>
        private readonly IAppSettings _appSettings;
        /// <summary>
        /// Static and shared by all instances; failure paths log here as well as writing an audit
        /// row through Log.Audit.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(Fido2Service));

        /// <summary>
        /// Stores the two contexts and the settings without checks, so a null argument only shows
        /// up when a method first uses it.
        /// </summary>
        public Fido2Service(SolvoVexContext mfaDbCtx, FidoMdsDbContext fidoMdsDbCtx, IAppSettings appSettings)
        {
            _mfaDbCtx = mfaDbCtx;
            _fidoMdsDbCtx = fidoMdsDbCtx;
            _appSettings = appSettings;
        }
        /// <summary>
        /// This is the private call to the processFido2RegResponse method
        ///
        /// This methods checks attestationResponse to see if the
        /// credential is ok, then inserts the blob into the DB.  From restored values
        /// are INSERTED into the DB.
        /// </summary>
        /// <param name="response"></param>
        /// <returns>Base64 Encoded value with true/false if process succeeds</returns>
        /// <exception cref="Exception">Thrown if the client data type or origin is invalid</exception>
        public FidoServiceResponse ProcessAttestationResponse(ServerAuthenticatorAttestationResponse response, string ipAddress)
        {
            // retrieve device and user information from the database based on the challenge.
            var fido2Device = DeviceFidoapp.GetByChallenge(_mfaDbCtx, response.ClientDataJSON.Challenge);
            // No pending registration matches the challenge, so there is no row to remove, and the
            // audit uses -1 for partner and user because neither is known. The first argument true
            // marks the response as a failure; the success return at the end passes false.
            if (fido2Device == null)
            {
                _log.ErrorWithContext($"ClientData Challenge {response.ClientDataJSON.Challenge} is invalid.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(-1, -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_AUTHENTICATION_FAILURE,
                    Ipv4 = ipAddress,
                    Result = $"ClientData Challenge {response.ClientDataJSON.Challenge} is invalid."
                }, "ProcessAttestationResponse");
                return new FidoServiceResponse(true, "Invalid ClientData Challenge value.");
            }
            // Loads the linked Device explicitly so the checks below can read it. A row with no
            // DeviceId or no linked Device is treated as an invalid credential.
            _mfaDbCtx.Entry(fido2Device).Reference(d => d.Device).Load();
            if (!fido2Device.DeviceId.HasValue || fido2Device.Device == null)
            {
                // From here on, nearly every rejection deletes the pending registration row and
                // saves at once, so the same challenge cannot be completed after a failure. The
                // origin check below is the one rejection that throws without deleting the row or
                // writing an audit.
                _mfaDbCtx.Remove(fido2Device);
                _mfaDbCtx.SaveChanges();
                _log.ErrorWithContext($"DeviceId: {fido2Device.DeviceId} is missing.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(fido2Device.PartnerId, fido2Device.PartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_AUTHENTICATION_FAILURE,
                    Ipv4 = ipAddress,
                    Result = $"DeviceId: {fido2Device.DeviceId} is missing."
                }, "ProcessAttestationResponse");
                return new FidoServiceResponse(true, "Invalid credential.");
            }
            var device = fido2Device.Device;

            // A disabled device cannot finish registration; the failure is recorded as an invalid
            // device state rather than an authentication failure.
            if (device.IsDisabled)
            {
                _mfaDbCtx.Remove(fido2Device);
                _mfaDbCtx.SaveChanges();
                _log.ErrorWithContext("Token is not enabled.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_VALIDATE,
                    Severity = Audit.SEVERITY_ERROR,
                    ResultCode = Audit.CODE_INVALID_DEVICE_STATE,
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Ipv4 = ipAddress,
                    Result = "Token is not enabled."
                }, "ProcessAttestationResponse");
                return new FidoServiceResponse(true, "Invalid credential.");
            }
            // A device whose secret key has expired is refused in the same way, with the pending
            // row removed before the audit is written.
            if (device.IsSecretKeyExpired)
            {
                _mfaDbCtx.Remove(fido2Device);
                _mfaDbCtx.SaveChanges();
                _log.ErrorWithContext("Token is expired");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_VALIDATE,
                    Severity = Audit.SEVERITY_ERROR,
                    ResultCode = Audit.CODE_AUTHENTICATION_FAILURE,
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Ipv4 = ipAddress,
                    Result = "Fido2Registration - Token is expired"
                }, "ProcessAttestationResponse");
                return new FidoServiceResponse(true, "Invalid credential.");
            }
            // Client data produced by a get (sign-in) call carries a different type, so this
            // refuses an assertion sent to the registration path. This failure and the ones after
            // it throw instead of returning a failure response, so callers must handle both forms.
            var clientData = response.ClientDataJSON;
            // Verify type is webauthn.create
            if (clientData.Type != ClientDataType.WEBAUTHN_CREATE)
            {
                _mfaDbCtx.Remove(fido2Device);
                _mfaDbCtx.SaveChanges();
                _log.ErrorWithContext($"ClientData Type not correct, should equal '{ClientDataType.WEBAUTHN_CREATE}'");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_AUTHORIZATION_FAILURE,
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Ipv4 = ipAddress,
                    Result = $"ClientData Type not correct, should equal '{ClientDataType.WEBAUTHN_CREATE}'."
                }, "ProcessAttestationResponse");
                throw new Exception("Invalid operation.");
            }
            // Verify origin matches the Relying Party's origin.
            if (!IsValidRelatedOrigin(clientData.Origin))
            {
                // Uses IsValidRelatedOrigin, the same origin rule the sign-in path applies in
                // VerifyCredential.
                _log.ErrorWithContext("ClientData Origin not correct, should equal Relying Party's origin.");
                throw new Exception("Invalid operation.");
            }

            // The RP ID hash in the authenticator data must match the configured RpId, which ties
            // the new credential to this relying party; a mismatch throws ArgumentException.
            var attestationObject = response.AttestationObject;
            // Verify that the rpIdHash in authData is the SHA-256 hash of the RP ID expected by the RP.
            if (!attestationObject.AuthenticatorData.IsRpIdHashValid(_appSettings.FIDO.V2.RpId))
            {
                _mfaDbCtx.Remove(fido2Device);
                _mfaDbCtx.SaveChanges();
                _log.ErrorWithContext("RpIdHash in AuthenticatorData is not valid.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_COMPLETE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_AUTHORIZATION_FAILURE,
                    Result = "RpIdHash in AuthenticatorData is not valid.",
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Ipv4 = ipAddress
                }, "ProcessAttestationResponse");
                throw new ArgumentException("Invalid input");
            }

            // Verify that the User Present bit of the flags in authData is set.
            if (!response.AttestationObject.AuthenticatorData.IsUserPresent())
            {
                _mfaDbCtx.Remove(fido2Device);
                _mfaDbCtx.SaveChanges();
                _log.ErrorWithContext("Test of user presence failed.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_COMPLETE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_AUTHORIZATION_FAILURE,
                    Result = "User presence is required but has not been verified.",
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Ipv4 = ipAddress
                }, "ProcessAttestationResponse");
                throw new ArgumentException("Invalid input");
            }

            // User verification is demanded only for FidoMso devices; other device types are
            // accepted with the presence flag alone.
            if (device.OtpType == (int)OtpType.FidoMso && !response.AttestationObject.AuthenticatorData.IsUserVerified())
            {
                _mfaDbCtx.Remove(fido2Device);
                _mfaDbCtx.SaveChanges();
                _log.ErrorWithContext("Test of user verification failed.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_COMPLETE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_AUTHORIZATION_FAILURE,
                    Result = "User verification is required but has not been verified.",
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Ipv4 = ipAddress
                }, "ProcessAttestationResponse");
                throw new ArgumentException("Invalid input");
            }
            var authenticatorData = response.AttestationObject.AuthenticatorData;
            // The key's COSE algorithm is encoded to an integer. A result of -1 is refused, and so
            // is any id not in the set built from Algorithm.Values.
            var coseExKeyAlgorithmId = Algorithm.EncodeToInt(authenticatorData.AttestationData.PublicKey.Algorithm);
            // SCs need to implement only one of these first two algorithms, though are encouraged to implement more.
            var supportedAlgorithmIds = new HashSet<int>(Algorithm.Values.Select(a => Algorithm.EncodeToInt(a)));
            if (coseExKeyAlgorithmId == -1 || !supportedAlgorithmIds.Contains(coseExKeyAlgorithmId))
            {
                _mfaDbCtx.Remove(fido2Device);
                _mfaDbCtx.SaveChanges();
                _log.ErrorWithContext($"Public key algorithm { authenticatorData.AttestationData.PublicKey.Algorithm } not allowed.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_COMPLETE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_AUTHORIZATION_FAILURE,
                    Result = $"Public key algorithm { authenticatorData.AttestationData.PublicKey.Algorithm } not allowed.",
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Ipv4 = ipAddress
                }, "ProcessAttestationResponse");
                throw new ArgumentException("Invalid input");
            }

            // convert the CBOR Exponent to a fidoAlgorithm
            UInt16 fidoAlgorithm;
            // Only EC keys carry a curve, which is passed through; every other key type passes 0
            // as the curve.
            if (authenticatorData.AttestationData.PublicKey is EccKey eccKey)
            {
                fidoAlgorithm = Algorithm.GetFidoAlgorithm(coseExKeyAlgorithmId, eccKey.Curve);
            }
            else
            {
                fidoAlgorithm = Algorithm.GetFidoAlgorithm(coseExKeyAlgorithmId, 0);
            }

            // The raw public key and the credential ID are wrapped in Base64UrlData so they can be
            // stored as Base64url strings below. ProcessAssertionResponse later finds the row by
            // this credential ID string and decodes this key to check signatures.
            var hexCredKey = new Base64UrlData(authenticatorData.AttestationData.PublicKey.GetRawKey());
            var hexCredentialId = new Base64UrlData(authenticatorData.AttestationData.CredentialId);

            // Checks the format-specific attestation statement against the client data and
            // authenticator data, with access to the metadata database. A false result removes the
            // pending row and returns a failure instead of throwing.
            var validationResult = response.AttestationObject.AttestationStatement.Verify(_fidoMdsDbCtx, clientData, authenticatorData);

            // verification of attestation objects requires that the Relying Party has a trust anchor to validate against.
            // Verify that attestation is valid. SCs can be matched against the Metadata Service(https://fidoalliance.org/metadata/),
            // which is an authoritative source of FIDO Authenticator metadata, including a repository for the verification trust anchors.
            if (!validationResult)
            {
                _mfaDbCtx.Remove(fido2Device);
                _mfaDbCtx.SaveChanges();
                _log.ErrorWithContext("Unable to validate attestation.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_AUTHORIZATION_FAILURE,
                    Result = "Unable to validate attestation signature.",
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Ipv4 = ipAddress
                }, "ProcessAttestationResponse");
                return new FidoServiceResponse(true, "Unable to validate attestation.");
            }

            // Metadata-driven trust path validation and certificate chain augmentation (best-effort).
            // Looks up the authenticator's trusted attestation roots using the AAGUID and,
            // for TPM statements, optionally augments the cert chain and validates the path.
            bool trustPathValidated = true;
            // trustPathValidated starts true, so it turns false only when the TPM path check fails
            // or an exception occurs. A missing metadata entry only logs a warning, and formats
            // other than TPM skip the chain step entirely.
            try
            {
                string aaguidString = authenticatorData.AttestationData.Aaguid.GetGuidString();
                var authenticator = MetadataBlobPayloadEntry.GetByAaguid(_fidoMdsDbCtx, aaguidString);
                if (authenticator == null)
                {
                    _log.WarnWithContext($"No metadata statement found for AAGUID {aaguidString}.");
                }
                else if (string.Equals(response.AttestationObject.Format, AttestationStatementFormat.TPM_ATTESTATION, StringComparison.Ordinal))
                {
                    // For TPM statements, attempt augmentation and validation using the DB trust anchors
                    if (response.AttestationObject.AttestationStatement is TpmAttestationStatement tpmStmt)
                    {
                        // Passing the found entry lets the chain be completed with its attestation
                        // roots. The call may add certificates to tpmStmt.CaCertChain, and those
                        // changes stay on the statement object.
                        trustPathValidated = ValidateTpmTrustPathAndOptionallyAugmentChain(tpmStmt, authenticator);
                        if (!trustPathValidated)
                        {
                            _log.WarnWithContext($"TPM trust path validation failed for AAGUID {aaguidString}.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the AAGUID conversion, the metadata query or the chain step
                // counts as a failed trust path. It leads to the same rejection as a validation
                // failure rather than escaping to the caller.
                _log.WarnWithContext("Metadata lookup/trust path step failed (continuing as failure).", ex);
                trustPathValidated = false;
            }

            if (!trustPathValidated)
            {
                _mfaDbCtx.Remove(fido2Device);
                _mfaDbCtx.SaveChanges();
                _log.ErrorWithContext("Unable to validate attestation.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_REGISTER_SECURITY_KEY_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_AUTHORIZATION_FAILURE,
                    Result = "Unable to validate attestation signature.",
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Ipv4 = ipAddress
                }, "ProcessAttestationResponse");
                return new FidoServiceResponse(true, "Unable to validate attestation.");
            }

            //Attestation Collected, Save information to device
            fido2Device.UserDefinedName = DeviceFidoapp.GetDefaultSecurityKeyName(_mfaDbCtx, fido2Device.PartnerId, fido2Device.PartnerUserId ?? -1, fido2Device.AppIdFriendlyName);
            // The default name set above, the completed state and the key, AAGUID, credential ID
            // and counter fields below, together with the device's ProvisionDate, are all written
            // by the single SaveChanges that follows them.
            fido2Device.State = DeviceFidoapp.STATE_REGISTRATION_COMPLETED;
            // Set the FIDO public key
            fido2Device.AppIdEcc256publicCertB64 = hexCredKey.Base64UrlEncoded;
            // Set the AAGUID
            fido2Device.Aaguid = authenticatorData.AttestationData.Aaguid.GetGuidString();
            // Set the KeyHandle with the FIDO Key handle
            fido2Device.KeyHandleB64 = hexCredentialId.Base64UrlEncoded;
            //Set the Count Value
            fido2Device.LastCounter = (int)BitUtility.ToUInt32BE(BitConverter.GetBytes(authenticatorData.SignCount));
            // One timestamp feeds both LastUpdateDate and the device ProvisionDate so the two
            // always agree.
            var dt = DateTime.Now;
            fido2Device.LastUpdateDate = dt;
            fido2Device.ChallengeHashB64 = string.Empty; //-- clear out the challenge hash
            device.ProvisionDate = dt;
            _mfaDbCtx.SaveChanges();

            //Success
            var authenticationMethod = device.OtpType == (int)OtpType.FidoMso ? 10 : 8;
            // The audit links the AuthenticationMethod row with id 10 for FidoMso devices and 8
            // for all others. If no such row exists, auth is null and the audit is written without
            // a method.
            var auth = _mfaDbCtx.AuthenticationMethod.FirstOrDefault(b => b.Id == authenticationMethod);
            Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
            {
                Type = Audit.TYPE_ACTIVITY,
                Action = Audit.ACTION_REGISTER_SECURITY_KEY_VALIDATE,
                Severity = Audit.SEVERITY_INFO,
                ResultCode = Audit.CODE_SUCCESS,
                PrintedSerialNumber = device.PrintedSerialNumber,
                Ipv4 = ipAddress,
                AuthenticationMethod = auth,
                Result = "FIDO2 token registration successful."
            }, "ProcessAttestationResponse");
            // Success carries the new credential's row id and display name back to the caller,
            // with status "ok" and an empty error message.
            return new FidoServiceResponse(false, "FIDO2 token registration successful.", new ServerPublicKeyCredentialResponse()
            { FidoTokenId = fido2Device.Id, FidoTokenName = fido2Device.UserDefinedName, Status = "ok", ErrorMessage = string.Empty });
        }

        /// <summary>
        /// This is the private call to the processFido2AuthResponse method
        ///
        /// This method checks the assertion response to see if the
        /// credential is ok, then updates the device in the DB.
        /// </summary>
        /// <returns>Base64 Encoded value with true/false if process succeeds</returns>
        public FidoServiceResponse ProcessAssertionResponse(ServerPublicKeyCredential credential, string ipAddress = null, string sessionType = SessionType.LEGACY, Partner apiKeyTenant = null)
        {
            // A null credential or a response that is not an assertion is refused before any
            // database access. This guarantees the casts on the next line and inside
            // VerifyCredential succeed.
            if (credential == null || credential.Response is not ServerAuthenticatorAssertionResponse)
            {
                _log.ErrorWithContext("Invalid response type.");
                return new FidoServiceResponse(true, "Invalid response type.");
            }

            var assertionResponse = (ServerAuthenticatorAssertionResponse)credential.Response;
            var clientData = assertionResponse.ClientDataJSON;
            var credentialid = credential.Id.Base64UrlEncoded;
            // The challenge record is fetched now but only checked after the device and tenant
            // checks, so a null or expired record fails at that later step.
            var fidoserverData = FidouafserverData.GetByChallenge(_mfaDbCtx, clientData.Challenge);
            // retrieve device and user information from the database based on the credential ID
            DeviceFidoapp fido2Device = DeviceFidoapp.GetFido2Credential(_mfaDbCtx, credentialid);
            // No row holds this Base64url credential ID. With no device known, nothing can be
            // counted as a failed attempt, and partner and user are audited as -1.
            if (fido2Device == null)
            {
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(-1, -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_INVALID_DEVICE_STATE,
                    Ipv4 = ipAddress,
                    Result = $"Credential ID: {credentialid} value is invalid or the token is not enabled."
                }, "ProcessAssertionResponse");
                return new FidoServiceResponse(true, "Invalid credential ID.");
            }

            // retrieve device and user information from the database based on the credential ID
            var device = Device.GetById(_mfaDbCtx, fido2Device.DeviceId ?? -1);
            // A null DeviceId is looked up as -1. Like the step above, this rejection does not
            // touch any failure count.
            if (device == null)
            {
                _log.ErrorWithContext($"DeviceId: {fido2Device.DeviceId} value is invalid.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(fido2Device.PartnerId, fido2Device.PartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_AUTHENTICATION_FAILURE,
                    Ipv4 = ipAddress,
                    Result = $"Unable to verify credential. {fido2Device.DeviceId} is invalid."
                }, "ProcessAssertionResponse");
                return new FidoServiceResponse(true, "Invalid credential.");
            }
            // Only the Enabled status passes. From here on, most rejections call
            // IncrementFailedAuthenticationRequests so failures accumulate on the device; the
            // partner, tenant and partner-user rejections do not.
            if (device.Status != DeviceEnabledStatus.Enabled)
            {
                _log.ErrorWithContext("Token is not enabled.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                    Severity = Audit.SEVERITY_ERROR,
                    ResultCode = Audit.CODE_INVALID_DEVICE_STATE,
                    Ipv4 = ipAddress,
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Result = "Token is not enabled."
                }, "ProcessAssertionResponse");
                IncrementFailedAuthenticationRequests(device);
                return new FidoServiceResponse(true, "Invalid credential ID.");
            }

            // The partner is read from the credential row, not from the caller, and is needed
            // later for the session token's tenant claim.
            var partner = _mfaDbCtx.Partner.FirstOrDefault(x => x.Id == fido2Device.PartnerId);
            if (partner == null)
            {
                _log.ErrorWithContext($"PartnerId: {fido2Device.PartnerId} is invalid.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(-1, -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_INVALID_TENANT,
                    Ipv4 = ipAddress,
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Result = $"PartnerId: {fido2Device.PartnerId} is invalid."
                }, "ProcessAssertionResponse");
                return new FidoServiceResponse(true, "Invalid credential ID.");
            }

            // When the caller authenticated with a tenant API key, the credential must belong to
            // that same partner; a null apiKeyTenant skips the check. Example: a credential of
            // partner 7 presented with partner 9's key is refused.
            if (apiKeyTenant != null && partner.Id != apiKeyTenant.Id)
            {
                _log.ErrorWithContext($"PartnerId: {fido2Device.PartnerId} does not match the expected id ({apiKeyTenant.Id}).");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit()
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_INVALID_TENANT,
                    Ipv4 = ipAddress,
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Result = $"PartnerId: {fido2Device.PartnerId} does not match the expected id ({apiKeyTenant.Id})."
                }, "ProcessAssertionResponse");
                return new FidoServiceResponse(true, "Invalid credential ID.");
            }

            // The stored Base64url public key is decoded once here and reused for the signature
            // check and for the offline credential.
            var devicePubKey = new Base64UrlData(fido2Device.AppIdEcc256publicCertB64);
            // coseExAlgorithm is fixed at 1, and coseEsAlgorithm stays 0 unless the key length
            // selects an algorithm: 259 bytes selects RS256 and 65 bytes selects ES256. Both
            // values go to CryptoUtility.ValidateSignature as they are.
            ushort coseEsAlgorithm = 0;
            UInt16 coseExAlgorithm = 1;

            // Decode PublicKey based on whether RS256 or ES256
            if (devicePubKey.Bytes.Length == 259)
            {
                //RS256
                coseEsAlgorithm = Algorithm.RS256;
            }

            if (devicePubKey.Bytes.Length == 65)
            {
                //ES256
                coseEsAlgorithm = Algorithm.ES256;
            }

            // The challenge must exist and not be expired. Its UserVerification value is read
            // further down, which depends on this null check having passed.
            if (fidoserverData == null || fidoserverData.IsExpired)
            {
                _log.ErrorWithContext("Invalid Challenge - Unable to verify credential");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_INVALID_CHALLENGE,
                    Ipv4 = ipAddress,
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Result = "Fido2Attestation - Invalid Challenge Credential could not be verified."
                }, "ProcessAssertionResponse");
                IncrementFailedAuthenticationRequests(device);
                return new FidoServiceResponse(true, "Unable to verify credential.");
            }

            // VerifyCredential checks the RP ID hash, credential type and ID, client data type,
            // token binding and origin, and fails if any one of them fails.
            if (!VerifyCredential(credential))
            {
                _log.ErrorWithContext("Unable to verify credential");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_CREDENTIAL_NOT_PRESENT,
                    Ipv4 = ipAddress,
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Result = "Credential could not be verified."
                }, "ProcessAssertionResponse");
                IncrementFailedAuthenticationRequests(device);
                return new FidoServiceResponse(true, "Unable to verify credential.");
            }

            // User presence is always checked; user verification only when required.
            {
                //User presence is required, is the user present?
                if (!assertionResponse.AuthenticatorData.IsUserPresent())
                {
                    _log.ErrorWithContext("User presence is required but has not been verified.");
                    Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                    {
                        Type = Audit.TYPE_ERROR,
                        Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                        Severity = Audit.SEVERITY_WARNING,
                        ResultCode = Audit.CODE_INVALID_CHALLENGE,
                        Ipv4 = ipAddress,
                        PrintedSerialNumber = device.PrintedSerialNumber,
                        Result = "User presence is required but has not been verified."
                    }, "ProcessAssertionResponse");
                    IncrementFailedAuthenticationRequests(device);
                    return new FidoServiceResponse(true, "Unable to verify credential.");
                }

                // The requirement comes from the challenge record. The same authenticator may
                // therefore pass without verification for one challenge and be refused for
                // another.
                if (fidoserverData.UserVerification == UserVerificationRequirement.REQUIRED && !assertionResponse.AuthenticatorData.IsUserVerified())
                {
                    _log.ErrorWithContext("User verification is required, but no verification provided.");
                    Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                    {
                        Type = Audit.TYPE_ERROR,
                        Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                        Severity = Audit.SEVERITY_WARNING,
                        ResultCode = Audit.CODE_INVALID_CHALLENGE,
                        Ipv4 = ipAddress,
                        PrintedSerialNumber = device.PrintedSerialNumber,
                        Result = "User verification is required, but no verification provided."
                    }, "ProcessAssertionResponse");
                    IncrementFailedAuthenticationRequests(device);
                    return new FidoServiceResponse(true, "Unable to verify credential.");
                }
            }

            // Construct message to verify
            var clientDataHash = clientData.GetHash();
            // The signed bytes are the raw authenticator data followed directly by the client data
            // hash, with no separator. For example, 37 bytes of authenticator data and a 32-byte
            // hash give a 69-byte message with the hash starting at offset 37.
            var message = new byte[assertionResponse.AuthenticatorData.Bytes.Length + clientDataHash.Length];
            Buffer.BlockCopy(assertionResponse.AuthenticatorData.Bytes, 0, message, 0, assertionResponse.AuthenticatorData.Bytes.Length);
            Buffer.BlockCopy(clientDataHash, 0, message, assertionResponse.AuthenticatorData.Bytes.Length, clientDataHash.Length);

            // Verify the signature of the message ({authenticatorData + clientData} == verificationData) or
            // { authenticatorData + HashedClientData } == Signature
            var signatureVerified = CryptoUtility.ValidateSignature(devicePubKey.Bytes, message, assertionResponse.Signature.Bytes, coseEsAlgorithm, coseExAlgorithm);
            // Uses the stored key bytes and the algorithm chosen from the key length. A key of an
            // unrecognised length reaches here with algorithm 0.
            if (!signatureVerified)
            {
                _log.ErrorWithContext("Unable to validate signature");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = Audit.CODE_CREDENTIAL_NOT_PRESENT,
                    Ipv4 = ipAddress,
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Result = "Unable to validate signature."
                }, "ProcessAssertionResponse");
                IncrementFailedAuthenticationRequests(device);
                return new FidoServiceResponse(true, "Unable to verify credential.");
            }

            // Get signature counter
            var signCount = BitConverter.GetBytes(assertionResponse.AuthenticatorData.SignCount);

            // Log hex value for debugging
            _log.InfoWithContext("Hex value of sign counter: " + Hex.ToHexString(signCount));

            //Get File counter from Authenticator
            var newCount = BitUtility.ToUInt32BE(BitConverter.GetBytes(assertionResponse.AuthenticatorData.SignCount));
            // Compare the counter with the one in the database we can have a counter of zero
            if (fido2Device.LastCounter > 0 || newCount > 0)
            {
                // Get File counter from Database
                if (newCount > fido2Device.LastCounter)
                {
                    // The check is skipped only when both the stored and the new counter are 0,
                    // which matches authenticators that keep no counter. Otherwise the new value
                    // must be strictly greater: stored 5 and new 6 stores 6, while new 5 or 4 is
                    // refused. The new value uses the same GetBytes and ToUInt32BE conversion as
                    // registration, so both sides are comparable. The new counter is only set on
                    // the entity here and is saved with the cleared challenge hash below.
                    _log.InfoWithContext("Signature count valid.  Stored counter: " + fido2Device.LastCounter + " Device sign count: " + newCount);
                    //The counter value has been verified, save the new counter value for the authenticator
                    fido2Device.LastCounter = (int)newCount;
                }
                else if (newCount <= fido2Device.LastCounter)
                {
                    // A repeated or lower count is refused and counted as a failed attempt, and
                    // the stored counter stays unchanged.
                    var msg = $"Signature count invalid.  Stored counter: {fido2Device.LastCounter} Device sign count: {newCount}.";
                    _log.ErrorWithContext(msg);
                    Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
                    {
                        Type = Audit.TYPE_ERROR,
                        Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                        Severity = Audit.SEVERITY_WARNING,
                        ResultCode = Audit.CODE_CREDENTIAL_NOT_PRESENT,
                        Ipv4 = ipAddress,
                        PrintedSerialNumber = device.PrintedSerialNumber,
                        Result = msg
                    }, "ProcessAssertionResponse");
                    IncrementFailedAuthenticationRequests(device);
                    return new FidoServiceResponse(true, "Invalid signature count");
                }
            }

            // update the device in the database
            fido2Device.ChallengeHashB64 = string.Empty;
            // Saves the new counter, the cleared challenge hash and the timestamp before the user
            // lookup, so these persist even if the partner user lookup below fails.
            fido2Device.LastUpdateDate = DateTime.Now;
            _mfaDbCtx.SaveChanges();

            var partnerUser = _mfaDbCtx.PartnerUser.FirstOrDefault(x => x.Id == fido2Device.PartnerUserId);
            // Without the user no session token can be built, so the request fails. The counter
            // update above is already saved, and no failed attempt is counted here.
            if (partnerUser == null)
            {
                _log.ErrorWithContext($"PartnerId: {fido2Device.PartnerId} PartnerUserId: {fido2Device.PartnerUserId} is invalid.");
                Log.Audit(_mfaDbCtx, new PartnerUserAudit(fido2Device.PartnerId, -1, DateTime.Now)
                {
                    Type = Audit.TYPE_ERROR,
                    Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                    Severity = Audit.SEVERITY_WARNING,
                    ResultCode = 9090,
                    Ipv4 = ipAddress,
                    PrintedSerialNumber = device.PrintedSerialNumber,
                    Result = $"{fido2Device.PartnerId} PartnerUserId: {fido2Device.PartnerUserId} is invalid."
                }, "ProcessAssertionResponse");
                return new FidoServiceResponse(true, "Invalid credential ID.");
            }

            // Clears the failure count on the tracked device. It is written by a later SaveChanges
            // on the shared context, such as the one in CreateSessionToken.
            device.FailedOtpRequests = 0;

            Dictionary<string, string> tokenData = null;
            // SessionType.NONE, in any letter case, skips creating a session record. Any other
            // value calls CreateSessionToken, which returns an empty dictionary for types other
            // than LEGACY and JWT.
            if (!sessionType.Equals(SessionType.NONE, StringComparison.OrdinalIgnoreCase))
            {
                tokenData = CreateSessionToken(partner, partnerUser, sessionType, ipAddress);
            }

            _log.InfoWithContext($"Fido2Authentication - LoginName: {partnerUser.LoginName} IP: {ipAddress} has been authenticated.");
            var authenticationMethod = device.OtpType == (int)OtpType.FidoMso ? 10 : 8;
            var auth = _mfaDbCtx.AuthenticationMethod.FirstOrDefault(b => b.Id == authenticationMethod);
            Log.Audit(_mfaDbCtx, new PartnerUserAudit(device.PartnerId ?? -1, device.AssignedPartnerUserId ?? -1, DateTime.Now)
            {
                Type = Audit.TYPE_ACTIVITY,
                Action = Audit.ACTION_AUTHENTICATION_HARDWARE_TOKEN_VALIDATE,
                Severity = Audit.SEVERITY_INFO,
                ResultCode = Audit.CODE_SUCCESS,
                Result = "FIDO2 token successfully authenticated.",
                PrintedSerialNumber = device.PrintedSerialNumber,
                Ipv4 = ipAddress,
                AuthenticationMethod = auth
            }, "ProcessAssertionResponse");

            // tokenData is null when no session was created, so callers must not assume it holds a
            // token.
            var response = new FidoServiceResponse(false, "Authentication successful", tokenData);

            // Generate offline credential if enabled and the credential has a valid public key
            if (_appSettings.FIDO.V2.AllowOfflineFido2 && !string.IsNullOrEmpty(fido2Device.AppIdEcc256publicCertB64))
            {
                // Runs only when offline FIDO2 is enabled and a stored key exists. Any exception
                // while building is logged as a warning, and the successful response is still
                // returned without the offline credential.
                try
                {
                    response.OfflineCredential = OfflineCredentialBuilder.Build(
                        fido2Device.AppIdEcc256publicCertB64,
                        devicePubKey.Bytes);
                }
                catch (Exception ex)
                {
                    _log.WarnWithContext($"Failed to build offline credential: {ex.Message}");
                }
            }

            return response;
        }

        /// <summary>
        /// Increments the number of failed authentication attempts a device has had.
        /// The token becomes locked once a number of fail attempts is attained.
        /// </summary>
        /// <param name="device">Reference to the device in use during the transaction</param>
        private void IncrementFailedAuthenticationRequests(Device device)
        {
            // A null count starts at 1; otherwise it rises by one and is cast back to short?, for
            // example 4 becomes 5. The SaveChanges here also writes any other pending change on
            // the context.
            if (!device.FailedOtpRequests.HasValue)
            {
                device.FailedOtpRequests = 1;
            }
            else
            {
                device.FailedOtpRequests = (short?)(device.FailedOtpRequests.Value + 1);
            }

            _mfaDbCtx.SaveChanges();
        }

        //
        // COMMON method to validate assertion credentials used for authentication
        //
        private bool VerifyCredential(ServerPublicKeyCredential credential)
        {
            // isValid starts true, and each failing check sets it false without returning, so one
            // call logs every problem it finds.
            var isValid = true;
            var response = (ServerAuthenticatorAssertionResponse)credential.Response;
            // The RP ID hash is accepted when it equals the SHA-256 of either the configured RpId
            // or the configured Origin string, each turned into bytes with Encoding.Default.
            byte[] rp1Id = HashUtility.CreateHash(Encoding.Default.GetBytes(_appSettings.FIDO.V2.RpId), HashUtility.HashAlgorithmSHA_256);
            byte[] rp2Id = HashUtility.CreateHash(Encoding.Default.GetBytes(_appSettings.FIDO.V2.Origin), HashUtility.HashAlgorithmSHA_256);

            if (!response.AuthenticatorData.RpIdHash.SequenceEqual(rp1Id) &&
                !response.AuthenticatorData.RpIdHash.SequenceEqual(rp2Id))
            {
                _log.ErrorWithContext("rpId invalid.");
                isValid = false;
            }

            // Verify type is set to public-key.
            if (string.IsNullOrEmpty(credential.Type) ||
                credential.Type != PublicKeyCredentialType.PUBLIC_KEY)
            {
                _log.ErrorWithContext("Credential type invalid.");
                isValid = false;
            }

            // Verify that id is defined (Base64url encoding of Credential ID).
            if (credential.Id == null ||
                credential.Id.IsNullOrEmpty())
            {
                _log.ErrorWithContext("No credential ID provided.");
                isValid = false;
            }

            // Verify that response is defined.
            if (credential.Response == null)
            {
                _log.ErrorWithContext("Credential response not provided");
                isValid = false;
            }

            // clientData comes from the response already cast above, which
            // ProcessAssertionResponse guarantees is an assertion response.
            var clientData = response.ClientDataJSON;

            // Verify clientDataJSON is defined.
            if (clientData == null)
            {
                _log.ErrorWithContext("Response object invalid, Client Data not provided");
                isValid = false;
            }

            // Verify clientDataJSON.Type is defined
            if (string.IsNullOrEmpty(clientData.Type))
            {
                _log.ErrorWithContext("Response object invalid, Client Data Type not provided");
                isValid = false;
            }

            // Verify client data hash has value 'webauthn.get
            if (clientData.Type != ClientDataType.WEBAUTHN_GET)
            {
                _log.ErrorWithContext($"Client Data Type does not equal '{ClientDataType.WEBAUTHN_GET}'");
                isValid = false;
            }

            // Get token binding settings for this credential
            if (clientData.TokenBinding != null)
            {
                // Token binding is checked only when the client sent it. Its status must be
                // non-empty and must also be accepted by TokenBindingStatus.Valid.
                var tokenBindingStatus = clientData.TokenBinding.Status;
                if (string.IsNullOrEmpty(tokenBindingStatus))
                {
                    _log.ErrorWithContext("TokenBinding status not provided");
                    isValid = false;
                }

                if (!TokenBindingStatus.Valid(tokenBindingStatus))
                {
                    _log.ErrorWithContext("TokenBinding status not valid: " + tokenBindingStatus);
                    isValid = false;
                }
            }

            // Verify credential type is public-key.
            if (string.IsNullOrEmpty(credential.Type) ||
                credential.Type != PublicKeyCredentialType.PUBLIC_KEY)
            {
                _log.ErrorWithContext("Credential type invalid.");
                isValid = false;
            }

            // origin checking
            if (!IsValidRelatedOrigin(clientData.Origin))
            {
                // Applies the same origin rule as registration, and logs the refused origin value.
                _log.ErrorWithContext("Origin value is not valid: " + clientData.Origin);
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Helper to extract just the hostname portion from an origin URL.
        ///
        /// ex. X.com/path  -> X.com
        ///     X.com:8080  -> X.com
        /// </summary>
        private static string Hostname(string origin)
        {
            string host = origin.Replace("https://", "").Replace("http://", "");

            if (host.Contains(":"))
            {
                host = host.Substring(0, host.IndexOf(":"));
            }

            if (host.Contains("/"))
            {
                host = host.Substring(0, host.IndexOf("/"));
            }

            return host;
        }

        /// <summary>
        /// Creates a session token that can then later be used to get an SSO URL.
        /// This method can thus be used by server-side/IDP software.
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> CreateSessionToken(Partner partner, PartnerUser user, string sessionType, string clientIpAddress)
        {
            // Each call inserts a new activation row holding a random 30-character printable token
            // and an expiry 30 minutes ahead in local time. The row is saved before the response
            // format is chosen, so it exists for every session type.
            var ssoSessionToken = new PartnerUserSsoactivation
            {
                PartnerId = partner.Id,
                PartnerUserId = user.Id,
                UniqueId = Guid.NewGuid().ToString(),
                SecureSsoOption = SsoOption.None,
                SsoName = user.LoginName,
                SsoMobileSessionToken = RandomNumbers.GenPrintableRandomValue(30, out _),
                ProvisionClientIpAddress = clientIpAddress,
                SessionTokenType = PartnerUserSsoactivation.SESSION_SSO_AUTHENTICATION,
                SessionTokenExpiration = DateTime.Now.AddMinutes(30)
            };

            _mfaDbCtx.PartnerUserSsoactivation.Add(ssoSessionToken);
            _mfaDbCtx.SaveChanges();

            var tokenData = new Dictionary<string, string>();
            // LEGACY returns the raw token under "sessionToken", and JWT wraps it in a signed
            // token under "jwt". Any other type returns an empty dictionary, although the row is
            // already saved.
            if (sessionType.Equals(SessionType.LEGACY, StringComparison.OrdinalIgnoreCase))
            {
                tokenData.Add("sessionToken", ssoSessionToken.SsoMobileSessionToken);
            }
            else if (sessionType.Equals(SessionType.JWT, StringComparison.OrdinalIgnoreCase))
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                // The HMAC key is the ASCII bytes of the configured secret, so any service that
                // validates these tokens needs the same secret. The claims carry the session
                // token, the partner's DomainName as tenant, and the user's login, given name and
                // surname.
                var key = Encoding.ASCII.GetBytes(_appSettings.JWT.SecretKey);
                // Header will be created by default with the following properties
                //"typ:'JWT'"
                //"alg:'HS256'"
                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(new[]
                    {
                        new Claim("sessionToken",ssoSessionToken.SsoMobileSessionToken),
                        new Claim("tenant", partner.DomainName),
                        new Claim(ClaimTypes.Name, user.LoginName),
                        new Claim(ClaimTypes.GivenName, user.FirstName),
                        new Claim(ClaimTypes.Surname, user.LastName)
                    }),
                    Expires = DateTime.UtcNow.AddMinutes(30),
                    SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key),
                        SecurityAlgorithms.HmacSha256)
                };
                // The JWT expires at UtcNow plus 30 minutes, the same span as the row's local-time
                // expiry set above.
                var token = tokenHandler.CreateToken(tokenDescriptor);
                var serializedToken = tokenHandler.WriteToken(token);
                tokenData.Add("jwt", serializedToken);
            }

            return tokenData;
        }

        /// <summary>
        /// Attempts to augment the attestation certificate chain from metadata trust anchors
        /// and validates the TPM trust path. Returns true only when validation succeeds.
        /// </summary>
        private bool ValidateTpmTrustPathAndOptionallyAugmentChain(TpmAttestationStatement tpmStmt, MetadataBlobPayloadEntry authenticator)
        {
            // Any exception anywhere in the method, including inside the chain checks, makes it
            // return false.
            try
            {
                // Ensure leaf is present at head of chain (the statement object's VerifyAttestationCertChain expects it to be included).
                // Some statements already include it; if not, insert it at index 0.
                if (tpmStmt == null || tpmStmt.AttestationCertificate == null || tpmStmt.CaCertChain == null)
                {
                    // A statement without a leaf certificate or a chain cannot be validated, so it
                    // is refused at once.
                    return false;
                }

                // If not present, insert
                if (!tpmStmt.CaCertChain.Any(c => c.SequenceEqual(tpmStmt.AttestationCertificate)))
                {
                    // The leaf is compared by bytes, so it is put at the front only once. The
                    // insert stays in the statement's chain after this method returns.
                    tpmStmt.CaCertChain.Insert(0, tpmStmt.AttestationCertificate);
                }

                // When metadata roots are available, try to complete the chain with each of them and validate.
                if (authenticator != null && authenticator.MetadataStatement != null && authenticator.MetadataStatement.AttestationRootCertificates.Any())
                {
                    // Try to complete the chain with metadata root(s)
                    foreach (var rootCert in authenticator.MetadataStatement.AttestationRootCertificates)
                    {
                        // Each root is appended and tried, then removed by reference if it does
                        // not complete the chain, so a failed root does not affect the next
                        // attempt. A root that fails to decode is skipped.
                        try
                        {
                            // certificateURL holds a Base64URL-encoded DER certificate in this blob schema
                            byte[] rootDer = Utility.Base64Url.Decode(rootCert.Certificate);
                            // Append and re-validate
                            tpmStmt.CaCertChain.Add(rootDer);
                            if (tpmStmt.VerifyAttestationCertChain(tpmStmt.CaCertChain))
                            {
                                return true;
                            }
                            tpmStmt.CaCertChain.Remove(rootDer);
                        }
                        catch
                        {
                            // ignore malformed entries
                        }
                    }

                    // Metadata roots exist but none completed the chain, so this fails without
                    // trying the chain on its own.
                    return false;
                }

                // No metadata to augment with; fall back to validating the x5c chain as-is
                return tpmStmt.VerifyAttestationCertChain(tpmStmt.CaCertChain);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Validates whether an origin is acceptable for WebAuthn/FIDO2 operations.
        /// Checks (in order):
        /// 1. Exact match against the configured Origin
        /// 2. Fetch the origin's .well-known/webauthn and check for a matching Related Origins Request
        /// 3. Android APK key hash matching (for native Android apps)
        /// 4. Subdomain matching against the RP ID (fallback)
        /// 
        /// Used by processAttestationResponse and verifyCredential to allow requests
        /// from white listed origins — local development, staging, or other allowed domains.
        /// </summary>
        /// <param name="origin">The origin from the client data JSON</param>
        /// <returns>True if the origin is considered valid</returns>
        private bool IsValidRelatedOrigin(string origin)
        {
            // The checks run in order, and the first decisive one wins. An origin that begins with
            // "android:apk-key-hash:" is accepted only if it equals one of the two listed values,
            // and it never reaches the subdomain rule.
            if (string.IsNullOrEmpty(origin))
            {
                return false;
            }

            // 1. Exact match
            if (origin.Equals(_appSettings.FIDO.V2.Origin, StringComparison.OrdinalIgnoreCase))
            {
                // The exact match against the configured origin ignores case.
                return true;
            }

            // 2. Fetch from origin's .well-known/webauthn and check for a Related Origins Request
            try
            {
                // Related origins are fetched for the configured origin, not the incoming one,
                // with RorCacheTtlSeconds passed as the cache lifetime, and .Result blocks this
                // thread until the fetch ends. Fetch errors are logged, and the later checks still
                // run.
                var relOrigins = RelatedOriginRequestCache.GetRelatedOriginsAsync(
                    _appSettings.FIDO.V2.Origin,
                    _appSettings.FIDO.V2.RorCacheTtlSeconds).Result;
                if (relOrigins != null && relOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
                {
                    _log.InfoWithContext($"Origin {origin} found in Related Origins Request for {_appSettings.FIDO.V2.Origin}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _log.ErrorWithContext($"Error checking Related Origins Request: {ex.Message}");
            }

            // 3. Android app key hash
            if (origin.StartsWith("android:apk-key-hash:"))
            {
                // Whitelisted Android app key hashes
                return origin.Equals("android:apk-key-hash:N2cCqVA6oitMS0Ot8NuIbS0-fv81GqGhi8YYcbYnC4o") ||
                       origin.Equals("android:apk-key-hash:Y5mXhYxOqiIjfg3biXFupR6zwXkbo4pG_Hmo68KiIKw");
            }

            // 4. Subdomain matching — allow if the origin's hostname is the RP ID hostname or a subdomain of it
            //    e.g. rpId = "example.com" accepts "api.example.com", "staging.example.com", etc.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var originUri) ||
                !HasExpectedScheme(originUri, _appSettings.FIDO.V2.Origin))
            {
                // Origins that are not absolute URIs, or whose scheme is neither https nor the
                // configured origin's scheme, are refused.
                return false;
            }
            string rpHost = Hostname(_appSettings.FIDO.V2.Origin);
            string originHost = originUri.Host;
            return originHost.Equals(rpHost, StringComparison.OrdinalIgnoreCase) ||
                   originHost.EndsWith("." + rpHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts https origins, or origins using the same scheme as the configured origin.
        /// </summary>
        private static bool HasExpectedScheme(Uri originUri, string expectedOrigin)
        {
            // https always passes. Any other scheme must equal the configured origin's scheme, so
            // an http origin passes only when the configured origin is itself http.
            if (string.Equals(originUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return Uri.TryCreate(expectedOrigin, UriKind.Absolute, out var expectedUri) &&
                   string.Equals(originUri.Scheme, expectedUri.Scheme, StringComparison.OrdinalIgnoreCase);
        }
    }
}
