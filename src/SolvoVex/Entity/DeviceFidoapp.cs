/*
 * Provides queries and creation helpers for FIDO authenticator records tied to a partner, user and
 * app ID, along with the record's mapped columns. Lookups join each record to its Device row
 * through DeviceId and filter devices by owner, status, type or usage flag. Most of the join
 * lookups also require the record to hold a key handle. CreateDefaultFidoAppU2fDevice builds an
 * unsaved record in the requested state, and GetBySessionId or GetByChallenge later find it by its
 * session ID or challenge hash. DeleteStaleRecords marks requested records older than five minutes
 * for removal, and the naming helpers choose a numbered default name or a name that does not
 * clash.
 */
using CymeDor.FIDO.FIDO2;
using DalsaRo.Crypto;
using SolvoVex.Constant;
using System;
using System.Collections.Generic;
using System.Linq;
using SolvoVex.Context;
using System.Security.Cryptography.X509Certificates;
using FIDO.Common;
using CymeDor.Utility;

namespace SolvoVex.Entity
{
    public partial class DeviceFidoapp
    {
        /// <summary>
        /// Generated names are this prefix, trailing space included, followed by a counter of at
        /// least two digits, e.g. "SecurityKey 01".
        /// </summary>
        private const string DefaultSecurityKeyNamePrefix = "SecurityKey ";

        public static DeviceFidoapp GetById(SolvoVexContext db, int id)
        {
            return db.DeviceFidoapp.FirstOrDefault(device => device.Id == id);
        }

        /// <summary>
        /// Returns records of devices assigned to this user within the user's partner that have
        /// both a key handle and an AAGUID, whatever the device status. The inner join drops
        /// records whose DeviceId matches no device.
        /// </summary>
        public static List<DeviceFidoapp> GetExcludeFido2CredentialList(SolvoVexContext db, PartnerUser user)
        {
            return db.Device
                .Where(token => token.PartnerId == user.PartnerId && token.AssignedPartnerUserId == user.Id)
                .Join(db.DeviceFidoapp, token => (int?)token.Id, fidoToken => fidoToken.DeviceId, (token, fidoToken) => fidoToken)
                .Where(fidoToken => fidoToken.KeyHandleB64 != null && fidoToken.Aaguid != null)
                .ToList();
        }

        /// <summary>
        /// Builds allow-list descriptors from the key handles of enabled FIDO2 app devices assigned
        /// to the user. A record qualifies only if it has both a key handle and a public
        /// certificate.
        /// </summary>
        public static List<ServerPublicKeyCredentialDescriptor> GetAllowFidoCredentialList(SolvoVexContext db, PartnerUser user)
        {
            return db.Device
               .Where(token => token.Status.HasValue && token.Status == (int)DeviceEnabledStatus.Enabled && token.DeviceType == (int)KnownDeviceType.MOBILE_FIDO2_APP && token.AssignedPartnerUserId == user.Id)
               .Join(db.DeviceFidoapp, token => (int?)token.Id, fidoToken => fidoToken.DeviceId, (token, fidoToken) => fidoToken)
               .Where(fidoToken => fidoToken.KeyHandleB64 != null && fidoToken.AppIdEcc256publicCertB64 != null)
               .Select(fidoToken => new ServerPublicKeyCredentialDescriptor(fidoToken.KeyHandleB64))
               .ToList();
        }

        /// <summary>
        /// Works like the FIDO2 allow list but selects enabled mobile devices. The bitwise AND is
        /// non-zero only when the push-authentication bit is set in the usage flags.
        /// </summary>
        public static List<ServerPublicKeyCredentialDescriptor> GetAllowFidoPushCredentialList(SolvoVexContext db, PartnerUser user)
        {
            return db.Device
               .Where(token => token.Status.HasValue && token.Status == (int)DeviceEnabledStatus.Enabled && token.DeviceType == (int)KnownDeviceType.MOBILE && token.AssignedPartnerUserId == user.Id
                    && (token.MobileUsageFlags & (int)KnownDeviceMobileUsageFlags.SUPPORTS_AUTHENTICATION_TRANSACTION_PUSH) != 0)
               .Join(db.DeviceFidoapp, token => (int?)token.Id, fidoToken => fidoToken.DeviceId, (token, fidoToken) => fidoToken)
               .Where(fidoToken => fidoToken.KeyHandleB64 != null && fidoToken.AppIdEcc256publicCertB64 != null)
               .Select(fidoToken => new ServerPublicKeyCredentialDescriptor(fidoToken.KeyHandleB64))
               .ToList();
        }

        /// <summary>
        /// Finds the record whose key handle equals the credential ID. The inner join means a
        /// record without a matching device yields null, just like an unknown ID.
        /// </summary>
        public static DeviceFidoapp GetFido2Credential(SolvoVexContext db, string credentialId)
        {
            var device = db.DeviceFidoapp
               .Where(fidoToken => fidoToken.KeyHandleB64 == credentialId)
               .Join(db.Device, fidoToken => fidoToken.DeviceId, token => (int?)token.Id, (fidoToken, token) => new { Credential = fidoToken, Status = token.Status })
               .FirstOrDefault();
            return device?.Credential;
        }

        public static List<DeviceFidoapp> GetLegacyU2fCredentialList(SolvoVexContext db, List<Device> fidoDeviceList, PartnerUser user, string appId)
        {
            // Collects plain device IDs so the query can test membership with Contains.
            var fidoDeviceIdList = new List<int>();
            foreach (var device in fidoDeviceList)
            {
                fidoDeviceIdList.Add(device.Id);
            }

            // Keeps records of the given devices for this app ID and excludes records still in the
            // requested state that CreateDefaultFidoAppU2fDevice sets on new records.
            var fidoAppList = db.DeviceFidoapp.Where(device => device.DeviceId != null && fidoDeviceIdList.Contains((int)device.DeviceId)
                && device.AppIdFriendlyName == appId && device.State != (int)StateType.DEVREQUESTED);

            return fidoAppList.ToList();
        }

        public static DeviceFidoapp GetByChallenge(SolvoVexContext db, string challenge)
        {
            // Matches on the stored hash text. The caller must pass the Base64Url SHA-256 of the
            // challenge bytes, as CreateDefaultFidoAppU2fDevice stores it, not the raw challenge.
            return db.DeviceFidoapp.FirstOrDefault(device => device.ChallengeHashB64 == challenge);
        }

        public static DeviceFidoapp GetBySessionId(SolvoVexContext db, Partner tenant, string sessionId)
        {
            // Scoped to the partner, so the same session ID under another partner does not match.
            return db.DeviceFidoapp.FirstOrDefault(device => device.PartnerId == tenant.Id && device.SessionIdB64 == sessionId);
        }

        public static DeviceFidoapp CreateDefaultFidoAppU2fDevice(SolvoVexContext db, PartnerUser user, string appId, Challenge challenge = null, string version = null)
        {
            // A caller-supplied challenge is used as is; otherwise a new one is generated. Only
            // its hash is kept on the record.
            if (challenge == null)
            {
                challenge = Challenge.Generate();
            }
            // The record is not added to the context, so the caller must add and save it.
            // LastCounter starts at -1, below any non-negative counter, and Version falls back to
            // U2F_V2 when the argument is null or empty.
            var fidoAppDevice = new DeviceFidoapp
            {
                PartnerId = user.Tenant.Id,
                PartnerUserId = user.Id,
                State = (int)StateType.DEVREQUESTED,
                LastCounter = -1,
                SessionIdB64 = SessionId.Generate(),
                AppIdFriendlyName = appId,
                AppIdHashB64 = Base64Url.Encode(HashUtil.CreateSHA256Hash(appId)),
                ChallengeHashB64 = Base64Url.Encode(HashUtil.CreateSHA256Hash(challenge.Bytes)),
                Version = string.IsNullOrEmpty(version) ? "U2F_V2" : version,
                LastUpdateDate = DateTime.Now
            };
            return fidoAppDevice;
        }

        public static void DeleteStaleRecords(SolvoVexContext db)
        {
            // Only marks matching records for deletion, which reaches the database when the
            // context saves. Both sides use local time, as LastUpdateDate is set with
            // DateTime.Now.
            db.DeviceFidoapp.RemoveRange(db.DeviceFidoapp.Where(fidoDevice => fidoDevice.State == (int)StateType.DEVREQUESTED
                    && fidoDevice.LastUpdateDate.AddMinutes(5) < DateTime.Now));
        }

        public static string GetDefaultSecurityKeyName(SolvoVexContext db, PartnerUser user, string appId, string baseSecurityKeyName = DefaultSecurityKeyNamePrefix)
        {
            // Scopes the name search to the user's partner and user ID.
            return GetDefaultSecurityKeyName(db, user.Tenant.Id, user.Id, appId, baseSecurityKeyName);
        }

        /// <summary>
        /// Takes the highest existing name that has the prefix and adds 1 to its suffix. With
        /// "SecurityKey 01" and "SecurityKey 02", the result is "SecurityKey 03". Names are ordered
        /// as text, so "SecurityKey 100" sorts before "SecurityKey 99". Names whose suffix is not a
        /// number are skipped.
        /// </summary>
        public static string GetDefaultSecurityKeyName(SolvoVexContext db, int tenantId, int userId, string appId, string baseSecurityKeyName = DefaultSecurityKeyNamePrefix)
        {
            // The prefix match alone does not ensure a numeric suffix; that is checked in memory
            // below.
            var securityKeyList = db.DeviceFidoapp.Where(device => device.PartnerId == tenantId && device.PartnerUserId == userId && device.AppIdFriendlyName == appId
                && device.UserDefinedName != null && device.UserDefinedName.StartsWith(baseSecurityKeyName)).OrderBy(device => device.UserDefinedName);
            // With no names starting with the prefix, the result is the prefix plus "01".
            var counter = 1;
            if (securityKeyList.Any())
            {
                // AsEnumerable moves the TryParse filter into memory. If no name has a numeric
                // suffix, the fallback of prefix plus "0" yields a counter of 1.
                var securityKeyName = securityKeyList.Select(device => device.UserDefinedName).AsEnumerable()
                    .LastOrDefault(name => int.TryParse(name.Substring(baseSecurityKeyName.Length), out _)) ?? baseSecurityKeyName + "0";
                var counterStr = securityKeyName.Substring(baseSecurityKeyName.Length);

                // Example: a last name of "SecurityKey 07" gives a counter of 8 and the result
                // "SecurityKey 08". A counter of 100 or more prints all its digits.
                counter = Convert.ToInt32(counterStr) + 1;
            }
            return string.Format(baseSecurityKeyName + "{0:00}", counter);
        }

        public static string GetUniqueSecurityKeyName(SolvoVexContext db, PartnerUser user, string appId, string securityKeyName)
        {
            // Only an exact match with an existing name for the same user and app counts as a
            // clash.
            var securityKeyQueryable = db.DeviceFidoapp.Where(device => device.PartnerId == user.Tenant.Id && device.PartnerUserId == user.Id && device.AppIdFriendlyName == appId
                && device.UserDefinedName != null && device.UserDefinedName == securityKeyName);
            if (securityKeyQueryable.Any())
            {
                // On a clash, an underscore is appended and the next numbered name under that
                // prefix is taken. "Work" becomes "Work_01", or "Work_02" if "Work_01" already
                // exists.
                securityKeyName = DeviceFidoapp.GetDefaultSecurityKeyName(db, user, appId, securityKeyName + "_"); 
            }
            return securityKeyName;
        }

        public DeviceFidoapp()
        {
            // Starts the navigation collection empty, so it is not null on a newly built record.
            MobilePushNotification = new HashSet<MobilePushNotification>();
        }

        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int? PartnerUserId { get; set; }
        /// <summary>
        /// Nullable. Join lookups skip records whose DeviceId is null or matches no device.
        /// </summary>
        public int? DeviceId { get; set; }
        public string KeyHandleB64 { get; set; }
        /// <summary>
        /// Base64Url SHA-256 of the app ID text.
        /// </summary>
        public string AppIdHashB64 { get; set; }
        public string AppIdEcc256publicCertB64 { get; set; }
        public string AttestationDercert { get; set; }
        public string AppIdFriendlyName { get; set; }
        public string Version { get; set; }
        public string SessionIdB64 { get; set; }
        /// <summary>
        /// Holds a StateType value; new records start as DEVREQUESTED.
        /// </summary>
        public int State { get; set; }
        /// <summary>
        /// Base64Url SHA-256 of the challenge bytes, compared directly by GetByChallenge.
        /// </summary>
        public string ChallengeHashB64 { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public int LastCounter { get; set; }
        public string UserDefinedName { get; set; }
        public string SupportedTransports { get; set; }
        public string Aaid { get; set; }
        public string Aaguid { get; set; }
        public string TcDisplayPngcharacteristics { get; set; }
        public int? Deregistered { get; set; }

        public virtual Device Device { get; set; }
        public virtual ICollection<MobilePushNotification> MobilePushNotification { get; set; }
    }
}
