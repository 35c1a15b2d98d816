/*
 * Stores a partner's API credential and checks whether a login and key pair may call a given
 * endpoint. It reads the rights string stored for the pair and the permission id mapped to the
 * endpoint. It then tests whether that id is one of the semicolon-separated rights.
 */
using Microsoft.EntityFrameworkCore;
using SolvoVex.Context;
using System;
using System.Linq;

namespace SolvoVex.Entity;

public class PartnerApi
{
    public int Id { get; set; }

    public int PartnerId { get; set; }

    public DateTime CreatedDate { get; set; }

    public int CreatedByPartnerUserId { get; set; }

    public DateTime? LastAccessedDate { get; set; }

    public string LastAccessedIp { get; set; }

    public string Description { get; set; }

    public string AccessLogin { get; set; }

    public string AccessKey { get; set; }

    public string AccessRights { get; set; }

    /// <summary>
    /// A null or empty argument skips both queries. An unmatched pair or empty stored rights also
    /// returns false.
    /// </summary>
    public static bool IsApiKeyValidForEndpoint(SolvoVexContext db, string accessLogin, string accessKey, string endpoint)
    {
        if (!string.IsNullOrEmpty(accessLogin)
            && !string.IsNullOrEmpty(accessKey)
            && !string.IsNullOrEmpty(endpoint))
        {
            var accessRights = db.PartnerApi
                .Where(api => api.AccessLogin == accessLogin && api.AccessKey == accessKey)
                .Select(api => api.AccessRights).FirstOrDefault();

            if (!string.IsNullOrEmpty(accessRights))
            {
                var permissionId = db.ApiEndpoint
                    .Where(p => p.Endpoint == endpoint).
                    Select(p => p.ApiPermissionId).FirstOrDefault();

                // Matching is on whole tokens. With rights "3;7;12", endpoint permission 7 gives
                // true. Permission 1 gives false, because "12" is never split further.
                var rightsArr = accessRights.Split(';');

                return rightsArr.Contains(permissionId.ToString());
            }
        }

        return false;
    }
}
