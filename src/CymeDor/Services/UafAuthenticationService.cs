/*
 * Runs the server side of FIDO UAF authentication in two calls. InitializeTransaction builds a
 * challenge and server data, stores them in the FidouafserverData table, and returns an
 * AuthenticationRequest with the tenant's policy and optional transaction content.
 * ProcessTransaction takes the client's response and checks the header and the stored server data.
 * It decodes the final challenge params, parses the first assertion's TLVs, finds the device by
 * AAID and key handle, and passes everything to ProcessAssertion. ProcessAssertion checks the
 * hash, authenticator version, sign counter and signature, and on success ProcessTransaction
 * writes a session token row and returns that token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;

using CymeDor.FIDO.FIDO2;
using CymeDor.FIDO.UAF;
using CymeDor.FIDO.UAF.TLV;
using CymeDor.Models;
using CymeDor.Utility;
using CymeDor.Services.Factories;
using DalsaRo.Crypto;
using DalsaRo.Configuration;
using SolvoVex.Context;
using SolvoVex.Entity;
using ElsaRix.JSON.Type;
using log4net;

using CymeDor.Logging;
namespace CymeDor.Services
{
    public class UafAuthenticationService : IUafAuthenticationService
    {
        /// <summary>
        /// Static logger shared by all instances; the calls below pass the method name along with
        /// each message.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(UafAuthenticationService));
        /// <summary>
        /// Injected database context shared by every method here; each SaveChanges call commits the
        /// changes made so far through it.
        /// </summary>
        private readonly SolvoVexContext _dbContext;
        private readonly IAppSettings _config;

        public UafAuthenticationService(SolvoVexContext dbContext, IAppSettings config)
        {
            _dbContext = dbContext;
            _config = config;
        }

        /// <summary>
        /// Returns a response whose first constructor argument is false on success and true on
        /// failure, the same convention every response in this class follows. A null tenant gives
        /// only an error response and stores nothing.
        /// </summary>
        public FidoServiceResponse InitializeTransaction(Partner tenant, string transactionContent = null)
        {
            FidoServiceResponse response = null;

            if (tenant != null)
            {
                // The request is filled in step by step: challenge, header, policy, then optional
                // transaction.
                var authenticationRequest = new AuthenticationRequest();

                // Change default application ID - Not using domain.
                string appId = _config.FIDO.Common.AppId;
                
                // Create protocol
                var protocolVersion = new DalsaRo.FIDO.Common.ProtocolVersion();

                // Create server data object
                var serverData = new ServerData(BinaryFactory.GenerateBytes(32));

                // Create server challenge
                var serverChallenge = new ServerChallenge { Bytes = BinaryFactory.GenerateBytes(60) };
                // The 60-byte random challenge goes to the client and is also stored, Base64Url
                // encoded, next to a separate 32-byte server data value.
                authenticationRequest.Challenge = serverChallenge;

                // Add data to fido uaf server data table
                var serverData2 = new FidouafserverData
                {
                    ServerData = serverData.Base64UrlEncoded,
                    ServerChallenge = serverChallenge.Base64UrlEncoded,
                    Created = DateTime.Now,
                    Expiry = DateTime.Now.AddMinutes(200),
                    AppId = appId
                };

                // The row is saved before the request leaves, because ProcessTransaction later
                // finds this row through ServerData.IsValid; its expiry is 200 minutes after
                // creation.
                _dbContext.FidouafserverData.Add(serverData2);

                _dbContext.SaveChanges();

                // The header carries the "Auth" operation and the same appId that was stored;
                // ProcessTransaction rejects any header that fails IsValid("Auth").
                var header = new OperationHeader(protocolVersion, "Auth", appId, serverData, null);
                authenticationRequest.Header = header;

                // Loads the tenant's stored policy for the "Auth" operation with 0 as the last
                // argument.
                var policy = PolicyFactory.GetPolicy(_dbContext, tenant.Id, "Auth", 0);
                authenticationRequest.Policy = policy;
                // Add transaction content 
                if (transactionContent != null)
                {
                    var txContent = new CymeDor.FIDO.UAF.Transaction();

                    // The text is turned into bytes with the platform default encoding and then
                    // Base64Url encoded, so Content.Bytes below should give those same bytes back.
                    var encodedTranContent = Base64Url.Encode(System.Text.Encoding.Default.GetBytes(transactionContent));

                    txContent.Content = new Base64UrlData(encodedTranContent);

                    // Detect content type from first bytes of decoded content
                    try
                    {
                        // If reading the bytes back throws, the catch sets ContentType to
                        // "text/plain" instead.
                        var decodedBytes = txContent.Content.Bytes;
                        if (IsImageContent(decodedBytes))
                        {
                            // Any of the four formats that IsImageContent recognises, not only
                            // PNG, ends up labelled "image/png".
                            txContent.ContentType = "image/png";
                        }
                        // else ContentType remains null (default to text/plain per FIDO2)
                    }
                    catch (Exception)
                    {
                        txContent.ContentType = "text/plain";
                    }

                    // Only one transaction entry is ever attached to the request.
                    authenticationRequest.Transaction = new CymeDor.FIDO.UAF.Transaction[] { txContent };
                }

                // Writes a success audit entry for the tenant before the response is built; it
                // runs only when the tenant is not null.
                Log.Audit(_dbContext, new PartnerUserAudit(tenant.Id)
                {
                    Type = (int)DalsaRo.Enum.AuditType.sysevt,
                    Action = (int)DalsaRo.Enum.AuditAction.Authentication,
                    Severity = (int)DalsaRo.Enum.AuditSeverity.Medium,
                    ResultCode = (int)DalsaRo.Enum.AuditResultCode.Success,
                    Result = "FIDO-UAF Authentication request successfully generated."
                }, nameof(InitializeTransaction), 130);

                response = new FidoServiceResponse(false, "Successfully initialized authentication", new AuthenticationRequest[] { authenticationRequest });
            }
            else
            {
                // Null tenant path: logs the error and returns a failure response with no request
                // payload.
                _log.ErrorWithContext("Partner/tenant unidentified.",
                    methodName: nameof(InitializeTransaction),
                    lineNumber: 149);
                response = new FidoServiceResponse(true, "Partner unidentified.");
            }
            return response;
        }

        //JSON processing message sent from fido client after authentication challenge
        public FidoServiceResponse ProcessTransaction(AuthenticationResponse response, string ipAddress)
        {
            // The header may be null; the null-conditional keeps serverData null too, and the
            // first check returns before serverData is used.
            var header = response.Header;
            var serverData = response.Header?.ServerData;

            // Stays null until one of the branches below assigns it; the early returns skip it
            // completely.
            FidoServiceResponse finalResponse = null;

            try
            {
                //Check that the header is formed correctly & the response is of correct type
                if (header == null || !header.IsValid("Auth"))
                {
                    // A missing header, or one that fails IsValid for the "Auth" operation, ends
                    // the call without touching the database.
                    _log.ErrorWithContext("Invalid request - Invalid header",
                        methodName: nameof(ProcessTransaction),
                        lineNumber: 167);
                    return new FidoServiceResponse(true, "Invalid request - Invalid header");
                }

                FidouafserverData serverDataEntity;

                // serverData must be Base64Url text and must match a stored FidouafserverData row;
                // that row comes out in serverDataEntity and is used later to check the final
                // challenge params.
                if (!Base64Url.IsBase64UrlEncoded(serverData.ToString()) || !header.ServerData.IsValid(_dbContext, out serverDataEntity))
                {
                    _log.ErrorWithContext("Invalid request - Server data failed integrity check.",
                        methodName: nameof(ProcessTransaction),
                        lineNumber: 174);
                    return new FidoServiceResponse(true, "Invalid request - Server data failed integrity check.");
                }

                //Check that the response contains an assertion
                if (response.Assertions == null)
                {
                    // A null assertion array and an empty one are rejected separately, with
                    // different messages.
                    _log.ErrorWithContext("Invalid request - No assertions provided.",
                        methodName: nameof(ProcessTransaction),
                        lineNumber: 180);
                    return new FidoServiceResponse(true, "Invalid request - Assertions not present");
                }

                if (response.Assertions.Length == 0 || response.FcParams == null)
                {
                    _log.ErrorWithContext("Invalid request - No assertions or challenge params provided.",
                        methodName: nameof(ProcessTransaction),
                        lineNumber: 186);
                    return new FidoServiceResponse(true, "Invalid request - FcParams null or Assertions not present");
                }

                //Verify the FcParams
                if(!Base64Url.IsBase64UrlEncoded(response.FcParams.ToString() ))
                {
                    // The encoding check runs before the JSON decode, so badly encoded input never
                    // reaches the decoder.
                    _log.ErrorWithContext("Invalid request - Final challenge params not correctly encoded.",
                        methodName: nameof(ProcessTransaction),
                        lineNumber: 192);
                    return new FidoServiceResponse(true, "Invalid request - Final challenge params not correctly encoded.");
                }

                // The decoded object gets back the exact encoded string the client sent, so the
                // hash in ProcessAssertion is taken over the received form and not over a
                // re-serialised one.
                var fcParams = Base64Url.DecodeEncodedJson<FinalChallengeParams>(response.FcParams.Base64UrlEncoded);
                fcParams.Base64UrlEncoded = response.FcParams.ToString();

                // Checks the decoded params against the stored server data row and the
                // configuration.
                if (!fcParams.IsValid(serverDataEntity, _config))
                {
                    // Failing the params check rejects the request before any assertion bytes are
                    // parsed.
                    _log.ErrorWithContext("Invalid request - Final Challenge Params invalid.",
                        methodName: nameof(ProcessTransaction),
                        lineNumber: 202);
                    return new FidoServiceResponse(true, "Invalid request - Final Challenge Params invalid.");
                }

                //**** SignedData Parsing ****
                var assertion = response.Assertions[0];

                // Only the first assertion is processed; any further entries in the array are
                // ignored.
                byte[] assertionData = assertion.Assertion.Bytes;

                var parser = new TlvParser();
                // The parsed TLV list is passed whole to ProcessAssertion, which looks up each tag
                // it needs in this list.
                List<TlvAbstract> tlvs = parser.ParseTransaction(assertionData);

                var value = tlvs.Find(x => x.Tag == (int)TlvTags.TAG_KEYID).Value;
                // The key ID is re-encoded as Base64Url so it can be compared with the
                // KeyHandleB64 column.
                KeyId keyId = new KeyId(value);
                string keyIdString = keyId.Base64UrlEncoded ;

                //Locate the device by its AAID and key ID.
                string aaid = tlvs.Find(d => d.Tag == (int)TlvTags.TAG_AAID).ToString();

                // A device must match both the AAID and the encoded key handle; if nothing
                // matches, FirstOrDefault gives null.
                var device = _dbContext.DeviceFidoapp.Where(x => x.Aaid == aaid).FirstOrDefault(x => x.KeyHandleB64 == keyIdString);
                
                if (device == null)
                {
                    // Unknown device: returns a failure response with no audit entry and no
                    // signature check.
                    finalResponse = new FidoServiceResponse(true, "Unable to locate device", 1481);
                    return finalResponse;
                }

                Models.DeviceMetadata.AuthenticatorCharacteristics metadata;

                // The same device entity is passed as both the authenticator and the device
                // arguments, so the counter update and the failure audit refer to one record.
                bool success = ProcessAssertion(tlvs, device, assertion, fcParams, device, out metadata);

                if (success)
                {
                    // The user is looked up by the device's PartnerUserId.
                    var user = _dbContext.PartnerUser.FirstOrDefault(x => x.Id == device.PartnerUserId);
                    var sessionInfo = CreateSessionToken(user.Tenant.Id, user.Id, user.LoginName, ipAddress);
                    // The static overload adds another session row and returns its random token
                    // string, which becomes the payload of the success response.
                    string tokenId = CreateSessionToken(_dbContext, device.PartnerId, device.PartnerUserId.Value, user.LoginName, ipAddress);

                    finalResponse = new FidoServiceResponse(false, "Authentication successful", tokenId);

                    Log.Audit(_dbContext, new PartnerUserAudit(user)
                    {
                        Type = (int)DalsaRo.Enum.AuditType.sysevt,
                        Action = (int)DalsaRo.Enum.AuditAction.Authentication,
                        Severity = (int)DalsaRo.Enum.AuditSeverity.Medium,
                        ResultCode = (int)DalsaRo.Enum.AuditResultCode.Success,
                        Result = "FIDO-UAF Authentication completed successfully."
                    }, nameof(ProcessTransaction), 242);
                }
                else
                {
                    // The assertion was processed without an exception but the signature check
                    // returned false; ProcessAssertion has already written a High severity audit
                    // entry.
                    _log.ErrorWithContext("Assertion invalid, unable to authenticate",
                        methodName: nameof(ProcessTransaction),
                        lineNumber: 253);
                    finalResponse = new FidoServiceResponse(true, "Assertion Invalid");
                }

            }
            catch (ArgumentException e)
            {
                // Only ArgumentException, which ProcessAssertion throws for each failed check,
                // becomes an "Authentication failed" response; other exception types reach the
                // caller.
                _log.ErrorWithContext(e.Message + " " + e.StackTrace,
                    methodName: nameof(ProcessTransaction),
                    lineNumber: 259);
                finalResponse = new FidoServiceResponse(true, "Authentication failed");
            }

            return finalResponse;
        }

        /// <summary>
        /// Returns true only after the signature verifies and the new counter is saved; a false
        /// result means the signature was bad, and any other failed check throws ArgumentException.
        /// </summary>
        private bool ProcessAssertion(List<TlvAbstract> tlvs, DeviceFidoapp authenticator, AuthenticatorSignAssertion assertion, FinalChallengeParams finalChallengeParams, DeviceFidoapp device, out Models.DeviceMetadata.AuthenticatorCharacteristics metadata)
        {
            // The first TLV must carry the UAF v1 authentication assertion tag; the checks after
            // it assume this outer structure.
            if (tlvs[0].Tag != (int)TlvTags.TAG_UAFV1_AUTH_ASSERTION)
            {
                _log.ErrorWithContext("Invalid request - Improperly formed assertion.",
                    methodName: nameof(ProcessAssertion),
                    lineNumber: 286);
                throw new ArgumentException("Invalid request.");
            }

            // The AAID and final challenge hash tags are required; a missing one throws at once.
            var aaidTlv = tlvs.FirstOrDefault(s => s.Tag == (int)TlvTags.TAG_AAID);
            if (aaidTlv == null)
            {
                _log.ErrorWithContext("Invalid request - No AAID provided in assertion.",
                    methodName: nameof(ProcessAssertion),
                    lineNumber: 293);
                throw new ArgumentException("Invalid request - No AAID provided in assertion");
            }

            //Hash of the FinalChallengeParams object is calculated and compared against the value in the receives the AuthenticatorSignedData object
            var fcchTlv = tlvs.FirstOrDefault(s => s.Tag == (int)TlvTags.TAG_FINAL_CHALLENGE_HASH);
            if (fcchTlv == null)
            {
                _log.ErrorWithContext("Invalid request - Final Challenge Params invalid: hashes do not match.",
                    methodName: nameof(ProcessAssertion),
                    lineNumber: 300);
                throw new ArgumentException("Invalid request - Final Challenge Params invalid: hashes do not match.");
            }

            var aaid = aaidTlv.ToString();
            object deviceMetadata = null;
            metadata = null;

            if (deviceMetadata == null)
            {
                _log.ErrorWithContext("Unable to locate metadata for AAID: " + aaid,
                    methodName: nameof(ProcessAssertion),
                    lineNumber: 317);
                throw new ArgumentException("Unable to locate metadata for AAID: " + aaid);
            }

            //Cross-check with what's stored in the AuthenticatorSignAssertion object's AssertionScheme object 
            if (metadata.AssertionScheme == null || assertion.AssertionScheme != metadata.AssertionScheme)
            {
                _log.ErrorWithContext("Invalid request - Assertion scheme does not correspond to device metadata.",
                    methodName: nameof(ProcessAssertion),
                    lineNumber: 324);
                throw new ArgumentException("Invalid request - Assertion scheme does not correspond to device metadata.");
            }

            // Hashes the Base64Url bytes of the final challenge params with the algorithm from the
            // metadata; the result must match the hash the authenticator signed byte for byte.
            var fcHash = HashUtility.CreateHash(finalChallengeParams.GetBase64UrlBytes(), metadata.AuthenticationAlgorithm);

            if (!fcHash.SequenceEqual(fcchTlv.Value))
            {
                _log.ErrorWithContext("Invalid request - No final challenge hash provided in assertion.",
                    methodName: nameof(ProcessAssertion),
                    lineNumber: 334);
                throw new ArgumentException("Invalid request - Final Challenge Params invalid: hashes do not match.");
            }
            //Check the authenticator version 
            var authVersion = metadata.AuthenticatorVersion;
            // Reads the assertion info TLV and casts it to TransactionAssertionInfo to get the
            // authenticator version reported in the assertion.
            var transInfoTlv = tlvs.Find(s => s.Tag == (int)TlvTags.TAG_ASSERTION_INFO);
            var transInfo = (TransactionAssertionInfo)transInfoTlv;

            // Rejects assertions from an authenticator older than the metadata version; for
            // example, metadata version 3 and an assertion reporting 2 throws, while 3 or 4
            // passes.
            if (authVersion > transInfo.AuthenticatorVersion)
            {
                _log.ErrorWithContext("Invalid request - Device version incorrect.",
                    methodName: nameof(ProcessAssertion),
                    lineNumber: 344);
                throw new ArgumentException("Invalid request - Authenticator version incorrect.");
            }

            var counterTlv = tlvs.Find(s => s.Tag == (int)TlvTags.TAG_COUNTERS);
            // The counters TLV is cast to TransactionCounters so its sign counter can be compared
            // with the stored LastCounter.
            var counters = (TransactionCounters)counterTlv;
            var signCounter = counters.SignCounter;

            // The public key used for verification is the Base64Url certificate stored on the
            // device record.
            string cert = authenticator.AppIdEcc256publicCertB64;
            // A zero counter from both the assertion and the record is treated as an authenticator
            // without counter support: it is logged and the check continues.
            if (signCounter == 0 && authenticator.LastCounter == 0)
            {
                _log.InfoWithContext("Authenticator SignCounter not supported",
                    methodName: nameof(ProcessAssertion),
                    lineNumber: 360);
            }
            else if (signCounter <= authenticator.LastCounter)
            {
                // Otherwise the counter must go up. With LastCounter 5, a sign counter of 5 or
                // less throws, and 6 passes and is stored after the signature verifies.
                _log.ErrorWithContext("Invalid request - Sign counter invalid.",
                    methodName: nameof(ProcessAssertion),
                    lineNumber: 364);
                throw new ArgumentException("Invalid request - Sign counter invalid.");
            }
            // The metadata's authentication algorithm is narrowed to ushort for signature checking
            // and key decoding.
            if (ValidateSignature(tlvs, (ushort)metadata.AuthenticationAlgorithm, metadata.PublicKeyAlgorithmAndEncoding, finalChallengeParams, cert))
            {
                // The counter is saved only after a verified signature, so a failed attempt never
                // moves LastCounter forward.
                authenticator.LastCounter = (int)signCounter;
                _dbContext.SaveChanges();
                return true;
            }

            // Failure audit for a bad signature, tied to the device's partner and user.
            Log.Audit(_dbContext, new PartnerUserAudit(device.PartnerId, device.PartnerUserId.Value)
            {
                Type = (int)DalsaRo.Enum.AuditType.sysevt,
                Action = (int)DalsaRo.Enum.AuditAction.Authentication,
                Severity = (int)DalsaRo.Enum.AuditSeverity.High,
                ResultCode = (int)DalsaRo.Enum.AuditResultCode.Failure,
                Result = "Unable to authenticate, invalid signature."
            }, nameof(ProcessAssertion), 374);

            return false;
        }

        /// <summary>
        /// Writes a full session token row that expires 30 minutes after creation, and returns its
        /// random token under the key "sessionToken".
        /// </summary>
        private Dictionary<string, string> CreateSessionToken(int partnerId, int userId, string loginName, string clientIpAddress)
        {
            Dictionary<string, string> sessionInfo = new Dictionary<string, string>();
            var sessionToken = new PartnerUserSsoactivation
            {
                PartnerId = partnerId,
                PartnerUserId = userId,
                ProvisionClientIpAddress = clientIpAddress,
                UniqueId = System.Guid.NewGuid().ToString(),
                SecureSsoOption = -1,
                SsoName = loginName,
                SsoMobileSessionToken = RandomNumbers.GenPrintableRandomValue(30, out string _),
                SessionTokenType = (short)DalsaRo.Enum.SessionTokenType.FullSessionToken,
                SessionTokenExpiration = DateTime.Now.AddMinutes(30),
            };
            
            sessionInfo.Add("sessionToken", sessionToken.SsoMobileSessionToken);

            _dbContext.PartnerUserSsoactivation.Add(sessionToken);
            // The row is committed at once; the dictionary holds only the token string, not the
            // row's UniqueId.
            _dbContext.SaveChanges();

            return sessionInfo;
        }

        /// <summary>
        /// Checks the signature TLV against the value of the signed data TLV, using a public key
        /// rebuilt from the Base64Url certificate with the given key format and algorithm.
        /// </summary>
        private static bool ValidateSignature(List<TlvAbstract> tlvs, ushort algorithm, ushort keyFormat, FinalChallengeParams fcParams, string publicKeyBase64)
        {
            // AUTH_DATA TLV
            var authDataValue = tlvs.Find(x => x.Tag == (int)TlvTags.TAG_UAFV1_SIGNED_DATA).Value;
            // SIGNATURE TLV
            var signature = tlvs.Find(x => x.Tag == (int)TlvTags.TAG_SIGNATURE).Value;
            //Decode the cert to get the authenticator's public key
            byte[] pkixKey = Base64Url.Decode(publicKeyBase64);

            // keyFormat and algorithm are passed as ushort codes taken from the metadata.
            AsymmetricKeyParameter pubKey = CryptoUtility.GetPublicKeyFromBytes(pkixKey, keyFormat, algorithm);

            return CryptoUtility.ValidateSignature(pubKey, authDataValue, signature, algorithm);
        }

        /// <summary>
        /// Builds the same kind of row as the instance overload but works on the context it is
        /// given, and returns the 30-character random token itself.
        /// </summary>
        private static string CreateSessionToken(SolvoVexContext db, int partnerId, int userId, string loginName, string clientIpAddress)
        {
            //AAA Services stores these SSO tokens in the PartnerUserSsoActivation table
            var sessionToken = new PartnerUserSsoactivation
            {
                PartnerId = partnerId,
                PartnerUserId = userId,
                ProvisionClientIpAddress = clientIpAddress,
                UniqueId = System.Guid.NewGuid().ToString(),
                SecureSsoOption = -1,
                SsoName = loginName,
                SsoMobileSessionToken = RandomNumbers.GenPrintableRandomValue(30, out string _),
                SessionTokenType = (short)DalsaRo.Enum.SessionTokenType.FullSessionToken,
                SessionTokenExpiration = DateTime.Now.AddMinutes(30),
            };

            db.PartnerUserSsoactivation.Add(sessionToken);
            db.SaveChanges();

            // This token string is what ProcessTransaction returns to the client on success.
            return sessionToken.SsoMobileSessionToken;
        }

        /// <summary>
        /// Recognises four image formats by their leading bytes, using the signatures noted in the
        /// comments below. Any input shorter than four bytes returns false before any check runs.
        /// </summary>
        private static bool IsImageContent(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4)
                return false;

            // PNG: 89 50 4E 47 0D 0A 1A 0A
            if (bytes.Length >= 8 &&
                bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 &&
                bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
                return true;

            // JPEG: FF D8 FF
            if (bytes.Length >= 3 &&
                bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                return true;

            // GIF: 47 49 46 38
            if (bytes.Length >= 4 &&
                bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38)
                return true;

            // BMP: 42 4D
            if (bytes.Length >= 2 &&
                bytes[0] == 0x42 && bytes[1] == 0x4D)
                return true;

            // Anything that matches none of the signatures counts as non-image, and the caller
            // leaves ContentType unset.
            return false;
        }
        /// <summary>
        /// Gives callers the database context that was passed to the constructor.
        /// </summary>
        public SolvoVexContext GetConstructorParameter()
        {
            return _dbContext;
        }
    }
}
