/*
 * Shared Newtonsoft settings for compact and indented JSON, which differ only in Formatting.
 */
using Newtonsoft.Json;

namespace QuariVo;

public static class JsonSettings
{
    /// <summary>
    /// Both drop nulls and CLR-default values such as 0 and false, unless a property sets its own
    /// handling. Both convert dates to UTC and write them in ISO 8601.
    /// </summary>
    public static readonly JsonSerializerSettings Default = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        DefaultValueHandling = DefaultValueHandling.Ignore,
        Formatting = Formatting.None,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };

    public static readonly JsonSerializerSettings Indented = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        DefaultValueHandling = DefaultValueHandling.Ignore,
        Formatting = Formatting.Indented,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };
}
