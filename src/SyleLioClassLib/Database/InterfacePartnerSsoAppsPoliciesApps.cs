using System;
using System.Collections;

namespace SyleLioClassLib.Database
{
    /// <summary>The apps a policy covers ([PartnerSSOAppsPoliciesApps], by the apps' [SSO App Id]).</summary>
    public class InterfacePartnerSsoAppsPoliciesApps : InterfaceBase
    {
        /// <summary>Makes these apps the policy's whole list (an empty list removes them all).</summary>
        public bool UpdateAllPartnerSsoAppsPolicies(Connection conn, int partnerId, int policyId, ArrayList appIds)
        {
            return Try(() =>
            {
                // the old list goes
                conn.Execute("DELETE FROM [PartnerSSOAppsPoliciesApps] WHERE [Partner Id]=@p0 AND [SSO Apps Policies Id]=@p1", partnerId, policyId);

                // one link per app
                foreach (object appId in appIds)
                {
                    conn.Execute("INSERT INTO [PartnerSSOAppsPoliciesApps] ([Partner Id],[SSO App Id],[SSO Apps Policies Id]) VALUES (@p0,@p1,@p2)",
                        partnerId, Convert.ToInt32(appId), policyId);
                }
                return true;
            });
        }
    }
}
