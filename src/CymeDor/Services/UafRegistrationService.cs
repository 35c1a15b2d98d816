/*
 * Runs the server side of FIDO UAF registration and deregistration against the SolvoVex database
 * context. InitializeRegistration checks a mobile SSO session token, saves a pending DeviceFidoapp
 * row and a server data record tied to the same random server data, and returns a registration
 * request. ProcessRegistration later looks that server data up again, checks the client's final
 * challenge params and first assertion through ProcessAssertion, VerifyAttestationCertificate and
 * ValidateSignature, and completes the pending row in StoreDevice. The base64url server data
 * string is the key linking these steps, so InitializeRegistration must run first for a given
 * client. The two deregistration methods build a Dereg request: ConformanceDeregistration only
 * flags rows, while InitializeDeregistration deletes them.
 */
using Newtonsoft.Json;
using CymeDor.FIDO.UAF;
using CymeDor.FIDO.UAF.TLV;
using CymeDor.Logging;
using CymeDor.Models;
using CymeDor.Models.DeviceMetadata;
using CymeDor.Services.Factories;
using CymeDor.Utility;
using DalsaRo;
using DalsaRo.Configuration;
using DalsaRo.FIDO.Common;
using ElsaRix.JSON.Type;
using SolvoVex.Context;
using SolvoVex.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static CymeDor.DbData.Services.Implementations.UafV2DbService;

namespace CymeDor.Services
{
	/// <summary>
	/// Each FIDO operation here reports its outcome through FidoServiceResponse, passing true as
	/// the first argument on every failure path and false on success.
	/// </summary>
	public class UafRegistrationService : IUafRegistrationService
	{
		/// <summary>
		/// Static, so one logger is shared by all instances and by the static helper methods below.
		/// </summary>
		private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(UafRegistrationService));
		/// <summary>
		/// Shared by every method; changes made through it are committed by the SaveChanges calls
		/// each method makes.
		/// </summary>
		private readonly SolvoVexContext _dbContext;
		/// <summary>
		/// Supplies _config.FIDO.Common.AppId, used in every request header and stored row, and is
		/// passed to FinalChallengeParams.IsValid.
		/// </summary>
		private readonly IAppSettings _config;
		public UafRegistrationService(SolvoVexContext dbContext, IAppSettings config)
		{
			_dbContext = dbContext;
			_config = config;
		}

		/// <summary>
		/// A session is found only if its token matches and SessionTokenExpiration is still later
		/// than local DateTime.Now. The device must belong to the same partner and partner user and
		/// have device type 12. A missing session and a missing device lead to the same generic
		/// "Invalid request." response, and nothing is stored in either case.
		/// </summary>
		public FidoServiceResponse InitializeRegistration(string sessionToken)
		{
			// get the session based on the ssomobilesessionToken
			PartnerUserSsoactivation? session = _dbContext.PartnerUserSsoactivation
				.Where(x => x.SsoMobileSessionToken == sessionToken)
				.Where(x => x.SessionTokenExpiration > DateTime.Now)
				.FirstOrDefault();

			// get the device
			var device = session == null ? null : _dbContext.Device
				.Where(device => (device.PartnerId == session.PartnerId) && (device.AssignedPartnerUserId == session.PartnerUserId) && ((int)device.DeviceType == 12))
				.FirstOrDefault();

			//Verify session
			if (session != null && device != null)
			{
				// build the request
				var serverChallenge = new Base64UrlData(BinaryFactory.GenerateBytes(60));
				// The same configured value fills AppIdFriendlyName, AppIdHashB64 (its ASCII bytes
				// base64-encoded, not hashed here), the server data record and the header;
				// ProcessRegistration matches AppIdFriendlyName against the app id in the final
				// challenge params.
				var appIdFriendlyName = _config.FIDO.Common.AppId;
				// A fresh GUID string per call, stored as SessionIdB64; no other method in this
				// class reads it.
				var sessionId = Guid.NewGuid().ToString();
				// The 32 random bytes become the base64url string stored in ChallengeHashB64 and
				// FidouafserverData.ServerData and sent in the header. ProcessRegistration and
				// StoreDevice find the pending row again by comparing ChallengeHashB64 with that
				// string, while the 60-byte serverChallenge is kept only in the server data
				// record.
				var serverData = new ServerData(BinaryFactory.GenerateBytes(32));

				// store the device
				var deviceFidoApp = new DeviceFidoapp
				{
					AppIdFriendlyName = appIdFriendlyName,
					PartnerId = session.PartnerId,
					PartnerUserId = session.PartnerUserId,
					Version = "UAF_V1",
					ChallengeHashB64 = serverData.Base64UrlEncoded,
					AppIdHashB64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(appIdFriendlyName)),
					SessionIdB64 = sessionId,
					State = (int)DeviceState.Initialized,
					LastUpdateDate = DateTime.Now,
					LastCounter = -1,
					DeviceId = device.Id
				};


				// The pending row starts with State Initialized, LastCounter -1, Version "UAF_V1"
				// and no AAID or key handle, which StoreDevice fills in later. It is committed by
				// its own SaveChanges before the server data record is added, so if the second
				// save fails this row stays behind.
				_dbContext.DeviceFidoapp.Add(deviceFidoApp);
				_dbContext.SaveChanges();

				// store the server data
				var serverDataRecord = new FidouafserverData
				{
					ServerData = serverData.Base64UrlEncoded,
					ServerChallenge = serverChallenge.Base64UrlEncoded,
					AppId = appIdFriendlyName,
					Created = DateTime.Now,
					Expiry = DateTime.Now.AddMinutes(200)
				};

				// Expiry is 200 minutes after creation by local time; in ProcessRegistration,
				// header.ServerData.IsValid hands this record back as storedServerData.
				_dbContext.FidouafserverData.Add(serverDataRecord);
				_dbContext.SaveChanges();

				// create the response
				var uafVersion = new ProtocolVersion();
				// The server data passed here is the 32-byte value, not the challenge, and the
				// last argument is null.
				var uafHeader = new OperationHeader(uafVersion, "Reg", appIdFriendlyName, serverData, null);
				var userName = session.SsoName;
				// The policy is looked up per partner and partner user for the "Reg" operation.
				var policy = PolicyFactory.GetPolicy(_dbContext, session.PartnerId, "Reg", session.PartnerUserId);
				var registrationRequest = new RegistrationRequest(uafHeader, serverChallenge, userName, policy);

				// The single request is sent as a one-element array.
				var response = new FidoServiceResponse(false, "Successfully initialized registration", new[] { registrationRequest });

				// Audited with action DeviceAdded and result code 0 as soon as the request is
				// built, while the device row is still in the Initialized state.
				Utility.Log.Audit(_dbContext, new PartnerUserAudit(session.PartnerId, session.PartnerUserId)
				{
					Type = (int)PartnerUserAudit.AuditType.Info,
					Action = (int)PartnerUserAuditAction.DeviceAdded,
					Severity = (int)PartnerUserAudit.AuditSeverity.Information,
					ResultCode = 0,
					Result = "FIDO-UAF Successfully generated registration request."
				});

				return response;
			}
			else
			{
				_log.ErrorWithContext("Invalid request - No session exists for provided session token.");
				return new FidoServiceResponse(true, "Invalid request.");
			}
		}

		/// <summary>
		/// Cheap checks run first: header operation "Reg", then server data encoding and lookup,
		/// then the presence and encoding of assertions and final challenge params. Only after
		/// these come the TLV parse and the cryptographic checks. Each early failure returns its
		/// own error response; later failures either throw into the catch below or make
		/// ProcessAssertion return false.
		/// </summary>
		public FidoServiceResponse ProcessRegistration(RegistrationResponse response)
		{
			try
			{
				var header = response.Header;
				if (!header.IsValid("Reg"))
				{
					_log.ErrorWithContext("Invalid request - Invalid header");
					return new FidoServiceResponse(true, "Invalid request - Invalid header");
				}
				// The encoding test runs first, and || short-circuits, so text that is not
				// base64url never reaches the database lookup inside IsValid.
				if (!Base64Url.IsBase64UrlEncoded(header.ServerData.ToString()) || !header.ServerData.IsValid(_dbContext, out FidouafserverData storedServerData))
				{
					_log.ErrorWithContext("Invalid request - Server data failed integrity check");
					return new FidoServiceResponse(true, "Invalid request - Server data failed integrity check.");
				}

				if (response.Assertions == null)
				{
					_log.ErrorWithContext("Invalid request - No assertions provided.");
					return new FidoServiceResponse(true, "Invalid request - Assertions not present");
				}
				// An empty Assertions array or a null FcParams both end the call here.
				if (response.Assertions.Length == 0 || response.FcParams == null)
				{
					_log.ErrorWithContext("Invalid request - No assertions or challenge params provided.");
					return new FidoServiceResponse(true, "Invalid request - FcParams null or Assertions not present");
				}
				if (!Base64Url.IsBase64UrlEncoded(response.FcParams.ToString()))
				{
					_log.ErrorWithContext("Invalid request - Final challenge params not Base64 encoded.");
					return new FidoServiceResponse(true, "Invalid request - Final challenge params not correctly encoded.");
				}

				var finalChallengeParams = Base64Url.DecodeEncodedJson<FinalChallengeParams>(response.FcParams.ToString());
				// The decoded object keeps the exact encoded text the client sent;
				// ProcessAssertion hashes finalChallengeParams.GetBase64UrlBytes() and compares
				// the result with the hash inside the assertion.
				finalChallengeParams.Base64UrlEncoded = response.FcParams.ToString();
				// Checked against the stored server data record and the configuration before any
				// TLV parsing.
				if (!finalChallengeParams.IsValid(storedServerData, _config))
				{
					_log.ErrorWithContext("Invalid request - Final Challenge Params invalid.");
					return new FidoServiceResponse(true, "Invalid request - Final Challenge Params invalid.");
				}
				// Only the first assertion is processed; any further entries in the array are
				// ignored.
				var assertion = response.Assertions[0];
				byte[] assertionByteArray = Base64Url.Decode(assertion.Assertion.Base64UrlEncoded);
				var tlvParser = new TlvParser();
				var tlvs = tlvParser.ParseRegistration(assertionByteArray);
				// Finds the pending row from InitializeRegistration by its ChallengeHashB64 and by
				// the app id the client placed in the final challenge params; FirstOrDefault
				// yields null if no row matches both.
				var device = _dbContext.DeviceFidoapp
					.Where(x => x.ChallengeHashB64 == storedServerData.ServerData)
					.Where(x => x.AppIdFriendlyName == finalChallengeParams.AppID)
					.FirstOrDefault();

				// ProcessAssertion throws on malformed or mismatching TLVs and returns false only
				// when the attestation certificate check or the signature check fails.
				bool assertionValid = ProcessAssertion(tlvs, assertion, finalChallengeParams, device, out AuthenticatorCharacteristics metadata);

				if (assertionValid)
				{
					var tcDisplay = JsonConvert.SerializeObject(device.TcDisplayPngcharacteristics);
					var serverData = new ServerData(storedServerData.ServerData);

					// PartnerUserId is nullable on the row; InitializeRegistration sets it from
					// the session, and .Value throws InvalidOperationException if it is null.
					StoreDevice(tlvs, device.PartnerUserId.Value, device.PartnerId, serverData, tcDisplay);
					Utility.Log.Audit(_dbContext, new PartnerUserAudit(device.PartnerId, device.PartnerUserId.Value)
					{
						Type = (int)PartnerUserAudit.AuditType.Info,
						Action = (int)PartnerUserAuditAction.DeviceAdded,
						Severity = (int)PartnerUserAudit.AuditSeverity.Information,
						ResultCode = 0,
						Result = "FIDO-UAF Device Successfully registered."
					});

					return new FidoServiceResponse(false, "Registration successful");
				}

				_log.ErrorWithContext("Invalid attestation");
				// Reached when ProcessAssertion returns false, after it has already written a
				// failure audit entry with code 9118 or 9120.
				return new FidoServiceResponse(true, "Attestation invalid.");
			}
			catch (Exception ex)
			{

				// Every exception, including the ArgumentExceptions from ProcessAssertion, is
				// logged with its stack trace, and the client gets only the generic "Invalid
				// input" message.
				_log.ErrorWithContext(ex.Message + " " + ex.StackTrace);
				return new FidoServiceResponse(true, "Invalid input");
			}
		}

		/// <summary>
		/// Builds a Dereg request and sets Deregistered = 1 on the user's rows; unlike
		/// InitializeDeregistration, no row is removed and no audit entry is written. The branches
		/// are not exclusive: with deregisterAaid set and deregisterAll true, the second branch
		/// replaces deregAuth and flags every row.
		/// </summary>
		public FidoServiceResponse ConformanceDeregistration(PartnerUser user, string deregisterAaid, bool deregisterAll)
		{
			FidoServiceResponse response = null;

			var appIdFriendlyName = _config.FIDO.Common.AppId;
			// Only rows with a non-null AAID take part, which leaves out pending rows that
			// StoreDevice has not completed.
			var devices = _dbContext.DeviceFidoapp
				.Where(x => x.PartnerUserId == user.Id && x.Aaid != null)
				.ToList();

			var uafVersion = new ProtocolVersion();
			var header = new OperationHeader(uafVersion, "Dereg", appIdFriendlyName);
			DeregisterAuthenticator[] deregAuth = null;

			if (deregisterAaid != null)
			{
				// The request names deregisterAaid, and only rows whose AAID equals
				// deregisterAaid are flagged.
				deregAuth = new DeregisterAuthenticator[]
				{
					new DeregisterAuthenticator(deregisterAaid, new KeyId())
				};

				foreach (var record in devices.Where(x => (x.Aaid == deregisterAaid)))
				{
					record.Deregistered = 1;
				}
			}
			if (deregisterAll)
			{
				// A single entry with an empty AAID and an empty KeyId is sent instead of one
				// entry per row.
				deregAuth = new DeregisterAuthenticator[]
				{
					new DeregisterAuthenticator("", new KeyId())
				};

				foreach (var record in devices)
				{
					record.Deregistered = 1;
				}
			}
			if (deregisterAaid == null && !deregisterAll)
			{
				// Only the first row's AAID and key handle go into the request, yet every loaded
				// row is flagged; First() throws InvalidOperationException if the user has no row
				// with an AAID.
				deregAuth = new DeregisterAuthenticator[]
				{
					new DeregisterAuthenticator(devices.First().Aaid, new KeyId(devices.First().KeyHandleB64))
				};

				foreach (var record in devices)
				{
					record.Deregistered = 1;
				}
			}
			// One save commits the flags from whichever branches ran.
			_dbContext.SaveChanges();

			var deregReqs = new[] { new DeregistrationRequest(header, deregAuth) };

			response = new FidoServiceResponse(false, "Deregistration initiated", deregReqs);

			return response;
		}

		/// <summary>
		/// Deletes the chosen registrations while building the request, so the rows are gone before
		/// the client acts on it. When a branch finds no rows, it returns error code 1500 with "No
		/// authenticators" before SaveChanges, so that call commits nothing.
		/// </summary>
		public FidoServiceResponse InitializeDeregistration(PartnerUser user, string[] deregisterAaid, bool deregisterAll)
		{
			FidoServiceResponse response = null;

			var appIdFriendlyName = _config.FIDO.Common.AppId;
			var uafVersion = new ProtocolVersion();
			var header = new OperationHeader(uafVersion, "Dereg", appIdFriendlyName);
			DeregisterAuthenticator[] deregAuthArray = null;
			List<DeviceFidoapp> records;

			if (deregisterAaid != null)
			{
				// Matches rows whose AAID is one of the requested values and that have a key
				// handle; a requested AAID with no row adds nothing, so ["a","b"] with only "a"
				// registered yields one entry.
				records = _dbContext.DeviceFidoapp
					.Where(x => x.PartnerUserId == user.Id && x.KeyHandleB64 != null && deregisterAaid.Contains(x.Aaid))
					.ToList();

                if (records.Count == 0)
                {
                    _log.InfoWithContext("No devices found for user: " + user.LoginName + " - ID: " + user.Id);
                    response = new FidoServiceResponse(true, "No authenticators", 1500L);
                    return response;
                }

                // The array length equals the row count, so entry i lines up with records[i].
                deregAuthArray = new DeregisterAuthenticator[records.Count];
				for (int i = 0; i < records.Count; i++)
				{
					var record = records.ElementAt(i);
					deregAuthArray[i] = new DeregisterAuthenticator(record.Aaid, new KeyId(record.KeyHandleB64));
					// Remove only marks the row; the deletion is written by the SaveChanges at the
					// end of the method.
					_dbContext.DeviceFidoapp.Remove(record);
				}
			}
			// Also runs when deregisterAaid was handled above, and its array then replaces the one
			// built there.
			if (deregisterAll)
            {
                _log.InfoWithContext("Partner User ID: " + user.Id);
                // Requires both an AAID and a key handle, so pending rows from
                // InitializeRegistration are left out.
                records = _dbContext.DeviceFidoapp.Where(x => x.PartnerUserId == user.Id && x.Aaid != null && x.KeyHandleB64 != null).ToList();

                if (records.Count == 0)
                {
                    _log.InfoWithContext("No devices found for user: " + user.LoginName + " - ID: " + user.Id);
                    response = new FidoServiceResponse(true, "No authenticators", 1500L);
                    return response;
                }

                deregAuthArray = new DeregisterAuthenticator[records.Count];
				for (int i = 0; i < records.Count; i++)
				{
					var aaid = records.ElementAt(i).Aaid;
					// Takes the row from the list loaded above, so each registration gets its
					// own slot of the array.
					var record = records.ElementAt(i);
					if (record != null)
					{
						_dbContext.DeviceFidoapp.Remove(record);
						deregAuthArray[i] = new DeregisterAuthenticator(aaid, new KeyId(record.KeyHandleB64));
					}
				}
			}
			// Same query and loop as the deregisterAll branch, so passing neither option removes
			// every completed registration of the user.
			if (deregisterAaid == null && !deregisterAll)
            {
                _log.InfoWithContext("Partner User ID: " + user.Id);
                records = _dbContext.DeviceFidoapp.Where(x => x.PartnerUserId == user.Id && x.Aaid != null && x.KeyHandleB64 != null).ToList();

                if (records.Count == 0)
                {
                    _log.InfoWithContext("No devices found for user: " + user.LoginName + " - ID: " + user.Id);
                    response = new FidoServiceResponse(true, "No authenticators", 1500L);
                    return response;
                }

                    deregAuthArray = new DeregisterAuthenticator[records.Count];
				for (int i = 0; i < records.Count; i++)
				{
					var aaid = records.ElementAt(i).Aaid;
					var record = records.ElementAt(i);
					if (record != null)
					{
						_dbContext.DeviceFidoapp.Remove(record);
						deregAuthArray[i] = new DeregisterAuthenticator(aaid, new KeyId(record.KeyHandleB64));
					}
				}
			}

			// Commits all removals in one save; the DeviceDeleted audit entry is written after it.
			_dbContext.SaveChanges();
			Utility.Log.Audit(_dbContext, new PartnerUserAudit(user)
			{
				Type = (int)PartnerUserAudit.AuditType.Info,
				Action = (int)PartnerUserAuditAction.DeviceDeleted,
				Severity = (int)PartnerUserAudit.AuditSeverity.Information,
				ResultCode = 0,
				Result = "FIDO-UAF Deregistration complete."
			});

			// A single DeregistrationRequest carries every DeregisterAuthenticator built above.
			var deregReqs = new[] { new DeregistrationRequest(header, deregAuthArray) };
			response = new FidoServiceResponse(false, "Deregistration initiated", deregReqs);
			return response;
		}

		/// <summary>
		/// verifies the registration assertion of the UAF device
		/// against the authenticator metadata, the final challenge hash and the attestation
		/// </summary>
		/// <param name="metadata">Authenticator Characteristics</param>
		/// <returns>whether the processing passed or failed</returns>
		private bool ProcessAssertion(List<TlvAbstract> tlvs, AuthenticatorRegistrationAssertion assertion, FinalChallengeParams finalChallengeParams, DeviceFidoapp device, out AuthenticatorCharacteristics metadata)
		{

			// The first TLV's tag must not be 0x3E02, which the error message treats as an
			// assertion given where an attestation was expected.
			if (tlvs[0].Tag == 0x3E02)
			{
				throw new ArgumentException("Invalid request. - Attestation expected, assertion provided");
			}
			// The 0x3E03 TLV is the one whose Value ValidateSignature later verifies; a missing
			// one is rejected here.
			TlvAbstract tlvMessageType = tlvs.FirstOrDefault(s => s.Tag == 0x3E03);

			if (tlvMessageType is null)
			{
				throw new ArgumentException("Invalid request. - Incorrect message type");
			}

			// Tag 0x2E0B carries the AAID; StoreDevice decodes the same TLV again to save it.
			TlvAbstract tlvAaid = tlvs.FirstOrDefault(s => s.Tag == 0x2E0B);

			if (tlvAaid is null)
			{
				throw new ArgumentException("Invalid request. - AAID not provided");
			}

			// Tag 0x2E0A holds the hash the authenticator sent; it is compared below with the
			// server's own hash of the final challenge params.
			TlvAbstract tlvFinalChallengeHash = tlvs.FirstOrDefault(s => s.Tag == 0x2E0A);


			if (tlvFinalChallengeHash is null)
			{
				_log.ErrorWithContext("Invalid request - No final challenge hash provided in assertion.");
				throw new ArgumentException("Invalid request.");
			}

			string aaid = tlvAaid.ToString();
			metadata = null;

			if (metadata is null)
			{
				_log.ErrorWithContext("Unable to locate metadata for AAID: " + aaid);
				throw new ArgumentException("Unable to locate metadata for AAID: " + aaid);
			}
			// Rejects metadata with no assertion scheme as well as a scheme different from the one
			// the client declared.
			if (metadata.AssertionScheme is null || assertion.AssertionScheme != metadata.AssertionScheme)
			{
				_log.ErrorWithContext("Invalid request - Assertion scheme does not correspond to device metadata.");
				throw new ArgumentException("Invalid request - Assertion scheme does not correspond to device metadata.");
			}

			// The hash algorithm comes from the metadata, and SequenceEqual compares byte by byte,
			// so any difference in length or content fails.
			byte[] finalChallengeHash = HashUtility.CreateHash(finalChallengeParams.GetBase64UrlBytes(), metadata.AuthenticationAlgorithm);

			if (!finalChallengeHash.SequenceEqual(tlvFinalChallengeHash.Value))
			{
				_log.ErrorWithContext("Invalid request - Final Challenge Params invalid: hashes do not match.");
				throw new ArgumentException("Invalid request - Final Challenge Params invalid: hashes do not match.");
			}

			ushort authenticatorVersion = metadata.AuthenticatorVersion;

			TlvAbstract tlvAuthenticatorInfo = tlvs.Find(s => s.Tag == 0x2E0E);

			// A direct cast: a missing 0x2E0E TLV gives null, and reading AuthenticatorVersion
			// below then throws, ending in ProcessRegistration's catch.
			RegistrationAssertionInfo assertionInfo = (RegistrationAssertionInfo)tlvAuthenticatorInfo;

			// Fails only if the metadata version is higher than the one the authenticator reports:
			// metadata 2 with reported 1 throws, while reported 2 or 3 passes.
			if (authenticatorVersion > assertionInfo.AuthenticatorVersion)
			{
				_log.ErrorWithContext("Invalid request - Device version incorrect.");
				throw new ArgumentException("Invalid request - Authenticator version incorrect.");
			}

			TlvAbstract tlvRegCounter = tlvs.Find(s => s.Tag == 0x2E0D);

			// Cast from the 0x2E0D TLV; StoreDevice later reads SignCounter from the same TLV.
			RegistrationCounters regCounters = (RegistrationCounters)tlvRegCounter;

			uint regCounter = regCounters.RegCounter;

			// Takes only the first root certificate in the metadata, or an empty string if there
			// are none; only the full attestation check uses it.
			string rootCertificateString = metadata.AttestationRootCertificates.Length > 0 ? metadata.AttestationRootCertificates[0] : "";

			// The certificate is checked before the signature, and each failure writes its own
			// audit entry and returns false instead of throwing.
			if (VerifyAttestationCertificate(tlvs, rootCertificateString, metadata))
			{
				if (ValidateSignature(tlvs, (ushort)metadata.AuthenticationAlgorithm, metadata.PublicKeyAlgorithmAndEncoding, finalChallengeParams))
				{
					return true;
				}
				else
				{
					// Result code 9120 marks a signature failure; device.PartnerUserId.Value needs
					// the pending row that ProcessRegistration found.
					Utility.Log.Audit(_dbContext, new PartnerUserAudit(device.PartnerId, device.PartnerUserId.Value)
					{
						Type = (int)PartnerUserAudit.AuditType.Failure,
						Action = (int)PartnerUserAuditAction.DeviceAdded,
						Severity = (int)PartnerUserAudit.AuditSeverity.Error,
						ResultCode = 9120,
						Result = "Unable to validate attestation signature."
					});

					return false;
				}
			}
			else
			{
				// Result code 9118 marks a failed attestation certificate check.
				Utility.Log.Audit(_dbContext, new PartnerUserAudit(device.PartnerId, device.PartnerUserId.Value)
				{
					Type = (int)PartnerUserAudit.AuditType.Failure,
					Action = (int)PartnerUserAuditAction.DeviceAdded,
					Severity = (int)PartnerUserAudit.AuditSeverity.Error,
					ResultCode = 9118,
					Result = "Unable to validate registration assertion."
				});

				return false;
			}
		}

		/// <summary>
		/// Verifies Full, Surrogate, and ECDAA Attestation Certificates
		/// </summary>
		/// <param name="tlvs"></param>
		/// <param name="rootCertificateString"></param>
		/// <param name="metadata"></param>
		/// <returns></returns>
		private static bool VerifyAttestationCertificate(List<TlvAbstract> tlvs, string rootCertificateString, AuthenticatorCharacteristics metadata = null)
		{
			try
			{
				// Takes the first TLV tagged 0x3E07, 0x3E08 or 0x3E09 and dispatches on its tag;
				// if none is present, messageType is null and reading Tag throws, which the catch
				// turns into false.
				TlvAbstract messageType = tlvs.Find(x => x.Tag == 0x3E07 || x.Tag == 0x3E08 || x.Tag == 0x3E09);

				bool valid = false;

				switch (messageType.Tag)
				{
					case 0x3E07:
						valid = CryptoUtility.VerifyFullAttestation(tlvs, rootCertificateString);
						break;
					case 0x3E08:
						// The surrogate and EC checks use the metadata algorithms instead of a
						// root certificate; with the default null metadata they throw, and the
						// method returns false.
						valid = CryptoUtility.VerifySurrogateAttestation(tlvs, metadata.PublicKeyAlgorithmAndEncoding, (ushort)metadata.AuthenticationAlgorithm);
						break;
					case 0x3E09:
						valid = CryptoUtility.VerifyECAttestation(tlvs, metadata.PublicKeyAlgorithmAndEncoding, (ushort)metadata.AuthenticationAlgorithm);
						break;
				}
				return valid;
			}
			catch (Exception ex)
			{
				// Any exception from the crypto helpers is logged and reported as a failed check,
				// so ProcessAssertion never sees it thrown.
				_log.ErrorWithContext(ex.Message + " " + ex.StackTrace);
				return false;
			}

		}

		/// <summary>
		/// Validates the TLV signature
		/// </summary>
		private static bool ValidateSignature(List<TlvAbstract> tlvs, ushort algorithm, ushort keyFormat, FinalChallengeParams fcParams)
		{
			// Find returns null for a missing tag, so reading .Value throws; nothing here catches
			// it, so it reaches ProcessRegistration's handler.
			var certificateByteArray = tlvs.Find(x => x.Tag == 0x2E05).Value;
			var signatureByteArray = tlvs.Find(x => x.Tag == 0x2E06).Value;
			var cert = CryptoUtility.GetCertificate(certificateByteArray);
			var publicKey = cert.GetPublicKey();

			// The signature is checked over the raw value of the 0x3E03 TLV with the public key of
			// the certificate in 0x2E05.
			var message = tlvs.Find(x => x.Tag == 0x3E03).Value;

			return CryptoUtility.ValidateSignature(publicKey, message, signatureByteArray, algorithm);
		}

		/// <summary>
		/// Stores the device in the database
		/// </summary>
		private void StoreDevice(List<TlvAbstract> tlvs, int partnerUserId, int partnerId, ServerData serverData, string tcDisplay)
		{
			// Each value is read from its TLV with Find, so StoreDevice relies on ProcessAssertion
			// having accepted the same list; a missing tag makes .Value or a cast fail.
			var publicKeyB64 = Base64Url.Encode(tlvs.Find(x => x.Tag == 0x2E0C).Value);
			var keyId = new KeyId(tlvs.Find(x => x.Tag == 0x2E09).Value);
			RegistrationCounters counters = (RegistrationCounters)tlvs.Find(x => x.Tag == 0x2E0D);
			var counter = counters.SignCounter;
			RegistrationAssertionInfo info = (RegistrationAssertionInfo)tlvs.Find(x => x.Tag == 0x2E0E);
			var authenticatorVersion = info.AuthenticatorVersion;
			// Decodes the AAID bytes with Encoding.Default, while ProcessAssertion used
			// tlvAaid.ToString() for its lookup.
			var aaid = Encoding.Default.GetString(tlvs.Find(x => x.Tag == 0x2E0B).Value);
			var serverDataString = serverData.Base64UrlEncoded;

			// Finds the pending row by partner, partner user and the server data string, the same
			// key ProcessRegistration used.
			var device = _dbContext.DeviceFidoapp.FirstOrDefault(x => x.PartnerId == partnerId && x.PartnerUserId == partnerUserId &&
				 x.ChallengeHashB64 == serverDataString);
			device.AppIdEcc256publicCertB64 = publicKeyB64;
			// Replaces the "UAF_V1" set in InitializeRegistration with the authenticator version
			// number as text, e.g. 1 becomes "1".
			device.Version = authenticatorVersion.ToString();
			device.Aaid = aaid;
			device.KeyHandleB64 = keyId.ToString();
			// SignCounter replaces the initial -1; because it passes through text, int.Parse
			// throws OverflowException for values above 2147483647.
			device.LastCounter = int.Parse(counter.ToString());

			_dbContext.SaveChanges();
		}

		/// <summary>
		/// Returns the same context instance this service writes through.
		/// </summary>
		public SolvoVexContext GetConstructorParameter()
		{
			return _dbContext;
		}

	}
}
