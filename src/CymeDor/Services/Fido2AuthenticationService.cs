/*
 * Starts FIDO2 sign-in by building assertion options and saving the issued challenge so it can be
 * checked later. InitializeAuthentication first makes sure a user is known when the token type
 * needs one, then fills in timeout, user verification and extensions from per-type settings. It
 * records the challenge, a second random value and an expiry in FidouafserverData, and adds the
 * allowed credential list last. ProcessAuthentication only passes the signed response on to
 * IFido2Service.
 */
using System;
using System.Linq;
using log4net;
using CymeDor.FIDO.FIDO2;
using CymeDor.FIDO.UAF;
using CymeDor.Models;
using CymeDor.Services.Factories;
using CymeDor.Utility;
using DalsaRo.Configuration;
using SolvoVex.Constant;
using SolvoVex.Context;
using SolvoVex.Entity;

namespace CymeDor.Services;

public class Fido2AuthenticationService : IFido2AuthenticationService
{
	private static readonly ILog _log = LogManager.GetLogger(typeof(Fido2AuthenticationService));
	private readonly SolvoVexContext DbContext;
	private readonly IAppSettings AppSettings;
	private readonly IFido2Service _fido2Service;

	public Fido2AuthenticationService(SolvoVexContext dbContext, IAppSettings appSettings, IFido2Service fido2Service)
	{
		DbContext = dbContext;
		AppSettings = appSettings;
		_fido2Service = fido2Service;
	}

	public FidoServiceResponse InitializeAuthentication(ServerPublicKeyCredentialGetOptionsRequest request, Partner tenant,
		PartnerUser user)
	{
		// A missing FidoType, second factor and push all need a known user, because their options
		// name the allowed credentials. Passwordless skips this check and may run with no user at
		// all.
		if (!request.FidoType.HasValue || request.FidoType.Value == TokenFidoType.Fido2SecondFactor ||
		    request.FidoType.Value == TokenFidoType.Fido2Push)
		{
			if (user == null)
			{
				// Without a tenant the user can't be looked up; a username given without a tenant
				// gets the plain message, and any other tenantless case gets the "[2]" variant.
				if (tenant == null && !string.IsNullOrWhiteSpace(request.Username))
				{
					return new FidoServiceResponse(true, "Invalid request.");
				}

				if (tenant == null)
				{
					return new FidoServiceResponse(true, "Invalid request. [2]");
				}

				// An unknown username fails with the same "[2]" message, so this reply doesn't say
				// whether the tenant or the account was the problem.
				user = PartnerUser.GetByUsername(DbContext, tenant.Id, request.Username, AppSettings.Server.AllowLoginSsoName,
					AppSettings.Server.AllowEmailAsAccountAlias, true);
				if (user == null)
				{
					return new FidoServiceResponse(true, "Invalid request. [2]");
				}
			}
		}

		string appId = AppSettings.FIDO.Common.AppId;
		ServerPublicKeyCredentialGetOptionsResponse optionsResponse = new ServerPublicKeyCredentialGetOptionsResponse()
		{
			Status = "ok",
			ErrorMessage = "",
			Challenge = new ServerChallenge(Services.Factories.BinaryFactory.GenerateBytes(32)),
			RelyingPartyId = AppSettings.FIDO.V2.RpId
		};

		// With no FidoType, none of these branches run, and Timeout, UserVerificationRequirement
		// and Extensions keep their defaults. In every type, extensions from the request win over
		// configured ones, and configured ones are used only when the request sends none.
		if (request.FidoType.HasValue)
		{
			switch (request.FidoType)
			{
				case TokenFidoType.Fido2Passwordless or TokenFidoType.Fido2Push:
					optionsResponse.Timeout = AppSettings.FIDO.V2.AssertionOptionsPasswordless.TimeoutMs;
					optionsResponse.UserVerificationRequirement = AppSettings.FIDO.V2.AssertionOptionsPasswordless.UserVerification;
					if (request.Extensions != null && request.Extensions.Any())
					{
						optionsResponse.Extensions = new AuthenticationExtensionsClientInputs(request.Extensions);
					}
					else if (AppSettings.FIDO.V2.AssertionOptionsPasswordless.Extensions != null &&
					         AppSettings.FIDO.V2.AssertionOptionsPasswordless.Extensions.Any())
					{
						optionsResponse.Extensions =
							new AuthenticationExtensionsClientInputs(AppSettings.FIDO.V2.AssertionOptionsPasswordless.Extensions);
					}
					break;
				case TokenFidoType.Fido2SecondFactor:
					optionsResponse.Timeout = AppSettings.FIDO.V2.AssertionOptionsSecondFactor.TimeoutMs;
					optionsResponse.UserVerificationRequirement = AppSettings.FIDO.V2.AssertionOptionsSecondFactor.UserVerification;
					if (request.Extensions != null && request.Extensions.Any())
					{
						optionsResponse.Extensions = new AuthenticationExtensionsClientInputs(request.Extensions);
					}
					else if (AppSettings.FIDO.V2.AssertionOptionsSecondFactor.Extensions != null &&
					         AppSettings.FIDO.V2.AssertionOptionsSecondFactor.Extensions.Any())
					{
						optionsResponse.Extensions = new AuthenticationExtensionsClientInputs(AppSettings.FIDO.V2.AssertionOptionsSecondFactor
							.Extensions);
					}
					break;
			}
		}

		ServerData serverData = new ServerData(Factories.BinaryFactory.GenerateBytes(32));
		// The stored row links the challenge sent to the client with a separate 32-byte server
		// value; Expiry is creation time plus the chosen timeout, e.g. 60000 ms gives one minute.
		FidouafserverData fidouafserverData = new FidouafserverData()
		{
			ServerData = serverData.Base64UrlEncoded,
			ServerChallenge = optionsResponse.Challenge.Base64UrlEncoded,
			AppId = appId,

			UserVerification = request.UserVerification,
			Created = DateTime.Now,
			Expiry = DateTime.Now.AddMilliseconds(optionsResponse.Timeout)
		};

		// This is saved before allow-credentials are added, so a challenge row exists even when
		// the user has no registered devices.
		DbContext.FidouafserverData.Add(fidouafserverData);
		DbContext.SaveChanges();

		// Passwordless and requests with no FidoType never get AllowCredentials here; second
		// factor and push read different device lists.
		if (user != null && request.FidoType.HasValue)
		{
			switch (request.FidoType.Value)
			{
				case TokenFidoType.Fido2SecondFactor:
					optionsResponse.AllowCredentials = DeviceFidoapp.GetAllowFidoCredentialList(DbContext, user);
					break;
				case TokenFidoType.Fido2Push:
					optionsResponse.AllowCredentials = DeviceFidoapp.GetAllowFidoPushCredentialList(DbContext, user);
					break;
			}
		}

		return new FidoServiceResponse(false, "Authentication initialized.", optionsResponse);
	}

	public FidoServiceResponse ProcessAuthentication(ServerPublicKeyCredential credential, string ipAddress = null, string sessionType = "legacy", Partner apiKeyTenant = null)
	{
		return _fido2Service.ProcessAssertionResponse(credential, ipAddress, sessionType, apiKeyTenant);
	}
}
