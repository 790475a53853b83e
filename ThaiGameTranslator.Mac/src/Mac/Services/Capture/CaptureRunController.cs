using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Ocr.Services;
using ThaiGameTranslator.Overlay.Models;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>
/// The production capture-loop wiring. Owns the <see cref="MacCaptureLoop"/> of the current run;
/// the run-mode controllers ask it to start/stop and it feeds the shared overlay. No secret is logged.
/// </summary>
public sealed class CaptureRunController : IDisposable
{
    /// <summary>If the confirmed-EMPTY cycle streak hits this, the previous round is cleared once
    /// so stale text can't linger. A single empty sample never wipes.</summary>
    private const int PreserveMaxEmptyCycles = 3;

    /// <summary>…or once this much time has passed since the last non-empty result.</summary>
    private const long PreserveTtlMs = 5000;

    /// <summary>Before the first translated frame, give the target this long before treating it as covered.</summary>
    private const long FirstFrameGraceMs = 10_000;

    private readonly ShellContext _ctx;
    private readonly MacCaptureTranslation _translation;
    private readonly MacCaptureHistory _history;
    private readonly Action<string> _log;
    private readonly DispatcherTimer _tracker;
    private readonly MacOcrLanguageState _language;
    /// <summary>The currently-selected language detector plus the mode key it was built for, so a
    /// Settings change rebuilds it.</summary>
    private ILanguageDetectionService? _detector;
    private string? _detectorMode;
    /// <summary>Bounded lookup cache of OCR→translation pairs shared by every run.</summary>
    private readonly TranslationLruCache _lruCache = new(5000);

    private MacCaptureLoop? _loop;
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private GameSubtitleSession? _subtitle;
    private FrameOutlineWindow? _frame;
    private bool _frameActive;

    private CaptureRunSpec? _spec;
    private CaptureRunSettings? _settings;
    private CaptureCycleGeometry? _lastGeometry;
    private IReadOnlyList<TranslatedRegion> _lastRegions = Array.Empty<TranslatedRegion>();
    /// <summary>The last cycle ended by the loop's unchanged-text fast path (the overlay already
    /// shows that exact round) — NOT an empty result.</summary>
    private bool _lastWasUnchanged;
    private int _consecutiveEmpty;
    private long _lastNonEmptyAtMs;
    /// <summary>True once a round with items actually reached the overlay.</summary>
    private bool _hasFirstFrame;
    private long _runStartedAtMs;
    /// <summary>Front-window debounce: when fgPid first stopped matching the target. 0 = currently matching.</summary>
    private long _mismatchSinceMs;
    private string _lastItemsSignature = string.Empty;
    private OverlayVisibilityPolicy.VisibilityDecision? _lastDecision;
    private bool _hidMainWindow;
    /// <summary>A one-shot credit refresh deferred while the run keeps repainting.</summary>
    private bool _creditsRefreshPending;
    private DateTime _lastCreditsRefresh = DateTime.MinValue;

    /// <summary>The mascot owner used for Region OCR's transient brief lines.</summary>
    internal const string RegionOcrBriefMascotOwner = "RegionOcrBrief";

    /// <summary>The single active transient-brief lifecycle: every mascot End for a brief funnels
    /// through <see cref="EndBrief"/>, whose claim is idempotent.</summary>
    private MascotBrief? _brief;
    private bool _cloudVisionSlowHintPromptOpen;
    /// <summary>Declined earlier this session: suppresses re-asking until the app restarts.</summary>
    private bool _cloudVisionSlowHintDeclinedSession;
    /// <summary>Surface <c>recommend_cloud_vision</c> only after this many consecutive weak rounds.</summary>
    internal const int RegionOcrCloudHintNoticeThreshold = 2;
    /// <summary>The cloud hint is suppressed until this long after the last one.</summary>
    internal static readonly TimeSpan RegionOcrCloudHintCooldown = TimeSpan.FromSeconds(90);
    /// <summary>The clock the cloud-hint streak/cooldown use.</summary>
    internal Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;
    /// <summary>Consecutive weak rounds toward the cloud hint notice.</summary>
    private int _regionOcrCloudHintStreak;
    /// <summary>When the cloud hint was last surfaced (cooldown anchor).</summary>
    private DateTimeOffset _lastRegionOcrCloudHintAt = DateTimeOffset.MinValue;

    // manga-page injection — browser full-page manga translation routes the per-bubble translations
    // into the page DOM instead of the overlay; any failure leaves the overlay path up.
    /// <summary>Armed at run start: the capture target reads as a manga page.</summary>
    private bool _mangaInjection;
    /// <summary>Per-cycle: the page is (still) reported as a manga page.</summary>
    private bool _mangaLive;
    private bool _mangaInjected;
    private bool _mangaInjectInFlight;
    private string? _mangaGroupId;
    private string _lastMangaSignature = string.Empty;

    public CaptureRunController(ShellContext ctx, MacCaptureTranslation translation, MacCaptureHistory history, Action<string> log)
    {
        _ctx = ctx;
        _translation = translation;
        _history = history;
        _log = log;
        _tracker = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        _tracker.Tick += (_, _) => TrackerTick();
        _language = new MacOcrLanguageState(log);

        _translation.GateEvent += OnTranslatorGate;
    }

    public bool IsRunning { get; private set; }

    /// <summary>True while the capture-loop task is actually executing (between Start and loop exit).</summary>
    public bool LoopActive
    {
        get { var t = _loopTask; return t is not null && !t.IsCompleted; }
    }
    public CaptureRunSpec? Spec => _spec;
    public bool OverlaySuppressed { get; private set; }

    /// <summary>The live loop. Public read-only.</summary>
    public MacCaptureLoop? Loop => _loop;
    /// <summary>Auto-detect language state, exposed read-only.</summary>
    public MacOcrLanguageState Language => _language;
    /// <summary>The OCR language detector the capture loop runs. Built once per detector mode, so a
    /// Settings change rebuilds it.</summary>
    public ILanguageDetectionService Detector
    {
        get
        {
            // A null mode counts as "auto"; the comparison ignores case, so a case-only change
            // does not rebuild the detector.
            var mode = _ctx.Host.Settings.Debug.LanguageDetectorMode ?? "auto";
            if (_detector is null || !string.Equals(mode, _detectorMode, StringComparison.OrdinalIgnoreCase))
            {
                _detector = MacCaptureLoop.CreateLanguageDetector(_ctx.Host);
                _detectorMode = mode;
            }
            return _detector;
        }
    }

    /// <summary>Raised after every cycle so the per-mode controllers refresh their
    /// Start/Stop state + region readout.</summary>
    public event Action? StateChanged;

    /// <summary>Non-empty translated rows landed.</summary>
    public event Action<IReadOnlyList<TranslatedRegion>>? Translated;

    private TranslationOverlayWindow Overlay => MacOverlayWindows.Translation;
    public FrameOutlineWindow Frame
    {
        get
        {
            if (_frame is not null) return _frame;
            _frame = new FrameOutlineWindow(_log) { KeepAlive = true };
            if (Environment.GetEnvironmentVariable("TGT_CAPTURE_CAPTURABLE") == "1")
                _frame.OverlayStyle = _frame.OverlayStyle with { ExcludeFromCapture = false };
            return _frame;
        }
    }

    // ---------------- frame outline ----------------

    /// <summary>Show a temporary OCR frame outline at a GLOBAL screen rect on the same
    /// <see cref="Frame"/> the capture loop uses, in the success phase, then hide it.</summary>
    public void ShowPinnedFrame(Rect global, string label, string message)
    {
        try
        {
            Frame.ShowAt(global, label);
            Frame.SetPhase(FramePhase.Done, message);
            // The pinned outline hides after 2.5 s only if no run has taken the frame in the
            // meantime.
            DispatcherTimer.RunOnce(() => { if (!_frameActive) Frame.HideFrame(); }, TimeSpan.FromSeconds(2.5));
        }
        catch (Exception ex) { _log("[mac-capture] frame outline failed " + ex.Message); }
    }

    /// <summary>Tear the outline down.</summary>
    public void HideFrame()
    {
        _frameActive = false;
        try { _frame?.HideFrame(); } catch { /* ignore */ }
    }

    /// <summary>The spec's region in GLOBAL screen points.</summary>
    private Rect? CurrentRegionGlobal()
    {
        if (_spec is null) return null;
        if (_spec.ScreenRegion is { } s) return s;
        // A window-relative region is offset by the window's current bounds; a closed window
        // yields null and callers skip the outline.
        if (_spec.WindowId > 0 && _spec.WindowRegion is { } r)
        {
            MacWindowState state = MacCaptureNative.ReadWindow(_spec.WindowId);
            if (state.Exists)
                return new Rect(state.Bounds.X + r.X, state.Bounds.Y + r.Y, r.Width, r.Height);
        }
        return null;
    }

    /// <summary>Drive the per-frame feedback: move the outline onto the CURRENT
    /// capture region, switch its phase, and optionally auto-hide after a beat. Main thread only.</summary>
    private void ShowProcessingFrame(FramePhase phase, string message, TimeSpan? hideAfter = null)
    {
        if (!IsRunning || OverlaySuppressed) return;
        // Once a round has translated, only the Done / Error phases may still show the outline.
        if (_hasFirstFrame && phase is not (FramePhase.Done or FramePhase.Error)) return;
        Rect? region = CurrentRegionGlobal();
        if (region is not { } global) return;
        try
        {
            // The first show places the outline; later calls only move it, so the window is not
            // re-created each cycle.
            if (!_frameActive) Frame.ShowAt(global, label: null); else Frame.Move(global);
            _frameActive = true;
            Frame.SetPhase(phase, message);
            if (hideAfter is { } delay)
                DispatcherTimer.RunOnce(() => { if (_frameActive) HideFrame(); }, delay);
        }
        catch (Exception ex) { _log("[mac-capture] processing frame failed " + ex.Message); }
    }

    // ---------------- start / stop ----------------

    /// <summary>Browser subtitle source: for a browser window target the loop asks the browser
    /// bridge for the region's text. Manga page runs and non-browser targets return <c>null</c>.</summary>
    internal Func<Rect, CancellationToken, Task<BrowserRegionTextResult>>? BrowserRegionTextProviderFor(CaptureRunSpec spec)
    {
        // A full-page manga reader is read with its own OCR, never through the bridge's text.
        if (IsMangaPageRun(spec))
        {
            _log("[mac-capture] BrowserSourceRouter: skipped reason=manga_page_force_ocr selectedRegion=true");
            return null;
        }
        if (spec.Target.Category != WindowCategory.Browser || spec.WindowId <= 0) return null;
        // The backing scale is read once when the provider is built and defaults to 2.0 when the
        // window's screen is unknown; it is not refreshed if the window later moves.
        double scale = MacScreens.ScreenFor(MacCaptureNative.ReadWindow(spec.WindowId).Bounds)?.BackingScale ?? 2.0;
        string browser = spec.Target.AppName;
        return (box, ct) =>
        {
            IBrowserBridge? bridge = _ctx.Get<IBrowserBridge>();
            // With no bridge registered the result is null, which the loop must treat as no
            // browser text.
            return bridge is null
                ? Task.FromResult<BrowserRegionTextResult>(null!)
                : bridge.ReadRegionTextAsync(box, scale, browser, ct);
        };
    }

    /// <summary>Whether this capture run is on a full-page manga reader, judged from the window
    /// title. Only a Browser-categorized, window-attached target qualifies.</summary>
    internal static bool IsMangaPageRun(CaptureRunSpec spec)
        => spec.Target.Category == WindowCategory.Browser
           && spec.WindowId > 0
           && MangaPageDetector.IsMangaPage(spec.Target.Title);

    /// <summary>The CURRENT manga-page state for an in-run page change. Re-reads the window title
    /// at most once per second; an unreadable title keeps the last state. <paramref name="readTitle"/>
    /// and <paramref name="clockMs"/> are test seams; production passes nulls.</summary>
    internal static Func<bool> LiveMangaProvider(
        CaptureRunSpec spec, bool atStart,
        Action<bool>? onChange = null,
        Func<long, string?>? readTitle = null,
        Func<long>? clockMs = null)
    {
        if (spec.Target.Category != WindowCategory.Browser || spec.WindowId <= 0)
            return () => false;
        readTitle ??= MacCaptureNative.ReadWindowTitle;
        clockMs ??= () => Environment.TickCount64;
        const long intervalMs = 1000;        // read ≤ 1 Hz
        bool current = atStart;              // the effective manga state the capture loop reads
        // The first title read happens one interval after creation; until then the state from
        // selection is returned.
        long nextReadAt = clockMs() + intervalMs;
        return () =>
        {
            long now = clockMs();
            if (now < nextReadAt) return current;
            nextReadAt = now + intervalMs;
            string? title = readTitle(spec.WindowId);
            if (string.IsNullOrEmpty(title))
                return current; // unreadable this cycle → keep the last state, don't flap
            bool manga = MangaPageDetector.IsMangaPage(title);
            if (manga != current)
            {
                current = manga;
                onChange?.Invoke(manga);
            }
            return current;
        };
    }

    /// <summary>Source key: Window targets key per running app (bundle id); pid targets per process;
    /// screen targets per display and region.</summary>
    public static string SourceKeyFor(CaptureRunSpec spec)
    {
        // A window target falls back to the app name when the bundle id is missing or empty.
        if (spec.Target.Kind == CaptureTargetKind.Window) return "app:" + (spec.Target.Window?.BundleId is { Length: > 0 } b ? b : spec.Target.AppName);
        if (spec.TargetPid > 0) return $"pid:{spec.TargetPid}";
        Rect r = spec.ScreenRegion ?? default;
        return $"screen:{spec.Screen?.DisplayId}:{r.X:0},{r.Y:0},{r.Width:0}x{r.Height:0}";
    }

    public void Start(CaptureRunSpec spec, CaptureRunSettings settings)
    {
        // Restarting keeps the main window hidden; the new run's hide then finds nothing to hide,
        // so _hidMainWindow stays as it was.
        if (IsRunning) Stop("restart", restoreMainWindow: false);
        if (MacOverlayWindows.Log is null) MacOverlayWindows.Log = _log;

        _spec = spec;
        _settings = settings;
        _language.BeginSource(SourceKeyFor(spec));

        // manga-page detection from the title the user picked at selection.
        bool mangaRun = IsMangaPageRun(spec);
        _mangaInjection = mangaRun;
        _mangaLive = mangaRun;
        _mangaGroupId = null;
        _mangaInjected = false;
        _mangaInjectInFlight = false;
        _lastMangaSignature = string.Empty;
        _regionOcrCloudHintStreak = 0;          // per-run cloud-hint stabilization
        _lastRegionOcrCloudHintAt = DateTimeOffset.MinValue;
        _log($"[mac-capture] [region-ocr-start] clean_slate=True target=\"{spec.DisplayName}\" kind={spec.Target.Kind} " +
             $"window={spec.WindowId} pid={spec.TargetPid} oneShot={spec.OneShot} " +
             $"region={(spec.WindowRegion is { } wr ? MacScreens.Format(wr) : spec.ScreenRegion is { } sr ? MacScreens.Format(sr) : "(none)")}");

        if (Environment.GetEnvironmentVariable("TGT_CAPTURE_CAPTURABLE") == "1" && Overlay.OverlayStyle.ExcludeFromCapture)
        {
            Overlay.OverlayStyle = Overlay.OverlayStyle with { ExcludeFromCapture = false };
            _log("[mac-capture] overlay made capturable (TGT_CAPTURE_CAPTURABLE=1, screenshots only)");
        }

        // The app window is hidden the instant capture starts. Stop() brings it back.
        HideMainWindow();

        if (spec.TargetPid > 0) MacCaptureNative.Activate(spec.TargetPid);

        string briefMessage = "กำลังเริ่ม OCR Region...";
        ShowRegionOcrMascotBriefly(briefMessage, 2500);
        _log("[mac-capture] [region-ocr-ux] mascot_brief_start owner=RegionOcrBrief");

        if (spec.Target.Kind == CaptureTargetKind.Window)
        {
            _subtitle?.Stop("restart");
            _subtitle = new GameSubtitleSession(Overlay, _log, false);
            double baseSz = settings.FontSize();
            // The subtitle sizes derive from the base font: primary 1.25×, at least 24; secondary
            // 0.9×, at least 18. Example: base 16 → 24 and 18.
            _subtitle.SetTypography(settings.FontFamily(), Math.Max(24, baseSz * 1.25), Math.Max(18, baseSz * 0.9));
            MacWindowState state = MacCaptureNative.ReadWindow(spec.WindowId);
            if (state.Exists)
            {
                // Drop the previous run's items first, then let the new session establish its subtitle.
                Overlay.ClearItems();
                Overlay.SetBounds(state.Bounds);
                _subtitle.StartSession($"run-{Environment.TickCount64}", state.Bounds);
            }
        }

        CancellationTokenSource cts = new();
        _loopCts = cts;
        CancellationToken ct = cts.Token;
        // Captured before _loopTask is overwritten below, so the new task can await the old loop's
        // exit.
        Task? previousTask = _loopTask; // a prior loop that hasn't fully drained yet
        MacAppHost host = _ctx.Host;

        MacCaptureLoop loop = new(host, _translation, _lruCache, _language, Detector, _log)
        {
            // One-shot quick translation: the loop stops itself after one translated frame.
            OneShotMode = spec.OneShot,
        };
        _loop = loop;
        IsRunning = true;
        _lastRegions = Array.Empty<TranslatedRegion>();
        _lastGeometry = null;
        _consecutiveEmpty = 0;
        _lastNonEmptyAtMs = 0;
        _hasFirstFrame = false;
        _runStartedAtMs = Environment.TickCount64;
        _mismatchSinceMs = 0;
        _lastItemsSignature = string.Empty;
        _lastDecision = null;

        MacCaptureLoopInputs inputs = new()
        {
            RequestProvider = () => BuildRequest(spec),
            StyleProvider = () => OnUi(settings.Style),
            TargetLangProvider = () => OnUi(settings.TargetLang),
            IntervalProvider = () => host.Settings.CaptureIntervalMs,
            CategoryProvider = () => spec.Target.Category == WindowCategory.Unknown ? WindowCategory.Other : spec.Target.Category,
            SelectedRegionProvider = () => RegionFor(spec),
            ModeProvider = settings.Mode,
            VerboseSkippedProvider = () => host.Settings.Debug.VerboseSkipped,
            SaveCaptureProvider = () => host.Settings.Debug.SaveDebugCapture,
            SaveOcrJsonProvider = () => host.Settings.Debug.SaveOcrJson,
            DebugDirectory = Path.Combine(host.DataDirectory, "debug"),
            TextSources = () => _ctx.Get<ITextSourceRegistry>()?.Sources ?? Array.Empty<ITextSource>(),
            UseClipboardProvider = settings.UseCopiedText,
            UseAppTextProvider = settings.UseAppText,
            TargetPid = spec.TargetPid,
            RunStartedUtc = DateTime.UtcNow,
            BackingScale = spec.Screen is { BackingScale: > 0 } scr ? scr.BackingScale : 2.0,
            BrowserRegionTextProvider = BrowserRegionTextProviderFor(spec),
            BrowserTextModeProvider = () => host.Settings.BrowserTextMode,
            // Live per-cycle manga-page read — flips the per-bubble flag when the reader changes pages.
            MangaRegionProvider = LiveMangaProvider(spec, mangaRun, onChange: manga =>
            {
                // Ignore a stale loop's callbacks so they can't flip a restarted session's manga flag.
                if (!ReferenceEquals(_loop, loop)) return;
                // Volatile because the provider runs on the loop's thread while OnRegions reads
                // the flag on the UI thread.
                Volatile.Write(ref _mangaLive, manga);
                _log($"[mac-capture] manga page {(manga ? "entered" : "left")} mid-run (window title) — " +
                     $"per-bubble={manga}");
            }),
        };

        MacCaptureLoopCallbacks callbacks = new()
        {
            OnStatus = msg => Post(ct, () => { if (IsRunning) _ctx.Shell.SetStatus(msg); }),
            OnRegions = (regions, geometry) => Post(ct, () => OnRegions(regions, geometry)),
            OnPostTranslate = rows => Post(ct, () => OnPostTranslate(rows)),
            OnUx = ev => Post(ct, () => OnUx(ev)),
            OnCreditGate = decision => Post(ct, () => OnCreditGateAsync(decision)),
            OnTargetLost = detail =>
            {
                // A window that still exists but is off screen (minimised or on another Space) is
                // not treated as lost: returning false keeps the loop waiting instead of stopping
                // the run.
                if (spec.WindowId > 0)
                {
                    MacWindowState window = MacCaptureNative.ReadWindow(spec.WindowId);
                    if (window.Exists && !window.OnScreen)
                    {
                        _log("[mac-capture] capture target hidden (minimised / other Space) — waiting: " + detail);
                        return false;
                    }
                }
                // Returning true tells the loop the target is gone; the stop itself runs on the UI
                // thread.
                Post(ct, () => StopTargetLost(detail));
                return true;
            },
            OnPermissionDenied = msg => Post(ct, () =>
            {
                Stop("screen_recording_denied", restoreMainWindow: true);
                _ctx.Shell.SetStatus(msg);
                _ctx.Shell.AppendPanel(ShellPanelTab.Error, msg);
            }),
            OnQueue = n => Post(System.Threading.CancellationToken.None, () =>
            {
                if (_ctx.Shell.ActiveModeTag == "WindowCapture") _ctx.Shell.SetStatusSegments(null, null, n);
            }),
            OnCloudCall = () => Post(System.Threading.CancellationToken.None, ScheduleCreditsRefresh),
            OnNoNewText = () => _lastWasUnchanged = true,
        };

        _tracker.Start();
        ShowProcessingFrame(FramePhase.Ocr, "กำลังตรวจจับข้อความ...");
        _loopTask = Task.Run(async () =>
        {
            try
            {
                // Proceed only once the previous run's loop has exited (or 3 s have passed).
                if (previousTask is not null && !previousTask.IsCompleted)
                {
                    // If the previous loop is still draining, the new loop waits up to 3 s for it;
                    // a timeout logs and proceeds with the separate loop instance, and a
                    // cancellation while waiting falls through to the check below, which then
                    // skips RunAsync.
                    var waitSw = Stopwatch.StartNew();
                    try
                    {
                        await previousTask.WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                    }
                    catch (TimeoutException)
                    {
                        _log("[mac-capture] RunHandover: previous run still busy after 3 s — starting anyway (separate loop instance)");
                    }
                    catch (OperationCanceledException)
                    {
                        // our own cancellation while waiting: the guard below exits.
                    }
                    _log($"[mac-capture] RunHandover: waited {waitSw.ElapsedMilliseconds} ms for the previous run to exit");
                }
                // A Stop or restart during the handover wait cancels this token, so the superseded
                // run never starts its loop.
                if (!ct.IsCancellationRequested) await loop.RunAsync(inputs, callbacks, ct).ConfigureAwait(false);
            }
            catch (Exception ex) { _log("[mac-capture] loop task crashed " + ex.GetType().Name + ": " + ex.Message); }
            finally
            {
                // The loop task owns its CancellationTokenSource and disposes it here; Stop only
                // cancels through _loopCts and never disposes, so a later Cancel on a disposed
                // source is caught by Stop's try.
                cts.Dispose();
                // The panel state must track the loop however it ended.
                Dispatcher.UIThread.Post(() => StateChanged?.Invoke());
            }
        });
        StateChanged?.Invoke();
    }

    /// <summary>Property getters need the UI thread — marshal to be safe.</summary>
    private static T OnUi<T>(Func<T> read)
        => Dispatcher.UIThread.CheckAccess() ? read() : Dispatcher.UIThread.InvokeAsync(read).GetAwaiter().GetResult();

    /// <summary>
    /// Checked both when posting and again on the UI thread, so a callback queued before Stop
    /// cancelled the token does not run against the stopped or restarted state.
    /// </summary>
    private static void Post(CancellationToken ct, Action action)
    {
        if (ct.IsCancellationRequested) return;
        Dispatcher.UIThread.Post(() => { if (!ct.IsCancellationRequested) action(); });
    }

    private NativeCaptureRequest? BuildRequest(CaptureRunSpec spec)
    {
        if (spec.WindowId > 0)
        {
            MacWindowState state = MacCaptureNative.ReadWindow(spec.WindowId);
            // Returning null skips this cycle while the window is gone or off screen; loss is
            // decided separately.
            if (!state.Exists || !state.OnScreen) return null;
            if (spec.WindowRegion is { } r)
            {
                Rect region = new(state.Bounds.X + r.X, state.Bounds.Y + r.Y, r.Width, r.Height);
                // Clamp to the window's CURRENT bounds each frame.
                Rect clamped = region.Intersect(state.Bounds);
                if (clamped.Width < 4 || clamped.Height < 4) return null;
                return new NativeCaptureRequest { WindowId = spec.WindowId, Rect = new NativeRect(clamped.X, clamped.Y, clamped.Width, clamped.Height) };
            }
            return new NativeCaptureRequest { WindowId = spec.WindowId };
        }
        if (spec.ScreenRegion is { } s)
            return new NativeCaptureRequest
            {
                Rect = new NativeRect(s.X, s.Y, s.Width, s.Height),
                DisplayId = spec.Screen?.DisplayId,
                ExcludeOwnApp = true,
            };
        return null;
    }

    /// <summary>The spec's capture region relative to the captured image's top-left (0,0).
    /// <c>null</c> for a target that exposes neither region.</summary>
    private static SelectedFrameRect? RegionFor(CaptureRunSpec spec)
    {
        if (spec.WindowRegion is { } r)
            return new SelectedFrameRect { X = (int)Math.Round(r.X), Y = (int)Math.Round(r.Y), Width = (int)Math.Round(r.Width), Height = (int)Math.Round(r.Height), IsEnabled = true };
        if (spec.ScreenRegion is { } s)
            return new SelectedFrameRect { X = 0, Y = 0, Width = (int)Math.Round(s.Width), Height = (int)Math.Round(s.Height), IsEnabled = true };
        return null;
    }

    public void Stop(string reason, bool restoreMainWindow = true)
    {
        bool wasRunning = IsRunning;
        // IsRunning drops before cancelling so that UI callbacks already queued see the run as
        // stopped.
        IsRunning = false;
        try { _loopCts?.Cancel(); } catch { /* ignore */ }
        _tracker.Stop();
        _lastRegions = Array.Empty<TranslatedRegion>();
        _consecutiveEmpty = 0;
        _lastNonEmptyAtMs = 0;
        _hasFirstFrame = false;
        _runStartedAtMs = 0;
        _mismatchSinceMs = 0;
        _lastItemsSignature = string.Empty;

        // EVERY exit path tears the frame outline down.
        HideFrame();
        // A brief still warming up when the run ends must not fire into the idle mascot.
        ResetRegionOcrUx();
        try { _subtitle?.Stop("user_stop"); } catch { /* ignore */ }
        _subtitle = null;
        try
        {
            Overlay.ClearItems();
            Overlay.HideSubtitleImmediate();
            Overlay.HideOverlay();
        }
        catch { /* overlay teardown must never block the stop path */ }
        // The credits segment is shared shell state — only the running mode may write it.
        if (_ctx.Shell.ActiveModeTag == "WindowCapture") _ctx.Shell.SetStatusSegments(null, null, 0);
        if (wasRunning)
        {
            _log($"[mac-capture] Stop: reason={reason} target=\"{_spec?.DisplayName}\" cycles={_loop?.CycleCounter}");
        }
        if (restoreMainWindow) RestoreMainWindow(reason);
        // A refresh deferred during the run is sent now instead of waiting for its timer.
        if (_creditsRefreshPending) _ = RefreshCreditsNowAsync();
        StateChanged?.Invoke();
    }

    private void StopTargetLost(string detail)
    {
        if (!IsRunning) return;
        string name = _spec?.DisplayName ?? string.Empty;
        _log("[mac-capture] target lost: " + detail);
        Stop("target_lost", restoreMainWindow: true);
        _ctx.Shell.SetStatus("เป้าหมายหายไป — หยุด (" + name + ")");
    }

    // ---------------- main window visibility ----------------

    private void HideMainWindow()
    {
        Window owner = _ctx.Owner;
        // Only act when there is something to hide.
        if (!owner.IsVisible) return;
        try
        {
            owner.Hide();
            _hidMainWindow = true;
            _log("[mac-capture] MainWindowVisibility: hidden reason=run_start");
        }
        catch (Exception ex) { _log("[mac-capture] MainWindowVisibility: hide failed " + ex.Message); }
    }

    public void RestoreMainWindow(string reason)
    {
        Window owner = _ctx.Owner;
        // The owner is left alone only when the policy declines and it is not minimised; either
        // way the hid-by-run flag is cleared.
        if (!MainWindowVisibilityPolicy.EvaluateOnStop(!owner.IsVisible).ShouldRestore &&
            owner.WindowState != WindowState.Minimized)
        {
            _hidMainWindow = false;
            return;
        }
        try
        {
            bool wasVisible = owner.IsVisible;
            if (!owner.IsVisible) owner.Show();
            if (owner.WindowState == WindowState.Minimized) owner.WindowState = WindowState.Normal;
            owner.Activate();
            _log($"[mac-capture] MainWindowVisibility: restored reason={reason} isVisibleBefore={wasVisible} hidByRun={_hidMainWindow}");
        }
        catch (Exception ex) { _log("[mac-capture] MainWindowVisibility: restore failed " + ex.Message); }
        _hidMainWindow = false;
    }

    // ---------------- per-cycle result ----------------

    private void OnRegions(IReadOnlyList<TranslatedRegion> regions, CaptureCycleGeometry? geometry)
    {
        if (!IsRunning) return;
        if (geometry is not null) _lastGeometry = geometry;
        // The loop flags an unchanged-text round BEFORE emitting; capture and clear it here.
        bool unchanged = _lastWasUnchanged;
        _lastWasUnchanged = false;

        if (regions.Count > 0)
        {
            _lastRegions = regions;
            _consecutiveEmpty = 0;
            _lastNonEmptyAtMs = Environment.TickCount64;
            if (!_hasFirstFrame)
            {
                _hasFirstFrame = true;
                _log($"[mac-capture] OverlayPipeline: first_translated_frame items={regions.Count} " +
                     $"elapsedMs={Environment.TickCount64 - _runStartedAtMs}");
            }
            Translated?.Invoke(regions);
            // manga-page injection — once per round whose per-bubble set landed, while the page is live.
            if (_mangaInjection && Volatile.Read(ref _mangaLive) && !_mangaInjected && geometry is not null)
                TryInjectMangaOverlays(regions, geometry);
        }
        else if (_lastRegions.Count > 0)
        {
            // An unchanged-text cycle on a non-window target is not an empty result.
            if (unchanged && _spec?.Target.Kind != CaptureTargetKind.Window) return;
            _consecutiveEmpty++;
            long ageMs = Environment.TickCount64 - _lastNonEmptyAtMs;
            // With 3 cycles and a 5000 ms TTL, the remembered round is dropped on the third empty
            // cycle in a row, or on the first empty cycle at least 5 s after the last non-empty
            // one. Example: non-empty at t=0, empties at t=1 s and t=6 s → the second clears by
            // TTL.
            if (_consecutiveEmpty >= PreserveMaxEmptyCycles || ageMs >= PreserveTtlMs)
            {
                _log($"[mac-capture] OverlayClear: reason={(_consecutiveEmpty >= PreserveMaxEmptyCycles ? "confirmed_empty_cycles" : "confirmed_empty_ttl")} " +
                     $"emptyCycles={_consecutiveEmpty} ageMs={ageMs}");
                _lastRegions = Array.Empty<TranslatedRegion>();
                _consecutiveEmpty = 0;
                _lastNonEmptyAtMs = 0;
            }
        }
        RenderOverlay();
        StateChanged?.Invoke();
    }

    /// <summary>Route the freshly translated per-bubble set into the browser manga page. Each row is
    /// paired with its global box; a changed set triggers one apply keyed by a group id. Any failure or
    /// an unconnected bridge leaves the overlay path up, so the next cycle retries.</summary>
    private void TryInjectMangaOverlays(IReadOnlyList<TranslatedRegion> regions, CaptureCycleGeometry geometry)
    {
        IBrowserBridge? bridge = _ctx.Get<IBrowserBridge>();
        // One apply at a time: while a request is in flight, later rounds skip instead of queuing.
        if (bridge is null || !bridge.IsConnected || _mangaInjectInFlight) return;

        List<BrowserMangaOverlayRow> rows = regions
            .Where(r => !string.IsNullOrWhiteSpace(r.TranslatedText))
            .Select(r => new BrowserMangaOverlayRow(
                r.Region.Text ?? string.Empty,
                r.TranslatedText!,
                geometry.ToGlobal(r.Region.X, r.Region.Y, r.Region.Width, r.Region.Height)))
            .ToList();
        if (rows.Count == 0) return;

        // One group id per run, created lazily and reset in Start, so every apply in a run targets
        // the same injected group.
        _mangaGroupId ??= "tgt-manga-" + Guid.NewGuid().ToString("N");
        // The signature covers the group, row count and translated texts joined by a unit
        // separator; an identical set is not resent. It is stored before the apply, so a failed
        // apply with the same set is retried only after the set changes.
        string signature = _mangaGroupId + "|" + rows.Count + "|" +
                           string.Join("\x1F", rows.Select(r => r.TranslatedText));
        if (signature == _lastMangaSignature) return;
        _lastMangaSignature = signature;
        _mangaInjectInFlight = true;
        string groupId = _mangaGroupId;
        Rect box = geometry.SourceGlobal;
        double scale = geometry.Scale;
        // Captured now so the completion can tell whether the run that sent this group is still
        // current.
        MacCaptureLoop? loop = _loop;
        _log($"[mac-capture] BrowserMangaOverlay: inject groupId={groupId} items={rows.Count} persist_on_stop=True");
        _ = Task.Run(async () =>
        {
            bool ok = await bridge.ApplyMangaOverlaysAsync(groupId, box, scale, rows, CancellationToken.None).ConfigureAwait(false);
            Dispatcher.UIThread.Post(() =>
            {
                // The in-flight flag is cleared on every completion, including a stale run's, so a
                // later round can retry.
                _mangaInjectInFlight = false;
                if (!ok || _mangaInjected) return;
                // Only the run that sent this group may take over.
                if (!IsRunning || !ReferenceEquals(loop, _loop)) return;
                OnMangaOverlayInjectionConfirmed(groupId, rows.Count);
            });
        });
    }

    /// <summary>Once the browser has confirmed the injected page, stop the realtime capture loop and
    /// retire the desktop surfaces (mascot + translation overlay).</summary>
    private void OnMangaOverlayInjectionConfirmed(string groupId, int items)
    {
        _mangaInjected = true;
        _log($"[mac-capture] BrowserMangaOverlay: injected_complete groupId={groupId} items={items} stopRealtime=True");
        // Only a graceful stop request here; the loop task exits on its own and Stop is not
        // called, so IsRunning stays true and the main window stays hidden.
        _loop?.RequestGracefulStop("browser_manga_injected_complete");
        try { _ctx.Mascot.MarkCompletedSuccess(); _ctx.Mascot.ForceHide(); } catch { /* mascot teardown optional */ }
        // Clearing the remembered round makes the next render push an empty set, which hides the
        // desktop overlay for a screen target.
        _lastRegions = Array.Empty<TranslatedRegion>();
        RenderOverlay();
        _log("[mac-capture] DesktopOverlay: hide reason=browser_manga_injected_complete");
        StateChanged?.Invoke();
    }

    /// <summary>Test seam — drive the per-cycle injection through <see cref="OnRegions"/> without the live loop.</summary>
    internal void InjectMangaForTest(IReadOnlyList<TranslatedRegion> regions, CaptureCycleGeometry geometry, bool mangaRun = true)
    {
        _mangaInjection = mangaRun;
        _mangaLive = mangaRun;
        _mangaInjected = false;
        _lastMangaSignature = string.Empty;
        OnRegions(regions, geometry);
    }

    internal bool MangaInjectedForTest => _mangaInjected;

    /// <summary>A non-empty per-cycle result recorded into the shared history.</summary>
    private void OnPostTranslate(IReadOnlyList<TranslatedOcrRegion> rows)
    {
        if (rows.Count == 0) return;
        bool attach = MacCaptureHistory.RoleAllowsModelDiagnostics(_ctx.Host.Session.CurrentUser?.Role);
        foreach (TranslatedOcrRegion row in rows) _history.Append(row, attach);
        _log($"[mac-capture] HistoryAppend: count={rows.Count}");
    }

    // The Region OCR attempt's lifecycle into the per-frame visuals:
    //   capturing    → the outline lands ahead of the first OCR frame.
    //   translating  → translating beat between OCR and the result.
    //   success      → brief success glimpse; the outline hides itself 1.2 s later.
    //   error codes  → short error pip; the outline hides itself after 2.5 s (4 s for char_cap).
    private void OnUx(MacRegionOcrUxEvent ev)
    {
        switch (ev.Code)
        {
            case "capturing":
                ShowProcessingFrame(FramePhase.Ocr, "กำลังตรวจจับข้อความ...");
                break;
            case "translating":
                ShowProcessingFrame(FramePhase.Translate, ev.Message);
                break;
            case "success":
                if (_frameActive) ShowProcessingFrame(FramePhase.Done, ev.Message, hideAfter: TimeSpan.FromMilliseconds(1200));
                break;
            case "low_quality":
            case "no_text":
            case "filtered_out":
            case "error":
                // After the first translated frame, routine failure rounds no longer flash the
                // outline; char_cap still does.
                if (_hasFirstFrame) break;
                ShowProcessingFrame(FramePhase.Error, ev.Message, hideAfter: TimeSpan.FromSeconds(2.5));
                break;
            case "char_cap":
                ShowProcessingFrame(FramePhase.Error, ev.Message, hideAfter: TimeSpan.FromSeconds(4));
                break;
        }
        // While the hook-text route owns OCR, Cloud Vision hints are dropped.
        if (ev.Code is "recommend_cloud_vision" or "recommend_cloud_vision_slow")
        {
            IHookTextSession? hookGate = _ctx.Get<IHookTextSession>();
            if (hookGate is not null && hookGate.IsRunning)
            {
                _log($"[mac-capture] [region-ocr-ux] event_dropped reason=hook_text_mode code={ev.Code}");
                return;
            }
        }
        // A confirmed failure round always resets the consecutive-weak-round streak.
        if (ev.Code is "no_text" or "filtered_out" or "error") _regionOcrCloudHintStreak = 0;
        if (ev.Code == "recommend_cloud_vision")
        {
            HandleRegionOcrCloudVisionHint(ev.Message);
            return;
        }
        if (ev.Code is "no_text" or "filtered_out" or "low_quality" or "recommend_cloud_vision_slow" or "error"
            or "char_cap")
        {
            _ctx.Shell.SetStatus(ev.Message);
        }
        _ctx.Mascot.Report(ev.Message, null);

        if (ev.Code == "success" && IsRunning)
            ShowRegionOcrMascotBriefly(ev.Message, 1800);

        if (ev.Code == "recommend_cloud_vision_slow")
            _ = HandleCloudVisionSlowHintAsync(ev.Message);
    }

    // The transient, owner-pinned brief: Begin → (milliseconds) → End. Each call supersedes the
    // previous brief.
    internal void ShowRegionOcrMascotBriefly(string message, int milliseconds)
    {
        try
        {
            Rect? global = CurrentRegionGlobal();
            Rect? locked;
            if (_spec?.WindowId > 0)
            {
                MacWindowState w = MacCaptureNative.ReadWindow(_spec.WindowId);
                locked = w.Exists ? w.Bounds : _spec?.Screen?.Frame ?? global;
            }
            else
            {
                locked = _spec?.Screen?.Frame ?? global;
            }
            _ctx.Mascot.Begin(message, selected: global, target: locked,
                              owner: RegionOcrBriefMascotOwner, kind: MacMascotTrigger.UserInitiated);
            // Supersede any earlier brief: its lifecycle ends exactly once (claim).
            var brief = new MascotBrief();
            // Exchange first, then end the displaced brief: the new Begin has already been issued,
            // and Claim guarantees the old brief's End runs at most once even if its timer fires
            // concurrently.
            MascotBrief? previous = Interlocked.Exchange(ref _brief, brief);
            if (previous is not null)
            {
                try { previous.Cts.Cancel(); } catch { /* ignore */ }
                if (previous.Claim()) EndBrief();
            }
            // A negative duration is clamped to 0, since Task.Delay rejects negative values other
            // than -1.
            _ = Task.Delay(Math.Max(0, milliseconds), brief.Cts.Token).ContinueWith(t =>
            {
                // A cancelled delay means a newer brief or Stop took over and will do, or has
                // done, the End.
                if (t.IsCanceled) return; // superseded/cancelled — its replacement owns End
                if (brief.Claim()) EndBrief();
                // Clear the slot only if this brief is still the current one.
                Interlocked.CompareExchange(ref _brief, null, brief);
            }, TaskScheduler.Default);
        }
        catch (Exception ex) { _log("[mac-capture] [region-ocr-ux] mascot_brief_failed " + ex.Message); }
    }

    /// <summary>The only path that ends the shared mascot after a brief line.</summary>
    private void EndBrief()
    {
        // Incremented even if End throws, so the count reflects attempts.
        Interlocked.Increment(ref BriefMascotEnds);
        try { _ctx.Mascot.End(RegionOcrBriefMascotOwner); }
        catch (Exception ex) { _log("[mac-capture] [region-ocr-ux] mascot_brief_end_failed " + ex.Message); }
    }

    /// <summary>Counts brief ends, so tests can assert a brief ends exactly once.</summary>
    internal int BriefMascotEnds;

    /// <summary>Stop-path hygiene: cancel a pending brief and end its mascot claim.</summary>
    private void ResetRegionOcrUx()
    {
        MascotBrief? brief = Interlocked.Exchange(ref _brief, null);
        if (brief is null) return;
        // Cancel FIRST so any in-flight expiry task can't race the claim below.
        try { brief.Cts.Cancel(); } catch { /* ignore */ }
        if (brief.Claim()) EndBrief();
    }

    /// <summary>One active brief and the single-End latch bound to it: the first caller of
    /// <see cref="Claim"/> performs the mascot End; the others find it taken.</summary>
    private sealed class MascotBrief
    {
        private int _ended;
        /// <summary>
        /// Interlocked.Exchange returns the old value, so only the first caller sees 0 and gets
        /// true.
        /// </summary>
        public bool Claim() => Interlocked.Exchange(ref _ended, 1) == 0;
        public readonly CancellationTokenSource Cts = new();
    }

    /// <summary>Region OCR → Cloud Vision guidance. Surfaced only once
    /// <see cref="RegionOcrCloudHintNoticeThreshold"/> consecutive weak rounds stack up AND the
    /// cooldown has elapsed.</summary>
    internal bool HandleRegionOcrCloudVisionHint(string message)
    {
        if (!IsRunning) return false;

        IHookTextSession? hook = _ctx.Get<IHookTextSession>();
        if (hook is not null && hook.IsRunning)
        {
            _log("[mac-capture] [region-ocr-ux] recommend_cloud_vision suppressed reason=hook_text_active");
            return false;
        }

        // The streak only resets on no_text, filtered_out or error, not after surfacing, so once
        // the cooldown passes the next weak round surfaces at once.
        _regionOcrCloudHintStreak++;
        DateTimeOffset now = UtcNow();

        // With a threshold of 2 and a 90 s cooldown, the second consecutive weak round surfaces
        // the hint, and any further one within 90 s is only logged. Example: hints at t=0 and t=30
        // s surface nothing then something; a third at t=60 s is suppressed.
        bool cloudNoticeReady = _regionOcrCloudHintStreak >= RegionOcrCloudHintNoticeThreshold;
        bool cooldownPassed = now - _lastRegionOcrCloudHintAt >= RegionOcrCloudHintCooldown;
        if (cloudNoticeReady && cooldownPassed)
        {
            _ctx.Shell.SetStatus(message);
            _lastRegionOcrCloudHintAt = now;
            _log($"[mac-capture] [region-ocr-ux] recommend_cloud_vision surfaced streak={_regionOcrCloudHintStreak}");
            return true;
        }
        _log($"[mac-capture] [region-ocr-ux] recommend_cloud_vision suppressed streak={_regionOcrCloudHintStreak} cooldownPassed={cooldownPassed}");
        return false;
    }

    internal void OnUxForTest(MacRegionOcrUxEvent ev) => OnUx(ev);

    internal Task SimulateSlowRoundHintForTestAsync(string message) => HandleCloudVisionSlowHintAsync(message);

    /// <summary>Test seam: mark the run as Running without building the capture pipeline.</summary>
    internal void SetRunningForTest(bool running, CaptureRunSpec? spec = null)
    {
        IsRunning = running;
        if (spec is not null) _spec = spec;
    }

    /// <summary>Slow-round guidance: offers to turn Cloud Vision on. Offered once; declining is
    /// persisted so it is not asked again.</summary>
    private async Task HandleCloudVisionSlowHintAsync(string message)
    {
        if (!IsRunning) return;

        IHookTextSession? hookGate = _ctx.Get<IHookTextSession>();
        if (hookGate is not null && hookGate.IsRunning)
        {
            _log("[mac-capture] [region-ocr-ux] recommend_cloud_vision_slow suppressed reason=hook_text_active");
            return;
        }

        // Only one prompt at a time; the flag is cleared in finally even if the dialog throws.
        if (_cloudVisionSlowHintPromptOpen) return;
        AppSettings settings = _ctx.Host.Settings;
        // Declining is remembered both for the session and in saved settings, so either stops the
        // prompt.
        if (_cloudVisionSlowHintDeclinedSession || settings.CloudVisionSlowHintDismissed)
        {
            _log("[mac-capture] [region-ocr-ux] recommend_cloud_vision_slow suppressed reason=already_declined");
            return;
        }
        if (settings.CloudVisionMode == CloudVisionMode.AutoOnLocalFail)
        {
            _log("[mac-capture] [region-ocr-ux] recommend_cloud_vision_slow suppressed reason=cloud_vision_already_auto");
            return;
        }

        _cloudVisionSlowHintPromptOpen = true;
        try
        {
            _log("[mac-capture] [region-ocr-ux] recommend_cloud_vision_slow prompting");
            bool useCloud = await _ctx.Shell.ConfirmAsync(
                "รอบแปลช้า — แนะนำ Cloud Vision",
                message + "\n\nเปิด Cloud Vision = ช่วยแปลอัตโนมัติเมื่อ OCR ในเครื่องช้า/พลาด\n"
                + "ใช้แบบฟรีต่อไป = จะไม่ถามเรื่องนี้อีก",
                "เปิด Cloud Vision", "ใช้แบบฟรีต่อไป");
            if (useCloud)
            {
                settings.CloudVisionMode = CloudVisionMode.AutoOnLocalFail;
                _ctx.Host.SaveSettings();
                CloudVisionModeChanged?.Invoke();
                _ctx.Shell.SetStatus("เปิด Cloud Vision แล้ว — จะช่วยแปลอัตโนมัติเมื่อ OCR ในเครื่องช้า/พลาด");
                _log("[mac-capture] [region-ocr-ux] recommend_cloud_vision_slow accepted -> CloudVisionMode=AutoOnLocalFail");
            }
            else
            {
                _cloudVisionSlowHintDeclinedSession = true;
                settings.CloudVisionSlowHintDismissed = true;
                _ctx.Host.SaveSettings();
                _ctx.Shell.SetStatus("ใช้โหมดแปลฟรีต่อไป");
                _log("[mac-capture] [region-ocr-ux] recommend_cloud_vision_slow declined -> persisted, will not ask again");
            }
        }
        catch (Exception ex) { _log("[mac-capture] [region-ocr-ux] recommend_cloud_vision_slow failed " + ex.GetType().Name + ": " + ex.Message); }
        finally { _cloudVisionSlowHintPromptOpen = false; }
    }

    /// <summary>Raised after the slow-OCR guidance prompt accepts and mutates
    /// <see cref="AppSettings.CloudVisionMode"/>.</summary>
    public event Action? CloudVisionModeChanged;

    /// <summary>A credit gate halted the run: stop, report it, and offer top-up / upgrade when possible.</summary>
    private async Task OnCreditGateAsync(CreditGateErrorDecision decision)
    {
        // The run stops before any dialog so capture isn't billed while the prompt is open.
        Stop("credit_gate", restoreMainWindow: true);
        _ctx.Shell.SetStatus(decision.Title + " — " + decision.Body);
        _ctx.Shell.AppendPanel(ShellPanelTab.Error, $"{decision.Code}: {decision.Title} — {decision.Body}");
        IAccountUi? account = _ctx.Get<IAccountUi>();
        if (account is not null && decision.Action == CreditGateErrorAction.ShowTopup)
        {
            if (await _ctx.Shell.ConfirmAsync(decision.Title, decision.Body, "เติมเครดิต", "ปิด"))
                await account.ShowTopUpAsync();
        }
        else if (account is not null && decision.Action == CreditGateErrorAction.ShowPlanUpgrade)
        {
            if (await _ctx.Shell.ConfirmAsync(decision.Title, decision.Body, "อัปเกรด", "ปิด"))
                await account.ShowUpgradeAsync();
        }
        else
        {
            await _ctx.Shell.ShowMessageAsync(decision.Title, decision.Body);
        }
        _ = _ctx.Shell.RefreshCreditsAsync();
    }

    private void OnTranslatorGate(string code, string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A license/quota failure MUST be visible on the shared status line; a running run
            // additionally reports it in the Error panel.
            bool running = IsRunning;
            _ctx.Shell.SetStatus(message);
            if (running)
            {
                _ctx.Shell.AppendPanel(ShellPanelTab.Error, message);
            }
            _log($"[mac-capture] translator gate code={code} running={running} errorTab={running}");
            // Only a fair-use limit stops the run; other gate codes are reported and the run
            // continues.
            if (code == "FAIR_USE_LIMIT" && running) Stop("quota_halted", restoreMainWindow: true);
            if (MacCaptureTranslation.IsLicenseLapseCode(code))
                _ = RefreshLicenseAfterLapseAsync(code);
        });
    }

    /// <summary>A license-lapse gate was reported: refresh the license status, then the credits segment.</summary>
    private async Task RefreshLicenseAfterLapseAsync(string code)
    {
        try
        {
            if (_ctx.Get<ILicenseInfo>() is { } license) await license.RefreshAsync();
            else await _ctx.Host.License.RefreshStatusAsync();
            await _ctx.Shell.RefreshCreditsAsync();
            _log($"[mac-capture] license refreshed after lapse code={code}");
        }
        catch (Exception ex)
        {
            _log("[mac-capture] License refresh after lapse failed: " + ex.Message);
        }
    }

    /// <summary>Schedule ONE coalesced credits refresh at least 5 s after the last one; later calls
    /// while pending are absorbed by the flag.</summary>
    private void ScheduleCreditsRefresh()
    {
        if (_creditsRefreshPending) return;
        _creditsRefreshPending = true;
        // Spaces refreshes at least 5 s apart, with an 800 ms floor. Example: last refresh 2 s ago
        // → waits 3 s; 10 s ago → the negative delay is raised to 800 ms.
        TimeSpan delay = TimeSpan.FromSeconds(5) - (DateTime.UtcNow - _lastCreditsRefresh);
        DispatcherTimer.RunOnce(
            () => _ = RefreshCreditsNowAsync(),
            delay > TimeSpan.FromMilliseconds(800) ? delay : TimeSpan.FromMilliseconds(800));
    }

    private async Task RefreshCreditsNowAsync()
    {
        // The flag both coalesces calls and lets Stop flush a pending refresh early; the timer
        // firing afterward then finds nothing pending and does nothing.
        if (!_creditsRefreshPending) return;
        _creditsRefreshPending = false;
        _lastCreditsRefresh = DateTime.UtcNow;
        try { await _ctx.Shell.RefreshCreditsAsync(); } catch { /* credits segment is informational */ }
    }

    public void ToggleOverlay()
    {
        OverlaySuppressed = !OverlaySuppressed;
        _log($"[mac-capture] GlobalHotkey: triggered action=ToggleOverlay suppressed={OverlaySuppressed}");
        if (OverlaySuppressed)
        {
            try { Overlay.HideOverlay(); } catch { /* ignore */ }
            HideFrame();
            // Hide the hook-text subtitle too; the next dialogue line shows it again.
            bool hookHidden = false;
            try { hookHidden = _ctx.Get<IHookTextSession>()?.HideSubtitleForUser() ?? false; }
            catch (Exception hookEx) { _log("[mac-capture] hook subtitle hide failed: " + hookEx.Message); }
            if (hookHidden) _log("[mac-capture] ToggleOverlay: Hook Text subtitle hidden (next dialogue line shows it again)");
            _ctx.Shell.SetStatus("Overlay hidden (" + MacCaptureHotkeyLabels.For(_ctx.Host.Settings.Hotkeys, MacHotkeyAction.ToggleOverlay) + " เพื่อแสดงใหม่)");
            return;
        }
        // Clearing the signature and decision makes the next render and tick treat the state as
        // new, so the last round is painted again.
        _lastItemsSignature = string.Empty; // force a repaint from the remembered last round.
        _lastDecision = null;
        RenderOverlay();
        _ctx.Shell.SetStatus("Overlay visible");
    }

    // ---------------- overlay tracking ----------------

    private void TrackerTick()
    {
        if (!IsRunning || _spec is null) return;
        // Screen targets have no window to follow; the tick only re-renders, which also re-shows
        // the overlay when it is not visible.
        if (_spec.Target.Kind != CaptureTargetKind.Window) { RenderOverlay(); return; }

        MacWindowState state = MacCaptureNative.ReadWindow(_spec.WindowId);
        if (!state.Exists)
        {
            StopTargetLost("window_closed");
            return;
        }

        int fgPid = MacCaptureNative.FrontmostPid();
        // Until the first translated frame, the target gets the longer grace window.
        long runAgeMs = _runStartedAtMs == 0 ? long.MaxValue : Environment.TickCount64 - _runStartedAtMs;
        // The target gets 10 s of grace before the first translated frame; after a frame lands, or
        // 10 s pass, only 1.5 s.
        long graceMs = _hasFirstFrame || runAgeMs >= FirstFrameGraceMs ? 1500 : FirstFrameGraceMs;
        // Process ids stand in for the window handles the policy compares.
        OverlayVisibilityPolicy.Result vis = OverlayVisibilityPolicy.Evaluate(
            foregroundHwnd: fgPid,
            targetHwnd: _spec.TargetPid,
            overlayHwnd: Environment.ProcessId,
            targetValid: state.Bounds.Width > 0 && state.Bounds.Height > 0,
            targetMinimized: !state.OnScreen,
            manuallySuppressed: OverlaySuppressed,
            elapsedSinceStartMs: runAgeMs,
            graceMs: (int)graceMs,
            foregroundIsSameProcess: fgPid != 0 && fgPid == state.Pid);
        // Front-window debounce: a momentary foreground flap doesn't hide the overlay.
        if (vis.Decision == OverlayVisibilityPolicy.VisibilityDecision.Hide
            && vis.Hide == OverlayVisibilityPolicy.HideReason.ForegroundMismatch)
        {
            // The mismatch start is recorded once and reset on any other decision, so hiding needs
            // 700 ms of uninterrupted foreground mismatch.
            if (_mismatchSinceMs == 0) _mismatchSinceMs = Environment.TickCount64;
            vis = OverlayVisibilityPolicy.ApplyForegroundMismatchDebounce(
                vis, Environment.TickCount64 - _mismatchSinceMs, 700);
        }
        else _mismatchSinceMs = 0;
        // Logs only on a decision change, not on every 250 ms tick.
        if (_lastDecision != vis.Decision)
        {
            _log($"[mac-capture] OverlayVisibility: {vis.Decision.ToString().ToLowerInvariant()} " +
                 $"reason={(vis.Decision == OverlayVisibilityPolicy.VisibilityDecision.Hide ? (object)vis.Hide : vis.Show)} fgPid={fgPid} targetPid={_spec.TargetPid}");
            _lastDecision = vis.Decision;
        }

        if (vis.Decision == OverlayVisibilityPolicy.VisibilityDecision.Hide)
        {
            if (Overlay.IsVisible) Overlay.HideOverlay();
            return;
        }

        // The window-target overlay follows the captured window.
        Overlay.SetBounds(state.Bounds);
        _subtitle?.UpdateBounds(state.Bounds);
        if (_frameActive)
        {
            Rect? region = CurrentRegionGlobal();
            if (region is { } global && global != Frame.TargetRect) Frame.Move(global);
        }
        RenderOverlay();
        // For window targets the subtitle session draws; the overlay is re-shown only while that
        // session is active.
        if (!Overlay.IsVisible && _subtitle is { IsActive: true }) Overlay.ShowOverlay();
    }

    private void RenderOverlay()
    {
        if (!IsRunning || _spec is null || _settings is null) return;
        if (OverlaySuppressed)
        {
            if (Overlay.IsVisible) Overlay.HideOverlay();
            return;
        }

        List<OverlayItem> items = BuildOverlayItems(_lastRegions);
        if (_spec.Target.Kind == CaptureTargetKind.Window)
        {
            _subtitle?.PushTranslations(items.Select(i => i.Text).Where(t => !string.IsNullOrWhiteSpace(t)).ToList());
            return;
        }

        MacScreenInfo? screen = _spec.Screen;
        if (screen is null) return;

        string itemsSignature = string.Join(
            "|",
            items.Select(item => $"{item.X:0},{item.Y:0},{item.Width:0},{item.Height:0}:{item.Text}"));
        // A repeat of the same items skips work only while the overlay is up, or when there is
        // nothing to show; a hidden overlay with items is re-shown.
        if (itemsSignature == _lastItemsSignature && (Overlay.IsVisible || items.Count == 0)) return;
        _lastItemsSignature = itemsSignature;

        if (items.Count == 0)
        {
            Overlay.ClearItems();
            if (Overlay.IsVisible) Overlay.HideOverlay();
            return;
        }

        string family = _settings.FontFamily();
        Overlay.Font = new OverlayFontSettings(family, _settings.FontSize());
        Overlay.SetItems(items);

        // Debug bounds: show the OCR'd region, screen-relative.
        if (_ctx.Host.Settings.Debug.OverlayDebugBounds && _spec.ScreenRegion is { } regionScreen)
            Overlay.SetDebugBounds(true, new Rect(regionScreen.X - screen.Frame.X, regionScreen.Y - screen.Frame.Y, regionScreen.Width, regionScreen.Height));
        else
            Overlay.SetDebugBounds(false, null);

        // ShowOver is called only when the overlay is hidden or framed on a different screen, so
        // repeated renders don't reposition it.
        if (!Overlay.IsVisible || Overlay.GlobalBounds != screen.Frame)
        {
            Overlay.ShowOver(screen.Frame);
            _log($"[mac-capture] DesktopOverlay: set_items count={items.Count} reason={(_spec.OneShot ? "game_quick_translate" : "screen_target")}");
        }
    }

    private List<OverlayItem> BuildOverlayItems(IReadOnlyList<TranslatedRegion> regions)
    {
        List<OverlayItem> items = new(regions.Count);
        if (_settings is null) return items;
        string family = _settings.FontFamily();
        double fontSize = _settings.FontSize();
        DebugSettings debug = _ctx.Host.Settings.Debug;
        double opacity = _ctx.Host.Settings.OverlayOpacity;
        double minBubbleHeight = Math.Max(24, fontSize * 1.4);
        const double minBubbleWidth = 80;
        Point capturedScreenOrigin = _spec?.Screen?.Frame.Position ?? default;
        foreach (TranslatedRegion tr in regions)
        {
            if (string.IsNullOrEmpty(tr.TranslatedText) || tr.TranslatedText == "-") continue;
            // The overlay never renders a translation identical to its source text.
            if (string.Equals(tr.TranslatedText.Trim(), tr.Region.Text?.Trim(), StringComparison.Ordinal)) continue;
            double srcX = tr.Region.X;
            double srcY = tr.Region.Y;
            double srcW = tr.Region.Width;
            double srcH = tr.Region.Height;
            if (_lastGeometry is { } geometry)
            {
                Rect global = geometry.ToGlobal(tr.Region.X, tr.Region.Y, tr.Region.Width, tr.Region.Height);
                // Global coordinates are turned into ones relative to the captured screen's
                // origin, because the overlay is laid out over that screen's frame.
                srcX = global.X - capturedScreenOrigin.X;
                srcY = global.Y - capturedScreenOrigin.Y;
                srcW = global.Width;
                srcH = global.Height;
            }
            // Width estimate uses 0.6 × font size per character, floored at 80. Example: 20 chars
            // at 18 pt → 216; a 100 px source box widens to 216, capped at max(source, 520).
            double estTextW = Math.Max(minBubbleWidth, tr.TranslatedText.Length * fontSize * 0.6);
            double width = Math.Max(srcW, Math.Min(estTextW, Math.Max(srcW, 520)));
            // Lines are estimated from the estimated text width over the bubble width minus 24 of
            // padding, with at least 40. Example: 216 over 192 → 2 lines; height = max(source,
            // 26.4 (=max(24, 18×1.4)), 2×18×1.45+14 = 66.2).
            int estLines = Math.Max(1, (int)Math.Ceiling(estTextW / Math.Max(40, width - 24)));
            double height = Math.Max(srcH, Math.Max(minBubbleHeight, (estLines * fontSize * 1.45) + 14));
            double conf = tr.Region.Confidence;
            items.Add(new OverlayItem
            {
                X = srcX,
                Y = srcY,
                Width = width,
                Height = height,
                Text = tr.TranslatedText!,
                FontFamily = family,
                FontSize = fontSize,
                Opacity = opacity,
                ShowBox = debug.ShowOcrBoxes,
                ShowSourceText = debug.ShowSourceText,
                SourceText = tr.Region.Text ?? string.Empty,
                ShowConfidence = debug.ShowConfidence,
                ConfidenceText = conf > 0 ? $"{conf * 100:0}%" : "--",
            });
        }
        return items;
    }

    public void Dispose()
    {
        // Disposing does not restore the main window; the gate handler is detached after Stop so
        // no late gate reaches a disposed controller.
        Stop("dispose", restoreMainWindow: false);
        _translation.GateEvent -= OnTranslatorGate;
    }
}
