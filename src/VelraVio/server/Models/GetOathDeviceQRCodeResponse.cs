/*
 * Returns the two links used to activate an OATH device: a QR code URL and a mobile
 * instant-activation URI. Both keys are written even when null, under their capitalized names.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class GetOathDeviceQRCodeResponse : server_response
    {
        [JsonProperty("QRCodeURL", DefaultValueHandling = DefaultValueHandling.Include)]
        public string QRCodeURL { get; }

        [JsonProperty("SPMobileInstantActivationUri", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SPMobileInstantActivationUri { get; }

        public GetOathDeviceQRCodeResponse(string qrCodeURL, string spMobileInstantActivationUri, string type) : base(type)
        {
            QRCodeURL = qrCodeURL;
            SPMobileInstantActivationUri = spMobileInstantActivationUri;
        }
    }
}
