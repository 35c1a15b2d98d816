/*
 * Data types for FIDO UAF messages as JSON. They cover the server's registration, authentication
 * and deregistration requests, each led by an OperationHeader. They also cover the client's
 * registration and authentication responses, which carry the final challenge parameters and the
 * assertions as Base64Url data. Policy and MatchCriteria describe which authenticators a request
 * accepts. OperationHeader.IsValid checks an incoming header, and FinalChallengeParams.IsValid
 * ties the client's challenge to server data stored earlier.
 */
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using CymeDor.FIDO.FIDO2;
using CymeDor.FIDO.UAF.TLV;
using DalsaRo.Configuration;
using DalsaRo.FIDO.Common;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;
using PushNotification.FIDO;
using SolvoVex.Entity;

namespace CymeDor.FIDO.UAF
{
    /// <summary>UAF message header (FIDO UAF Protocol, 3.1.3 OperationHeader).</summary>
    public class OperationHeader
    {
        [JsonProperty("upv")]
        public ProtocolVersion Upv { get; set; }

        [JsonProperty("op")]
        public string Op { get; set; }

        [JsonProperty("appID", NullValueHandling = NullValueHandling.Ignore)]
        public string AppId { get; set; }

        [JsonProperty("serverData", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(DataJsonConverter<ServerData>))]
        public ServerData ServerData { get; set; }

        [JsonProperty("exts", NullValueHandling = NullValueHandling.Ignore)]
        public Extension[] Exts { get; set; }

        public OperationHeader() { }

        /// <summary>
        /// serverData and exts are optional and stay null, so both are left out of the JSON.
        /// </summary>
        public OperationHeader(ProtocolVersion upv, string op, string appId, ServerData serverData = null, Extension[] exts = null)
        {
            Upv = upv;
            Op = op;
            AppId = appId;
            ServerData = serverData;
            Exts = exts;
        }

        /// <summary>True for a header of the given operation in a supported protocol version.</summary>
        public bool IsValid(string operation)
        {
            // The version is matched as the text "major.minor", for example 1.1 for Major 1 and
            // Minor 1. A missing upv or another op gives false.
            return Op == operation && Upv != null && SupportedVersion.Version.Contains($"{Upv.Major}.{Upv.Minor}");
        }
    }

    /// <summary>
    /// A UAF extension. fail_if_unknown asks the receiver to fail when it does not know the id.
    /// </summary>
    public class Extension
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        /// <summary>
        /// This property has no null handling, so it is always written, false by default.
        /// </summary>
        [JsonProperty("fail_if_unknown")]
        public bool FailIfUnknown { get; set; }
    }

    public class RegistrationRequest : IFidoRequest
    {
        [JsonProperty("header")]
        public OperationHeader Header { get; set; }

        [JsonProperty("challenge"), JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData Challenge { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("policy")]
        public Policy Policy { get; set; }

        public RegistrationRequest(OperationHeader header, Base64UrlData challenge, string username, Policy policy)
        {
            Header = header;
            Challenge = challenge;
            Username = username;
            Policy = policy;
        }
    }

    public class AuthenticationRequest : IFidoRequest
    {
        [JsonProperty("header")]
        public OperationHeader Header { get; set; }

        /// <summary>
        /// The challenge is a ServerChallenge here, unlike the Base64UrlData challenge of a
        /// registration request.
        /// </summary>
        [JsonProperty("challenge"), JsonConverter(typeof(DataJsonConverter<ServerChallenge>))]
        public ServerChallenge Challenge { get; set; }

        [JsonProperty("transaction", NullValueHandling = NullValueHandling.Ignore)]
        public Transaction[] Transaction { get; set; }

        [JsonProperty("policy")]
        public Policy Policy { get; set; }
    }

    public class DeregistrationRequest : IFidoRequest
    {
        [JsonProperty("header")]
        public OperationHeader Header { get; set; }

        [JsonProperty("authenticators")]
        public DeregisterAuthenticator[] Authenticators { get; set; }

        public DeregistrationRequest(OperationHeader header, DeregisterAuthenticator[] authenticators)
        {
            Header = header;
            Authenticators = authenticators;
        }
    }

    public class DeregisterAuthenticator
    {
        [JsonProperty("aaid")]
        public string Aaid { get; set; }

        [JsonProperty("keyID")]
        public string KeyId { get; set; }

        public DeregisterAuthenticator() { }

        public DeregisterAuthenticator(string aaid, KeyId keyId)
        {
            Aaid = aaid;
            // A null key id is written as an empty string rather than left out.
            KeyId = keyId?.Base64UrlEncoded ?? string.Empty;
        }
    }

    /// <summary>Which authenticators a relying party accepts (FIDO UAF Protocol, 3.4.9 Policy).</summary>
    public class Policy
    {
        /// <summary>
        /// Each inner array is one combination of criteria, and the outer array lists the
        /// alternatives.
        /// </summary>
        [JsonProperty("accepted")]
        public MatchCriteria[][] Accepted { get; set; }

        [JsonProperty("disallowed", NullValueHandling = NullValueHandling.Ignore)]
        public MatchCriteria[] Disallowed { get; set; } = new MatchCriteria[0];
    }

    public class MatchCriteria
    {
        /// <summary>
        /// Every criterion is optional and left out of the JSON when null.
        /// </summary>
        [JsonProperty("aaid", NullValueHandling = NullValueHandling.Ignore)]
        public string[] Aaid { get; set; }

        [JsonProperty("keyIDs", NullValueHandling = NullValueHandling.Ignore, ItemConverterType = typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData[] KeyIds { get; set; }

        [JsonProperty("authenticationAlgorithms", NullValueHandling = NullValueHandling.Ignore)]
        public ushort[] AuthenticationAlgorithms { get; set; }

        [JsonProperty("assertionSchemes", NullValueHandling = NullValueHandling.Ignore)]
        public string[] AssertionSchemes { get; set; }
    }

    public class DisplayPNGCharacteristicsDescriptor
    {
        /// <summary>
        /// These fields follow the values of a PNG IHDR header.
        /// </summary>
        [JsonProperty("width")] public uint Width { get; set; }
        [JsonProperty("height")] public uint Height { get; set; }
        [JsonProperty("bitDepth")] public byte BitDepth { get; set; }
        [JsonProperty("colorType")] public byte ColorType { get; set; }
        [JsonProperty("compression")] public byte Compression { get; set; }
        [JsonProperty("filter")] public byte Filter { get; set; }
        [JsonProperty("interlace")] public byte Interlace { get; set; }
    }

    /// <summary>The client's final challenge parameters; the authenticator signs a hash of their Base64Url text.</summary>
    public class FinalChallengeParams
    {
        [JsonProperty("appID")]
        public string AppID { get; set; }

        [JsonProperty("challenge")]
        public string Challenge { get; set; }

        [JsonProperty("facetID")]
        public string FacetID { get; set; }

        /// <summary>
        /// This value is not part of the JSON. The code that decodes fcParams must set it to the
        /// text it received before GetBase64UrlBytes is used.
        /// </summary>
        [JsonIgnore]
        public string Base64UrlEncoded { get; set; }

        /// <summary>The bytes of the Base64Url text as the client sent it.</summary>
        public byte[] GetBase64UrlBytes()
        {
            // Returns the UTF-8 bytes of the text itself, not of the decoded JSON. A null
            // Base64UrlEncoded makes GetBytes throw.
            return Encoding.UTF8.GetBytes(Base64UrlEncoded);
        }

        /// <summary>The challenge is the one stored with the server data, for this server's app id.</summary>
        public bool IsValid(FidouafserverData storedServerData, IAppSettings config)
        {
            // Needs stored data, an exact challenge match, and an app id equal to either the
            // stored one or the configured common one. For example, a correct challenge with an
            // unknown app id gives false.
            return storedServerData != null && Challenge == storedServerData.ServerChallenge &&
                   (AppID == storedServerData.AppId || AppID == config.FIDO.Common.AppId);
        }
    }

    public class AuthenticatorRegistrationAssertion
    {
        [JsonProperty("assertionScheme")]
        public string AssertionScheme { get; set; }

        [JsonProperty("assertion"), JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData Assertion { get; set; }
    }

    public class AuthenticatorSignAssertion
    {
        [JsonProperty("assertionScheme")]
        public string AssertionScheme { get; set; }

        [JsonProperty("assertion"), JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData Assertion { get; set; }
    }

    public class RegistrationResponse : JsonObject<RegistrationResponse>
    {
        [JsonProperty("header")]
        public OperationHeader Header { get; set; }

        [JsonProperty("fcParams"), JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData FcParams { get; set; }

        [JsonProperty("assertions")]
        public AuthenticatorRegistrationAssertion[] Assertions { get; set; }
    }

    public class AuthenticationResponse : JsonObject<AuthenticationResponse>
    {
        [JsonProperty("header")]
        public OperationHeader Header { get; set; }

        /// <summary>
        /// Like RegistrationResponse, but it carries sign assertions.
        /// </summary>
        [JsonProperty("fcParams"), JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData FcParams { get; set; }

        [JsonProperty("assertions")]
        public AuthenticatorSignAssertion[] Assertions { get; set; }
    }
}
