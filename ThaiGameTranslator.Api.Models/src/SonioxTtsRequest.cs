/*
 * Holds the JSON body for text, language and voice gender, with the last key written as
 * voice_gender.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record SonioxTtsRequest(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("voice_gender")] string VoiceGender);
