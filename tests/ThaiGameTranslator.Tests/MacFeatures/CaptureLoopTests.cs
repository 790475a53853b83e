/*
 * Drives the Mac capture loop on a stub host with a text source that always returns one fixed
 * line, and checks the rule by which capture history keeps or retires skipped rows. The loop reads
 * every setting through provider delegates, so the test changes the target language mid-run just
 * by assigning a captured variable. The overlay callback records the language its cycle ran in and
 * how many regions it showed, and the test polls that list until each language appears or its
 * tries run out.
 */
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.Tests.MacFeatures;

public class CaptureLoopTests(StubHost stub) : IClassFixture<StubHost>
{
    /// <summary>
    /// Stands in for a clipboard source: always available, accepting any context, and returning one
    /// line at 0.95 with a box that can be overlaid.
    /// </summary>
    private sealed class Line : ITextSource
    {
        public TextSourceType Type => TextSourceType.Clipboard;
        public int Priority => 5;
        public bool IsAvailable => true;
        public bool CanProvide(TextSourceContext context) => true;
        public Task<IReadOnlyList<TextSourceResult>> ProvideAsync(TextSourceContext context, CancellationToken ct)
            => Task.FromResult<IReadOnlyList<TextSourceResult>>([new TextSourceResult { SourceType = TextSourceType.Clipboard,
                Text = "Open the north gate", Confidence = 0.95, BoundingBox = new TextBounds(120, 120, 300, 40), CanOverlay = true }]);
    }

    /// <summary>Text already translated stays on the overlay in the language the run now asks for,
    /// well inside the 10 s cooldown.</summary>
    [Fact]
    public async Task A_target_language_change_mid_run_translates_seen_text_again()
    {
        // lang is what the test sets; cycleLang keeps the value the current cycle read, so the
        // overlay callback can tag what it shows with it.
        string lang = "th", cycleLang = lang;
        var shown = new List<(string Lang, int Count)>();
        var loop = new MacCaptureLoop(stub.Host, new MacCaptureTranslation(stub.Host, () => TranslationMode.GeneralFree, _ => { }),
            new TranslationLruCache(100), stub.Log.Add);
        var inputs = new MacCaptureLoopInputs
        {
            RequestProvider = () => new NativeCaptureRequest { WindowId = 999999, Rect = new NativeRect(100, 100, 400, 120) },
            StyleProvider = () => null!,
            TargetLangProvider = () => cycleLang = lang, // read once at the start of each cycle
            IntervalProvider = () => 100,
            CategoryProvider = () => WindowCategory.Other,
            SelectedRegionProvider = () => new SelectedFrameRect { IsEnabled = true, X = 0, Y = 0, Width = 400, Height = 120 },
            ModeProvider = () => TranslationMode.GeneralFree,
            TextSources = () => [new Line()],
            UseAppTextProvider = () => false,
        };
        // OnRegions runs on the loop's thread, so the list is locked on both the writing and the
        // reading side.
        var callbacks = new MacCaptureLoopCallbacks
        {
            OnStatus = _ => { },
            OnRegions = (regions, _) => { lock (shown) shown.Add((cycleLang, regions.Count)); },
        };
        // The 30 s token bounds the whole run in case the loop never stops by itself.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = Task.Run(() => loop.RunAsync(inputs, callbacks, cts.Token));
        bool Shown(string l) { lock (shown) return shown.Any(s => s.Lang == l && s.Count == 1); }

        // Polls up to 100 times at 50 ms, about 5 s, for a cycle that shows the line under th.
        for (int i = 0; i < 100 && !Shown("th"); i++) await Task.Delay(50);
        Assert.True(Shown("th"), string.Join("\n", stub.Log));
        // Same source text, new target: the loop must show it again under en rather than treat it
        // as already handled.
        lang = "en";
        for (int i = 0; i < 100 && !Shown("en"); i++) await Task.Delay(50);
        cts.Cancel();
        // Awaiting the task lets any exception from RunAsync fail the test.
        await run;
        Assert.True(Shown("en"), string.Join("\n", stub.Log));
    }

    /// <summary>A low-quality OCR row with no translation yet stays in the history for diagnostics;
    /// only an unchanged restatement from the OCR tracker is retired.</summary>
    [Fact]
    public void Capture_history_keeps_skipped_diagnostic_rows()
    {
        var history = new MacCaptureHistory();
        // Append returns the row when the history keeps it and null when the row is retired.
        Assert.NotNull(history.Append(new TranslatedOcrRegion { SourceText = "Open the north gate", IsSkipped = true,
            SkipReason = "ocr_quality_low", ProviderLabel = "LowQualityOcr" }, false));
        Assert.Null(history.Append(new TranslatedOcrRegion { SourceText = "Open the north gate", IsSkipped = true,
            SkipReason = "translation_unchanged", ProviderLabel = "OCR tracker", TranslatedText = "Open the north gate" }, false));
    }
}
