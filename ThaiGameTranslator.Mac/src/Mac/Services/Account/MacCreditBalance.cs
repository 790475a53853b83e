using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Mac.Services.Account;

/// <summary>One <c>GET /credits/balance</c> reading: the balance plus lifetime totals.</summary>
public sealed record MacCreditSnapshot(double Balance, double LifetimeGranted, double LifetimeSpent);

/// <summary>
/// Fetches the signed-in user's translation-credit balance from <c>GET /credits/balance</c> on
/// the translation API and exposes it for the account and translate views.
/// <list type="bullet">
/// <item>refresh only with the user's bearer token; a 401 triggers one token refresh and retry;</item>
/// <item><c>-1</c> is the "not yet fetched / unknown" sentinel; on a failed refresh keep
/// whatever was shown last; a successful one (even 0) is authoritative.</item>
/// </list>
/// One shared <see cref="HttpClient"/> with a 15 s timeout.
/// </summary>
public sealed class MacCreditBalance : IDisposable
{
    /// <summary>
    /// Negative values are never stored except this -1 sentinel; a successful refresh writes
    /// whatever the server sends, and Bump clamps at 0, so "&lt; 0" checks elsewhere mean
    /// "unknown".
    /// </summary>
    public double CurrentBalance { get; private set; } = -1;          // -1 = unknown
    public MacCreditSnapshot? LatestSnapshot { get; private set; }
    public bool LastRefreshFailed { get; private set; }

    /// <summary>(previousBalance — null when it was unknown, newBalance, source) whenever the
    /// balance changes.</summary>
    public event Action<double?, double, string>? BalanceChanged;

    private readonly ITokenStore _tokens;
    private readonly string _baseUrl;
    private readonly AppLogger? _logger;
    private readonly Func<CancellationToken, Task<bool>>? _refreshToken;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public MacCreditBalance(ITokenStore tokens, string baseUrl, AppLogger? logger = null,
        Func<CancellationToken, Task<bool>>? refreshToken = null)
    {
        _tokens = tokens;
        _baseUrl = baseUrl;
        _logger = logger;
        _refreshToken = refreshToken;
    }

    /// <summary>
    /// GET /credits/balance with the user's token, 401 → refresh the token and retry once.
    /// On success updates <see cref="CurrentBalance"/>/<see cref="LatestSnapshot"/> and raises
    /// <see cref="BalanceChanged"/> only when the balance actually moved; never throws.
    /// </summary>
    public async Task<MacCreditSnapshot?> RefreshAsync(string source, CancellationToken ct = default)
    {
        try
        {
            var token = await _tokens.GetAccessTokenAsync(ct);
            if (string.IsNullOrWhiteSpace(token))
            {
                _logger?.Info($"[mac-account] credits refresh skipped reason=no_token source={source}");
                return null;
            }
            if (!Uri.TryCreate(_baseUrl, UriKind.Absolute, out var apiUri))
            {
                _logger?.Warn($"[mac-account] credits refresh skipped reason=no_base_url source={source}");
                return null;
            }

            var resp = await SendAsync(apiUri, token, ct);
            // Only a 401 triggers the retry, and only when a refresher is supplied and reports
            // success; any other status, or a failed refresh, falls through with the first
            // response.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && _refreshToken is not null &&
                await _refreshToken(ct))
            {
                token = await _tokens.GetAccessTokenAsync(ct);
                // If the refreshed token is empty the original 401 response is kept, so the
                // failure branch below logs status 401.
                if (!string.IsNullOrEmpty(token))
                {
                    // The first response is disposed before being replaced; only the final one is
                    // owned by the using below.
                    resp.Dispose();
                    resp = await SendAsync(apiUri, token, ct);
                }
            }
            // Disposal is deferred to here so both the retry path and the single-call path end
            // with exactly one disposed response.
            using var response = resp;

            if (!response.IsSuccessStatusCode)
            {
                LastRefreshFailed = true;
                _logger?.Warn($"[mac-account] credits refresh failed status={(int)response.StatusCode} source={source}");
                return null;
            }
            var dto = await response.Content.ReadFromJsonAsync<BalanceDto>(cancellationToken: ct);
            if (dto is null)
            {
                LastRefreshFailed = true;
                _logger?.Warn($"[mac-account] credits refresh empty response source={source}");
                return null;
            }
            // A parsed body is authoritative even when the balance is 0, so the failure flag
            // clears before the value is compared.
            LastRefreshFailed = false;

            var balance = dto.Balance;
            var oldValue = CurrentBalance;
            CurrentBalance = balance;
            var snapshot = new MacCreditSnapshot(balance, dto.LifetimeGranted, dto.LifetimeSpent);
            LatestSnapshot = snapshot;
            _logger?.Info($"[mac-account] credits refreshed " +
                          $"old={(oldValue < 0 ? "(unset)" : oldValue.ToString("N2", CultureInfo.InvariantCulture))} " +
                          $"new={balance.ToString("N2", CultureInfo.InvariantCulture)} source={source}");
            // The first successful reading always raises, even when it is 0; later readings raise
            // only when they move by more than 1e-6, so float noise from the server does not fire
            // handlers.
            if (oldValue < 0 || Math.Abs(balance - oldValue) > 0.000001)
                Raise(oldValue < 0 ? null : oldValue, balance, source);
            return snapshot;
        }
        catch (Exception ex)
        {
            LastRefreshFailed = true;
            _logger?.Warn($"[mac-account] credits refresh failed source={source} message={ex.Message}");
            return null;
        }
    }

    /// <summary>GET /credits/balance with a bearer — one fresh <see cref="HttpRequestMessage"/> per call.</summary>
    private async Task<HttpResponseMessage> SendAsync(Uri apiUri, string token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(apiUri, "/credits/balance"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await _http.SendAsync(request, ct);
    }

    /// <summary>Drop the cached balance back to unknown — sign-out / account switch, so the next
    /// account never inherits a stale number. Always raises <see cref="BalanceChanged"/>.</summary>
    public void Clear(string reason)
    {
        var old = CurrentBalance;
        CurrentBalance = -1;
        LatestSnapshot = null;
        LastRefreshFailed = false;
        _logger?.Info($"[mac-account] credits cleared reason={reason}");
        // Raises even when the balance was already unknown, passing null to -1, so views reset on
        // every sign-out.
        Raise(old < 0 ? null : old, -1, reason);
    }

    /// <summary>
    /// Optimistic local adjustment of the balance (clamped at 0) until the next refresh settles
    /// it. Does not touch <see cref="LatestSnapshot"/>.
    /// </summary>
    public void Bump(double delta, string source)
    {
        // Bumping an unknown balance would turn the -1 sentinel into a real-looking number, so it
        // is skipped.
        if (CurrentBalance < 0) return; // unknown — nothing to bump; a refresh fills it in
        var old = CurrentBalance;
        // Example: 3.5 with delta -5 becomes 0, not -1.5, which would read as unknown.
        CurrentBalance = Math.Max(0, old + delta);
        _logger?.Info(
            $"[mac-account] credits bumped (optimistic) delta={delta} new={CurrentBalance} source={source}");
        Raise(old, CurrentBalance, source);
    }

    private void Raise(double? previous, double next, string source)
    {
        // A throwing subscriber must not break RefreshAsync's never-throws promise or stop Clear
        // and Bump from finishing.
        try { BalanceChanged?.Invoke(previous, next, source); }
        catch (Exception ex) { _logger?.Warn($"[mac-account] BalanceChanged handler threw: {ex.Message}"); }
    }

    /// <summary>
    /// Values within 0.005 of a whole number are shown as that whole number; others keep 2 dp.
    /// NaN and infinity read as "0".
    /// </summary>
    public static string FormatCredits(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
        // Example: 12.996 rounds to "13" and 1234.5 shows "1,234.50"; the invariant culture keeps
        // "," as the group separator on every locale.
        return Math.Abs(v - Math.Round(v)) < 0.005
            ? Math.Round(v).ToString("N0", CultureInfo.InvariantCulture)
            : v.ToString("N2", CultureInfo.InvariantCulture);
    }

    public void Dispose() => _http.Dispose();

    private sealed class BalanceDto
    {
        [JsonPropertyName("balance")] public double Balance { get; set; }
        [JsonPropertyName("lifetime_granted")] public double LifetimeGranted { get; set; }
        [JsonPropertyName("lifetime_spent")] public double LifetimeSpent { get; set; }
    }
}
