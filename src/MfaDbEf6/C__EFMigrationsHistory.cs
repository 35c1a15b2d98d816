/*
 * Maps rows that pair a migration id with a product version string.
 */
namespace MfaDbEf6
{
    public partial class C__EFMigrationsHistory
    {
        public string MigrationId { get; set; }
        public string ProductVersion { get; set; }
    }
}
