using System;
using System.Collections;

namespace SyleLioClassLib.Database
{
    /// <summary>The users of a role ([PartnerSSORolesUsers]).</summary>
    public class InterfacePartnerSsoRolesUsers : InterfaceBase
    {
        /// <summary>Makes these users the role's whole list (an empty list removes them all).</summary>
        public bool UpdateAllPartnerPoliciesUsers(Connection conn, int partnerId, int roleId, ArrayList partnerUserIds)
        {
            return Try(() =>
            {
                // the old list goes
                conn.Execute("DELETE FROM [PartnerSSORolesUsers] WHERE [Partner Id]=@p0 AND [Role Id]=@p1", partnerId, roleId);

                // one row per user
                foreach (object partnerUserId in partnerUserIds)
                {
                    conn.Execute("INSERT INTO [PartnerSSORolesUsers] ([Partner Id],[Role Id],[Partner User Id]) VALUES (@p0,@p1,@p2)",
                        partnerId, roleId, Convert.ToInt32(partnerUserId));
                }
                return true;
            });
        }
    }
}
