/*
 * Defines the JSON shape of an error response: an envelope holding a success flag, a request id
 * and a nested error detail.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

internal sealed record ErrorEnvelope(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("error")] ErrorDetail Error,
    [property: JsonPropertyName("request_id")] string RequestId);

/// <summary>
/// Details may be null, and its values stay raw JsonElement, so each entry keeps whatever JSON
/// shape it arrived in.
/// </summary>
internal sealed record ErrorDetail(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("details")] Dictionary<string, System.Text.Json.JsonElement>? Details);
