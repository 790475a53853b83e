using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// macOS mascot service in plain DIP-pixel shape.
/// <list type="bullet">
///   <item>The mascot is a <see cref="MacMascotWindow"/> with a detached control rail
///         (<see cref="MacMascotStripWindow"/>) for scale, close and drag.</item>
///   <item>Settings persist to <c>AppSettings.MascotEnabled</c> / <c>MascotScale</c> /
///         <c>MascotPosX</c>+<c>MascotPosY</c>; a legacy <c>mascot_enabled.txt</c> is migrated
///         into settings once and then deleted.</item>
/// </list>
/// Fade-out stays: windowed OCR or translation can finish in tens of milliseconds and would
/// otherwise just flash.
/// </summary>
public sealed partial class MacMascotService : IDisposable
{
    // Fade / anchor constants — plain desktop pixel ground truth.
    public const int FadeInMs = 220;
    public const int FadeOutMs = 280;
    public const int MinVisibleMs = 450;
    public const int ShowDelayMs = 350;
    public const string DefaultStatus = "กำลังประมวลผล...";
    public const string CompactDefaultStatus = "กำลังทำงาน...";
    /// <summary>Base (pre-scale) card rect in desktop points, matching the design size.</summary>
    public static readonly Size BaseCard = new(248, 190);
    public static readonly Size BaseCompactCard = new(160, 124);
    /// <summary>Compact Move/minimize/close rail. Independent of <see cref="FrameScale"/>.</summary>
    public static readonly Size StripSize = new(118, 30);

    /// <summary>Full-size compact widget window, including room for the card and rail.</summary>
    public static readonly Size BaseCompactWidget = new(150, 170);

    private readonly object _gate = new();
    private readonly Avalonia.Controls.Window _owner;
    private readonly MacAppHost _host;
    private readonly Action<string> _log;

    private readonly Dictionary<string, int> _owners = new(StringComparer.Ordinal);
    private readonly HashSet<string> _legacyHolds = new(StringComparer.Ordinal);

    private MacMascotWindow? _window;
    private MacMascotStripWindow? _strip;
    private bool _disposed;
    private int _counter;
    private string _status = "กำลังประมวลผล...";
    private MacMascotState _state;
    private bool _enabled = true;
    private double _scale = 1.0;
    private bool _visibleState;
    private string? _detail;
    private Rect? _selected;
    private Rect? _target;
    private Point? _userPos;
    private DateTime _shownAtUtc;
    private int _showGeneration;
    private int _hideGeneration;
    private Rect? _appliedFrame;
    private MacMascotMode _mode;
    private bool _compactShown;
    private CancellationTokenSource? _compactHideCts;
    private CancellationTokenSource? _compactStatusCts;
    private Point _dragStartCursor;
    private Rect _dragStartFrame;

    // =====================================================================
    // Construction & settings
    // =====================================================================

    /// <summary>Default owner of the short-lived region-OCR feedback shown by <see cref="ShowBriefly"/>.</summary>
    public const string RegionOcrBriefOwner = "RegionOcrBrief";

    public MacMascotService(Avalonia.Controls.Window owner, MacAppHost host)
    {
        _owner = owner;
        _host = host;
        _log = host.Logger.Info;

        var s = host.Settings;
        MigrateLegacyEnabledFile(host);
        _enabled = s.MascotEnabled;
        // A stored scale of zero or less falls back to 1.0; the result is clamped to 0.5–1.5.
        _scale = Math.Clamp(s.MascotScale <= 0 ? 1.0 : s.MascotScale, 0.5, 1.5);
        // A user position is used only when both coordinates are stored; otherwise the mascot
        // anchors automatically.
        if (s.MascotPosX is int px && s.MascotPosY is int py)
            _userPos = new Point(px, py);

        Log($"[mac-shell] mascot init enabled={_enabled} scale={_scale:0.00} " +
            $"pos={(_userPos is { } p ? $"{p.X:0},{p.Y:0}" : "auto")}");
    }

    public bool Enabled { get { lock (_gate) return _enabled; } }
    public double FrameScale { get { lock (_gate) return _scale; } }
    public MacMascotState State { get { lock (_gate) return _state; } }
    public int ActiveCount { get { lock (_gate) return _counter; } }
    public bool IsShown { get { lock (_gate) return _visibleState; } }
    public string Status { get { lock (_gate) return _status; } }
    /// <summary>Current display mode (Onboarding vs in-game compact). See <see cref="MacMascotMode"/>.</summary>
    public MacMascotMode Mode { get { lock (_gate) return _mode; } }

    /// <summary>True when the in-game compact cartoon widget is currently on screen.</summary>
    public bool IsCompactShown { get { lock (_gate) return _compactShown && _mode == MacMascotMode.InGameCompact; } }

    /// <summary>Persisted user drag position (DIP topLeft) or null for automatic anchoring.</summary>
    public Point? UserPosition { get { lock (_gate) return _userPos; } }
    /// <summary>The frame (ground truth) last applied to the panel, or null when hidden.</summary>
    public Rect? CurrentFrame => _appliedFrame;
    internal MacMascotWindow? Window => _window;
    internal MacMascotStripWindow? Strip => _strip;

    /// <summary>
    /// Self-test switch. When set, the mascot windows are never shown and settings are not
    /// persisted; the Begin/End counter and lifecycle state machine still run unchanged.
    /// </summary>
    internal bool SuppressWindows { get; set; }

    public void SetEnabled(bool enabled)
    {
        bool changed;
        lock (_gate) { changed = _enabled != enabled; _enabled = enabled; }
        Persist(s => s.MascotEnabled = enabled);
        if (changed) Log($"[mac-shell] mascot enabled={enabled}");
        // Turning the mascot off drops all ownership, not just the window.
        if (!enabled) ForceHide();
    }

    public void SetFrameScale(double scale)
    {
        scale = Math.Clamp(scale, 0.5, 1.5);
        bool changed;
        lock (_gate) { changed = Math.Abs(_scale - scale) > 0.001; _scale = scale; }
        Persist(s => s.MascotScale = scale);
        // An unchanged scale is still persisted but does not relayout the window.
        if (!changed) return;
        Log($"[mac-shell] mascot frameScale={scale:0.00}");
        Ui(() => { _appliedFrame = null; ApplyScale(); ApplyPosition(); });
    }

    /// <summary>Persists a user drag position as the top-left of the scaled card, or clears it (null).</summary>
    public void SetUserPosition(Point? topLeft)
    {
        lock (_gate) _userPos = topLeft;
        Persist(s =>
        {
            s.MascotPosX = topLeft is { } p ? (int)Math.Round(p.X) : null;
            s.MascotPosY = topLeft is { } q ? (int)Math.Round(q.Y) : null;
        });
        Log($"[mac-shell] mascot userPos={(topLeft is { } p ? $"{p.X:0},{p.Y:0}" : "cleared")}");
        Ui(() => { _appliedFrame = null; ApplyPosition(); });
    }

    // =====================================================================
    // Ownership counter + lifecycle
    // =====================================================================

    /// <summary>
    /// Starts owning mascot visibility. Every Begin must be paired with an
    /// <see cref="End"/> for the same <paramref name="owner"/>. A null or empty
    /// <paramref name="status"/> keeps the current status.
    /// </summary>
    public void Begin(string? status = null, Rect? selected = null, Rect? target = null,
                      string owner = "anonymous",
                      MacMascotTrigger kind = MacMascotTrigger.UserInitiated)
    {
        if (_disposed) return;
        bool firstOwner;
        MacMascotState state;
        int count;
        bool suppressShow;
        lock (_gate)
        {
            // Per-owner counts: an End can only release a unit its own owner began.
            _owners[owner] = _owners.GetValueOrDefault(owner) + 1;
            count = ++_counter;
            firstOwner = count == 1;
            // A user-initiated capture is a fresh session and resets any settled state.
            if (kind == MacMascotTrigger.UserInitiated)
            {
                _state = MacMascotState.Working;
                suppressShow = false;
            }
            else
            {
                // A background tick must not reopen a session that already settled.
                suppressShow = _state is MacMascotState.CompletedSuccess
                    or MacMascotState.CompletedNoNewText or MacMascotState.CompletedError;
                if (!suppressShow) _state = MacMascotState.Working;
            }

            // Background polling of the realtime cycle never opens the mascot on its own.
            if (kind == MacMascotTrigger.BackgroundPolling && owner == "RealtimeCycle")
                suppressShow = true;
            state = _state;

            // Only a non-empty status replaces the text, and it also clears the old detail so a
            // stale detail never sits under a new status.
            if (status is { Length: > 0 }) { _status = status; _detail = null; }
            if (selected is { } sel) _selected = sel;
            if (target is { } tgt) _target = tgt;
        }
        Log($"[mac-shell] mascot begin count={count} owner={owner} kind={kind} state={state} " +
            $"suppressShow={suppressShow} status=\"{status ?? Status}\"");

        if (suppressShow) return;
        // This runs after the counter was raised, so the unit stays owned and its End still arms
        // the compact idle hide.
        if (IsCompactShown)
        {
            // Gameplay mode: keep the large mascot hidden and refresh only the
            // shared status shown inside the compact card.
            Log($"[mac-shell] mascot large_frame_blocked owner={owner} reason=gameplay_active");
            if (status is { Length: > 0 })
                UpdateStatus(status.Length > 28 ? CompactDefaultStatus : status);
            return;
        }
        if (firstOwner)
        {
            var generation = Interlocked.Increment(ref _showGeneration);
            // A first owner also cancels any hide still pending from the previous session.
            Interlocked.Increment(ref _hideGeneration);
            Ui(() =>
            {
                // _visibleState is set before the delayed show so the timer's stillOpen check sees
                // the demand.
                lock (_gate) _visibleState = true;
                if (kind == MacMascotTrigger.UserInitiated)
                {
                    ShowWindow();
                }
                else
                {
                    // A background-opened bubble must not surface for a fleeting capture; commit only
                    // after the demand survives the grace period.
                    DispatcherTimer.RunOnce(() =>
                    {
                        // Each Begin that opens the first unit bumps _showGeneration, and every
                        // End that reaches zero bumps it too, so a stale generation means this
                        // delayed show belongs to a session that already closed or was replaced.
                        if (generation != Volatile.Read(ref _showGeneration)) return;
                        bool stillOpen;
                        // Besides the generation, the show also needs live demand: a Sticky state
                        // or ForceHide clears _visibleState and the counter without going through
                        // this path.
                        lock (_gate) stillOpen = _visibleState && _counter > 0;
                        if (stillOpen) ShowWindow();
                    }, TimeSpan.FromMilliseconds(ShowDelayMs));
                }
            });
        }
        else
        {
            Ui(() =>
            {
                ApplyStatus();
                // A new selected or target rect drops the cached frame so ApplyPosition recomputes
                // it instead of keeping the old placement.
                if (selected is not null || target is not null) { _appliedFrame = null; ApplyPosition(); }
            });
        }
    }

    /// <summary>
    /// Releases one ownership unit of <paramref name="owner"/>; an End without a matching
    /// Begin from the same owner is ignored. Once <see cref="ActiveCount"/> reaches zero the
    /// mascot schedules its fade, or in compact mode its idle hide.
    /// </summary>
    public void End(string owner = "anonymous")
    {
        int count;
        lock (_gate)
        {
            // A count of zero means a ForceHide or Sticky state already cleared all units, so a
            // late End arriving afterwards is dropped.
            if (_counter <= 0)
            {
                LogLocked($"[mac-shell] mascot end ignored owner={owner} (counter already 0)");
                return;
            }
            var mine = _owners.GetValueOrDefault(owner);
            if (mine <= 0)
            {
                // An End with no matching Begin must not steal a unit another owner still holds.
                LogLocked($"[mac-shell] mascot end ignored owner={owner} (no matching Begin)");
                return;
            }
            // The key is removed at zero so the dictionary holds only owners that still own units.
            if (mine == 1) _owners.Remove(owner);
            else _owners[owner] = mine - 1;
            count = --_counter;
        }
        Log($"[mac-shell] mascot end count={count} owner={owner}");

        if (count == 0)
        {
            // Invalidate any pending delayed show. In in-game compact mode the character stays
            // on screen and only its idle countdown is armed.
            Interlocked.Increment(ref _showGeneration);
            if (IsCompactShown)
            {
                // Always-visible setting overrides the countdown: the character stays.
                if (!(_host?.Settings.GameplayMascotAlwaysVisible ?? false))
                    ScheduleCompactCharacterHide(
                        _host?.Settings.CompactMascotIdleHideMs ?? 3000, "counter_zero");
                return;
            }
            ScheduleHide();
        }
    }

    // =====================================================================
    // Visual modes (Onboarding main mascot vs cartoon gameplay mascot)
    // =====================================================================

    private GameplayMascotMode GameplayPreference =>
        _host?.Settings.GameplayMascotMode ?? GameplayMascotMode.Compact;

    /// <summary>
    /// Carries out a desired mode. Entering <see cref="MacMascotMode.InGameCompact"/> opens the
    /// compact cartoon widget; <see cref="MacMascotMode.Onboarding"/> leaves it.
    /// </summary>
    public void SetMode(MacMascotMode mode, string reason)
    {
        if (_disposed) return;
        if (mode == MacMascotMode.InGameCompact)
        {
            bool alreadyOpen;
            lock (_gate) alreadyOpen = _mode == MacMascotMode.InGameCompact && _compactShown;
            if (!alreadyOpen) OpenCompact(CompactDefaultStatus, reason, null);
        }
        else
        {
            LeaveCompact(reason);
        }
    }

    /// <summary>
    /// A dialogue genuinely began (new text + translation start): opens the compact cartoon widget.
    /// No-op — with a settings-skip log — under the Hidden preference; under Static it only
    /// refreshes the shared status.
    /// </summary>
    public void ShowCompactForDialogue(string reason, string status = "กำลังแปล...", Rect? target = null)
    {
        if (_disposed) return;
        switch (GameplayPreference)
        {
            case GameplayMascotMode.Full:
                UpdateStatus(status);
                return;
            case GameplayMascotMode.Hidden:
                Log($"[mac-shell] mascot hidden_by_settings gameplayMode=Hidden reason={reason}");
                return;
            default:
                OpenCompact(status, reason, target);
                return;
        }
    }

    private void OpenCompact(string status, string reason, Rect? target)
    {
        // Both Static and Hidden stop the widget here, which also covers SetMode callers.
        if (GameplayPreference != GameplayMascotMode.Compact)
        {
            Log($"[mac-shell] mascot compact skipped gameplayMode={GameplayPreference} reason={reason}");
            return;
        }
        bool alreadyOpen;
        lock (_gate)
        {
            alreadyOpen = _mode == MacMascotMode.InGameCompact && _compactShown;
            _mode = MacMascotMode.InGameCompact;
            _compactShown = true;
            _status = status;
            _detail = null;
            if (target is { } t) _target = t;
        }
        CancelTimer(ref _compactHideCts);
        CancelTimer(ref _compactStatusCts);
        // Also invalidate any pending ordinary hide from the just-finished session.
        Interlocked.Increment(ref _hideGeneration);
        Log($"[mac-shell] mascot mode=in_game_compact reason={reason} status=\"{status}\" " +
            $"already_open={alreadyOpen}");
        Ui(ShowCompactWindow);
    }

    /// <summary>
    /// Arms the idle hide of the in-game compact character after a session; supersedes any
    /// pending countdown. Leaving compact mode cancels it.
    /// </summary>
    public void ScheduleCompactCharacterHide(int delayMs, string reason)
    {
        // Example: a setting of 500 becomes 1000 and 30000 becomes 10000.
        delayMs = Math.Clamp(delayMs, 1000, 10000);
        var cts = new CancellationTokenSource();
        // The new source is installed before the old one is cancelled, so only the newest
        // countdown can fire.
        CancelTimer(ref _compactHideCts, cts);
        Log($"[mac-shell] mascot compact idle_hide_scheduled delayMs={delayMs} reason={reason}");
        Task.Delay(delayMs, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            Ui(() =>
            {
                bool stillCompact;
                lock (_gate)
                {
                    // The check repeats on the UI thread because LeaveCompact or ForceHide may
                    // have run during the delay.
                    if (_mode != MacMascotMode.InGameCompact || !_compactShown) return;
                    _compactShown = false;
                    stillCompact = _counter > 0;
                    // _visibleState follows running work, so an onboarding mascot that still has
                    // owners stays counted as shown.
                    _visibleState = stillCompact;
                }
                Log($"[mac-shell] mascot compact idle_hide reason={reason} work_running={stillCompact}");
                if (!stillCompact)
                {
                    HideWindow(fade: true, reason: "compact_idle");
                }
                else if (!SuppressWindows && _window is { } mini)
                {
                    // A work session is still running: switch back to the full-size mascot.
                    mini.SetCompact(false);
                    ShowWindow();
                }
            });
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Status-line-only idle hide: the status text is cleared while the character and its
    /// position are untouched.
    /// </summary>
    public void ScheduleCompactStatusHide(int delayMs, string reason)
    {
        // The status line allows a shorter window than the character: 800–5000 ms.
        delayMs = Math.Clamp(delayMs, 800, 5000);
        var cts = new CancellationTokenSource();
        CancelTimer(ref _compactStatusCts, cts);
        Task.Delay(delayMs, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            Ui(() =>
            {
                if (!IsCompactShown) return;
                // The emptied status is written straight to the field because UpdateStatus ignores
                // whitespace-only text.
                lock (_gate) _status = string.Empty;
                Log($"[mac-shell] mascot compact status_hide reason={reason} (character stays)");
                _window?.SetCompactStatus(string.Empty);
            });
        }, TaskScheduler.Default);
    }

    /// <summary>Hides the compact character NOW (user closed it or the mode leaves compact), leaving Onboarding.</summary>
    public void HideCompactNow(string reason) => LeaveCompact(reason);

    private void LeaveCompact(string reason)
    {
        int count;
        bool wasCompact;
        lock (_gate)
        {
            wasCompact = _mode == MacMascotMode.InGameCompact;
            _mode = MacMascotMode.Onboarding;
            _compactShown = false;
            count = _counter;
        }
        CancelTimer(ref _compactHideCts);
        CancelTimer(ref _compactStatusCts);
        // Timers are cancelled even when not compact, but windows are touched only when compact
        // mode was really left.
        if (!wasCompact) return;
        Log($"[mac-shell] mascot mode=onboarding reason={reason} count={count}");
        Ui(() =>
        {
            _window?.SetCompact(false);
            // Units still held mean work is running, so the full mascot comes back instead of
            // hiding.
            if (count > 0 && IsShown)
            {
                // A work session (region/overlay) is still running on the main mascot screen.
                _appliedFrame = null;
                ApplyStatus();
                ApplyPosition();
                if (!SuppressWindows && _window is { IsVisible: false }) ShowWindow();
            }
            else
            {
                lock (_gate) _visibleState = false;
                HideWindow(fade: false, reason: "compact_left");
            }
        });
    }

    private void ShowCompactWindow()
    {
        if (_disposed) return;
        bool enabledInSettings, stillCompact;
        lock (_gate)
        {
            enabledInSettings = _enabled;
            stillCompact = _compactShown && _mode == MacMascotMode.InGameCompact;
        }
        if (!enabledInSettings)
        {
            Log("[mac-shell] mascot compact show_skipped reason=disabled_by_settings");
            return;
        }
        if (!stillCompact) return;
        if (SuppressWindows)
        {
            Log("[mac-shell] mascot compact show (windows suppressed: self-test)");
            return;
        }
        EnsureWindows();
        var w = _window!;
        w.SetCompact(true);
        ApplyScale();
        ApplyStatus();
        _appliedFrame = null;
        ApplyPosition();
        // The compact mascot has no rail under it.
        _strip?.HideOverlay();
        if (!w.IsVisible)
        {
            // A window that is not yet visible starts at zero opacity so it fades in like
            // ShowWindow.
            w.Opacity = 0;
            w.ShowOverlay();
        }
        else
        {
            w.ShowOverlay();
        }
        w.Opacity = 1;
        _shownAtUtc = DateTime.UtcNow;
        Log($"[mac-shell] mascot compact show frame={(_appliedFrame is { } frame ? MacScreens.Format(frame) : "-")}");
    }

    /// <summary>Cancels (and disarms) a cancel-able compact countdown; optionally arms a fresh one.</summary>
    private static void CancelTimer(ref CancellationTokenSource? slot, CancellationTokenSource? replacement = null)
    {
        var previous = Interlocked.Exchange(ref slot, replacement);
        if (previous is null) return;
        // Cancel and Dispose may throw if the source was already disposed; that failure is ignored
        // because the slot has already been replaced.
        try { previous.Cancel(); previous.Dispose(); } catch { }
    }

    /// <summary>
    /// Shows the mascot briefly for a one-shot notice (e.g. the region-OCR
    /// "ok"/"no text"/"error" feedback). It owns one count unit for
    /// <paramref name="milliseconds"/> then releases — a feedback message, not a
    /// translation ("ไม่ใช่ข้อความที่แปลแล้ว"). Safe to stack with the F5/overlay
    /// pipeline (each call is its own Begin/End pair).
    /// </summary>
    public void ShowBriefly(string message, int milliseconds = 2500, Rect? selected = null, Rect? target = null,
                            string owner = RegionOcrBriefOwner)
    {
        if (_disposed) return;
        try
        {
            Begin(message, selected, target, owner);
            var brief = new Brief(owner);
            // Only one brief is tracked at a time; its owner's unit was counted by the Begin
            // above.
            var previous = Interlocked.Exchange(ref _brief, brief);
            if (previous is not null)
            {
                // A new brief replaced a still-running one: end the previous
                // owner now rather than leave its mascot stuck on.
                try { previous.Cts.Cancel(); } catch { }
                // Claim lets exactly one of this superseder and the brief's own timer call End, so
                // the unit is released once.
                if (previous.Claim()) { Interlocked.Increment(ref BriefEnds); End(previous.Owner); }
            }
            Task.Delay(Math.Max(0, milliseconds), brief.Cts.Token).ContinueWith(t =>
            {
                if (t.IsCanceled) return;
                if (brief.Claim()) { Interlocked.Increment(ref BriefEnds); End(brief.Owner); }
                // Only clear the slot if it still points at this brief.
                Interlocked.CompareExchange(ref _brief, null, brief);
            }, TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            Log($"[mac-shell] mascot brief failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The currently running region-OCR brief, if any. Every new brief cancels and ends the
    /// previous one, so a still-open Begin is never orphaned.
    /// </summary>
    private Brief? _brief;

    private sealed class Brief
    {
        public readonly string Owner;
        public readonly CancellationTokenSource Cts = new();
        int _ended;
        public Brief(string owner) => Owner = owner;
        /// <summary>Exactly-one-End guard: the timer and a superseder may race.</summary>
        public bool Claim() => Interlocked.Exchange(ref _ended, 1) == 0;
    }

    /// <summary>Count of brief endings — the self-test reads this to prove a superseded
    /// brief's own timer can't <c>End</c> the newer brief.</summary>
    internal int BriefEnds;

    /// <summary>
    /// Cancels the in-flight brief without ending it (its unit was already cleared with the
    /// counter). Idempotent; also claims the brief so its timer can't End later.
    /// </summary>
    private void DropBrief()
    {
        var b = Interlocked.Exchange(ref _brief, null);
        if (b is null) return;
        // The claim comes before cancellation so a timer already past its cancel check still
        // cannot call End.
        b.Claim();
        try { b.Cts.Cancel(); } catch { }
    }

    public IDisposable Scope(string? status = null, Rect? selected = null, Rect? target = null,
                             string owner = "anonymous",
                             MacMascotTrigger kind = MacMascotTrigger.UserInitiated)
        => new MascotScope(this, status, selected, target, owner, kind);

    private sealed class MascotScope : IDisposable
    {
        private readonly MacMascotService _svc;
        private readonly string _owner;
        private int _disposed;

        public MascotScope(MacMascotService svc, string? status, Rect? selected, Rect? target,
                           string owner, MacMascotTrigger kind)
        {
            _svc = svc;
            _owner = owner;
            _svc.Begin(status, selected, target, owner, kind);
        }

        public void Dispose()
        {
            // Disposing twice releases only once, keeping each scope to one Begin/End pair.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) _svc.End(_owner);
        }
    }

    public void UpdateStatus(string status, string? detail = null)
    {
        if (string.IsNullOrWhiteSpace(status)) return;
        lock (_gate) { _status = status; _detail = detail; }
        Ui(ApplyStatus);
    }

    public void Reposition(Rect? selected = null, Rect? target = null)
    {
        if (selected is null && target is null) return;
        lock (_gate)
        {
            if (selected is { } sel) _selected = sel;
            if (target is { } tgt) _target = tgt;
        }
        Ui(() => { _appliedFrame = null; ApplyPosition(); });
    }

    /// <summary>Force-hide without the fade-out timing (app shutdown etc.).</summary>
    public void ForceHide()
    {
        // Clearing _owners, _legacyHolds and the counter together keeps later Ends and Releases as
        // no-ops instead of negative counts.
        lock (_gate) { _counter = 0; _owners.Clear(); _legacyHolds.Clear(); _visibleState = false; if (_state == MacMascotState.Working) _state = MacMascotState.Idle; _mode = MacMascotMode.Onboarding; _compactShown = false; }
        CancelTimer(ref _compactHideCts); CancelTimer(ref _compactStatusCts);
        DropBrief();
        // Both generations are bumped so no pending show or fade timer acts after the force hide.
        Interlocked.Increment(ref _showGeneration);
        Interlocked.Increment(ref _hideGeneration);
        Log("[mac-shell] mascot force_hide");
        Ui(() => { _window?.SetCompact(false); HideWindow(fade: false, reason: "force_hide"); });
    }

    // =====================================================================
    // Lifecycle vocabulary
    // =====================================================================

    /// <summary>
    /// A new visibility session was armed before any work or translation.
    /// Deliberately NOT a <see cref="Begin"/>: nothing shows until work actually dispatches.
    /// </summary>
    public void ArmForNewWork()
    {
        // Resetting to Idle lets a background Begin show again after a settled Completed state.
        lock (_gate) _state = MacMascotState.Idle;
        Log("[mac-shell] mascot lifecycle=Idle (armed for new work)");
    }

    /// <summary>
    /// The session produced translated text. Only a still-live
    /// <see cref="MacMascotState.Idle"/>/<see cref="MacMascotState.Working"/>
    /// session becomes Success — a session already settled or dismissed is not changed.
    /// </summary>
    public void MarkCompletedSuccess()
    {
        lock (_gate)
        {
            // DismissedByUser and the Completed states stay as they are, so a late success report
            // cannot reopen anything.
            if (_state is MacMascotState.Idle or MacMascotState.Working)
                _state = MacMascotState.CompletedSuccess;
        }
        Log("[mac-shell] mascot lifecycle=CompletedSuccess");
    }

    /// <summary>The live match carried no new text this session (a legitimate outcome, not an error).</summary>
    public void MarkCompletedNoNewText() => Sticky(MacMascotState.CompletedNoNewText, "no new text");

    /// <summary>The live match/send flow ended without producing text (abort, send failure, engine error).</summary>
    public void MarkCompletedError(string? reason = null) => Sticky(MacMascotState.CompletedError, reason ?? "(unspecified)");

    /// <summary>The user hid the mascot with its close button. Separate from an error.</summary>
    public void DismissByUser() => Sticky(MacMascotState.DismissedByUser, "user");

    /// <summary>
    /// Settles a terminal state: clears the ownership counter and hides the mascot.
    /// Any fresh user-initiated <see cref="Begin"/> overrides it.
    /// </summary>
    private void Sticky(MacMascotState state, string reason)
    {
        bool gameplayOpen;
        lock (_gate)
        {
            _state = state;
            // Counter, owners and holds are cleared together so later Ends from the abandoned
            // units are ignored.
            _counter = 0;
            _owners.Clear();
            _legacyHolds.Clear();
            _visibleState = false;
            // Only a user dismissal leaves compact mode; other terminal states keep the gameplay
            // widget.
            if (state == MacMascotState.DismissedByUser) { _mode = MacMascotMode.Onboarding; _compactShown = false; }
            // In gameplay mode the cartoon mascot stays on screen.
            gameplayOpen = _mode == MacMascotMode.InGameCompact && _compactShown;
        }
        DropBrief();
        Interlocked.Increment(ref _showGeneration);
        Interlocked.Increment(ref _hideGeneration);
        Log($"[mac-shell] mascot lifecycle={state} reason={reason}{(gameplayOpen ? " (compact widget kept)" : "")}");
        if (gameplayOpen) return;
        Ui(() => { _window?.SetCompact(false); HideWindow(fade: false, reason: "sticky_state"); });
    }

    /// <summary>
    /// Forward a human STATUS line (e.g. "กำลังรับข้อความ…") to the mascot, translated into a SHORT
    /// bubble phrase by <c>MascotShortStatus</c>. No-op unless the mascot is currently busy
    /// (a counted unit is in flight), so it never shows the mascot on its own.
    /// </summary>
    public void Report(string status, string? detail = null)
    {
        if (_disposed) return;
        var line = ThaiGameTranslator.App.Services.MascotShortStatus.ToShort(status);
        if (line is null) return;
        bool active;
        // Reports only update a mascot that is already working; they never show it.
        lock (_gate) active = _counter > 0;
        if (active) UpdateStatus(line, detail);
    }

    /// <summary>
    /// Adapter for callers that still speak <c>Hold</c>/<c>Release</c>: each pending hold is
    /// one named Begin/End unit whose owner key is derived from the caller's file name.
    /// </summary>
    public void Hold(string status, string? detail = null,
                     [System.Runtime.CompilerServices.CallerFilePath] string caller = "")
    {
        var owner = "hold:" + Path.GetFileNameWithoutExtension(caller);
        bool alreadyHeld;
        lock (_gate)
        {
            // A second Hold from the same owner only refreshes the status instead of
            // beginning again.
            alreadyHeld = !_legacyHolds.Add(owner);
        }
        if (alreadyHeld) { UpdateStatus(status, detail); return; }
        Begin(status, owner: owner, kind: MacMascotTrigger.UserInitiated);
        // Begin has no detail parameter, so a detail is applied in a second step.
        if (detail is not null) UpdateStatus(status, detail);
    }

    /// <summary>
    /// Ends the same deterministic visibility unit created by the matching
    /// Hold(); releasing an owner that never held is a no-op.
    /// </summary>
    public void Release(string? status = null,
                        [System.Runtime.CompilerServices.CallerFilePath] string caller = "")
    {
        var owner = "hold:" + Path.GetFileNameWithoutExtension(caller);
        bool released;
        // Only an owner that is present in the holds is ended, so Release without Hold never
        // reaches End.
        lock (_gate) released = _legacyHolds.Remove(owner);
        if (!released) return;
        if (status is not null) UpdateStatus(status);
        End(owner);
    }

    /// <summary>Hide ignoring ownership (used when the Mac mascot switch is turned off).</summary>
    public void Hide() => ForceHide();

    // =====================================================================
    // Fade scheduling
    // =====================================================================

    private void ScheduleHide()
    {
        var generation = Interlocked.Increment(ref _hideGeneration);
        Ui(() =>
        {
            // The mascot stays up at least MinVisibleMs from its last show. Example: shown at t=0
            // and released at t=120 ms gives a remaining 330 ms; released at t=600 ms gives zero.
            var remaining = TimeSpan.FromMilliseconds(MinVisibleMs) - (DateTime.UtcNow - _shownAtUtc);
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            DispatcherTimer.RunOnce(() =>
            {
                // A newer ScheduleHide, a Begin, OpenCompact, ForceHide or Sticky bumps
                // _hideGeneration, which makes this older hide a no-op.
                if (generation != Volatile.Read(ref _hideGeneration)) return;
                lock (_gate)
                {
                    // New work that began during the wait keeps the mascot up even if no
                    // generation bump reached this timer.
                    if (_counter > 0) return;
                    _visibleState = false;
                    if (_state == MacMascotState.Working) _state = MacMascotState.Idle;
                    // The in-game compact cartoon mascot is ownerless and controlled by its idle
                    // timer; the ordinary onboarding fade-out must not dismiss it mid-game.
                    if (_mode == MacMascotMode.InGameCompact && _compactShown) return;
                }
                HideWindow(fade: true, reason: "processing_complete");
            }, remaining + TimeSpan.FromMilliseconds(1));
        });
    }

    private void ShowWindow()
    {
        if (_disposed) return;
        bool enabledInSettings, visibleState;
        lock (_gate) { enabledInSettings = _enabled; visibleState = _visibleState; }
        if (!enabledInSettings)
        {
            Log("[mac-shell] mascot show_skipped reason=disabled_by_settings");
            return;
        }
        if (!visibleState) return;     // a delayed show after the work already finished

        if (SuppressWindows)
        {
            // Self-test: the lifecycle bookkeeping above still ran, and _shownAtUtc is what its
            // "stays visible for the minimum duration" assertion reads; only the windowing is skipped.
            _shownAtUtc = DateTime.UtcNow;
            Log("[mac-shell] mascot show (windows suppressed: self-test)");
            return;
        }

        EnsureWindows();
        var window = _window!;
        // Onboarding mode uses the full-size card.
        window.SetCompact(false);
        ApplyScale();
        ApplyStatus();
        _appliedFrame = null;
        ApplyPosition();
        window.Opacity = 0;   // fade-in from invisible
        window.ShowOverlay();
        window.Opacity = 1;
        _strip!.ShowOverlay();
        _shownAtUtc = DateTime.UtcNow;
        Log($"[mac-shell] mascot show frame={(_appliedFrame is { } frame ? MacScreens.Format(frame) : "-")} scale={FrameScale:0.00}");
    }

    private void HideWindow(bool fade, string reason)
    {
        _strip?.HideOverlay();
        if (_window is not { IsVisible: true })
        {
            _appliedFrame = null;
            return;
        }
        Log($"[mac-shell] mascot hide reason={reason}");
        if (!fade) { _window.HideOverlay(); _appliedFrame = null; return; }
        // Fade by opacity, then hide the window; a show that lands during the fade aborts the hide.
        _window.Opacity = 0;
        // The generation is captured after the opacity drop, so any later Begin or hide request
        // bumps it and this timer then leaves the window alone.
        var generation = Volatile.Read(ref _hideGeneration);
        DispatcherTimer.RunOnce(() =>
        {
            bool reopened;
            lock (_gate) reopened = _visibleState;
            // Either a reopened session or a newer generation means the window must stay; its
            // opacity is restored by the show path itself.
            if (reopened || generation != Volatile.Read(ref _hideGeneration)) return;
            _window?.HideOverlay();
            _appliedFrame = null;
        }, TimeSpan.FromMilliseconds(FadeOutMs + 20));
    }

    private void EnsureWindows()
    {
        if (_window is not null) return;
        // Created once and kept alive until Dispose.
        _window = new MacMascotWindow(_log) { KeepAlive = true };
        _strip = new MacMascotStripWindow(_log) { KeepAlive = true };
        // Scale −/+ and close live in the detached rail.
        _strip.MinusClicked += () => NudgeScale(-0.25);
        _strip.PlusClicked += () => NudgeScale(+0.25);
        _strip.CloseClicked += () =>
        {
            Log("[mac-shell] mascot strip close_clicked");
            SetEnabled(false);
        };
        _strip.DragStarted += () =>
        {
            _dragStartCursor = MacScreens.CursorLocation();
            // The drag starts from the last applied frame, or from the live bounds when none is
            // cached.
            _dragStartFrame = _appliedFrame ?? _window.GlobalBounds;
        };
        _strip.DragMoved += () =>
        {
            var cursor = MacScreens.CursorLocation();
            var frame = _dragStartFrame.Translate(cursor - _dragStartCursor);
            // During the drag only memory is updated; persisting waits for DragCompleted so
            // settings are not saved on every move.
            lock (_gate) _userPos = frame.TopLeft;
            _appliedFrame = frame;
            _window.PlaceAt(frame);
            PlaceStrip(frame);
        };
        _strip.DragCompleted += () =>
        {
            // Release persists the dragged top-left once.
            if (_appliedFrame is { } frame)
            {
                Log($"[mac-shell] mascot strip drag_completed x={frame.X:0} y={frame.Y:0}");
                SetUserPosition(frame.TopLeft);
            }
        };
    }

    private void NudgeScale(double delta)
    {
        var next = Math.Clamp(FrameScale + delta, 0.5, 1.5);
        Log($"[mac-shell] mascot strip nudge_scale delta={delta:+0.00;-0.00} " +
            $"next={next:0.00}");
        SetFrameScale(next);
    }

    private void ApplyScale() => _window?.SetScale(FrameScale);

    /// <summary>
    /// Places the mascot: at the user's dragged spot when there is one, otherwise beside the
    /// selected region or target window (see <see cref="MascotAnchor"/>); the rail follows the card.
    /// </summary>
    private void ApplyPosition()
    {
        if (_window is null) return;
        Rect? selected, target;
        Point? user;
        bool compact;
        lock (_gate)
        {
            (selected, target, user) = (_selected, _target, _userPos);
            compact = _compactShown && _mode == MacMascotMode.InGameCompact;
        }
        double scale = FrameScale;
        Size card = compact ? BaseCompactWidget * scale : BaseCard * scale;
        Rect work = WorkArea(selected ?? target);
        MascotAnchor.Placement placement = user is { } topLeft
            ? new(MascotAnchor.Pinned(topLeft, card, MacScreens.VirtualFrame()), "UserPinned")
            : compact
                ? MascotAnchor.ComputeCompact(selected, target, work, card)
                : MascotAnchor.Compute(selected, target, work, card, BaseCompactCard * scale);
        _appliedFrame = placement.Frame;
        _window.PlaceAt(placement.Frame);
        if (!compact) PlaceStrip(placement.Frame);
        Log($"[mac-shell] mascot position mode={placement.Mode} frame={MacScreens.Format(placement.Frame)}");
    }

    /// <summary>Centres the rail under the card, or above it when there is no room below.</summary>
    private void PlaceStrip(Rect card)
    {
        if (_strip is null) return;
        Rect work = WorkArea(card);
        double x = card.X + (card.Width - StripSize.Width) / 2;
        double y = card.Bottom + 4 + StripSize.Height <= work.Bottom ? card.Bottom + 4 : card.Y - 4 - StripSize.Height;
        _strip.PlaceAt(new Rect(x, y, StripSize.Width, StripSize.Height));
    }

    private void ApplyStatus()
    {
        string status;
        string? detail;
        lock (_gate) { status = _status; detail = _detail; }
        _window?.SetBubble(status, detail);
    }

    private Rect WorkArea(Rect? near)
    {
        MacScreenInfo? screen = null;
        if (near is { } rect) screen = MacScreens.ScreenFor(rect);
        // Screen choice goes in this order: the screen holding the given rect, then the owner
        // window's screen, then the screen under the cursor, then the primary screen, then a fixed
        // 1440×900 rect.
        if (screen is null && _owner.IsVisible)
            screen = MacScreens.ScreenFor(new Rect(MacScreens.FromAvaloniaPosition(_owner.Position), _owner.ClientSize));
        screen ??= MacScreens.ScreenUnderCursor() ?? MacScreens.Primary();
        return screen?.VisibleFrame ?? new Rect(0, 0, 1440, 900);
    }

    // =====================================================================
    // Settings persistence
    // =====================================================================

    private void Persist(Action<AppSettings> apply)
    {
        // Self-test runs never write settings, matching SuppressWindows.
        if (_host is null || SuppressWindows) return;
        // Settings are changed and saved on the UI thread, so calls from worker threads do not
        // touch AppSettings at the same time.
        Ui(() =>
        {
            try { apply(_host.Settings); _host.SaveSettings(); }
            catch (Exception ex) { Log($"[mac-shell] mascot settings save failed: {ex.Message}"); }
        });
    }

    /// <summary>
    /// Reads the legacy <c>mascot_enabled.txt</c> switch from the data directory into
    /// settings once, then deletes the file.
    /// </summary>
    private static void MigrateLegacyEnabledFile(MacAppHost host)
    {
        var legacy = Path.Combine(host.DataDirectory, "mascot_enabled.txt");
        try
        {
            if (!File.Exists(legacy)) return;
            var text = File.ReadAllText(legacy).Trim();
            // Only the exact text "0" turns the mascot off; any other content keeps the current
            // setting, and the file is deleted either way.
            bool off = text == "0";
            if (off) host.Settings.MascotEnabled = false;
            File.Delete(legacy);
            host.SaveSettings();
            host.Logger.Info($"[mac-shell] mascot migrated mascot_enabled.txt -> settings MascotEnabled={!off && host.Settings.MascotEnabled}");
        }
        catch (Exception ex)
        {
            // Any I/O failure leaves the file in place, so the migration is tried again on the
            // next start.
            host.Logger.Info($"[mac-shell] mascot migration skipped: {ex.Message}");
        }
    }

    // =====================================================================
    // Helpers
    // =====================================================================

    private static void Ui(Action action)
    {
        // The action runs inline on the UI thread; from other threads it is posted, so it runs
        // later and its order against lock-guarded state can change.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    private void Log(string line) => _log?.Invoke(line);
    private void LogLocked(string line) => _log?.Invoke(line);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The generations are bumped so pending show and hide timers skip their work after
        // dispose.
        Interlocked.Increment(ref _showGeneration);
        Interlocked.Increment(ref _hideGeneration);
        void DisposeWindows()
        {
            // KeepAlive is cleared before Close so the windows really close instead of being kept
            // alive.
            if (_window is not null) { _window.KeepAlive = false; _window.Close(); }
            if (_strip is not null) { _strip.KeepAlive = false; _strip.Close(); }
            _window = null;
            _strip = null;
        }
        if (Dispatcher.UIThread.CheckAccess()) DisposeWindows();
        else Dispatcher.UIThread.Post(DisposeWindows);
    }
}
