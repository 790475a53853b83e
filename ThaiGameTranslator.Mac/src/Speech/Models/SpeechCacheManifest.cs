using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Speech.Models;

/// <summary>
/// manifest.json of a cached subtitle package; Checksum is the SHA-256 hex of subtitles.th.json.
/// </summary>
public sealed class SpeechCacheManifest
{
    [JsonPropertyName("cache_id")]
    public string CacheId { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("checksum")]
    public string Checksum { get; set; } = string.Empty;
}
