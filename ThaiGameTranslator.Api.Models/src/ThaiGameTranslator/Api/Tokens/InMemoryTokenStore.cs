/*
 * Keeps both tokens in two fields behind one lock. Setting and clearing replace both fields
 * together. Nothing outlives the process, and the cancellation tokens are ignored.
 */
namespace ThaiGameTranslator.Api.Tokens;

/// <summary>Keeps the tokens for the life of the process only.</summary>
public sealed class InMemoryTokenStore : ITokenStore
{
    private readonly object _gate = new();
    private string? _access;
    private string? _refresh;

    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // Each method runs synchronously and returns an already completed task, so awaiting it
        // continues at once.
        lock (_gate) return Task.FromResult(_access);
    }

    public Task<string?> GetRefreshTokenAsync(CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult(_refresh);
    }

    public Task SetTokensAsync(string accessToken, string refreshToken, CancellationToken ct = default)
    {
        lock (_gate) (_access, _refresh) = (accessToken, refreshToken);
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        // After clearing, both getters return null until the next SetTokensAsync.
        lock (_gate) (_access, _refresh) = (null, null);
        return Task.CompletedTask;
    }
}
