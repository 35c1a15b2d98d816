namespace DalsaRo.Extension;

public static class StringDefaultExtension
{
    /// <summary>The value, or the default when the value is null, empty or white space.</summary>
    public static string IsNullOrWhiteSpaceUseDefault(this string value, string defaultValue)
    {
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
    }
}
