using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib.Utility
{
    /// <summary>
    /// In-memory state of the identity provider: the IDs of the requests already taken (so a replayed request is
    /// refused) and the SAML sessions opened at service providers, by SessionIndex (for single logout).
    /// </summary>
    public static class SamlRequestIdCache
    {
        /// <summary>How long a request ID stays known after it was taken.</summary>
        private static readonly TimeSpan RequestIdLifetime = TimeSpan.FromHours(1);

        private static readonly ConcurrentDictionary<string, DateTime> RequestIds = new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, SamlSessionInfo> Sessions = new ConcurrentDictionary<string, SamlSessionInfo>(StringComparer.Ordinal);

        /// <summary>Where the cache writes its trace lines (set by the site at start); null writes none.</summary>
        public static Action<string> LogAction { get; set; }

        /// <summary>Records a request ID; false when it was already taken (a replay).</summary>
        public static bool TryAddRequestId(string requestId)
        {
            // Forget the IDs whose time is over
            DateTime now = DateTime.UtcNow;
            foreach (KeyValuePair<string, DateTime> entry in RequestIds)
            {
                if (entry.Value <= now)
                {
                    DateTime expiry;
                    RequestIds.TryRemove(entry.Key, out expiry);
                }
            }

            // A second use of a known ID is refused
            bool added = RequestIds.TryAdd(requestId, now.Add(RequestIdLifetime));
            if (!added)
            {
                Log("SamlRequestIdCache: request ID " + requestId + " was already used");
            }
            return added;
        }

        /// <summary>Keeps a session under its SessionIndex; false when it has none.</summary>
        public static bool AddSession(SamlSessionInfo session)
        {
            if (session == null || string.IsNullOrEmpty(session.SessionIndex))
            {
                return false;
            }
            Sessions[session.SessionIndex] = session;
            Log("SamlRequestIdCache: session " + session.SessionIndex + " added for " + session.UserId + " at " + session.SpEntityId);
            return true;
        }

        /// <summary>The session of a SessionIndex, or null when unknown or expired.</summary>
        public static SamlSessionInfo GetSession(string sessionIndex)
        {
            SamlSessionInfo session;
            if (string.IsNullOrEmpty(sessionIndex) || !Sessions.TryGetValue(sessionIndex, out session))
            {
                return null;
            }

            // An expired session is dropped
            if (session.ExpiresAt <= DateTime.UtcNow)
            {
                Sessions.TryRemove(sessionIndex, out session);
                return null;
            }
            return session;
        }

        /// <summary>Drops the session of a SessionIndex; false when there was none.</summary>
        public static bool RemoveSession(string sessionIndex)
        {
            SamlSessionInfo session;
            if (string.IsNullOrEmpty(sessionIndex) || !Sessions.TryRemove(sessionIndex, out session))
            {
                return false;
            }
            Log("SamlRequestIdCache: session " + sessionIndex + " removed");
            return true;
        }

        /// <summary>The unexpired sessions of a user (login name).</summary>
        public static List<SamlSessionInfo> GetSessionsByUser(string userId)
        {
            DateTime now = DateTime.UtcNow;
            return Sessions.Values
                .Where(session => string.Equals(session.UserId, userId, StringComparison.OrdinalIgnoreCase) && session.ExpiresAt > now)
                .ToList();
        }

        /// <summary>Drops every session of a user (login name); the number dropped.</summary>
        public static int RemoveSessionsByUser(string userId)
        {
            int removed = 0;
            foreach (SamlSessionInfo session in Sessions.Values.ToList())
            {
                if (string.Equals(session.UserId, userId, StringComparison.OrdinalIgnoreCase) && RemoveSession(session.SessionIndex))
                {
                    removed++;
                }
            }
            return removed;
        }

        private static void Log(string message)
        {
            Action<string> log = LogAction;
            if (log != null)
            {
                log(message);
            }
        }
    }
}
