/*
 * Builds the JSON payload for provisioning a push-capable mobile token. Username, account, relying
 * party, provision token and export flag come from the ProvisionMobile data, while issuer and
 * serial number come from the device row. All values are fixed in the constructor.
 */
namespace VelraVio.server.Models
{
    using Newtonsoft.Json;
    using SyleLioClassLib;
    using static SyleLioClassLib.AuthServerApi;
    using SyleLioClassLib.Configuration;
    using SyleLioClassLib.Extensions;

    public class ProvisionPushDeviceResponse : VelraVio.Fido.server_response
    {
        #region Properties

        [JsonProperty("account", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Account { get; }
        [JsonProperty("exportable", DefaultValueHandling = DefaultValueHandling.Include)]
        public bool Exportable { get; }
        [JsonProperty("issuer", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Issuer { get; }
        [JsonProperty("provisionToken", DefaultValueHandling = DefaultValueHandling.Include)]
        public string ProvisionToken { get; }
        [JsonProperty("relyingPartner", DefaultValueHandling = DefaultValueHandling.Include)]
        public string RelyingPartner { get; }
        [JsonProperty("serialNumber", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SerialNumber { get; }
        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Username { get; }

        #endregion

        #region Public Constructors

        public ProvisionPushDeviceResponse(SyleLioClassLib.Database.TableDevice device, ProvisionMobile provisionMobile, string type) : base(type)
        {
            #region Set Device Properties

            Username = provisionMobile.Username;
            Account = provisionMobile.Account;
            // The relyingPartner JSON field is filled from the RelyingParty value of the
            // provisioning data.
            RelyingPartner = provisionMobile.RelyingParty;
            ProvisionToken = provisionMobile.ProvisionToken;
            Exportable = provisionMobile.Exportable;
            // A non-empty device issuer name is used; otherwise the configured mobile provisioning
            // issuer is returned.
            Issuer = device.MobileTokenIssuerName.IsNullOrEmpty() ?
                SyleLioConfiguration.MobileProvisioningIssuer() :
                device.MobileTokenIssuerName;

            SerialNumber = device.PrintedSerialNumber;

            // Non-HOTP tokens get a "Token" prefix on the printed serial, for example printed
            // serial 555 becomes "Token555". This differs from the OATH response, which prefixes
            // the internal serial number instead.
            if (device.OTPType != OTPType.HOTP)
            {
                SerialNumber = "Token" + SerialNumber;
            }

            #endregion
        }

        #endregion
    }
}
