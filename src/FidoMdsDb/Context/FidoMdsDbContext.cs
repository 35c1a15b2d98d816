using FidoMdsDb.Entity;
using Microsoft.EntityFrameworkCore;

namespace FidoMdsDb.Context;

/// <summary>
/// The FIDO metadata-service tables. The snapshot's schema "fidomds" is, on MariaDB, the database
/// the connection names (Database=fidomds), so the tables carry no schema here. The connection
/// string needs GuidFormat=None: Pomelo otherwise takes the char(36) aaguid columns for Guids and
/// fails to build the model.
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

            // Callers read an entry's reports and metadata statement right after GetByAaguid, with no
            // Include: an entry always loads with them.
            b.Navigation(e => e.AttestationCertificateKeyIdentifiers).AutoInclude();
            b.Navigation(e => e.BiometricStatusReports).AutoInclude();
            b.Navigation(e => e.RogueListEntries).AutoInclude();
            b.Navigation(e => e.StatusReports).AutoInclude();
            b.Navigation(e => e.MetadataStatement).AutoInclude();
        });

        modelBuilder.Entity<MetadataStatement>(b =>
        {
            b.HasMany(e => e.AttestationRootCertificates).WithOne().HasForeignKey("MetadataStatementId").OnDelete(DeleteBehavior.Cascade);
            b.HasMany(e => e.AuthenticationAlgorithms).WithOne().HasForeignKey("MetadataStatementId").OnDelete(DeleteBehavior.Cascade);
            b.Navigation(e => e.AttestationRootCertificates).AutoInclude();
            b.Navigation(e => e.AuthenticationAlgorithms).AutoInclude();
        });
    }
}
