/*
 * Entity Framework Core context for the SolvoVex entities, exposing one DbSet per entity type.
 * Options passed to the constructor take priority. A context built without them falls back to a
 * MySQL/MariaDB connection string read from an environment variable when OnConfiguring runs.
 */
using System;
using Microsoft.EntityFrameworkCore;
using SolvoVex.Entity;

namespace SolvoVex.Context;

public partial class SolvoVexContext : DbContext
{
    /// <summary>
    /// With this constructor nothing is configured up front, so OnConfiguring must supply the
    /// provider. If the environment variable is unset or blank, the context ends up with no
    /// database provider, and EF Core fails on first use.
    /// </summary>
    public SolvoVexContext()
    {
    }

    /// <summary>
    /// When options arrive here, for example from dependency injection, IsConfigured is true in
    /// OnConfiguring, so the environment variable is never read.
    /// </summary>
    public SolvoVexContext(DbContextOptions<SolvoVexContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set gives LINQ queries and change tracking for one entity type. Every set is virtual,
    /// so derived contexts or test doubles can override it.
    /// </summary>
    public virtual DbSet<ApiEndpoint> ApiEndpoint { get; set; }
    public virtual DbSet<ApiPermission> ApiPermission { get; set; }
    public virtual DbSet<AuthenticationMethod> AuthenticationMethod { get; set; }
    public virtual DbSet<AuthenticatorMetadataToc> AuthenticatorMetadataToc { get; set; }
    public virtual DbSet<Batch> Batch { get; set; }
    public virtual DbSet<DashboardItem> DashboardItem { get; set; }
    public virtual DbSet<Device> Device { get; set; }
    public virtual DbSet<DeviceAbt> DeviceAbt { get; set; }
    public virtual DbSet<DeviceFidoapp> DeviceFidoapp { get; set; }
    public virtual DbSet<FidofacetList> FidofacetList { get; set; }
    public virtual DbSet<FidopolicyJson> FidopolicyJson { get; set; }
    public virtual DbSet<Fidouafextensions> Fidouafextensions { get; set; }
    public virtual DbSet<FidouafserverData> FidouafserverData { get; set; }
    public virtual DbSet<Job> Job { get; set; }
    public virtual DbSet<MobilePushNotification> MobilePushNotification { get; set; }
    public virtual DbSet<Partner> Partner { get; set; }
    public virtual DbSet<PartnerApi> PartnerApi { get; set; }
    public virtual DbSet<PartnerGroups> PartnerGroups { get; set; }
    public virtual DbSet<PartnerGroupsUser> PartnerGroupsUser { get; set; }
    public virtual DbSet<PartnerSettings> PartnerSettings { get; set; }
    public virtual DbSet<PartnerSsoapps> PartnerSsoapps { get; set; }
    public virtual DbSet<PartnerSsoappsClaims> PartnerSsoappsClaims { get; set; }
    public virtual DbSet<PartnerSsoappsPolicies> PartnerSsoappsPolicies { get; set; }
    public virtual DbSet<PartnerSsoappsPoliciesApps> PartnerSsoappsPoliciesApps { get; set; }
    public virtual DbSet<PartnerSsoroles> PartnerSsoroles { get; set; }
    public virtual DbSet<PartnerSsorolesUsers> PartnerSsorolesUsers { get; set; }
    public virtual DbSet<PartnerSsosettings> PartnerSsosettings { get; set; }
    public virtual DbSet<PartnerUser> PartnerUser { get; set; }
    public virtual DbSet<PartnerUserAudit> PartnerUserAudit { get; set; }
    public virtual DbSet<PartnerUserDashboard> PartnerUserDashboard { get; set; }
    public virtual DbSet<PartnerUserEmail> PartnerUserEmail { get; set; }
    public virtual DbSet<PartnerUserLicenseAcknowledgment> PartnerUserLicenseAcknowledgment { get; set; }
    public virtual DbSet<PartnerUserOtp> PartnerUserOtp { get; set; }
    public virtual DbSet<PartnerUserSso> PartnerUserSso { get; set; }
    public virtual DbSet<PartnerUserSsoactivation> PartnerUserSsoactivation { get; set; }
    public virtual DbSet<PartnerUserSsoclaims> PartnerUserSsoclaims { get; set; }
    public virtual DbSet<PartnerUserTransaction> PartnerUserTransaction { get; set; }
    public virtual DbSet<PartnerUserWebForm> PartnerUserWebForm { get; set; }
    public virtual DbSet<Ssoapps> Ssoapps { get; set; }
    public virtual DbSet<Users> Users { get; set; }

    /// <summary>
    /// EF Core calls this when it first needs the options, after the constructor has run.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Skipping configured builders keeps explicit options from being replaced by the
        // environment fallback.
        if (!optionsBuilder.IsConfigured)
        {
            // Read on every configuration, so a changed variable affects only contexts configured
            // afterwards.
            var connectionString = Environment.GetEnvironmentVariable("PELREZA_MFA_DB_CONNECTION");
            // A null, empty or whitespace-only value leaves the builder untouched instead of
            // passing a bad connection string to UseMySql.
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                // MariaDbVersion gives the server version explicitly, so the Pomelo provider does
                // not have to detect it.
                optionsBuilder.UseMySql(connectionString, MariaDbVersion);
            }
        }
    }

}
