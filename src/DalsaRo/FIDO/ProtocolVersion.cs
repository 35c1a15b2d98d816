using Newtonsoft.Json;

namespace DalsaRo.FIDO.Common;

/// <summary>The UAF protocol version of a message (upv); 1.1 unless set.</summary>
public class ProtocolVersion
{
    [JsonProperty("major")]
    public int Major { get; set; } = 1;

    [JsonProperty("minor")]
    public int Minor { get; set; } = 1;
}
