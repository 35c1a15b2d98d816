namespace SyleLioClassLib.Database
{
    /// <summary>
    /// Reads and writes a tenant's FIDO UAF policy ([FIDOPolicyJson]). The portal edits one policy;
    /// it is kept as the tenant's Registration and Authentication rows, the two the 003 API reads.
    /// </summary>
    public class InterfaceFidoUAFPolicy : InterfaceBase
    {
        /// <summary>The tenant's policy, or null when it has none.</summary>
        public TableFIDOPolicyJson GetUafPolicyByPartnerId(Connection conn, int partnerId)
        {
            // the registration row stands for the policy
            return Try(() => RowMapper.First<TableFIDOPolicyJson>(conn.Select(
                "SELECT [Id],[partner_id],[json] FROM [FIDOPolicyJson] WHERE [partner_id]=@p0 AND [policy_type]='Registration'", partnerId)));
        }

        /// <summary>Adds the tenant's policy rows (Registration, Authentication) with the policy's JSON.</summary>
        public bool InsertFidoUafPolicy(Connection conn, TableFIDOPolicyJson policy)
        {
            return Try(() =>
            {
                // one row for each use of the policy
                policy.Id = conn.Insert("INSERT INTO [FIDOPolicyJson] ([partner_id],[json],[policy_type]) VALUES (@p0,@p1,'Registration')",
                    policy.PartnerId, policy.Json);
                conn.Execute("INSERT INTO [FIDOPolicyJson] ([partner_id],[json],[policy_type]) VALUES (@p0,@p1,'Authentication')",
                    policy.PartnerId, policy.Json);
                return true;
            });
        }

        /// <summary>Saves the policy's JSON into the tenant's rows.</summary>
        public bool UpdateFidoUafPolicy(Connection conn, TableFIDOPolicyJson policy)
        {
            return Try(() =>
            {
                // both rows take the new JSON
                int changed = conn.Execute("UPDATE [FIDOPolicyJson] SET [json]=@p0 WHERE [partner_id]=@p1 AND [policy_type] IN ('Registration','Authentication')",
                    policy.Json, policy.PartnerId);
                if (changed == 0)
                {
                    LastError = "No UAF policy of tenant " + policy.PartnerId;
                }
                return changed > 0;
            });
        }
    }
}
