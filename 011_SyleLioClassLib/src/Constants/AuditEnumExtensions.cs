namespace SyleLioClassLib.Constants
{
    public static class AuditEnumExtensions
    {
        public static int Id(this AuditSeverity severity)
        {
            return (int)severity;
        }

        public static int Id(this AuditType type)
        {
            return (int)type;
        }
    }
}
