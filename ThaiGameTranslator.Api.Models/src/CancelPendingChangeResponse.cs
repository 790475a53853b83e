/*
 * Serializes a status and message pair to JSON under lowercase keys.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record CancelPendingChangeResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("message")] string Message);
