namespace BeldeMex
{
    /// <summary>
    /// Wires the SyleLioClassLib OIDC session-cache diagnostics sink to SsoUtil's diagnostic trace.
    /// </summary>
    public static class OidcSessionCacheInitializer
    {
        /// <summary>
        /// Double-checked locking: the unlocked read skips the lock once wired, the second check
        /// inside stops two racing threads from both assigning the sink.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized) { return; }
            lock (_lock)
            {
                if (_initialized) { return; }
                SyleLioClassLib.Utility.OidcSessionCache.LogAction = msg =>
                    SsoUtil.WriteDiagnosticTrace(msg);
                _initialized = true;
            }
        }
    }
}
