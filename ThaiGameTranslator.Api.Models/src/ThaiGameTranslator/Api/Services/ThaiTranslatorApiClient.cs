/*
 * Holds the shared request pipeline that every other part of this client calls. GetAsync and
 * PostAsync wrap CallAsync, which serialises the body, runs SendAsync and deserialises the answer.
 * SendAsync adds the bearer token, allows one refresh-and-retry on 401 and a bounded number of
 * waits on 429, and turns any other failure into ApiException. SendOnceAsync builds and sends a
 * single request with the client headers. TryRefreshNowAsync runs behind a one-slot semaphore so
 * that concurrent 401s share one refresh. The token store is the shared state: refresh writes or
 * clears it, and every signed-in call reads it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Api.Services;

/// <summary>
/// Client of the cloud API. Routes are relative to <see cref="ApiOptions.BaseUrl"/>; bodies are
/// JSON (web naming unless a model names its keys). Signed-in calls send
/// <c>Authorization: Bearer</c> from the token store; a 401 refreshes once through
/// <c>POST auth/refresh</c> and retries. Error answers become <see cref="ApiException"/> with the
/// server's <c>error.code</c>. The route table is in README.md ("API routes the client calls").
/// </summary>
public sealed partial class ThaiTranslatorApiClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options write
    /// bodies and read answers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly AppLogger? _logger;
    /// <summary>
    /// Lets one refresh run at a time; a caller that waited then finds the new token and skips its
    /// own refresh.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Set only by the constructor that creates its own HttpClient, so Dispose leaves a handed-in
    /// client alone.
    /// </summary>
    private readonly bool _ownsHttp;

    public ThaiTranslatorApiClient(ApiOptions options, ITokenStore tokenStore, AppLogger? logger)
        : this(options, tokenStore, new HttpClient { Timeout = options.Timeout }, logger)
    {
        // The HttpClient's Timeout was copied from options once, so later changes to
        // Options.Timeout don't reach it.
        _ownsHttp = true;
    }

    /// <summary>Sends through the given client (its handler and pool); its BaseAddress, if set, is used.</summary>
    public ThaiTranslatorApiClient(ApiOptions options, ITokenStore tokenStore, HttpClient httpClient)
        : this(options, tokenStore, httpClient, null)
    {
    }

    private ThaiTranslatorApiClient(ApiOptions options, ITokenStore tokenStore, HttpClient httpClient, AppLogger? logger)
    {
        Options = options;
        TokenStore = tokenStore;
        _http = httpClient;
        _logger = logger;
        BaseUri = httpClient.BaseAddress ?? new Uri(options.BaseUrl.TrimEnd('/') + "/");
    }

    public ApiOptions Options { get; }

    public ITokenStore TokenStore { get; }

    private Uri BaseUri { get; }

    /// <summary>
    /// Exchanges the stored refresh token for new tokens. False when there is no refresh token, the
    /// server refuses it (a 401 also clears the store) or the server can't be reached.
    /// </summary>
    public async Task<bool> TryRefreshNowAsync(CancellationToken ct = default)
    {
        // Read before waiting on the gate so it can be compared afterwards, to see whether another
        // refresh ran in the meantime.
        var before = await TokenStore.GetAccessTokenAsync(ct).ConfigureAwait(false);
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller refreshed while this one waited.
            var current = await TokenStore.GetAccessTokenAsync(ct).ConfigureAwait(false);
            // A new non-empty token counts as success without sending any request.
            if (!string.IsNullOrEmpty(current) && current != before) return true;
            var refresh = await TokenStore.GetRefreshTokenAsync(ct).ConfigureAwait(false);
            // Without a refresh token there is nothing to exchange, so the method returns false
            // and leaves the store untouched.
            if (string.IsNullOrEmpty(refresh)) return false;

            // Uses SendOnceAsync rather than SendAsync, so a failing refresh neither recurses into
            // another refresh nor throws ApiException; the null token means no Authorization
            // header.
            using var resp = await SendOnceAsync(HttpMethod.Post, "auth/refresh",
                () => JsonBody(new Dictionary<string, string> { ["refresh_token"] = refresh }), null, ct).ConfigureAwait(false);
            // Only a 401 clears the store; any other failure keeps the tokens for a later try.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                _logger?.Warn("[api] refresh token rejected (401) — clearing tokens");
                await TokenStore.ClearAsync(ct).ConfigureAwait(false);
                return false;
            }
            if (!resp.IsSuccessStatusCode)
            {
                _logger?.Warn($"[api] refresh failed status={(int)resp.StatusCode}");
                return false;
            }
            // An empty body or a missing token leaves the store as it was and reports false.
            var tokens = await ReadAsync<Models.AuthTokens>(resp, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(tokens?.AccessToken) || string.IsNullOrEmpty(tokens.RefreshToken)) return false;
            await TokenStore.SetTokensAsync(tokens.AccessToken, tokens.RefreshToken, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or JsonException
                                   || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Network errors, timeouts, bad JSON and cancellations not raised by the caller's
            // token become false; a cancellation through ct itself propagates.
            _logger?.Warn("[api] refresh failed: " + ex.Message);
            return false;
        }
        finally
        {
            // Released in finally so that an exception can't leave the gate held and block every
            // later refresh.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// GET of raw bytes: a route under the base or an absolute URL (a download link). The bearer
    /// token goes only to addresses under the API base.
    /// </summary>
    public async Task<byte[]> FetchRawBytesAsync(string url, CancellationToken ct = default)
    {
        var auth = !Uri.TryCreate(url, UriKind.Absolute, out var abs) || BaseUri.IsBaseOf(abs);
        // Failure statuses throw ApiException as for JSON calls; the whole body is then read into
        // memory.
        using var resp = await SendAsync(HttpMethod.Get, url, null, ct, auth: auth).ConfigureAwait(false);
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Disposes the HttpClient this client made itself; one handed in stays the caller's.</summary>
    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    private Task<T> GetAsync<T>(string path, CancellationToken ct, bool auth = true, TimeSpan? timeout = null)
        => CallAsync<T>(HttpMethod.Get, path, null, ct, auth, timeout);

    private Task<T> PostAsync<T>(string path, object? body, CancellationToken ct, bool auth = true, TimeSpan? timeout = null)
        => CallAsync<T>(HttpMethod.Post, path, body, ct, auth, timeout);

    private async Task<T> CallAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct, bool auth, TimeSpan? timeout)
    {
        // A null body sends no content at all; otherwise the factory serialises the body again for
        // each attempt.
        using var resp = await SendAsync(method, path, body is null ? null : () => JsonBody(body), ct, auth, timeout).ConfigureAwait(false);
        // An empty or whitespace body yields default(T), so a reference-type result can be null at
        // run time.
        return (await ReadAsync<T>(resp, ct).ConfigureAwait(false))!;
    }

    /// <summary>
    /// Sends a request and returns its success answer, or throws <see cref="ApiException"/>.
    /// The content factory is called again for each retry (401 after refresh, 429).
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, Func<HttpContent?>? content,
        CancellationToken ct, bool auth = true, TimeSpan? timeout = null)
    {
        // The linked source adds the per-call timeout to the caller's token and governs sending
        // and the 429 waits; token-store reads use the caller's ct only.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Without a timeout the linked source cancels only with ct, and the HttpClient's own
        // Timeout still applies.
        if (timeout is { } t) timeoutCts.CancelAfter(t);
        try
        {
            string? token = null;
            if (auth)
            {
                token = await TokenStore.GetAccessTokenAsync(ct).ConfigureAwait(false);
                // An empty stored token triggers one refresh before sending, so a session that has
                // only a refresh token still works.
                if (string.IsNullOrEmpty(token) && await TryRefreshNowAsync(ct).ConfigureAwait(false))
                    token = await TokenStore.GetAccessTokenAsync(ct).ConfigureAwait(false);
                // With still no token, the call fails before any network traffic, and the
                // exception's status is null.
                if (string.IsNullOrEmpty(token))
                    throw new ApiException("NO_TOKEN", "NO_TOKEN: not signed in", null);
            }

            // Limits the 401 path to one refresh-and-retry per call, so a server that keeps
            // answering 401 can't cause a loop.
            var refreshed = false;
            // attempt counts every send, including the retry after a refresh, so that retry also
            // uses up one of the 429 retries.
            for (var attempt = 0; ; attempt++)
            {
                // Each attempt calls the content factory again inside SendOnceAsync, because
                // content that has been sent can't be sent a second time.
                var resp = await SendOnceAsync(method, path, content, token, timeoutCts.Token).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode) return resp;
                if (auth && !refreshed && resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    refreshed = true;
                    // A token stored since this request was sent (another call refreshed) is
                    // used without a second refresh.
                    var stored = await TokenStore.GetAccessTokenAsync(ct).ConfigureAwait(false);
                    // If the store holds a token other than the one sent, that one is retried
                    // without refreshing; otherwise TryRefreshNowAsync runs. A retry needs a
                    // non-empty stored token; without one, the 401 falls through to the 429 check
                    // and then becomes ApiException.
                    if ((stored != token || await TryRefreshNowAsync(ct).ConfigureAwait(false))
                        && await TokenStore.GetAccessTokenAsync(ct).ConfigureAwait(false) is { Length: > 0 } fresh)
                    {
                        // Disposed before looping, since only the final response is handed back to
                        // the caller.
                        resp.Dispose();
                        token = fresh;
                        continue;
                    }
                }
                // With MaxRetriesOn429 = 2, attempts 0 and 1 may wait and retry, and a third 429
                // throws.
                if (resp.StatusCode == HttpStatusCode.TooManyRequests && attempt < Options.MaxRetriesOn429)
                {
                    // A Retry-After delta wins. Otherwise the wait grows with the attempt, 1 s and
                    // then 2 s, and a Retry-After given as a date has no Delta, so it falls back
                    // too.
                    var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(attempt + 1);
                    resp.Dispose();
                    // The wait ends early if the caller cancels or the per-call timeout fires.
                    await Task.Delay(wait, timeoutCts.Token).ConfigureAwait(false);
                    continue;
                }
                // The response is disposed once its error body has been read into the exception.
                using (resp) throw await ToApiExceptionAsync(resp, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested && timeoutCts.IsCancellationRequested)
        {
            // Only cancellation by the per-call timeout becomes a TimeoutException, e.g. "POST
            // translate/batch timed out after 12.5s"; cancellation through the caller's ct passes
            // through.
            throw new TimeoutException($"{method} {path} timed out after {timeout?.TotalSeconds:0.#}s", ex);
        }
    }

    private async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string path, Func<HttpContent?>? content,
        string? token, CancellationToken ct)
    {
        // new Uri(BaseUri, path) also accepts an absolute URL, which replaces the base; that is
        // how FetchRawBytesAsync reaches download links.
        using var req = new HttpRequestMessage(method, new Uri(BaseUri, path)) { Content = content?.Invoke() };
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // TryAddWithoutValidation lets the header through even when the typed header parser would
        // reject its value.
        if (!string.IsNullOrEmpty(Options.UserAgent)) req.Headers.TryAddWithoutValidation("User-Agent", Options.UserAgent);
        if (!string.IsNullOrEmpty(Options.AppVersion)) req.Headers.TryAddWithoutValidation("X-App-Version", Options.AppVersion);
        req.Headers.TryAddWithoutValidation("X-Platform", Options.Platform);
        req.Headers.TryAddWithoutValidation("X-Channel", Options.Channel);
        // The correlation header is added only when TranslationTraceContext holds an id for the
        // current flow.
        if (TranslationTraceContext.CorrelationId is { } id) req.Headers.TryAddWithoutValidation("X-Correlation-Id", id);
        return await _http.SendAsync(req, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Serialises by runtime type, so anonymous objects and derived models keep all their
    /// properties.
    /// </summary>
    private static HttpContent JsonBody(object body)
        => new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json");

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
    }

    /// <summary>
    /// Reads an error answer: <c>{"error":{"code","message","details"},"request_id"}</c>, a plain
    /// <c>"error"</c> string, or a top-level <c>code</c>/<c>errorCode</c>. A body that is not JSON
    /// gives the code HTTP_&lt;status&gt;.
    /// </summary>
    private static async Task<ApiException> ToApiExceptionAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var status = (int)resp.StatusCode;
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonElement root = default;
        // A body that isn't valid JSON leaves root default; Clone keeps the element usable after
        // the document is disposed.
        try { using var doc = JsonDocument.Parse(body); root = doc.RootElement.Clone(); } catch (JsonException) { }
        // A non-object root, such as an array, a bare string or an empty body, also gives
        // HTTP_<status>, e.g. HTTP_502 with "HTTP 502 Bad Gateway".
        if (root.ValueKind != JsonValueKind.Object)
            return new ApiException("HTTP_" + status, $"HTTP {status} {resp.ReasonPhrase}", status);

        var error = root.TryGetProperty("error", out var e) ? e : default;
        // The code is looked up in order: error.code, error as a string, top-level code, top-level
        // errorCode, then HTTP_<status>. For example, {"error":"rate_limited"} with a 429 gives
        // code rate_limited and message "HTTP 429".
        var code = Str(error, "code") ?? (error.ValueKind == JsonValueKind.String ? error.GetString() : null)
                   ?? Str(root, "code") ?? Str(root, "errorCode") ?? "HTTP_" + status;
        var message = Str(error, "message") ?? Str(root, "message") ?? $"HTTP {status}";
        // Kept only when error.details is a JSON object; its values stay valid because root was
        // cloned.
        var details = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("details", out var d)
                      && d.ValueKind == JsonValueKind.Object
            ? d.EnumerateObject().ToDictionary(p => p.Name, p => p.Value)
            : null;
        // Extra fields are looked up in details first, then in error, then at the top level, so
        // the server may place them at any of these levels.
        JsonElement Field(string name) =>
            details is not null && details.TryGetValue(name, out var v) ? v
            : error.ValueKind == JsonValueKind.Object && error.TryGetProperty(name, out v) ? v
            : root.TryGetProperty(name, out v) ? v : default;
        // Only numbers that fit an int count; a string "30" or the number 30.5 gives null.
        int? Int(string name) => Field(name) is { ValueKind: JsonValueKind.Number } n && n.TryGetInt32(out var i) ? i : null;
        string? Text(string name) => Field(name) is { ValueKind: JsonValueKind.String } s ? s.GetString() : null;
        // The Retry-After header's delta wins over the body fields, and the cast drops any
        // fraction of a second.
        var retryAfter = (int?)resp.Headers.RetryAfter?.Delta?.TotalSeconds ?? Int("retryAfterSeconds") ?? Int("retry_after_seconds");
        // Only a JSON true or false counts; a string "true" leaves the value null.
        var verify = Field("requiresEmailVerification").ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => (bool?)false,
            _ => null,
        };
        // request_id is read only at the top level of the body.
        return new ApiException(code, message, status, details, Str(root, "request_id"), retryAfter, verify,
            Text("email"), Text("maskedEmail"), Int("verificationExpiresInSeconds"), Int("resendCooldownSeconds"));
    }

    /// <summary>
    /// Null unless obj is an object whose member is a JSON string; a default element has ValueKind
    /// Undefined, so a missing parent is handled too.
    /// </summary>
    private static string? Str(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Escapes the whole value, slashes included: "a/b c" becomes a%2Fb%20c, so ids and query
    /// values can't change the route.
    /// </summary>
    private static string Esc(string segment) => Uri.EscapeDataString(segment);
}
