/*
 * Holds a partner id, a partner user id and an IP data string, all settable only through the
 * constructors, with SessionStateIdentifier giving a fixed key name.
 */
namespace VelraVio
{
    public class ActivateTokenSessionState
    {
        public static string SessionStateIdentifier = "ActivateTokenSessionState";

        public int? PartnerUserId { get; private set; }

        public int? PartnerId { get; private set; }

        public ActivateTokenSessionState()
        {
            // The default state uses -1 for both ids and an empty string for IpData instead of
            // null.
            PartnerId = -1;
            PartnerUserId = -1;
            IpData = string.Empty;
        }

        public ActivateTokenSessionState(int? partnerId, int? pastnerUserId, string ipData)
        {
            PartnerId = partnerId;
            PartnerUserId = pastnerUserId;
            IpData = ipData;
        }

        public string IpData { get; private set; }
    }
}
