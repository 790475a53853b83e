/*
 * Positional records for authentication JSON that map snake_case keys onto C# names through
 * property-targeted attributes. AuthResponse repeats all four AuthTokens fields flat beside the
 * user rather than nesting an AuthTokens, so a token field change must be made in both records.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Role and Status are plain strings, so any value sent is accepted as is.
/// </summary>
public sealed record AuthUser(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("status")] string Status);

public sealed record AuthTokens(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

public sealed record AuthResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("user")] AuthUser User);
