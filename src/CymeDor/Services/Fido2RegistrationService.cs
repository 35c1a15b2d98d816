/*
 * Starts and finishes FIDO2 credential registration for a tenant user. The static options builder
 * picks relying party, user entity, challenge, algorithms, excluded credentials and per-type
 * attestation settings. It then saves a DeviceFidoapp row in the Registering state that holds the
 * challenge. ProcessRegistration later finds that row by the challenge and deletes it when the
 * credential is not valid; otherwise it hands the attestation to IFido2Service. A private helper
 * checks a TPM attestation chain against metadata root certificates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using CymeDor.Constants;
using CymeDor.Constants.FIDO2;
using CymeDor.FIDO.FIDO2;
using CymeDor.FIDO.UAF;
using CymeDor.Models;
using CymeDor.Services.Factories;
using CymeDor.Utility;
using DalsaRo.Configuration;
using ElsaRix.JSON.Type;
using SolvoVex.Constant;
using SolvoVex.Context;
using SolvoVex.Entity;
using FidoMdsDb.Context;
using FidoMdsDb.Entity;
using CymeDor.Logging;

namespace CymeDor.Services;

public class Fido2RegistrationService : IFido2RegistrationService
{
	private static readonly ILog _log = LogManager.GetLogger(typeof(FIDO.UAF.OperationHeader));

	private readonly SolvoVexContext MfaDbCtx;
	private readonly FidoMdsDbContext FidoMdsDbCtx;
	private readonly IAppSettings AppSettings;
	private readonly IFido2Service _fido2Service;

	public Fido2RegistrationService(SolvoVexContext mfaDbCtx, FidoMdsDbContext fidoMdsDbCtx, IAppSettings appSettings, IFido2Service fido2Service)
	{
		MfaDbCtx = mfaDbCtx;
		FidoMdsDbCtx = fidoMdsDbCtx;
		AppSettings = appSettings;
		_fido2Service = fido2Service;
	}

	public FidoServiceResponse InitializeRegistration(ServerPublicKeyCredentialCreationOptionsRequest request,
		PartnerUser authenticatedUser)
	{
		// A null request gets an error response with no message and writes nothing to the
		// database.
		if (request == null)
		{
			return new FidoServiceResponse(true);
		}

		PartnerUser fidoUser = authenticatedUser;
		// The id of the new pending device row is thrown away here; callers that need it call the
		// static builder directly.
		ServerPublicKeyCredentialCreationOptionsResponse optionsResponse = CreatePublicKeyCredentialCreationOptionsResponse(request, fidoUser,
			AppSettings, MfaDbCtx, out int _);

		return new FidoServiceResponse(false, "FIDO2 registration initialization successful.", optionsResponse);
	}

	/// <summary>
	/// Throws when the user has no Tenant. Saves one pending DeviceFidoapp row on every successful
	/// call and returns its Id through newDeviceFidoId, which stays -1 if an exception stops the
	/// call first.
	/// </summary>
	public static ServerPublicKeyCredentialCreationOptionsResponse CreatePublicKeyCredentialCreationOptionsResponse(
		ServerPublicKeyCredentialCreationOptionsRequest request, PartnerUser fidoUser, IAppSettings appSettings,
		SolvoVexContext solvoVexContext, out int newDeviceFidoId, int parentDeviceId = -1)
	{
		newDeviceFidoId = -1;
		if (fidoUser.Tenant == null)
		{
			throw new ArgumentNullException("Tenant", "PartnerUser.Tenant must not be null.");
		}

		// The user name joins the tenant domain and login name, e.g. domain "example.org", login
		// "user1" and environment "test" give "example.org - user1 - (test)".
		var optionsResponse = new ServerPublicKeyCredentialCreationOptionsResponse()
		{
			RelyingParty = new PublicKeyCredentialRpEntity()
			{
				Id = appSettings.FIDO.V2.RpId,
				Name = appSettings.FIDO.V2.RpName
			},
			User = new ServerPublicKeyCredentialUserEntity()
			{
				Id = new UserId(fidoUser),
				DisplayName = fidoUser.DisplayName,
				Name = appSettings.FIDO.Common.Environment == null
					? fidoUser.Tenant.DomainName + " - " + fidoUser.LoginName
					: $"{fidoUser.Tenant.DomainName} - {fidoUser.LoginName} - ({appSettings.FIDO.Common.Environment})"
			},
			Challenge = new ServerChallenge(Services.Factories.BinaryFactory.GenerateBytes(32)),
			PublicKeyCredentialParameters = new List<PublicKeyCredentialParameters>()
		};

		if (request.Extensions != null && request.Extensions.Any())
		{
			optionsResponse.Extensions = new AuthenticationExtensionsClientInputs(request.Extensions);
		}

		// A request-supplied AuthenticatorSelection is used as it is, and then no configured
		// timeout or attestation preference is applied either, because this branch skips the
		// per-type settings.
		if (request.AuthenticatorSelection != null)
		{
			optionsResponse.AuthenticatorSelection = request.AuthenticatorSelection;
		}
		else if (request.FidoType.HasValue)
		{
			switch (request.FidoType.Value)
			{
				case TokenFidoType.Fido2Passwordless:
					AttestationOptions attestationOptionsPasswordless = appSettings.FIDO.V2.AttestationOptionsPasswordless;
					optionsResponse.Timeout = attestationOptionsPasswordless.TimeoutMs;
					optionsResponse.Attestation = request.Attestation ?? attestationOptionsPasswordless.Attestation;
					// A resident key is required when the setting says "required" or the older
					// RequireResidentKey flag is set, e.g. ResidentKey "preferred" with the flag
					// false gives false.
					optionsResponse.AuthenticatorSelection = new AuthenticatorSelectionCriteria()
					{
						ResidentKey = attestationOptionsPasswordless.AuthenticatorSelection?.ResidentKey,
						RequireResidentKey = attestationOptionsPasswordless.AuthenticatorSelection?.ResidentKey ==
						                     "required" ||
						                     (attestationOptionsPasswordless.AuthenticatorSelection?.RequireResidentKey ?? false),
						UserVerification = attestationOptionsPasswordless.AuthenticatorSelection?.UserVerification,
						AuthenticatorAttachment = attestationOptionsPasswordless.AuthenticatorSelection?.AuthenticatorAttachment
					};

					// Configured extensions only fill in when the request sent none, so request
					// extensions are never merged with them.
					if (optionsResponse.Extensions == null && attestationOptionsPasswordless.Extensions != null &&
					    attestationOptionsPasswordless.Extensions.Any())
					{
						optionsResponse.Extensions = new AuthenticationExtensionsClientInputs(attestationOptionsPasswordless.Extensions);
					}

					break;
				case TokenFidoType.Fido2SecondFactor:
					AttestationOptions attestationOptionsSecondFactor = appSettings.FIDO.V2.AttestationOptionsSecondFactor;
					optionsResponse.Timeout = attestationOptionsSecondFactor.TimeoutMs;
					optionsResponse.Attestation = request.Attestation ?? attestationOptionsSecondFactor.Attestation;
					optionsResponse.AuthenticatorSelection = new AuthenticatorSelectionCriteria()
					{
						ResidentKey = attestationOptionsSecondFactor.AuthenticatorSelection?.ResidentKey,
						RequireResidentKey = attestationOptionsSecondFactor.AuthenticatorSelection?.ResidentKey ==
						                     "required" ||
						                     (attestationOptionsSecondFactor.AuthenticatorSelection?.RequireResidentKey ?? false),
						UserVerification = attestationOptionsSecondFactor.AuthenticatorSelection?.UserVerification,
						AuthenticatorAttachment = attestationOptionsSecondFactor.AuthenticatorSelection?.AuthenticatorAttachment
					};

					if (optionsResponse.Extensions == null && attestationOptionsSecondFactor.Extensions != null &&
					    attestationOptionsSecondFactor.Extensions.Any())
					{
						optionsResponse.Extensions = new AuthenticationExtensionsClientInputs(attestationOptionsSecondFactor.Extensions);
					}

					break;
			}
		}

		// Every value in Algorithm is offered as a "public-key" parameter, in the order
		// Algorithm.Values returns them.
		Algorithm.Values.ToList().ForEach(algorithm =>
		{
			optionsResponse.PublicKeyCredentialParameters.Add(new PublicKeyCredentialParameters()
			{
				CredentialType = "public-key",
				Algorithm = algorithm
			});
		});

		// Credentials the user already has are listed as excluded, built from each device's stored
		// key handle, so the authenticator can decline to register them again.
		List<DeviceFidoapp> devices = DeviceFidoapp.GetExcludeFido2CredentialList(solvoVexContext, fidoUser);
		if (devices.Any())
		{
			optionsResponse.ExcludeCredentials = new List<ServerPublicKeyCredentialDescriptor>();

			foreach (DeviceFidoapp device in devices)
			{
				Base64UrlData keyHandle = new Base64UrlData(device.KeyHandleB64);
				optionsResponse.ExcludeCredentials.Add(new ServerPublicKeyCredentialDescriptor(keyHandle));
			}
		}

		optionsResponse.Status = "ok";
		optionsResponse.ErrorMessage = string.Empty;

		// Old pending rows are cleared before this call adds its own new one.
		DeviceFidoapp.DeleteStaleRecords(solvoVexContext);

		// With no explicit parent, the parent device is found by token type; a request without
		// FidoType is treated as second factor, as the Version below is.
		if (parentDeviceId == -1)
		{
			parentDeviceId = Device.GetTokenFidoTypeForUser(solvoVexContext, request.FidoType ?? TokenFidoType.Fido2SecondFactor, fidoUser, appSettings).Id;
		}

		// Any FidoType other than passwordless, including none, is stored as "FIDO2_2FA".
		// ChallengeHashB64 holds the issued challenge, which is how ProcessRegistration finds this
		// row again.
		DeviceFidoapp fidoDev = new DeviceFidoapp()
		{
			DeviceId = parentDeviceId,
			PartnerId = fidoUser.PartnerId,
			PartnerUserId = fidoUser.Id,
			AppIdFriendlyName = appSettings.FIDO.V2.RpId,
			AppIdHashB64 = string.Empty,
			Version = request.FidoType == TokenFidoType.Fido2Passwordless ? "FIDO2_1FA" : "FIDO2_2FA",
			ChallengeHashB64 = optionsResponse.Challenge.Base64UrlEncoded,
			SessionIdB64 = string.Empty,
			State = (int)DeviceFidoappState.Registering,
			LastCounter = 0,
			LastUpdateDate = DateTime.Now
		};

		solvoVexContext.DeviceFidoapp.Add(fidoDev);
		solvoVexContext.SaveChanges();

		// Read only after SaveChanges, so the Id comes from the saved row.
		newDeviceFidoId = fidoDev.Id;

		return optionsResponse;
	}

	public FidoServiceResponse ProcessRegistration(ServerPublicKeyCredential credential, string ipAddress)
	{
		_log.DebugWithContext("START");

		// When the credential is not valid, an error audit with result code 9089 is written, then
		// the pending registration row for its challenge is deleted.
		if (!credential.IsValid())
		{
			Utility.Log.Audit(MfaDbCtx, new PartnerUserAudit(-1, -1, DateTime.Now)
			{
				Type = (int)AuditType.UserManagement,
				Action = (int)AuditTypeAction.UserRegistration,
				Severity = (int)AuditTypeSeverity.Error,
				ResultCode = 9089,
				PrintedSerialNumber = "",
				Ipv4 = ipAddress,
				Result = "Credential is not valid."
			}, "ProcessRegistration");
			if (credential.Response is ServerAuthenticatorAttestationResponse resp)
			{
				DeviceFidoapp deviceFidoapp = DeviceFidoapp.GetByChallenge(MfaDbCtx, resp.ClientDataJSON.Challenge);
				MfaDbCtx.Remove(deviceFidoapp);
				MfaDbCtx.SaveChanges();
			}

			_log.ErrorWithContext("Unable to verify credential.");
			return new FidoServiceResponse(true, "Invalid credential.");
		}

		// The cast expects the response of a valid credential to be an attestation response.
		ServerAuthenticatorAttestationResponse attestationResp = (ServerAuthenticatorAttestationResponse)credential.Response;
		return _fido2Service.ProcessAttestationResponse(attestationResp, ipAddress);
	}

	/// <summary>
	/// Returns true only when the TPM attestation chain verifies, and returns false for any missing
	/// input or any exception. The statement's CaCertChain is changed in place.
	/// </summary>
	private static bool ValidateTpmTrustPathAndOptionallyAugmentChain(
		FIDO.FIDO2.TpmAttestationStatement tpmStmt,
		FidoMdsDb.Entity.MetadataBlobPayloadEntry authenticator)
	{
		try
		{
			if (tpmStmt == null || tpmStmt.AttestationCertificate == null || tpmStmt.CaCertChain == null)
			{
				return false;
			}

			// The attestation certificate is put first in the chain only if no entry in it has the
			// same bytes.
			bool alreadyIncluded = tpmStmt.CaCertChain.Any(c => c.SequenceEqual(tpmStmt.AttestationCertificate));
			if (!alreadyIncluded)
			{
				tpmStmt.CaCertChain.Insert(0, tpmStmt.AttestationCertificate);
			}

			// Each metadata root is tried by adding it to the end of the chain; the first one that
			// makes the chain verify ends the search with true and is left in the chain.
			if (authenticator != null && authenticator.MetadataStatement != null &&
			    authenticator.MetadataStatement.AttestationRootCertificates.Any())
			{
				foreach (var root in authenticator.MetadataStatement.AttestationRootCertificates)
				{
					try
					{
						byte[] rootBytes = CymeDor.Utility.Base64Url.Decode(root.Certificate);
						tpmStmt.CaCertChain.Add(rootBytes);
						if (tpmStmt.VerifyAttestationCertChain(tpmStmt.CaCertChain))
						{
							return true;
						}

						// A root that fails is removed again so the next attempt starts from the
						// same chain.
						tpmStmt.CaCertChain.Remove(rootBytes);
					}
					catch
					{
					}
				}

				return false;
			}

			// With no metadata roots to try, the chain as it stands, with the attestation
			// certificate first, is verified.
			return tpmStmt.VerifyAttestationCertChain(tpmStmt.CaCertChain);
		}
		catch
		{
			return false;
		}
	}
}
