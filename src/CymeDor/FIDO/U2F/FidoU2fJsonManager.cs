using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using CymeDor.Models;
using CymeDor.Security;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;
using DalsaRo.Configuration;
using DalsaRo.Crypto;
using DalsaRo.FIDO;
using SolvoVex.Constant;
using SolvoVex.Context;
using SolvoVex.Entity;
using CymeDor.Utility;
using Org.BouncyCastle.Utilities.Encoders;
using Challenge = FIDO.Common.Challenge;
using Org.BouncyCastle.Crypto.Parameters;
using PushNotification.FIDO;

namespace CymeDor.FIDO.U2F
{
    public class U2fRequest : JsonObject<U2fRequest>, IFidoRequest
    {
        public const string TYPE_U2F_REGISTER_REQUEST = "u2f_register_request";
        public const string TYPE_U2F_SIGN_REQUEST = "u2f_sign_request";

        [JsonProperty("type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("SignRequest", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<SignRequest> SignRequestList { get; set; }

        [JsonProperty("RegisterRequest", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<RegisterRequest> RegisterRequestList { get; set; }

        // returned timeout for the FIDO application in seconds. This is used only by the mobile 
        // application.
        [JsonProperty("timeoutSeconds", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int TimeoutSeconds  { get; set; }

        // returned requestId to be sent back by the FIDO application.  This is used only by the mobile 
        // application.        
        [JsonProperty("requestId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long RequestId { get; set; }

        // 0 The request has completed successfully.
        // 1 Unknown error
        // 2 The getResponse parameter was set to false, and the request timed out
        // 3 The request is being approved for a facet/dataplan that is not allowed for this API key
        // 4 The device is ineligible for the operation (i.e. no security chips, or requiring secure transaction confirmation but not available, etc.)
        // 5 The request timed out
        [JsonProperty("errorCode", DefaultValueHandling = DefaultValueHandling.Include)]
        public int ErrorCode { get; set; }

        // To be compliant with being FIDO certified, there is a requirement to support an optional
        // errorMessage field.  During the TimedOut and NoKeysRegistered, the application will provide
        // additional guidance on how to complete the transaction by populating the errorMessage.
        [JsonProperty("errorMessage", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ErrorMessage { get; set; } = string.Empty;
    }

    public class U2fRequest_1_2 : JsonObject<U2fRequest_1_2>, IFidoRequest
    {
        public const string TYPE_U2F_REGISTER_REQUEST = "u2f_register_request";
        public const string TYPE_U2F_SIGN_REQUEST = "u2f_sign_request";

        // undefined
        // u2f_register_request
        // u2f_sign_request
        [JsonProperty("type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Type { get; set; }

        // Application Identity
        [JsonProperty("appId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string AppId { get; set; }

        // returned timeout for the application in seconds
        [JsonProperty("timeoutSeconds", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int TimeoutSeconds { get; set; }

        // returned requestId to be sent back by the application
        [JsonProperty("requestId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long RequestId { get; set; }

        // 0 The request has completed successfully.
        // 1 Unknown error
        // 2 The getResponse parameter was set to false, and the request timed out
        // 3 The request is being approved for a facet/dataplan that is not allowed for this API key
        // 4 The device is ineligible for the operation (i.e. no security chips, or requiring secure transaction confirmation but not available, etc.)
        // 5 The request timed out
        [JsonProperty("errorCode")]
        public int ErrorCode { get; set; }

        // To be compliant with being FIDO certified, there is a requirement to support an optional
        // errorMessage field.  During the TimedOut and NoKeysRegistered, the application will provide
        // additional guidance on how to complete the transaction by populating the errorMessage.
        [JsonProperty("errorMessage", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ErrorMessage { get; set; }

        public U2fRequest_1_2(string type)
        {
            Type = type;
        }
    }

    public class U2fSignRequest_1_2 : U2fRequest_1_2
    {
        // Base64 encoded challenge
        [JsonProperty("challenge", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Challenge { get; set; }

        // the server-side record of all the security key version and handles.
        [JsonProperty("registeredKeys", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<RegisteredKey> RegisterRequestList { get; set; }

        public U2fSignRequest_1_2() : base(TYPE_U2F_SIGN_REQUEST) { }
    }

    public class U2fServerRequest : JsonObject<U2fServerRequest>
    {
        [JsonProperty("type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Username { get; set; }

        [JsonProperty("appId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string AppId { get; set; }

        [JsonProperty("psn", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PrintedSerialNumber { get; set; }
    }

    public class U2fServerResponse
    {
    }
}
