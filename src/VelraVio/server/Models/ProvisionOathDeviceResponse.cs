/*
 * Builds the JSON payload a client needs to set up an OATH one-time-password token. It copies OTP
 * settings, secret material and counters from a device row and adds the authorization server URL
 * from configuration. Everything is set once in the constructor, and the serial number and label
 * are then adjusted in a fixed order so that later rules override earlier ones.
 */
namespace VelraVio.server.Models
{
    using Newtonsoft.Json;
    using SyleLioClassLib;
    using SyleLioClassLib.Configuration;
    using SyleLioClassLib.Extensions;

    public class ProvisionOathDeviceResponse : VelraVio.Fido.server_response
    {
        #region Properties

        [JsonProperty("authServerURL", DefaultValueHandling = DefaultValueHandling.Include)]
        public string AuthServerURL { get; }
        [JsonProperty("exportable", DefaultValueHandling = DefaultValueHandling.Include)]
        public bool Exportable { get; }
        [JsonProperty("issuer", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Issuer { get; }
        [JsonProperty("label", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Label { get; }
        [JsonProperty("nextCounter", DefaultValueHandling = DefaultValueHandling.Include)]
        public string NextCounter { get; }
        [JsonProperty("otpLength", DefaultValueHandling = DefaultValueHandling.Include)]
        public string OtpLength { get; }
        [JsonProperty("otpType", DefaultValueHandling = DefaultValueHandling.Include)]
        public string OtpType { get; }
        [JsonProperty("otpWindow", DefaultValueHandling = DefaultValueHandling.Include)]
        public string OtpWindow { get; }
        [JsonProperty("secretKey", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SecretKey { get; }
        [JsonProperty("secretKeyChallengeClient", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SecretKeyChallengeClient { get; }
        [JsonProperty("secretKeyChallengeServer", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SecretKeyChallengeServer { get; }
        [JsonProperty("serialNumber", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SerialNumber { get; }
        [JsonProperty("startingCounter", DefaultValueHandling = DefaultValueHandling.Include)]
        public string StartingCounter { get; }
        [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Version { get; }

        #endregion

        #region Public Constructors

        public ProvisionOathDeviceResponse(SyleLioClassLib.Database.TableDevice device, string type) : base(type)
        {
            #region Set Device Properties

            Version = device.DeviceVersion;
            // Length, type and window size are sent as their string forms rather than as JSON
            // numbers.
            OtpLength = device.OTPLength.ToString();
            OtpType = device.OTPType.ToString();
            OtpWindow = device.OTPWindowSize.ToString();
            SecretKey = device.SecretKey;
            StartingCounter = device.StartingCounter;
            SerialNumber = device.PrintedSerialNumber;
            NextCounter = device.NextCounter;
            // The URL comes from configuration rather than from the device, so every response
            // carries the same server address.
            AuthServerURL = SyleLioConfiguration.AuthorizationServerUrl;
            SecretKeyChallengeClient = device.SecretKeyChallengeClient;
            SecretKeyChallengeServer = device.SecretKeyChallengeServer;
            // A device-specific issuer name wins; a null or empty one falls back to the configured
            // mobile provisioning issuer.
            Issuer = device.MobileTokenIssuerName.IsNullOrEmpty() ? 
                SyleLioConfiguration.MobileProvisioningIssuer() : 
                device.MobileTokenIssuerName;

            // For any non-HOTP type the printed serial is replaced by "Token" plus the internal
            // serial number, for example serial 123 becomes "Token123".
            if (device.OTPType != OTPType.HOTP)
            {
                SerialNumber = string.Format("Token{0}", device.SerialNumber);
            }

            // The label is copied only after the serial-number rule above, so it follows whichever
            // serial was chosen.
            Label = SerialNumber;

            // The alias overrides both label and serial only for eProvisioning devices that have a
            // non-empty alias.
            if (!device.TokenAlias.IsNullOrEmpty() && device.DeviceType == DeviceType.eProvisioning)
            {
                // Spaces are swapped for the 0x01 control character before encoding, so they do
                // not go through the encoder's own handling of spaces.
                var label = device.TokenAlias.Replace(' ', '\x0001').UrlEncode();

                // Any %01 in the encoded text becomes %20, so "Work Phone" ends up as
                // "Work%20Phone" when the control character encodes as %01.
                Label = label.Replace("%01", "%20");
                SerialNumber = Label;
            }

            #endregion
        }

        #endregion
    }
}
