/*
 * Reply to a registration call, saying whether email verification is needed and giving its expiry
 * and resend cooldown in seconds; every field is nullable, so absent keys read as null.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record RegisterResponse(
    [property: JsonPropertyName("ok")] bool? Ok,
    [property: JsonPropertyName("requiresEmailVerification")] bool? RequiresEmailVerification,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("maskedEmail")] string? MaskedEmail,
    [property: JsonPropertyName("verificationExpiresInSeconds")] int? VerificationExpiresInSeconds,
    [property: JsonPropertyName("resendCooldownSeconds")] int? ResendCooldownSeconds,
    [property: JsonPropertyName("message")] string? Message);
