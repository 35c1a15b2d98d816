/*
 * Checks the FIDO metadata database model and its query helpers against a MariaDB server. The
 * fixture creates the tables from the model once per class, and every test starts by deleting all
 * payloads and statements before writing its own rows. Blob builds a metadata payload, optionally
 * with one entry that has every kind of child row, so one Add and SaveChanges stores the whole
 * graph. The model test compares the migration snapshot with the current model; the other tests
 * cover lookup by AAGUID, the update schedule, duplicate serial numbers and the JSON mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FidoMdsDb.Context;
using FidoMdsDb.Entity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Xunit;

namespace FidoMdsDb.Tests
{
    /// <summary>
    /// Creates the tables from the model in database fidomds of the private MariaDB (tools/db.sh).
    /// </summary>
    public sealed class FidoMdsFixture
    {
        public const string ConnectionString = "Server=127.0.0.1;Port=3307;User ID=mfa;Password=mfa;Database=fidomds;GuidFormat=None";

        public FidoMdsFixture()
        {
            // EnsureCreated builds the schema from the model when the database has no tables; it
            // does not apply migrations.
            using (FidoMdsDbContext db = NewContext())
            {
                db.Database.EnsureCreated();
            }
        }

        /// <summary>
        /// Each call returns a new context, so a test can save in one context and read in another
        /// without tracked objects being reused.
        /// </summary>
        public FidoMdsDbContext NewContext()
        {
            return new FidoMdsDbContext(new DbContextOptionsBuilder<FidoMdsDbContext>()
                .UseMySql(ConnectionString, new MariaDbServerVersion(new Version(10, 11))).Options);
        }
    }

    public class FidoMdsDbTests : IClassFixture<FidoMdsFixture>
    {
        private readonly FidoMdsFixture _f;

        public FidoMdsDbTests(FidoMdsFixture fixture)
        {
            _f = fixture;
            // xUnit builds a new instance of the class for each test, so these set-based deletes
            // clear the rows left by the previous test.
            using (FidoMdsDbContext db = _f.NewContext())
            {
                db.MetadataBlobPayload.ExecuteDelete();
                db.MetadataStatement.ExecuteDelete();
            }
        }

        [Fact]
        public void ModelHasTheSnapshotsTablesColumnsAndRelations()
        {
            using (FidoMdsDbContext db = _f.NewContext())
            {
                IModel snapshot = db.GetService<IMigrationsAssembly>().ModelSnapshot.Model;
                IModel model = db.GetService<IDesignTimeModel>().Model;
                // Turns each model into sorted lines: one per property with table, type,
                // nullability, max length and key flag, one per foreign key with its principal
                // table, delete behavior and navigation, and one per index. Any difference between
                // snapshot and model then shows up as a differing line.
                Func<IModel, IEnumerable<string>> describe = m => m.GetEntityTypes().SelectMany(t =>
                    t.GetProperties().Select(p => t.GetTableName() + "." + p.Name + ":" + (Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType).Name
                        + (p.IsNullable ? "?" : "") + p.GetMaxLength() + (p.IsPrimaryKey() ? " key" : ""))
                    .Concat(t.GetForeignKeys().Select(k => t.GetTableName() + " fk " + string.Join(",", k.Properties.Select(p => p.Name))
                        + " -> " + k.PrincipalEntityType.GetTableName() + " " + k.DeleteBehavior + " " + k.PrincipalToDependent?.Name))
                    .Concat(t.GetIndexes().Select(i => t.GetTableName() + " index " + string.Join(",", i.Properties.Select(p => p.Name)))))
                    .OrderBy(s => s);

                Assert.Equal(9, model.GetEntityTypes().Count());
                Assert.Equal(describe(snapshot), describe(model));
                // AAGUIDs are stored as 36-character text, the length of a hyphenated GUID string.
                Assert.Equal("char(36)", model.FindEntityType(typeof(MetadataBlobPayloadEntry)).FindProperty("Aaguid").GetColumnType());
            }
        }

        /// <summary>
        /// With no aaguid, the payload has no entries, which is enough for the schedule and
        /// serial-number tests.
        /// </summary>
        private static MetadataBlobPayload Blob(int serialNumber, DateTime nextUpdate, string aaguid = null)
        {
            MetadataBlobPayload blob = new MetadataBlobPayload { SerialNumber = serialNumber, NextUpdate = nextUpdate, LegalHeader = "legal" };
            if (aaguid != null)
            {
                MetadataStatement statement = new MetadataStatement
                {
                    Aaguid = aaguid, Description = "Key", ProtocolFamily = "fido2", Schema = 3, Json = "{}"
                };
                statement.AttestationRootCertificates.Add(new AttestationRootCertificate { Certificate = "MIIB" });
                statement.AuthenticationAlgorithms.Add(new AuthenticationAlgorithm { Algorithm = "secp256r1_ecdsa_sha256_raw" });
                MetadataBlobPayloadEntry entry = new MetadataBlobPayloadEntry { Aaguid = aaguid, MetadataStatement = statement, TimeOfLastStatusChange = DateTime.Today };
                // The two reports are dated nine days and one day back, so the latest by date is
                // REVOKED.
                entry.StatusReports.Add(new StatusReport { Status = "FIDO_CERTIFIED", EffectiveDate = DateTime.Today.AddDays(-9) });
                entry.StatusReports.Add(new StatusReport { Status = "REVOKED", EffectiveDate = DateTime.Today.AddDays(-1) });
                entry.AttestationCertificateKeyIdentifiers.Add(new AttCertKeyId { Identifier = new string('a', 40) });
                entry.BiometricStatusReports.Add(new BiometricStatusReport { CertLevel = 1, Modality = "fingerprint_internal" });
                entry.RogueListEntries.Add(new RogueListEntry { SecretKey = "sk", EffectiveDate = DateTime.Today });
                blob.Entries.Add(entry);
            }

            return blob;
        }

        [Fact]
        public void GetByAaguidFindsTheEntryAndLoadsItsMetadata()
        {
            using (FidoMdsDbContext db = _f.NewContext())
            {
                db.Add(Blob(1, DateTime.Today, "0bb43545-fd2c-4185-87dd-feb0b2916ace"));
                db.SaveChanges();
            }

            using (FidoMdsDbContext db = _f.NewContext())
            {
                // The lookup uses the upper-case form of a value saved in lower case and still
                // finds it, and the returned entry already has its reports, statement certificates
                // and key identifiers loaded.
                MetadataBlobPayloadEntry entry = MetadataBlobPayloadEntry.GetByAaguid(db, "0BB43545-FD2C-4185-87DD-FEB0B2916ACE");

                Assert.Equal("REVOKED", entry.StatusReports.OrderBy(report => report.EffectiveDate).Last().Status);
                Assert.Equal("MIIB", entry.MetadataStatement.AttestationRootCertificates.Single().Certificate);
                Assert.Equal(new string('a', 40), entry.AttestationCertificateKeyIdentifiers.Single().Identifier);
                Assert.Null(MetadataBlobPayloadEntry.GetByAaguid(db, "00000000-0000-0000-0000-000000000000"));
                Assert.Throws<NullReferenceException>(() => MetadataBlobPayloadEntry.GetByAaguid(db, null));
            }
        }

        [Fact]
        public void NeedsUpdateFollowsTheNewestListAndChecksAtMostDaily()
        {
            using (FidoMdsDbContext db = _f.NewContext())
            {
                // An empty table means an update is needed.
                Assert.True(MetadataBlobPayload.NeedsUpdate(db));

                db.Add(Blob(10, DateTime.Today.AddDays(1)));
                db.Add(Blob(9, DateTime.Today.AddDays(-1)));
                db.SaveChanges();
                // The newest payload by serial number, 10, is due tomorrow, so the older payload 9
                // being overdue does not trigger an update.
                Assert.False(MetadataBlobPayload.NeedsUpdate(db));

                db.Add(Blob(11, DateTime.Today.AddDays(-1)));
                db.SaveChanges();
                // Payload 11 is now newest and overdue, so the first call returns true and records
                // LastChecked, and an immediate second call returns false.
                Assert.True(MetadataBlobPayload.NeedsUpdate(db));
                Assert.False(MetadataBlobPayload.NeedsUpdate(db));
            }

            using (FidoMdsDbContext db = _f.NewContext())
            {
                MetadataBlobPayload newest = db.MetadataBlobPayload.Single(b => b.SerialNumber == 11);
                Assert.NotNull(newest.LastChecked);
                // Moving LastChecked two days back makes the newest payload eligible for another
                // check.
                newest.LastChecked = DateTime.Now.AddDays(-2);
                db.SaveChanges();
                Assert.True(MetadataBlobPayload.NeedsUpdate(db));
            }
        }

        [Fact]
        public void AlreadyExistsMatchesTheSerialNumber()
        {
            using (FidoMdsDbContext db = _f.NewContext())
            {
                db.Add(Blob(42, DateTime.Today));
                db.SaveChanges();

                // Only the serial number is compared, so a payload with serial 42 but a different
                // next update still counts as existing.
                Assert.True(MetadataBlobPayload.AlreadyExists(db, Blob(42, DateTime.Today.AddDays(30))));
                Assert.False(MetadataBlobPayload.AlreadyExists(db, Blob(43, DateTime.Today)));
            }
        }

        [Fact]
        public void JsonReadsAndWritesThePublishedFields()
        {
            // The published field "no" maps to SerialNumber, and a date-only nextUpdate is read as
            // midnight.
            MetadataBlobPayload blob = MetadataBlobPayload.FromJson(
                "{\"legalHeader\":\"L\",\"no\":7,\"nextUpdate\":\"2026-12-01\",\"entries\":[{\"aaguid\":\"0bb43545-fd2c-4185-87dd-feb0b2916ace\"," +
                "\"statusReports\":[{\"status\":\"FIDO_CERTIFIED\",\"effectiveDate\":\"2026-01-02\"}],\"timeOfLastStatusChange\":\"2026-01-02\"}]}");

            Assert.Equal(7, blob.SerialNumber);
            Assert.Equal(new DateTime(2026, 12, 1), blob.NextUpdate);
            Assert.Equal("FIDO_CERTIFIED", blob.Entries.Single().StatusReports.Single().Status);

            blob.Id = 5;
            blob.LastChecked = DateTime.Now;
            string json = blob.ToJson();
            // Dates are written back with a time part, and Id and LastChecked stay out of the JSON
            // even when they are set.
            Assert.StartsWith("{\"legalHeader\":\"L\",\"no\":7,\"nextUpdate\":\"2026-12-01T00:00:00\",\"entries\":[{", json);
            Assert.DoesNotContain("\"Id\"", json);
            Assert.DoesNotContain("LastChecked", json);

            List<MetadataBlobPayloadEntry> entries = MetadataBlobPayloadEntry.ListFromJson("[{\"aaid\":\"FFFF#FC01\"},{\"aaguid\":\"x\"}]");
            // Entries are read separately, and an entry without an aaid field gets a null Aaid.
            Assert.Equal(new[] { "FFFF#FC01", null }, entries.Select(e => e.Aaid));
        }
    }
}
