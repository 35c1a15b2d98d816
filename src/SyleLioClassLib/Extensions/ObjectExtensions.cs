using System;

namespace SyleLioClassLib.Extensions
{
    /// <summary>Conversions of values read from data rows and view state.</summary>
    public static class ObjectExtensions
    {
        /// <summary>The value as a number; null or DBNull is 0.</summary>
        public static int ToInt32(this object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt32(value);
        }

        /// <summary>The value as a date; null or DBNull is no date.</summary>
        public static DateTime? ToNullableDateTime(this object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }
            return Convert.ToDateTime(value);
        }
    }
}
