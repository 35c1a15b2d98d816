using System;

namespace VelraVio.utilities.models
{
    /// <summary>Numbers read from grid keys and other boxed values.</summary>
    public static class IntExtensions
    {
        /// <summary>The value as an int; -1 when it is null or no number.</summary>
        public static int ToInt32(object value)
        {
            // a number as it is, anything else through its text
            int number;
            if (value is int)
            {
                return (int)value;
            }
            if (value != null && int.TryParse(Convert.ToString(value), out number))
            {
                return number;
            }
            return -1;
        }
    }
}
