using System;
using System.Collections;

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
    }
}
