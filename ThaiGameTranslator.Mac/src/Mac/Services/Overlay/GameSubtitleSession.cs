using Avalonia;
using Avalonia.Threading;
using ThaiGameTranslator.Overlay.Models;

namespace ThaiGameTranslator.Mac.Services.Overlay;

/// <summary>
/// Auto-hide lifecycle for the Game Overlay mode: one session per game window, showing the
/// current and previous translated lines and hiding them after an idle timeout.
///
/// Thread affinity: caller must invoke all public members on the Avalonia UI thread.
/// </summary>
public sealed class GameSubtitleSession : IDisposable
{
    /// <summary>
    /// Idle timeout after last non-empty subtitle before fade-out. Default 5000 ms.
    /// </summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMilliseconds(5000);

    /// <summary>
    /// Overlap ratio above which an incoming subtitle is treated as a refinement of
    /// <see cref="CurrentText"/> (merge path) rather than a true new line.
    /// </summary>
    public double MergeThreshold { get; init; } = 0.55;

    /// <summary>
    /// Minimum character count (after trim) for an incoming update to be
    /// accepted; anything shorter, and empty, is dropped as noisy input.
    /// </summary>
    public int NoiseCharThreshold { get; init; } = 2;

    /// <summary>
    /// Showing is only held during the ShowAndUpdate call, and Fading only during the HideSubtitle
    /// call.
    /// </summary>
    private enum OverlayState
    {
        Hidden,
        Showing,
        Visible,
        Fading,
    }

    private readonly IMacGameSubtitleSurface _overlay;
    private readonly Action<string>? _logger;
    private readonly bool _verboseLogs;
    private readonly DispatcherTimer _idleTimer;

    private OverlayState _state = OverlayState.Hidden;
    private string _currentText = string.Empty;
    private string _previousText = string.Empty;
    private string _sessionId = string.Empty;
    private double _currentFontSize = 32;
    private double _previousFontSize = 22;
    private string _fontFamily = "Leelawadee UI, Segoe UI";

    /// <param name="overlay">The per-game window surface, or a test double.</param>
    /// <param name="logger"><c>[mac-overlay]</c>-prefixed trace sink; null when disabled.</param>
    /// <param name="verboseLogs">When false, nothing is logged.</param>
    public GameSubtitleSession(IMacGameSubtitleSurface overlay, Action<string>? logger = null, bool verboseLogs = true)
    {
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _logger = logger;
        _verboseLogs = verboseLogs;
        // The Interval is read here from IdleTimeout, and it is read again on every restart.
        _idleTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = IdleTimeout,
        };
        _idleTimer.Tick += (_, _) => OnIdleTimeoutFired();
    }

    /// <summary>True when the overlay is visible or in the middle of a fade.</summary>
    public bool IsActive => _state != OverlayState.Hidden;

    /// <summary>The subtitle currently shown as the current line (empty if none).</summary>
    public string CurrentText => _currentText;

    /// <summary>The subtitle shown as the smaller previous line (empty if none).</summary>
    public string PreviousText => _previousText;

    /// <summary>
    /// Begins a session for the overlay and anchors it to the game bounds. The overlay is
    /// not shown until the first non-empty <see cref="PushTranslations"/> call.
    /// </summary>
    public void StartSession(string sessionId, Rect gameBoundsGlobal)
    {
        // A null id is stored as empty so log lines stay well-formed.
        _sessionId = sessionId ?? string.Empty;
        try { _overlay.UpdateSubtitleAnchor(gameBoundsGlobal); } catch { /* best-effort */ }
        DebugLog($"[game-overlay] create sessionOverlay sessionId={_sessionId}");
    }

    /// <summary>Re-anchors the subtitle window to a new game rect (e.g. the game window moved
    /// or resized). Failures are ignored.</summary>
    public void UpdateBounds(Rect gameBoundsGlobal)
    {
        try { _overlay.UpdateSubtitleAnchor(gameBoundsGlobal); } catch { /* best-effort */ }
    }

    /// <summary>
    /// Sets the typography used for both lines (current larger, previous smaller).
    /// </summary>
    public void SetTypography(string fontFamily, double currentFontSize, double previousFontSize)
    {
        // Blank or non-positive values keep the previous setting rather than failing.
        if (!string.IsNullOrWhiteSpace(fontFamily)) _fontFamily = fontFamily;
        if (currentFontSize > 0) _currentFontSize = currentFontSize;
        if (previousFontSize > 0) _previousFontSize = previousFontSize;
    }

    /// <summary>
    /// Accepts the newest translated line block. Short or empty updates are ignored, an identical
    /// update only restarts the idle timer, and a true new line moves the old current line to
    /// previous; a refinement of the current line replaces it in place.
    /// </summary>
    public void PushTranslations(IReadOnlyList<string> translatedLines)
    {
        var normalized = JoinAndNormalize(translatedLines);
        // Length is measured after the join and trim. With the default of 2, a single character is
        // dropped.
        if (normalized.Length < NoiseCharThreshold)
        {
            DebugLog($"[game-overlay] ignore noisy update reason=short_or_empty chars={normalized.Length}");
            return; // empty/too-short/whitespace-only: keep showing the last line
        }

        if (string.Equals(normalized, _currentText, StringComparison.Ordinal))
        {
            DebugLog($"[game-overlay] ignore noisy update reason=identical chars={normalized.Length}");
            // A repeated line keeps the overlay alive without redrawing it.
            RestartIdleTimer();
            return; // identical consecutive update: no-op
        }

        // Rotate old current -> previous only if this is a true new line (not a refinement).
        if (!string.IsNullOrEmpty(_currentText) && !IsRefinementOf(_currentText, normalized))
        {
            _previousText = _currentText;
            DebugLog($"[game-overlay] move current->previous");
        }

        _currentText = normalized;
        DebugLog($"[game-overlay] update currentText chars={normalized.Length}");

        // The overlay is redrawn before the timer restarts, so a throw from the surface skips the
        // restart.
        ApplyToOverlay();
        RestartIdleTimer();
    }

    /// <summary>
    /// Hard stop: hides immediately, cancels the idle timer and clears both lines.
    /// </summary>
    public void Stop(string reason)
    {
        _idleTimer.Stop();
        // The hide call is made only when something was shown; the text is cleared either way.
        if (_state != OverlayState.Hidden)
        {
            try { _overlay.HideSubtitleImmediate(); } catch { /* best-effort */ }
        }
        _state = OverlayState.Hidden;
        _currentText = string.Empty;
        _previousText = string.Empty;
        DebugLog($"[game-overlay] destroy sessionOverlay reason={reason}");
    }

    /// <summary>
    /// Window-close handler: stops the session.
    /// </summary>
    public void Dispose() => Stop("dispose");

    private void ApplyToOverlay()
    {
        var shownState = new SpeechSubtitleOverlayState(
            PreviousLine: _previousText,
            CurrentLine: _currentText,
            IsVisible: true,
            FontFamily: _fontFamily,
            CurrentFontSize: _currentFontSize,
            PreviousFontSize: _previousFontSize,
            PendingAppendLine: string.Empty,
            ShowChrome: false,
            IsPinned: false,
            AutoHideEnabled: true,
            PanelLeft: null,
            PanelTop: null);

        switch (_state)
        {
            // The first text of a session, or the first after a fade, shows the window rather than
            // just updating it.
            case OverlayState.Hidden:
                _state = OverlayState.Showing;
                _overlay.ShowAndUpdate(shownState);
                _state = OverlayState.Visible;
                break;
            case OverlayState.Showing:
            case OverlayState.Visible:
                _overlay.Update(shownState);
                _state = OverlayState.Visible;
                break;
            case OverlayState.Fading:
                // New text arrived mid-fade: go straight back to Visible.
                _overlay.ShowAndUpdate(shownState);
                _state = OverlayState.Visible;
                break;
        }
    }

    private void RestartIdleTimer()
    {
        _idleTimer.Stop();
        _idleTimer.Interval = IdleTimeout;
        _idleTimer.Start();
    }

    private void OnIdleTimeoutFired()
    {
        _idleTimer.Stop();
        // Hidden and Fading states ignore a late tick.
        if (_state is OverlayState.Visible or OverlayState.Showing)
        {
            _state = OverlayState.Fading;
            DebugLog($"[game-overlay] idle timeout start");
            try { _overlay.HideSubtitle(); } catch { /* best-effort */ }
            DebugLog($"[game-overlay] fade out");
            // The state becomes Hidden right away, even if the hide failed; the text is kept, so a
            // new push can still merge with it.
            _state = OverlayState.Hidden;
        }
    }

    /// <summary>
    /// True when <paramref name="next"/> contains or is contained-by <paramref name="prev"/>,
    /// or when the longest common prefix covers at least <see cref="MergeThreshold"/> of the
    /// shorter string. Internal (not private) so the xunit lane can exercise it directly.
    /// </summary>
    internal bool IsRefinementOf(string prev, string next)
    {
        // Empty strings never count as refinements, so PushTranslations rotates them like new
        // lines.
        if (string.IsNullOrEmpty(prev) || string.IsNullOrEmpty(next)) return false;
        // Containment either way merges, e.g. "Hello" and "Hello there".
        if (prev.Contains(next, StringComparison.Ordinal)) return true;
        if (next.Contains(prev, StringComparison.Ordinal)) return true;
        var shorter = prev.Length < next.Length ? prev : next;
        var longer = prev.Length < next.Length ? next : prev;
        if (shorter.Length == 0) return false;
        var commonPrefix = 0;
        for (var i = 0; i < Math.Min(shorter.Length, longer.Length); i++)
        {
            // The index stays below the shorter length, so indexing prev and next directly is in
            // range.
            if (prev[i] != next[i]) break;
            commonPrefix++;
        }
        // Example: "abcdef" and "abcxyz" share 3 of 6, giving 0.5, which is below 0.55, so this is
        // a new line.
        return (double)commonPrefix / shorter.Length >= MergeThreshold;
    }

    /// <summary>
    /// Joins non-empty, Trim()'d lines with a single space. Empty input yields
    /// <see cref="string.Empty"/> — the caller treats that as noise. Internal
    /// (not private) so the xunit lane can exercise it directly.
    /// </summary>
    internal static string JoinAndNormalize(IReadOnlyList<string> lines)
    {
        if (lines is null || lines.Count == 0) return string.Empty;
        var builder = new System.Text.StringBuilder();
        foreach (var raw in lines)
        {
            // Null entries and lines of only whitespace are skipped, not joined as extra spaces.
            var line = raw?.Trim();
            if (string.IsNullOrEmpty(line)) continue;
            if (builder.Length > 0) builder.Append(' ');
            builder.Append(line);
        }
        return builder.ToString().Trim();
    }

    private void DebugLog(string line)
    {
        if (!_verboseLogs) return;
        _logger?.Invoke("[mac-overlay] " + line);
    }
}
