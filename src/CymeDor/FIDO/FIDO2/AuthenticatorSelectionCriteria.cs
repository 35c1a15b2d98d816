/*
 * JSON shapes for WebAuthn options sent to the browser. The authenticator selection criteria leave
 * null strings out of the output. The client extension inputs and outputs are plain string-keyed
 * dictionaries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CymeDor.FIDO.FIDO2
{
    public class AuthenticatorSelectionCriteria
    {
        [JsonProperty("authenticatorAttachment", NullValueHandling = NullValueHandling.Ignore)]
        public string AuthenticatorAttachment { get; set; }

        [JsonProperty("residentKey", NullValueHandling = NullValueHandling.Ignore)]
        public string ResidentKey { get; set; }

        /// <summary>
        /// This property has no null handling, so it is always written, as false unless set.
        /// </summary>
        [JsonProperty("requireResidentKey")]
        public bool RequireResidentKey { get; set; }

        [JsonProperty("userVerification", NullValueHandling = NullValueHandling.Ignore)]
        public string UserVerification { get; set; }
    }

    /// <summary>Client extension inputs, passed to the browser as they are.</summary>
    public class AuthenticationExtensionsClientInputs : Dictionary<string, object>
    {
        public AuthenticationExtensionsClientInputs() { }

        /// <summary>
        /// Copies the given entries into this dictionary.
        /// </summary>
        public AuthenticationExtensionsClientInputs(IDictionary<string, object> extensions) : base(extensions) { }

        /// <summary>
        /// Copies each string pair into the object dictionary, and the values stay strings.
        /// </summary>
        public AuthenticationExtensionsClientInputs(IDictionary<string, string> extensions)
        {
            foreach (var pair in extensions)
            {
                Add(pair.Key, pair.Value);
            }
        }
    }

    /// <summary>Client extension outputs returned by getClientExtensionResults().</summary>
    public class AuthenticationExtensionsClientOutputs : Dictionary<string, object> { }
}
