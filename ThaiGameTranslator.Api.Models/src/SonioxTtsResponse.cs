/*
 * Carries the JSON reply holding audio as a string keyed audio_base64, with its MIME type. It also
 * echoes the source, language, voice and gender, and gives a character count.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record SonioxTtsResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("audio_base64")] string AudioBase64,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("voice")] string Voice,
    [property: JsonPropertyName("voice_gender")] string VoiceGender,
    [property: JsonPropertyName("chars")] int Chars);
