/*
 * Exercises the API client against an in-process HttpMessageHandler, so no network is involved.
 * Each request is logged as one line of the form "METHOD path bearer body", and the reply is
 * picked from that line. The tests cover saving tokens at login, turning error replies into
 * ApiException, refreshing once after a 401, and what happens to the token store when a refresh
 * fails. Assertions read Server.Seen by position, so they depend on the exact order and number of
 * requests the client sends.
 */
using System.Net;
using System.Text;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;

namespace ThaiGameTranslator.Tests.Api;

public class ApiClientTests
{
    /// <summary>
    /// The paths checked below, such as /api/auth/login, all begin with the /api/ of this base.
    /// </summary>
    private const string Base = "http://api.test/api/";

    /// <summary>
    /// When a request has no Authorization header, Parameter is null and the bearer field is empty,
    /// so the line holds two spaces in a row. The login assertion relies on this.
    /// </summary>
    private sealed class Server(Func<string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<string> Seen { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read before the line is logged, so assertions can search the JSON that
            // was sent. A request with no content logs an empty body.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            var line = $"{request.Method} {request.RequestUri!.AbsolutePath} {request.Headers.Authorization?.Parameter} {body}";
            Seen.Add(line);
            return answer(line);
        }
    }

    /// <summary>
    /// The replies carry an application/json content type, unlike the bare 502 reply built in the
    /// error test.
    /// </summary>
    private static HttpResponseMessage Json(HttpStatusCode status, string body)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The HttpClient wraps the fake handler. Every request the client makes therefore lands in
    /// Seen and gets the handler's reply.
    /// </summary>
    private static ThaiTranslatorApiClient Client(Server server, InMemoryTokenStore tokens)
        => new(new ApiOptions { BaseUrl = Base }, tokens, new HttpClient(server) { BaseAddress = new Uri(Base) });

    /// <summary>
    /// Gives a store that is already signed in with the given access and refresh tokens.
    /// </summary>
    private static async Task<InMemoryTokenStore> Tokens(string access, string refresh)
    {
        var tokens = new InMemoryTokenStore();
        await tokens.SetTokensAsync(access, refresh);
        return tokens;
    }

    /// <summary>
    /// One item whose client id is c1. The replies and assertions refer to it by that id.
    /// </summary>
    private static TranslateBatchRequest Batch()
        => new("general", "th", "dev-1", [new TranslateBatchItemRequest("c1", "Hello")]);

    /// <summary>
    /// The items and usage use snake_case keys. The test reads them back as
    /// result.Items[..].TranslatedText, which pins the client's field mapping.
    /// </summary>
    private const string BatchAnswer =
        "{\"items\":[{\"client_id\":\"c1\",\"source_text\":\"Hello\",\"translated_text\":\"สวัสดี\",\"provider\":\"p\",\"cache\":\"miss\",\"save_local\":false}]," +
        "\"usage\":{\"fresh_provider_chars\":5,\"cache_hit_chars\":0,\"dictionary_chars\":0,\"limit_chars\":0,\"remaining_fresh_chars\":0}}";

    [Fact]
    public async Task Login_saves_the_tokens_and_a_translation_is_sent_with_them()
    {
        // The login request gets the token pair a1/r1. Every other request gets the batch answer.
        var server = new Server(line => line.StartsWith("POST /api/auth/login")
            ? Json(HttpStatusCode.OK, "{\"access_token\":\"a1\",\"refresh_token\":\"r1\",\"token_type\":\"Bearer\",\"expires_in\":900," +
                                      "\"user\":{\"id\":\"u1\",\"email\":\"n@example.com\",\"role\":\"user\",\"status\":\"active\"}}")
            : Json(HttpStatusCode.OK, BatchAnswer));
        var tokens = new InMemoryTokenStore();
        var api = Client(server, tokens);

        var login = await api.LoginAsync("n@example.com", "pw");
        var result = await api.TranslateBatchAsync(Batch());

        Assert.Equal("n@example.com", login.User.Email);
        Assert.Equal("r1", await tokens.GetRefreshTokenAsync());
        // The two spaces show that login went out with no bearer token.
        Assert.StartsWith("POST /api/auth/login  {", server.Seen[0]);
        // The batch request carries a1, the access token taken from the login reply.
        Assert.StartsWith("POST /api/translate/batch a1 {", server.Seen[1]);
        Assert.Contains("\"client_id\":\"c1\"", server.Seen[1]);
        Assert.Equal("สวัสดี", Assert.Single(result.Items).TranslatedText);
    }

    [Fact]
    public async Task Error_answers_become_ApiException_with_the_servers_code()
    {
        // Paths containing /quota get a 502 with an HTML body. Everything else gets a 402 with the
        // JSON error envelope.
        var server = new Server(line => line.Contains("/quota")
            ? new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>bad gateway</html>") }
            : Json(HttpStatusCode.PaymentRequired,
                "{\"success\":false,\"error\":{\"code\":\"INSUFFICIENT_CREDITS\",\"message\":\"not enough\",\"details\":{\"required\":3}},\"request_id\":\"rq\"}"));
        var api = Client(server, await Tokens("a1", "r1"));

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.TranslateBatchAsync(Batch()));
        // Code and message come from error.code and error.message, the status from the HTTP reply,
        // and RequestId from request_id.
        Assert.Equal(("INSUFFICIENT_CREDITS", 402, "not enough", "rq"), (ex.Code, ex.StatusCode, ex.Message, ex.RequestId));
        Assert.Equal(3, ex.Details!["required"].GetInt32());

        // The HTML body can't be read as an envelope, so the code is built from the status: 502
        // gives HTTP_502.
        var gateway = await Assert.ThrowsAsync<ApiException>(() => api.GetCloudVisionQuotaAsync());
        Assert.Equal(("HTTP_502", 502), (gateway.Code, gateway.StatusCode));

        // The store is empty, so the call fails with NO_TOKEN.
        var signedOut = Client(server, new InMemoryTokenStore());
        var noToken = await Assert.ThrowsAsync<ApiException>(() => signedOut.GetSonioxOptionsAsync());
        Assert.Contains("NO_TOKEN", noToken.Message);
        // Only the batch and quota calls reached the server. The signed-out call sent nothing.
        Assert.Equal(2, server.Seen.Count);
    }

    [Fact]
    public async Task A_401_refreshes_once_and_retries_with_the_new_token()
    {
        // A refresh request gets a2/r2. A request carrying a1 gets 401, and the spaces around a1
        // match only the bearer field. Anything else gets the batch answer.
        var server = new Server(line =>
            line.StartsWith("POST /api/auth/refresh")
                ? Json(HttpStatusCode.OK, "{\"access_token\":\"a2\",\"refresh_token\":\"r2\",\"token_type\":\"Bearer\",\"expires_in\":900}")
                : line.Contains(" a1 ") ? Json(HttpStatusCode.Unauthorized, "{\"error\":{\"code\":\"TOKEN_EXPIRED\",\"message\":\"expired\"}}")
                : Json(HttpStatusCode.OK, BatchAnswer));
        var tokens = await Tokens("a1", "r1");

        var result = await Client(server, tokens).TranslateBatchAsync(Batch());

        Assert.Single(result.Items);
        // Three requests: the batch with a1 (401), the refresh, and the batch retried with a2.
        Assert.Equal(3, server.Seen.Count);
        // The refresh body holds only the stored refresh token.
        Assert.Contains("{\"refresh_token\":\"r1\"}", server.Seen[1]);
        Assert.StartsWith("POST /api/translate/batch a2 ", server.Seen[2]);
        // The store now holds the new pair.
        Assert.Equal(("a2", "r2"), (await tokens.GetAccessTokenAsync(), await tokens.GetRefreshTokenAsync()));
    }

    [Fact]
    public async Task A_refused_refresh_clears_the_tokens_but_an_unreachable_server_keeps_them()
    {
        // Every request gets a 401, including the refresh itself.
        var refused = new Server(_ => Json(HttpStatusCode.Unauthorized, "{\"error\":{\"code\":\"INVALID_REFRESH\",\"message\":\"no\"}}"));
        var tokens = await Tokens("a1", "r1");
        var ex = await Assert.ThrowsAsync<ApiException>(() => Client(refused, tokens).GetMeAsync());
        Assert.Equal(401, ex.StatusCode);
        // The call with a1 and the refresh, with no second retry after the refused refresh.
        Assert.Equal(2, refused.Seen.Count);
        // A refused refresh signs the user out by clearing the refresh token.
        Assert.Null(await tokens.GetRefreshTokenAsync());

        // A transport failure throws inside the handler instead of returning a reply.
        var offline = new Server(_ => throw new HttpRequestException("connection refused"));
        var kept = await Tokens("a1", "r1");
        Assert.False(await Client(offline, kept).TryRefreshNowAsync());
        // Unlike a 401, an unreachable server leaves the tokens in place.
        Assert.Equal("r1", await kept.GetRefreshTokenAsync());
    }
}
