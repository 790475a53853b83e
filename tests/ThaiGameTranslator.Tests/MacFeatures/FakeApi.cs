/*
 * Lets tests drive a real ThaiTranslatorApiClient without a network. ClientAsync points the
 * client's HttpClient at this handler, and SendAsync logs each request's path and JSON body in
 * Seen before the optional answer callback picks the reply. A null reply gives 200 with a success
 * object, an HttpStatusCode gives that status with an error body, a string is sent as it stands,
 * and any other object is serialized to JSON.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;

namespace ThaiGameTranslator.Tests.MacFeatures;

/// <summary>The cloud API seen by the client: each request is logged, then answered by
/// <paramref name="answer"/> (path, JSON body) or, when that returns null, by a default.</summary>
internal sealed class FakeApi(Func<string, JsonElement, object?>? answer = null) : HttpMessageHandler
{
    private const string Base = "http://api.test/api/";

    public List<(string Path, JsonElement Body)> Seen { get; } = [];

    public IEnumerable<JsonElement> Bodies(string pathEnd) =>
        Seen.Where(s => s.Path.EndsWith(pathEnd, StringComparison.Ordinal)).Select(s => s.Body);

    public async Task<ThaiTranslatorApiClient> ClientAsync()
    {
        var tokens = new InMemoryTokenStore();
        // Tokens are stored before the client is built, so the client starts from a signed-in
        // token store.
        await tokens.SetTokensAsync("access", "refresh");
        return new ThaiTranslatorApiClient(new ApiOptions { BaseUrl = Base }, tokens,
            new HttpClient(this) { BaseAddress = new Uri(Base) });
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request with no content and one with empty content both become "{}", since
        // JsonDocument.Parse rejects empty text.
        var text = request.Content is null ? "{}" : await request.Content.ReadAsStringAsync(ct);
        // Clone gives an element that stays valid after the parsed document is gone, so it can be
        // kept in Seen.
        var body = JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement.Clone();
        var path = request.RequestUri!.AbsolutePath;
        // The lock keeps parallel requests from corrupting Seen; Bodies reads the list without it.
        lock (Seen) Seen.Add((path, body));
        var reply = answer?.Invoke(path, body);
        if (reply is HttpStatusCode status)
            return new HttpResponseMessage(status) { Content = new StringContent("{\"error\":\"boom\"}", Encoding.UTF8, "application/json") };
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(reply as string ?? JsonSerializer.Serialize(reply ?? new { success = true }),
                Encoding.UTF8, "application/json"),
        };
    }
}
