/*
 * Runs a series of self-contained checks over the Mac capture pipeline's helpers and logs one PASS
 * or FAIL line per check through the supplied log action. It returns 0 when no check failed and 1
 * otherwise. Most checks feed fixed inputs to static helpers on the capture loop, font, target and
 * credit types. Later ones build a real MacCaptureLoop over a text-source registry and an injected
 * pasteboard, then drive single cycles or whole runs. Checks that can throw are wrapped, so an
 * exception becomes that check's failure and the remaining checks still run; SKIP lines never
 * count as failures.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Capture.TextSources;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Ocr.Models;
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class CaptureSupportEntry : ISupportEntry
{
    /// <summary>
    /// The capture loop's supporting units in one process: confidence calibration,
    /// paragraph merge, the own-overlay guard, credit and mode mapping, styles, fonts,
    /// capture targets, text sources and Accessibility text correction.
    /// Returns 0 iff every unit passed.
    /// </summary>
    private static async Task<int> RunUnitsAsync(MacAppHost host, string? browsePath, Action<string> log)
    {
        // Failure counter shared by every Check call. It alone decides the return value, so a
        // check that only writes to the log and bypasses Check can never fail the run.
        var failures = 0;
        void Check(string name, bool ok, string detail)
        {
            // Each result is one log line: PASS or FAIL, the check name, then a detail string. The
            // detail carries the observed values, so a failure can be read without rerunning.
            log((ok ? "PASS " : "FAIL ") + name + " — " + detail);
            if (!ok) failures++;
        }

        // Vision calibration: the classifier's 0.60 confidence floor and the
        // Latin 0.75 floor.
        var calibration = new[] { 1.0, 0.5, 0.3, 0.1 }
            .Select(MacCaptureLoop.CalibrateVisionConfidence).ToArray();
        // A raw 0.5 must calibrate to at least 0.75 so it survives the Latin floor, while 0.3 must
        // end below the 0.60 classifier floor. The detail prints all four mapped values with two
        // decimals.
        Check("vision-confidence-calibration",
            calibration[0] >= 0.90 && calibration[1] >= 0.75
            && calibration[2] < 0.6 && calibration[3] < 0.35,
            $"1.0→{calibration[0]:F2} 0.5→{calibration[1]:F2} 0.3→{calibration[2]:F2} " +
            $"0.1→{calibration[3]:F2} (classifier floor 0.60, Latin floor 0.75)");

        // Paragraph merge: stacked wrapped rows become ONE box over
        // the whole paragraph, in reading order.
        var merged = MacCaptureLoop.MergeSelectedRegionRowsToParagraph(
        [
            new OcrTextRegion { Text = "Press any key", X = 10, Y = 40, Width = 90, Height = 12, Confidence = 0.95 },
            new OcrTextRegion { Text = "Welcome back,", X = 10, Y = 10, Width = 100, Height = 12, Confidence = 0.80 },
        ]);
        // The rows are passed bottom row first, so the expected text shows the merge orders them
        // by position: "Welcome back," at Y=10 leads. The box is their union. Y runs from 10 to
        // 40+12=52, giving Height 42, and Width is the wider row's 100 because both rows start at
        // X=10.
        Check("paragraph-merge",
            merged?.Text == "Welcome back, Press any key"
            && merged.Width == 100 && merged.Height == 42,
            $"text=\"{merged?.Text}\" rect=({merged?.X},{merged?.Y} {merged?.Width}x{merged?.Height}) " +
            $"conf={merged?.Confidence:F2} max={merged?.MaxLineConfidence:F2}");

        // The host's own overlay text MUST be rejected; a genuine game row
        // stays clean.
        Check("own-overlay-guard",
            MacCaptureLoop.LooksLikeOwnOverlayContamination("กำลังแปล 1 ข้อความ...")
            && MacCaptureLoop.LooksLikeOwnOverlayContamination("ทุกจอไทย")
            && !MacCaptureLoop.LooksLikeOwnOverlayContamination("Press any key to start"),
            "TGT UI phrases rejected, game text kept");

        // CreditGateErrorDispatcher mapping of the server's credit-gate codes.
        // Doesn't require internet.
        var outOfCredits = CreditGateErrorDispatcher.Dispatch("INSUFFICIENT_CREDITS");
        var planRequired = CreditGateErrorDispatcher.Dispatch("PLAN_REQUIRED");
        // Only the Action of each dispatch is asserted. The titles are only logged, so their
        // wording can change without failing this check.
        Check(
            "credit-gate-mapping",
            outOfCredits.Action == CreditGateErrorAction.ShowTopup
            && planRequired.Action == CreditGateErrorAction.ShowPlanUpgrade,
            $"INSUFFICIENT_CREDITS→{outOfCredits.Action} \"{outOfCredits.Title}\" " +
            $"PLAN_REQUIRED→{planRequired.Action} \"{planRequired.Title}\"");

        // The mode card's key must equal the backend-protocol mode it bills:
        // General Free at the general backend (500-char cap), Cloud Smart at
        // the accurate backend.
        var freeProfile = TranslationModeMap.For(TranslationMode.GeneralFree);
        // General Free must map to backend mode "general" with a 500-character cap, and Cloud
        // Smart must map to "accurate". The profile's Thai hint is only printed.
        Check(
            "free-mode-billing",
            MacAppHost.BackendModeFor(TranslationMode.GeneralFree) == "general"
            && freeProfile.CharCap == 500
            && MacAppHost.BackendModeFor(TranslationMode.CloudSmart) == "accurate",
            $"GeneralFree→mode={MacAppHost.BackendModeFor(TranslationMode.GeneralFree)} " +
            $"cap={freeProfile.CharCap} hint=\"{freeProfile.HintTextThai}\"" +
            $" CloudSmart→mode={MacAppHost.BackendModeFor(TranslationMode.CloudSmart)} (CEO 2026-09-26: 2 credits)");

        // Bundled translation styles: five profiles under data/styles.
        var styles = new StyleProfileLoader()
            .LoadFromDirectory(Path.Combine(AppContext.BaseDirectory, "data", "styles"));
        // The count is exact, so any change to the set of style files under the app's data/styles
        // directory also changes the expected 5. The detail lists each id:name pair.
        Check("styles", styles.Count == 5,
            string.Join(",", styles.Select(s => s.Id + ":" + s.Name)));

        // Thai-capable font families load, and 'Leelawadee UI' resolves
        // to Thonburi.
        var fontFamilies = MacCaptureFonts.LoadThaiCapable();
        // The resolved name must be both inside the loaded Thai-capable list and equal to
        // Thonburi, so a fallback to a family outside that list fails.
        var resolved = MacCaptureFonts.Resolve("Leelawadee UI", fontFamilies);
        Check("thai-fonts",
            fontFamilies.Count > 0
            && fontFamilies.Contains(resolved)
            && resolved == "Thonburi",
            $"count={fontFamilies.Count} first=[{string.Join(", ", fontFamilies.Take(6))}] 'Leelawadee UI'→{resolved}");

        // Browsed game description; TextEdit exists on every desktop Mac,
        // so it is the default target.
        var browseTarget = browsePath ?? "/System/Applications/TextEdit.app";
        // A browse path supplied by the caller replaces the default. Only a non-empty description
        // is required.
        var described = MacCaptureTargets.DescribeBrowsedGame(browseTarget);
        Check(
            "browse-describe",
            !string.IsNullOrEmpty(described),
            $"path={browseTarget} → \"{described}\"");

        // Target-language options: five, Thai-labeled.
        var targetLangs = new[] { "th", "en", "ja", "zh", "ko" }
            .Select(ScreenReaderRegionWatch.TargetLabelThai);
        // SequenceEqual makes order part of the check: the labels must come back in the same th,
        // en, ja, zh, ko order as the codes.
        Check("target-langs", targetLangs.SequenceEqual(["ไทย", "อังกฤษ", "ญี่ปุ่น", "จีน", "เกาหลี"]),
            string.Join(",", targetLangs));

        // Capture-mode ownership: each capture run resolves its backend mode
        // from its own card, whatever the host's global mode is.
        var originalMode = host.Settings.TranslationMode;
        // The host's global mode is changed for this check only. The finally block puts it back so
        // later checks see the original setting, even if a constructor throws.
        try
        {
            // HookText has a null backend mode. Any non-null mode reported below must therefore
            // come from the capture's own mode delegate and not from the host.
            host.Settings.TranslationMode = TranslationMode.HookText;
            var capGeneral = new MacCaptureTranslation(host, () => TranslationMode.GeneralFree, _ => { });
            var capSmart = new MacCaptureTranslation(host, () => TranslationMode.Smart, _ => { });
            // Note that a Smart card is expected to send "balanced". The last clause confirms that
            // the global HookText really maps to null.
            Check("capture-mode-ownership",
                capGeneral.BackendMode == "general"
                && capSmart.BackendMode == "balanced"
                && MacAppHost.BackendModeFor(TranslationMode.HookText) is null,
                $"global=hook_text(backend null=per-char) → card GeneralFree sends " +
                $"{capGeneral.BackendMode}, card Smart sends {capSmart.BackendMode}");
        }
        finally
        {
            host.Settings.TranslationMode = originalMode;
        }

        // OCR language narrowing never locks: it narrows after repeated
        // agreement, probes wide again, and resets on a new source or on
        // wrong-language and unreadable passes.
        var langState = new MacOcrLanguageState(null);
        // Starting a source gives a fresh relation. Three agreeing English passes must then narrow
        // Active to "en", and the next options must request only en-US.
        langState.BeginSource("app:com.example.english");
        for (var i = 0; i < 3; i++) langState.Record(new Dictionary<string, int> { ["en"] = 1 }, 1, true);
        var narrowed = langState.Active == "en"
            && langState.NextOptions(false).Languages?.SequenceEqual(new[] { "en-US" }) == true;
        // Counts NextOptions calls, up to nine, until one returns null Languages, which is a wide
        // probe. If no probe appears within nine calls, probe stays -1 and the check fails.
        var probe = -1;
        for (var i = 1; i <= 9 && probe < 0; i++)
            if (langState.NextOptions(false).Languages == null) probe = i;
        // A single Korean reading while the state is narrowed to English must clear Active.
        langState.Record(new Dictionary<string, int> { ["ko"] = 2 }, 2, true);
        var roll = langState.Active == null; // wrong language → widen again
        // English is narrowed again first, so the reset seen next comes from BeginSource itself
        // and is not left over from the Korean pass.
        for (var i = 0; i < 3; i++) langState.Record(new Dictionary<string, int> { ["en"] = 1 }, 1, true);
        langState.BeginSource("app:com.example.korean");
        var newSource = langState.Active == null; // new title source → fresh relation
        for (var i = 0; i < 3; i++) langState.Record(new Dictionary<string, int> { ["ja"] = 1 }, 1, true);
        var jaNarrowed = langState.Active == "ja";
        // Three passes with empty counts and a false flag must drop the Japanese narrowing as
        // well.
        for (var i = 0; i < 3; i++) langState.Record(new Dictionary<string, int>(), 0, false); // unreadable passes
        var unreadableHarmless = langState.Active == null;
        Check("ocr-language-no-lock",
            narrowed && probe > 0 && roll && newSource && jaNarrowed && unreadableHarmless,
            $"narrowed_en={narrowed} probe_after={probe}_passes probe_ko_drops={roll} " +
            $"new_source_resets={newSource} ja_narrowed={jaNarrowed} " +
            $"{3}_weak_passes_drop={unreadableHarmless}");

        // Char-cap wording: the free tier keeps its own cap wording; paid
        // modes report the 4000-char input cap.
        const string freeCaptureTooLongMessage =
            "โหมดฟรีรองรับข้อความไม่เกิน 500 ตัวอักษรต่อครั้ง กรุณาเลือกกรอบให้เล็กลง หรือใช้เครดิตเพื่อแปลด้วยโหมดเร็ว/สมดุล/แม่นยำ";
        // Only the paid message's prefix is checked, with an ordinal comparison, so the Thai text
        // must match code unit for code unit. The free-tier constant is only printed.
        var paidWording = MacCaptureLoop.PaidTextTooLongMessage(4000);
        Check("char-cap-wording",
            paidWording.StartsWith("ข้อความยาวเกิน 4000 ตัวอักษรต่อครั้ง", StringComparison.Ordinal),
            $"free=\"{freeCaptureTooLongMessage}\" paid=\"{paidWording}\"");

        // The debug capture renderer saves a frame with its translated
        // regions at the frame's size without opening a window.
        try
        {
            // Unique temp root so concurrent runs don't collide.
            var unitsDir = Path.Combine(Path.GetTempPath(), $"tgt-capture-units-{Guid.NewGuid():N}");
            Directory.CreateDirectory(unitsDir);
            var framePath = Path.Combine(unitsDir, "frame.png");
            var renderedPath = Path.Combine(unitsDir, "rendered.png");
            // A blank 320x120 bitmap is saved as the input frame. The rendered output must keep
            // exactly these dimensions.
            using (var frame = new RenderTargetBitmap(new PixelSize(320, 120))) frame.Save(framePath);
            // Window count of the classic desktop lifetime, or -1 when there is no application or
            // no such lifetime. Comparing the count before and after SaveRendered catches any
            // window it leaves open. Without a lifetime, both sides are -1 and compare equal.
            var lifetimeBeforeDebugRender =
                (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                ?.Windows.Count ?? -1;
            var saved = ThaiGameTranslator.Mac.Views.Capture.DebugCaptureWindow.SaveRendered(
                framePath,
                [
                    new TranslatedOcrRegion
                    {
                        OriginalText = "Hello",
                        SourceText = "Hello",
                        TranslatedText = "สวัสดี",
                        X = 10,
                        Y = 10,
                        Width = 120,
                        Height = 30,
                        Confidence = 0.9,
                    },
                ],
                renderedPath);
            var lifetimeAfterDebugRender =
                (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                ?.Windows.Count ?? -1;
            // The output is loaded only when SaveRendered reported success and the file exists.
            // Otherwise renderedImage is null and the size pattern below fails.
            using var renderedImage = saved && File.Exists(renderedPath) ? new Bitmap(renderedPath) : null;
            const string id = "debug-capture-render-no-window";
            var passed = saved
                && renderedImage is { PixelSize: { Width: 320, Height: 120 } }
                && lifetimeAfterDebugRender == lifetimeBeforeDebugRender;
            Check(id, passed,
                $"saved={saved} size={renderedImage?.PixelSize} windows before={lifetimeBeforeDebugRender} " +
                $"after={lifetimeAfterDebugRender}");
            // Errors during cleanup are swallowed, so a leftover file cannot turn a passing render
            // into a failure.
            try { Directory.Delete(unitsDir, true); } catch { /* best effort */ }
        }
        catch (Exception ex)
        {
            // Any exception in the render path counts as a failure of the same named check.
            Check("debug-capture-render-no-window", false, $"{ex.GetType().Name}: {ex.Message}");
        }

        // Target picker: the default list holds exactly one automatic-screen
        // row and no per-display rows; the show-all list holds one row per display.
        try
        {
            // False gives the default list and true the show-all list. Both read the live display
            // set, so the expected display count comes from MacScreens.All when the check runs.
            var defaultTargets = await MacCaptureTargets.LoadAsync(false, null, CancellationToken.None);
            var allTargets = await MacCaptureTargets.LoadAsync(true, null, CancellationToken.None);
            var autoRows = defaultTargets.Count(r => r.Kind == CaptureTargetKind.AutoScreen);
            Check("picker-virtual-rows",
                autoRows == 1
                && defaultTargets.All(r => r.Kind != CaptureTargetKind.Display)
                && allTargets.Count(r => r.Kind == CaptureTargetKind.Display) == MacScreens.All().Count,
                $"default: auto={autoRows} displays={defaultTargets.Count(r => r.Kind == CaptureTargetKind.Display)}; " +
                $"show-all displays={allTargets.Count(r => r.Kind == CaptureTargetKind.Display)} of {MacScreens.All().Count}");
        }
        catch (Exception ex)
        {
            Check("picker-virtual-rows", false, $"{ex.GetType().Name}: {ex.Message}");
        }

        // Source order: WholeGamePatch → Clipboard → UiAutomation → Speech.
        // Accessibility is not a pre-OCR source, so a UI-only cycle imports
        // nothing; a fresh copy becomes a strip over the capture; an
        // opted-out or already-consumed clipboard falls through to the frame
        // gate, capture and OCR.
        const string syntheticSource = "Continue your journey?";
        try
        {
            var registry = new MacTextSourceRegistry(null);
            var change = 1L;
            string? clip = null;
            // The pasteboard is injected: change count, types, text and a number are read from
            // locals. Bumping change and setting clip therefore acts as a new copy. The last value
            // is the same 4242 used as TargetPid below.
            var clipboard = new MacClipboardTextSource(null, TimeSpan.FromHours(1),
                new MacClipboardTextSource.PasteboardAccess(
                    () => change,
                    () => ["public.utf8-plain-text"],
                    () => clip,
                    () => 4242));
            clipboard.Start();
            // Poll runs on the UI thread. This first poll sees change 1 and no text, so there is
            // nothing to import before the first cycle.
            await Dispatcher.UIThread.InvokeAsync(() => { clipboard.Poll(); });

            var uiStub = new FixedTextSource(TextSourceType.UiAutomation, syntheticSource, new TextBounds(150, 150, 100, 20));
            // The Accessibility stub is registered before the clipboard. Yet the expected order
            // puts Clipboard first and also lists WholeGamePatch and Speech, which are not
            // registered here. So Sources follows a fixed type order, not registration order.
            registry.Register(uiStub);
            registry.Register(clipboard);
            var order = string.Join(",", registry.Sources.Select(src => src.Type));
            Check("text-source-order", order == "WholeGamePatch,Clipboard,UiAutomation,Speech", order);

            var loop = new MacCaptureLoop(host,
                new MacCaptureTranslation(host, () => TranslationMode.GeneralFree, _ => { }),
                new TranslationLruCache(5000, null),
                _ => { });
            // UseClipboardProvider reads this local, so flipping it between cycles toggles the
            // opt-in without rebuilding the inputs.
            var copiedTextOn = true;
            var inputs = new MacCaptureLoopInputs
            {
                RequestProvider = () => null,
                StyleProvider = () => null,
                TargetLangProvider = () => "th",
                IntervalProvider = () => 1000,
                CategoryProvider = () => WindowCategory.Other,
                SelectedRegionProvider = () => null,
                ModeProvider = () => TranslationMode.GeneralFree,
                TextSources = () => registry.Sources,
                TargetPid = 4242,
                RunStartedUtc = DateTime.UtcNow.AddMinutes(-1),
                BackingScale = 2,
                UseClipboardProvider = () => copiedTextOn,
            };
            // A 400x200 capture rect at BackingScale 2 is an 800x400 pixel frame, the size the
            // strip below is measured against.
            var request = new NativeCaptureRequest
            {
                WindowId = 77,
                Rect = new NativeRect(100, 100, 400, 200),
            };

            // Only the Accessibility stub has text here, and it is not a pre-OCR source. So this
            // cycle must return no regions and a null source.
            var (uiOnlyRegions, uiOnlySource, _, _) =
                await loop.TextSourcesOnceForTestAsync(inputs, request, WindowCategory.Other);
            // Bumping the change count with new text is a fresh copy. Poll picks it up before the
            // next cycle.
            change++; clip = "Hello there, traveller."; clipboard.Poll();
            var (copiedRegions, copiedSource, _, _) =
                await loop.TextSourcesOnceForTestAsync(inputs, request, WindowCategory.Other);
            // A second copy arrives while the opt-in is off, so that cycle must import nothing.
            change++; clip = "Another copied line"; clipboard.Poll();
            copiedTextOn = false;
            var (_, optedOutSource, _, _) =
                await loop.TextSourcesOnceForTestAsync(inputs, request, WindowCategory.Other);
            copiedTextOn = true;
            // Calling ProvideAsync directly takes the pending second copy. Once the opt-in is back
            // on, the next cycle finds the clipboard already consumed and falls through to
            // capture.
            await clipboard.ProvideAsync(new TextSourceContext(), CancellationToken.None);
            var (nothingRegions, nothingSource, _, _) =
                await loop.TextSourcesOnceForTestAsync(inputs, request, WindowCategory.Other);
            clipboard.Dispose();

            // The expected strip spans the full 800-pixel width and sits at the frame's bottom: Y
            // 334 plus Height 66 reaches 400.
            var strip = copiedRegions.FirstOrDefault();
            Check("text-source-before-ocr",
                uiOnlySource == null && uiOnlyRegions.Count == 0
                && copiedSource == TextSourceType.Clipboard && copiedRegions.Count == 1
                && strip is { X: 0, Y: 334, Width: 800, Height: 66, Text: "Hello there, traveller." }
                && optedOutSource == null
                && nothingSource == null && nothingRegions.Count == 0,
                $"ui-only → {uiOnlySource?.ToString() ?? "none"} (Accessibility is not a pre-OCR source); " +
                $"copy → {copiedSource} strip=({strip?.X},{strip?.Y} {strip?.Width}x{strip?.Height})px of 800x400; " +
                $"opted out → {optedOutSource?.ToString() ?? "none"}; " +
                $"nothing → {nothingSource?.ToString() ?? "none"} (frame gate + capture + OCR run)");
        }
        catch (Exception ex)
        {
            Check("text-source-before-ocr", false, $"{ex.GetType().Name}: {ex.Message}");
        }

        // Row↔element correction: an Accessibility element corrects the OCR
        // rows it agrees with; elements without a row agreement, foreign
        // text and geometry outside the capture are ignored.
        try
        {
            // Taken relative to the capture origin (100,100) and doubled by scale 2, the element
            // at (150,150) 100x20 lands on the first OCR row at (100,100) 200x40. The paragraph
            // element at (118,258) 200x36 becomes (36,316) 400x72 and covers both paragraph rows
            // at Y 320 and 355. The label at Y 400 becomes Y 600, past the 400-pixel frame.
            var cycleGeometry = new CaptureCycleGeometry(new Rect(100, 100, 400, 200), 2, 800, 400);
            var ocr = new[]
            {
                TextRegion("Contlnue your journey?", 100, 100, 200, 40), // agreed slip
                TextRegion("DRAGON SLAYER", 100, 250, 300, 50),          // no element
                TextRegion("Welcome back", 500, 100, 200, 40),           // no agreeing element
                TextRegion("The quick brown fox", 40, 320, 300, 30),     // paragraph, row 1 of 2
                TextRegion("jumps over the lazy dog", 40, 355, 330, 30), // paragraph, row 2 of 2
            };
            var appText = new[]
            {
                TextSourceResult("Continue your journey?", 150, 150, 100, 20), // correction
                TextSourceResult("Settings", 350, 150, 100, 20),               // not in OCR
                TextSourceResult("Offscreen label", 100, 400, 100, 20),        // off the capture
                // One Accessibility element whose text spans both paragraph
                // rows — the rows are folded into one.
                TextSourceResult("The quick brown fox jumps over the lazy dog.", 118, 258, 200, 36),
            };
            // Expected: three replaced rows (the slipped row plus both paragraph rows) from two
            // used elements. "Settings" and the off-capture label contribute nothing.
            var corrected = MacCaptureLoop.ApplyAppTextCorrections(ocr, appText, cycleGeometry, out var replaced, out var used);
            var shown = corrected.Select(r => r.Text).ToList();
            // The folded paragraph keeps the union of its OCR rows, not the element's box: X 40 to
            // 40+330 and Y 320 to 355+30=385, giving 330x65.
            var paragraph = corrected.FirstOrDefault(r => r.Text.StartsWith("The quick", StringComparison.Ordinal));
            Check("app-text-corrects-ocr",
                shown.SequenceEqual([
                    "Continue your journey?",
                    "DRAGON SLAYER",
                    "Welcome back",
                    "The quick brown fox jumps over the lazy dog.",
                ])
                && replaced == 3 && used == 2
                && paragraph is { X: 40, Y: 320, Width: 330, Height: 65 },
                $"rows=[{string.Join(" | ", shown)}] replacedRows={replaced} usedElements={used} " +
                $"merged=({paragraph?.X},{paragraph?.Y} {paragraph?.Width}x{paragraph?.Height})");

            // Text agreement: exact or slipped readings agree; other labels,
            // longer off-box text and empty comparisons are distinct.
            var comparison = MacCaptureLoop.TextsAgree("Contlnue your journey?", "Continue your journey?")
                && MacCaptureLoop.TextsAgree("続けますか", "続けますか？")
                && !MacCaptureLoop.TextsAgree("Welcome back", "Settings")
                && !MacCaptureLoop.TextsAgree("Hello", "Hello world, this is a much longer text beyond the box")
                && !MacCaptureLoop.TextsAgree("", "Settings");
            // The 0.7 in the detail is only printed. The five cases decide the check: a one-letter
            // slip, a trailing fullwidth question mark on Japanese text, a different label, a much
            // longer text and an empty reading.
            Check("app-text-agreement", comparison,
                $"slip ok, CJK ok, different label / longer off-box text / empty rejected (threshold {0.7})");
        }
        catch (Exception ex)
        {
            // An exception from either of the two checks above is reported under
            // app-text-corrects-ocr.
            Check("app-text-corrects-ocr", false, $"{ex.GetType().Name}: {ex.Message}");
        }

        // Live check: a normal window of another app, larger than 200×150,
        // goes through one Accessibility-corrected cycle. The app-text
        // opt-out and the game category must leave OCR untouched; a window
        // whose elements agree with no OCR row is skipped, not failed.
        try
        {
            var accessibility = new MacAccessibilityTextSource(null);
            // Without Accessibility permission, the live check is logged as SKIP and does not
            // count as a failure.
            if (!accessibility.IsAvailable)
            {
                log("SKIP app-text-live: Accessibility not granted to this app");
            }
            else
            {
                // Takes the first window not owned by this app, on layer 0 and larger than
                // 200x150. With none available, the check is skipped.
                var windows = await MacHelper.Shared.GetWindowsAsync(true, CancellationToken.None);
                var window = windows.FirstOrDefault(x =>
                    !x.IsOwnApp && x.Layer == 0 && x.Bounds.Width > 200 && x.Bounds.Height > 150);
                if (window == null)
                {
                    log("SKIP app-text-live: no on-screen window of another app");
                }
                else
                {
                    // A separate registry holds only the Accessibility source, so corrections in
                    // this cycle can come from nothing else. Log lines are collected to find the
                    // cycle's AppText line.
                    var registry = new MacTextSourceRegistry(null);
                    registry.Register(accessibility);
                    var lines = new List<string>();
                    var loop = new MacCaptureLoop(host,
                        new MacCaptureTranslation(host, () => TranslationMode.GeneralFree, _ => { }),
                        new TranslationLruCache(5000, null),
                        line => lines.Add(line));
                    var inputs = new MacCaptureLoopInputs
                    {
                        RequestProvider = () => null,
                        StyleProvider = () => null,
                        TargetLangProvider = () => "th",
                        IntervalProvider = () => 1000,
                        CategoryProvider = () => WindowCategory.Other,
                        SelectedRegionProvider = () => null,
                        ModeProvider = () => TranslationMode.GeneralFree,
                        TextSources = () => registry.Sources,
                        TargetPid = window.Pid,
                    };
                    var request = new NativeCaptureRequest
                    {
                        WindowId = window.Id,
                        Rect = window.Bounds,
                    };
                    var stopwatch = Stopwatch.StartNew();
                    var (ocr, rows) = await loop.AppTextOnceForTestAsync(inputs, request, WindowCategory.Other);
                    // Rows absent from the OCR list were produced by corrections. Rows present
                    // there are OCR rows passed through unchanged.
                    var appTextRows = rows.Count(r => !ocr.Contains(r));
                    var ocrKept = rows.Count(r => ocr.Contains(r));
                    // The fallback text also contains "AppText", so the slice in the detail starts
                    // at that word in both cases.
                    var cycleLine = lines.LastOrDefault(l => l.Contains("AppText cycle=", StringComparison.Ordinal))
                        ?? "(no AppText line: no element matched a row)";

                    // Same providers as the normal inputs, except that the app-text opt-in returns
                    // false.
                    var optOutInputs = new MacCaptureLoopInputs
                    {
                        RequestProvider = inputs.RequestProvider,
                        StyleProvider = inputs.StyleProvider,
                        TargetLangProvider = inputs.TargetLangProvider,
                        IntervalProvider = inputs.IntervalProvider,
                        CategoryProvider = inputs.CategoryProvider,
                        SelectedRegionProvider = inputs.SelectedRegionProvider,
                        ModeProvider = inputs.ModeProvider,
                        TextSources = inputs.TextSources,
                        TargetPid = window.Pid,
                        UseAppTextProvider = () => false,
                    };
                    var (optOutOcr, optOutRows) = await loop.AppTextOnceForTestAsync(optOutInputs, request, WindowCategory.Other);
                    // The normal inputs are used with the Game category, so only the category
                    // differs from the first cycle.
                    var (gameOcr, gameRows) = await loop.AppTextOnceForTestAsync(inputs, request, WindowCategory.Game);
                    // ReferenceEquals requires the cycle to hand back the very OCR list it
                    // received, not an equal rebuilt list.
                    var optOutUntouched = ReferenceEquals(optOutOcr, optOutRows);
                    var gameUntouched = ReferenceEquals(gameOcr, gameRows);

                    // If nothing changed and both bypass paths left OCR alone, this window simply
                    // had no agreeing elements. It is logged as SKIP instead of judged.
                    if (appTextRows == 0 && ocrKept == ocr.Count && optOutUntouched && gameUntouched)
                    {
                        log($"SKIP app-text-live: app=\"{window.AppName}\" window={window.Id} ocrRows={ocr.Count} " +
                            "— no Accessibility element agreed with an OCR row in this window, so OCR was kept (correct); " +
                            $"open a plain TextEdit/Notes window in front to see corrections. ms={stopwatch.ElapsedMilliseconds}");
                    }
                    else
                    {
                        var appTextAt = cycleLine.IndexOf("AppText", StringComparison.Ordinal);
                        // Besides the bypass results, the check needs at least one corrected row
                        // and no more rows than OCR produced.
                        Check("app-text-live",
                            ocr.Count > 0 && appTextRows >= 1 && rows.Count <= ocr.Count
                            && optOutUntouched && gameUntouched,
                            $"app=\"{window.AppName}\" window={window.Id} ocrRows={ocr.Count} → rows={rows.Count} " +
                            $"(appText rows={appTextRows}, ocr kept={ocrKept}) " +
                            $"optOut untouched={optOutUntouched} game untouched={gameUntouched} " +
                            $"ms={stopwatch.ElapsedMilliseconds} | {cycleLine[(appTextAt >= 0 ? appTextAt : 0)..]}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Check("app-text-live", false, $"{ex.GetType().Name}: {ex.Message}");
        }

        // The clipboard source is armed only while an opted-in run is going,
        // disarmed after it, and copied text never reaches the log; an
        // opted-out run never arms it.
        try
        {
            var change = 1L;
            string? clip = null;
            var clipboard = new MacClipboardTextSource(null, TimeSpan.FromHours(1),
                new MacClipboardTextSource.PasteboardAccess(
                    () => change,
                    () => ["public.utf8-plain-text"],
                    () => clip,
                    () => 4242));
            // This is a fresh pasteboard and clipboard source, so arming state from the earlier
            // check cannot carry over.
            clipboard.Start();
            var registry = new MacTextSourceRegistry(null);
            registry.Register(clipboard);
            var lines = new List<string>();
            // The log callback runs on the loop's thread-pool thread. The list is therefore locked
            // both here and when the snapshot is taken.
            var loop = new MacCaptureLoop(host,
                new MacCaptureTranslation(host, () => TranslationMode.GeneralFree, _ => { }),
                new TranslationLruCache(5000, null),
                line => { lock (lines) lines.Add(line); });
            var copiedTextOn = true;
            // The eight-second cap ends the run if no clipboard cycle cancels it first.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));

            var inputs = new MacCaptureLoopInputs
            {
                RequestProvider = () => new NativeCaptureRequest
                {
                    WindowId = 987654321,
                    Rect = new NativeRect(100, 100, 400, 200),
                },
                StyleProvider = () => null,
                TargetLangProvider = () => "th",
                IntervalProvider = () => 200,
                CategoryProvider = () => WindowCategory.Other,
                SelectedRegionProvider = () => new SelectedFrameRect { X = 0, Y = 0, Width = 400, Height = 200, IsEnabled = true },
                ModeProvider = () => TranslationMode.GeneralFree,
                TextSources = () => registry.Sources,
                TargetPid = 4242,
                RunStartedUtc = DateTime.UtcNow.AddSeconds(-1),
                BackingScale = 2,
                UseClipboardProvider = () => copiedTextOn,
            };
            var sawClipboardCycle = false;
            var callbacks = new MacCaptureLoopCallbacks
            {
                OnStatus = _ => { },
                OnRegions = (_, _) => { },
                OnPostTranslate = _ => { if (sawClipboardCycle) cts.Cancel(); },
                OnTargetLost = _ => false,
            };
            // The loop runs on the thread pool while this method polls Armed every 50 ms, at most
            // 40 times (two seconds), waiting for the run to arm the clipboard.
            var run = Task.Run(() => loop.RunAsync(inputs, callbacks, cts.Token));
            for (var i = 0; i < 40 && !clipboard.Armed; i++)
                await Task.Delay(50);
            var armedDuringRun = clipboard.Armed;

            // The distinctive marker in the copied text lets every log line be searched for a
            // leak.
            change++; clip = "Zq7marker copied secret line"; clipboard.Poll();
            // The flag is set only after the copy, so the first OnPostTranslate after it cancels
            // the run. Earlier translations leave the run going.
            sawClipboardCycle = true;
            await run;
            // An empty Background-priority dispatch lets queued UI-thread work, such as disarming,
            // finish before Armed is read.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            var disarmedAfterRun = !clipboard.Armed;

            string[] snapshot;
            lock (lines) snapshot = lines.ToArray();
            var leaked = snapshot.Where(l => l.Contains("Zq7marker", StringComparison.Ordinal)).ToList();
            // Redaction is recognized by either placeholder form, "<clipboard " or " text=<",
            // appearing in any log line.
            var redacted = snapshot.Any(l =>
                l.Contains("<clipboard ", StringComparison.Ordinal) || l.Contains(" text=<", StringComparison.Ordinal));
            var clipboardCycle = snapshot.Any(l => l.Contains("source=Clipboard", StringComparison.Ordinal));

            copiedTextOn = false;
            // The opted-out run has a 600 ms cap. With no OnPostTranslate callback, only that
            // timeout ends it.
            using var cts2 = new CancellationTokenSource(TimeSpan.FromMilliseconds(600));
            var quiet = new MacCaptureLoopCallbacks
            {
                OnStatus = _ => { },
                OnRegions = (_, _) => { },
                OnTargetLost = _ => false,
            };
            await Task.Run(() => loop.RunAsync(inputs, quiet, cts2.Token));
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            // Armed is read after the opted-out run and after another UI-thread flush. It must
            // still be false.
            var optedOutNeverArmed = !clipboard.Armed;
            clipboard.Dispose();

            Check("clipboard-run-scoped-and-redacted",
                armedDuringRun && disarmedAfterRun && clipboardCycle && redacted
                && leaked.Count == 0 && optedOutNeverArmed,
                $"armedDuringRun={armedDuringRun} disarmedAfterRun={disarmedAfterRun} " +
                $"clipboardCycle={clipboardCycle} redactedLines={redacted} " +
                $"leakedLines={leaked.Count}" +
                (leaked.Count > 0 ? " first=" + leaked[0][..Math.Min(120, leaked[0].Length)] : string.Empty) +
                $" optedOutNeverArmed={optedOutNeverArmed}");
        }
        catch (Exception ex)
        {
            Check("clipboard-run-scoped-and-redacted", false, $"{ex.GetType().Name}: {ex.Message}");
        }

        log($"units finished failures={failures}");
        // Returns 0 when no Check failed and 1 otherwise. Skipped checks never touch the counter.
        return failures == 0 ? 0 : 1;
    }
}
