/*
 * Runs a command-line self-test of the macOS screen reader and returns the number of failed checks
 * as the exit value. RunAsync reads the arguments after the flag and always runs the static,
 * OCR-ladder and speak checks. It then runs the optional rect, stage, translate, cloud, ui and
 * demo phases that the arguments name. Every check goes through Report, which logs a PASS, FAIL or
 * INFO line tagged with the run marker and counts failures in a shared field, so the final count
 * covers every phase. The translate and cloud phases restore the saved session first, and the
 * stage and direct-translate phases build their own controllers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Services.ScreenReader;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using Controls = Avalonia.Controls;
using Layout = Avalonia.Layout;
using ScreenReaderViews = ThaiGameTranslator.Mac.Views.ScreenReader;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Self-test of the macOS screen reader: style catalog, voices, L16 PCM wrapping, the
/// watch-loop gate, the OCR ladder on rendered captions, speak-wait and cancel.
/// `rect=X,Y,W,H` reads a patch of the desktop for real; `stage` puts a captioned
/// window on screen and watches it; `translate` and `cloud` exercise the AI translation
/// and cloud voice paths with their billing; `ui` renders the real shell and drives its
/// frame, toolbar and hotkeys; `demo` opens the window and holds it for a human.
/// </summary>
public sealed class ScreenReaderSupportEntry : ISupportEntry
{
    /// <summary>
    /// The flag that selects this entry. Only the arguments after it are read as self-test options.
    /// </summary>
    public string Flag => "--screenreader-selftest";

    /// <summary>
    /// Framework path for the three CoreGraphics imports below, which are used only to synthesize
    /// real keystrokes in PostCtrlOptShift.
    /// </summary>
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    /// <summary>
    /// Creates a keyboard event for a virtual key code, as a key-down or key-up. It returns a
    /// native object that the caller must release, which PostCtrlOptShift does after posting it.
    /// </summary>
    [DllImport(CoreGraphics)]
    private static extern nint CGEventCreateKeyboardEvent(nint source, ushort keycode, [MarshalAs(UnmanagedType.I1)] bool keyDown);

    /// <summary>
    /// Sets the modifier flags on an event before it is posted.
    /// </summary>
    [DllImport(CoreGraphics)]
    private static extern void CGEventSetFlags(nint e, ulong flags);

    /// <summary>
    /// Posts the event at the tap location given by the first argument. PostCtrlOptShift passes 0
    /// for it.
    /// </summary>
    [DllImport(CoreGraphics)]
    private static extern void CGEventPost(int tap, nint e);

    /// <summary>
    /// Assigned at the top of RunAsync. Report reads its logger, so nothing may report before
    /// RunAsync has run.
    /// </summary>
    private MacAppHost _host = null!;
    /// <summary>
    /// Tag written into every report line so that one run's lines can be picked out of a shared
    /// log.
    /// </summary>
    private string _marker = "";
    /// <summary>
    /// Incremented only by checks that report false. INFO lines leave it unchanged. RunAsync
    /// returns it as the result.
    /// </summary>
    private int _failures;

    /// <summary>
    /// Logs one check. A null pass means informational: it is logged as INFO and never counts as a
    /// failure.
    /// </summary>
    private void Report(string check, bool? pass, string evidence)
    {
        // The three-way verdict: null gives INFO, true gives PASS, false gives FAIL.
        var verdict = pass is null ? "INFO" : pass.Value ? "PASS" : "FAIL";
        if (pass == false) _failures++;
        _host.Logger.Info($"[mac-screen-reader][selftest] {_marker} {verdict} {check}: {evidence}");
    }

    /// <summary>
    /// Runs the phases in a fixed order and returns the failure count. Zero means every check that
    /// reported a verdict passed.
    /// </summary>
    public async Task<int> RunAsync(MacAppHost host, string[] args, Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        // Sets the helper's default log sink only if none is set yet, so an existing sink is kept.
        MacHelper.DefaultLog ??= host.Logger.Info;
        var flagIndex = ISupportEntry.IndexOfFlag(args, Flag);
        var rest = args.Skip(flagIndex + 1).ToList();
        // A "marker=" argument is matched without regard to case, so "Marker=run7" gives "run7".
        // Without one, the marker is the first 8 hex characters of a new GUID.
        _marker = rest.FirstOrDefault(a => a.StartsWith("marker=", StringComparison.OrdinalIgnoreCase))?["marker=".Length..]
                  ?? Guid.NewGuid().ToString("N")[..8];
        // Each argument is tried as a rect, with its "rect=" prefix stripped if present. This
        // means a bare argument that TryParseRect accepts also counts. The first argument that
        // parses wins; if none parses, rect has no value.
        var rect = rest.Select(a => ScreenReaderModeView.TryParseRect(a.StartsWith("rect=", StringComparison.OrdinalIgnoreCase) ? a["rect=".Length..] : a, out var r) ? r : (Avalonia.Rect?)null).FirstOrDefault(r => r.HasValue);

        Report("start", null, $"args=[{string.Join(" ", rest)}] version={host.Version.Version}");

        // The speech service and the controller below live until RunAsync returns, so every phase
        // that receives them shares the same instances.
        using var speech = new MacSpeechService();
        var cacheDir = Path.Combine(host.DataDirectory, "cache", "screen-reader");
        var logLines = new ConcurrentQueue<string>();
        // The controller's log callback queues each line and also forwards it to the host logger.
        using var controller = new MacScreenReaderController(speech, cacheDir, l => { logLines.Enqueue(l); host.Logger.Info(l); });
        // An exception from any phase skips all later phases and is reported as a failed "crash"
        // check. The "finished" line is still written afterwards.
        try
        {
            await StaticChecksAsync(speech, controller);
            await LadderChecksAsync(controller);
            await SpeakCheckAsync(controller);

            // Reading the desktop happens only when some argument parsed as a rect.
            if (rect.HasValue) await ReadRectAsync(controller, rect.Value);
            // Restores the session once when either translate or cloud is asked for, because both
            // need a signed-in user.
            if (rest.Any(a => a.Equals("translate", StringComparison.OrdinalIgnoreCase)) ||
                rest.Any(a => a.Equals("cloud", StringComparison.OrdinalIgnoreCase)))
                await RestoreSessionAsync();
            // Stage takes precedence over translate. With both arguments, translate only turns on
            // the stage's translator, and the direct translation check does not run.
            if (rest.Any(a => a.Equals("stage", StringComparison.OrdinalIgnoreCase)))
                await StageAsync(speech, cacheDir, rest.Any(a => a.Equals("translate", StringComparison.OrdinalIgnoreCase)));
            else if (rest.Any(a => a.Equals("translate", StringComparison.OrdinalIgnoreCase)))
                await TranslateDirectAsync(speech, cacheDir);
            // The cloud check installs its cloud synthesizer on the shared controller, so it runs
            // after the phases that use local voices.
            if (rest.Any(a => a.Equals("cloud", StringComparison.OrdinalIgnoreCase)))
                await CloudAsync(controller);
            // The UI check opens the real main window and drives it.
            if (rest.Any(a => a.Equals("ui", StringComparison.OrdinalIgnoreCase)))
                await UiAsync();
            // Demo runs last because it holds a window open for a set time.
            if (rest.Any(a => a.Equals("demo", StringComparison.OrdinalIgnoreCase)))
                await DemoAsync(rest);
        }
        catch (Exception ex) { Report("crash", false, ex.ToString()); }

        // Passes only when no check has failed. The same count is returned as the exit value.
        Report("finished", _failures == 0, $"failures={_failures}");
        return _failures;
    }

    // ─── static wiring: styles, voices, permission, PCM, L16 ─────────────

    private async Task StaticChecksAsync(MacSpeechService speech, MacScreenReaderController controller)
    {
        // Expects exactly five styles, with "general" first. The log line lists each id, its name
        // and its locked-term count.
        var styles = ScreenReaderStyleCatalog.Load(_host.DataDirectory, _host.Logger.Info);
        Report("styles", styles.Count == 5 && styles[0].Id == "general",
            $"source={ScreenReaderStyleCatalog.Source} ids=" + string.Join(",", styles.Select(s => $"{s.Id}:{s.Name}:{s.LockedTerms.Count}")));

        // Readiness comes from the shared logic; the remediation wording must be mac wording.
        var (capResult, standard) = controller.CapabilityDetail(true);
        // Passes when the shared capability logic reports that the reader can be used. The status,
        // the count of fix steps and the local voice label are logged as evidence.
        Report("capability", capResult.CanUse,
            $"readiness={capResult.Readiness} status=\"{capResult.StatusThai}\" standard_thai_only={standard} " +
            $"steps={capResult.FixStepsThai.Count} local_label=\"{MacScreenReaderVoices.LocalVoiceLabel(speech)}\"");
        // Every install step must be free of the word "Windows", and the second step (index 1)
        // must name "Manage Voices". A list with fewer than two steps throws, and the exception
        // ends up as the crash report.
        Report("install-steps-mac", MacScreenReaderVoices.InstallThaiVoiceSteps().All(s => !s.Contains("Windows", StringComparison.Ordinal)) &&
                                    MacScreenReaderVoices.InstallThaiVoiceSteps()[1].Contains("Manage Voices", StringComparison.Ordinal),
            string.Join(" | ", MacScreenReaderVoices.InstallThaiVoiceSteps()));

        // Voice-by-script against the real voice list, and the "no voice installed"
        // notice naming the language it asked for.
        var voices = new[] { "th", "en", "zh", "ja", "ko" }.Select(l => (lang: l, voice: speech.FindVoiceFor(l))).ToList();
        // A Thai voice must exist. The English voice may be missing, but if one is found its
        // identifier must not start with the listed com.apple.speech.synthesis.voice. prefix.
        var en = voices.First(p => p.lang == "en").voice;
        Report("voice-by-script", voices.First(p => p.lang == "th").voice is not null &&
                                  (en is null || !en.Identifier.StartsWith("com.apple.speech.synthesis.voice.", StringComparison.OrdinalIgnoreCase)),
            string.Join(" ", voices.Select(p => $"{p.lang}={p.voice?.Name ?? "-"}({p.voice?.Identifier ?? "-"})")));
        // The missing-voice notice for Japanese must contain "macOS".
        Report("missing-voice-notice", MacScreenReaderVoices.MissingVoiceNoticeThai("ja").Contains("macOS", StringComparison.Ordinal),
            MacScreenReaderVoices.MissingVoiceNoticeThai("ja"));

        // L16 framing: a real WAV with the right rate stamped in.
        var pcm = new byte[24000 / 5];
        // 24000/5 gives 4800 zero bytes of PCM. The expected file is 44 + 4800 = 4844 bytes,
        // starting with 'R', with the sample rate 24000 read back as a 32-bit integer at byte 24,
        // which is where a standard RIFF/WAV header keeps it.
        var wav = MacAudioClipPlayer.WrapL16AsWav(pcm, 24000);
        Report("l16-wav", wav.Length == 44 + pcm.Length && wav[0] == 'R' && BitConverter.ToInt32(wav, 24) == 24000,
            $"bytes={wav.Length} rate={BitConverter.ToInt32(wav, 24)}");

        // The watch-loop gate: Thai is spoken, English is translated, and with
        // translation off English is spoken as it is.
        var goodDecision = ScreenReaderRegionWatch.Decide("สวัสดีครับ", null, null, "th", true);
        // Decide takes the text, two null arguments, the target language "th" and the translate
        // switch.
        var keyDecision = ScreenReaderRegionWatch.Decide("Press any key to start", null, null, "th", true);
        var offDecision = ScreenReaderRegionWatch.Decide("Press any key to start", null, null, "th", false);
        // Thai text is spoken as it is. English with translation on must be translated. English
        // with translation off is spoken as it is, with the reason "no_translate".
        Report("decide", goodDecision.Action == RegionWatchAction.SpeakAsIs && keyDecision.Action == RegionWatchAction.Translate &&
                         offDecision.Action == RegionWatchAction.SpeakAsIs && offDecision.Reason == "no_translate",
            $"th={goodDecision.Action}/{goodDecision.Reason} en={keyDecision.Action}/{keyDecision.Reason} off={offDecision.Action}/{offDecision.Reason}");

        // The ladder must have exactly two rungs, "vision:auto" then "vision:th". A separate rung
        // built for "ja" must ask Vision for "ja-JP" first.
        var ladder = controller.Ladder();
        Report("ladder", ladder.Count == 2 &&
                         ladder[0].Id == "vision:auto" && ladder[1].Id == "vision:th" &&
                         MacScreenReaderController.RungFor("ja").Options.Languages![0] == "ja-JP",
            string.Join(" → ", ladder.Select(r => r.Id)));

        // AVFoundation has to be physically loadable before the voice picker can ask
        // it for voices.
        var loaded = await Task.Run(() => MacObjc.TryLoadFramework("AVFoundation"));
        // The framework load runs through Task.Run so it happens off the calling thread. The check
        // fails if the load returns false.
        Report("avfoundation", loaded, $"loaded={loaded}");
    }

    // ─── ladder against the real Vision engine, real script by script ────

    private async Task LadderChecksAsync(MacScreenReaderController controller)
    {
        // Caption images are written under the cache directory. The UI check later reuses
        // caption-zh.png as the gender prompt's picture when it exists.
        var dir = Path.Combine(_host.DataDirectory, "cache", "screen-reader", "selftest");
        Directory.CreateDirectory(dir);

        (string lang, string[] lines, string expect)[] cases =
        {
            ("en", new[] { "Lin Yuan:", "Press any key to start the journey." }, "Press any key"),
            ("th", new[] { "สวัสดีครับ วันนี้อากาศดีมาก", "กดปุ่มใดก็ได้เพื่อเริ่มเกม" }, "สวัสดีครับ"),
            ("zh", new[] { "林远：", "你好，很高兴见到你。我们出发吧" }, "你好"),
            ("ja", new[] { "こんにちは、元気ですか？", "さあ、行きましょう" }, "こんにちは"),
            ("ko", new[] { "안녕하세요, 반갑습니다", "같이 가요" }, "안녕하세요"),
        };

        // For each script, the caption is rendered, run through OCR, passed through the gate and
        // split into speaker name and body. A case passes only if the OCR text contains the
        // expected phrase and Decide detects the case's own language.
        foreach (var (lang, lines, expect) in cases)
        {
            var png = Path.Combine(dir, $"caption-{lang}.png");
            RenderCaption(lines, png);
            // The frame is built by hand with a new random digest each time, so every case is seen
            // as a fresh frame.
            var frame = new ScreenReaderFrame(png, Guid.NewGuid().ToString("N"), 900, 160, 1.0, new NativeRect(0, 0, 900, 160), 0);
            var sw = Stopwatch.StartNew();
            // OcrBestAsync may return null. A null result fails the case, and the log shows model
            // "none" and confidence 0.
            var pass = await controller.OcrBestAsync(frame, CancellationToken.None, true);
            var decision = ScreenReaderRegionWatch.Decide(pass?.Text, null, null, "th", true);
            // The name and body split is logged only. For example, the English case's first line
            // "Lin Yuan:" is a candidate name.
            var (name, body) = ScreenReaderSpeakerName.SplitNameAndBody(pass?.Lines);
            var pass2 = pass is not null && pass.Text.Contains(expect, StringComparison.Ordinal) && decision.Lang == lang;
            Report($"ocr-{lang}", pass2,
                $"model={pass?.RecModel ?? "none"} conf={pass?.MeanConfidence ?? 0:F2} lang={decision.Lang} action={decision.Action} " +
                $"name=\"{name ?? "-"}\" body=\"{body}\" ms={sw.ElapsedMilliseconds}");
        }
    }

    /// <summary>
    /// Draws caption lines into a PNG without opening a window. The font list gives fallbacks for
    /// the Thai, Chinese, Japanese and Korean cases.
    /// </summary>
    private static void RenderCaption(string[] lines, string path)
    {
        var panel = new Controls.StackPanel { Width = 900, Height = 160, Background = new SolidColorBrush(Color.Parse("#141828")) };
        foreach (var line in lines)
            panel.Children.Add(new Controls.TextBlock
            {
                Text = line, FontSize = 34, Foreground = Brushes.White, Margin = new Thickness(24, 12, 24, 0),
                FontFamily = new FontFamily("Thonburi, Hiragino Sans GB, Hiragino Sans, Apple SD Gothic Neo, Helvetica"),
            });
        // Measure and Arrange must run before Render. Without them the panel has no layout and
        // nothing is drawn.
        panel.Measure(new Avalonia.Size(900, 160));
        panel.Arrange(new Avalonia.Rect(0, 0, 900, 160));
        // 1800x320 pixels at 192 DPI is twice the 900x160 layout, because Avalonia's base is 96
        // DPI.
        var bmp = new RenderTargetBitmap(new PixelSize(1800, 320), new Avalonia.Vector(192, 192));
        // The bitmap is disposed even when Render or Save throws.
        try { bmp.Render(panel); bmp.Save(path); }
        finally { bmp.Dispose(); }
    }

    // ─── speak-wait: the driver never hears itself ───────────────────────

    private async Task SpeakCheckAsync(MacScreenReaderController controller)
    {
        // started stays -1 unless the controller calls audioReady. It then holds the milliseconds
        // until audio began.
        var sw = Stopwatch.StartNew();
        var started = -1L;
        // With wait: true the call should return only when the utterance ends.
        await controller.SpeakAsync("ทดสอบเสียงอ่านหน้าจอ", wait: true, CancellationToken.None, audioReady: () => started = sw.ElapsedMilliseconds);
        var finished = sw.ElapsedMilliseconds;
        // Passes when audio started and the call returned more than 500 ms after that. This shows
        // the await lasted through the speech and did not end when playback began.
        Report("speak-wait", started >= 0 && finished - started > 500,
            $"started_at={started}ms finished_at={finished}ms (awaited to the end of the utterance)");

        // A long Thai utterance, cancelled mid-way: it must go silent well inside
        // the time it would otherwise take to say the whole thing.
        using var cts = new CancellationTokenSource(700);
        // The token cancels after 700 ms. The check needs an OperationCanceledException and a
        // return within 1500 ms. If the sentence ended before 700 ms, no exception is thrown and
        // the check fails.
        var sw2 = Stopwatch.StartNew();
        var cancelled = false;
        try
        {
            await controller.SpeakAsync("นี่คือประโยคยาวสำหรับทดสอบการหยุดเสียงกลางคัน ระบบต้องเงียบทันทีเมื่อกดหยุด", wait: true, cts.Token);
        }
        catch (OperationCanceledException) { cancelled = true; }
        Report("speak-cancel", cancelled && sw2.ElapsedMilliseconds < 1500, $"cancelled={cancelled} after={sw2.ElapsedMilliseconds}ms");
    }

    // ─── an explicit rect through the real window-capture path ───────────

    private async Task ReadRectAsync(MacScreenReaderController controller, Avalonia.Rect rect)
    {
        // The parsed Avalonia rect is passed on as a NativeRect with the same values.
        var native = new NativeRect(rect.X, rect.Y, rect.Width, rect.Height);
        var png = Path.Combine(_host.DataDirectory, "cache", "screen-reader", "selftest", "read-rect.png");
        var sw = Stopwatch.StartNew();
        // One capture, OCR and gate pass over the rect, which returns the frame, the OCR result
        // and the decision together.
        var (frame, pass, decision) = await controller.ReadOnceAsync(native, png);
        var ms = sw.ElapsedMilliseconds;
        // Passes when a frame was captured and the decision carries non-blank text. Capture time,
        // OCR model, confidence and language are logged.
        Report("read-rect", frame is not null && !string.IsNullOrWhiteSpace(decision.Text),
            $"rect={native} png={png} frame={frame?.Width}x{frame?.Height} capture_ms={frame?.CaptureMs:0} ocr={pass?.RecModel ?? "none"} " +
            $"conf={pass?.MeanConfidence ?? 0:F2} lang={decision.Lang ?? "-"} action={decision.Action} ms={ms} text=\"{decision.Text}\"");
        // Nothing to speak, so the speak check is skipped rather than failed.
        if (string.IsNullOrWhiteSpace(decision.Text)) return;

        var speakSw = Stopwatch.StartNew();
        await controller.SpeakAsync(decision.Text, wait: true, CancellationToken.None);
        // More than 300 ms spent in a waited speak is taken as evidence that audio actually
        // played.
        Report("read-rect-speak", speakSw.ElapsedMilliseconds > 300, $"spoken_ms={speakSw.ElapsedMilliseconds} voice=local");
    }

    // ─── the live watch loop over a real captioned window ────────────────

    /// <summary>
    /// A stage window with a caption band, the controller watching it, and one caption
    /// at a time streamed in — each line has to travel the whole real loop (capture of
    /// the window's own rect, ocr, gate, translate, speak) and show up in the watch log.
    /// Steps: a key prompt (must Translate), Thai (must speak, no translate), the same
    /// Thai again after a blank (must be dropped as a duplicate), then Chinese (must
    /// translate).
    /// </summary>
    private async Task StageAsync(MacSpeechService speech, string cacheDir, bool translate)
    {
        // A separate controller with its own log queue, so each step's decision can be found among
        // this controller's lines only.
        var lines = new ConcurrentQueue<string>();
        using var controller = new MacScreenReaderController(speech, cacheDir, l => { lines.Enqueue(l); _host.Logger.Info(l); });
        // Replaces capture with a direct rect capture that sets ExcludeOwnApp to false. This is
        // needed because the stage window belongs to this process.
        controller.Capture = async (r, outPath, ct) =>
        {
            var cap = await MacHelper.Shared.CaptureAsync(new NativeCaptureRequest { Rect = r, OutPath = outPath, ExcludeOwnApp = false }, ct);
            // If the capture reports no path, the requested output path is used.
            return new ScreenReaderFrame(cap.Path ?? outPath, cap.Digest, cap.Width, cap.Height, cap.Scale, cap.Source, cap.TotalMs);
        };
        // Turns translation on or off in the watch gate, which in turn sets which reason each step
        // expects.
        controller.TranslateEnabled = translate;

        // A window holding just the caption band (900x150 at 1x) near the top-left
        // of the primary screen.
        var screen = MacScreens.Primary();
        // The stage sits 120 and 160 units in from the primary screen's top-left corner.
        var stageRect = new Avalonia.Rect(screen.Frame.X + 120, screen.Frame.Y + 160, 900, 150);
        var caption = new Controls.TextBlock { FontSize = 36, Foreground = Brushes.White, Margin = new Thickness(24, 20), FontFamily = new FontFamily("Thonburi, Hiragino Sans GB, Helvetica"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // Borderless, topmost and shown without activation, so the stage stays on top without
        // taking focus.
        var window = new Controls.Window
        {
            SystemDecorations = Controls.SystemDecorations.None, CanResize = false, ShowInTaskbar = false, Topmost = true,
            Width = stageRect.Width, Height = stageRect.Height, Background = new SolidColorBrush(Color.Parse("#141828")),
            Content = caption, WindowStartupLocation = Controls.WindowStartupLocation.Manual,
            Position = MacScreens.ToAvaloniaPosition(stageRect.TopLeft), ShowActivated = false,
        };
        window.Show();

        // tr stays null when translation is off or the translator is not configured. The watch
        // then runs with no translator.
        Func<string, string, string, Task<string?>>? tr = null;
        if (translate && _host.Translator.IsConfigured)
            tr = async (text, lang, target) =>
            {
                // One AI request per caption, with no style and no locked terms, from the detected
                // language to the target.
                var r = await _host.Translator.TranslateAsync(new Translate.Services.AiTranslationRequest(text, null, Array.Empty<LockedTerm>(), lang, target, null, false, true, false, null, true));
                // Any failure or blank result gives null to the watch.
                return r.Success && !string.IsNullOrWhiteSpace(r.TranslatedText) ? r.TranslatedText : null;
            };

        // The balance is fetched only when translation is on, for the billing line at the end.
        var balanceBefore = translate ? await _host.TryGetCreditBalanceAsync(CancellationToken.None) : null;
        // Each step pairs a caption with a substring that must appear in a "[watch] ocr=" log line
        // produced after the caption was set.
        var steps = new[]
        {
            ("Press any key to start", translate ? "action=Translate" : "reason=no_translate"),
            ("สวัสดีครับ วันนี้อากาศดีมาก", translate ? "reason=thai" : "reason=no_translate"),
            ("สวัสดีครับ วันนี้อากาศดีมาก", "reason=dup:"),
            ("你好，很高兴见到你", translate ? "action=Translate" : "reason=no_translate"),
        };
        try
        {
            // Starts from a blank caption so that the first tick sees an empty stage.
            caption.Text = "";
            await Task.Delay(400);
            controller.StartRegionWatch(new NativeRect(stageRect.X, stageRect.Y, stageRect.Width, stageRect.Height), tr);
            await Task.Delay(1200); // first tick runs immediately; give it a chance to see the blank stage

            var index = 0;
            foreach (var (text, expect) in steps)
            {
                index++;
                // mark is the log count before the caption changes. Only lines after it are
                // searched for this step's result.
                var mark = lines.Count;
                // Step 3 repeats step 2's caption. Blanking it for 1.5 s first and moving mark
                // past that gap tests duplicate dropping across a blank screen.
                if (index == 3) { caption.Text = ""; await Task.Delay(1500); mark = lines.Count; /* new screen, blank in between */ }
                caption.Text = text;

                // This step's decision has to be found in the log lines it produced.
                var sw = Stopwatch.StartNew();
                var hit = (string?)null;
                // Polls every 100 ms for up to 15 s. hit stays null if no matching line ever
                // appears.
                while (sw.ElapsedMilliseconds < 15000 && hit is null)
                {
                    await Task.Delay(100);
                    hit = lines.Skip(mark).FirstOrDefault(l => l.Contains("[watch] ocr=", StringComparison.Ordinal) &&
                                                               l.Contains(expect, StringComparison.Ordinal));
                }
                // …and the audio has to be queued and the queue drained.
                var spokenWait = Stopwatch.StartNew();
                while (spokenWait.ElapsedMilliseconds < 15000 && controller.QueueDepth > 0) await Task.Delay(100);
                // The "change→audio" line is evidence that the caption was queued for speech.
                var change = lines.Skip(mark).FirstOrDefault(l => l.Contains("change→audio", StringComparison.Ordinal));
                // Duplicate steps pass on the decision alone, since nothing is spoken for them.
                // Every other step also needs the audio line.
                Report($"stage-{index}", hit is not null && (expect.StartsWith("reason=dup", StringComparison.Ordinal) || change is not null),
                    $"caption=\"{text}\" expect={expect} seen_ms={sw.ElapsedMilliseconds} decision=\"{Tail(hit)}\" audio=\"{Tail(change)}\"");
                hit = null;
            }

            // After stopping and a 300 ms pause, the check expects the watch to be off and the
            // speech queue to be empty.
            controller.StopRegionWatch();
            await Task.Delay(300);
            Report("stage-stop", !controller.IsWatching && controller.QueueDepth == 0,
                $"watching={controller.IsWatching} queue={controller.QueueDepth}");
        }
        finally
        {
            // The stage window is closed even when a step throws.
            window.Close();
        }

        if (translate)
        {
            var balanceAfter = await _host.TryGetCreditBalanceAsync(CancellationToken.None);
            // Informational only. It shows the balance before and after so the billing can be
            // checked by eye.
            Report("stage-translate-billing", null,
                $"balance_before={balanceBefore?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? "-"} " +
                $"after={balanceAfter?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? "-"} translator_configured={_host.Translator.IsConfigured}");
        }
    }

    // ─── path 2: AI translation, real billing ────────────────────────────

    private async Task TranslateDirectAsync(MacSpeechService speech, string cacheDir)
    {
        // Without a configured translator this is reported as a failure, and nothing else in this
        // phase runs.
        if (!_host.Translator.IsConfigured)
        {
            Report("translate", false, "translator not configured (signed out?)");
            return;
        }
        var styles = ScreenReaderStyleCatalog.Load(_host.DataDirectory, null);
        // Uses the "general" style if the catalog has one; otherwise style is null.
        var style = styles.FirstOrDefault(s => s.Id == "general");
        var before = await _host.TryGetCreditBalanceAsync(CancellationToken.None);
        var sw = Stopwatch.StartNew();
        // One English prompt translated to Thai, with the balance read before and after the call.
        var result = await _host.Translator.TranslateAsync(new Translate.Services.AiTranslationRequest("Press any key to start", style, Array.Empty<LockedTerm>(), "en", "th", null, false, true, false, null, true));
        var ms = sw.ElapsedMilliseconds;
        var after = await _host.TryGetCreditBalanceAsync(CancellationToken.None);
        // Passes when the call succeeded and the voice picker classifies the result as Thai.
        var thai = result.Success && ScreenReaderVoicePicker.PickCulture(result.TranslatedText) == "th";
        Report("translate", thai,
            $"ok={result.Success} ms={ms} text=\"{result.TranslatedText}\" err={result.Error ?? "-"} " +
            $"balance_before={before?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? "-"} after={after?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? "-"}");

        // And the live-preview translation path.
        try
        {
            var psw = Stopwatch.StartNew();
            // The live-preview path is checked separately. Its exceptions are caught here so that
            // they do not abort the phase.
            var mini = await _host.TranslateAsync("Hi, how are you?", MacTranslationOptions.LivePreview(_host.Settings.TranslationMode, "general", "th"));
            Report("preview-translate", ScreenReaderVoicePicker.PickCulture(mini) == "th", $"ms={psw.ElapsedMilliseconds} text=\"{mini}\"");
        }
        catch (Exception ex) { Report("preview-translate", false, ex.GetType().Name + ": " + ex.Message); }
        // Only a Thai translation goes on to be spoken.
        if (!thai) return;

        // A short-lived controller that logs straight to the host logger.
        using var controller = new MacScreenReaderController(speech, cacheDir, _host.Logger.Info);
        var speakSw = Stopwatch.StartNew();
        await controller.SpeakAsync(result.TranslatedText, wait: true, CancellationToken.None);
        Report("translate-speak", speakSw.ElapsedMilliseconds > 300, $"spoken_ms={speakSw.ElapsedMilliseconds} voice=local th");
    }

    // ─── a real keystroke through the HID event tap ──────────────────────

    /// <summary>Posts the key down and up with ⌃⌥⇧ held.</summary>
    private static void PostCtrlOptShift(ushort keyCode)
    {
        // Sends the key down, then up. If an event cannot be created it is skipped. Each event is
        // released after posting, and there is a 40 ms pause after each post.
        foreach (var down in new[] { true, false })
        {
            var e = CGEventCreateKeyboardEvent(IntPtr.Zero, keyCode, down);
            if (e == IntPtr.Zero) continue;
            CGEventSetFlags(e, 0xE0000UL); // control | option | shift
            CGEventPost(0, e);
            MacObjc.CFRelease(e);
            Thread.Sleep(40);
        }
    }

    /// <summary>Tail of a log line — the part with the decision / the model.</summary>
    private static string Tail(string? line) => line is null ? "-" : line.Length <= 220 ? line : line[^220..];

    /// <summary>The translate and cloud checks need the persisted session restored.</summary>
    private async Task RestoreSessionAsync()
    {
        // Gives up after 20 s. The result is reported together with the user and whether the
        // translator is configured.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var restored = await _host.Session.TryRestoreAsync(timeout.Token);
        Report("session", restored, $"restored={restored} user={_host.Session.CurrentUser?.Email ?? "-"} translator={_host.Translator.IsConfigured}");
    }

    // ─── the cloud Chirp path, for real: synth, bill, play, cache ────────

    private async Task CloudAsync(MacScreenReaderController controller)
    {
        // Cloud voices need a signed-in session; without one the check fails and nothing else in
        // this phase runs.
        if (!_host.Session.IsAuthenticated) { Report("cloud-voice", false, "not signed in"); return; }

        var api = _host.ApiClient;
        // Installs cloud synthesis on the shared controller. For "th-TH" the language is sent as
        // null; any other language is passed through. The timeout depends on the text.
        controller.CloudTts = async (text, voiceName, gender, language) =>
        {
            var r = await api.SynthesizeTtsAsync(new TtsSynthesizeRequest(text, voiceName, null, "chirp", gender, string.Equals(language, "th-TH", StringComparison.OrdinalIgnoreCase) ? null : language),
                CancellationToken.None, ScreenReaderTextChunker.TimeoutFor(text));
            // No clip on a null, failed or empty response.
            if (r is null || !r.Ok || string.IsNullOrEmpty(r.AudioBase64)) return null;
            // The clip carries the decoded audio, its type, the voice (falling back to the
            // gender), the credits charged and the source.
            return new ScreenReaderTtsClip(Convert.FromBase64String(r.AudioBase64), r.Mime, r.Voice ?? gender, r.CreditsCharged, r.Source);
        };
        // Selects the "hd_f1" voice choice, so SpeakTargetAsync takes the cloud path.
        controller.Voice = ScreenReaderVoiceChoice.Parse("hd_f1");
        var before = await _host.TryGetCreditBalanceAsync(CancellationToken.None);
        var sw = Stopwatch.StartNew();
        var label = await controller.SpeakTargetAsync("สวัสดีค่ะ", "th", CancellationToken.None);
        var ms = sw.ElapsedMilliseconds;
        var after = await _host.TryGetCreditBalanceAsync(CancellationToken.None);
        // Passes when the returned label does not start with "local" and playback took more than
        // 300 ms.
        Report("cloud-voice", !label.StartsWith("local", StringComparison.Ordinal) && ms > 300,
            $"label={label} ms={ms} balance_before={before?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? "-"} after={after?.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) ?? "-"}");

        // The same phrase again: served from the per-user audio cache, free.
        var sw2 = Stopwatch.StartNew();
        // The same phrase a second time must come back labelled "voice_local_cache".
        var cached = await controller.SpeakTargetAsync("สวัสดีค่ะ", "th", CancellationToken.None);
        Report("cloud-voice-cache", cached == "voice_local_cache", $"label={cached} ms={sw2.ElapsedMilliseconds} (second play is free, from the audio cache)");
    }

    // ─── hold the app up so a human can try the hotkeys ──────────────────

    private async Task DemoAsync(List<string> rest)
    {
        var holdArg = rest.FirstOrDefault(a => a.StartsWith("hold=", StringComparison.OrdinalIgnoreCase));
        // "hold=N" seconds, limited to 5 through 600. For example, "hold=2" gives 5, and
        // "hold=abc" or no argument gives 90.
        var hold = holdArg is not null && int.TryParse(holdArg[5..], out var hs) ? Math.Clamp(hs, 5, 600) : 90;

        var window = new MainWindow(_host);
        try
        {
            window.Show();
            ((IShell)window).SelectMode("ScreenReader");
            Report("demo", null,
                $"ready hold={hold}s window={window.ClientSize.Width:0}x{window.ClientSize.Height:0} " +
                $"at={window.Position} signed_in={_host.Session.IsAuthenticated}");
            await Task.Delay(TimeSpan.FromSeconds(hold));
        }
        finally
        {
            // Services are released before the window closes, even when the hold is interrupted.
            window.ReleaseServices();
            window.Close();
            Report("demo", null, "closed");
        }
    }

    // ─── the ACTUAL shell painted with the mac's own renderer ────────────

    /// <summary>
    /// Opens the real shell on the screen-reader mode, paints it to a PNG, then checks
    /// the card, the watch start, the frame and its toolbar, the hide/show hotkeys
    /// (handled directly and posted as real keystrokes), the gender prompt and stop.
    /// </summary>
    private async Task UiAsync()
    {
        // The real main window is used for this check.
        var window = new MainWindow(_host);
        try
        {
            window.Show();
            ((IShell)window).SelectMode("ScreenReader");
            // Gives the mode switch 600 ms to settle before the view is looked up.
            await Task.Delay(600);
            // Single throws unless exactly one screen-reader view exists. That exception becomes
            // the crash report.
            var view = window.Views.OfType<ScreenReaderModeView>().Single();

            // Painted before the card assertions: layout alone is not paint.
            var png = Path.Combine(_host.DataDirectory, "cache", "screen-reader", "selftest", "ui-screenreader.png");
            Directory.CreateDirectory(Path.GetDirectoryName(png)!);
            try
            {
                // Painted at twice the client size and 192 DPI. A render failure is logged as
                // INFO, not counted as a failure.
                var size = window.ClientSize;
                using var bmp = new RenderTargetBitmap(new PixelSize((int)size.Width * 2, (int)size.Height * 2), new Avalonia.Vector(192, 192));
                bmp.Render(window);
                bmp.Save(png);
                Report("ui-render", true, $"window={size.Width:0}x{size.Height:0} png={png}");
            }
            catch (Exception ex) { Report("ui-render", null, $"render failed: {ex.Message}"); }

            // The hint must name the ⌃⌥⇧Q chord and macOS, and must not mention Windows.
            var hint = view.HintBodyFor("ScreenReader");
            Report("ui-hint", hint.Contains("⌃⌥⇧Q", StringComparison.Ordinal) && hint.Contains("macOS", StringComparison.Ordinal) && !hint.Contains("Windows", StringComparison.Ordinal),
                $"lines={hint.Split('\n').Length}");

            // Before any watch starts: the status shows the fixed unselected text, the hotkey hint
            // names ⌃⌥⇧H, the voice list holds every choice, there are five styles and five
            // targets, and Stop is disabled.
            Report("ui-card", view.FrameStatusText.Text == "ยังไม่ได้เลือกกรอบ" &&
                              view.HotkeyHintText.Text.Contains("⌃⌥⇧H", StringComparison.Ordinal) &&
                              view.VoiceCombo.ItemCount == ScreenReaderVoiceChoice.All.Count &&
                              view.StyleCombo.ItemCount == 5 && view.TargetLangCombo.ItemCount == 5 &&
                              !view.StopButton.IsEnabled,
                $"status=\"{view.FrameStatusText.Text}\" hotkeys=\"{view.HotkeyHintText.Text}\" voices={view.VoiceCombo.ItemCount} " +
                $"styles={view.StyleCombo.ItemCount} targets={view.TargetLangCombo.ItemCount} fix_card={view.FixCard.IsVisible} " +
                $"fix_title=\"{view.FixTitleText.Text}\"");

            var screen = MacScreens.Primary();
            // A 600x120 target placed 200 and 300 units in from the primary screen's origin.
            var rect = new Avalonia.Rect(screen.Frame.X + 200, screen.Frame.Y + 300, 600, 120);

            view.StartWatch(rect);
            await Task.Delay(800);
            // Starting the watch must enable Stop, change the translate button's caption and
            // replace the status text.
            Report("ui-start", view.StopButton.IsEnabled && (string)view.TranslateButton.Content! == "เลือกกรอบใหม่" && !string.IsNullOrWhiteSpace(view.FrameStatusText.Text) && view.FrameStatusText.Text != "ยังไม่ได้เลือกกรอบ",
                $"button=\"{view.TranslateButton.Content}\" stop_enabled={view.StopButton.IsEnabled} status=\"{view.FrameStatusText.Text}\"");

            // The frame and its toolbar, checked through their native window state.
            var frame = view.FrameForTest;
            var toolbar = view.ToolbarForTest;
            // The native state is read only if the frame or toolbar exists; otherwise it stays
            // null and the related checks fail.
            var frameState = frame?.ReadNativeState();
            var toolbarState = toolbar?.ReadNativeState();
            // The frame must be visible, let mouse clicks pass through, and have sharing type 0.
            Report("ui-frame", frame is not null && frame.IsVisible && frameState is not null &&
                   frameState.IgnoresMouseEvents && frameState.SharingType == 0,
                $"frame={frameState} target={frame?.TargetRect}");
            // The toolbar must take clicks, never become key, have sharing type 0, show its four
            // captions in order, end at the target's right edge and sit 35 units above it, each
            // within 1.5.
            Report("ui-toolbar", toolbar is not null && toolbar.IsVisible && toolbarState is not null
                   && !toolbarState.IgnoresMouseEvents && toolbarState.SharingType == 0 && !toolbarState.CanBecomeKey
                   && string.Join("|", toolbar.Captions) == "แปล: เปิด|เลือกกรอบใหม่|ซ่อน|ปิด"
                   && Math.Abs(toolbar.GlobalBounds.Right - rect.Right) < 1.5
                   && Math.Abs(toolbar.GlobalBounds.Y - (rect.Y - 35)) < 1.5,
                $"captions=[{string.Join("|", toolbar?.Captions ?? Array.Empty<string>())}] bounds={toolbar?.GlobalBounds} toolbar={toolbarState}");

            // The toolbar's translate toggle must flip the setting, the panel's check box
            // and its own caption, and a second press puts it back.
            var uiTranslate = _host.Settings.ScreenReaderTranslate;
            // Presses the toggle by the caption it should show for the current setting. Press
            // returns false when no such caption exists.
            var pressed = toolbar?.Press(uiTranslate ? "แปล: เปิด" : "แปล: ปิด") ?? false;
            await Task.Delay(200);
            var flipped = _host.Settings.ScreenReaderTranslate != uiTranslate && view.TranslateCheck.IsChecked == !uiTranslate && toolbar!.Captions[0] == (uiTranslate ? "แปล: ปิด" : "แปล: เปิด");
            // The second press, on whatever caption is now first, should restore the original
            // setting.
            toolbar?.Press(toolbar.Captions[0]); // put it back, through the same control the user had to press
            await Task.Delay(200);
            Report("ui-toolbar-translate", pressed && flipped && _host.Settings.ScreenReaderTranslate == uiTranslate,
                $"pressed={pressed} flipped={flipped} restored={_host.Settings.ScreenReaderTranslate == uiTranslate}");

            // Hide removes the frame and toolbar and keeps the watch going; the hotkey
            // brings them back, hides them, and shows them again.
            toolbar?.Press("ซ่อน");
            await Task.Delay(300);
            // Hiding from the toolbar must hide both windows while the watch keeps running.
            var toolbarHides = frame?.IsVisible == false && toolbar?.IsVisible == false && view.ControllerForTest.IsWatching;
            // The hide-frame hotkey is handled three times. The frame should show, then hide, then
            // show, and it must end up visible.
            var showHandled = view.HandleHotkey(Shell.HotkeyAction.ScreenReadHideFrame);
            await Task.Delay(300);
            var frameShown = frame?.IsVisible == true && toolbar?.IsVisible == true;
            var hideHandled = view.HandleHotkey(Shell.HotkeyAction.ScreenReadHideFrame);
            await Task.Delay(300);
            var frameHidden = frame?.IsVisible == false && toolbar?.IsVisible == false;
            view.HandleHotkey(Shell.HotkeyAction.ScreenReadHideFrame);
            await Task.Delay(300);
            Report("ui-hide-show", toolbarHides && showHandled && frameShown && hideHandled && frameHidden &&
                   frame?.IsVisible == true,
                $"toolbar_hide={toolbarHides} (watch kept running) key_show={frameShown} key_hide={frameHidden} final_visible={frame?.IsVisible}");

            // The same chords as real keystrokes through the event tap.
            var hotkeys = window.Context.Hotkeys;
            // Key codes come from the configured chords. If a chord cannot be mapped, the fixed
            // fallback codes are used.
            var hideKey = MacGlobalHotkeys.TryGetKeyCode(_host.Settings.Hotkeys.ScreenReadHideFrame, out var hv) ? hv : (ushort)4;
            var stopKey = MacGlobalHotkeys.TryGetKeyCode(_host.Settings.Hotkeys.ScreenReadRegion, out var sv) ? sv : (ushort)12;

            // Real keystrokes: hide, show, then the region chord, which must stop the watch and
            // hide the frame.
            PostCtrlOptShift(hideKey);
            await Task.Delay(500);
            var keyHidden = frame?.IsVisible == false;
            PostCtrlOptShift(hideKey);
            await Task.Delay(500);
            var keyShown = frame?.IsVisible == true;
            PostCtrlOptShift(stopKey);
            await Task.Delay(700);
            var keyStopped = !view.ControllerForTest.IsWatching && frame?.IsVisible == false;
            Report("ui-hotkeys", keyHidden && keyShown && keyStopped,
                $"tap={hotkeys.State} err={hotkeys.Error ?? "-"} ⌃⌥⇧H hide={keyHidden} show={keyShown} ⌃⌥⇧Q stop={keyStopped} {hotkeys.CountersLine}");
            // The watch is restarted if the keystroke stopped it, so the gender prompt below has a
            // frame to appear over.
            if (!view.ControllerForTest.IsWatching) view.StartWatch(rect);
            await Task.Delay(300);

            // The gender prompt has to come up over the frame; left unanswered it
            // times out.
            using (var timeout = new CancellationTokenSource(1500))
            {
                // Uses the Chinese caption from the ladder check as the prompt's picture if it
                // exists; otherwise no picture is passed.
                var face = Path.Combine(_host.DataDirectory, "cache", "screen-reader", "selftest", "caption-zh.png");
                // The prompt gets a 1.5 s token. It is checked for visibility at 700 ms, then left
                // unanswered.
                var gender = ScreenReaderViews.ScreenReaderGenderPrompt.AskAsync(
                    "Lin Yuan", File.Exists(face) ? face : null, rect, _host.Logger.Info, timeout.Token);
                await Task.Delay(700);
                var promptShown = Application.Current?.ApplicationLifetime is Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desk
                                  && desk.Windows.Any(w => w is ScreenReaderViews.ScreenReaderGenderPrompt && w.IsVisible);
                // With no answer, the timeout must resolve the prompt to Unknown.
                var prompted = await gender;
                Report("ui-gender-prompt", promptShown && prompted == SpeakerGender.Unknown, $"shown={promptShown} answer_after_timeout={prompted}");
            }

            // Stopping must disable Stop and restore the start caption on the translate button.
            view.StopWatch();
            await Task.Delay(300);
            Report("ui-stop", !view.StopButton.IsEnabled && (string)view.TranslateButton.Content! == "เริ่มแปล",
                $"status=\"{view.FrameStatusText.Text}\"");
        }
        finally
        {
            // Services are released and the window is closed even when a check throws.
            window.ReleaseServices();
            window.Close();
        }
    }
}
