/*
 * Carries the JSON reply that lists language choices, voice choices and defaults. Each attribute
 * fixes the JSON key that System.Text.Json reads and writes for its property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record SonioxOptionsResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("languages")] IReadOnlyList<SonioxLanguageOptionDto> Languages,
    [property: JsonPropertyName("voices")] IReadOnlyList<SonioxVoiceOptionDto> Voices,
    [property: JsonPropertyName("defaults")] SonioxDefaultsDto Defaults);
