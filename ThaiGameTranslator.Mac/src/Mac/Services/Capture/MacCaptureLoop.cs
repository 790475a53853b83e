/*
 * Runs the capture-to-overlay cycle for one target. Each cycle takes text from run-scoped text
 * sources, the browser page, or a native capture plus OCR that accessibility text may correct,
 * then filters, language-detects and classifies the rows; a whole-window watch keeps only rows
 * that are stable across frames. TranslateBatchAsync resolves rows through session memory, the
 * dictionary, the cooldown and the LRU cache, then a backend lookup, and sends the rest to the
 * cloud in chunks. RunAsync arms run-scoped sources and repeats RunCycleAsync with one session map
 * until a cycle returns false or a stop is asked for, then ends the sources. Results reach the
 * owner only through the callbacks.
 */
using Avalonia;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Ocr.Models;
using ThaiGameTranslator.Ocr.Services;
using ThaiGameTranslator.Translate.Models;
using ThaiGameTranslator.Translate.Services;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.App.TextSources;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>
/// The macOS OCR → translate loop: captured regions are filtered and
/// normalized, optionally corrected by accessibility or page text, and the
/// stable ones are translated through local dictionary, caches, backend
/// lookup and batched cloud calls.
/// </summary>
public sealed class MacCaptureLoop
{
    /// <summary>
    /// Floor and ceiling for the pause between cycles: DelaySafe clamps any interval into 300..5000
    /// ms, and SafeInterval falls back to the floor when the interval provider throws.
    /// </summary>
    private const int MinIntervalMs = 300;
    private const int MaxIntervalMs = 5000;
    /// <summary>
    /// SendInChunksAsync sends the cloud items in groups of at most this many, so 12 items go out
    /// as requests of 5, 5 and 2.
    /// </summary>
    private const int MaxBatchSize = 5;
    /// <summary>
    /// After this many consecutive frames that the helper reports as unchanged, the next capture is
    /// forced to skip the digest check, so a frame is fully re-read at least once every 20 idle
    /// cycles.
    /// </summary>
    private const int MaxIdleSkips = 20;

    /// <summary>
    /// A selected game region whose whole round takes at least 20 000 ms gets the slow-round hint;
    /// it is also the default for SlowRoundThresholdMs.
    /// </summary>
    public const long RegionOcrSlowCloudHintThresholdMs = 20_000;

    /// <summary>
    /// Shown through the char_cap UX event when the GeneralFree profile drops a text for exceeding
    /// its character cap; paid modes use PaidTextTooLongMessage instead.
    /// </summary>
    public const string FreeTextTooLongMessage =
        "โหมดฟรีรองรับข้อความไม่เกิน 500 ตัวอักษรต่อครั้ง กรุณาเลือกกรอบให้เล็กลง หรือใช้เครดิตเพื่อแปลด้วยโหมดเร็ว/สมดุล/แม่นยำ";

    /// <summary>
    /// Supplies the common dictionary, the backend LookupAsync and the cloud TranslateBatchAsync
    /// used by TranslateBatchAsync.
    /// </summary>
    private readonly MacCaptureTranslation _translation;
    private readonly MacAppHost _host;
    private readonly Action<string> _log;
    /// <summary>
    /// Every row of every cycle is passed through this detector one at a time before
    /// classification; the default is a caching wrapper built by CreateLanguageDetector.
    /// </summary>
    public ILanguageDetectionService LanguageDetector { get; }
    private readonly OcrCandidateClassifier _classifier;
    private readonly TranslationCandidateFilter _candidateFilter;

    // Translation LRU shared across cycles, keyed by (target lang, source lang,
    // style, normalized text).
    private readonly TranslationLruCache _lruCache;

    // OCR language mode (next options + label).
    private readonly MacOcrLanguageState _language;

    /// <summary>
    /// Increments at the start of each RunCycleAsync and is never reset, so cycle numbers in the
    /// logs keep rising across runs of the same loop instance.
    /// </summary>
    private long _cycleCounter;
    /// <summary>
    /// Written by RequestGracefulStop from any thread and read by the RunAsync loop condition;
    /// volatile so the loop sees the write without a lock. RunAsync clears it on start.
    /// </summary>
    private volatile bool _gracefulStopRequested;
    private string? _gracefulStopReason;
    /// <summary>
    /// Number of overlay rows from the last completed cycle; OneShotMode ends the run as soon as it
    /// is above zero.
    /// </summary>
    private int _lastTranslatedCount;
    /// <summary>
    /// Digest of the last frame that was processed, sent as skipIfDigest so the helper can answer
    /// Unchanged instead of re-running OCR. It is null at run start, so the first capture is always
    /// read.
    /// </summary>
    private string? _lastDigest;
    /// <summary>
    /// Counts back-to-back Unchanged answers; it is reset by any changed frame and when it reaches
    /// MaxIdleSkips.
    /// </summary>
    private int _consecutiveIdleSkips;
    /// <summary>
    /// When set, the next OCR capture sends no digest and so cannot be skipped as unchanged. Only
    /// the OCR path clears it, so a cycle served by a text source leaves it pending for the next
    /// OCR cycle.
    /// </summary>
    private bool _forceRescan;
    /// <summary>
    /// True for a cycle whose rows came from the clipboard source; Snip and Plain then log only a
    /// character count instead of the text.
    /// </summary>
    private bool _redactCycleText;
    /// <summary>
    /// Created on first use and reused by every later text-source cycle.
    /// </summary>
    private CandidateTextRanker? _ranker;
    /// <summary>
    /// Makes the no-text-sources route decision appear in the log only once per loop instance.
    /// </summary>
    private bool _loggedNoTextSources;
    /// <summary>
    /// Set the first time the browser pre-route logs a disconnected trace; while the page stays
    /// disconnected the trace is not repeated.
    /// </summary>
    private bool _loggedBrowserPreRouteDisconnected;
    /// <summary>
    /// Together with _appTextQuietWindow, stops the accessibility source from being asked again for
    /// AppTextQuietMs after it gave nothing for that window. Only one window is remembered, so a
    /// different window id is queried at once.
    /// </summary>
    private long _appTextQuietUntil;
    private long _appTextQuietWindow;
    private const int AppTextQuietMs = 5000;
    /// <summary>
    /// Set when OCR read nothing and accessibility text supplied the rows; RunCycleAsync then
    /// reports the cycle source as AppText rather than OCR.
    /// </summary>
    private bool _appTextSuppliedCycle;
    /// <summary>
    /// An accessibility element may supply a row only when at least 98% of its box lies inside the
    /// capture, so elements mostly outside the capture are not projected onto it.
    /// </summary>
    internal const double AppTextSupplyInsideFraction = 0.98;
    /// <summary>
    /// Share of bigrams that OCR text and app text must have in common, on both sides, before
    /// TextsAgree lets app text replace OCR rows.
    /// </summary>
    internal const double AppTextAgreement = 0.7;

    /// <summary>
    /// Context hint sent with every cloud item of a manga cycle in place of the one
    /// InferContextHint would derive.
    /// </summary>
    internal const string MangaBubbleContextHint = "manga_dialogue_bubble";

    /// <summary>
    /// Message for a non-free mode whose character cap dropped text; the cap in the text is the
    /// profile's CharCap.
    /// </summary>
    public static string PaidTextTooLongMessage(int cap)
        => $"ข้อความยาวเกิน {cap} ตัวอักษรต่อครั้ง กรุณาแบ่งคำขอย่อยหรือใช้โหมด Document Translate";

    /// <summary>
    /// Convenience constructor: a fresh OCR language state and the detector chosen by
    /// CreateLanguageDetector.
    /// </summary>
    public MacCaptureLoop(MacAppHost host, MacCaptureTranslation translation,
        TranslationLruCache lruCache, Action<string> log)
        : this(host, translation, lruCache, new MacOcrLanguageState(log),
               CreateLanguageDetector(host), log) { }

    public MacCaptureLoop(MacAppHost host, MacCaptureTranslation translation,
        TranslationLruCache lruCache, MacOcrLanguageState language,
        ILanguageDetectionService languageDetector, Action<string> log)
    {
        // Field initializers such as _ocrNormalizer have already run when this body starts, so the
        // classifier below can be handed the normalizer.
        _host = host;
        _translation = translation;
        _lruCache = lruCache;
        _language = language;
        _log = log;
        LanguageDetector = languageDetector;
        var dict = translation.CommonDictionary;
        // The classifier lambdas are read on each decision: isDevContext sees
        // _categoryForClassifier, which RunCycleAsync sets every cycle before classifying, and the
        // dev-window switch is read live from settings.
        _classifier = new OcrCandidateClassifier(
            _ocrNormalizer,
            options: null,
            isCommonUiTerm: s => dict.TryLookup(s, out _),
            isDevContext: () => _categoryForClassifier is WindowCategory.Dev or WindowCategory.Terminal,
            allowDevContextTranslation: () => host.Settings.Debug.AllowDevWindowTranslation,
            null);
        _candidateFilter = new TranslationCandidateFilter(
            classifier: _classifier,
            detector: null);
    }

    public static ILanguageDetectionService CreateLanguageDetector(MacAppHost host)
    {
        // Any mode string other than "heuristic" (case-insensitive), including an empty one,
        // selects the fast detector.
        ILanguageDetectionService inner =
            !string.Equals(host.Settings.Debug.LanguageDetectorMode, "heuristic",
                StringComparison.OrdinalIgnoreCase)
                ? new FastGameLanguageDetector()
                : new HeuristicLanguageDetector(null);

        // Detection results are cached for up to 1024 entries, so text repeated over frames is not
        // detected again.
        return new CachingLanguageDetector(inner, capacity: 1024);
    }

    private readonly TextNormalizer _normalizer = new();
    private readonly OcrTextNormalizer _ocrNormalizer = new();
    /// <summary>
    /// A row counts as stable once seen in 2 of the last 3 frames.
    /// </summary>
    private readonly OcrStabilityTracker _stability = new(windowFrames: 3, requiredOccurrences: 2);
    /// <summary>
    /// Joins OCR fragments into lines; it runs only when a capture yields more than one row.
    /// </summary>
    private readonly OcrRegionMerger _merger = new(yBandFactor: 0.6, xGapFactor: 0.6);
    /// <summary>
    /// Keys are style plus normalized text; a text sent within the last 10 seconds without a cached
    /// result is left out of the cycle. RunCycleAsync resets the cooldown when the style or target
    /// language changes.
    /// </summary>
    private readonly OcrTranslateCooldown _cooldown = new(TimeSpan.FromSeconds(10));
    private readonly NaturalEnglishOcrCorrector _englishCorrector = new(null);
    private readonly OcrLexiconCorrector _lexiconCorrector = new(CloudGuardPolicy.DefaultTechnicalLexicon, true);
    /// <summary>
    /// Deadline, in Environment.TickCount64 milliseconds, before which a rectangle-plus-text key
    /// answered with provider "skip" is not sent again; the window is SkipBackoffWindow (15 s).
    /// </summary>
    private readonly Dictionary<string, long> _skipBackoffUntil = new(StringComparer.Ordinal);

    /// <summary>
    /// Settable so a caller can change the slow-round hint threshold that RunCycleAsync compares
    /// against.
    /// </summary>
    internal long SlowRoundThresholdMs { get; set; } = RegionOcrSlowCloudHintThresholdMs;

    /// <summary>
    /// Joined overlay texts of the last logged cycle; the overlay log line is written only when
    /// this changes.
    /// </summary>
    private string _lastSignature = string.Empty;
    /// <summary>
    /// Style id and target language of the previous cycle; a change clears the session map and the
    /// cooldown.
    /// </summary>
    private string? _cacheScope;
    /// <summary>
    /// Keeps the char-cap log line from repeating while the same texts are dropped under the same
    /// profile.
    /// </summary>
    private string _lastCapDropSignature = string.Empty;
    /// <summary>
    /// The char_cap UX event fires once per distinct message; it is never reset, so a repeat of the
    /// same message stays silent for the life of the loop.
    /// </summary>
    private string _capUxShownFor = string.Empty;
    /// <summary>
    /// Current window category read by the classifier's isDevContext lambda; written at the start
    /// of each cycle.
    /// </summary>
    private WindowCategory _categoryForClassifier = WindowCategory.Other;

    public long CycleCounter => _cycleCounter;
    public bool OneShotMode { get; set; }

    /// <summary>
    /// The reason is stored before the volatile flag is set, so a loop that sees the flag also sees
    /// the reason for its final log line. The current cycle finishes first; the loop exits at its
    /// next check.
    /// </summary>
    public void RequestGracefulStop(string reason)
    {
        _gracefulStopReason = reason;
        _gracefulStopRequested = true;
    }

    /// <summary>
    /// Makes the next OCR capture ignore the last digest, so the frame is read even if it has not
    /// changed.
    /// </summary>
    public void ForceFrameRescanNow(string? reason = null)
    {
        _forceRescan = true;
        _log("[mac-capture] OcrFrameChangeDetector: force reset reason=" + (reason ?? "force_rescan"));
    }

    /// <summary>
    /// Cloud Vision hint thresholds. Three rules OR'd together; any one triggers the hint:
    ///   1. avgConfidence &lt; CloudHintLowAvgConfidence
    ///   2. 0 &lt; maxConfidence &lt; CloudHintWeakBestConfidence (the strongest detection is also weak)
    ///   3. at least 2 Latin tokens and gibberishRatio ≥ CloudHintGibberishRatio
    /// </summary>
    private const double CloudHintLowAvgConfidence = 0.78;
    /// <summary>
    /// Together with the low-average threshold, a region whose best line confidence is also under
    /// 0.80 triggers the hint.
    /// </summary>
    private const double CloudHintWeakBestConfidence = 0.80;
    private const double CloudHintGibberishRatio = 0.5;

    public const string RegionOcrCloudVisionHintMessage =
        "OCR อาจอ่านไม่แม่น — ลองใช้ Cloud Vision เพื่อความแม่นยำที่สูงขึ้น";

    /// <summary>
    /// Only the game_selected_ocr mode qualifies; for example 20 000 ms returns true and 19 999 ms
    /// returns false. RunCycleAsync makes the same check with SlowRoundThresholdMs instead.
    /// </summary>
    public static bool ShouldRecommendCloudVisionForSlowRound(long roundElapsedMs, string mode)
    {
        if (!string.Equals(mode, "game_selected_ocr", StringComparison.Ordinal)) { return false; }
        return roundElapsedMs >= RegionOcrSlowCloudHintThresholdMs;
    }

    /// <summary>
    /// Pure function of the OCR'd regions: returns the cloud hint state as the
    /// (Active, Reason, AvgConfidence, MaxConfidence, GibberishRatio) tuple.
    /// An empty input collection returns inactive — the caller has nothing to grade.
    /// </summary>
    public static (bool Active, string Reason,
        double AvgConfidence, double MaxConfidence, double GibberishRatio)
        EvaluateRegionOcrCloudVisionHint(
            IReadOnlyList<(OcrTextRegion Region, string DedupKey, string NormalizedText)> stable)
    {
        // Nothing to grade means no hint, with zeros for all the numbers.
        if (stable is null || stable.Count == 0)
        {
            return (false, "no_stable", 0d, 0d, 0d);
        }
        double sum = 0d;
        double maxConf = 0d;
        int latinTokenCount = 0;
        int gibberishTokenCount = 0;
        foreach (var entry in stable)
        {
            var region = entry.Item1;
            sum += region.Confidence;
            // A region without a per-line maximum falls back to its overall confidence for the
            // best-confidence check.
            double lineMax = region.MaxLineConfidence > 0
                ? region.MaxLineConfidence
                : region.Confidence;
            if (lineMax > maxConf) { maxConf = lineMax; }
            CountGibberishTokens(region.Text, ref latinTokenCount, ref gibberishTokenCount);
        }
        // The average is over regions, not lines. The gibberish ratio is 0 when no token qualified
        // as Latin.
        double avgConf = sum / stable.Count;
        double gibberishRatio = latinTokenCount > 0
            ? (double)gibberishTokenCount / latinTokenCount
            : 0d;
        // Example: average 0.85, best 0.90, and three Latin tokens of which two are gibberish give
        // a ratio of 0.67, so only the gibberish rule fires and the reason is "high_gibberish". An
        // average of 0.70 with best 0.75 gives "low_avg_conf+weak_best_conf".
        bool lowAvgTrigger = avgConf < CloudHintLowAvgConfidence;
        // A best confidence of 0 means none was reported, so it cannot fire this rule on its own.
        bool weakMaxTrigger = maxConf > 0d && maxConf < CloudHintWeakBestConfidence;
        bool gibberishTrigger = latinTokenCount >= 2 && gibberishRatio >= CloudHintGibberishRatio;
        if (!(lowAvgTrigger || weakMaxTrigger || gibberishTrigger))
        {
            return (false, "ocr_quality_ok", avgConf, maxConf, gibberishRatio);
        }
        var reasons = new List<string>(3);
        if (lowAvgTrigger) { reasons.Add("low_avg_conf"); }
        if (weakMaxTrigger) { reasons.Add("weak_best_conf"); }
        if (gibberishTrigger) { reasons.Add("high_gibberish"); }
        return (true, string.Join("+", reasons), avgConf, maxConf, gibberishRatio);
    }

    /// <summary>
    /// Per-token gibberish classifier for the cloud hint. A Latin token (4+ ASCII letters)
    /// is counted as gibberish if it has no vowel at all OR has a consonant run of ≥ 4 in
    /// a row. Tokens containing any non-Latin letter (Thai, CJK) are skipped.
    /// </summary>
    private static void CountGibberishTokens(string text, ref int latinTokens, ref int gibberishTokens)
    {
        if (string.IsNullOrWhiteSpace(text)) { return; }
        // Splits on whitespace and common punctuation, so "hello,world" counts as two tokens;
        // empty pieces are dropped.
        var tokens = text.Split(new[]
        {
            ' ', '\t', '\r', '\n', '.', ',', '!', '?', ':', ';', '"', '\'', '(', ')',
            '[', ']', '/', '\\', '-', '—', '|',
        }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in tokens)
        {
            int alpha = 0;
            int vowels = 0;
            int maxRun = 0;
            int currentRun = 0;
            bool sawNonLatin = false;
            foreach (var c in raw)
            {
                // Only ASCII letters count. 'y' counts as a vowel here, so "rhythm" has one vowel
                // and a longest consonant run of 3 and is not gibberish, while "strngth" has no
                // vowel and is.
                char l = char.ToLowerInvariant(c);
                if (l is >= 'a' and <= 'z')
                {
                    alpha++;
                    bool isVowel = l is 'a' or 'e' or 'i' or 'o' or 'u' or 'y';
                    if (isVowel)
                    {
                        vowels++;
                        currentRun = 0;
                    }
                    else
                    {
                        currentRun++;
                        if (currentRun > maxRun) { maxRun = currentRun; }
                    }
                }
                else if (char.IsLetter(c))
                {
                    // Thai / CJK / etc — skip this token entirely.
                    sawNonLatin = true;
                    break;
                }
            }
            // Tokens holding any non-ASCII letter, and tokens with fewer than four ASCII letters,
            // are not counted at all; they change neither the numerator nor the denominator.
            if (sawNonLatin) { continue; }
            if (alpha < 4) { continue; }
            latinTokens++;
            // Gibberish wins when:
            //   (a) zero vowels — "TYT" / "QXN" / "DDDD"
            //   (b) consonant run ≥ 4 — "QQQQ" / "WRRR"
            bool noVowels = vowels == 0;
            bool hasConsonantRun = maxRun >= 4;
            if (noVowels || hasConsonantRun) { gibberishTokens++; }
        }
    }

    /// <summary>
    /// Maps Vision's raw per-region confidence (0..1) onto a piecewise-linear scale:
    ///   • raw ≥ 0.99 → 0.95
    ///   • raw 0.5..0.99 → 0.80 + (raw − 0.5) × 0.3
    ///   • raw 0.3..0.5 → 0.55 + (raw − 0.3) × 1.25
    ///   • raw 0..0.3 → max(0.05, raw × 1.8)
    ///   • raw ≤ 0 → 0
    /// </summary>
    public static double CalibrateVisionConfidence(double rawConfidence)
    {
        // Worked values: raw 0.7 gives 0.8 + 0.2 × 0.3 = 0.86; raw 0.4 gives 0.55 + 0.1 × 1.25 =
        // 0.675; raw 0.1 gives max(0.05, 0.18) = 0.18; raw 0.02 gives the 0.05 floor. The middle
        // segments meet at 0.80 when raw is 0.5. A NaN raw value fails every comparison and
        // returns 0.
        const double StrongCeiling = 0.95;
        if (rawConfidence >= 0.99d) { return StrongCeiling; }
        if (rawConfidence >= 0.5d) { return 0.8d + (rawConfidence - 0.5d) * 0.3d; }
        if (rawConfidence >= 0.3d) { return 0.55d + (rawConfidence - 0.3d) * 1.25d; }
        if (rawConfidence > 0d) { return Math.Max(0.05d, rawConfidence * 1.8d); }
        return 0d;
    }

    /// <summary>
    /// A null result or one with no regions gives an empty list; whitespace-only texts are dropped,
    /// and box sizes are rounded to whole pixels with a floor of 1 so a later rectangle is never
    /// empty.
    /// </summary>
    public static IReadOnlyList<OcrTextRegion> ToOcrRegions(NativeOcrResult? ocr)
    {
        if (ocr is null || ocr.Regions.Count == 0)
        {
            return Array.Empty<OcrTextRegion>();
        }
        var list = new List<OcrTextRegion>(ocr.Regions.Count);
        foreach (var region in ocr.Regions)
        {
            if (string.IsNullOrWhiteSpace(region.Text))
            {
                continue;
            }
            // The helper's OCR runs on the captured image, so its boxes are
            // already capture-local pixels; the calibrated per-region
            // confidence travels with each row.
            list.Add(new OcrTextRegion
            {
                Text = region.Text,
                X = (int)Math.Round(region.Box.X),
                Y = (int)Math.Round(region.Box.Y),
                Width = Math.Max(1, (int)Math.Round(region.Box.Width)),
                Height = Math.Max(1, (int)Math.Round(region.Box.Height)),
                Confidence = CalibrateVisionConfidence(region.Confidence),
            });
        }
        return list;
    }

    /// <summary>
    /// Asks the language state for this cycle's OCR options, passing whether the fast engine is
    /// configured.
    /// </summary>
    private NativeOcrOptions NextOcrOptions()
        => _language.NextOptions(UseFastEngine(_host));

    /// <summary>True when the configured OCR engine is "vision_fast".</summary>
    public static bool UseFastEngine(MacAppHost host)
        => string.Equals(host.Settings.Debug.OcrEngineMode, "vision_fast",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>The label of the language OCR is currently reading.</summary>
    public string ActiveOcrLanguageLabel => _language.Label;

    // Unit-test seam: lets fixtures inject a native capture response without
    // a Mac helper process. Production leaves this null.
    internal Func<
        NativeCaptureRequest,
        NativeOcrOptions,
        string?,
        CancellationToken,
        Task<NativeCaptureOcrResult>>? CaptureOcrForTest { get; set; }

    /// <summary>
    /// Arms each run-scoped source once per run so it can start watching the target process. A
    /// throwing TextSources provider arms nothing. A source whose BeginRun throws is logged and
    /// left out of the armed list, so EndRun is never called on it.
    /// </summary>
    private void ArmRunScopedSources(
        MacCaptureLoopInputs input,
        List<IRunScopedTextSource> armed)
    {
        IReadOnlyList<ITextSource>? sources;
        try { sources = input.TextSources?.Invoke(); }
        catch { return; }
        if (sources is null) { return; }

        foreach (var source in sources)
        {
            // The armed.Contains check keeps a source listed twice from being started twice.
            if (source is not IRunScopedTextSource runScoped
                || armed.Contains(runScoped)) { continue; }

            // The clipboard choice is a user setting read at arm time.
            if (source.Type == TextSourceType.Clipboard
                && input.UseClipboardProvider?.Invoke() == false)
            {
                continue;
            }

            try
            {
                runScoped.BeginRun(input.TargetPid);
                armed.Add(runScoped);
                _log($"[mac-capture] TextSource: armed {source.Type} for this run " +
                     $"targetPid={input.TargetPid}");
            }
            catch (Exception ex)
            {
                _log($"[mac-capture] TextSource: BeginRun threw {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Snip cuts log text to 80 characters; in a clipboard cycle it logs only the length instead.
    /// </summary>
    private string Snip(string text)
        => !_redactCycleText ? SnipForLog(text) : Redacted(text);

    /// <summary>
    /// Untrimmed text for log lines, unless the cycle is redacted, in which case only the length
    /// appears.
    /// </summary>
    private string Plain(string text)
    {
        if (!_redactCycleText)
        {
            return text ?? string.Empty;
        }
        return Redacted(text);
    }

    /// <summary>
    /// For example, a 12-character text becomes "&lt;clipboard 12 chars&gt;"; null counts as 0
    /// characters.
    /// </summary>
    private static string Redacted(string? text)
        => $"<clipboard {text?.Length ?? 0} chars>";

    /// <summary>
    /// Runs the text-source coordinator for the selected rectangle and turns its ranked candidates
    /// into capture-pixel OCR rows. It returns null when there are no sources, no usable rectangle
    /// or nothing ranked, and the caller then tries the browser page or OCR. Accessibility is
    /// excluded here because CorrectWithAppTextAsync uses it to correct OCR instead.
    /// </summary>
    private async Task<TextSourceCycle?> RunViaTextSourcesAsync(
        MacCaptureLoopInputs input,
        NativeCaptureRequest request,
        WindowCategory category,
        CancellationToken ct)
    {
        // Unlike the arm step, a missing clipboard setting counts as allowed here.
        bool useClipboard = input.UseClipboardProvider?.Invoke() ?? true;
        var armed = input.TextSources?.Invoke()?
            .Where(s =>
                s.Type != TextSourceType.UiAutomation
                && (useClipboard || s.Type != TextSourceType.Clipboard))
            .ToList();
        if (armed is null || armed.Count == 0)
        {
            if (!_loggedNoTextSources)
            {
                _loggedNoTextSources = true;
                _log("[mac-capture] " + SourceRouteLogFormatter.Format(
                    (int)_cycleCounter, SourceRouteDecisionBuilder.NoCoordinator()));
            }
            return null;
        }

        // A missing rectangle or one narrower or shorter than 1 point cannot be mapped to pixels,
        // so text sources are not used.
        if (request.Rect is not { } r
            || r.Width < 1 || r.Height < 1)
        {
            return null;
        }
        var frame = new Rect(r.X, r.Y, r.Width, r.Height);
        // Without a valid backing scale, 2.0 is assumed. A 400×300-point frame then maps to
        // 800×600 pixels.
        double scale = input.BackingScale > 0 ? input.BackingScale : 2.0;
        var geometry = new CaptureCycleGeometry(
            frame,
            scale,
            Math.Max(1, (int)Math.Round(frame.Width * scale)),
            Math.Max(1, (int)Math.Round(frame.Height * scale)));

        TextSourceContext context = new()
        {
            Category = category,
            TargetPid = input.TargetPid,
            WindowId = request.WindowId ?? 0,
            SelectedRegion = frame,
            IsWholeGamePatchMode = false,
            SkipAiOcr = true,
            RunStartedUtc = input.RunStartedUtc,
        };
        // The ranker is kept across cycles; the coordinator and router are rebuilt each cycle from
        // that cycle's source list.
        _ranker ??= new CandidateTextRanker(_classifier, null);

        // The coordinator's log lines are rewritten so any trailing text="..." shows only a
        // length: ` text="Hello"` becomes ` text=<5 chars>`.
        var coordinator = new TextSourceCoordinator(
            new TextSourceRouter(armed, _host.Logger),
            _ranker,
            msg => _log("[mac-capture] " + CoordinatorQuote.Replace(msg, m =>
                $" text=<{m.Groups[1].Length} chars>")));

        TextSourceCycleResult cycle;
        try
        {
            // Cancellation propagates to the run. Any other failure becomes an empty cycle, so the
            // caller falls back to the page or OCR.
            cycle = await coordinator.RunOnceAsync(context, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log($"[mac-capture] TextSourceCoordinator: threw " +
                 $"{ex.GetType().Name}: {ex.Message}");
            cycle = TextSourceCycleResult.Empty;
        }

        var decision = SourceRouteDecisionBuilder.FromCoordinator(cycle);
        // The source has already drawn its own translation; the empty row list together with the
        // flag tells RunCycleAsync to stop the cycle here.
        if (cycle.ReplacedDirectly)
        {
            _log("[mac-capture] " + SourceRouteLogFormatter.Format(
                (int)_cycleCounter, decision));
            return new TextSourceCycle(
                Array.Empty<OcrTextRegion>(),
                cycle.SelectedSource,
                true,
                geometry);
        }

        if (cycle.Rank is null || cycle.Rank.All.Count == 0)
        {
            // The common all_sources_empty outcome is logged only on the first cycle, so an idle
            // source does not fill the log every cycle.
            if (decision.Reason != "all_sources_empty"
                || _cycleCounter <= 1)
            {
                _log("[mac-capture] " + SourceRouteLogFormatter.Format(
                    (int)_cycleCounter, decision));
            }
            return null;
        }

        var rows = new List<OcrTextRegion>(cycle.Rank.All.Count);
        int kept = 0;
        int vetoed = 0;
        int synthesized = 0;
        foreach (var rc in cycle.Rank.All)
        {
            // Vetoed candidates are counted for the log but produce no row.
            if (rc.HasVeto)
            {
                vetoed++;
                continue;
            }
            int x, y, w, hPx;
            if (rc.Source.BoundingBox is { } box
                && box.Width > 0 && box.Height > 0)
            {
                // Clip to the selected region and convert global screen points
                // to the capture surface via THIS cycle's (origin, scale) pair.
                var globalBox = new Rect(box.X, box.Y, box.Width, box.Height);
                // The box is clipped to the selection and converted with this cycle's origin and
                // scale. Example: frame (100,100,400,300) at scale 2 and box (150,120,100,20) give
                // x=100, y=40, w=200, h=40. A box wholly outside the frame keeps its own size and
                // its offsets clamp at 0.
                var local = globalBox.Intersect(frame);
                if (local.Width <= 0 || local.Height <= 0)
                {
                    local = new Rect(box.X, box.Y, box.Width, box.Height);
                }
                x = Math.Max(0, (int)Math.Round((local.X - frame.X) * scale));
                y = Math.Max(0, (int)Math.Round((local.Y - frame.Y) * scale));
                w = Math.Max(1, (int)Math.Round(local.Width * scale));
                hPx = Math.Max(1, (int)Math.Round(local.Height * scale));
            }
            else
            {
                // Bbox-less source: synthesize a row near the visible bottom.
                int chromeH = Math.Max(60, geometry.PixelHeight / 6);
                x = 0;
                y = Math.Max(0, geometry.PixelHeight - chromeH);
                w = geometry.PixelWidth;
                hPx = chromeH;
                synthesized++;
            }

            // A source that reports no confidence is treated as 0.95, high enough for the later
            // quality checks.
            rows.Add(new OcrTextRegion
            {
                Text = rc.Source.Text,
                X = x,
                Y = y,
                Width = w,
                Height = hPx,
                Confidence = rc.Source.Confidence > 0 ? rc.Source.Confidence : 0.95,
            });
            kept++;
        }

        _log($"[mac-capture] TextSourceCoordinator: source={cycle.SelectedSource} " +
             $"kept={kept} vetoed={vetoed} " +
             $"synthesized_bbox={synthesized} " +
             $"score_best={cycle.Rank.Best?.Score:F2}");
        _log("[mac-capture] " + SourceRouteLogFormatter.Format(
            (int)_cycleCounter, decision with { Items = kept }));

        return new TextSourceCycle(rows, cycle.SelectedSource, false, geometry);
    }

    /// <summary>
    /// Tries the page's own text for a browser capture before falling back to OCR. A null DOM
    /// answer, from OcrOnly mode or from a failed query, counts as not connected. The pre-router
    /// makes the choice; rows are returned only when it picks the DOM and at least one usable block
    /// remains, otherwise null lets the caller capture.
    /// </summary>
    private async Task<IReadOnlyList<OcrTextRegion>?> TryBrowserPreRouteAsync(
        MacCaptureLoopInputs input,
        Func<Rect, CancellationToken,
            Task<BrowserRegionTextResult?>> readRegion,
        CaptureCycleGeometry geometry,
        CancellationToken ct)
    {
        var mode = input.BrowserTextModeProvider?.Invoke() ?? BrowserTextMode.Auto;
        // Dom/Auto: ask the page's own text first. Ocr: never ask DOM — the
        // router still runs for its trace.
        BrowserRegionTextResult? dom = null;
        if (mode != BrowserTextMode.OcrOnly)
        {
            try { dom = await readRegion(geometry.SourceGlobal, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log($"[mac-capture] BrowserDomTextSource: query threw " +
                     $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        bool connected = dom is not null;
        int blockCount = dom?.Blocks.Count ?? 0;
        var decision = BrowserSourcePreRouter.Decide(
            WindowCategory.Browser, mode,
            extensionConnected: connected, urlSupported: true,
            domBlockCount: blockCount,
            uiaAvailable: false,
            uiaBlockCount: 0, domQueryError: dom?.QueryError ?? false);

        // The per-cycle decision trace is logged every cycle while the page
        // exposes text; once disconnected, only the first time.
        if (connected || !_loggedBrowserPreRouteDisconnected)
        {
            // The flag is set only by a disconnected cycle, and it is never cleared.
            _loggedBrowserPreRouteDisconnected |= !connected;
            foreach (var line in BrowserSourcePreRouter.FormatTraceLines(
                decision, connected, uiaAttempted: false, domAttached: connected,
                uiaAttached: false))
            {
                _log($"[mac-capture] {line}");
            }
        }

        if (decision.Source != BrowserSourcePreRouter.SelectedSource.BrowserDom
            || dom is null)
        {
            return null;
        }

        _log($"[mac-capture] BrowserDomTextSource: blocks={dom.Blocks.Count} " +
             $"chars={dom.Blocks.Sum(b => b.Text.Length)} url={dom.Url}");
        var rows = DomBlocksToRegions(dom.Blocks, geometry);
        return rows.Count > 0 ? rows : null;
    }

    /// <summary>
    /// DOM blocks come back in screen points; lift them through the same
    /// geometry envelope region OCR rows use (points → backing pixels → capture
    /// local) so the overlay projection is one pipeline for both.
    /// </summary>
    internal static IReadOnlyList<OcrTextRegion> DomBlocksToRegions(
        IReadOnlyList<BrowserRegionTextBlock> blocks,
        CaptureCycleGeometry geometry)
    {
        // Scale falls back to 1 when it is not positive. A block with no size, or with no overlap
        // with the capture, is given the whole capture rectangle, so it becomes a full-frame row
        // at 0,0. Blocks without a confidence count as 1.0.
        var rows = new List<OcrTextRegion>(blocks.Count);
        var origin = geometry.SourceGlobal;
        double scale = geometry.Scale > 0 ? geometry.Scale : 1d;
        foreach (var block in blocks)
        {
            if (string.IsNullOrWhiteSpace(block.Text)) { continue; }
            var local = block.Global.Width > 0 && block.Global.Height > 0
                ? block.Global.Intersect(origin)
                : default;
            // Example: origin (100,50), scale 2 and block (120,60,50,10) give x=40, y=20, w=100,
            // h=20.
            if (local.Width <= 0 || local.Height <= 0) { local = origin; }
            rows.Add(new OcrTextRegion
            {
                Text = block.Text,
                X = Math.Max(0, (int)Math.Round((local.X - origin.X) * scale)),
                Y = Math.Max(0, (int)Math.Round((local.Y - origin.Y) * scale)),
                Width = Math.Max(1, (int)Math.Round(local.Width * scale)),
                Height = Math.Max(1, (int)Math.Round(local.Height * scale)),
                Confidence = block.Confidence > 0 ? block.Confidence : 1.0,
                MaxLineConfidence = block.Confidence > 0 ? block.Confidence : 1.0,
            });
        }
        return rows;
    }

    /// <summary>Test seam: <see cref="TryBrowserPreRouteAsync"/> bound to the
    /// input's region-text provider.</summary>
    internal Task<IReadOnlyList<OcrTextRegion>?> BrowserPreRouteForTestAsync(
        MacCaptureLoopInputs input, CaptureCycleGeometry geometry)
    {
        // Without a region-text provider there is nothing to query, so the result is null as for a
        // disconnected page.
        var read = input.BrowserRegionTextProvider;
        if (read is null) { return Task.FromResult<IReadOnlyList<OcrTextRegion>?>(null); }
        return TryBrowserPreRouteAsync(input, read, geometry, CancellationToken.None);
    }

    /// <summary>
    /// Formats a rectangle without decimals, for example "10,20 800x600".
    /// </summary>
    private static string MacScreensFormat(Rect r) =>
        $"{r.X:0},{r.Y:0} {r.Width:0}x{r.Height:0}";

    internal async Task<(IReadOnlyList<OcrTextRegion> Regions, TextSourceType? Source,
        bool ReplacedDirectly, CaptureCycleGeometry? Geometry)> TextSourcesOnceForTestAsync(
        MacCaptureLoopInputs input,
        NativeCaptureRequest request,
        WindowCategory category)
    {
        var cycle = await RunViaTextSourcesAsync(input, request, category, CancellationToken.None)
            .ConfigureAwait(false);
        // A null cycle maps to an empty row list with no source and no geometry.
        return cycle is null
            ? (Array.Empty<OcrTextRegion>(), null, false, null)
            : (cycle.Regions, cycle.Source, cycle.ReplacedDirectly, cycle.Geometry);
    }

    internal async Task<(IReadOnlyList<OcrTextRegion> OcrRows, IReadOnlyList<OcrTextRegion> Corrected)>
        AppTextOnceForTestAsync(
            MacCaptureLoopInputs input,
            NativeCaptureRequest request,
            WindowCategory category)
    {
        // Uses the real helper capture and OCR and the same line merge as a live cycle, then
        // returns the OCR rows and the corrected rows side by side.
        var result = await MacHelper.Shared.CaptureOcrAsync(
            request, NextOcrOptions(), null, CancellationToken.None).ConfigureAwait(false);
        var capture = result.Capture ?? throw new InvalidOperationException("no capture");
        var geometry = new CaptureCycleGeometry(
            new Rect(capture.Source.X, capture.Source.Y, capture.Source.Width, capture.Source.Height),
            capture.Scale <= 0 ? 1d : capture.Scale,
            capture.Width,
            capture.Height);
        var rows = ToOcrRegions(result.Ocr);
        if (rows.Count > 1)
        {
            rows = _merger.MergeIntoLines(rows);
        }
        // Clears the quiet window so this call always asks the accessibility source, even right
        // after an empty answer.
        _appTextQuietUntil = 0;
        var corrected = await CorrectWithAppTextAsync(
            input, request, category, geometry, rows, CancellationToken.None).ConfigureAwait(false);
        return (rows, corrected);
    }

    /// <summary>
    /// Accessibility text only corrects OCR rows (same area, agreeing text);
    /// when OCR read nothing it may supply rows fully inside the capture.
    /// Any failure keeps the OCR rows unchanged.
    /// </summary>
    private async Task<IReadOnlyList<OcrTextRegion>> CorrectWithAppTextAsync(
        MacCaptureLoopInputs input,
        NativeCaptureRequest request,
        WindowCategory category,
        CaptureCycleGeometry geometry,
        IReadOnlyList<OcrTextRegion> rows,
        CancellationToken ct)
    {
        // Game windows and an explicit "false" from the app-text setting keep OCR as read; a
        // missing setting allows correction.
        if (input.UseAppTextProvider?.Invoke() == false || category == WindowCategory.Game)
        {
            return rows;
        }
        // Accessibility lookups need a real window id and a capture of at least 1×1 point.
        long windowId = request.WindowId ?? 0;
        if (windowId <= 0 || geometry.SourceGlobal.Width < 1 || geometry.SourceGlobal.Height < 1)
        {
            return rows;
        }

        ITextSource? source;
        try
        {
            source = input.TextSources?.Invoke()?
                .FirstOrDefault(s => s.Type == TextSourceType.UiAutomation);
        }
        catch
        {
            return rows;
        }
        if (source is null || !source.IsAvailable)
        {
            return rows;
        }

        // TickCount64 is a monotonic millisecond counter, so the quiet window is not affected by
        // changes to the wall clock.
        long now = Environment.TickCount64;
        if (_appTextQuietWindow == windowId && now < _appTextQuietUntil)
        {
            return rows;
        }

        var context = new TextSourceContext
        {
            Category = category,
            TargetPid = input.TargetPid,
            WindowId = windowId,
            SelectedRegion = geometry.SourceGlobal,
            IsWholeGamePatchMode = false,
            SkipAiOcr = true,
            RunStartedUtc = input.RunStartedUtc,
        };
        // A source that declines the context leaves the rows unchanged and does not start a quiet
        // window.
        if (!source.CanProvide(context))
        {
            return rows;
        }

        var sw = Stopwatch.StartNew();
        IReadOnlyList<TextSourceResult> elements;
        try
        {
            elements = await source.ProvideAsync(context, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log($"[mac-capture] AppText: source threw {ex.GetType().Name}: {ex.Message} (OCR rows kept)");
            return rows;
        }

        // An empty answer quiets this window for 5 s: asked at tick 1000, it is not asked again
        // before 6000.
        if (elements.Count == 0)
        {
            _appTextQuietWindow = windowId;
            _appTextQuietUntil = now + AppTextQuietMs;
            return rows;
        }

        // Supplying is allowed only when OCR found nothing; a supply that yields no rows also
        // starts the quiet window.
        if (rows.Count == 0)
        {
            var supplied = SupplyFromAppText(elements, geometry);
            if (supplied.Count > 0)
            {
                _appTextSuppliedCycle = true;
                _log($"[mac-capture] AppText cycle={_cycleCounter} window={windowId} supplied rows={supplied.Count} " +
                     $"(OCR read nothing; source=UiAutomation priority=20) ms={sw.ElapsedMilliseconds}");
            }
            else
            {
                _appTextQuietWindow = windowId;
                _appTextQuietUntil = now + AppTextQuietMs;
            }
            return supplied;
        }

        var corrected = ApplyAppTextCorrections(rows, elements, geometry, out int replaced, out int used);
        _log($"[mac-capture] AppText cycle={_cycleCounter} window={windowId} elements={elements.Count} used={used} " +
             $"ocrRowsReplaced={replaced} rows={rows.Count}->{corrected.Count} ms={sw.ElapsedMilliseconds}");
        return corrected;
    }

    /// <summary>
    /// Turns accessibility elements that lie almost wholly inside the capture into rows at
    /// confidence 0.95, converted from global points to capture pixels and sorted top to bottom,
    /// then left to right. Elements with no box, an empty box or blank text are dropped.
    /// </summary>
    internal static IReadOnlyList<OcrTextRegion> SupplyFromAppText(
        IReadOnlyList<TextSourceResult> elements,
        CaptureCycleGeometry geometry)
    {
        var origin = geometry.SourceGlobal;
        double scale = geometry.Scale > 0 ? geometry.Scale : 1d;
        var rows = new List<(double Y, double X, OcrTextRegion Region)>();
        foreach (var element in elements)
        {
            if (element.BoundingBox is not { } box
                || box.Width <= 0 || box.Height <= 0
                || string.IsNullOrWhiteSpace(element.Text))
            {
                continue;
            }
            var global = new Rect(box.X, box.Y, box.Width, box.Height);
            if (MacAccessibilityTextSource.InsideFraction(global, origin) < AppTextSupplyInsideFraction)
            {
                continue;
            }
            rows.Add((global.Y, global.X, new OcrTextRegion
            {
                Text = element.Text.Trim(),
                X = Math.Max(0, (int)Math.Round((global.X - origin.X) * scale)),
                Y = Math.Max(0, (int)Math.Round((global.Y - origin.Y) * scale)),
                Width = Math.Max(1, (int)Math.Round(global.Width * scale)),
                Height = Math.Max(1, (int)Math.Round(global.Height * scale)),
                Confidence = 0.95,
                MaxLineConfidence = 0.95,
            }));
        }
        return rows.OrderBy(r => r.Y).ThenBy(r => r.X).Select(r => r.Region).ToList();
    }

    /// <summary>
    /// Replaces groups of OCR rows by accessibility elements that cover them and whose text agrees.
    /// Each element's box is moved into capture pixels and padded. A row matches when at least half
    /// of its own area falls inside that box. Rows taken by one element cannot match a later
    /// element, so earlier elements win. Unmatched rows pass through unchanged.
    /// </summary>
    internal static IReadOnlyList<OcrTextRegion> ApplyAppTextCorrections(
        IReadOnlyList<OcrTextRegion> rows,
        IReadOnlyList<TextSourceResult> elements,
        CaptureCycleGeometry geometry,
        out int replacedRows,
        out int usedElements)
    {
        replacedRows = 0;
        usedElements = 0;
        if (rows.Count == 0 || elements.Count == 0)
        {
            return rows;
        }

        double scale = geometry.Scale > 0 ? geometry.Scale : 1d;
        // The padding is 3 points on each side: 6 pixels at scale 2.
        double pad = 3d * scale;
        var consumed = new bool[rows.Count];
        var replacements = new Dictionary<int, OcrTextRegion>();

        foreach (var element in elements)
        {
            if (element.BoundingBox is not { } box
                || box.Width <= 0 || box.Height <= 0
                || string.IsNullOrWhiteSpace(element.Text))
            {
                continue;
            }

            var local = new Rect(
                (box.X - geometry.SourceGlobal.X) * scale - pad,
                (box.Y - geometry.SourceGlobal.Y) * scale - pad,
                box.Width * scale + 2d * pad,
                box.Height * scale + 2d * pad);

            var matched = new List<int>();
            for (int i = 0; i < rows.Count; i++)
            {
                if (consumed[i] || rows[i].Width <= 0 || rows[i].Height <= 0) { continue; }
                var rowRect = new Rect(rows[i].X, rows[i].Y, rows[i].Width, rows[i].Height);
                var overlap = rowRect.Intersect(local);
                // Example: a 100×20 row (area 2000) with a 60×20 overlap (1200) matches; a 40×20
                // overlap (800) does not.
                if (overlap.Width > 0 && overlap.Height > 0
                    && overlap.Width * overlap.Height >= 0.5 * rowRect.Width * rowRect.Height)
                {
                    matched.Add(i);
                }
            }
            if (matched.Count == 0) { continue; }

            var ordered = matched.OrderBy(i => rows[i].Y).ThenBy(i => rows[i].X).ToList();
            // The matched rows' texts are joined in reading order before comparing, so an element
            // that spans two OCR lines can still agree with both.
            if (!TextsAgree(string.Join(" ", ordered.Select(i => rows[i].Text)), element.Text))
            {
                continue;
            }

            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxRight = int.MinValue;
            int maxBottom = int.MinValue;
            double bestConfidence = 0d;
            double bestLineConfidence = 0d;
            foreach (int i in matched)
            {
                consumed[i] = true;
                var row = rows[i];
                minX = Math.Min(minX, row.X);
                minY = Math.Min(minY, row.Y);
                maxRight = Math.Max(maxRight, row.X + row.Width);
                maxBottom = Math.Max(maxBottom, row.Y + row.Height);
                bestConfidence = Math.Max(bestConfidence, row.Confidence);
                bestLineConfidence = Math.Max(bestLineConfidence, Math.Max(row.MaxLineConfidence, row.Confidence));
            }
            // The replacement covers the union of the matched rows and sits at the lowest matched
            // index, so it takes the place of the first of its rows. Its confidence is raised to
            // at least 0.95.
            replacements[matched.Min()] = new OcrTextRegion
            {
                Text = element.Text.Trim(),
                X = minX,
                Y = minY,
                Width = maxRight - minX,
                Height = maxBottom - minY,
                Confidence = Math.Max(0.95, bestConfidence),
                MaxLineConfidence = Math.Max(0.95, bestLineConfidence),
            };
            replacedRows += matched.Count;
            usedElements++;
        }

        if (usedElements == 0)
        {
            return rows;
        }

        var result = new List<OcrTextRegion>(rows.Count);
        // Rows are rebuilt in the original order: replacements are placed at their index, and the
        // other consumed rows are dropped.
        for (int i = 0; i < rows.Count; i++)
        {
            if (replacements.TryGetValue(i, out var replacement))
            {
                result.Add(replacement);
            }
            else if (!consumed[i])
            {
                result.Add(rows[i]);
            }
        }
        return result;
    }

    /// <summary>
    /// Character-bigram agreement between OCR text and app text (letters and
    /// digits only, lower-cased). Very short texts must match exactly.
    /// </summary>
    internal static bool TextsAgree(string ocrText, string appText)
    {
        // Compares letters and digits only, lower-cased. Empty text never agrees, and texts
        // shorter than 3 characters must be equal.
        string a = NormalizeForAgreement(ocrText);
        string b = NormalizeForAgreement(appText);
        if (a.Length == 0 || b.Length == 0)
        {
            return false;
        }
        if (a.Length < 3 || b.Length < 3)
        {
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        var bigrams = new Dictionary<int, int>();
        for (int i = 0; i < a.Length - 1; i++)
        {
            // Each bigram is packed into one int with the first char in the high 16 bits, so
            // distinct char pairs never share a key. The counts make a repeated bigram match only
            // as often as it occurs in the OCR text.
            int key = a[i] << 16 | a[i + 1];
            bigrams[key] = bigrams.TryGetValue(key, out int count) ? count + 1 : 1;
        }

        int shared = 0;
        for (int i = 0; i < b.Length - 1; i++)
        {
            int key = b[i] << 16 | b[i + 1];
            if (bigrams.TryGetValue(key, out int count) && count > 0)
            {
                bigrams[key] = count - 1;
                shared++;
            }
        }
        // Example: "helloworld" and "helloworid" each have 9 bigrams and share 7; 7 ≥ 0.7 × 9 =
        // 6.3 on both sides, so they agree.
        return shared >= AppTextAgreement * (a.Length - 1)
            && shared >= AppTextAgreement * (b.Length - 1);
    }

    /// <summary>
    /// No selection gives null. Manga wins over category; otherwise browsers get
    /// browser_selected_ocr and every other category game_selected_ocr, the only mode that receives
    /// the cloud-OCR hints.
    /// </summary>
    internal static string? SelectedRegionPathMode(bool selectedActive, WindowCategory category, bool manga = false)
    {
        if (!selectedActive)
        {
            return null;
        }
        if (manga)
        {
            return "manga_ocr";
        }
        return category != WindowCategory.Browser ? "game_selected_ocr" : "browser_selected_ocr";
    }

    /// <summary>
    /// Manga mode needs an active selection in a browser and a provider that returns true; a
    /// throwing provider counts as off.
    /// </summary>
    private static bool IsMangaSelectedRegionMode(MacCaptureLoopInputs input, bool selectedActive, WindowCategory category)
    {
        if (!selectedActive || category != WindowCategory.Browser || input.MangaRegionProvider is not { } provider)
        {
            return false;
        }
        try
        {
            return provider();
        }
        catch
        {
            return false;
        }
    }

    private List<(OcrTextRegion Region, string DedupKey, string Normalized)> GroupMangaBubbles(
        List<(OcrTextRegion Region, string DedupKey, string Normalized)> stable,
        Dictionary<string, LanguageDetectionResult> langByText,
        string styleId,
        string targetLang)
    {
        // Logs each composed bubble, with text passed through Snip so clipboard text stays
        // redacted, plus the totals.
        var bubbles = ComposeMangaBubbles(stable, langByText, styleId, targetLang,
            out int groupCount, out int sourceRows);
        for (int i = 0; i < bubbles.Count; i++)
        {
            var bubble = bubbles[i];
            _log($"[mac-capture] MangaBubbleComposer: bubble={i} clientId=manga_bubble_{i:D2} composedLen={bubble.Normalized.Length} " +
                 $"unionRect=({bubble.Region.X},{bubble.Region.Y} {bubble.Region.Width}x{bubble.Region.Height}) text=\"{Snip(bubble.Normalized)}\"");
        }
        _log($"[mac-capture] MangaBubbleComposer: bubbleItems={bubbles.Count} sourceRows={sourceRows}");
        _log($"[mac-capture] MangaBubbleGrouper: cycleRows={stable.Count} bubbles={groupCount}");
        _log($"[mac-capture] [region-ocr-translate] path_select stable={stable.Count} mode=manga_ocr_grouped items={bubbles.Count}");
        return bubbles;
    }

    /// <summary>
    /// Groups the stable rows into bubbles and composes each bubble's text. Group rows are matched
    /// back to their entries by reference, so the grouper must return the same row instances; rows
    /// not found, and groups that compose to empty text, are dropped. Each bubble's rectangle is
    /// the group union and its confidence is the members' average.
    /// </summary>
    internal static List<(OcrTextRegion Region, string DedupKey, string Normalized)> ComposeMangaBubbles(
        IReadOnlyList<(OcrTextRegion Region, string DedupKey, string Normalized)> stable,
        Dictionary<string, LanguageDetectionResult> langByText,
        string styleId,
        string targetLang,
        out int groupCount,
        out int sourceRows)
    {
        var groups = MangaBubbleGrouper.Group(stable.Select(s => s.Region).ToList(), 1.5);
        groupCount = groups.Count;
        sourceRows = 0;
        var bubbles = new List<(OcrTextRegion Region, string DedupKey, string Normalized)>(groups.Count);
        foreach (var group in groups)
        {
            var members = new List<(OcrTextRegion Region, string DedupKey, string Normalized)>(group.Rows.Count);
            foreach (var row in group.Rows)
            {
                foreach (var entry in stable)
                {
                    if (ReferenceEquals(entry.Region, row))
                    {
                        members.Add(entry);
                        break;
                    }
                }
            }
            if (members.Count == 0) { continue; }

            var composition = MangaBubbleComposer.Compose(members.Select(r => r.Normalized).ToList());
            if (string.IsNullOrEmpty(composition.ComposedText)) { continue; }

            var region = new OcrTextRegion
            {
                Text = composition.ComposedText,
                X = group.UnionMinX,
                Y = group.UnionMinY,
                Width = group.UnionWidth,
                Height = group.UnionHeight,
                Confidence = members.Average(r => r.Region.Confidence),
            };
            // The composed text takes the first member's language result, so the language-keyed
            // cache lookups and the cloud item see the same language as that row; a row with no
            // detection gives "und".
            langByText.TryGetValue(members[0].Normalized, out var lang);
            langByText[composition.ComposedText] = lang!;
            string key = TranslationCacheKey.Build(targetLang, lang?.LanguageCode ?? "und", styleId,
                composition.ComposedText).Key;
            bubbles.Add((region, key, composition.ComposedText));
            sourceRows += members.Count;
        }
        return bubbles;
    }

    /// <summary>
    /// Translates one cycle's rows. Local sources are tried in order: session map, common
    /// dictionary (Thai only), cooldown (Thai only) and the LRU cache. What is left is grouped by
    /// text, limited by call count and character cap, screened for low quality, checked against the
    /// backend lookup, and then sent to the cloud. Overlay and debug slots are indexed like the
    /// input, so output keeps input order with empty slots removed.
    /// </summary>
    private async Task<BatchOutcome> TranslateBatchAsync(
        List<(OcrTextRegion Region, string DedupKey, string Normalized)> filtered,
        Dictionary<string, string> prevByText,
        string styleId,
        string targetLang,
        TranslationModeProfile profile,
        Dictionary<string, LanguageDetectionResult> langByText,
        WindowCategory category,
        MacCaptureLoopCallbacks cb,
        CancellationToken ct,
        string? contextHint = null)
    {
        var overlay = new TranslatedRegion?[filtered.Count];
        var debug = new TranslatedOcrRegion?[filtered.Count];
        // Session-map updates for the caller to merge into prev. An empty value means the text
        // failed or was cut off and will not be sent again while the entry stays.
        var newPrev = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var indicesByText = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        int localHits = 0;
        bool thaiTarget = targetLang == "th";

        // Local passes first: session memory, common dictionary, cooldown, LRU.
        for (int i = 0; i < filtered.Count; i++)
        {
            var (region, key, normalized) = filtered[i];
            // A key already in the session map never reaches the cloud again in this run. A
            // non-empty value is shown; an empty one shows nothing and adds no debug row.
            if (prevByText.TryGetValue(key, out var prev))
            {
                newPrev[key] = prev;
                if (!string.IsNullOrEmpty(prev))
                {
                    overlay[i] = new TranslatedRegion(region, prev);
                    debug[i] = BuildLocalDebugRow(region, normalized, prev, styleId,
                        TranslationSource.Cache, "LocalMemory", "session", "session");
                    localHits++;
                }
            }
            else if (thaiTarget && _translation.CommonDictionary.TryLookup(normalized, out var dictThai)
                && !string.IsNullOrEmpty(dictThai))
            {
                newPrev[key] = dictThai;
                _cooldown.RecordResult(styleId, normalized, dictThai);
                overlay[i] = new TranslatedRegion(region, dictThai);
                debug[i] = BuildLocalDebugRow(region, normalized, dictThai, styleId,
                    TranslationSource.LocalDictionary, "LocalDictionary", "local_dictionary", "local");
                localHits++;
            }
            else if (thaiTarget && _cooldown.TryGetCachedThai(styleId, normalized, out var cooled))
            {
                newPrev[key] = cooled;
                overlay[i] = new TranslatedRegion(region, cooled);
                debug[i] = BuildLocalDebugRow(region, normalized, cooled, styleId,
                    TranslationSource.Cache, "LocalMemory", "cooldown", "cooldown");
                localHits++;
            }
            else
            {
                // The LRU key includes target language, detected language, style and text, so the
                // cache needs no clearing when the style or language changes.
                langByText.TryGetValue(normalized, out var lang);
                var cacheKey = new TranslationCacheKey(targetLang, lang?.LanguageCode ?? "und", styleId, normalized);
                if (_lruCache.TryGet(in cacheKey, out var cachedText) && !string.IsNullOrEmpty(cachedText))
                {
                    newPrev[key] = cachedText;
                    _cooldown.RecordResult(styleId, normalized, cachedText);
                    overlay[i] = new TranslatedRegion(region, cachedText);
                    debug[i] = BuildLocalDebugRow(region, normalized, cachedText, styleId,
                        TranslationSource.Cache, "LRUCache", "lru", "lru");
                    localHits++;
                    _log($"[mac-capture] LRUCacheHit: key={cacheKey} (hits={_lruCache.HitCount} misses={_lruCache.MissCount})");
                }
                else if (!_cooldown.IsOnCooldown(styleId, normalized))
                {
                    // Example key: "10x20+300x40|hello". The same text at another position is not
                    // held back.
                    string backoffKey = $"{region.X}x{region.Y}+{region.Width}x{region.Height}|{normalized}";
                    if (!_skipBackoffUntil.TryGetValue(backoffKey, out long until)
                        || Environment.TickCount64 >= until)
                    {
                        // Rows with the same normalized text share a single cloud item; every
                        // index receives the result.
                        if (!indicesByText.TryGetValue(normalized, out var indices))
                        {
                            indices = new List<int>();
                            indicesByText[normalized] = indices;
                        }
                        indices.Add(i);
                    }
                }
            }
        }

        if (indicesByText.Count == 0)
        {
            return new BatchOutcome(BuildList(overlay), BuildDebugList(debug), newPrev, localHits, 0, 0, null);
        }

        // Per-cycle call limit and per-mode character cap.
        var uniqueTexts = indicesByText.Keys.ToList();
        // At least one text is sent per cycle. The limit counts texts, not requests, and the cap
        // counts characters over all sent texts. Example with cap 500 and texts of 300, 250 and
        // 150: the first is sent, the second is dropped (550 > 500) and the third still fits
        // (450).
        int callLimit = Math.Max(1, _host.Settings.CloudCallLimitPerCycle);
        var toSend = new List<string>();
        var skipped = new List<(string Text, string Reason)>();
        int charCap = profile.CharCap > 0 ? profile.CharCap : int.MaxValue;
        int sentChars = 0;
        foreach (var text in uniqueTexts)
        {
            if (toSend.Count >= callLimit)
            {
                skipped.Add((text, "CloudLimitSkipped"));
            }
            else if (sentChars + text.Length > charCap)
            {
                skipped.Add((text, "CharCapSkipped"));
            }
            else
            {
                sentChars += text.Length;
                toSend.Add(text);
            }
        }

        var capDropped = skipped.Where(k => k.Reason == "CharCapSkipped").Select(k => k.Text).ToList();
        string? capMessage = null;
        if (capDropped.Count > 0)
        {
            capMessage = profile.Mode == TranslationMode.GeneralFree
                ? FreeTextTooLongMessage
                : PaidTextTooLongMessage(profile.CharCap);
            // The log line is written only when the set of dropped texts or the profile changes,
            // so a long text that is dropped every cycle logs once.
            string dropSignature = profile.Id + "|" + string.Join("\u0001", capDropped);
            if (dropSignature != _lastCapDropSignature)
            {
                _lastCapDropSignature = dropSignature;
                _log($"[mac-capture] CharCap: mode={profile.Id} cap={profile.CharCap} sent={sentChars} " +
                     $"dropped_texts={capDropped.Count} dropped_chars={capDropped.Sum(k => k.Length)} action=not_sent_retry_next_pass");
            }
        }

        // Texts over the call limit get an empty session value and stop being retried; texts over
        // the char cap get no session entry and are tried again next pass. Both get an error debug
        // row and no overlay.
        foreach (var (text, reason) in skipped)
        {
            foreach (int idx in indicesByText[text])
            {
                var (region, key, normalized) = filtered[idx];
                if (reason != "CharCapSkipped")
                {
                    newPrev[key] = string.Empty;
                }
                debug[idx] = ErrorRow(region, normalized, styleId, reason,
                    reason == "CharCapSkipped" ? "char_cap_skipped" : "cloud_limit_skipped");
            }
        }

        if (toSend.Count == 0)
        {
            return new BatchOutcome(BuildList(overlay), BuildDebugList(debug), newPrev, localHits, 0,
                skipped.Count, null, capMessage);
        }

        bool isGame = category == WindowCategory.Game;
        var items = new List<CloudTranslationItem>(toSend.Count);
        var itemTexts = new List<string>(toSend.Count);
        foreach (var text in toSend)
        {
            langByText.TryGetValue(text, out var lang);
            var first = filtered[indicesByText[text][0]].Region;
            // A low-quality row keeps its previous session value (or an empty one), so it shows
            // nothing and, when empty, is not tried again. The debug row records the rejection.
            if (IsLowQualityOcrForRealtime(text, first.Confidence))
            {
                _log($"[mac-capture] [ocr-quality] reject text=\"{Plain(text)}\" reason=low_confidence_single_token " +
                     $"chars={text.Length} confidence={first.Confidence:F2}");
                foreach (int idx in indicesByText[text])
                {
                    var (region, key, normalized) = filtered[idx];
                    newPrev[key] = prevByText.GetValueOrDefault(key, string.Empty);
                    debug[idx] = new TranslatedOcrRegion
                    {
                        OriginalText = region.Text,
                        NormalizedText = normalized,
                        SourceText = region.Text,
                        TranslatedText = newPrev[key] ?? string.Empty,
                        X = region.X,
                        Y = region.Y,
                        Width = region.Width,
                        Height = region.Height,
                        Confidence = region.Confidence,
                        TranslationSource = TranslationSource.Cache,
                        StyleId = styleId,
                        IsSkipped = true,
                        SkipReason = "ocr_quality_low",
                        ProviderLabel = "LowQualityOcr",
                        Provider = "low_quality_ocr_preserved",
                        Cache = "none",
                    };
                }
                continue;
            }

            // Client ids follow the position in items ("u-0", "u-1", ...), and the result loop
            // below maps results back by that same index.
            items.Add(new CloudTranslationItem(
                $"u-{items.Count}",
                text,
                text,
                lang?.LanguageCode,
                lang?.Confidence,
                lang?.IsAmbiguous,
                isGame ? "game_region_ocr" : "ocr",
                first.Confidence > 0 ? first.Confidence : (double?)null,
                true,
                null,
                contextHint ?? InferContextHint(text)));
            itemTexts.Add(text);
        }

        if (items.Count == 0)
        {
            return new BatchOutcome(BuildList(overlay), BuildDebugList(debug), newPrev, localHits, 0,
                skipped.Count, null, capMessage);
        }

        // Backend lookup: cached server translations avoid a /translate/batch call.
        try
        {
            // Server-cached translations spare a cloud call. Hits are applied like cloud results.
            // Misses are renumbered from "u-0" so their ids still line up with itemTexts for the
            // result loop.
            var lookups = await _translation.LookupAsync(items, styleId, targetLang, ct).ConfigureAwait(false);
            if (lookups is { Count: > 0 })
            {
                var hits = lookups
                    .Where(r => r.Hit && !string.IsNullOrEmpty(r.TranslatedText))
                    .ToDictionary(r => r.ClientId, StringComparer.Ordinal);
                if (hits.Count > 0)
                {
                    var missItems = new List<CloudTranslationItem>();
                    var missTexts = new List<string>();
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (!hits.TryGetValue(items[i].ClientId, out var hit))
                        {
                            missItems.Add(items[i] with { ClientId = $"u-{missItems.Count}" });
                            missTexts.Add(itemTexts[i]);
                            continue;
                        }
                        foreach (int idx in indicesByText[itemTexts[i]])
                        {
                            var (region, key, normalized) = filtered[idx];
                            string thai = hit.TranslatedText;
                            newPrev[key] = thai;
                            _cooldown.RecordResult(styleId, normalized, thai);
                            // Only results the insert policy accepts for this OCR confidence go
                            // into the LRU; the session map and cooldown take every result.
                            if (TranslationCacheInsertPolicy.ShouldInsert(region.Confidence, thai))
                            {
                                var cacheKey = new TranslationCacheKey(targetLang, hit.SourceLang ?? "und", styleId, normalized);
                                _lruCache.Set(in cacheKey, thai);
                            }
                            overlay[idx] = new TranslatedRegion(region, thai);
                            debug[idx] = BuildLocalDebugRow(region, normalized, thai, styleId,
                                TranslationSource.Cache, "BackendLookup", hit.HitSource ?? "backend_lookup", "backend");
                            localHits++;
                        }
                    }
                    _log($"[mac-capture] BackendLookupHits: cycle={_cycleCounter} hit={hits.Count} miss={missItems.Count} totalSent={items.Count}");
                    items = missItems;
                    itemTexts = missTexts;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log($"[mac-capture] BackendLookup: failed {ex.GetType().Name}: {ex.Message} — falling through to /translate/batch");
        }

        if (items.Count == 0)
        {
            return new BatchOutcome(BuildList(overlay), BuildDebugList(debug), newPrev, localHits, 0,
                skipped.Count, null, capMessage);
        }

        // Marked as sent before the call so the cooldown covers these texts even if the call
        // fails.
        foreach (var text in itemTexts)
        {
            _cooldown.NotifySent(styleId, text);
        }
        // Callback failures are swallowed so a broken UI handler cannot abort the batch.
        try { cb.OnQueue?.Invoke(items.Count); } catch { }

        IReadOnlyList<CloudTranslationResult> results;
        try
        {
            results = await SendInChunksAsync(items, styleId, targetLang, ct).ConfigureAwait(false);
            try { cb.OnCloudCall?.Invoke(); } catch { }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log("[mac-capture] CloudTranslate: batch failed " + ex.GetType().Name + ": " + ex.Message);
            // If the batch throws, the source text itself becomes the session value, so later
            // cycles in this run show it through the session-map branch without calling again.
            foreach (var text in itemTexts)
            {
                foreach (int idx in indicesByText[text])
                {
                    var (region, key, normalized) = filtered[idx];
                    newPrev[key] = region.Text;
                    debug[idx] = ErrorRow(region, normalized, styleId, "Fallback", "fallback");
                }
            }
            return new BatchOutcome(BuildList(overlay), BuildDebugList(debug), newPrev, localHits, itemTexts.Count,
                skipped.Count, null, capMessage);
        }

        CreditGateErrorDecision? creditGate = null;
        // Only the first result per client id is used; an item with no result counts as failed.
        var byClientId = results
            .GroupBy(r => r.ClientId)
            .ToDictionary(g => g.Key, g => g.First());
        for (int i = 0; i < itemTexts.Count; i++)
        {
            string text = itemTexts[i];
            byClientId.TryGetValue($"u-{i}", out var result);
            string label = OcrTranslationPipeline.MapProviderLabel(result?.Provider);
            var source = OcrTranslationPipeline.MapSource(result?.Provider, result?.Cache);
            bool failed = result is null
                || OcrTranslationPipeline.IsInvalidProvider(result.Provider)
                || result.Provider.StartsWith("error:", StringComparison.Ordinal);
            if (!failed)
            {
                failed = result!.Provider is "timeout" or "fallback" or "missing" or "rate_limited";
            }

            // Only the first error-prefixed provider is passed to the dispatcher. A recognised
            // credit-gate error is returned, and RunCycleAsync then calls OnCreditGate and ends
            // the run.
            if (result is not null
                && result.Provider.StartsWith("error:", StringComparison.Ordinal)
                && creditGate is null)
            {
                var gate = CreditGateErrorDispatcher.Dispatch(result.Provider.Substring("error:".Length), null, null);
                if (gate.IsRecognisedCreditGateError)
                {
                    creditGate = gate;
                }
            }

            // Provider "skip" holds back the same text at the same rectangle for 15 s, whatever
            // happens to the row below.
            if (result is not null && result.Provider == "skip")
            {
                var first = filtered[indicesByText[text][0]].Region;
                _skipBackoffUntil[$"{first.X}x{first.Y}+{first.Width}x{first.Height}|{text}"] =
                    Environment.TickCount64 + (long)SkipBackoffWindow.TotalMilliseconds;
            }

            foreach (int idx in indicesByText[text])
            {
                var (region, key, normalized) = filtered[idx];
                if (failed)
                {
                    // A failure with a transient provider (timeout, rate limit, fallback, missing,
                    // error:, or no result) leaves no session entry, so the text is retried once
                    // the cooldown allows; any other failure stores an empty value and is not
                    // retried.
                    if (!IsTransientProvider(result?.Provider))
                    {
                        newPrev[key] = string.Empty;
                    }
                    debug[idx] = new TranslatedOcrRegion
                    {
                        OriginalText = region.Text,
                        NormalizedText = normalized,
                        SourceText = region.Text,
                        TranslatedText = "-",
                        X = region.X,
                        Y = region.Y,
                        Width = region.Width,
                        Height = region.Height,
                        Confidence = region.Confidence,
                        TranslationSource = source,
                        StyleId = styleId,
                        IsSkipped = false,
                        SkipReason = string.Empty,
                        ProviderLabel = string.IsNullOrEmpty(label) ? "Error" : label,
                        Provider = result?.Provider ?? string.Empty,
                        Cache = result?.Cache ?? string.Empty,
                    };
                }
                else
                {
                    string thai = result!.TranslatedText;
                    newPrev[key] = thai;
                    _cooldown.RecordResult(styleId, normalized, thai);
                    if (TranslationCacheInsertPolicy.ShouldInsert(region.Confidence, thai))
                    {
                        langByText.TryGetValue(normalized, out var lang);
                        var cacheKey = new TranslationCacheKey(targetLang, lang?.LanguageCode ?? "und", styleId, normalized);
                        _lruCache.Set(in cacheKey, thai);
                    }
                    overlay[idx] = new TranslatedRegion(region, thai);
                    debug[idx] = new TranslatedOcrRegion
                    {
                        OriginalText = region.Text,
                        NormalizedText = normalized,
                        SourceText = region.Text,
                        TranslatedText = thai,
                        X = region.X,
                        Y = region.Y,
                        Width = region.Width,
                        Height = region.Height,
                        Confidence = region.Confidence,
                        TranslationSource = source,
                        StyleId = styleId,
                        IsSkipped = false,
                        SkipReason = string.Empty,
                        ProviderLabel = label,
                        Provider = result.Provider,
                        Cache = result.Cache,
                    };
                    _log($"[mac-capture] translated provider={result.Provider} cache={result.Cache} " +
                         $"src=\"{Snip(normalized)}\" → \"{Snip(thai)}\"");
                }
            }
        }

        return new BatchOutcome(BuildList(overlay), BuildDebugList(debug), newPrev, localHits, itemTexts.Count,
            skipped.Count, creditGate, capMessage);
    }

    /// <summary>
    /// Null counts as transient because it means no result came back for the item.
    /// </summary>
    private static bool IsTransientProvider(string? provider)
    {
        bool known = provider is null or "timeout" or "rate_limited" or "fallback" or "missing";
        return known || provider!.StartsWith("error:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Sends items in chunks of MaxBatchSize and concatenates the results. If the token is
    /// cancelled before or during a chunk, every remaining item gets a synthetic "timeout" result
    /// echoing its source text, which the caller treats as a transient failure. Any other exception
    /// propagates, so the caller treats the whole batch as failed and discards the earlier chunks.
    /// </summary>
    private async Task<IReadOnlyList<CloudTranslationResult>> SendInChunksAsync(
        List<CloudTranslationItem> items,
        string styleId,
        string targetLang,
        CancellationToken ct)
    {
        var combined = new List<CloudTranslationResult>(items.Count);
        int offset = 0;
        while (offset < items.Count)
        {
            var chunk = items.GetRange(offset, Math.Min(MaxBatchSize, items.Count - offset));
            if (ct.IsCancellationRequested)
            {
                combined.AddRange(items.Skip(offset).Select(m => new CloudTranslationResult(
                    m.ClientId, m.SourceText, m.SourceText, "timeout", "none", false,
                    null, null, null, null, null, null)));
                return combined;
            }
            try
            {
                var results = await _translation.TranslateBatchAsync(
                    chunk, styleId, targetLang, CloudTranslator.RealtimeChunkTimeout, ct).ConfigureAwait(false);
                combined.AddRange(results);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                combined.AddRange(items.Skip(offset).Select(m => new CloudTranslationResult(
                    m.ClientId, m.SourceText, m.SourceText, "timeout", "none", false,
                    null, null, null, null, null, null)));
                return combined;
            }
            // Stepping by the full chunk size is enough, because the loop stops once offset passes
            // the item count.
            offset += MaxBatchSize;
        }
        return combined;
    }

    /// <summary>
    /// Debug row for a text that was not translated: "-" as its translation and the source-fallback
    /// source.
    /// </summary>
    private static TranslatedOcrRegion ErrorRow(OcrTextRegion region, string normalizedText,
        string styleId, string label, string provider)
        => new()
        {
            OriginalText = region.Text,
            NormalizedText = normalizedText,
            SourceText = region.Text,
            TranslatedText = "-",
            X = region.X,
            Y = region.Y,
            Width = region.Width,
            Height = region.Height,
            Confidence = region.Confidence,
            TranslationSource = TranslationSource.SourceFallback,
            StyleId = styleId,
            IsSkipped = false,
            SkipReason = string.Empty,
            ProviderLabel = label,
            Provider = provider,
            Cache = "none",
        };

    /// <summary>
    /// Debug row for a translation that came from a local or server cache rather than a cloud call.
    /// </summary>
    private static TranslatedOcrRegion BuildLocalDebugRow(OcrTextRegion region, string normalizedText,
        string thai, string styleId, TranslationSource src, string providerLabel, string provider, string cache)
        => new()
        {
            OriginalText = region.Text,
            NormalizedText = normalizedText,
            SourceText = region.Text,
            TranslatedText = thai,
            X = region.X,
            Y = region.Y,
            Width = region.Width,
            Height = region.Height,
            Confidence = region.Confidence,
            TranslationSource = src,
            StyleId = styleId,
            IsSkipped = false,
            SkipReason = string.Empty,
            ProviderLabel = providerLabel,
            Provider = provider,
            Cache = cache,
        };

    /// <summary>
    /// Debug row for a row the classifier or filter rejected; the decision supplies the normalized
    /// text and the reason.
    /// </summary>
    private static TranslatedOcrRegion BuildSkippedDebugRow(OcrTextRegion region,
        OcrCandidateDecision decision, string styleId)
        => new()
        {
            OriginalText = region.Text,
            NormalizedText = decision.NormalizedText,
            SourceText = region.Text,
            TranslatedText = string.Empty,
            X = region.X,
            Y = region.Y,
            Width = region.Width,
            Height = region.Height,
            Confidence = region.Confidence,
            TranslationSource = TranslationSource.Skipped,
            StyleId = styleId,
            IsSkipped = true,
            SkipReason = decision.Reason,
        };

    /// <summary>
    /// Removes the empty slots while keeping the original row order.
    /// </summary>
    private static List<TranslatedRegion> BuildList(TranslatedRegion?[] slots)
        => slots.Where(s => s is not null).Select(s => s!).ToList();

    private static List<TranslatedOcrRegion> BuildDebugList(TranslatedOcrRegion?[] slots)
        => slots.Where(s => s is not null).Select(s => s!).ToList();

    /// <summary>
    /// Drops null rows, rows with no area and rows with blank text, and also rows whose normalized
    /// form is empty.
    /// </summary>
    private List<(OcrTextRegion Region, string Normalized)> FilterAndNormalize(IReadOnlyList<OcrTextRegion> regions)
    {
        var list = new List<(OcrTextRegion Region, string Normalized)>(regions.Count);
        foreach (var region in regions)
        {
            if (region is null || region.Width <= 0 || region.Height <= 0
                || string.IsNullOrWhiteSpace(region.Text))
            {
                continue;
            }
            string normalized = _normalizer.Normalize(region.Text);
            if (!string.IsNullOrEmpty(normalized))
            {
                list.Add((region, normalized));
            }
        }
        return list;
    }

    /// <summary>
    /// Confidence 0 means unknown, so only blank text fails. Any confidence under 0.35 fails. Under
    /// 0.65, a single word shorter than 12 characters fails: "Qx" at 0.5 is rejected and "Start
    /// game" at 0.5 is kept.
    /// </summary>
    internal static bool IsLowQualityOcrForRealtime(string text, double confidence)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        string trimmed = text.Trim();
        if (confidence > 0 && confidence < 0.35)
        {
            return true;
        }
        bool hasSpace = trimmed.Any(char.IsWhiteSpace);
        return trimmed.Length < 12 && !hasSpace && confidence > 0 && confidence < 0.65;
    }

    /// <summary>
    /// Ending punctuation (Latin or full-width), ignoring trailing whitespace, means dialogue;
    /// otherwise texts of 30 or more characters are "unknown" and shorter ones "ui". Empty text
    /// gives "unknown".
    /// </summary>
    internal static string InferContextHint(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "unknown";
        }
        for (int i = text.Length - 1; i >= 0; i--)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) { continue; }
            if (c is '!' or '.' or '?' or '。' or '！' or '？')
            {
                return "dialogue";
            }
            break;
        }
        return text.Length >= 30 ? "unknown" : "ui";
    }

    /// <summary>
    /// Rejects rows that contain any phrase from a fixed list (case-insensitive substring match),
    /// or that the self-text guard recognises, so the overlay is not translated again after it
    /// shows up in a capture. A guard that throws counts as no match.
    /// </summary>
    public static bool LooksLikeOwnOverlayContamination(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        string s = text.Trim();
        if (new[]
            {
                "กำลังแปล", "แปลช้า", "ProcessingMascot", "เริ่มแปล", "OCR ทำงาน", "กรอบแปล",
                "ทุกจอไทย", "ThaiGameTranslator", "CyvoVik",
            }.Any(p => s.Contains(p, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        try
        {
            return TgtSelfTextGuard.Evaluate(s).IsSelfText;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Three independent tests: a fixed list of garbled tokens, a run of 8 or more consonants, or
    /// three or more vowel-free words of at least 4 letters. Here 'y' is not a vowel, unlike in
    /// CountGibberishTokens, so "rhythm" counts as vowel-free in this test.
    /// </summary>
    private static bool LooksLikeGarbledLatinOcr(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        string s = text.Trim();
        if (Regex.IsMatch(s, "\\b(yisthtp|dicmoe|wamnghtml|amnghtml|yistht|moeman|warningzhtm|zhtm|htp/|/dicmo)\\b",
                RegexOptions.IgnoreCase))
        {
            return true;
        }
        if (Regex.Matches(s, "[bcdfghjklmnpqrstvwxz]{8,}", RegexOptions.IgnoreCase).Count > 0)
        {
            return true;
        }
        int vowelless = 0;
        foreach (Match m in Regex.Matches(s, "[A-Za-z]{4,}"))
        {
            if (!Regex.IsMatch(m.Value, "[aeiouAEIOU]"))
            {
                vowelless++;
            }
        }
        return vowelless >= 3;
    }

    /// <summary>
    /// Joins a selected region's rows into one paragraph in reading order. Blank rows are dropped;
    /// a single row is returned as it is. Example: "Hello" at y=10 with confidence 0.9 and "world"
    /// at y=40 with 0.7 give "Hello world", average 0.8, best 0.9, over the union rectangle.
    /// </summary>
    internal static OcrTextRegion? MergeSelectedRegionRowsToParagraph(IReadOnlyList<OcrTextRegion>? rows)
    {
        if (rows is null || rows.Count == 0)
        {
            return null;
        }
        var ordered = rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Text))
            .OrderBy(r => r.Y)
            .ThenBy(r => r.X)
            .ToList();
        if (ordered.Count == 0)
        {
            return null;
        }
        if (ordered.Count == 1)
        {
            return ordered[0];
        }

        var sb = new StringBuilder();
        string? previous = null;
        double confidenceSum = 0d;
        double maxConfidence = 0d;
        int confidenceCount = 0;
        int minX = int.MaxValue;
        int minY = int.MaxValue;
        int maxRight = int.MinValue;
        int maxBottom = int.MinValue;
        foreach (var row in ordered)
        {
            string? line = row.Text?.Trim();
            // Only a line identical to the one just kept is skipped, so repeats that are not
            // adjacent stay. Bounds and confidence count only the lines kept.
            if (string.IsNullOrEmpty(line) || string.Equals(line, previous, StringComparison.Ordinal))
            {
                continue;
            }
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }
            sb.Append(line);
            previous = line;
            if (row.Confidence > 0)
            {
                confidenceSum += row.Confidence;
                confidenceCount++;
            }
            if (row.Confidence > maxConfidence)
            {
                maxConfidence = row.Confidence;
            }
            minX = Math.Min(minX, row.X);
            minY = Math.Min(minY, row.Y);
            maxRight = Math.Max(maxRight, row.X + row.Width);
            maxBottom = Math.Max(maxBottom, row.Y + row.Height);
        }
        if (sb.Length == 0)
        {
            return null;
        }

        string merged = Regex.Replace(sb.ToString(), "\\s+", " ").Trim();
        // Runs of whitespace collapse to one space before any stray CJK characters are removed.
        merged = StripIsolatedCjkArtifactsIfLatinHeavy(merged);
        double avg = confidenceCount > 0 ? confidenceSum / confidenceCount : 0d;
        var first = ordered[0];
        return new OcrTextRegion
        {
            Text = merged,
            X = minX == int.MaxValue ? first.X : minX,
            Y = minY == int.MaxValue ? first.Y : minY,
            Width = maxRight == int.MinValue ? first.Width : Math.Max(1, maxRight - minX),
            Height = maxBottom == int.MinValue ? first.Height : Math.Max(1, maxBottom - minY),
            Confidence = avg > 0 ? avg : first.Confidence,
            MaxLineConfidence = maxConfidence > 0 ? maxConfidence : avg > 0 ? avg : first.Confidence,
        };
    }

    /// <summary>
    /// Removes CJK characters only when there are at least 8 Latin letters, 1 or 2 CJK characters,
    /// and more than three times as many Latin letters as CJK. Example: "Press the button 押" has 14
    /// Latin letters and 1 CJK character, so it becomes "Press the button".
    /// </summary>
    private static string StripIsolatedCjkArtifactsIfLatinHeavy(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        int latin = 0;
        int cjk = 0;
        foreach (char c in text)
        {
            if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
            {
                latin++;
            }
            else if (IsCjk(c))
            {
                cjk++;
            }
        }
        if (latin < 8 || cjk == 0 || latin <= cjk * 3 || cjk > 2)
        {
            return text;
        }
        return Regex.Replace(new string(text.Where(ch => !IsCjk(ch)).ToArray()), "\\s+", " ").Trim();
    }

    /// <summary>
    /// Hiragana and Katakana, CJK Extension A, CJK Unified Ideographs, and CJK Compatibility
    /// Ideographs.
    /// </summary>
    private static bool IsCjk(char ch)
        => ch is >= '\u3040' and <= '\u30FF'
            or >= '\u3400' and <= '\u4DBF'
            or >= '\u4E00' and <= '\u9FFF'
            or >= '\uF900' and <= '\uFAFF';

    /// <summary>
    /// Overwrites last_ocr.json each time with this cycle's geometry and rows; a write failure is
    /// logged and the cycle continues.
    /// </summary>
    private void SaveOcrJson(string dir, CaptureCycleGeometry g, IReadOnlyList<OcrTextRegion> regions)
    {
        try
        {
            var payload = new
            {
                Width = g.PixelWidth,
                Height = g.PixelHeight,
                Scale = g.Scale,
                Source = new
                {
                    X = g.SourceGlobal.X,
                    Y = g.SourceGlobal.Y,
                    Width = g.SourceGlobal.Width,
                    Height = g.SourceGlobal.Height,
                },
                CapturedAt = DateTimeOffset.Now,
                Count = regions.Count,
                Regions = regions.Select(r => new { r.Text, r.X, r.Y, r.Width, r.Height, r.Confidence }),
            };
            File.WriteAllText(Path.Combine(dir, "last_ocr.json"),
                JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            _log("[mac-capture] debug ocr json save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Languages are listed by count, most common first; times are per stage plus the total since
    /// the cycle began.
    /// </summary>
    private void LogPerf(Stopwatch perf, string source, long cap, long ocr, long detect, long api,
        int raw, int kept, Dictionary<string, int> langs)
    {
        string langSummary = langs.Count == 0
            ? "{}"
            : "{" + string.Join(' ', langs.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}:{kv.Value}")) + "}";
        _log($"[mac-capture] [TGT PERF] cycle={_cycleCounter} source={source} raw={raw} kept={kept} lang={langSummary} " +
             $"cap={cap}ms ocr={ocr}ms detect={detect}ms api={api}ms total={perf.ElapsedMilliseconds}ms");
    }

    /// <summary>
    /// "x,y,w,h" for an enabled selection; "(none)" when there is no selection or it is disabled.
    /// </summary>
    private static string RectKey(SelectedFrameRect? rect)
    {
        if (rect is not null && rect.IsEnabled)
        {
            return $"{rect.X},{rect.Y},{rect.Width},{rect.Height}";
        }
        return "(none)";
    }

    /// <summary>
    /// A throwing provider counts as no selection.
    /// </summary>
    private static SelectedFrameRect? SafeRegion(Func<SelectedFrameRect?> provider)
    {
        try
        {
            return provider();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Trimmed and lower-cased, then restricted to five codes: " EN " becomes "en", while "fr",
    /// null or an exception give "th".
    /// </summary>
    private static string SafeLang(Func<string?> provider)
    {
        try
        {
            string lang = (provider() ?? "th").Trim().ToLowerInvariant();
            return lang is "th" or "en" or "ja" or "zh" or "ko" ? lang : "th";
        }
        catch
        {
            return "th";
        }
    }

    /// <summary>
    /// Newlines become spaces and double quotes become apostrophes, so the text fits inside a
    /// quoted log field; more than 80 characters are cut and end with an ellipsis.
    /// </summary>
    internal static string SnipForLog(string? text)
    {
        string s = (text ?? string.Empty).Replace('\n', ' ').Replace('"', '\'');
        return s.Length > 80 ? s.Substring(0, 80) + "…" : s;
    }

    private static async Task DelaySafe(int intervalMs, CancellationToken ct)
    {
        try
        {
            // An interval of 100 becomes 300 ms and 9000 becomes 5000 ms. Cancellation is
            // swallowed so the loop condition ends the run.
            await Task.Delay(Math.Clamp(intervalMs, MinIntervalMs, MaxIntervalMs), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// How long a rectangle-plus-text answered with "skip" is held back before it may be sent
    /// again.
    /// </summary>
    private static readonly TimeSpan SkipBackoffWindow = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Matches only a text="..." that ends the message; the greedy, single-line group takes
    /// everything up to the final quote, including newlines.
    /// </summary>
    private static readonly Regex CoordinatorQuote = new(
        " text=\"(.*)\"$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keeps letters and digits only, lower-cased; at most 4000 characters are kept, which bounds
    /// the bigram work.
    /// </summary>
    internal static string NormalizeForAgreement(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        var sb = new StringBuilder(Math.Min(text.Length, 4000));
        foreach (char c in text)
        {
            if (sb.Length >= 4000)
            {
                break;
            }
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }
        return sb.ToString();
    }

    // ---- run ----------------------------------------------------------------------------

    /// <summary>
    /// Runs capture cycles until <paramref name="ct"/> is cancelled, a graceful stop is asked for,
    /// the target is lost or access is refused; in <see cref="OneShotMode"/> it ends after the first
    /// cycle that translated something. Run-scoped text sources are armed for the run only.
    /// </summary>
    public async Task RunAsync(MacCaptureLoopInputs input, MacCaptureLoopCallbacks cb, CancellationToken ct)
    {
        // The session map lives for this run only and is shared by all its cycles. Stability
        // history and the digest are reset, so the first capture is always read in full.
        var armed = new List<IRunScopedTextSource>();
        var prev = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _gracefulStopRequested = false;
        _consecutiveIdleSkips = 0;
        _lastDigest = null;
        _stability.Reset();
        ArmRunScopedSources(input, armed);
        try
        {
            while (!ct.IsCancellationRequested && !_gracefulStopRequested)
            {
                // A cycle returns false on permission denial, target loss, a missing helper or a
                // credit gate; OneShotMode also ends the run after the first cycle that showed a
                // translation.
                if (!await RunCycleAsync(input, cb, prev, ct).ConfigureAwait(false)) break;
                if (OneShotMode && _lastTranslatedCount > 0) break;
                await DelaySafe(SafeInterval(input), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            // Every armed source is ended, even if the cycle threw.
            foreach (var source in armed)
            {
                try { source.EndRun(); } catch { /* a source that fails to stop must not stop the others */ }
            }
            if (_gracefulStopRequested) _log($"[mac-capture] loop stopped gracefully reason={_gracefulStopReason}");
        }
    }

    /// <summary>One fresh cycle (no frame-unchanged skip), e.g. for Quick Translate.</summary>
    public async Task RunOnceAsync(MacCaptureLoopInputs input, MacCaptureLoopCallbacks cb, CancellationToken ct)
    {
        // A fresh session map means no earlier translations from session memory are reused, and
        // the forced rescan keeps the capture from being skipped as unchanged.
        var armed = new List<IRunScopedTextSource>();
        ArmRunScopedSources(input, armed);
        _forceRescan = true;
        try
        {
            await RunCycleAsync(input, cb, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            foreach (var source in armed)
            {
                try { source.EndRun(); } catch { /* see RunAsync */ }
            }
        }
    }

    /// <summary>
    /// A throwing interval provider gives the shortest interval.
    /// </summary>
    private static int SafeInterval(MacCaptureLoopInputs input)
    {
        try { return input.IntervalProvider(); }
        catch { return MinIntervalMs; }
    }

    /// <summary>
    /// One cycle: text from a text source, the browser page or a capture + OCR; filtered,
    /// classified and translated; results handed to the callbacks. False ends the run.
    /// </summary>
    private async Task<bool> RunCycleAsync(MacCaptureLoopInputs input, MacCaptureLoopCallbacks cb,
        Dictionary<string, string> prev, CancellationToken ct)
    {
        // Per-cycle state is reset first, and the classifier's category is set before any row is
        // classified.
        _cycleCounter++;
        var perf = Stopwatch.StartNew();
        _redactCycleText = false;
        _appTextSuppliedCycle = false;
        NativeCaptureRequest request = input.RequestProvider();
        WindowCategory category = input.CategoryProvider();
        _categoryForClassifier = category;
        SelectedFrameRect? selected = SafeRegion(input.SelectedRegionProvider);
        bool selectedActive = selected is { IsEnabled: true };
        bool manga = IsMangaSelectedRegionMode(input, selectedActive, category);
        string? pathMode = SelectedRegionPathMode(selectedActive, category, manga);
        string targetLang = SafeLang(input.TargetLangProvider);
        StyleProfile? style = input.StyleProvider();
        // A missing style id is treated as "general" for keys, but the scope uses the raw id.
        // Switching from "general|th" to "general|en" clears the session map and the cooldown; the
        // first cycle only records the scope.
        string styleId = string.IsNullOrEmpty(style?.Id) ? "general" : style.Id;
        // The session map and the cooldown are keyed by style + text; a new style|language scope clears them.
        string scope = $"{style?.Id}|{targetLang}";
        if (_cacheScope is { } was && was != scope)
        {
            prev.Clear();
            _cooldown.Reset();
            _log($"[mac-capture] cache scope changed {was} -> {scope}: session / cooldown caches cleared");
        }
        _cacheScope = scope;
        // The profile supplies the character cap and mode that TranslateBatchAsync applies.
        TranslationModeProfile profile = TranslationModeMap.For(input.ModeProvider());
        long capMs = 0, ocrMs = 0;
        string source;
        CaptureCycleGeometry geometry;
        IReadOnlyList<OcrTextRegion> rows;

        // Text sources go first; only when they produce no cycle does the browser page get a turn,
        // and OCR runs when neither produced rows.
        TextSourceCycle? fromSources = await RunViaTextSourcesAsync(input, request, category, ct).ConfigureAwait(false);
        if (fromSources is { ReplacedDirectly: true })
        {
            // The source drew the translation itself (e.g. a hooked game); nothing to OCR.
            cb.OnStatus($"ข้อความมาจาก {fromSources.Source}");
            // The source showed its own translation, so only the status is updated and the run
            // continues.
            return true;
        }
        IReadOnlyList<OcrTextRegion>? fromPage = null;
        // The page is asked only when text sources gave no cycle at all; a source cycle whose rows
        // were all vetoed goes straight to OCR.
        if (fromSources is null && category == WindowCategory.Browser && input.BrowserRegionTextProvider is { } read
            && request.Rect is { Width: >= 1, Height: >= 1 } r)
        {
            double scale = input.BackingScale > 0 ? input.BackingScale : 2.0;
            var frame = new Rect(r.X, r.Y, r.Width, r.Height);
            geometry = new CaptureCycleGeometry(frame, scale, Math.Max(1, (int)Math.Round(frame.Width * scale)),
                Math.Max(1, (int)Math.Round(frame.Height * scale)));
            fromPage = await TryBrowserPreRouteAsync(input, read, geometry, ct).ConfigureAwait(false);
            if (fromPage is not null) fromSources = new TextSourceCycle(fromPage, null, false, geometry);
        }

        if (fromSources is { Regions.Count: > 0 })
        {
            rows = fromSources.Regions;
            geometry = fromSources.Geometry;
            source = fromPage is not null ? "BrowserDom" : fromSources.Source?.ToString() ?? "TextSource";
            // Clipboard text is redacted in this cycle's logs.
            _redactCycleText = fromSources.Source == TextSourceType.Clipboard;
        }
        else
        {
            cb.OnUx?.Invoke(new MacRegionOcrUxEvent("capturing", "กำลังตรวจจับข้อความ..."));
            // The digest lets the helper skip an unchanged frame unless a rescan is pending; the
            // pending flag is consumed here.
            string? skipIfDigest = _forceRescan ? null : _lastDigest;
            _forceRescan = false;
            NativeCaptureOcrResult result;
            try
            {
                // A test hook, when set, replaces the helper call with the same arguments.
                result = CaptureOcrForTest is { } fake
                    ? await fake(request, NextOcrOptions(), skipIfDigest, ct).ConfigureAwait(false)
                    : await MacHelper.Shared.CaptureOcrAsync(request, NextOcrOptions(), skipIfDigest, ct).ConfigureAwait(false);
            }
            catch (MacHelperException ex) when (ex.Code == "screen-recording-denied")
            {
                // Without Screen Recording permission no capture can work, so the run ends.
                cb.OnPermissionDenied?.Invoke("จับภาพหน้าจอไม่ได้ — ยังไม่ได้รับสิทธิ์ Screen Recording");
                return false;
            }
            catch (MacHelperException ex) when (ex.Code == "window-not-found")
            {
                // The owner decides: a window that is only minimised or on another Space keeps the run waiting.
                return !(cb.OnTargetLost?.Invoke(ex.Message) ?? true);
            }
            catch (MacHelperException ex)
            {
                _log($"[mac-capture] cycle={_cycleCounter} capture failed code={ex.Code}: {ex.Message}");
                cb.OnUx?.Invoke(new MacRegionOcrUxEvent("error", "จับภาพไม่สำเร็จ: " + ex.Message));
                cb.OnStatus("จับภาพไม่สำเร็จ: " + ex.Message);
                // Without a helper there is nothing to retry.
                return ex.Code != "helper-missing";
            }

            if (result.Unchanged)
            {
                // Same frame as last time: nothing new to read. Every MaxIdleSkips skips force a rescan.
                if (++_consecutiveIdleSkips >= MaxIdleSkips)
                {
                    _consecutiveIdleSkips = 0;
                    _forceRescan = true;
                }
                cb.OnNoNewText?.Invoke();
                return true;
            }
            _consecutiveIdleSkips = 0;
            // The digest is stored only for frames that were actually read.
            _lastDigest = result.Digest;
            NativeCaptureResult capture = result.Capture ?? throw new InvalidOperationException("capture answer without an image");
            // The geometry is fixed from the capture answer, so overlay positions use where the
            // window was when it was captured, even if it has moved since.
            geometry = new CaptureCycleGeometry(
                new Rect(capture.Source.X, capture.Source.Y, capture.Source.Width, capture.Source.Height),
                capture.Scale <= 0 ? 1d : capture.Scale, capture.Width, capture.Height);
            capMs = (long)capture.CaptureMs;
            ocrMs = (long)(result.Ocr?.Ms ?? 0);
            rows = ToOcrRegions(result.Ocr);
            if (rows.Count > 1) rows = _merger.MergeIntoLines(rows);
            // Accessibility text may correct or supply rows; the flag it sets chooses the source
            // label below.
            rows = await CorrectWithAppTextAsync(input, request, category, geometry, rows, ct).ConfigureAwait(false);
            source = _appTextSuppliedCycle ? "AppText" : "OCR";
            SaveCycleFiles(input, capture, geometry, rows);
        }
        // Rows from a text source or the page save only the OCR JSON, since no capture image
        // exists.
        if (fromSources is { Regions.Count: > 0 }) SaveCycleFiles(input, null, geometry, rows);

        // The raw count is taken before self-overlay and garbled-text rows are removed, so the UX
        // counts show how many were dropped.
        int raw = rows.Count;
        rows = rows.Where(row => !LooksLikeOwnOverlayContamination(row.Text) && !LooksLikeGarbledLatinOcr(row.Text)).ToList();
        int prefiltered = rows.Count;
        // Outside manga mode, a selected region is translated as one paragraph instead of separate
        // lines.
        if (selectedActive && !manga && MergeSelectedRegionRowsToParagraph(rows) is { } paragraph) rows = [paragraph];

        var detectWatch = Stopwatch.StartNew();
        var langByText = new Dictionary<string, LanguageDetectionResult>(StringComparer.Ordinal);
        var langCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var skippedRows = new List<TranslatedOcrRegion>();
        var passed = new List<(OcrTextRegion Region, string DedupKey, string Normalized)>();
        foreach (var (region, normalized) in FilterAndNormalize(rows))
        {
            LanguageDetectionResult lang = await LanguageDetector.DetectAsync(normalized, ct).ConfigureAwait(false);
            // English rows get OCR repairs, and the repaired text is the one keyed for language,
            // stability and translation; skipped debug rows still show the original.
            string text = lang.LanguageCode == "en" ? CorrectEnglish(normalized) : normalized;
            langByText[text] = lang;
            string code = lang.LanguageCode ?? "und";
            langCounts[code] = langCounts.GetValueOrDefault(code) + 1;
            var bridged = new OcrTextRegion
            {
                Text = text, X = region.X, Y = region.Y, Width = region.Width, Height = region.Height,
                Confidence = region.Confidence, MaxLineConfidence = region.MaxLineConfidence,
            };
            OcrCandidateDecision decision = _classifier.Decide(bridged, lang);
            var candidate = _candidateFilter.BuildFromExisting(region, lang, decision, styleId, targetLang);
            // Rows already in Thai with a Thai target are skipped along with the rejected ones,
            // since there is nothing to translate.
            if (!candidate.IsAccepted || (lang.IsTargetThai && targetLang == "th"))
            {
                skippedRows.Add(BuildSkippedDebugRow(region, decision, styleId));
                if (input.VerboseSkippedProvider?.Invoke() == true)
                    _log($"[mac-capture] cycle={_cycleCounter} skipped reason={decision.Reason} text=\"{Snip(region.Text)}\"");
                continue;
            }
            passed.Add((region, candidate.CacheKey.Key, text));
        }
        long detectMs = detectWatch.ElapsedMilliseconds;

        // A whole-window watch translates only rows seen in more than one frame; a chosen region,
        // a text source and a one-shot capture translate what they read at once.
        var stable = passed;
        // Only a whole-window OCR watch waits for stability: a row must appear at the same text
        // and position in 2 of the last 3 frames, so a row first seen in frames 1 and 2 is
        // translated on frame 2.
        if (!selectedActive && !OneShotMode && source == "OCR")
        {
            _stability.RecordFrame(passed.Select(p => (p.Normalized, p.Region.X, p.Region.Y)));
            stable = passed.Where(p => _stability.IsStable(p.Normalized, p.Region.X, p.Region.Y)).ToList();
        }

        if (stable.Count == 0)
        {
            // "no_text" when nothing was read, "filtered_out" when rows were read but none
            // survived. Skipped rows still reach the history, and the run continues.
            string code = raw == 0 ? "no_text" : "filtered_out";
            cb.OnUx?.Invoke(new MacRegionOcrUxEvent(code, raw == 0 ? "ไม่พบข้อความในกรอบ" : "ไม่มีข้อความที่ต้องแปล",
                raw, prefiltered, passed.Count, 0, 0));
            if (skippedRows.Count > 0) cb.OnPostTranslate?.Invoke(skippedRows);
            cb.OnNoNewText?.Invoke();
            LogPerf(perf, source, capMs, ocrMs, detectMs, 0, raw, 0, langCounts);
            return true;
        }

        // The hint is graded on the stable rows before any manga grouping; only game_selected_ocr
        // qualifies.
        if (pathMode == "game_selected_ocr" && EvaluateRegionOcrCloudVisionHint(stable) is { Active: true } hint)
        {
            _log($"[mac-capture] cloud-vision hint reason={hint.Reason} avg={hint.AvgConfidence:F2} max={hint.MaxConfidence:F2}");
            cb.OnUx?.Invoke(new MacRegionOcrUxEvent("recommend_cloud_vision", RegionOcrCloudVisionHintMessage,
                raw, prefiltered, passed.Count, stable.Count, 0));
        }
        string? contextHint = null;
        if (manga)
        {
            stable = GroupMangaBubbles(stable, langByText, styleId, targetLang);
            contextHint = MangaBubbleContextHint;
        }

        cb.OnUx?.Invoke(new MacRegionOcrUxEvent("translating", $"กำลังแปล {stable.Count} ข้อความ...",
            raw, prefiltered, passed.Count, stable.Count, 0));
        cb.OnQueue?.Invoke(stable.Count);
        var apiWatch = Stopwatch.StartNew();
        // The session map is read but not changed during the batch; its updates are merged
        // afterwards.
        BatchOutcome outcome = await TranslateBatchAsync(stable, prev, styleId, targetLang, profile, langByText,
            category, cb, ct, contextHint).ConfigureAwait(false);
        long apiMs = apiWatch.ElapsedMilliseconds;
        cb.OnQueue?.Invoke(0);
        foreach (var (key, value) in outcome.NewPrev) prev[key] = value;
        if (outcome.CloudSent > 0) cb.OnCloudCall?.Invoke();
        // Translated debug rows come first, then the skipped ones, so the history sees every row
        // the cycle handled.
        cb.OnPostTranslate?.Invoke([.. outcome.Debug, .. skippedRows]);
        // The overlay receives this cycle's geometry snapshot, not the window's current frame.
        cb.OnRegions(outcome.Overlay, geometry);
        _lastTranslatedCount = outcome.Overlay.Count;

        // A control character separates texts so that different splits cannot join to the same
        // signature; the overlay line is logged only when the shown texts change.
        string signature = string.Join("\u0001", outcome.Overlay.Select(o => o.TranslatedText));
        if (signature != _lastSignature)
        {
            _lastSignature = signature;
            _log($"[mac-capture] cycle={_cycleCounter} overlay items={outcome.Overlay.Count} local={outcome.LocalHits} cloud={outcome.CloudSent}");
        }
        if (outcome.CreditGate is { } gate)
        {
            cb.OnCreditGate?.Invoke(gate);
            // The overlay has already been delivered; the credit gate then ends the run.
            return false;
        }
        if (outcome.CapMessage is { } cap && _capUxShownFor != cap)
        {
            _capUxShownFor = cap;
            cb.OnUx?.Invoke(new MacRegionOcrUxEvent("char_cap", cap, raw, prefiltered, passed.Count, stable.Count, outcome.Overlay.Count));
        }

        long roundMs = perf.ElapsedMilliseconds;
        // Uses the settable threshold; a slow round shows the slow hint instead of the success
        // message.
        if (pathMode == "game_selected_ocr" && roundMs >= SlowRoundThresholdMs)
        {
            cb.OnUx?.Invoke(new MacRegionOcrUxEvent("recommend_cloud_vision_slow",
                $"รอบแปลใช้เวลานาน ({roundMs / 1000.0:0.0} วินาที) — ลองเปลี่ยนไปใช้ Cloud Vision เพื่อความเร็วที่ดีขึ้น",
                raw, prefiltered, passed.Count, stable.Count, outcome.Overlay.Count));
        }
        else if (outcome.Overlay.Count > 0)
        {
            cb.OnUx?.Invoke(new MacRegionOcrUxEvent("success", $"แปลสำเร็จ {outcome.Overlay.Count} ข้อความ",
                raw, prefiltered, passed.Count, stable.Count, outcome.Overlay.Count));
        }
        cb.OnStatus($"แปลแล้ว {outcome.Overlay.Count} ข้อความ");
        LogPerf(perf, source, capMs, ocrMs, detectMs, apiMs, raw, stable.Count, langCounts);
        return true;
    }

    /// <summary>English OCR repairs: real-word correction, then the technical lexicon.</summary>
    private string CorrectEnglish(string text)
    {
        // The real-word correction runs first; the technical lexicon replaces its output only when
        // it corrects something and returns non-empty text.
        string corrected = _englishCorrector.Correct(text).OutputText;
        var lexicon = _lexiconCorrector.TryCorrect(corrected);
        return lexicon.Corrected && !string.IsNullOrEmpty(lexicon.OutputText) ? lexicon.OutputText : corrected;
    }

    /// <summary>The debug files the run asked for: the capture itself and the cycle's OCR rows.</summary>
    private void SaveCycleFiles(MacCaptureLoopInputs input, NativeCaptureResult? capture, CaptureCycleGeometry geometry,
        IReadOnlyList<OcrTextRegion> rows)
    {
        // No debug directory means nothing is saved. The JSON is written when either the OCR JSON
        // or the debug-files switch is on; the image needs a real capture and its own switch. Both
        // files are overwritten each cycle, and only IO and access errors are caught.
        string? dir = input.DebugDirectory;
        if (string.IsNullOrEmpty(dir)) return;
        bool json = input.SaveOcrJsonProvider?.Invoke() == true || input.SaveDebugFilesProvider?.Invoke() == true;
        bool image = capture is not null && input.SaveCaptureProvider?.Invoke() == true;
        if (!json && !image) return;
        try
        {
            Directory.CreateDirectory(dir);
            if (image) File.Copy(capture!.Path, Path.Combine(dir, "last_capture.png"), overwrite: true);
            if (json) SaveOcrJson(dir, geometry, rows);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log("[mac-capture] debug capture save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A text-source result: the rows, which source supplied them, whether it drew its own
    /// translation, and the geometry used to convert its boxes.
    /// </summary>
    private sealed record TextSourceCycle(
        IReadOnlyList<OcrTextRegion> Regions,
        TextSourceType? Source,
        bool ReplacedDirectly,
        CaptureCycleGeometry Geometry);

    /// <summary>
    /// Result of one batch: overlay rows, debug rows, session updates, local and cloud counts, the
    /// number of limited texts, the first credit-gate error and any char-cap message.
    /// </summary>
    private sealed record BatchOutcome(
        List<TranslatedRegion> Overlay,
        List<TranslatedOcrRegion> Debug,
        Dictionary<string, string> NewPrev,
        int LocalHits,
        int CloudSent,
        int Limited,
        CreditGateErrorDecision? CreditGate,
        string? CapMessage = null);
}
