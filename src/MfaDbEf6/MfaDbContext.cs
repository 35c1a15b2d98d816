/*
 * EF6 database-first context with one DbSet per table of the authentication database, plus a
 * code-based configuration that registers the SQL Server provider. The attribute makes EF apply
 * MfaDbContextConfig before the context is first used. Both constructors read the connection from
 * the application config. Because OnModelCreating throws, the model must come from EDMX metadata
 * carried in the connection string.
 */
namespace MfaDbEf6
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Configuration;

    using System.Data.Entity.SqlServer; 

    [DbConfigurationType(typeof(MfaDbContextConfig))]
    public partial class MfaDbContext : DbContext
    {
        /// <summary>
        /// Gets its connection string from GetConnectionString before the base constructor runs, so
        /// this class picks the config entry itself rather than leaving the choice to EF.
        /// </summary>
        public MfaDbContext(string ignore)
            : base(GetConnectionString())
        {
        }

        /// <summary>
        /// Prefers the kv-MfaDbContext entry and falls back to MfaDbContext. ConfigurationManager
        /// returns null for a missing name, so if neither entry exists, reading ConnectionString on
        /// the fallback throws NullReferenceException.
        /// </summary>
        static string GetConnectionString()
        {
            if (ConfigurationManager.ConnectionStrings["kv-MfaDbContext"] is null)
                return ConfigurationManager.ConnectionStrings["MfaDbContext"].ConnectionString;
            else
                return ConfigurationManager.ConnectionStrings["kv-MfaDbContext"].ConnectionString;
        }
    
        /// <summary>
        /// EF looks up the kv-MfaDbContext entry in the config file and throws if it is missing.
        /// Unlike the other constructor, this one has no fallback to MfaDbContext.
        /// </summary>
        public MfaDbContext() : base("name=kv-MfaDbContext") {
        }
    
        /// <summary>
        /// EF calls this only when it has to build a model by convention. Throwing here makes a
        /// connection string without model metadata fail straight away.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }
    
        public virtual DbSet<C__EFMigrationsHistory> C__EFMigrationsHistory { get; set; }
        public virtual DbSet<AuthenticationMethod> AuthenticationMethods { get; set; }
        public virtual DbSet<AuthenticatorMetadataToc> AuthenticatorMetadataTocs { get; set; }
        public virtual DbSet<Batch> Batches { get; set; }
        public virtual DbSet<Device> Devices { get; set; }
        public virtual DbSet<DeviceFIDOApp> DeviceFIDOApps { get; set; }
        public virtual DbSet<FIDOUAFServerData> FIDOUAFServerDatas { get; set; }
        public virtual DbSet<Job> Jobs { get; set; }
        public virtual DbSet<MobilePushNotification> MobilePushNotifications { get; set; }
        public virtual DbSet<Partner> Partners { get; set; }
        public virtual DbSet<PartnerApi> PartnerApis { get; set; }
        public virtual DbSet<PartnerGroup> PartnerGroups { get; set; }
        public virtual DbSet<PartnerGroupsUser> PartnerGroupsUsers { get; set; }
        public virtual DbSet<PartnerSetting> PartnerSettings { get; set; }
        public virtual DbSet<PartnerSSOApp> PartnerSSOApps { get; set; }
        public virtual DbSet<PartnerSSOAppsClaim> PartnerSSOAppsClaims { get; set; }
        public virtual DbSet<PartnerSSOAppsPolicy> PartnerSSOAppsPolicies { get; set; }
        public virtual DbSet<PartnerSSORole> PartnerSSORoles { get; set; }
        public virtual DbSet<PartnerSSOSetting> PartnerSSOSettings { get; set; }
        public virtual DbSet<PartnerUser> PartnerUsers { get; set; }
        public virtual DbSet<PartnerUserAudit> PartnerUserAudits { get; set; }
        public virtual DbSet<PartnerUserAuthenticationHistory> PartnerUserAuthenticationHistories { get; set; }
        public virtual DbSet<PartnerUserEmail> PartnerUserEmails { get; set; }
        public virtual DbSet<PartnerUserLicenseAcknowledgment> PartnerUserLicenseAcknowledgments { get; set; }
        public virtual DbSet<PartnerUserOTP> PartnerUserOTPs { get; set; }
        public virtual DbSet<PartnerUserSSO> PartnerUserSSOes { get; set; }
        public virtual DbSet<PartnerUserSSOActivation> PartnerUserSSOActivations { get; set; }
        public virtual DbSet<PartnerUserSSOClaim> PartnerUserSSOClaims { get; set; }
        public virtual DbSet<PartnerUserTransaction> PartnerUserTransactions { get; set; }
        public virtual DbSet<SSOApp> SSOApps { get; set; }
        public virtual DbSet<User> Users { get; set; }
        public virtual DbSet<DeviceAbt> DeviceAbts { get; set; }
        public virtual DbSet<FIDOFacetList> FIDOFacetLists { get; set; }
        public virtual DbSet<FIDOPolicyJson> FIDOPolicyJsons { get; set; }
        public virtual DbSet<FIDOUAFExtension> FIDOUAFExtensions { get; set; }
        public virtual DbSet<PartnerSSOAppsPoliciesApp> PartnerSSOAppsPoliciesApps { get; set; }
        public virtual DbSet<PartnerSSORolesUser> PartnerSSORolesUsers { get; set; }
        public virtual DbSet<PartnerUserWebForm> PartnerUserWebForms { get; set; }
    }

    /// <summary>
    /// Code-based EF configuration, applied through the DbConfigurationType attribute on
    /// MfaDbContext.
    /// </summary>
    public class MfaDbContextConfig : DbConfiguration
    {
        public MfaDbContextConfig()
        {
            // Registers SqlProviderServices under the invariant name System.Data.EntityClient, so
            // EF uses the SQL Server services for connections that declare that name.
            SetProviderServices("System.Data.EntityClient", SqlProviderServices.Instance);
            // SqlConnectionFactory creates SQL Server connections when a context is given a
            // database name instead of a full connection string.
            SetDefaultConnectionFactory(new SqlConnectionFactory());
        }
    }
}
