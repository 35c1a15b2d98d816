/*
 * Reads and updates the rows that tie a partner user's mobile device to an APNs or FCM push token,
 * along with the signing public key and pending sign challenge stored with that row. Token-list
 * queries start from MobilePushNotification inner-joined to Device. They narrow by partner, user,
 * device and an excluded token, and return distinct strings, with APNs entries formatted as
 * "token:topic". Lookups by tokenId go the other way, from Device.UniqueIdentifier to the joined
 * push row. Each instance mutator sets one property, marks the entity updated and calls
 * SaveChanges at once, so every call is its own save on the caller's context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ElsaRix.JSON.Type;
using SolvoVex.Constant;
using SolvoVex.Context;

namespace SolvoVex.Entity;

public class MobilePushNotification
{
    /// <summary>
    /// Returns the first row whose DeviceId matches, or null. No order is given, so when several
    /// rows share a device the database decides which comes first.
    /// </summary>
    public static MobilePushNotification GetByDeviceId(SolvoVexContext db, int deviceId)
    {
        return db.MobilePushNotification.FirstOrDefault(mobilePushNotification => mobilePushNotification.DeviceId == deviceId);
    }

    /// <summary>
    /// Returns the Device text column of the first row carrying this token, or null when no row has
    /// it; the Device table is not joined here.
    /// </summary>
    public static string FindMobileDeviceNameByToken(SolvoVexContext db, string mobileDeviceToken)
    {
        return db.MobilePushNotification.Where(mpn => mpn.Token == mobileDeviceToken).Select(mpn => mpn.Device).FirstOrDefault();
    }

    /// <summary>
    /// Limits results to the user's own PartnerId and Id. The null username makes
    /// GetPushNotificationList filter on PartnerUserId, and deviceId -1 turns the device filter
    /// off.
    /// </summary>
    public static List<string> GetApnsPushTokenList(SolvoVexContext db, PartnerUser user, 
                                                    string excludeToken = null)
    {
        return GetPushNotificationList(db, user.PartnerId, user.Id, null, (int)PushTypes.PushApns, -1, excludeToken);
    }

    /// <summary>
    /// Uses the same filters as GetApnsPushTokenList but for FCM, so each entry is a bare token
    /// with no topic.
    /// </summary>
    public static List<string> GetFcmPushTokenList(SolvoVexContext db, PartnerUser user, 
                                                   string excludeToken = null)
    {
        return GetPushNotificationList(db, user.PartnerId, user.Id, null, (int)PushTypes.PushFcm, -1, excludeToken);
    }
    
    /// <summary>
    /// Builds one query that runs only at ToList. For partnerId and deviceId, -1 means no filter; a
    /// null excludeToken means nothing is excluded.
    /// </summary>
    public static List<string> GetPushNotificationList(SolvoVexContext db, int partnerId, int partnerUserId, 
                                                       string username, int pushType, int deviceId,
                                                       string excludeToken = null)
    {
        // The inner join drops rows whose DeviceId is null or points at no Device row. Rows whose
        // device Status equals Disabled are removed before any caller filter runs.
        var pushTokens = db.MobilePushNotification.Join(db.Device,
                                                         notification => notification.DeviceId,
                                                         device => device.Id, (notification, device) => new
                                                          {
                                                              notification,
                                                              device
                                                          })
                            .Where(result => result.notification.PushType == pushType && result.device.Status != (short)DeviceEnabledStatus.Disabled)
                            .Select(mo => mo.notification);
        
        if (partnerId != -1)
        {
            pushTokens = pushTokens.Where(notification => notification.PartnerId == partnerId);
        }
        
        // A non-null username filters on the PartnerUser text column and ignores partnerUserId.
        // With a null username, partnerUserId is always applied, and no -1 value turns that filter
        // off.
        if (username != null)
        {
            pushTokens = pushTokens.Where(notification => notification.PartnerUser == username);
        }
        else
        {
            pushTokens = pushTokens.Where(notification => notification.PartnerUserId == partnerUserId);
        }
        
        if (deviceId != -1)
        {
            pushTokens = pushTokens.Where(notification => notification.DeviceId == deviceId);
        }
        
        if (excludeToken != null)
        {
            pushTokens = pushTokens.Where(notification => notification.Token != excludeToken);
        }

        // APNs entries need the topic, so each is Token + ":" + ApnsTopic; for example, token
        // "ab12" with topic "app.id" gives "ab12:app.id". Distinct works on the combined string,
        // so one token under two topics yields two entries.
        if (pushType == (int)PushTypes.PushApns)
        {
            return pushTokens.Select(notification => notification.Token + ":" + notification.ApnsTopic).Distinct().ToList();
        }
        else
        {
            return pushTokens.Select(notification => notification.Token).Distinct().ToList();
        }
    }

    
    /// <summary>
    /// Returns the same kind of list as GetPushNotificationList, but loads rows with ToList first
    /// and then applies the user, partner and device filters in memory.
    /// </summary>
    public static List<string> GetPushNotificationListORIG(SolvoVexContext db, int partnerId, int partnerUserId, 
                                                       string username, int pushType, int deviceId,
                                                       string excludeToken = null)
    {
        var pushTokens = new List<MobilePushNotification>();
        var rtn = new List<string>();

        // Only an excludeToken with non-whitespace content takes this branch. Rows are read
        // without the Device join, so device Status is not checked, and each object carries only
        // Token, ApnsTopic and PartnerUser.
        if (!string.IsNullOrWhiteSpace(excludeToken))
        {
            pushTokens = db.MobilePushNotification
                .Where(MobilePushNotification => MobilePushNotification.PushType == pushType && MobilePushNotification.Token != excludeToken)
                .Select(m => new MobilePushNotification { Token = m.Token, ApnsTopic = m.ApnsTopic, PartnerUser = m.PartnerUser }).ToList();
        }
        else 
        {
            // Without an excluded token, the Device join and the Disabled check apply as in
            // GetPushNotificationList.
            pushTokens = db.MobilePushNotification.Join(db.Device,
                                                         m => m.DeviceId,
                                                         d => d.Id, (m, d) => new
                                                          {
                                                              m,
                                                              d
                                                          })
                            .Where(MobilePushNotification => MobilePushNotification.m.PushType == pushType && 
                                                             MobilePushNotification.d.Status != (short)DeviceEnabledStatus.Disabled)
                            .Select(mo => mo.m).ToList();
        }
        
        if (username != null)            
        {                
            pushTokens = pushTokens.Where(m => m.PartnerUser == username).ToList();
        }
        else
        {
            pushTokens = pushTokens.Where(m => m.PartnerUserId == partnerUserId).ToList();
        }
        
        if (partnerId != -1)
        {
            pushTokens = pushTokens.Where(m => m.PartnerId == partnerId).ToList();
        }
        if (deviceId != -1)
        {
            pushTokens = pushTokens.Where(m => m.DeviceId == deviceId).ToList();
        }
        
        // Formats entries as GetPushNotificationList does: "token:topic" for APNs and bare tokens
        // for every other push type.
        if (pushType == (int)PushTypes.PushApns)
        {
            rtn = pushTokens.Select(MobilePushNotification => MobilePushNotification.Token + ":" + MobilePushNotification.ApnsTopic).Distinct().ToList();
        }
        else 
        {
            rtn = pushTokens.Select(MobilePushNotification => MobilePushNotification.Token).Distinct().ToList();
        }

        return rtn;
    }
    
    /// <summary>
    /// Stamps LastUsedDate on the user's row for this token and saves it. Returns null without
    /// saving when the user has no row with that token.
    /// </summary>
    public static MobilePushNotification UpdateMobilePushNotificationLastUsedDate(SolvoVexContext db, PartnerUser user, 
                                                                           string token, DateTime? lastUsedDate = null)
    {
        // Matches on PartnerUserId rather than the PartnerUser text, and takes the first row if
        // several share the same user and token.
        var entity = db.MobilePushNotification
                        .Where(MobilePushNotification => MobilePushNotification.PartnerUserId == user.Id &&
                                                         MobilePushNotification.Token == token)
                        .FirstOrDefault();
        
        if (entity != null)
        {
            // A caller-supplied date is stored as given; otherwise the server's local time from
            // DateTime.Now is used.
            entity.LastUsedDate = lastUsedDate.HasValue ? lastUsedDate : DateTime.Now;
            
            // Update marks the whole entity as modified, so SaveChanges writes every column, not
            // only LastUsedDate.
            db.MobilePushNotification.Update(entity);
            db.SaveChanges();
        }
        
        return entity;
    }

    /// <summary>
    /// Replaces the push token on this entity and saves at once; SaveChanges also writes any other
    /// pending changes tracked by the same context.
    /// </summary>
    internal void UpdateMobileDeviceToken(SolvoVexContext db, string newToken)
    {
        Token = newToken;
        db.MobilePushNotification.Update(this);
        db.SaveChanges();
    }

    /// <summary>
    /// Stores the challenge in its Base64Url text form in the string column; ClearSignChallenge
    /// later resets it to null the same way.
    /// </summary>
    internal void SetSignChallenge(SolvoVexContext db, Base64UrlData challenge)
    {
        SignChallenge = challenge.Base64UrlEncoded;
        db.MobilePushNotification.Update(this);
        db.SaveChanges();
    }
    
    internal void ClearSignChallenge(SolvoVexContext db)
    {
        SignChallenge = null;
        db.MobilePushNotification.Update(this);
        db.SaveChanges();
    }
    
    /// <summary>
    /// Matches tokenId against Device.UniqueIdentifier, then joins to the push row on DeviceId. If
    /// the device has several push rows, the first one returned is used.
    /// </summary>
    public static Base64UrlData GetSigningPublicKey(SolvoVexContext db, string tokenId)
    {
        var publicKey = db.Device.Where(token => token.UniqueIdentifier == tokenId)
                        .Join(db.MobilePushNotification,
                            token => token.Id,
                            push => push.DeviceId,
                            (token, push) => push.SigningPublicKey)
                        .FirstOrDefault();
        // When no device or push row matches, publicKey is null and is passed to Base64UrlData as
        // is.
        return new Base64UrlData(publicKey);
    }
    
    /// <summary>
    /// Uses the same Device-to-push join as GetSigningPublicKey but returns the push token, or null
    /// when the device or its push row is absent.
    /// </summary>
    public static string GetMobileDevicetoken(SolvoVexContext db, string tokenId)
    {
        var mobileDeviceToken = db.Device.Where(token => token.UniqueIdentifier == tokenId)
                                 .Join(db.MobilePushNotification,
                                       token => token.Id,
                                       push => push.DeviceId,
                                       (token, push) => push.Token)
                                .FirstOrDefault();
        return mobileDeviceToken;
    }
    
    public static bool ExpectsFidoAuthentication(SolvoVexContext db, string tokenId)
    {
        // A bitwise AND tests only the FidoGlobal bit of MobileUsageFlags. No push row is needed,
        // only a Device with this UniqueIdentifier.
        return db.Device.Where(token => token.UniqueIdentifier == tokenId && (token.MobileUsageFlags & (int)MobileUsageFlags.FidoGlobal) != 0).Any();
    }
    
    internal static bool MobileDeviceHasEnrolledPushTokenForUser(SolvoVexContext db,
                                                                 CymeDor.Models.MobileApp.PushDevice pushDevice, 
                                                                 PartnerUser partnerUser)
    {
        // APNs takes precedence: when both Apns and Fcm are set, only the APNs token is checked.
        // When neither is set, token stays null.
        string token = pushDevice.Apns != null ? pushDevice.Apns.Token : pushDevice.Fcm != null ? pushDevice.Fcm.Token : null;
        // Requires the partner user's Id and the token to match together, so the same token
        // enrolled only for another user gives false.
        return db.MobilePushNotification.Where(push => push.PartnerUserId == partnerUser.Id && push.Token == token).Any();
    }

    public int Id { get; set; }
    public int PartnerId { get; set; }
    public int PushType { get; set; }
    /// <summary>
    /// Username text, used as the filter when GetPushNotificationList receives a username;
    /// PartnerUserId is the numeric link used otherwise.
    /// </summary>
    public string PartnerUser { get; set; }
    public string RelyingPartnerEndpoint { get; set; }
    public string Device { get; set; }
    public string Token { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime? LastUsedDate { get; set; }
    /// <summary>
    /// Nullable; rows without a DeviceId never appear in the joined token-list queries.
    /// </summary>
    public int? DeviceId { get; set; }
    public int? PartnerUserId { get; set; }
    /// <summary>
    /// Appended after a colon to the token in APNs list entries.
    /// </summary>
    public string ApnsTopic { get; set; }
    public int? DeviceFidoAppId { get; set; }
    public string SigningPublicKey { get; set; }
    /// <summary>
    /// Base64Url text of the pending challenge, or null once cleared.
    /// </summary>
    public string SignChallenge { get; set; }

    public virtual DeviceFidoapp DeviceFidoApp { get; set; }
    public virtual Device DeviceNavigation { get; set; }
}
