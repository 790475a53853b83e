/*
 * Reports through Ok whether submitted feedback was accepted, with an optional source hash,
 * provider and message that each default to null.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record TranslateFeedbackResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("source_hash")] string? SourceHash = null,
    [property: JsonPropertyName("provider")] string? Provider = null,
    [property: JsonPropertyName("message")] string? Message = null);
