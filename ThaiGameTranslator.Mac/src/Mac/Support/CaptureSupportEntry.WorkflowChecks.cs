/*
 * Runs a smoke-check pass over the capture workflow and returns how many checks failed, logging a
 * PASS or FAIL line for each one. WorkflowChecksAsync first saves the raw settings file, seven
 * settings values and the TGT_DEBUG_UI variable. It then runs window-free steps, builds a
 * MainWindow and runs steps against its single CaptureModeView. Its finally block puts all of that
 * back. Steps go through WorkflowCheckContext.RunStepAsync and share that context, and its failure
 * count is added to the result. The fake text sources, sessions and browser bridges below stand in
 * for real services, and small helpers build OCR regions, drain the UI dispatcher and force
 * layout.
 */
using System.Text.Json;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Ocr.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>Smoke checks of the CaptureModeView capture workflow.</summary>
public sealed partial class CaptureSupportEntry : ISupportEntry
{
    private static async Task<int> WorkflowChecksAsync(MacAppHost host, Action<string> log)
    {
        var failures = 0;
        // The file's exact bytes are kept so the finally block can rewrite it unchanged after
        // steps mutate and possibly save settings; null means no file existed, and then nothing is
        // written back.
        var settingsBytes = File.Exists(host.SettingsPath) ? await File.ReadAllBytesAsync(host.SettingsPath) : null;
        var s = host.Settings;
        // Snapshot of every setting the steps below mutate. The member order must match the
        // deconstruction in the finally block, or values are restored into the wrong settings.
        var saved = (s.Debug.ShowAdvancedOcrSettings, s.GameplayMascotMode, s.GameplayMascotAlwaysVisible,
            s.CompactMascotIdleHideMs, s.BrowserTextMode, s.CloudVisionMode, s.CloudVisionSlowHintDismissed);
        // Saved before ChipAdvancedGateAsync overwrites it; restoring a null original removes the
        // variable again.
        var envDebugUi = Environment.GetEnvironmentVariable("TGT_DEBUG_UI");
        MainWindow? window = null;
        // "tgt-p5cap-" is 10 characters and the GUID adds 32 hex digits, so the slice to 24 keeps
        // 14 of them. The folder is deleted in finally, and any error from that is ignored.
        var tempRoot = Path.Combine(Path.GetTempPath(), $"tgt-p5cap-{Guid.NewGuid():N}"[..24]);
        var scope = new WorkflowCheckContext { log = log, host = host, s = s, tempRoot = tempRoot };
        var cycle = new LoopHintChecks { scope = scope };
        Task Step(string name, Func<Task> body) => scope.RunStepAsync(name, body);
        try
        {
            await Step("cv-hint-eval", scope.CloudVisionHintEvalAsync);
            await Step("slow-round-rule", scope.SlowRoundRuleAsync);
            // The sign-in state is handed to the loop checks before they run, since their
            // expectations depend on it.
            var signedIn = host.Session.IsAuthenticated;
            cycle.signedIn = signedIn;
            await Step("loop-slow-zero-translated", cycle.RunLoopSlowZeroTranslatedAsync);
            await Step("loop-slow-browser-none", cycle.RunLoopSlowBrowserNoneAsync);
            await Step("loop-quality-hint", cycle.RunLoopQualityHintAsync);
            await Step("other-target-gates", scope.RunGatesAsync);

            // The window is built only after the window-free steps, so those steps run without any
            // view.
            window = new MainWindow(host);
            window.Mascot.SuppressWindows = true;
            var ctx = window.Context;
            var shell = ctx.Shell;
            // Single throws unless exactly one CaptureModeView exists; the exception leaves the
            // try block, but the finally block still restores state.
            var view = window.Views.OfType<CaptureModeView>().Single();
            var run = view.RunForTest;
            scope.window = window;
            (cycle.view, cycle.run, cycle.shell, cycle.ctx) = (view, run, shell, ctx);
            // Lets queued UI work from construction settle before the view-bound steps read it.
            await FlushUiAsync();

            await Step("dock-reopen-headless", DockReopenHeadlessAsync);
            await Step("mode-tooltip", ModeTooltipAsync);
            await Step("cv-hint-gate", CvHintGateAsync);
            await Step("chip-advanced-gate", ChipAdvancedGateAsync);
            await Step("hook-card-game", scope.RunHookCardGameAsync);
            await Step("browser-preroute", scope.RunBrowserPreRouteAsync);
            await Step("ax-supply-empty", scope.RunAxSupplyEmpty);
            await Step("manga-inject-complete", MangaInjectCompleteAsync);
            await Step("hook-mascot", scope.RunHookMascotAsync);

            // A support-entry process never hooks the Dock reopen, so a hidden window stays hidden.
            Task DockReopenHeadlessAsync()
            {
                // When the lifetime is not a classic desktop one, args fall back to empty, and the
                // support-process test then sees no arguments.
                var args = (Application.Current?.ApplicationLifetime
                    as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Args ?? [];
                var support = CaptureModeView.IsSupportEntryProcess(args);
                scope.Check("dock-reopen-headless", support && !view.DockReopenHooked,
                    $"supportProcess={support} hooked={view.DockReopenHooked}");
                return Task.CompletedTask;
            }

            // Every listed paid or free mode carries its profile's explanation as the item tooltip.
            Task ModeTooltipAsync()
            {
                // Hook text and file-patch modes are left out of the tooltip rule; the rest must
                // each match their profile's Thai hint.
                var modes = view.ModeOptionIds.Select(TranslationModeMap.FromId)
                    .Where(m => m is not (TranslationMode.HookText or TranslationMode.GameFilePatch)).ToList();
                var missing = modes.Where(m => view.ModeTooltipForTest(m) != TranslationModeMap.For(m).HintTextThai).ToList();
                // Requiring at least one mode makes an empty option list fail instead of passing
                // vacuously.
                scope.Check("mode-tooltip", modes.Count > 0 && missing.Count == 0,
                    $"modes=[{string.Join(",", view.ModeOptionIds)}] without their hint=[{string.Join(",", missing)}]");
                return Task.CompletedTask;
            }

            // The slow-round Cloud Vision prompt stays shut once declined or with Cloud Vision
            // already on: the hint returns at once instead of waiting on a dialog.
            async Task CvHintGateAsync()
            {
                // The hint counts as suppressed only if its task finishes within 2000 ms; a prompt
                // that waits on a dialog loses the race. The losing task is not awaited further.
                async Task<bool> Suppressed()
                {
                    var hint = run.SimulateSlowRoundHintForTestAsync("รอบแปลช้า");
                    return await Task.WhenAny(hint, Task.Delay(2000)) == hint;
                }
                // The run is marked as running for the hint to be evaluated, and the finally block
                // always clears that flag.
                run.SetRunningForTest(true);
                try
                {
                    s.CloudVisionSlowHintDismissed = true;
                    var declined = await Suppressed();
                    s.CloudVisionSlowHintDismissed = false;
                    s.CloudVisionMode = CloudVisionMode.AutoOnLocalFail;
                    var auto = await Suppressed();
                    // The check also requires CloudVisionMode to be unchanged afterwards, so the
                    // hint must not switch modes itself.
                    scope.Check("cv-hint-gate", declined && auto && s.CloudVisionMode == CloudVisionMode.AutoOnLocalFail,
                        $"declined-before suppressed={declined} cloud-vision-auto suppressed={auto}");
                }
                finally { run.SetRunningForTest(false); }
            }

            // The advanced OCR card shows only with its settings flag or the dev launch switch, and
            // the card the view built follows that gate.
            Task ChipAdvancedGateAsync()
            {
                // Compared against the untouched settings, so it checks the card the view actually
                // built.
                var built = CaptureModeView.AdvancedUiVisible(s) == view.AdvancedOcrSection.IsVisible;
                // The variable is cleared so that off and bySetting reflect the settings flag
                // alone. At 125 the flag is false again, so byEnv reflects the variable alone.
                Environment.SetEnvironmentVariable("TGT_DEBUG_UI", null);
                s.Debug.ShowAdvancedOcrSettings = false;
                var off = CaptureModeView.AdvancedUiVisible(s);
                s.Debug.ShowAdvancedOcrSettings = true;
                var bySetting = CaptureModeView.AdvancedUiVisible(s);
                s.Debug.ShowAdvancedOcrSettings = false;
                Environment.SetEnvironmentVariable("TGT_DEBUG_UI", "1");
                var byEnv = CaptureModeView.AdvancedUiVisible(s);
                scope.Check("chip-advanced-gate", built && !off && bySetting && byEnv,
                    $"built={view.AdvancedOcrSection.IsVisible} off={off} setting={bySetting} TGT_DEBUG_UI={byEnv}");
                return Task.CompletedTask;
            }

            // A confirmed page injection completes the run: one apply with every bubble, then the
            // injected flag.
            async Task MangaInjectCompleteAsync()
            {
                var bridge = new MangaBridge();
                // The fake bridge is registered in the shared context so the run's injection path
                // reaches it.
                ctx.Register<IBrowserBridge>(bridge);
                run.SetRunningForTest(true);
                try
                {
                    var geometry = new CaptureCycleGeometry(new Rect(100, 100, 800, 600), 2, 1600, 1200);
                    var regions = new List<TranslatedRegion>
                    {
                        new(TextRegion("WHERE ARE YOU GOING?", 200, 120, 300, 80), "จะไปไหนน่ะ?"),
                        new(TextRegion("WAIT FOR ME!", 900, 700, 260, 70), "รอด้วย!")
                    };
                    run.InjectMangaForTest(regions, geometry);
                    // Polls up to 40 times with 50 ms waits plus UI flushes, about two seconds,
                    // and stops early once the injected flag is set.
                    for (var i = 0; i < 40 && !run.MangaInjectedForTest; i++)
                    {
                        await Task.Delay(50);
                        await FlushUiAsync();
                    }
                    // Passing needs exactly one apply, both bubbles as rows, and a box equal to
                    // the geometry's SourceGlobal.
                    scope.Check("manga-inject-complete",
                        bridge.Calls == 1 && run.MangaInjectedForTest && bridge.LastRows?.Count == 2
                        && bridge.LastBox == geometry.SourceGlobal,
                        $"calls={bridge.Calls} rows={bridge.LastRows?.Count} group={bridge.LastGroup} box={bridge.LastBox} injected={run.MangaInjectedForTest}");
                }
                finally
                {
                    run.SetRunningForTest(false);
                    // Marks the bridge disconnected so it reports itself offline after this step.
                    bridge.Connected = false;
                }
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("TGT_DEBUG_UI", envDebugUi);
            (s.Debug.ShowAdvancedOcrSettings, s.GameplayMascotMode, s.GameplayMascotAlwaysVisible,
                s.CompactMascotIdleHideMs, s.BrowserTextMode, s.CloudVisionMode, s.CloudVisionSlowHintDismissed) = saved;
            if (window is not null)
                try { window.ReleaseServices(); } catch { }

            if (settingsBytes is not null)
                await File.WriteAllBytesAsync(host.SettingsPath, settingsBytes);
            try { Directory.Delete(tempRoot, true); } catch { }
        }

        // The local counter stays zero here, so the result is the shared context's failure count.
        failures += scope.failures;
        log($"p5 done failures={failures}");
        return failures;
    }

    /// <summary>
    /// Increments the caller's counter through ref only on failure, and always logs the name with
    /// its evidence.
    /// </summary>
    private static void P(string name, bool ok, string evidence, ref int f, Action<string> log)
    {
        if (!ok) f++;
        log($"{(ok ? "PASS" : "FAIL")} {name}: {evidence}");
    }

    /// <summary>
    /// Every region built here carries confidence 0.8.
    /// </summary>
    internal static OcrTextRegion TextRegion(string t, int x, int y, int w, int h) => new()
    {
        Text = t,
        X = x,
        Y = y,
        Width = w,
        Height = h,
        Confidence = 0.8
    };

    /// <summary>
    /// Builds a UI Automation result with full confidence that may be overlaid at the given box.
    /// </summary>
    internal static TextSourceResult TextSourceResult(string t, int x, int y, int w, int h) =>
        new()
        {
            SourceType = TextSourceType.UiAutomation,
            Text = t,
            BoundingBox = new TextBounds(x, y, w, h),
            Confidence = 1.0,
            CanOverlay = true
        };

    private sealed partial class FixedTextSource : ITextSource
    {
        private readonly TextSourceType _type;
        private readonly string _text;
        private readonly TextBounds? _box;

        public FixedTextSource(TextSourceType type, string text, TextBounds? box)
        {
            _type = type;
            _text = text;
            _box = box;
            Enabled = true;
        }

        public bool Enabled { get; set; }
        public TextSourceType Type => _type;

        /// <summary>
        /// Priority is the numeric value of the source type, so different types order by their enum
        /// values.
        /// </summary>
        public int Priority => (int)_type;
        public bool IsAvailable => true;
        public bool CanProvide(TextSourceContext context) => Enabled;

        /// <summary>
        /// Returns one result. It is overlayable only when a box was given, so a null box yields
        /// text without overlay.
        /// </summary>
        public Task<IReadOnlyList<TextSourceResult>> ProvideAsync(TextSourceContext context, CancellationToken ct)
            => Task.FromResult<IReadOnlyList<TextSourceResult>>(
            [
                new TextSourceResult { SourceType = _type, Text = _text, BoundingBox = _box, Confidence = 1.0, CanOverlay = _box is not null }
            ]);
    }

    private sealed class FakeHookSession : IHookTextSession
    {
        private bool _running;
        public List<string> Ends { get; } = [];

        /// <summary>
        /// Each set raises Changed even when the value is unchanged.
        /// </summary>
        public bool IsRunning
        {
            get => _running;
            set
            {
                _running = value;
                Changed?.Invoke();
            }
        }

        public event Action? Changed;

        /// <summary>
        /// Ending an idle session does nothing, so Ends records only reasons that actually stopped
        /// a running session.
        /// </summary>
        public void End(string reason)
        {
            if (!_running)
                return;
            Ends.Add(reason);
            IsRunning = false;
        }
    }

    private sealed class FakeVoiceState : IVoiceSessionState
    {
        private bool _running;

        /// <summary>
        /// Like the hook session, every assignment raises Changed regardless of the previous value.
        /// </summary>
        public bool IsRunning
        {
            get => _running;
            set
            {
                _running = value;
                Changed?.Invoke();
            }
        }

        public event Action? Changed;
    }

    private sealed class NoBoxBridge : IBrowserBridge
    {
        private readonly string _status;
        public bool IsConnected => true;
        /// <summary>
        /// Empty accessors drop subscribers, so this bridge never notifies state changes.
        /// </summary>
        public event Action? StateChanged { add { } remove { } }
        public NoBoxBridge(string status) => _status = status;

        public Task<bool> TryTranslateTabAsync(object target, CancellationToken ct) => Task.FromResult(false);

        /// <summary>
        /// Crop selection always yields no region, and LastCropStatus reports the fixed status from
        /// the constructor.
        /// </summary>
        public Task<Rect?> SelectCropRegionAsync(
            object target,
            CancellationToken ct) => Task.FromResult<Rect?>(null);

        public string LastCropStatus => _status;
    }

    private sealed class FakeBridge : IBrowserBridge
    {
        private bool _active;
        public List<string> Stops { get; } = [];
        public bool IsConnected => true;
        public event Action? StateChanged;

        public Task<bool> TryTranslateTabAsync(object target, CancellationToken ct) => Task.FromResult(false);

        public bool HasActivePageTranslation => _active;

        /// <summary>
        /// Raises StateChanged on every call, even if the flag did not change.
        /// </summary>
        public void SetActive(bool active)
        {
            _active = active;
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Returns false and records nothing while idle. Otherwise it records the reason, clears
        /// the flag, raises StateChanged and returns true.
        /// </summary>
        public Task<bool> StopPageTranslationAsync(string reason)
        {
            if (!_active)
                return Task.FromResult(false);
            Stops.Add(reason);
            SetActive(false);
            return Task.FromResult(true);
        }
    }

    private sealed class MangaBridge : IBrowserBridge
    {
        public bool Connected { get; set; } = true;
        public int Calls;
        public string? LastGroup;
        public Rect LastBox;
        public IReadOnlyList<BrowserMangaOverlayRow>? LastRows;

        public bool IsConnected => Connected;
        public event Action? StateChanged { add { } remove { } }

        public Task<bool> TryTranslateTabAsync(object target, CancellationToken ct) => Task.FromResult(false);

        public Task<bool> ApplyMangaOverlaysAsync(
            string groupId,
            Rect boxGlobal,
            double backingScale,
            IReadOnlyList<BrowserMangaOverlayRow> rows,
            CancellationToken ct)
        {
            // The count uses Interlocked and the check reads it later on another path. LastGroup,
            // LastBox and LastRows hold only the latest call.
            Interlocked.Increment(ref Calls);
            LastGroup = groupId;
            LastBox = boxGlobal;
            LastRows = rows;
            return Task.FromResult(true);
        }
    }

    /// <summary>Slow fake source; the delay honours cancellation.</summary>
    private sealed class SlowTextSource : ITextSource
    {
        private readonly string _text;
        private readonly double _confidence;
        private readonly int _delayMs;
        private int _calls;
        /// <summary>
        /// Volatile.Read pairs with the Interlocked increment so a reader on another thread sees
        /// the current count.
        /// </summary>
        public int Calls => Volatile.Read(ref _calls);

        public SlowTextSource(string text, double confidence, int delayMs)
        {
            _text = text;
            _confidence = confidence;
            _delayMs = delayMs;
        }

        public TextSourceType Type => TextSourceType.Clipboard;
        public int Priority => 5;
        public bool IsAvailable => true;
        public bool CanProvide(TextSourceContext context) => true;

        public async Task<IReadOnlyList<TextSourceResult>> ProvideAsync(
            TextSourceContext context,
            CancellationToken ct)
        {
            // The call is counted before the delay, so cancelled calls are still counted. A
            // cancelled delay throws instead of returning a result.
            Interlocked.Increment(ref _calls);
            await Task.Delay(_delayMs, ct);
            return new[]
            {
                new TextSourceResult
                {
                    SourceType = TextSourceType.Clipboard,
                    Text = _text,
                    Confidence = _confidence,
                    BoundingBox = new TextBounds(120, 120, 300, 40),
                    CanOverlay = true
                }
            };
        }
    }

    /// <summary>
    /// Each await queues an empty job at Background priority, so work already queued at higher
    /// priority runs first. The second pass catches work posted while the first ran.
    /// </summary>
    internal static async Task FlushUiAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Reads a public property by reflection. The result is null when the property is missing,
    /// non-string or null.
    /// </summary>
    internal static string? ReadStringProperty(object o, string name)
        => o.GetType().GetProperty(name)?.GetValue(o) as string;

    /// <summary>
    /// Invalidates every descendant from the deepest upwards, then measures and arranges the view
    /// at width w and a fixed height of 790. This forces a full relayout at a chosen width.
    /// </summary>
    private static void Layout(double w, CaptureModeView view)
    {
        foreach (var c in view.GetVisualDescendants().OfType<Layoutable>().Reverse())
        {
            c.InvalidateMeasure();
            c.InvalidateArrange();
        }
        view.InvalidateMeasure();
        view.Measure(new Size(w, 790));
        view.Arrange(new Rect(0, 0, w, 790));
    }

    /// <summary>
    /// Builds an OCR line of fixed size 100 by 20 and returns the text twice, as raw and protected.
    /// maxLine defaults to 0 when not given.
    /// </summary>
    internal static (OcrTextRegion Region, string Raw, string Protected) Line(
        string text,
        double conf,
        double maxLine = 0)
        => (
            new OcrTextRegion
            {
                Text = text,
                Confidence = conf,
                MaxLineConfidence = maxLine,
                Width = 100,
                Height = 20
            },
            text,
            text);
}
