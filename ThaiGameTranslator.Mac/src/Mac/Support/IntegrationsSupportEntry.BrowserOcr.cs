/*
 * Runs the browser OCR relay against the live host and records a pass or fail, with a diagnostic
 * detail string, for each stage through Check. It first pins three settings to None, Fast and
 * Fast. The stages then run in order: preprocess geometry and pixel values, the local read gate
 * with a stubbed OCR runner, a wrong-script reject, CSS crop sizing with a real Vision read,
 * credit accounting with stubbed translation, translation memory cleanup, and batch row mapping.
 * One MacBrowserRelayHandlers instance serves every later stage, each of which swaps its OcrRunner
 * and TranslateForTest delegates, so results depend on the delegates, sessions and cached
 * translations that earlier calls leave behind. The finally block restores the saved settings even
 * if a stage throws.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    /// <summary>
    /// Live-system check for the browser OCR pipeline: preprocess profiles, a raw-first gate that
    /// escalates to the enhanced profiles only on a miss, a wrong-script reject that makes no
    /// translate call, CSS crop sizing, credit accounting and batch row mapping.
    /// </summary>
    private async Task BrowserOcrPipelineAsync()
    {
        var s = _host.Settings;
        // Captured as one tuple so the finally block can restore all three settings in a single
        // deconstructing assignment.
        var saved = (s.Debug.BrowserOcrPreprocessMode, s.OcrPerformanceMode, s.Debug.BrowserOcrLocalQuality);
        s.Debug.BrowserOcrPreprocessMode = BrowserOcrPreprocessMode.None;
        s.OcrPerformanceMode = OcrPerformanceMode.Fast;
        s.Debug.BrowserOcrLocalQuality = BrowserOcrLocalQuality.Fast;
        try
        {
            // ── 1. Profiles + pipeline ────────────────────────────────────────────────────────
            byte[] raw = RenderTextPng("The rain stopped and we walked to the old harbor.", fontSize: 26);
            // The bool result is not checked; every size expectation below is derived from cropW
            // and cropH.
            MacBrowserOcrPreprocessor.TryReadSize(raw, out int cropW, out int cropH);
            var dims = new List<string>();
            bool dimsOk = true;
            // Each profile for mode None comes with options whose padding and scale set the size
            // its candidate must have.
            foreach (var (profile, opts) in MacBrowserOcrPreprocessor.Profiles(BrowserOcrPreprocessMode.None))
            {
                var cand = MacBrowserOcrPreprocessor.Render(profile, raw, opts);
                int pad = opts.PaddingPx;
                // Padding is added on both sides before scaling. For example, a 400x40 crop with 4
                // px padding at scale 2 must come out as (400+8)*2 = 816 wide and (40+8)*2 = 96
                // high.
                int wantW = (int)Math.Round((cropW + 2d * pad) * opts.ScaleFactor);
                int wantH = (int)Math.Round((cropH + 2d * pad) * opts.ScaleFactor);
                // Both the reported Width/Height and the size decoded back from the PNG must
                // match, and the &= keeps a failure from any one profile.
                dimsOk &= cand.Width == wantW && cand.Height == wantH
                          && MacBrowserOcrPreprocessor.TryReadSize(cand.Png, out int w, out int h) && w == wantW && h == wantH;
                dims.Add($"{profile}={cand.Width}x{cand.Height}");
            }
            // gw, the row width of the gray render, is reused when enhancing the dark buffer; only
            // the corner byte of each buffer is inspected later.
            byte[] light = MacBrowserOcrPreprocessor.RenderGray(raw, MacBrowserOcrPreprocessor.WebTextLight, out int gw, out _);
            byte[] dark = MacBrowserOcrPreprocessor.RenderGray(raw, MacBrowserOcrPreprocessor.WebTextDark, out _, out _);
            MacBrowserOcrPreprocessor.ApplyByteEnhancements(dark, gw, 1, MacBrowserOcrPreprocessor.WebTextDark);
            // Manga panel: the border must read inverted AND the text inside must survive.
            byte[] manga = MacBrowserOcrPreprocessor.RenderGray(raw, MacBrowserOcrPreprocessor.MangaEnglishPanel, out int mw, out _);
            // The enhancement runs on a clone, so manga keeps the plain gray render.
            byte[] mangaCopy = (byte[])manga.Clone();
            // The row count is buffer length divided by width, which treats the gray buffer as one
            // byte per pixel.
            MacBrowserOcrPreprocessor.ApplyByteEnhancements(mangaCopy, mw, manga.Length / mw, MacBrowserOcrPreprocessor.MangaEnglishPanel);
            // Pixel (28,28) sits at index 28*mw+28 and must stay dark (≤5) after enhancement,
            // while the corner at index 0 must read light (≥250).
            int textPx = 28;
            // Decoding through Avalonia shows that the threshold_dark bytes are a valid PNG; the
            // check then requires it to be exactly twice the crop on each axis.
            var thresholdPng = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(
                MacBrowserOcrPreprocessor.Render("threshold_dark",
                    raw, MacBrowserOcrPreprocessor.ThresholdDark).Png));
            bool pipeline = dimsOk
                && light[0] >= 250 && dark[0] <= 5          // light keeps the light background; dark inverts it
                && mangaCopy[0] >= 250 && mangaCopy[textPx * mw + textPx] <= 5
                && thresholdPng.PixelSize.Width == cropW * 2 && thresholdPng.PixelSize.Height == cropH * 2;
            Check(pipeline, "p5-ocr.preprocess",
                $"crop={cropW}x{cropH} [{string.Join(" ", dims)}] lightCorner={light[0]} darkCorner(inverted)={dark[0]} " +
                $"mangaBorder(black→inverted)={mangaCopy[0]} mangaInside={mangaCopy[textPx * mw + textPx]} pngDecodes={thresholdPng.PixelSize}");

            // ── 2. Fast raw candidate → gate escalates to the enhanced five ────────────────────
            var relay = new MacBrowserRelayHandlers(_host, _host.Logger.Info);
            // The counter is bumped with Interlocked because candidate reads may run concurrently.
            int calls = 0;
            // The first three OCR calls return a short "Hi" read and every later call returns two
            // long lines. The check expects the three fast candidates to miss, the gate to
            // escalate, and threshold_light to win out of four reads.
            relay.OcrRunner = (path, _, _) => Task.FromResult(
                Interlocked.Increment(ref calls) <= 3
                    ? OcrResultFor(path, ["Hi"])
                    : OcrResultFor(path, ["The lighthouse keeper counted all of the", "ships that came home to the harbor tonight."]));
            // This is the base request for the later stages, which copy it with `with`. Its TabId
            // 41 and PageUrl also build the session key used below.
            var req = new BrowserOcrRequest
            {
                BoxId = "p5-" + _marker, PageUrl = "https://example.com/p5",
                TabId = 41, HtmlLang = "en", EffectiveLang = "en",
                ImagePngBase64 = Convert.ToBase64String(raw), TranslationMode = "general_free",
            };
            var gate = await relay.PickBestLocalReadAsync(req, raw, "en", CancellationToken.None);
            Check(gate.Escalated && gate.AnyPassedGate && gate.Best?.Profile == "threshold_light"
                && gate.Reads.Count == 4 && gate.Reads.Select(r => r.Profile).Take(3).SequenceEqual(new[] { "raw", "web_text_light", "web_text_dark" }),
                "p5-ocr.fast-then-escalate",
                $"reads=[{string.Join(",", gate.Reads.Select(r => $"{r.Profile}:{r.Score.Value:F0}{(r.Score.Accepted ? "" : "✗")}"))}] " +
                $"escalated={gate.Escalated} winner={gate.Best?.Profile} passedGate={gate.AnyPassedGate}");

            // Reject on every candidate → wrong-script error, no translate call.
            int translates = 0;
            // Every candidate reads Cyrillic text while the expected language is "en", so all of
            // them should be rejected.
            relay.OcrRunner = (path, _, _) => Task.FromResult(OcrResultFor(path, ["Привет мир как дела сегодня", "всё хорошо спасибо"]));
            // This stub counts translate calls; the reject check requires that the count stays
            // zero.
            relay.TranslateForTest = (_, _, _, _) =>
            { Interlocked.Increment(ref translates); return Task.FromResult<(AiTranslationResult, MacBrowserRelayHandlers.BoxCache)>((new AiTranslationResult("x", true, null), MacBrowserRelayHandlers.BoxCache.Miss)); };
            var rejected = await relay.OcrAsync(req with { BoxId = "p5-rej-" + _marker }, CancellationToken.None);
            // The key comes from the same tab and URL as req. The smart-tier stages reuse it, so
            // each lookup returns the most recent session for that tab.
            string sessionKey = OcrSourceKeyBuilder.ForBrowserTab(null, 41, "https://example.com/p5");
            var rejSession = relay.Sessions.GetActiveOrRecent(sessionKey);
            // The expected result is a failed response with code ocr_wrong_script, the Thai user
            // message, at least one reject reason, and a Failure session stored under this box id.
            Check(!rejected.Ok && rejected.ErrorCode == "ocr_wrong_script" && rejected.Error == "ลอง Cloud Vision หรือเลือกภาษาใหม่"
                && rejected.RejectReasons?.Count > 0 && rejSession?.Status == "Failure" && rejSession.BoxId == "p5-rej-" + _marker && translates == 0,
                "p5-ocr.reject-wrong-script",
                $"ok={rejected.Ok} code={rejected.ErrorCode} body=\"{rejected.Error}\" reasons=[{string.Join(",", rejected.RejectReasons ?? Array.Empty<string>())}] " +
                $"preview=\"{rejected.BestRejectedPreview}\" translateCalls={translates} session={rejSession?.Status}:{rejSession?.BoxId}");

            // ── 3. Proportional, odd/DPR-snapped CSS crop ──────────────────────────────────────
            var css = MacBrowserRelayHandlers.CssCropSize(960, 80, 2.0);
            var cssOdd = MacBrowserRelayHandlers.CssCropSize(501, 81, 1.5);
            var cssBad = MacBrowserRelayHandlers.CssCropSize(640, 120, 0);

            // ── 3b. Real Vision under the OFF + Fast settings: the 2x strip passes the gate on
            // the raw read, scored at its CSS size; the same PNG at 1x fails the gate and escalates.
            byte[] retinaPng = RenderTextPng("The rain stopped and we walked to the old harbor.",
                fontSize: 28, width: 960, height: 80);
            // From here the runner is the real native OCR helper rather than a stub.
            relay.OcrRunner = (path, opts, ct) => MacHelper.Shared.OcrAsync(path, opts, ct);
            var retinaReq = req with
            {
                BoxId = "p5-retina-" + _marker, ImagePngBase64 = Convert.ToBase64String(retinaPng),
                DevicePixelRatio = 2.0,
            };
            // At ratio 2 the raw read must pass the gate alone, scored at the 480x40 CSS size,
            // without escalating.
            var retina = await relay.PickBestLocalReadAsync(retinaReq, retinaPng, "en", CancellationToken.None);
            // The same PNG at ratio 1 must fail the gate and escalate, so the gate's result
            // depends on the declared ratio.
            var retina1x = await relay.PickBestLocalReadAsync(retinaReq with { DevicePixelRatio = 1.0 }, retinaPng, "en", CancellationToken.None);
            bool passthrough = css == (480, 40) && cssOdd == (334, 54) && cssBad == (640, 120)
                               && retina.AnyPassedGate && !retina.Escalated && retina.Reads.Count == 1
                               && retina.Best?.Score.CropWidth == 480 && retina.Best.Score.CropHeight == 40
                               && !retina1x.AnyPassedGate && retina1x.Escalated;
            Check(passthrough, "p5-ocr.retina-css-crop",
                $"css(960x80@2)={css} css(501x81@1.5)={cssOdd} css(640x120@0)={cssBad} | @2x: reads={retina.Reads.Count} passedGate={retina.AnyPassedGate} " +
                $"escalated={retina.Escalated} scoredAs={retina.Best?.Score.CropWidth}x{retina.Best?.Score.CropHeight} score={retina.Best?.Score.Value:F0} " +
                $"text=\"{retina.Best?.Text}\" | same PNG @1x: reads={retina1x.Reads.Count} passedGate={retina1x.AnyPassedGate} escalated={retina1x.Escalated}");

            // ── 4. Credit accounting (smart tier): a backend cache hit costs 0 credits but still
            // refreshes the balance once.
            int spent = 0;
            // spent counts balance refreshes and keeps adding up through the later checks; only
            // the differences between snapshots are compared.
            relay.CreditsSpent += () => Interlocked.Increment(ref spent);
            // The stub reports a backend cache hit, which must cost 0 credits yet still trigger
            // one refresh.
            relay.TranslateForTest = (_, text, _, _) => Task.FromResult<(AiTranslationResult, MacBrowserRelayHandlers.BoxCache)>(
                (new AiTranslationResult("อรุณสวัสดิ์เพื่อน", true, null), MacBrowserRelayHandlers.BoxCache.Backend));
            var realReq = retinaReq with { BoxId = "p5-real-" + _marker, TranslationMode = "smart" };
            var real = await relay.OcrAsync(realReq, CancellationToken.None);
            // This snapshot is the baseline for the refresh deltas of the paid and again calls.
            int spentAfterBackendHit = spent;
            var realSession = relay.Sessions.GetActiveOrRecent(sessionKey);
            // The Vision read must contain "harb", and the response must be a cache hit costing 0
            // credits, with exactly one refresh and a Success session.
            Check(real.Ok && real.OriginalText.Contains("harb", StringComparison.OrdinalIgnoreCase)
                && real.CacheHit == true && (real.CreditsUsed ?? -1) == 0 && spentAfterBackendHit == 1 // balance refreshed
                && realSession?.Status == "Success" && !real.LowConfidence && !real.SuggestRedetect,
                "p5-ocr.vision-real-cache-hit",
                $"ok={real.Ok} original=\"{real.OriginalText}\" thai=\"{real.TranslatedText}\" cacheHit={real.CacheHit} credits={real.CreditsUsed} " +
                $"balanceRefreshes={spentAfterBackendHit} lowConfidence={real.LowConfidence} suggestRedetect={real.SuggestRedetect} session={realSession?.Status} " +
                "(smart tier, backend cache hit → cache_hit / 0 credits, balance still refreshed for the every-3rd-use credit)");

            // A different sentence, so the paid call cannot be served from the memory entry the
            // previous stage left.
            byte[] paidPng = RenderTextPng("The wind rose and the boats came back to the pier.",
                fontSize: 28, width: 960, height: 80);
            int stubCalls = 0;
            // This stub counts backend translate calls and reports a miss.
            relay.TranslateForTest = (_, _, _, _) =>
            { Interlocked.Increment(ref stubCalls); return Task.FromResult<(AiTranslationResult, MacBrowserRelayHandlers.BoxCache)>((new AiTranslationResult("ลมพัดแรงและเรือทุกลำกลับเข้าท่า", true, null), MacBrowserRelayHandlers.BoxCache.Miss)); };
            // req2 fixes the image for both calls, so only the BoxId differs between paid and
            // again.
            var req2 = retinaReq with { ImagePngBase64 = Convert.ToBase64String(paidPng), TranslationMode = "smart" };
            var paid = await relay.OcrAsync(req2 with { BoxId = "p5-paid-" + _marker }, CancellationToken.None);
            // The snapshots taken after the paid call let the check show that the repeat call
            // added no request and no refresh.
            int callsAfterPaid = stubCalls;
            int spentAfterPaid = spent;
            var again = await relay.OcrAsync(req2 with { BoxId = "p5-again-" + _marker }, CancellationToken.None);
            // The miss must cost 1 credit, make one backend call and one refresh. The repeat must
            // be a local memory hit with 0 credits, no further stub call and no further refresh.
            Check(paid.Ok && paid.CacheHit == false && paid.CreditsUsed == 1 && again.Ok
                && again.CacheHit == true && again.CreditsUsed == 0
                && stubCalls == callsAfterPaid && callsAfterPaid == 1 && (spentAfterPaid - spentAfterBackendHit) == 1 && spent == spentAfterPaid  // 1 backend call on miss, 0 on memory hit; balance refreshed on the miss only
                && new[] { paid, again }.All(r => !r.LowConfidence && !r.SuggestRedetect),
                "p5-ocr.credits-report",
                $"miss → cacheHit={paid.CacheHit} credits={paid.CreditsUsed} (smart = 1) refreshes+{spentAfterPaid - spentAfterBackendHit} | same box again → " +
                $"cacheHit={again.CacheHit} credits={again.CreditsUsed} requests={stubCalls} refreshes+{spent - spentAfterPaid} (local memory hit) | " +
                $"lowConfidence={paid.LowConfidence}/{again.LowConfidence} suggestRedetect={paid.SuggestRedetect}/{again.SuggestRedetect} | read=\"{paid.OriginalText}\"");

            // ── 5. Cleanup: remove the test sentences from the translation memory so production
            // data stays honest.
            string style = MacStyleProfiles.Load(_host.Settings.StyleId)?.Id is { Length: > 0 } sid ? sid : "general";
            // Empty texts are skipped, and any exception from the delete is swallowed so that
            // cleanup cannot fail the check run.
            foreach (var text in new[] { real.OriginalText, paid.OriginalText })
                try { if (text.Length > 0) MacIntegrationMemory.Get(_host.Logger.Info)?.Delete(style, text); } catch { }

            // ── 6. Server batch accounting mirrors the single-text update flow ─────────────────
            var hit = MacBrowserRelayHandlers.MapBatchRow(new CloudTranslationResult("a", "Hello", "สวัสดี", "openai", "hit", false), true);
            var l1 = MacBrowserRelayHandlers.MapBatchRow(new CloudTranslationResult("a", "Hello", "สวัสดี", "cache", "l1_hit", false), true);
            var miss = MacBrowserRelayHandlers.MapBatchRow(new CloudTranslationResult("a", "Hello", "สวัสดี", "openai", "none", false), true);
            var local = MacBrowserRelayHandlers.MapBatchRow(new CloudTranslationResult("a", "Cancel", "ยกเลิก", "local_dictionary", "local", false), true);
            // An "error:" provider prefix must become a failed result whose Error is the text
            // after the prefix.
            var credits = MacBrowserRelayHandlers.MapBatchRow(new CloudTranslationResult("a", "Hello", "Hello", "error:INSUFFICIENT_CREDITS", "none", false), true);
            // A "fallback" provider row must map to the FAIR_USE_LIMIT error.
            var quota = MacBrowserRelayHandlers.MapBatchRow(new CloudTranslationResult("a", "Hello", "Hello", "fallback", "none", false), true);
            bool batch = hit.Item2 == MacBrowserRelayHandlers.BoxCache.Backend && l1.Item2 == MacBrowserRelayHandlers.BoxCache.Backend
                         && miss.Item2 == MacBrowserRelayHandlers.BoxCache.Miss && miss.Item1.Success && local.Item2 == MacBrowserRelayHandlers.BoxCache.Local
                         && !credits.Item1.Success && credits.Item1.Error == "INSUFFICIENT_CREDITS" && quota.Item1.Error == "FAIR_USE_LIMIT";
            Check(batch, "p5-ocr.batch-row-map", $"hit={hit.Item2} l1_hit={l1.Item2} none={miss.Item2} dictionary={local.Item2} credits→{credits.Item1.Error} quotaHalt→{quota.Item1.Error}");
        }
        finally
        {
            (s.Debug.BrowserOcrPreprocessMode, s.OcrPerformanceMode, s.Debug.BrowserOcrLocalQuality) = saved;
        }
    }
}
