/*
 * Defines the async contract for reading, setting and wiping the session's access and refresh
 * tokens, which are always set as a pair.
 */
namespace ThaiGameTranslator.Api.Tokens;

/// <summary>Holds the signed-in session's access and refresh tokens.</summary>
public interface ITokenStore
{
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);

    Task<string?> GetRefreshTokenAsync(CancellationToken ct = default);

    Task SetTokensAsync(string accessToken, string refreshToken, CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);
}
