/*
 * Builds a second API client for voice calls. It has its own sockets handler capped at one
 * connection per server, and it shares the main client's options. Tokens are read live from the
 * main client's store through a wrapper that gives no refresh token and ignores writes, so the
 * voice client never stores tokens itself. On a 401, the outer handler gets a newer token from the
 * main client, refreshing through it if needed, and retries the request once.
 */
using System.Net;
using System.Net.Http.Headers;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;

namespace ThaiGameTranslator.Mac.Services.Voice;

public static class MacVoiceBillingApi
{
    /// <summary>
    /// API client สำหรับงานเสียง — แยก SocketsHttpHandler ของมันออกจาก shared pool
    /// ใช้ options เดียวกับ main client และอ่านโทเคนจาก TokenStore ของ main client
    /// (read-through) ส่วน refresh เมื่อเจอ 401 ทำผ่าน main client
    /// </summary>
    public static ThaiTranslatorApiClient Create(
        ThaiTranslatorApiClient main,
        Action<string>? log = null)
    {
        // A pooled connection closes after 90 seconds idle but is never recycled by age.
        // Connecting gives up after 15 seconds.
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 1,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(90),
            PooledConnectionLifetime = Timeout.InfiniteTimeSpan,
            ConnectTimeout = TimeSpan.FromSeconds(15)
        };
        // The refresh handler sits outermost, so every request, including the retry it builds,
        // passes through the sockets handler beneath it.
        var http = new HttpClient(new RefreshViaMainClientHandler(main, log) { InnerHandler = handler })
        {
            // base ต้องลงท้าย / ไม่งั้น path ส่วนท้ายของ base หายตอนต่อ route
            BaseAddress = new Uri(main.Options.BaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(2)
        };
        return new ThaiTranslatorApiClient(main.Options, new ReadThroughTokenStore(main.TokenStore), http);
    }

    /// <summary>อ่านโทเคนล่าสุดของ main client เท่านั้น — Set/Clear ของ client นี้เป็น no-op</summary>
    private sealed class ReadThroughTokenStore : ITokenStore
    {
        private ITokenStore _inner;

        public ReadThroughTokenStore(ITokenStore inner)
        {
            _inner = inner;
        }

        public Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
            => _inner.GetAccessTokenAsync(ct);

        public Task<string?> GetRefreshTokenAsync(CancellationToken ct = default)
            => Task.FromResult<string?>(null);

        public Task SetTokensAsync(string accessToken, string refreshToken, CancellationToken ct = default)
            => Task.CompletedTask;

        public Task ClearAsync(CancellationToken ct = default)
            => Task.CompletedTask;
    }

    /// <summary>
    /// เมื่อ voice API ตอบ 401 ให้ refresh ผ่าน main client (ถ้าโทเคนใน store ยังเป็นตัวเดิม)
    /// แล้ว retry หนึ่งครั้งด้วย access token ใหม่ที่อ่านจาก store (read-through)
    /// </summary>
    private sealed class RefreshViaMainClientHandler : DelegatingHandler
    {
        private ThaiTranslatorApiClient _main;
        private Action<string>? _log;

        public RefreshViaMainClientHandler(ThaiTranslatorApiClient main, Action<string>? log)
        {
            _main = main;
            _log = log;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken ct)
        {
            // The body is buffered before the first send, so the retry can rebuild it. Content
            // headers are copied too, since new content starts without them.
            var content = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            var contentHeaders = request.Content?.Headers.ToList();
            var firstResponse = await base.SendAsync(request, ct).ConfigureAwait(false);
            // A 401 on a request that carried no Authorization header is returned untouched,
            // because there is no token to replace.
            if (firstResponse.StatusCode != HttpStatusCode.Unauthorized || request.Headers.Authorization is null)
                return firstResponse;

            var staleAccessToken = request.Headers.Authorization.Parameter;
            var newAccessToken = await _main.TokenStore.GetAccessTokenAsync(ct).ConfigureAwait(false);
            // If the main store already holds a token other than the one sent, it is used without
            // refreshing again. Sent with A while the store holds B, the retry uses B. If the
            // store still holds A, TryRefreshNowAsync runs and the store is read again.
            var shouldRetry = !string.IsNullOrEmpty(newAccessToken) && newAccessToken != staleAccessToken;
            if (!shouldRetry)
            {
                shouldRetry = await _main.TryRefreshNowAsync(ct).ConfigureAwait(false);
                newAccessToken = await _main.TokenStore.GetAccessTokenAsync(ct).ConfigureAwait(false);
            }

            _log?.Invoke($"[mac-voice] [voice-billing] 401 on {request.RequestUri?.AbsolutePath} — main-client refresh={shouldRetry}");
            // If the refresh fails or yields no token, the caller gets the original 401 response,
            // still undisposed.
            if (!shouldRetry || string.IsNullOrEmpty(newAccessToken))
                return firstResponse;

            // The first response is disposed only once a retry is certain.
            firstResponse.Dispose();

            // สร้าง request ใหม่ก๊อป content+header — HttpRequestMessage ส่งซ้ำไม่ได้
            using var retry = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Version = request.Version
            };
            // All request headers are copied unvalidated, and then Authorization is overwritten
            // with the new bearer token.
            foreach (var header in request.Headers)
                retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
            retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", newAccessToken);
            if (content is not null)
            {
                retry.Content = new ByteArrayContent(content);
                foreach (var header in contentHeaders!)
                    retry.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // The retry goes straight to the inner handler, so a second 401 is returned as it is,
            // with no further retry.
            return await base.SendAsync(retry, ct).ConfigureAwait(false);
        }
    }
}
