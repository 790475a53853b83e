/*
 * Runs MacSessionRestore.RunAsync with a ThaiTranslatorApiClient whose HttpClient is answered by
 * the in-test Server handler, keyed on "METHOD path". It checks how the refresh reply decides the
 * restore outcome and which refresh token stays in the store. With no stored tokens the result is
 * NotRestored without any request. A server slower than the timeout gives ApiTimeout and keeps the
 * tokens.
 */
using System.Net;
using System.Text;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Tests.MacServices;

public class MacSessionRestoreTests
{
    private const string Base = "http://api.test/api/";

    private sealed class Server(Func<string, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => answer($"{request.Method} {request.RequestUri!.AbsolutePath}", ct);
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// When signedIn is true, the store is seeded with access token a0 and refresh token r0 before
    /// the restore runs.
    /// </summary>
    private static async Task<(SessionRestoreOutcome Outcome, MacKeychainTokenStore Store, SessionService Session)> RestoreAsync(
        Func<string, CancellationToken, Task<HttpResponseMessage>> answer, TimeSpan timeout, bool signedIn = true)
    {
        var store = new MacKeychainTokenStore();
        if (signedIn) await store.SetTokensAsync("a0", "r0");
        // The direct refresh check goes to BaseUrl: a closed local port, so it finds no server.
        var api = new ThaiTranslatorApiClient(new ApiOptions { BaseUrl = "http://127.0.0.1:9/api/" }, store,
            new HttpClient(new Server(answer)) { BaseAddress = new Uri(Base) });
        var session = new SessionService(api, store);
        var outcome = await MacSessionRestore.RunAsync(api, session, timeout, _ => { });
        return (outcome, store, session);
    }

    /// <summary>
    /// 200 restores the session and stores the new r1; 401 gives NotRestored and clears the token;
    /// 503 gives ApiError and keeps r0.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, SessionRestoreOutcome.Restored, "r1")]
    [InlineData(HttpStatusCode.Unauthorized, SessionRestoreOutcome.NotRestored, null)]
    [InlineData(HttpStatusCode.ServiceUnavailable, SessionRestoreOutcome.ApiError, "r0")]
    public async Task Refresh_answer_decides_the_outcome_and_only_a_refusal_clears_the_login(
        HttpStatusCode refresh, SessionRestoreOutcome expected, string? refreshTokenAfter)
    {
        // A successful refresh returns tokens a1/r1, a failed one returns an error body, and every
        // other request gets an active user record.
        var (outcome, store, session) = await RestoreAsync((line, _) => Task.FromResult(line switch
        {
            "POST /api/auth/refresh" when refresh == HttpStatusCode.OK => Json(refresh,
                "{\"access_token\":\"a1\",\"refresh_token\":\"r1\",\"token_type\":\"Bearer\",\"expires_in\":900}"),
            "POST /api/auth/refresh" => Json(refresh, "{\"error\":{\"code\":\"X\",\"message\":\"no\"}}"),
            _ => Json(HttpStatusCode.OK, "{\"id\":\"u1\",\"email\":\"n@example.com\",\"role\":\"user\",\"status\":\"active\"}"),
        }), TimeSpan.FromSeconds(10));

        Assert.Equal(expected, outcome);
        Assert.Equal(refreshTokenAfter, await store.GetRefreshTokenAsync());
        Assert.Equal(expected == SessionRestoreOutcome.Restored, session.IsAuthenticated);
    }

    [Fact]
    public async Task No_stored_login_needs_sign_in_and_a_silent_server_times_out_keeping_the_tokens()
    {
        // The handler throws on any call, so NotRestored here must come without a request being
        // made.
        var (none, _, _) = await RestoreAsync((_, _) => throw new InvalidOperationException("no call expected"),
            TimeSpan.FromSeconds(5), signedIn: false);
        Assert.Equal(SessionRestoreOutcome.NotRestored, none);

        var (silent, store, _) = await RestoreAsync(async (_, ct) =>
        {
            // The delay honours ct, so the handler ends as soon as the 200 ms timeout cancels the
            // request.
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
            return Json(HttpStatusCode.OK, "{}");
        }, TimeSpan.FromMilliseconds(200));
        Assert.Equal(SessionRestoreOutcome.ApiTimeout, silent);
        Assert.Equal("r0", await store.GetRefreshTokenAsync());
    }
}
