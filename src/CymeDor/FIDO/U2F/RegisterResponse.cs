/*
 * Runs the server side of FIDO U2F registration and sign-in for a tenant's users. Each ceremony
 * takes two calls. ProcessPreEnroll or ProcessPreSign issues a challenge and stores DeviceFidoapp
 * rows that carry a session id. ProcessEnroll or ProcessSign later finds the row by that session
 * id, checks the client's RegisterResponse or SignResponse with IsValid and VerifySignature, and
 * writes the result back to the database. The two response classes parse their binary payload
 * lazily and rebuild the exact byte sequence the key signed, while ValidateUsername,
 * GetDeviceFidoappList and GetSignRequestList are steps shared by both flows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using CymeDor.Utility;
using CymeDor.Models;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;
using DalsaRo.Configuration;
using DalsaRo.Crypto;
using DalsaRo.FIDO;
using SolvoVex.Constant;
using SolvoVex.Context;
using SolvoVex.Entity;
using Challenge = FIDO.Common.Challenge;

namespace CymeDor.FIDO.U2F
{
    /// <summary>
    /// The client's answer to a register request, read from JSON. Its sessionId ties it to the
    /// DeviceFidoapp row that ProcessPreEnroll saved, and that row supplies the app id and
    /// challenge hash it is checked against.
    /// </summary>
    public class RegisterResponse : JsonObject<RegisterResponse>
    {
        /// <summary>
        /// Holds the parsed registrationData once RegistrationResponseMessage has been read, so the
        /// bytes are parsed only once per instance.
        /// </summary>
        private RegistrationResponseMessage _registrationResponseMessage;

        [JsonConverter(typeof(ClientDataJsonConverter))]
        [JsonProperty("clientData", DefaultValueHandling = DefaultValueHandling.Include)]
        public ClientData ClientData { get; set; }
        [JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        [JsonProperty("registrationData", DefaultValueHandling = DefaultValueHandling.Include)]
        public Base64UrlData RegistrationData { get; set; }
        [JsonProperty("securityKeyName", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SecurityKeyName { get; set; }
        [JsonProperty("sessionId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SessionId { get; set; }
        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Username { get; set; }

        [JsonIgnore]
        public RegistrationResponseMessage RegistrationResponseMessage
        {
            get
            {
                // Parsed on first read from RegistrationData.Bytes. With RegistrationData unset
                // this dereference throws, which is why IsValid tests registrationData before it
                // ever reaches this property.
                if (_registrationResponseMessage == null)
                    _registrationResponseMessage = new RegistrationResponseMessage(this.RegistrationData.Bytes);

                return _registrationResponseMessage;
            }
        }
        /// <summary>
        /// The checks run in a fixed order and stop at the first failure, each one leaving its own
        /// errorResponse. The order is: registrationData present, clientData present and matching
        /// appId and challenge, sessionId present, then the parsed message. Only when every check
        /// passes does it return true with errorResponse left null.
        /// </summary>
        public bool IsValid(string appId, string challenge, out ServerResponse errorResponse)
        {
            errorResponse = null;
            if (RegistrationData.IsNullOrEmpty())
            {
                errorResponse = new ServerResponse("registrationData missing in RegisterResponse.", 9999L);
                return false;
            }
            if (this.ClientData == null)
            {
                errorResponse = new ServerResponse("clientData missing in RegisterResponse.", 9999L);
                return false;
            }
            // ClientData.IsValid fills errorResponse itself, so no message is built here. The flag
            // is true for a registration, while SignResponse passes false.
            if (!ClientData.IsValid(appId, challenge, true, out errorResponse))
            {
                return false;
            }
            if (string.IsNullOrEmpty(SessionId))
            {
                errorResponse = new ServerResponse("sessionId missing in RegisterResponse.", 9999L);
                return false;
            }
            if (!RegistrationResponseMessage.IsValid(out errorResponse))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Rebuilds the U2F registration data that was signed: a reserved byte, the appId hash, the
        /// clientData hash, the key handle and the user public key. The signature is checked with
        /// the public key from the attestation certificate carried in the same message.
        /// </summary>
        public bool VerifySignature(DeviceFidoapp deviceFidoapp)
        {
            byte[] appIdHash = Base64Url.Decode(deviceFidoapp.AppIdHashB64);
            // The hash covers clientData re-serialized without whitespace by ToJson. That output
            // has to reproduce the bytes the key signed, or verification fails.
            byte[] clientDataHash = HashUtil.CreateSHA256Hash(ClientData.ToJson(Formatting.None));
            // A new one-byte array is zero, which gives the leading reserved byte of the signed
            // data.
            byte[][] dataParts =
            {
                new byte[1],
                appIdHash,
                clientDataHash,
                RegistrationResponseMessage.KeyHandle,
                RegistrationResponseMessage.UserPublicKey
            };
            return EcUtil.VerifySignature(dataParts, RegistrationResponseMessage.Signature, RegistrationResponseMessage.AttestationPublicKey);
        }
    }

    /// <summary>
    /// The client's answer to a sign request. IsValid checks its keyHandle, signatureData and
    /// clientData against a registered DeviceFidoapp row, and VerifySignature checks them against
    /// the row's stored key.
    /// </summary>
    public class SignResponse
    {
        private AuthenticationResponseMessage _authenticationResponseMessage = null;

        [JsonProperty("keyHandle", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData KeyHandle { get; set; }

        [JsonProperty("signatureData", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData SignatureData { get; set; }

        [JsonProperty("clientData", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(ClientDataJsonConverter))]
        public ClientData ClientData { get; set; } // appId, challenge, type (always navigator.id.getAssertion), cid_pubkey (optional)

        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Username { get; set; }

        [JsonProperty("sessionId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string SessionId { get; set; }

        [JsonIgnore]
        public AuthenticationResponseMessage AuthenticationResponseMessage
        {
            get
            {
                // Parsed lazily from SignatureData.Bytes. IsValid checks that signatureData is
                // present before it first reads this property.
                if (_authenticationResponseMessage == null)
                {
                    _authenticationResponseMessage = new AuthenticationResponseMessage(SignatureData.Bytes);
                }
                return _authenticationResponseMessage;
            }
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, leaving the matching error code
        /// in errorResponse. The order is: key handle, signature data, message structure, counter,
        /// client data, session id.
        /// </summary>
        public bool IsValid(DeviceFidoapp deviceFidoapp, out ServerResponse errorResponse)
        {
            errorResponse = null;

            if (KeyHandle.IsNullOrEmpty())
            {
                errorResponse = new ServerResponse("keyHandle missing in SignResponse.", (long)SPErrorCode.ValidationError);
                return false;
            }

            if (SignatureData.IsNullOrEmpty())
            {
                errorResponse = new ServerResponse("signatureData missing in SignResponse.", (long)SPErrorCode.FIDO_SIGN_DATA_MISSING);
                return false;
            }

            if (!AuthenticationResponseMessage.IsValid(out errorResponse))
            {
                return false;
            }

            // The counter must strictly increase. With LastCounter 5, a counter of 5 is refused
            // and 6 is accepted. A failure here does not count toward the device's failed
            // attempts, because only ProcessSign's signature check adds to those.
            if (AuthenticationResponseMessage.Counter <= deviceFidoapp.LastCounter)
            {
                errorResponse = new ServerResponse("Security key counter is invalid.", (long)SPErrorCode.FIDO_AUTH_INVALID_COUNTER);
                return false;
            }

            if (ClientData == null)
            {
                errorResponse = new ServerResponse("clientData missing in SignResponse.", (long)SPErrorCode.ValidationError);
                return false;
            }

            // The client data is matched against the row's app id and the challenge hash that
            // GetSignRequestList stored in the row.
            if (!ClientData.IsValid(deviceFidoapp.AppIdFriendlyName, deviceFidoapp.ChallengeHashB64, false, out errorResponse))
            {
                return false;
            }

            if(string.IsNullOrEmpty(SessionId))
            {
                errorResponse = new ServerResponse("sessionId missing in SignResponse.", (long)SPErrorCode.BadRequestIdNotFound);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Rebuilds the U2F authentication data that was signed: the appId hash, the user-presence
        /// byte, the counter bytes and the clientData hash. The signature is checked against the
        /// user public key that ProcessEnroll saved as AppIdEcc256publicCertB64.
        /// </summary>
        public bool VerifySignature(DeviceFidoapp deviceFidoapp)
        {
            byte[][] dataToSign = new byte[][]
            {
                Base64Url.Decode(deviceFidoapp.AppIdHashB64),
                AuthenticationResponseMessage.UserPresenceByte,
                AuthenticationResponseMessage.CounterBytes,
                HashUtil.CreateSHA256Hash(ClientData.ToJson(Formatting.None))
            };

            // Signature
            byte[] requestPublicKey = Base64Url.Decode(deviceFidoapp.AppIdEcc256publicCertB64);
            // The stored key is decoded into BouncyCastle EC parameters before verification.
            Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters ecPublicKey = EcUtil.PublicKeyFromEncodedBytes(requestPublicKey);

            bool isVerified = EcUtil.VerifySignature(dataToSign, AuthenticationResponseMessage.Signature, ecPublicKey);
            return isVerified;
        }
    }

    /// <summary>
    /// Each entry point returns either a ServerResponse, for errors and plain success, or a
    /// U2fRequest payload, typed as object. Callers therefore have to look at the runtime type.
    /// </summary>
    public static class U2fProcessor
    {
        /// <summary>
        /// Starts registration and resolves the user first. Every existing credential of the user
        /// for the AppId is listed as a sign request under the same new challenge, and a new
        /// DeviceFidoapp row is saved. That row's session id goes out in the single register
        /// request.
        /// </summary>
        public static object ProcessPreEnroll(
            SolvoVexContext db,
            IAppSettings config,
            Partner tenant,
            U2fServerRequest request)
        {
            if (request == null)
            {
                return new ServerResponse("U2fServerRequest is not set.", (int)SPErrorCode.ValidationError);
            }
            
            // Get the username for the FIDO U2F request.
            ServerResponse errorResponse = null;
            // A non-null errorResponse, not a null user, is the failure signal from
            // ValidateUsername.
            PartnerUser user = ValidateUsername(db, tenant, request.Username, out errorResponse);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            // Use common AppId if not specified by the request
            if (request.AppId == null)
            {
                // The request is changed in place so that GetDeviceFidoappList below filters
                // credentials by this default AppId. If the config has no AppId either,
                // registration stops with an error.
                request.AppId = config.FIDO.Common.AppId;
                if (request.AppId == null)
                {
                    return new ServerResponse(
                        Resource.GetMessage("ASAPI_PARTNER_USER_FIDO_U2F_INVALID_APPID"), 
                        (int)SPErrorCode.FIDO_U2F_INVALID_APPID);
                }
            }

            // Create common request
            U2fRequest u2fRequest = new U2fRequest()
            {
                Type = "u2f_register_request"
            };

            // Challenge
            Challenge requestChallenge = Challenge.Generate();

            // Get KMS for user
            KeyManagement keyManagement = tenant.Settings.KeyMangement(config);

            // List of U2F devices
            List<DeviceFidoapp> deviceFidoappList = GetDeviceFidoappList(db, keyManagement, user, request);
            // GetSignRequestList writes this challenge's hash and a new session id into each
            // existing row while it builds the list.
            if (deviceFidoappList.Count > 0)
            {
                // Sign Request
                u2fRequest.SignRequestList = GetSignRequestList(db, deviceFidoappList, requestChallenge);
            }

            // Cleanup
            DeviceFidoapp.DeleteStaleRecords(db);

            // Create a new security key entry
            DeviceFidoapp deviceFidoapp = DeviceFidoapp.CreateDefaultFidoAppU2fDevice(db, user, request.AppId, requestChallenge);
            // The new row is saved here so that ProcessEnroll can later look it up by its session
            // id.
            db.Add(deviceFidoapp);
            db.SaveChanges();

            // Make registration request
            RegisterRequest registerRequest = new RegisterRequest()
            {
                Version = deviceFidoapp.Version,
                AppId = deviceFidoapp.AppIdFriendlyName,
                Challenge = requestChallenge,
                SessionId = deviceFidoapp.SessionIdB64
            };

            // register request
            u2fRequest.RegisterRequestList = new List<RegisterRequest>
            {
                registerRequest
            };

            return u2fRequest;
        }
        /// <summary>
        /// Finishes registration. It finds the row by session id within the tenant and validates
        /// the response against that row's app id and challenge hash, then verifies the attestation
        /// signature. Only after both checks pass does it bind the row to the user and a device,
        /// store the key material, name the key and mark it FinishedEnrollment.
        /// </summary>
        public static object ProcessEnroll(
            SolvoVexContext db,
            IAppSettings config,
            Partner tenant,
            RegisterResponse registerResponse)
        {
            if (registerResponse == null)
            {
                return new ServerResponse("RegisterResponse is not set.", (int)SPErrorCode.ValidationError);
            }

            // Get the username for the FIDO U2F request.
            ServerResponse errorResponse = null;
            PartnerUser user = ValidateUsername(db, tenant, registerResponse.Username, out errorResponse);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            // Get RegisterResponse detail
            DeviceFidoapp deviceFidoapp = DeviceFidoapp.GetBySessionId(db, tenant, registerResponse.SessionId);
            if (deviceFidoapp == null)
            {
                return new ServerResponse(
                    Resource.GetMessage("ASAPI_PARTNER_U2F_SESSIONID_NOT_FOUND", registerResponse.SessionId), 
                    (long)SPErrorCode.BadRequestIdNotFound);
            }

            if (!registerResponse.IsValid(
                deviceFidoapp.AppIdFriendlyName, 
                deviceFidoapp.ChallengeHashB64,
                out errorResponse))
            {
                return errorResponse;
            }

            if (!registerResponse.VerifySignature(deviceFidoapp))
            {
                return new ServerResponse(
                    Resource.GetMessage("ASAPI_PARTNER_U2F_REGDATA_INVALID_ATTESTATION_BAD_SIG", ""), 
                    (long)SPErrorCode.FIDO_U2F_REGDATA_INVALID_SIGNATURE);
            }

            // Get KMS for user
            KeyManagement keyManagement = tenant.Settings.KeyMangement(config);

            // Device
            List<Device> deviceList = Device.GetFidoDeviceListForUser(db, keyManagement, user);
            // The credential is attached to the first device in the user's FIDO device list for
            // this key management setting.
            Device device = deviceList[0];

            // Update the device information.
            deviceFidoapp.PartnerUserId = user.Id;
            deviceFidoapp.DeviceId = device.Id;
            deviceFidoapp.State = (int)DeviceFidoapp.StateType.FinishedEnrollment;  // enrolled 
            
            // Update with relevant information after verifying above
            deviceFidoapp.AttestationDercert = Base64Url.Encode(registerResponse.RegistrationResponseMessage.AttestationCertificate);
            // These stored values feed later sign-ins. GetSignRequestList splits the transports
            // and sends the key handle, and SignResponse.VerifySignature decodes the user public
            // key.
            deviceFidoapp.SupportedTransports = registerResponse.RegistrationResponseMessage.Transports;
            deviceFidoapp.KeyHandleB64 = Base64Url.Encode(registerResponse.RegistrationResponseMessage.KeyHandle);
            deviceFidoapp.AppIdEcc256publicCertB64 = Base64Url.Encode(registerResponse.RegistrationResponseMessage.UserPublicKey);

            // With no name from the client, a default built on the "SecurityKey " prefix is used.
            // A name the client gives is passed through GetUniqueSecurityKeyName for this user and
            // app id.
            if (string.IsNullOrEmpty(registerResponse.SecurityKeyName))
            {
                deviceFidoapp.UserDefinedName = DeviceFidoapp.GetDefaultSecurityKeyName(db, user, deviceFidoapp.AppIdFriendlyName, "SecurityKey ");
            } 
            else
            {
                deviceFidoapp.UserDefinedName = DeviceFidoapp.GetUniqueSecurityKeyName(db, user, deviceFidoapp.AppIdFriendlyName, registerResponse.SecurityKeyName);
            }

            db.Update(deviceFidoapp);

            // All the row changes above are written in one SaveChanges call, after both checks
            // have passed.
            db.SaveChanges();

            return new ServerResponse(string.Empty, (int)SPErrorCode.Success);
        }

        /// <summary>
        /// Starts a sign-in. It resolves the user, fills a missing AppId the same way
        /// ProcessPreEnroll does, and issues one challenge for all of the user's credentials under
        /// that AppId.
        /// </summary>
        public static object ProcessPreSign(
            SolvoVexContext db,
            IAppSettings config,
            Partner tenant,
            U2fServerRequest request)
        {
            // Get the username for the FIDO U2F request.
            ServerResponse errorResponse = null;
            PartnerUser user = ValidateUsername(db, tenant, request.Username, out errorResponse);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            // Use common AppId if not specified by the request
            if (request.AppId == null)
            {
                request.AppId = config.FIDO.Common.AppId;
                if (request.AppId == null)
                {
                    return new ServerResponse(
                        Resource.GetMessage("ASAPI_PARTNER_USER_FIDO_U2F_INVALID_APPID"),
                        (int)SPErrorCode.FIDO_U2F_INVALID_APPID);
                }
            }

            // Get KMS for user
            KeyManagement keyManagement = tenant.Settings.KeyMangement(config);

            // Getting DeviceFidoapp List
            List<DeviceFidoapp> deviceFidoappList = GetDeviceFidoappList(db, keyManagement, user, request);
            // A user with no enrolled U2F credentials for this AppId gets an error and no
            // challenge.
            if (deviceFidoappList.Count == 0)
            {
                return new ServerResponse(
                    Resource.GetMessage("ASAPI_PARTNER_NO_FIDO_ENROLLED_DEVICES"), 
                    (int)SPErrorCode.FIDO_U2F_NO_KEYS_REGISTERED);
            }
            
            // Make a sign request
            Challenge requestChallenge = Challenge.Generate();

            // The sign request list carries every credential, so the client can answer with
            // whichever key is present.
            U2fRequest u2fRequest = new U2fRequest()
            {
                Type = "u2f_sign_request",
                SignRequestList = GetSignRequestList(db, deviceFidoappList, requestChallenge)
            };

            return u2fRequest;
        }

        /// <summary>
        /// Checks a sign response. The steps run in order: resolve the user, find the credential
        /// row by session id, load its device, refuse a disabled device, validate the response,
        /// then verify the signature. A bad signature updates the failure count and state, while a
        /// good one records the counter and time.
        /// </summary>
        public static object ProcessSign(
            SolvoVexContext db,
            IAppSettings config,
            Partner tenant,
            SignResponse signResponse)
        {
            // Get the username for the FIDO U2F request.
            ServerResponse errorResponse = null;
            PartnerUser user = ValidateUsername(db, tenant, signResponse.Username, out errorResponse);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            // Get RegisterResponse detail
            DeviceFidoapp deviceFidoapp = DeviceFidoapp.GetBySessionId(db, tenant, signResponse.SessionId);
            // The row must exist and belong to the signing user. A session id issued for another
            // user is therefore answered as not found.
            if (deviceFidoapp == null || deviceFidoapp.PartnerUserId != user.Id)
            {
                return new ServerResponse(
                    Resource.GetMessage("ASAPI_PARTNER_U2F_SESSIONID_NOT_FOUND", signResponse.SessionId), 
                    (int)SPErrorCode.BadRequestIdNotFound);
            }

            Device device = Device.GetById(db, deviceFidoapp.DeviceId.Value);
            if(device == null)
            {
                return new ServerResponse(
                    Resource.GetMessage("ASAPI_DEVICE_ID_NOT_FOUND", deviceFidoapp.DeviceId), 
                    (int)SPErrorCode.NotFound);
            }

            // A disabled key (for instance after too many failed signatures) does not sign in
            if (device.Status == DeviceEnabledStatus.Disabled)
            {
                return new ServerResponse(
                    Resource.GetMessage("ASAPI_PARTNER_DEVICE_DISABLED", device.PrintedSerialNumber),
                    (int)SPErrorCode.ValidationError);
            }

            // Validate SignResponse
            if (!signResponse.IsValid(deviceFidoapp, out errorResponse))
            {
                return errorResponse;
            }

            // Verify signature in SignResponse using security key public key.
            if (!signResponse.VerifySignature(deviceFidoapp))
            {
                // Each bad signature raises the device's failure count. With MaxUserFailedLogins
                // 3, the fourth failure since the last success gives 4 > 3 and disables the
                // device. If either value is null, the lifted comparison is false and the device
                // stays enabled.
                device.FailedOtpRequests = (short?)(device.FailedOtpRequests == null ? 1 : device.FailedOtpRequests + 1);
                int? failed = device.FailedOtpRequests;
                int? max = tenant.Settings.MaxUserFailedLogins;
                if (failed > max)
                {
                    device.Status = DeviceEnabledStatus.Disabled;
                }

                // The row is marked FailedVerification and saved together with the device's new
                // count and status.
                deviceFidoapp.State = (int)DeviceFidoapp.StateType.FailedVerification;
                db.Update(device);
                db.Update(deviceFidoapp);
                db.SaveChanges();
                return new ServerResponse(
                    Resource.GetMessage("ASAPI_PARTNER_USER_FIDO_SIGNDATA_FAILED", device.PrintedSerialNumber), 
                    (long)SPErrorCode.FIDO_AUTH_INVALID_SIGNATURE);
            }

            // On success the failure count goes back to zero and the validation time is stamped on
            // both the device and the row.
            DateTime now = DateTime.Now;
            device.LastOtpValidation = now;
            device.FailedOtpRequests = 0;
            // The stored counter becomes the floor that the next SignResponse.IsValid counter
            // check must exceed.
            deviceFidoapp.LastCounter = (int)signResponse.AuthenticationResponseMessage.Counter;
            deviceFidoapp.LastUpdateDate = now;
            db.Update(device);
            db.Update(deviceFidoapp);
            db.SaveChanges();

            return new ServerResponse(string.Empty, (int)SPErrorCode.Success);
        }

        /// <summary>
        /// Resolves a user within the tenant. It tries the username or OAuth token first and then
        /// the push token. When the name is empty or nothing matches, it returns null and sets
        /// errorResponse.
        /// </summary>
        private static PartnerUser ValidateUsername(
            SolvoVexContext db,
            Partner tenant, 
            string username,
            out ServerResponse errorResponse)
        {
            errorResponse = null;

            // Get the username for the U2F request.
            if (string.IsNullOrEmpty(username))
            {
                errorResponse = new ServerResponse(Resource.GetMessage("ASAPI_USERNAME_MISSING_IN_REQUEST"), (int)SPErrorCode.ValidationError);
                return null;
            }

            // Make sure user exists in DB
            PartnerUser user = PartnerUser.GetByUsernameOrOAuthToken(db, tenant, username);

            // If not an email address, then try by push token.
            if (user == null)
            {
                user = PartnerUser.GetByPushToken(db, tenant, username);
            }

            if (user == null)
            {
                errorResponse = new ServerResponse(
                    Resource.GetMessage("ASAPI_PARTNER_USER_LOGIN_FALURE", username), 
                    (int)SPErrorCode.SecurityInvalidUserNameAndPassword);
                return null;
            }

            return user;
        }

        /// <summary>
        /// Loads the user's FIDO devices for the key management setting, then their U2F credentials
        /// for request.AppId. The AppId therefore has to be filled in before this is called.
        /// </summary>
        private static List<DeviceFidoapp> GetDeviceFidoappList(
            SolvoVexContext db,
            KeyManagement kms,
            PartnerUser user,
            U2fServerRequest request)
        {
            // device(s)
            List<Device> deviceList = Device.GetFidoDeviceListForUser(db, kms, user);
            if (deviceList.Count > 0)
            {
                return DeviceFidoapp.GetLegacyU2fCredentialList(db, deviceList, user, request.AppId);
            }

            return null;
        }

        /// <summary>
        /// Every credential gets the same challenge. Its SHA-256 is hashed once and stored in each
        /// row as ChallengeHashB64, and each row also gets a new session id that the client echoes
        /// back in its SignResponse.
        /// </summary>
        public static List<SignRequest> GetSignRequestList(
            SolvoVexContext db,
            List<DeviceFidoapp> deviceFidoappList,
            Challenge requestChallenge)
        {
            // The list is sized to the number of credentials, one sign request each.
            List<SignRequest> signRequestList = new List<SignRequest>(deviceFidoappList.Count);
            string challengeHashB64 = Base64Url.Encode(HashUtil.CreateSHA256Hash(requestChallenge.Bytes));

            foreach (DeviceFidoapp deviceFidoapp in deviceFidoappList)
            {
                deviceFidoapp.ChallengeHashB64 = challengeHashB64;
                deviceFidoapp.SessionIdB64 = global::FIDO.Common.SessionId.Generate();
                // Saved per row, so each row's new session id and challenge hash are stored before
                // the request naming them is returned.
                db.SaveChanges();

                // Sign Request
                SignRequest signRequest = new SignRequest()
                {
                    AppId = deviceFidoapp.AppIdFriendlyName,
                    Challenge = requestChallenge,
                    KeyHandle = new Base64UrlData(deviceFidoapp.KeyHandleB64),
                    SecurityKeyName = deviceFidoapp.UserDefinedName,
                    SessionId = deviceFidoapp.SessionIdB64
                };
                if (!string.IsNullOrWhiteSpace(deviceFidoapp.SupportedTransports))
                {
                    // Transports stored comma-separated at enrollment become a list. A blank value
                    // leaves TransportList unset.
                    signRequest.TransportList = deviceFidoapp.SupportedTransports.Split(',').ToList();
                }
                signRequestList.Add(signRequest);
            }

            return signRequestList;
        }
    }
}
