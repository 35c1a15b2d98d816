using System;
using System.Data;

namespace SyleLioClassLib.Database
{
    /// <summary>Reads and writes a tenant's SSO access policies ([PartnerSSOAppsPolicies]).</summary>
    public class InterfacePartnerSsoAppsPolicies : InterfaceBase
    {
        private const string ColumnList =
            "[Partner Id],[App Policy Name],[Partner User Identity Type],[Monday Start Time],[Monday End Time],[Tuesday Start Time],[Tuesday End Time]," +
            "[Wednesday Start Time],[Wednesday End Time],[Thursday Start Time],[Thursday End Time],[Friday Start Time],[Friday End Time]," +
            "[Saturday Start Time],[Saturday End Time],[Sunday Start Time],[Sunday End Time],[IP White List Prefix],[Allow Single Factor]," +
            "[Monday Access Type],[Tuesday Access Type],[Wednesday Access Type],[Thursday Access Type],[Friday Access Type],[Saturday Access Type],[Sunday Access Type]";

        /// <summary>The policy of this id.</summary>
        public TablePartnerSSOAppsPolicies GetPartnerSsoAppsPolicies(Connection conn, int id)
        {
            return Try(() =>
            {
                // one row by its id
                DataTable rows = conn.Select("SELECT * FROM [PartnerSSOAppsPolicies] WHERE [Id]=@p0", id);
                return RowMapper.First<TablePartnerSSOAppsPolicies>(rows);
            });
        }

        /// <summary>The tenant's policy of this name.</summary>
        public TablePartnerSSOAppsPolicies GetPartnerSsoAppPoliciesByPartnerIdByPolicyName(Connection conn, int partnerId, string policyName)
        {
            return Try(() =>
            {
                // the name is unique within a tenant
                DataTable rows = conn.Select("SELECT * FROM [PartnerSSOAppsPolicies] WHERE [Partner Id]=@p0 AND [App Policy Name]=@p1", partnerId, policyName);
                return RowMapper.First<TablePartnerSSOAppsPolicies>(rows);
            });
        }

        /// <summary>Adds a policy; on success its new id is set on the object.</summary>
        public bool InsertPartnerSsoAppsPolicies(Connection conn, TablePartnerSSOAppsPolicies policy)
        {
            return Try(() =>
            {
                // insert with the values in column order
                policy.Id = conn.Insert(
                    "INSERT INTO [PartnerSSOAppsPolicies] (" + ColumnList + ") VALUES " +
                    "(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17,@p18,@p19,@p20,@p21,@p22,@p23,@p24,@p25)",
                    Values(policy));
                return true;
            });
        }

        /// <summary>Writes every column of the policy back to its row.</summary>
        public bool UpdatePartnerSsoAppsPolicies(Connection conn, TablePartnerSSOAppsPolicies policy)
        {
            return Try(() =>
            {
                // the values in the column order, then the row id
                object[] values = Values(policy);
                object[] args = new object[values.Length + 1];
                values.CopyTo(args, 0);
                args[values.Length] = policy.Id;
                conn.Execute(
                    "UPDATE [PartnerSSOAppsPolicies] SET [Partner Id]=@p0,[App Policy Name]=@p1,[Partner User Identity Type]=@p2," +
                    "[Monday Start Time]=@p3,[Monday End Time]=@p4,[Tuesday Start Time]=@p5,[Tuesday End Time]=@p6,[Wednesday Start Time]=@p7," +
                    "[Wednesday End Time]=@p8,[Thursday Start Time]=@p9,[Thursday End Time]=@p10,[Friday Start Time]=@p11,[Friday End Time]=@p12," +
                    "[Saturday Start Time]=@p13,[Saturday End Time]=@p14,[Sunday Start Time]=@p15,[Sunday End Time]=@p16,[IP White List Prefix]=@p17," +
                    "[Allow Single Factor]=@p18,[Monday Access Type]=@p19,[Tuesday Access Type]=@p20,[Wednesday Access Type]=@p21," +
                    "[Thursday Access Type]=@p22,[Friday Access Type]=@p23,[Saturday Access Type]=@p24,[Sunday Access Type]=@p25 WHERE [Id]=@p26",
                    args);
                return true;
            });
        }

        /// <summary>
        /// Deletes the policies of these ids with their app and role links; a tenant id other than
        /// -1 limits the delete to that tenant's policies.
        /// </summary>
        public bool DeletePartnerSsoAppsPolicies(Connection conn, int partnerId, int[] ids)
        {
            return Try(() =>
            {
                foreach (int id in ids)
                {
                    // a policy of another tenant is left alone
                    TablePartnerSSOAppsPolicies policy = GetPartnerSsoAppsPolicies(conn, id);
                    if (policy == null || (partnerId != -1 && policy.PartnerId != partnerId))
                    {
                        continue;
                    }

                    // the links to apps and roles, then the policy
                    conn.Execute("DELETE FROM [PartnerSSOAppsPoliciesApps] WHERE [SSO Apps Policies Id]=@p0", id);
                    conn.Execute("DELETE FROM [PartnerUserSSO] WHERE [App Policy Id]=@p0", id);
                    conn.Execute("DELETE FROM [PartnerSSOAppsPolicies] WHERE [Id]=@p0", id);
                }
                return true;
            });
        }

        /// <summary>The policy's values in the order of ColumnList.</summary>
        private static object[] Values(TablePartnerSSOAppsPolicies policy)
        {
            return new object[]
            {
                policy.PartnerId, policy.AppPolicyName, policy.PartnerUserIdentityType, policy.MondayStartTime, policy.MondayEndTime,
                policy.TuesdayStartTime, policy.TuesdayEndTime, policy.WednesdayStartTime, policy.WednesdayEndTime, policy.ThursdayStartTime,
                policy.ThursdayEndTime, policy.FridayStartTime, policy.FridayEndTime, policy.SaturdayStartTime, policy.SaturdayEndTime,
                policy.SundayStartTime, policy.SundayEndTime, policy.IPWhiteListPrefix, policy.AllowSingleFactor, policy.MondayAccessType,
                policy.TuesdayAccessType, policy.WednesdayAccessType, policy.ThursdayAccessType, policy.FridayAccessType,
                policy.SaturdayAccessType, policy.SundayAccessType
            };
        }
    }
}
