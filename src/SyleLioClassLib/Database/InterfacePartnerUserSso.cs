using System;
using System.Collections;
using System.Data;

namespace SyleLioClassLib.Database
{
    /// <summary>
    /// Who a policy applies to ([PartnerUserSSO]): a row links a policy ([App Policy Id]) to a role
    /// ([Partner Group Id], the id of a [PartnerSSORoles] row; roles group the tenant's users).
    /// </summary>
    public class InterfacePartnerUserSso : InterfaceBase
    {
        /// <summary>Makes these roles the policy's whole list (an empty list removes them all).</summary>
        public bool UpdateAllPartnerPoliciesRoles(Connection conn, int partnerId, int policyId, ArrayList roleIds)
        {
            return Try(() =>
            {
                // the old list goes
                conn.Execute("DELETE FROM [PartnerUserSSO] WHERE [Partner Id]=@p0 AND [App Policy Id]=@p1", partnerId, policyId);

                // one link per role
                foreach (object roleId in roleIds)
                {
                    conn.Execute("INSERT INTO [PartnerUserSSO] ([Partner Id],[App Policy Id],[Partner Group Id]) VALUES (@p0,@p1,@p2)",
                        partnerId, policyId, Convert.ToInt32(roleId));
                }
                return true;
            });
        }

        /// <summary>
        /// The tenant's apps the user may open: the apps of the policies given to one of the user's
        /// roles, each once (columns PartnerSSOAppsId, PartnerSSOAppsSSOAppName, PartnerSSOAppsSSOAppId), by name.
        /// </summary>
        public DataSet GetDistinctPartnerSsoUserAppsByPartnerIdByPartnerUserId(Connection conn, int partnerId, int partnerUserId)
        {
            return Try(() =>
            {
                // user -> roles -> policies -> apps
                DataSet dataSet = new DataSet();
                dataSet.Tables.Add(conn.Select(
                    "SELECT DISTINCT a.[Id] AS PartnerSSOAppsId, a.[SSO App Name] AS PartnerSSOAppsSSOAppName, a.[SSO App Id] AS PartnerSSOAppsSSOAppId " +
                    "FROM [PartnerSSOApps] a " +
                    "JOIN [PartnerSSOAppsPoliciesApps] pa ON pa.[SSO App Id]=a.[SSO App Id] AND pa.[Partner Id]=a.[PartnerId] " +
                    "JOIN [PartnerUserSSO] us ON us.[App Policy Id]=pa.[SSO Apps Policies Id] AND us.[Partner Id]=a.[PartnerId] " +
                    "JOIN [PartnerSSORolesUsers] ru ON ru.[Role Id]=us.[Partner Group Id] " +
                    "WHERE a.[PartnerId]=@p0 AND ru.[Partner User Id]=@p1 ORDER BY a.[SSO App Name]", partnerId, partnerUserId));
                return dataSet;
            });
        }
    }
}
