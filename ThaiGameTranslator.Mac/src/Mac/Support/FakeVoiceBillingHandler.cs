using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Fake Voice-billing backend, plugged in as an <c>HttpMessageHandler</c> so a billing
/// client's `start`/`tick`/`speech-detected`/`stop` requests are answered locally with
/// scripted JSON bodies instead of going over the network.
/// </summary>
internal sealed class FakeVoiceBillingHandler : HttpMessageHandler
{
    /// <summary>
    /// Placeholder base URL; the handler answers every request locally, so it is never
    /// resolved. The <c>invalid</c> TLD guarantees it can never be a real, routable name.
    /// </summary>
    public const string BaseUrl = "http://voice-billing.selftest.invalid/api/";

    /// <summary>
    /// Artificial latency, in milliseconds, before the session-start response is returned.
    /// </summary>
    public int StartDelayMs { get; set; }

    /// <summary>
    /// Last issued id number; incremented atomically so concurrent starts get distinct ids, the
    /// first being "fake-1".
    /// </summary>
    private int _next;

    /// <summary>Every issued session id, in issue order.</summary>
    public ConcurrentQueue<string> Started { get; } = new();

    /// <summary>Every session id whose /stop call was routed here, in order.</summary>
    public ConcurrentQueue<string> Stopped { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken ct)
    {
        // A bare /start (no session id segment) must never be confused with a
        // session-scoped /{id}/stop etc.
        var path = request.RequestUri!.AbsolutePath;
        // Checked before the session-scoped routes, since the start path carries no id segment to
        // extract.
        if (path.EndsWith("/voice/session/start", System.StringComparison.Ordinal))
        {
            // Honours cancellation, so a cancelled start throws before any id is issued or
            // recorded in Started.
            await Task.Delay(StartDelayMs, ct).ConfigureAwait(false);
            var id = "fake-" + Interlocked.Increment(ref _next);
            Started.Enqueue(id);
            return Json(
                "{\"sessionId\":\"" + id + "\",\"billingStarted\":false,\"speechDetected\":false," +
                "\"creditsCharged\":0,\"billingUnitSeconds\":45,\"usableCredits\":100.0," +
                "\"currentUnitIndex\":0,\"currentUnitEndsAt\":null}");
        }

        // For ".../voice/session/fake-3/stop" the segments end in "fake-3","stop", so the id is
        // the second-to-last segment.
        var parts = path.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
        // Paths with fewer than two segments yield "?" rather than throwing; that value is what
        // Stopped records.
        var id_ = parts.Length >= 2 ? parts[parts.Length - 2] : "?";
        // Stop is recorded even for ids this handler never issued, so tests compare Stopped
        // against Started themselves.
        if (path.EndsWith("/stop", System.StringComparison.Ordinal))
        {
            // Wrapped in a success/data envelope.
            Stopped.Enqueue(id_);
            return Json(
                "{\"success\":true,\"data\":{\"sessionId\":\"" + id_ + "\",\"speechDetected\":false," +
                "\"billingStarted\":false,\"durationAfterSpeechSeconds\":0," +
                "\"billingUnitSeconds\":45,\"creditsCharged\":0,\"usableCredits\":100.0," +
                "\"transcriptFilePath\":null}}");
        }

        if (path.EndsWith("/tick", System.StringComparison.Ordinal))
        {
            // Unwrapped body, unlike the stop and speech-detected responses.
            return Json(
                "{\"creditsCharged\":0,\"currentUnitIndex\":0,\"currentUnitEndsAt\":null," +
                "\"usableCredits\":100.0}");
        }

        if (path.EndsWith("/speech-detected", System.StringComparison.Ordinal))
        {
            return Json(
                "{\"success\":true,\"data\":{\"billingStarted\":false,\"creditsCharged\":0," +
                "\"currentUnitIndex\":0,\"currentUnitEndsAt\":\"2030-01-01T00:00:00Z\"," +
                "\"usableCredits\":100.0}}");
        }

        // Any unmatched path gets a 404 with an empty JSON object, so unexpected calls fail
        // visibly in the client.
        return new HttpResponseMessage(HttpStatusCode.NotFound)
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
    }

    /// <summary>
    /// Every scripted reply is a 200 with a UTF-8 JSON content type.
    /// </summary>
    private static HttpResponseMessage Json(string body) => new(HttpStatusCode.OK)
    {
        Content = new StringContent(body, Encoding.UTF8, "application/json"),
    };
}
