using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Speech.Models;

/// <summary>Reply to a cached-playback heartbeat, with the balance after the time charged so far.</summary>
public sealed class HeartbeatResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("balance")]
    public double Balance { get; set; }
}
