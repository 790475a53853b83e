/*
 * Wraps the hosted credit and cached-playback REST routes behind typed async calls. Each public
 * method builds an authenticated request through NewRequest and sends it on the shared HttpClient.
 * Any non-success status then raises HttpRequestException through EnsureSuccessStatusCode, and a
 * successful JSON body is deserialized into the matching response model. Estimate and
 * playback-start first pass the response to ThrowIfInsufficientAsync. That method turns a
 * structured insufficient-credits body on a 400 or 403 into InsufficientCreditsException, which
 * carries the reported balance and required amounts. Heartbeat and stop identify a playback
 * session only by the token string the caller passes in.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Speech.Models;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// REST helper for the hosted credit-balance, export estimate, and cached-
/// playback settlement routes. The streaming translation WebSocket
/// is owned by <see cref="BackendRealtimeSpeechTranslationService"/>.
/// </summary>
public sealed class BackendCreditsClient
{
    /// <summary>
    /// Used by every request; it is either supplied by the caller or created in the constructor.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _authToken;
    private readonly Uri _apiBase;

    public BackendCreditsClient(Uri apiBase, string authToken, HttpClient? http = null)
    {
        if (apiBase is null) throw new ArgumentNullException(nameof(apiBase));
        // A token that is only whitespace is rejected, as well as null or empty.
        if (string.IsNullOrWhiteSpace(authToken))
            throw new ArgumentException("auth token required", nameof(authToken));
        _apiBase = apiBase;
        _authToken = authToken;
        _http = http ?? new HttpClient();
    }

    public async Task<CreditBalanceResponse> GetBalanceAsync(CancellationToken ct = default)
    {
        using var req = NewRequest(HttpMethod.Get, "/credits/balance");
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // No insufficient-credits check is made here, so a 400 or 403 from the balance route
        // surfaces as a plain HttpRequestException.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<CreditBalanceResponse>(cancellationToken: ct)
            .ConfigureAwait(false);
    }

    public async Task<CreditEstimateResponse> EstimateAsync(
        EstimateRequest request, CancellationToken ct = default)
    {
        using var req = NewRequest(HttpMethod.Post, "/credits/estimate");
        // The `!` only silences a nullable warning, so a null Source is still sent. Unset optional
        // counts go out as JSON null rather than being left out, under the default serializer
        // settings.
        req.Content = JsonContent.Create(new
        {
            feature = request.Feature,
            source = request.Source!,
            chars = request.Chars,
            captures = request.Captures,
            seconds = request.Seconds
        });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // This must run before EnsureSuccessStatusCode; otherwise the structured case would
        // surface as a generic HttpRequestException instead of InsufficientCreditsException.
        await ThrowIfInsufficientAsync(resp, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<CreditEstimateResponse>(cancellationToken: ct)
            .ConfigureAwait(false);
    }

    public async Task<StartPlaybackResponse> StartPlaybackAsync(
        StartPlaybackRequest request, CancellationToken ct = default)
    {
        using var req = NewRequest(HttpMethod.Post, "/speech-cache/playback/start");
        req.Content = JsonContent.Create(new
        {
            cacheId = request.CacheId!,
            source = request.Source!,
            deviceId = request.DeviceId!,
            expectedDurationSeconds = request.ExpectedDurationSeconds
        });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await ThrowIfInsufficientAsync(resp, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<StartPlaybackResponse>(cancellationToken: ct)
            .ConfigureAwait(false);
    }

    public async Task<HeartbeatResponse> HeartbeatAsync(
        string playbackToken, int playedSeconds,
        long? currentMediaTimeMs = null, CancellationToken ct = default)
    {
        // A null currentMediaTimeMs is sent as a JSON null field.
        using var req = NewRequest(HttpMethod.Post, "/speech-cache/playback/heartbeat");
        req.Content = JsonContent.Create(new
        {
            playbackToken,
            playedSeconds,
            currentMediaTimeMs
        });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Heartbeat and stop skip ThrowIfInsufficientAsync, so a 400 or 403 here surfaces only as
        // HttpRequestException.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<HeartbeatResponse>(cancellationToken: ct)
            .ConfigureAwait(false);
    }

    public async Task<StopPlaybackResponse> StopPlaybackAsync(
        string playbackToken, CancellationToken ct = default)
    {
        using var req = NewRequest(HttpMethod.Post, "/speech-cache/playback/stop");
        req.Content = JsonContent.Create(new { playbackToken });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<StopPlaybackResponse>(cancellationToken: ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A new message is built for each call because an HttpRequestMessage cannot be sent twice. The
    /// bearer header is set per request, so an injected HttpClient's default headers are left
    /// untouched.
    /// </summary>
    private HttpRequestMessage NewRequest(HttpMethod method, string relPath)
    {
        var uri = new Uri(_apiBase, relPath);
        var req = new HttpRequestMessage(method, uri);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
        return req;
    }

    private static async Task ThrowIfInsufficientAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Backend may return 403 or 400 with a structured 'INSUFFICIENT_CREDITS'
        // body. We accept either and upgrade to InsufficientCreditsException
        // so callers can show the recharge modal uniformly.
        if (resp.StatusCode != System.Net.HttpStatusCode.Forbidden &&
            resp.StatusCode != System.Net.HttpStatusCode.BadRequest)
            return;
        try
        {
            // Reading the body here costs nothing later: on these two statuses
            // EnsureSuccessStatusCode throws next anyway, so the content is not read again.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(body)) return;
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Accept { code, balance, required } either at root
            // or nested under { message: { ... } }.
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("message", out var msg) &&
                msg.ValueKind == JsonValueKind.Object)
            {
                root = msg;
            }
            // For example, a 403 with
            // {"message":{"code":"INSUFFICIENT_CREDITS","balance":2,"required":5}} becomes
            // InsufficientCreditsException(2, 5). If the root is not an object, or the code is not
            // a string, an InvalidOperationException is thrown here, and the catch-all below
            // swallows it.
            if (root.TryGetProperty("code", out var codeEl) &&
                codeEl.GetString() == "INSUFFICIENT_CREDITS")
            {
                // A missing field leaves its amount at 0. A non-numeric field makes GetDouble
                // throw, which discards the whole structured exception and not just that amount.
                double balance = 0, required = 0;
                if (root.TryGetProperty("balance", out var balEl))
                    balance = balEl.GetDouble();
                if (root.TryGetProperty("required", out var reqEl))
                    required = reqEl.GetDouble();
                throw new InsufficientCreditsException(balance, required);
            }
        }
        catch (InsufficientCreditsException)
        {
            // Rethrown so that the catch-all below cannot swallow the exception this method exists
            // to produce.
            throw;
        }
        catch
        {
            // Body wasn't a structured insufficient-credits envelope; let
            // the caller's normal status-code handling produce its own
            // exception via the EnsureSuccessStatusCode call.
        }
    }

    public sealed class EstimateRequest
    {
        /// <summary>
        /// If the caller sets nothing else, the estimate is for the "text" feature.
        /// </summary>
        public string Feature { get; init; } = "text";
        public string? Source { get; init; }
        public int? Chars { get; init; }
        public int? Captures { get; init; }
        public int? Seconds { get; init; }
    }

    public sealed class StartPlaybackRequest
    {
        public required string CacheId { get; init; }
        public required string Source { get; init; }
        public required string DeviceId { get; init; }
        public int? ExpectedDurationSeconds { get; init; }
    }
}

/// <summary>
/// Backend returned a structured "INSUFFICIENT_CREDITS" body. UI
/// catches this and shows the recharge modal. Carry the exact amounts
/// the backend reports so the modal can say "ต้องใช้ X · เหลือ Y".
/// </summary>
public sealed class InsufficientCreditsException : Exception
{
    public double Balance { get; }
    public double Required { get; }

    /// <summary>
    /// Both amounts are also written into the message text, so logs that show only Message still
    /// contain them.
    /// </summary>
    public InsufficientCreditsException(double balance, double required)
        : base($"INSUFFICIENT_CREDITS balance={balance} required={required}")
    {
        Balance = balance;
        Required = required;
    }
}
