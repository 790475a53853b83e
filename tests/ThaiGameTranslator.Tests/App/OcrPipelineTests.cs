/*
 * Checks the path from OCR text to translation: how OcrTranslationPipeline merges regions and
 * skips noise, how TranslationCandidateFilter accepts text and keys it by style, the capacity and
 * expiry rules of TranslationLruCache, and the per-style timing of OcrTranslateCooldown. The
 * pipeline test runs hand-built OcrTextRegion values through the counting EchoTranslator, so the
 * rows and the call count show which regions reached the translation service. The cache and
 * cooldown tests sleep past a short lifetime, so they rely on real wall-clock time passing.
 */
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Ocr.Models;
using ThaiGameTranslator.Ocr.Services;
using ThaiGameTranslator.Translate.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Tests.App;

public class OcrPipelineTests
{
    /// <summary>
    /// Height is fixed at 20 and confidence at 0.9, so each test shapes the layout only through
    /// text, x, y and width (60 unless given).
    /// </summary>
    private static OcrTextRegion R(string text, int x, int y, int w = 60) =>
        new() { Text = text, X = x, Y = y, Width = w, Height = 20, Confidence = 0.9 };

    [Fact]
    public async Task Pipeline_merges_lines_skips_noise_and_keeps_the_source_when_a_call_fails()
    {
        // The translator counts its calls and throws for text starting with "Boom", so one run
        // covers both a success and a failed call.
        var service = new EchoTranslator();
        var pipeline = new OcrTranslationPipeline(service);
        // "Hello" spans x 10 to 70 and "world" starts at x 75 with y 11, a 5 px gap on the same
        // line, so they are expected to merge; "12:30" and "Boom goes" sit 50 and 110 px lower,
        // each on its own line.
        var rows = await pipeline.TranslateAllAsync(new[]
        {
            R("Hello", 10, 10), R("world", 75, 11),
            R("12:30", 10, 60),
            R("Boom goes", 10, 120, w: 120),
        }, new StyleProfile { Id = "general" });

        // Four regions give three rows: the merged pair, the skipped time code and the failed
        // call.
        Assert.Equal(3, rows.Count);
        Assert.Equal("TH(Hello world)", rows[0].TranslatedText);
        Assert.Equal(TranslationSource.Ai, rows[0].TranslationSource);
        Assert.Equal("general", rows[0].StyleId);
        // The time code stays in the result as a skipped row with reason "TimeCode" instead of
        // being removed.
        Assert.True(rows[1].IsSkipped);
        Assert.Equal("TimeCode", rows[1].SkipReason);
        // When the service throws, the row keeps its source text and is tagged AiMock instead of
        // Ai.
        Assert.Equal("Boom goes", rows[2].TranslatedText);
        Assert.Equal(TranslationSource.AiMock, rows[2].TranslationSource);
        // Two calls, one for the merged line and one for the failing line, show that the skipped
        // time code never reached the service.
        Assert.Equal(2, service.Calls);
    }

    [Fact]
    public async Task Candidate_filter_keys_by_language_and_style()
    {
        var filter = new TranslationCandidateFilter(detector: new FastGameLanguageDetector());
        // The same text is evaluated under two style ids, so the test can compare the keys the
        // filter builds.
        var a = await filter.EvaluateAsync(R("Open the gate", 0, 0, 200), "general");
        var b = await filter.EvaluateAsync(R("Open the gate", 0, 0, 200), "formal");
        Assert.True(a.IsAccepted);
        // The key holds two language codes, the style id and the text, so the "general" and
        // "formal" results cannot share a cache entry.
        Assert.Equal(new TranslationCacheKey("th", "en", "general", "Open the gate"), a.CacheKey);
        Assert.NotEqual(a.CacheKey, b.CacheKey);

        // A stat line such as "ATK 150" is rejected with reason "StatLine".
        var stat = await filter.EvaluateAsync(R("ATK 150", 0, 0, 200), "general");
        Assert.False(stat.IsAccepted);
        Assert.Equal("StatLine", stat.Reason);
    }

    [Fact]
    public void Lru_cache_evicts_the_least_recent_and_drops_expired_entries()
    {
        var k1 = TranslationCacheKey.Build("th", "en", "s", "one");
        var k2 = TranslationCacheKey.Build("th", "en", "s", "two");
        var k3 = TranslationCacheKey.Build("th", "en", "s", "three");
        // Trace with capacity 2: k1 and k2 are stored, reading k1 makes it the most recent entry,
        // so storing k3 evicts k2 and leaves k1, which counts as one eviction.
        var cache = new TranslationLruCache(capacity: 2);
        cache.Set(k1, "หนึ่ง");
        cache.Set(k2, "สอง");
        Assert.True(cache.TryGet(k1, out _));
        cache.Set(k3, "สาม");
        Assert.False(cache.TryGet(k2, out _));
        Assert.True(cache.TryGet(k1, out var one));
        Assert.Equal("หนึ่ง", one);
        Assert.Equal(1, cache.EvictionCount);

        // With a 1 ms lifetime and a 20 ms sleep, the entry has expired, so TryGet misses and
        // counts one expiry.
        var ttl = new TranslationLruCache(capacity: 2, ttl: TimeSpan.FromMilliseconds(1));
        ttl.Set(k1, "x");
        Thread.Sleep(20);
        Assert.False(ttl.TryGet(k1, out _));
        Assert.Equal(1, ttl.ExpiredCount);
        // A capacity of 0 is rejected by the constructor.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TranslationLruCache(capacity: 0));
    }

    [Fact]
    public void Cooldown_holds_a_sent_text_and_serves_its_result_until_it_expires()
    {
        // The cooldown lasts 200 ms; the 250 ms sleep further down outlasts it.
        var cd = new OcrTranslateCooldown(TimeSpan.FromMilliseconds(200));
        Assert.False(cd.IsOnCooldown("s", "Hello"));
        cd.NotifySent("s", "Hello");
        Assert.True(cd.IsOnCooldown("s", "Hello"));
        // The cooldown is keyed by style and text together, so the same text under another style
        // is not held.
        Assert.False(cd.IsOnCooldown("other", "Hello"));
        // Marking a text as sent stores no result; TryGetCachedThai only hits after RecordResult.
        Assert.False(cd.TryGetCachedThai("s", "Hello", out _));
        cd.RecordResult("s", "Hello", "สวัสดี");
        Assert.True(cd.TryGetCachedThai("s", "Hello", out var thai));
        Assert.Equal("สวัสดี", thai);
        // Once the cooldown expires, both the hold and the stored result are gone.
        Thread.Sleep(250);
        Assert.False(cd.IsOnCooldown("s", "Hello"));
        Assert.False(cd.TryGetCachedThai("s", "Hello", out _));
    }

    /// <summary>
    /// The async path counts every call, throws HttpRequestException for text starting with "Boom",
    /// and otherwise wraps the synchronous Translate result in a completed task.
    /// </summary>
    private sealed class EchoTranslator : ITranslationService
    {
        /// <summary>
        /// Public field so the test can read the call count after the pipeline has run.
        /// </summary>
        public int Calls;

        public Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct = default)
        {
            Calls++;
            if (request.SourceText.StartsWith("Boom", StringComparison.Ordinal)) throw new HttpRequestException("down");
            return Task.FromResult(Translate(request));
        }

        public TranslationResult Translate(TranslationRequest request) =>
            new() { SourceText = request.SourceText, TranslatedText = $"TH({request.SourceText})", Source = TranslationSource.Ai };
    }
}
