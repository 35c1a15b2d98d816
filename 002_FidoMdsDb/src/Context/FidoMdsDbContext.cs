using FidoMdsDb.Entity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using MySqlConnector;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure.Internal;

namespace FidoMdsDb.Context;

/// <summary>
/// The FIDO metadata-service tables. The snapshot's schema "fidomds" is, on MariaDB, the database
/// the connection names (Database=fidomds), so the tables carry no schema here.
/// </summary>
public class FidoMdsDbContext : DbContext
{
    public FidoMdsDbContext(DbContextOptions<FidoMdsDbContext> options)
        : base(options)
    {
    }

    public virtual DbSet<AttCertKeyId> AttCertKeyId { get; set; }
    public virtual DbSet<AttestationRootCertificate> AttestationRootCertificate { get; set; }
    public virtual DbSet<AuthenticationAlgorithm> AuthenticationAlgorithm { get; set; }
    public virtual DbSet<BiometricStatusReport> BiometricStatusReport { get; set; }
    public virtual DbSet<MetadataBlobPayload> MetadataBlobPayload { get; set; }
    public virtual DbSet<MetadataBlobPayloadEntry> MetadataBlobPayloadEntry { get; set; }
    public virtual DbSet<MetadataStatement> MetadataStatement { get; set; }
    public virtual DbSet<RogueListEntry> RogueListEntry { get; set; }
    public virtual DbSet<StatusReport> StatusReport { get; set; }

    /// <summary>
    /// The navigations are virtual and read after GetByAaguid without Include: they load lazily.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseLazyLoadingProxies();

        // Pomelo takes a char(36) column for a Guid unless the connection names another GuidFormat;
        // the aaguid columns are char(36) strings.
        MySqlOptionsExtension mySql = optionsBuilder.Options.FindExtension<MySqlOptionsExtension>();
        if (mySql?.ConnectionString != null)
        {
            MySqlConnectionStringBuilder connection = new MySqlConnectionStringBuilder(mySql.ConnectionString) { GuidFormat = MySqlGuidFormat.None };
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(
                (MySqlOptionsExtension)mySql.WithConnectionString(connection.ConnectionString));
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MetadataBlobPayload>()
            .HasMany(e => e.Entries).WithOne().HasForeignKey("MetadataBlobPayloadId").OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<MetadataBlobPayloadEntry>(b =>
        {
            b.HasMany(e => e.AttestationCertificateKeyIdentifiers).WithOne().HasForeignKey("MetadataBlobPayloadEntryId").OnDelete(DeleteBehavior.Cascade);
            b.HasMany(e => e.BiometricStatusReports).WithOne().HasForeignKey("MetadataBlobPayloadEntryId").OnDelete(DeleteBehavior.Cascade);
            b.HasMany(e => e.RogueListEntries).WithOne().HasForeignKey("MetadataBlobPayloadEntryId").OnDelete(DeleteBehavior.Cascade);
            b.HasMany(e => e.StatusReports).WithOne().HasForeignKey("MetadataBlobPayloadEntryId").OnDelete(DeleteBehavior.Cascade);
            b.HasOne(e => e.MetadataStatement).WithMany().HasForeignKey("MetadataStatementId").OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<MetadataStatement>(b =>
        {
            b.HasMany(e => e.AttestationRootCertificates).WithOne().HasForeignKey("MetadataStatementId").OnDelete(DeleteBehavior.Cascade);
            b.HasMany(e => e.AuthenticationAlgorithms).WithOne().HasForeignKey("MetadataStatementId").OnDelete(DeleteBehavior.Cascade);
        });
    }
}
