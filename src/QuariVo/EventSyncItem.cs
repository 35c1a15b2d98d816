/*
 * One event entry: a result code, a severity number and a message text.
 */
using Newtonsoft.Json;

namespace QuariVo;

public class EventSyncItem
{
    [JsonProperty("resultCode")] public int ResultCode { get; set; }

    [JsonProperty("severity")] public int Severity { get; set; }

    [JsonProperty("message")] public string Message { get; set; } = string.Empty;
}
