/*
 * Answers the document-translation API's HTTP calls in process with canned JSON, so a client can
 * run end to end without a network. SendAsync picks a reply by the end of the request path: cloud
 * OCR, local quote, job start, batch translate, complete and cancel, with any other path getting
 * 404. Public counters record starts, cancels and successful OCR reads. The flags are read on each
 * request, so changing them between requests changes only later replies.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace ThaiGameTranslator.Mac.Support;

internal sealed class FakeDocApiHandler : HttpMessageHandler
{
    /// <summary>
    /// The .invalid domain never resolves, so these requests can only be answered by a handler like
    /// this one.
    /// </summary>
    public const string BaseUrl = "http://document.selftest.invalid/api/";
    public int Cancelled;
    public int Starts;
    public int CloudReads;
    /// <summary>
    /// When set, OCR items come back with all-zero boxes, and the first text has no spaces.
    /// </summary>
    public bool ZeroBoxes { get; set; }
    public bool FailComplete { get; set; }
    /// <summary>
    /// Null means OCR never fails; a value N lets N reads succeed and fails every later one with
    /// 503. With N = 1, the first read raises CloudReads from 0 to 1, and the second read sees 1
    /// &gt;= 1 and fails.
    /// </summary>
    public int? FailCloudOcrAfter { get; set; }
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        // A request with no content yields an empty body; only the batch route parses it.
        var body = request.Content == null
            ? ""
            : await request.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (path.EndsWith("/ocr/cloud-vision", StringComparison.Ordinal))
        {
            if (FailCloudOcrAfter is { } successfulReads &&
                CloudReads >= successfulReads)
                return new HttpResponseMessage(
                    System.Net.HttpStatusCode.ServiceUnavailable)
                {
                    Content = new StringContent(
                        "{\"error\":{\"code\":\"FAKE_OCR_DOWN\"," +
                        "\"message\":\"fake cloud OCR outage\"}}",
                        Encoding.UTF8, "application/json")
                };
            // The count rises only after the failure check, so failed reads are never counted
            // toward FailCloudOcrAfter.
            Interlocked.Increment(ref CloudReads);
            return Json(ZeroBoxes
                ? "{\"ok\":true,\"provider\":\"fake\",\"items\":[" +
                  "{\"text\":\"ManagementStationSoftware\",\"x\":0,\"y\":0,\"width\":0,\"height\":0}," +
                  "{\"text\":\"Second line\",\"x\":0,\"y\":0,\"width\":0,\"height\":0}]}"
                : "{\"ok\":true,\"provider\":\"fake\",\"items\":[" +
                  "{\"text\":\"Management Station\",\"x\":20,\"y\":20,\"width\":200,\"height\":30}," +
                  "{\"text\":\"Second line\",\"x\":20,\"y\":60,\"width\":150,\"height\":28}]}");
        }
        if (path.EndsWith("/game-patch/quote-local", StringComparison.Ordinal))
            return Json("{\"success\":true,\"estimatedCredits\":3,\"balanceAfter\":97,\"pricedChars\":60}");
        // With Starts beginning at zero, the increment always returns at least 1, so this test
        // only counts the call and every start gets the in_progress reply.
        if (path.EndsWith("/game-patch/start", StringComparison.Ordinal) &&
            Interlocked.Increment(ref Starts) > 0)
            return Json("{\"success\":true,\"jobId\":\"doc-fake-1\",\"status\":\"in_progress\"," +
                        "\"estimatedCredits\":3,\"reservedCredits\":3,\"balanceAfter\":97," +
                        "\"pricedChars\":60}");
        if (path.EndsWith("/translate/batch", StringComparison.Ordinal))
        {
            // A body lacking "items", "client_id" or "source_text" makes JsonDocument or
            // GetProperty throw, and SendAsync does not catch it.
            using var doc = JsonDocument.Parse(body);
            var input = doc.RootElement.GetProperty("items").EnumerateArray();
            var items = new List<object>();
            foreach (var item in input)
            {
                var clientId = item.GetProperty("client_id").GetString() ?? "";
                var source = item.GetProperty("source_text").GetString() ?? "";
                // Text with markers gets the prefix after each marker followed by a space, so "⟦1⟧
                // Hi" becomes "⟦1⟧ แปล:Hi". Text without markers is simply prefixed, so "Hi"
                // becomes "แปล:Hi".
                var translated = source.Contains('⟦')
                    ? System.Text.RegularExpressions.Regex.Replace(
                        source,
                        @"⟦(\d+)⟧ ",
                        "⟦$1⟧ แปล:")
                    : "แปล:" + source;
                items.Add(new Dictionary<string, object?>
                {
                    ["client_id"] = clientId,
                    ["source_text"] = source,
                    ["translated_text"] = translated,
                    ["provider"] = "fake",
                    ["cache"] = "miss",
                    ["save_local"] = false
                });
            }
            // Usage figures are all zero whatever the input size.
            var response = new Dictionary<string, object?>
            {
                ["items"] = items,
                ["usage"] = new Dictionary<string, object?>
                {
                    ["fresh_provider_chars"] = 0,
                    ["cache_hit_chars"] = 0,
                    ["dictionary_chars"] = 0,
                    ["limit_chars"] = 0,
                    ["remaining_fresh_chars"] = 0
                }
            };
            return Json(JsonSerializer.Serialize(response));
        }
        if (path.EndsWith("/complete", StringComparison.Ordinal))
        {
            // Only the BadRequest reply carries an error object; otherwise the job reports 3
            // credits used and none refunded.
            if (FailComplete)
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent(
                        "{\"error\":{\"code\":\"FAKE_COMPLETE_FAILED\"," +
                        "\"message\":\"fake complete failure\"}}",
                        Encoding.UTF8,
                        "application/json")
                };
            return Json("{\"success\":true,\"jobId\":\"doc-fake-1\",\"status\":\"completed\"," +
                        "\"usedCredits\":3,\"refundedCredits\":0,\"balanceAfter\":97}");
        }
        if (path.EndsWith("/cancel", StringComparison.Ordinal))
        {
            // Cancel refunds the 3 reserved credits, which is why its balance is 100 against 97
            // elsewhere.
            Interlocked.Increment(ref Cancelled);
            return Json("{\"success\":true,\"jobId\":\"doc-fake-1\",\"status\":\"cancelled\"," +
                        "\"refundedCredits\":3,\"balanceAfter\":100}");
        }
        // Unmatched paths get 404 with an empty JSON object.
        return new HttpResponseMessage(HttpStatusCode.NotFound)
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json")
        };
    }

    /// <summary>
    /// Every success reply is 200 with a UTF-8 application/json body.
    /// </summary>
    private static HttpResponseMessage Json(string body) => new(HttpStatusCode.OK)
    {
        Content = new StringContent(body, Encoding.UTF8, "application/json")
    };
}
