using System.Globalization;
using Newtonsoft.Json;

namespace CymeDor.Utility;

/// <summary>
/// The program's message texts, read by key from the embedded Messages.json; {0}, {1} ... take
/// the arguments.
/// </summary>
public static class Resource
{
    private static readonly Lazy<Dictionary<string, string>> Messages = new(() =>
    {
        using var stream = typeof(Resource).Assembly.GetManifestResourceStream("CymeDor.Utility.Messages.json");
        using var reader = new StreamReader(stream!);
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
    });

    /// <summary>
    /// An unknown key gives the key itself, so a missing text still tells what happened.
    /// </summary>
    public static string GetMessage(string key, params object[] args)
    {
        if (!Messages.Value.TryGetValue(key, out var text))
        {
            return args.Length == 0 ? key : key + ": " + string.Join(", ", args);
        }
        return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
    }
}
