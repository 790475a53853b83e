/*
 * Request body pairing an email address with a code, both non-nullable strings.
 */
using System.Text.Json.Serialization;
namespace ThaiGameTranslator.Api.Models;

public sealed record VerifyEmailRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("code")] string Code);
