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
    
        /// <summary>The stored form of a secret under a remote key provider: no remote key service is reachable from this server, so it fails.</summary>
        public static string RemoteEncVariableStringDataToBase64(this KeyProviderInfo keys, string value)
        {
            throw new System.InvalidOperationException("The tenant's remote key provider is not reachable");
        }
    }
}
