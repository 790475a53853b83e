using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Speech.Models;

/// <summary>One token of a stream reply frame; a final token's text never changes again.</summary>
public sealed class SonioxToken
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("is_final")]
    public bool IsFinal { get; set; }
}
