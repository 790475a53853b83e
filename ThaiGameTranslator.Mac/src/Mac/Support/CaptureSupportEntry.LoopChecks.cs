/*
 * Runs self-checks of the macOS capture loop and translation path, reporting each outcome through
 * Check as a name, a pass flag and a detail string. WorkflowCheckContext drives the real
 * MacCaptureLoop, MacCaptureTranslation, game inspector, browser pre-route, app-text supply and
 * hook mascot flow. Round is the shared helper: it runs a loop fed by one SlowTextSource on a
 * background task, cancels it once the source has been called twice or about six seconds pass, and
 * returns the UX events it gathered. LoopHintChecks reaches Round through its scope field to check
 * the slow-round and quality hints. RegionTextStub builds loop inputs whose browser region-text
 * provider counts requests and returns a settable answer.
 */
using Avalonia;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class CaptureSupportEntry : ISupportEntry
{
    private sealed partial class WorkflowCheckContext
    {
        /// <summary>One capture round of the real cycle code; returns every forwarded OCR UX event.</summary>
        internal async Task<List<MacRegionOcrUxEvent>> Round(string text, double conf, WindowCategory category, int delayMs)
        {
            // Translation runs in CloudFast mode and logs to the host logger;
            // ConfiguredOverrideForTest is forced to return true for every round built here.
            var translation = new MacCaptureTranslation(host, () => TranslationMode.CloudFast, host.Logger.Info)
                { ConfiguredOverrideForTest = () => true };
            // The 700 ms slow-round threshold is what the hint checks play against: a source delay
            // of 900 ms makes the round slow, while 50 ms keeps it fast.
            var loop = new MacCaptureLoop(host, translation, new TranslationLruCache(), host.Logger.Info) { SlowRoundThresholdMs = 700 };
            // The source yields the given text and confidence, and delayMs is handed to it. Its
            // Calls counter drives the stop condition below.
            var source = new SlowTextSource(text, conf, delayMs);
            var events = new List<MacRegionOcrUxEvent>();
            // The capture box is 400x120 at (100,100). The selected region below uses the same
            // size with a 0,0 origin, so it covers the whole box.
            var box = new Rect(100, 100, 400, 120);
            using var cts = new CancellationTokenSource();
            var inputs = new MacCaptureLoopInputs
            {
                RequestProvider = () => new NativeCaptureRequest { WindowId = 999999, Rect = new NativeRect(box.X, box.Y, box.Width, box.Height) },
                StyleProvider = () => null,
                TargetLangProvider = () => "th",
                IntervalProvider = () => 300,
                CategoryProvider = () => category,
                SelectedRegionProvider = () => new SelectedFrameRect { IsEnabled = true, X = 0, Y = 0, Width = 400, Height = 120 },
                ModeProvider = () => TranslationMode.CloudFast,
                TextSources = () => [source],
                UseAppTextProvider = () => false,
                BackingScale = 2,
            };
            // OnUx can be called from the loop's background task while this method reads the list,
            // so every add and read takes a lock on the same list.
            var callbacks = new MacCaptureLoopCallbacks
            {
                OnStatus = _ => { }, OnRegions = (_, _) => { },
                OnUx = ev => { lock (events) events.Add(ev); },
            };
            // RunAsync runs on the thread pool so this method can poll the source and cancel the
            // loop from outside.
            var run = Task.Run(() => loop.RunAsync(inputs, callbacks, cts.Token));
            // Polls every 100 ms, for at most 60 polls (about 6 seconds), until the source has
            // been asked twice, meaning the loop has begun a second round after the first.
            for (int i = 0; i < 60 && source.Calls < 2; i++) await Task.Delay(100);
            cts.Cancel();
            // Waits up to 5 seconds for the loop to end. Any exception is swallowed, including
            // cancellation and the wait timing out, so the check still judges whatever events were
            // collected.
            try { await run.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
            // Returns a copy taken under the lock, so later callbacks cannot change what the
            // caller inspects.
            lock (events) return events.ToList();
        }

        /// <summary>
        /// Checks how send failures for a non-default target become per-item provider tags and
        /// GateEvent messages, and that a quota halt stops further requests.
        /// </summary>
        internal async Task RunGatesAsync()
        {
            var translation = new MacCaptureTranslation(host, () => TranslationMode.CloudFast, host.Logger.Info);
            var gates = new List<(string Code, string Message)>();
            // Gate events are collected under a lock and copied out once all four batches have
            // run.
            translation.GateEvent += (c, m) => { lock (gates) gates.Add((c, m)); };
            int calls = 0;
            string? next = null;
            // Replaces the send path. Each request bumps calls and throws the error chosen by
            // next, so no request ever succeeds here.
            translation.SendOtherTargetForTest = (_, _) =>
            {
                calls++;
                // The third argument is the HTTP-style status (429 or 403). Only the RATE_LIMITED
                // error carries 7 in the sixth slot, and the expected gate message "retry in 7s"
                // comes from it.
                ApiException error = next switch
                {
                    "quota" => new ApiException("FAIR_USE_LIMIT", "limit", 429, null, null, null, null, null, null, null, null, null),
                    "license" => new ApiException("LICENSE_EXPIRED", "expired", 403, null, null, null, null, null, null, null, null, null),
                    _ => new ApiException("RATE_LIMITED", "slow down", 429, null, null, 7, null, null, null, null, null, null),
                };
                throw error;
            };
            var items = new[] { new CloudTranslationItem("c1", "Hello there friend", "Hello there friend", "en") };
            next = "rate";
            // Order matters: rate limit on en, license lapse on ja, quota on en, then a fourth en
            // batch. That last batch must resolve as "fallback" without sending, because the quota
            // error set QuotaHalted.
            var rate = await translation.TranslateBatchAsync(items, "general", "en", TimeSpan.FromSeconds(5), CancellationToken.None);
            next = "license"; // distinct target → its own lapse flight only
            var lic = await translation.TranslateBatchAsync(items, "general", "ja", TimeSpan.FromSeconds(5), CancellationToken.None);
            next = "quota";
            var quota = await translation.TranslateBatchAsync(items, "general", "en", TimeSpan.FromSeconds(5), CancellationToken.None);
            // Snapshot of the request count right after the quota failure. The pass check requires
            // it to equal the final count, proving the fourth batch never reached the send path.
            int callsAfterQuota = calls;
            var afterQuota = await translation.TranslateBatchAsync(items, "general", "en", TimeSpan.FromSeconds(5), CancellationToken.None);
            (string Code, string Message)[] observed;
            lock (gates) observed = gates.ToArray();
            // Expected tags: "rate_limited" for the rate limit, "error:" plus the code for the
            // license and quota failures, and "fallback" after the halt. Exactly three gate events
            // must fire, since the halted batch raises none.
            bool pass = rate[0].Provider == "rate_limited" && lic[0].Provider == "error:LICENSE_EXPIRED"
                        && quota[0].Provider == "error:FAIR_USE_LIMIT" && afterQuota[0].Provider == "fallback"
                        && calls == callsAfterQuota // short-circuited: no request after the halt
                        && translation.QuotaHalted
                        && observed.Length == 3
                        && observed[0].Code == "RATE_LIMITED" && observed[0].Message == "Rate limited (retry in 7s)"
                        && observed[1].Code == "LICENSE_EXPIRED" && observed[1].Message == "⚠ License: LICENSE_EXPIRED — refreshing..."
                        && MacCaptureTranslation.IsLicenseLapseCode(observed[1].Code)
                        && observed[2].Code == "FAIR_USE_LIMIT" && observed[2].Message.StartsWith("⚠ Cloud quota: FAIR_USE_LIMIT", StringComparison.Ordinal);
            Check("other-target-gates", pass,
                $"tags=[{rate[0].Provider},{lic[0].Provider},{quota[0].Provider},{afterQuota[0].Provider}] requests={calls} (none after the quota halt) " +
                $"gates=[{string.Join(" | ", observed.Select(x => x.Code + ":" + x.Message))}]");
        }

        /// <summary>A card's game path reaches the active Capture card and Hook Text inspection.</summary>
        internal async Task RunHookCardGameAsync()
        {
            // Both game folders are created under tempRoot. DescribeAsync is called for the card
            // game first, then the window game, so inspector.Last points at the window game before
            // the card is resolved.
            var cardGame = Directory.CreateDirectory(Path.Combine(tempRoot, "CardGame")).FullName;
            var windowGame = Directory.CreateDirectory(Path.Combine(tempRoot, "WindowGame")).FullName;
            var inspector = new MacGameInspector(host.Logger.Info);
            await inspector.DescribeAsync(cardGame, CancellationToken.None);
            await inspector.DescribeAsync(windowGame, CancellationToken.None);
            string? lastBefore = inspector.Last?.Path;
            // ResolveCardGameAsync must return the card game and also move inspector.Last to it.
            // The check compares Last before and after the call.
            var resolved = await MacIntegrations.ResolveCardGameAsync(inspector, cardGame, host.Logger.Info);
            var card = new CaptureTarget { Kind = CaptureTargetKind.BrowsedGame, BrowsedPath = cardGame, DisplayName = "CardGame" };
            const string hookName = "hook-card-game";
            // Passes only when the inspector's last game changed from the window game to the card
            // game, and CaptureModeView.CardGamePath reads the same path from a BrowsedGame
            // target.
            bool hookBillsCard = lastBefore == windowGame && resolved?.Path == cardGame
                                 && inspector.Last?.Path == cardGame
                                 && CaptureModeView.CardGamePath(card) == cardGame;
            Check(hookName, hookBillsCard,
                $"inspectorLastBefore={Path.GetFileName(lastBefore)} cardStartGame={Path.GetFileName(resolved?.Path)} " +
                $"inspectorLastAfter={Path.GetFileName(inspector.Last?.Path)} (Hook Text installs/bills on the card's target)");
        }

        // Browser text source: the extension's DOM blocks replace a browser_selected_ocr cycle.
        internal async Task RunBrowserPreRouteAsync()
        {
            // The same RegionTextStub serves all four pre-route calls. Its answer is swapped
            // between calls and its asked count is read as deltas.
            var source = new RegionTextStub();
            var loop = new MacCaptureLoop(host, new MacCaptureTranslation(host, () => TranslationMode.CloudFast, host.Logger.Info), new TranslationLruCache(), host.Logger.Info);
            // Capture box (200,300) 400x100 at scale 2, giving an 800x200 pixel image. The DOM
            // block at (210,310) 300x30 therefore maps to (10,10)*2 = (20,20), 600x60 pixels.
            var geometry = new CaptureCycleGeometry(new Rect(200, 300, 400, 100), 2, 800, 200);
            source.asked = 0;
            source.answer = new BrowserRegionTextResult(true, null,
                [new BrowserRegionTextBlock("Chapter 12: The storm arrives at night.", new Rect(210, 310, 300, 30), 1)],
                "https://novel.example/12", false);
            var dom = await loop.BrowserPreRouteForTestAsync(source.InputsFor(BrowserTextMode.Auto), geometry);
            int askedAuto = source.asked;
            var ocrOnly = await loop.BrowserPreRouteForTestAsync(source.InputsFor(BrowserTextMode.OcrOnly), geometry);
            // Only the requests made during the OcrOnly call are counted. Zero means OcrOnly mode
            // never asks the extension and returns null, which leaves the cycle to OCR.
            int askedOcrOnly = source.asked - askedAuto;
            // A null answer covers the case where no extension answers; the pre-route must return
            // null then too.
            source.answer = null;
            var disconnected = await loop.BrowserPreRouteForTestAsync(source.InputsFor(BrowserTextMode.Auto), geometry);
            source.answer = new BrowserRegionTextResult(true, null, Array.Empty<BrowserRegionTextBlock>(), null, false); // connected but no blocks
            var none = await loop.BrowserPreRouteForTestAsync(source.InputsFor(BrowserTextMode.Auto), geometry);

            var row = dom?.FirstOrDefault();
            // Auto mode must turn the single block into one row in capture pixels with confidence
            // 1. Every other case must return null, which the detail string reports as falling
            // back to OCR.
            bool pass = dom is { Count: 1 } && row!.Text == "Chapter 12: The storm arrives at night."
                        && row.X == 20 && row.Y == 20 && row.Width == 600 && row.Height == 60 && row.Confidence == 1
                        && ocrOnly is null && askedOcrOnly == 0 && disconnected is null && none is null;
            Check("browser-preroute", pass,
                $"auto → {dom?.Count} row \"{row?.Text}\" px=({row?.X},{row?.Y} {row?.Width}x{row?.Height}) conf={row?.Confidence} | " +
                $"OcrOnly → {(ocrOnly is null ? "OCR" : "DOM")} (asked={askedOcrOnly}) | no extension → {(disconnected is null ? "OCR" : "DOM")} | " +
                $"no blocks → {(none is null ? "OCR" : "DOM")}");
        }

        internal Task RunAxSupplyEmpty()
        {
            // Box (100,100) 400x200 at scale 2 (800x400 pixels). The element at (110,120) lands at
            // (10,20)*2 = (20,40), and its 200-point width becomes 400 pixels.
            var geometry = new CaptureCycleGeometry(new Rect(100, 100, 400, 200), 2, 800, 400);
            // The input lists the lower line first. The expected output puts the line at y=120
            // ahead of the line at y=160, so rows come back top to bottom.
            var supplied = MacCaptureLoop.SupplyFromAppText([
                new TextSourceResult { SourceType = TextSourceType.UiAutomation, Text = "Second line of the note", BoundingBox = new TextBounds(110, 160, 200, 20) },
                new TextSourceResult { SourceType = TextSourceType.UiAutomation, Text = "First line of the note", BoundingBox = new TextBounds(110, 120, 200, 20) },
                // half outside the capture box → dropped
                new TextSourceResult { SourceType = TextSourceType.UiAutomation, Text = "Half outside the box", BoundingBox = new TextBounds(450, 120, 200, 20) },
            ], geometry);
            // The element at x=450 with width 200 ends at 650, past the box's right edge at 500,
            // so only two rows remain. Supplied rows must carry confidence of at least 0.95.
            bool pass = supplied.Count == 2
                        && supplied[0].Text == "First line of the note" && supplied[1].Text == "Second line of the note"
                        && supplied[0].X == 20 && supplied[0].Y == 40 && supplied[0].Width == 400
                        && supplied[0].Confidence >= 0.95;
            Check("ax-supply-empty", pass,
                "rows=[" + string.Join(" | ", supplied.Select(r => $"{r.Text}@({r.X},{r.Y} {r.Width}x{r.Height})")) + "] (only elements fully inside the box supply an empty OCR cycle, reading order kept)");
            return Task.CompletedTask;
        }

        // ---- hook flow: first game-path hook success shows the mascot ---
        internal async Task RunHookMascotAsync()
        {
            var mascot = window.Mascot;
            var hook = new MacRenPyHookService(host, host.Logger.Info) { MascotProvider = () => mascot };
            // Compact gameplay mascot, not always visible, with a 3000 ms idle hide. The mascot
            // starts in Onboarding mode so the reset after Stop can be seen.
            s.GameplayMascotMode = GameplayMascotMode.Compact;
            s.GameplayMascotAlwaysVisible = false;
            s.CompactMascotIdleHideMs = 3000;
            mascot.SetMode(MacMascotMode.Onboarding, "p5_reset");

            // The first hook success shows a card held for 2200 ms. The mode is read straight
            // after and must still be Onboarding while the card is up.
            hook.MaybeShowFirstHookSuccessFrameOrCompact("แปล Hook Text สำเร็จ", 2200, "แปลแล้ว");
            bool firstCard = mascot.ActiveCount >= 1 && mascot.Status == "แปล Hook Text สำเร็จ" && hook.HasShownFirstHookSuccessMascot;
            var modeDuringCard = mascot.Mode;

            // 2400 ms outlasts the 2200 ms hold. After the UI flush the mascot must be in
            // InGameCompact, shown, with no active cards left.
            await Task.Delay(2400); // success card hold
            await FlushUiAsync();
            bool compactAfter = mascot.Mode == MacMascotMode.InGameCompact && mascot.IsCompactShown;
            int countAfterCard = mascot.ActiveCount;

            // A second success must only update the status to the short text, without adding a
            // card.
            hook.MaybeShowFirstHookSuccessFrameOrCompact("แปล Hook Text สำเร็จ", 2200, "แปลแล้ว");
            bool second = mascot.Status == "แปลแล้ว" && mascot.ActiveCount == countAfterCard;

            // Stop must clear the first-success flag and return the mascot to Onboarding, so the
            // next success would show a card again.
            hook.Stop("p5_test");
            await FlushUiAsync();
            bool reset = !hook.HasShownFirstHookSuccessMascot && mascot.Mode == MacMascotMode.Onboarding;

            // With the mascot mode set to Hidden, a success must neither set the flag nor add a
            // card.
            s.GameplayMascotMode = GameplayMascotMode.Hidden;
            hook.MaybeShowFirstHookSuccessFrameOrCompact("แปล Hook Text สำเร็จ", 2200, "แปลแล้ว");
            bool hidden = !hook.HasShownFirstHookSuccessMascot && mascot.ActiveCount == countAfterCard;

            bool pass = firstCard && modeDuringCard == MacMascotMode.Onboarding && compactAfter && countAfterCard == 0
                        && second && reset && hidden;
            Check("hook-mascot", pass,
                $"firstSuccessCard={firstCard} (mode={modeDuringCard}) → after hold compact={compactAfter} count={countAfterCard} | " +
                $"2nd line status=\"{mascot.Status}\" noNewCard={second} | Stop → reset={reset} | GameplayMascotMode=Hidden → nothing={hidden}");
        }
    }

    private sealed partial class LoopHintChecks
    {
        /// <summary>
        /// When true, each check here logs a SKIP line and returns without running, because a
        /// signed-in session would make the cycle reach /translate/batch.
        /// </summary>
        public bool signedIn;
        public CaptureModeView view;
        public CaptureRunController run;
        public IShell shell;
        public ShellContext ctx;
        /// <summary>
        /// Provides Round, log and Check for every check in this class.
        /// </summary>
        public WorkflowCheckContext scope;

        internal async Task RunLoopSlowZeroTranslatedAsync()
        {
            if (signedIn)
            {
                scope.log("SKIP p5.loop-slow-zero-translated: a session is signed in (the cycle would reach /translate/batch)");
                return;
            }
            // A 900 ms source delay exceeds the loop's 700 ms threshold. The round must emit
            // recommend_cloud_vision_slow with zero translated and no success event, and the Thai
            // message is matched by its fixed start and end.
            var events = await scope.Round("The quick brown fox jumps over the lazy dog", 0.95, WindowCategory.Game, delayMs: 900);
            var hint = events.FirstOrDefault(e => e.Code == "recommend_cloud_vision_slow");
            bool pass = hint is not null && !events.Any(e => e.Code == "success") && hint.TranslatedCount == 0
                && hint.Message.StartsWith("รอบแปลใช้เวลานาน (", StringComparison.Ordinal)
                && hint.Message.EndsWith("— ลองเปลี่ยนไปใช้ Cloud Vision เพื่อความเร็วที่ดีขึ้น", StringComparison.Ordinal);
            scope.Check("loop-slow-zero-translated", pass,
                $"events=[{string.Join(",", events.Select(e => e.Code))}] slowTranslated={hint?.TranslatedCount} message=\"{hint?.Message}\" " +
                "(a slow round that translated nothing still recommends Cloud Vision, like Windows)");
        }

        internal async Task RunLoopSlowBrowserNoneAsync()
        {
            if (signedIn)
            {
                scope.log("SKIP p5.loop-slow-browser-none: a session is signed in");
                return;
            }
            // Same slow source with the Browser category. Events must occur, yet none may be the
            // slow hint.
            var events = await scope.Round("The quick brown fox jumps over the lazy dog", 0.95, WindowCategory.Browser, delayMs: 900);
            scope.Check("loop-slow-browser-none",
                events.Count > 0 && events.All(e => e.Code != "recommend_cloud_vision_slow"),
                $"events=[{string.Join(",", events.Select(e => e.Code))}] (browser_selected_ocr never gets the slow hint)");
        }

        internal async Task RunLoopQualityHintAsync()
        {
            if (signedIn)
            {
                scope.log("SKIP p5.loop-quality-hint: a session is signed in");
                return;
            }
            // A fast round (50 ms) reading "Sign in" at confidence 0.70. Expected: a success
            // event, then recommend_cloud_vision after it, with at least one line translated.
            var events = await scope.Round("Sign in", 0.70, WindowCategory.Game, delayMs: 50);
            var codes = events.Select(e => e.Code).ToList();
            // IndexOf returns -1 when a code is missing. Because success >= 0 is required and hint
            // > success is checked first, events[hint] is read only when both codes exist.
            int success = codes.IndexOf("success"), hint = codes.IndexOf("recommend_cloud_vision");
            bool pass = success >= 0 && hint > success
                && events[hint].Message == "OCR อาจอ่านไม่แม่น — ลองใช้ Cloud Vision เพื่อความแม่นยำที่สูงขึ้น"
                && events[hint].TranslatedCount >= 1;
            // The detail string guards hint >= 0 for the same reason, printing "-" when no quality
            // hint was emitted.
            scope.Check("loop-quality-hint", pass,
                $"events=[{string.Join(",", codes)}] hintAfterSuccess={hint > success} message=\"{(hint >= 0 ? events[hint].Message : "-")}\" " +
                "(conf 0.70 read translated by the built-in dictionary — free, no request)");
        }
    }

    /// <summary>The extension's region-text answer for the browser pre-route check; counts how often
    /// the loop asked for it.</summary>
    private sealed class RegionTextStub
    {
        /// <summary>
        /// Incremented on every region-text request the loop makes, so callers read per-call counts
        /// as differences.
        /// </summary>
        public int asked;
        /// <summary>
        /// Returned as is, including null, which the pre-route check uses for the case where the
        /// extension gives no answer.
        /// </summary>
        public BrowserRegionTextResult? answer;

        /// <summary>
        /// Browser category, no selected region and GeneralFree mode. Only the browser text mode
        /// changes between calls, so each pre-route result depends on that mode and on answer.
        /// </summary>
        internal MacCaptureLoopInputs InputsFor(BrowserTextMode mode) => new()
        {
            RequestProvider = () => new NativeCaptureRequest(),
            StyleProvider = () => null!,
            TargetLangProvider = () => "th",
            IntervalProvider = () => 300,
            CategoryProvider = () => WindowCategory.Browser,
            SelectedRegionProvider = () => null,
            ModeProvider = () => TranslationMode.GeneralFree,
            BrowserTextModeProvider = () => mode,
            BrowserRegionTextProvider = (_, _) => { asked++; return Task.FromResult(answer!); },
        };
    }
}
