/*
 * Drives DocumentTranslationJob end to end against a FakeApi that answers the local game-patch job
 * and batch translation endpoints: scan a generated docx, quote, start, translate, complete, then
 * write the output. Server builds the FakeApi from a per-item function, so each test chooses which
 * paragraphs translate, fail or come back without their markers. The assertions read the recorded
 * request paths and bodies to check the call order, the figures sent on completion, cancellation
 * on failure and the removal of the in-flight marker file in the temp directory.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Tests.MacFeatures;

public class DocumentJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose, which deletes this directory and
    /// everything written into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("doc-job-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly Dictionary<string, string> Words = new()
    {
        ["Good morning"] = "อรุณสวัสดิ์", ["The door is open"] = "ประตูเปิดอยู่", ["Thank you"] = "ขอบคุณ",
    };

    /// <summary>
    /// Replaces each known phrase wherever it appears, so grouped text holding several paragraphs
    /// is translated piece by piece while the markers between them stay in place.
    /// </summary>
    private static string Translate(string text)
    {
        foreach (var (en, th) in Words) text = text.Replace(en, th);
        return text;
    }

    /// <summary>Answers the local patch job calls; <paramref name="item"/> turns one batch item into
    /// its translated text (null = an item error).</summary>
    private static FakeApi Server(Func<string, string?> item, bool failBatch = false) => new((path, body) =>
    {
        // Routes by path suffix with fixed figures; the quote, for example, prices 40 characters
        // at 3 credits and leaves a balance of 97.
        if (path.EndsWith("/quote-local")) return new { success = true, estimatedCredits = 3, balanceAfter = 97, pricedChars = 40 };
        if (path.EndsWith("/game-patch/start"))
            return new { success = true, jobId = "job-1", status = "running", estimatedCredits = 3, reservedCredits = 3, balanceAfter = 97, pricedChars = 40 };
        if (path.EndsWith("/translate/batch"))
        {
            // With failBatch the batch call answers 400.
            if (failBatch) return HttpStatusCode.BadRequest;
            // Echoes client_id and source_text for each item; a null from item becomes empty text
            // plus an error object with code provider_failed.
            var items = body.GetProperty("items").EnumerateArray().Select(i =>
            {
                var src = i.GetProperty("source_text").GetString()!;
                var t = item(src);
                return new Dictionary<string, object?>
                {
                    ["client_id"] = i.GetProperty("client_id").GetString(), ["source_text"] = src,
                    ["translated_text"] = t ?? "", ["provider"] = "test", ["cache"] = "miss", ["save_local"] = false,
                    ["error"] = t is null ? new { code = "provider_failed", message = "no" } : null,
                };
            });
            return new { items, usage = new { fresh_provider_chars = 1, cache_hit_chars = 0, dictionary_chars = 0, limit_chars = 0, remaining_fresh_chars = 0 } };
        }
        if (path.EndsWith("/complete"))
            return new { success = true, jobId = "job-1", status = "completed", usedCredits = 2, refundedCredits = 1, balanceAfter = 98 };
        if (path.EndsWith("/cancel"))
            return new { success = true, jobId = "job-1", status = "cancelled", refundedCredits = 3, balanceAfter = 100 };
        // Paths not listed here get null.
        return null;
    });

    private string WriteDocx(params string[] paragraphs)
    {
        // The fixed name makes the translated output letter_th.docx.
        var path = Path.Combine(_dir, "letter.docx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
        // Paragraph text is inserted without XML escaping, so the test text contains no markup
        // characters.
        w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
                string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{p}</w:t></w:r></w:p>")) + "</w:body></w:document>");
        return path;
    }

    private async Task<(DocTranslationResult Result, DocScanResult Scan, FakeApi Api)> RunAsync(FakeApi api, string docx)
    {
        var client = await api.ClientAsync();
        // The scanner gets a no-op callback, and the result is asserted non-null.
        var scan = (await new DocumentScanner(client, _ => { }).ScanFileAsync(docx, new DocScanSettings()))!;
        // The temp directory is where the job looks for and writes its in-flight marker, and
        // "dev-1" is the device id.
        var job = new DocumentTranslationJob(client, "dev-1", _dir, null);
        return (await job.RunAsync(scan, docx, "en", "th", "general"), scan, api);
    }

    [Fact]
    public async Task A_docx_is_read_translated_in_one_group_and_written_beside_the_source()
    {
        var docx = WriteDocx("Good morning", "The door is open", "Thank you");
        // A marker left by a run that crashed is cancelled before the new job starts.
        File.WriteAllText(Path.Combine(_dir, "doc-job-inflight.txt"), "job-0");

        var (result, scan, api) = await RunAsync(Server(Translate), docx);

        // The order is: quote, cancel the leftover job-0, start job-1, one batch for all three
        // paragraphs, then complete job-1.
        Assert.Equal(new[] { "/api/game-patch/quote-local", "/api/game-patch/local/job-0/cancel", "/api/game-patch/start",
            "/api/translate/batch", "/api/game-patch/local/job-1/complete" }, api.Seen.Select(s => s.Path));
        Assert.Equal((3, 3, "job-1"), (result.TranslatedLines, result.Units, result.JobId));
        // Completion reports 3 translated lines, with translated characters equal to the source
        // total.
        var done = api.Bodies("/complete").Single();
        Assert.Equal(3, done.GetProperty("translatedLines").GetInt32());
        Assert.Equal(done.GetProperty("sourceTotalChars").GetInt32(), done.GetProperty("translatedChars").GetInt32());
        // The marker is removed once the job completes.
        Assert.False(File.Exists(Path.Combine(_dir, "doc-job-inflight.txt")));

        var outcome = DocumentOutput.Write(scan, true, result.UsedCredits, DocOutputFormat.Docx, null);
        Assert.Equal(Path.Combine(_dir, "letter_th.docx"), outcome.TextFilePath);
        var back = DocxDocumentReader.Read(outcome.TextFilePath, new DocReadOptions());
        Assert.Equal(new[] { "อรุณสวัสดิ์", "ประตูเปิดอยู่", "ขอบคุณ" },
            back.Blocks.Where(b => b.Kind == DocBlockKind.Text).Select(b => b.Text.Trim()));
    }

    [Fact]
    public async Task A_group_whose_markers_are_lost_is_resent_per_paragraph_and_failed_paragraphs_stay_uncharged()
    {
        var docx = WriteDocx("Good morning", "The door is open", "Thank you");
        // The group comes back without its ⟦n⟧ markers; resent alone, "Thank you" fails.
        var (result, scan, api) = await RunAsync(
            Server(src => src.Contains('⟦') ? "ข้อความรวม" : src == "Thank you" ? null : Translate(src)), docx);

        // The grouped text contains ⟦ and gets one unmarked answer, so the job resends each
        // paragraph alone, giving two batch requests; "Thank you" then returns null and counts as
        // untranslated, leaving 2 of 3 lines.
        Assert.Equal(2, api.Bodies("/translate/batch").Count());
        Assert.Equal((2, 3), (result.TranslatedLines, result.Units));
        Assert.Equal(2, api.Bodies("/complete").Single().GetProperty("translatedLines").GetInt32());
        // The failed paragraph keeps its source text in the scanned blocks.
        Assert.Equal(new[] { "อรุณสวัสดิ์", "ประตูเปิดอยู่", "Thank you" },
            scan.Blocks.Where(b => b.Kind == DocBlockKind.Text).Select(b => b.Text.Trim()));
    }

    [Fact]
    public async Task A_failed_translation_cancels_the_job_and_a_declined_quote_opens_none()
    {
        var docx = WriteDocx("Good morning");
        // The 400 on the batch call makes RunAsync throw; job-1 is then cancelled with reason
        // doc_translate_failed and its marker is removed.
        var api = Server(Translate, failBatch: true);
        await Assert.ThrowsAnyAsync<Exception>(() => RunAsync(api, docx));
        Assert.Equal("doc_translate_failed", api.Bodies("/job-1/cancel").Single().GetProperty("reason").GetString());
        Assert.False(File.Exists(Path.Combine(_dir, "doc-job-inflight.txt")));

        var quiet = Server(Translate);
        // Confirm answers false after the quote, so the job is declined before it starts.
        var job = new DocumentTranslationJob(await quiet.ClientAsync(), "dev-1", _dir, null) { Confirm = (_, _) => Task.FromResult(false) };
        // The docx is read directly, without the scanner, which makes no request.
        var declined = await job.RunAsync(DocumentScanner.ReadTextLikeDocument(docx, new DocReadOptions()), docx, "en", "th", "general");
        Assert.True(declined.Declined);
        // Only the quote was requested, so no job was started and there was nothing to cancel.
        Assert.Equal("/api/game-patch/quote-local", quiet.Seen.Single().Path);
    }
}
