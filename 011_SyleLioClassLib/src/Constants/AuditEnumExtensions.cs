namespace SyleLioClassLib.Constants
{
    public static class AuditEnumExtensions
    {
        public static int Id(this AuditSeverity severity) => (int)severity;
        public static int Id(this AuditType type) => (int)type;
    }
}
