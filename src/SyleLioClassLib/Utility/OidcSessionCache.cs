using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ElsaRix.DirectoryServices.Oidc;

namespace SyleLioClassLib.Utility
{
    /// <summary>
    /// In-memory list of the relying parties of each OIDC sign-in session (by sid), as the token endpoint records
    /// them: whom a logout of that session would concern.
    /// </summary>
    public static class OidcSessionCache
    {
        private static readonly ConcurrentDictionary<string, List<OidcSessionParticipant>> Sessions =
            new ConcurrentDictionary<string, List<OidcSessionParticipant>>(StringComparer.Ordinal);

        /// <summary>Where the cache writes its trace lines (set by the site at start); null writes none.</summary>
        public static Action<string> LogAction { get; set; }

        /// <summary>Records a client in its session; a client already there is replaced by the newer entry.</summary>
        public static void AddParticipant(OidcSessionParticipant participant)
        {
            if (participant == null || string.IsNullOrEmpty(participant.SessionId))
            {
                return;
            }

            // one entry a client in the session's list
            List<OidcSessionParticipant> participants = Sessions.GetOrAdd(participant.SessionId, key => new List<OidcSessionParticipant>());
            lock (participants)
            {
                participants.RemoveAll(entry => string.Equals(entry.ClientId, participant.ClientId, StringComparison.Ordinal));
                participants.Add(participant);
            }

            Action<string> log = LogAction;
            if (log != null)
            {
                log("OidcSessionCache: client " + participant.ClientId + " joined session " + participant.SessionId + " of " + participant.Subject);
            }
        }
    }
}
