namespace SyleLioClassLib.Constants
{
    /// <summary>The numbers of the audit enums, as their callers read them.</summary>
    public static class AuditEnumExtensions
    {
        /// <summary>The severity's number.</summary>
        public static int Id(this AuditSeverity severity)
        {
            return (int)severity;
        }

        /// <summary>The type's number.</summary>
        public static int Id(this AuditType type)
        {
            return (int)type;
        }
    }
}
