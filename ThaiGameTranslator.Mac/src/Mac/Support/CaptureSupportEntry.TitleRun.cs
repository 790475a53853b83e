/*
 * Runs a headless self-test of the macOS capture path. It warms the native helper, logs
 * permissions and capture targets, and then either hands off to a named sub-check or picks an
 * on-screen window whose title contains the query. For a window, it restores the session and
 * drives one one-shot capture-loop cycle over a region of that window. The loop reports back
 * through callbacks that write into local variables (regions, geometry, status, a NO_TOKEN flag),
 * which the method then reads to judge failure, retry once, log the credit delta and optionally
 * show an overlay. Failures and exceptions are counted rather than rethrown, and the count decides
 * the exit code.
 */
using System.Diagnostics;
using Avalonia;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Headless macOS capture → translate → overlay self-test. Returns 0 when everything worked,
/// 1 when a run failed, and 2–4 when no window title was given, sign-in is missing or no
/// on-screen window matches.
/// </summary>
public sealed partial class CaptureSupportEntry : ISupportEntry
{
    public async Task<int> RunAsync(MacAppHost host, string[] args)
    {
        // The first 8 hex digits of a GUID ("N" format has no hyphens) tag every log line of this
        // run, so lines from repeated runs can be told apart.
        var marker = Guid.NewGuid().ToString("N")[..8];
        void Log(string m) => Console.WriteLine($"[MacCaptureSelfTest :: DO NOT MOVE {marker} :: {StateHelperProbeLabel(args)}] {m}");
        // Returns the text after "key=" from the first argument with that prefix, compared
        // case-insensitively. For example, "hold=3000" with key "hold" gives "3000"; no matching
        // argument gives null.
        string? Option(string key) =>
            args.FirstOrDefault(a => a.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))?[(key.Length + 1)..];

        // MacHelper.DefaultLog is wired here (before any MacHelper call below) so helper
        // failures flow through the visible log rather than being swallowed.
        ThaiGameTranslator.Mac.Services.Native.MacHelper.DefaultLog ??= host.Logger.Info;

        // When the value after the flag is really an option or selector word, it is cleared, so it
        // is never used as a window title.
        string? query = ISupportEntry.ValueAfter(args, Flag);
        if (query != null
            && (query.StartsWith("hold=") || query.StartsWith("lang=") || query.StartsWith("rect=")
                || query.StartsWith("mode=") || query.StartsWith("render=")
                || query is "list" or "bubbles" or "nologin" or "capturable" or "units" or "modecheck" or "wiring" or "p4" or "p5"))
            query = null; // CLI flag/selector, not a window title.
        // Titles are matched as case-insensitive substrings, and windows with a null title never
        // match. The null-forgiving query is only used after the empty-query check below has
        // already returned 2.
        bool IsTarget(NativeWindow w) => w.Title?.Contains(query!, StringComparison.OrdinalIgnoreCase) == true;
        // The hold time falls back to 8000 ms when the option is missing or not an integer. Zero
        // or a negative value skips the overlay step at the end.
        int holdMs = int.TryParse(Option("hold"), out int holdTmp) ? holdTmp : 8000;
        string targetLang = Option("lang") ?? "th";
        // `mode=smart` selects Paid Smart OCR; the default stays Free.
        TranslationMode runMode = string.Equals(Option("mode"), "smart", StringComparison.OrdinalIgnoreCase)
            ? TranslationMode.Smart : TranslationMode.GeneralFree;
        // This counter collects the empty-translation failure, the overlay step's count and any
        // caught exception. Only a final value of zero gives exit code 0.
        int failedRuns = 0;

        try
        {
            // The helper's reply may be null, which is why the log reads its version and pid
            // null-conditionally.
            var hello = await MacHelper.Shared.WarmUpAsync();
            var perms = await MacHelper.Shared.GetPermissionsAsync();
            Log($"helper={hello?.Version} pid={hello?.Pid} screenRecording={perms.ScreenRecording} accessibility={perms.Accessibility} responsible={perms.ResponsiblePath}");

            var loadTimer = Stopwatch.StartNew();
            // Targets are loaded twice: once as the filtered list (timed, first 12 names logged)
            // and once with show-all, of which only the count is logged.
            var allTargets = await MacCaptureTargets.LoadAsync(showAll: false, log: host.Logger.Info);

            Log($"targets default={allTargets.Count} ({loadTimer.ElapsedMilliseconds} ms): " +
                string.Join(" | ", allTargets.Take(12).Select(r => r.DisplayName)));
            IReadOnlyList<CaptureTarget> allTargetsIncludingShowAll = await MacCaptureTargets.LoadAsync(showAll: true, log: null);
            Log($"targets show-all={allTargetsIncludingShowAll.Count}");

            // Selectors are matched against whole arguments, case-insensitively, and the first one
            // found in this order wins. They all return before sign-in is checked, and "list"
            // returns 0 after the target logs above.
            if (args.Any(a => a.Equals("list", StringComparison.OrdinalIgnoreCase)))
                return 0;
            if (args.Any(a => a.Equals("units", StringComparison.OrdinalIgnoreCase)))
                return await RunUnitsAsync(host, Option("browse"), Log);
            if (args.Any(a => a.Equals("modecheck", StringComparison.OrdinalIgnoreCase)))
                return await ModeCheckAsync(host, Log);
            if (args.Any(a => a.Equals("wiring", StringComparison.OrdinalIgnoreCase)))
                return await WiringAsync(host, Log);
            if (args.Any(a => a.Equals("p4", StringComparison.OrdinalIgnoreCase)))
                return await ScreenChecksAsync(host, Option("render"), Log);
            if (args.Any(a => a.Equals("p5", StringComparison.OrdinalIgnoreCase)))
                return await WorkflowChecksAsync(host, Log);
            if (string.IsNullOrWhiteSpace(query))
            {
                Log("FAIL no window title given: --capture-selftest <windowTitleSubstring>");
                return 2;
            }

            // Session restore is bounded by 20 seconds. A failed restore returns 3 unless
            // "nologin" is given, in which case the run only warns and continues.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                bool restored = await host.Session.TryRestoreAsync(cts.Token);
                Log($"session restored={restored} user={host.Session.CurrentUser?.Email ?? "-"} role={host.Session.CurrentUser?.Role ?? "-"}");
                if (!restored && !args.Any(a => a.Equals("nologin", StringComparison.OrdinalIgnoreCase)))
                { Log("FAIL not signed in"); return 3; }
                if (!restored)
                    Log("WARN not signed in — continuing (nologin): only local-memory / dictionary translations can come back");
            }

            // The balance is read before the cycle so the delta can be logged afterwards. A null
            // balance is shown as "?".
            double? creditsBefore = await host.TryGetCreditBalanceAsync();

            var frames = await MacHelper.Shared.GetWindowsAsync(true);
            // The first matching window in the returned order is used when several titles match.
            var target = frames.FirstOrDefault(IsTarget);
            if (target is null)
            { Log($"FAIL no on-screen window matches \"{query}\""); return 4; }

            var (category, categoryReason) = MacCaptureTargets.Categorize(target);
            Log($"target id={target.Id} pid={target.Pid} app=\"{target.AppName}\" title=\"{target.Title}\" bounds={target.Bounds} category={category} reason={categoryReason}");

            // Default region = the whole window below the title bar (what a "select all"
            // drag looks like); rect=x,y,w,h is in window-relative points (like --select-frame).
            string? rectRaw = Option("rect");
            Avalonia.Rect region;
            // The rect option needs exactly four comma-separated parts. Any part that fails
            // invariant-culture parsing becomes -1, so a bad or negative value falls back to the
            // default. The default for an 800x600 window is (0,30,800,570), and its height never
            // drops below 20.
            if (rectRaw != null
                && rectRaw.Split(',') is { Length: 4 } p
                && p.Select(v => double.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : -1).ToArray() is { } vals
                && vals.All(v => v >= 0))
                region = new(vals[0], vals[1], vals[2], vals[3]);
            else
                region = new(0, 30, target.Bounds.Width, Math.Max(20, target.Bounds.Height - 30));
            Log($"region (window points)={MacScreens.Format(region)}");

            Log($"mode={TranslationModeMap.For(runMode).Id} backend={MacAppHost.BackendModeFor(runMode)} target_lang={targetLang} " +
                $"global={TranslationModeMap.For(host.Settings.TranslationMode).Id}{(runMode == TranslationMode.GeneralFree ? string.Empty : " PAID")}");
            // The mode lambda returns runMode, so this run uses the mode from the command line,
            // not the global setting logged above.
            var translation = new MacCaptureTranslation(host, () => runMode, host.Logger.Info);
            var loop = new MacCaptureLoop(host, translation, new TranslationLruCache(5_000), host.Logger.Info)
            { OneShotMode = true }; // the real one-shot path, exercised headlessly here.
            var catalog = new StyleProfileLoader();
            var styles = catalog.LoadFromDirectory(Path.Combine(AppContext.BaseDirectory, "data", "styles"));
            var style = styles.FirstOrDefault(s => s.Id == "general");
            Log($"styles={string.Join(",", styles.Select(s => s.Id + ":" + s.Name))} detector={loop.LanguageDetector.Name}");

            IReadOnlyList<TranslatedRegion> translated = Array.Empty<TranslatedRegion>();
            CaptureCycleGeometry? geometry = null;
            string lastStatus = string.Empty;
            bool sawNoToken = false;
            // The capture request adds the window origin to the region to get screen coordinates.
            // For example, bounds at (100,50) with region (0,30) capture from (100,80). The
            // selected region stays window-relative, rounded to whole points.
            var inputs = new MacCaptureLoopInputs
            {
                RequestProvider = () => new NativeCaptureRequest { WindowId = target.Id, Rect = new NativeRect(target.Bounds.X + region.X, target.Bounds.Y + region.Y, region.Width, region.Height) },
                StyleProvider = () => style!,
                TargetLangProvider = () => targetLang,
                IntervalProvider = () => 1000,
                CategoryProvider = () => category,
                SelectedRegionProvider = () => new SelectedFrameRect { X = (int)Math.Round(region.X), Y = (int)Math.Round(region.Y), Width = (int)Math.Round(region.Width), Height = (int)Math.Round(region.Height), IsEnabled = true },
                ModeProvider = () => runMode,
            };
            // Each OnRegions call replaces the captured regions and geometry, so after the cycle
            // they hold the last set reported.
            var callbacks = new MacCaptureLoopCallbacks
            {
                OnStatus = s => { lastStatus = s; host.Logger.Info($"STATUS {s}"); },
                OnRegions = (rs, g) => { translated = rs; geometry = g; },
                // A NO_TOKEN answer from the API comes back as the "error:NO_TOKEN" provider tag.
                OnPostTranslate = rows => { if (rows.Any(r => r.Provider == "error:NO_TOKEN")) sawNoToken = true; },
                OnUx = host.HandleMacRegionOcrUxEvent,
                OnCreditGate = host.HandleCreditGateError,
                OnTargetLost = host.HandleOcrTargetLost,
                OnPermissionDenied = host.HandleOcrPermissionDenied,
            };

            var cycleTimer = Stopwatch.StartNew();
            // Each cycle is bounded by 30 seconds and runs on the thread pool through Task.Run.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                await Task.Run(() => loop.RunOnceAsync(inputs, callbacks, cts.Token));
            // A retry happens only when nothing came back and a NO_TOKEN row was seen. The session
            // is restored again, and the cycle runs once more with a fresh 30-second token.
            if (translated.Count == 0 && sawNoToken)
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                    Log($"NO_TOKEN seen — session re-restored={await host.Session.TryRestoreAsync(cts.Token)}; running the cycle again");
                using var cts2 = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await Task.Run(() => loop.RunOnceAsync(inputs, callbacks, cts2.Token));
            }
            // When the retry ran, the cycle count covers both attempts.
            Log($"cycle done in {cycleTimer.ElapsedMilliseconds} ms cycles={loop.CycleCounter} translated={translated.Count}");
            foreach (var t in translated)
                Log($"TRANSLATION \"{MacCaptureLoop.SnipForLog(t.Region.Text)}\" → \"{MacCaptureLoop.SnipForLog(t.TranslatedText)}\"");

            // Only an empty result counts as a failure. Any returned region counts as success.
            if (translated.Count == 0)
            {
                failedRuns++;
                Log("FAIL no translation came back");
            }
            double? creditsAfter = await host.TryGetCreditBalanceAsync();
            // The delta is the balance before minus the balance after, with up to two decimals.
            // For example, 12.5 then 11.5 gives "1". The trailing note is only a label; nothing
            // checks it.
            Log($"credits before={creditsBefore?.ToString("0.##") ?? "?"} after={creditsAfter?.ToString("0.##") ?? "?"} " +
                $"delta={(creditsBefore is { } b && creditsAfter is { } a ? (b - a).ToString("0.##") : "?")} " +
                $"{(runMode == TranslationMode.GeneralFree ? "(free mode must not change it)" : "(paid tier: flat per-mode charge expected)")}");

            // The overlay step adds its returned count to the failures. Unlike the other
            // selectors, "bubbles" is matched case-sensitively.
            if (translated.Count > 0 && holdMs > 0)
            {
                failedRuns += await ShowOverlayOverTargetAsync(geometry, host, Log, target, translated, holdMs,
                    args.Any(a => a == "bubbles"));
            }
        }
        catch (Exception ex)
        {
            // An exception anywhere in the try counts as one failure, is logged with its type and
            // message, and still lets the final summary line run.
            failedRuns++;
            Log($"FAIL {ex.GetType().Name}: {ex.Message}");
        }
        Log($"finished failures={failedRuns}");
        // Any nonzero failure count gives exit code 1.
        return failedRuns == 0 ? 0 : 1;
    }

    /// <summary>The arguments after the flag, so each log line names the run it came from.</summary>
    private static string StateHelperProbeLabel(string[] args)
        => string.Join(' ', args.Skip(ISupportEntry.IndexOfFlag(args, "--capture-selftest") + 1));
}
