/*
 * An immutable record that carries one failed batch item and serializes to JSON under the keys
 * code, message and provider.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record TranslateBatchItemError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("provider")] string Provider);
