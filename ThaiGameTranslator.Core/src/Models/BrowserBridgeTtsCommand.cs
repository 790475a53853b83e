using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// คำขอ TTS (อ่านไทยด้วยเสียง) ของ Extension ต่อครั้ง
/// </summary>
public sealed record BrowserBridgeTtsCommand(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("voice")] string? Voice = null,
    [property: JsonPropertyName("model")] string? Model = null);
