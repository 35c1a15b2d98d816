namespace SyleLioClassLib.Database
{
    // Data access only the SOAP doors of the 008 site call (PribeRio, DalriTra, EventLogSyncServiceLib).

    public static class KeyProviderInfoExtensions
    {
        /// <summary>The stored form of a secret under the server's local key (LocalEncVariableStringToBase64).</summary>
        public static string LocalEncVariableStringDataToBase64(this KeyProviderInfo keys, string value)
        {
            return keys.LocalEncVariableStringToBase64(value);
        }
    }
}
