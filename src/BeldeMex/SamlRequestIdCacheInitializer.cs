using SyleLioClassLib.Utility;

namespace BeldeMex
{
    /// <summary>
    /// Initializes the SamlRequestIdCache with platform-specific behavior.
    /// This must be called early in the application startup.
    /// </summary>
    public static class SamlRequestIdCacheInitializer
    {
        private static bool _initialized = false;
        private static readonly object _lock = new object();

        /// <summary>
        /// Initialize the SAML request ID cache with the Identity Provider implementation.
        /// Safe to call multiple times - only initializes once.
        /// </summary>
        public static void Initialize()
        {
            // Unlocked fast path; the second check inside the lock stops two threads from both
            // setting the log action.
            if (_initialized)
            {
                return;
            }

            lock (_lock)
            {
                if (_initialized)
                {
                    return;
                }

                // The cache logs only through this delegate, so messages before Initialize runs go
                // nowhere through it.
                SamlRequestIdCache.LogAction = (message) =>
                {
                    SsoUtil.WriteDiagnosticTrace(message);
                };

                _initialized = true;
            }
        }
    }
}
