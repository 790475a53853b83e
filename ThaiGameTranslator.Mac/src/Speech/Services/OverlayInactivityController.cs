using System;
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Centralised fade-to-empty policy for the automatic-mode Thai overlay.
/// Semantics:
///   - When subtitle text is present, MarkActivity arms the subtitle
///     visible window. Non-text activity (VAD, hangover, capture stats,
///     heartbeat, silence, empty STT) does not reset that timer.
///   - When no subtitle text is present, listening-only/VAD/heartbeat
///     activity resets the silence timer, but does not reveal the overlay.
///   - After the active window elapses the overlay hides and subtitle
///     state clears.
///
/// This never freezes text in place and never holds the overlay open
/// because of continuous audio activity.
/// </summary>
public sealed class OverlayInactivityController : IDisposable
{
    public TimeSpan SubtitleVisibleTimeout => _subtitleVisibleTimeout;

    public TimeSpan ListeningOnlyTimeout => _listeningOnlyTimeout;

    private static readonly System.Collections.Generic.HashSet<string> NonTextActivityReasons =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "vad_open",
            "hangover",
            "audio_capture_stats",
            "ws_heartbeat",
            "silence",
            "empty_stt",
        };

    private readonly TimeSpan _subtitleVisibleTimeout;
    private readonly TimeSpan _listeningOnlyTimeout;
    private readonly Func<bool> _hasSubtitleText;
    private readonly Action<string> _onHide;
    private readonly Action<string>? _logger;

    private DateTime _lastActivityUtc;
    private CancellationTokenSource? _cycleCts;
    private int _disposed;

    /// <summary>
    /// Single-timeout form: both windows equal, and text is always reported present, so non-text
    /// reasons never reset the timer.
    /// </summary>
    public OverlayInactivityController(
        TimeSpan timeout,
        Action<string> onHide,
        Action<string>? logger = null)
        : this(timeout, timeout, () => true, onHide, logger)
    {
    }

    public OverlayInactivityController(
        TimeSpan subtitleVisibleTimeout,
        TimeSpan listeningOnlyTimeout,
        Func<bool> hasSubtitleText,
        Action<string> onHide,
        Action<string>? logger = null)
    {
        if (subtitleVisibleTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(subtitleVisibleTimeout));
        if (listeningOnlyTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(listeningOnlyTimeout));
        _subtitleVisibleTimeout = subtitleVisibleTimeout;
        _listeningOnlyTimeout = listeningOnlyTimeout;
        _hasSubtitleText = hasSubtitleText ?? throw new ArgumentNullException(nameof(hasSubtitleText));
        _onHide = onHide ?? throw new ArgumentNullException(nameof(onHide));
        _logger = logger;
        _lastActivityUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark overlay content as active. Called on:
    ///   - new translated subtitle published
    ///   - VAD speech_start / voiced frame while no subtitle is visible
    ///   - hangover state machine still open
    ///   - accumulated capture energy above noise floor
    ///
    /// Resets the idle timer only. It deliberately does not flip the
    /// overlay from hidden to visible.
    /// </summary>
    public void MarkActivity(string reason)
    {
        if (Volatile.Read(ref _disposed) != 0) return;

        bool hasSubtitleText;
        // A throwing probe is treated as no text, so the shorter listening-only path applies
        // instead of failing the caller.
        try { hasSubtitleText = _hasSubtitleText(); }
        catch { hasSubtitleText = false; }

        // With text on screen, only text-bearing reasons may extend it, so background audio cannot
        // keep a stale subtitle up.
        if (hasSubtitleText && NonTextActivityReasons.Contains(reason))
        {
            _logger?.Invoke($"[speech-ui] ignore hide timer reset reason={reason} hasSubtitleText=true");
            return;
        }

        _lastActivityUtc = DateTime.UtcNow;

        // Taking the old source out before cancelling means its cycle sees a mismatch and never
        // hides.
        var old = Interlocked.Exchange(ref _cycleCts, null);
        var hasExistingHideCycle = old != null;
        if (old != null)
        {
            try { old.Cancel(); } catch { }
            old.Dispose();
        }

        // The timeout is chosen at mark time; text that appears later does not shorten or extend
        // an armed cycle.
        var hideAfterSilence = hasSubtitleText;
        var timeout = hideAfterSilence ? _subtitleVisibleTimeout : _listeningOnlyTimeout;
        var hasSubtitleTextText = hideAfterSilence ? "true" : "false";

        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _cycleCts, cts);
        _logger?.Invoke(
            $"[speech-ui] overlay hide scheduled reason={reason} " +
            $"timeoutMs={(int)timeout.TotalMilliseconds} " +
            $"hasSubtitleText={hasSubtitleTextText} " +
            $"freshCycle={(!hasExistingHideCycle).ToString().ToLowerInvariant()}");

        // Fire-and-forget; the cycle catches its own exceptions so nothing goes unobserved.
        _ = RunCycleAsync(cts, timeout);
    }

    private async Task RunCycleAsync(CancellationTokenSource cts, TimeSpan timeout)
    {
        try
        {
            // Cancellation and disposal of the token source both end here without hiding.
            await Task.Delay(timeout, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            return;
        }

        if (Volatile.Read(ref _disposed) != 0) return;

        // The caller is responsible for clearing subtitle text. The only
        // thing we check is that this cycle is still the active one — if a
        // newer activity swapped the cts, this cycle is stale and must not fire.
        if (!ReferenceEquals(Interlocked.CompareExchange(ref _cycleCts, null, cts), cts))
            return;

        // Measured from the last accepted mark, so it is roughly the armed timeout plus scheduling
        // delay.
        var inactive = (DateTime.UtcNow - _lastActivityUtc).TotalMilliseconds;
        _logger?.Invoke($"[speech-ui] overlay fadeout start reason=silence inactiveMs={(long)inactive}");
        // onHide runs on a thread-pool thread; callers touching UI must marshal themselves.
        try { _onHide("silence"); }
        catch { }
        _logger?.Invoke($"[speech-ui] overlay hidden reason=silence inactiveMs={(long)inactive}");
    }

    /// <summary>
    /// Immediately cancel any pending hide and invoke onHide synchronously.
    /// Used for explicit dismissals (Escape, Balloon.Hidden, viewport loss).
    /// </summary>
    public void HideImmediately(string reason)
    {
        // The pending cycle is cleared even after disposal, but onHide is then skipped.
        var prev = Interlocked.Exchange(ref _cycleCts, null);
        try { prev?.Cancel(); prev?.Dispose(); } catch { }
        if (Volatile.Read(ref _disposed) != 0) return;
        _logger?.Invoke($"[speech-ui] overlay hidden reason={reason} inactiveMs=0");
        try { _onHide(reason); }
        catch { }
    }

    /// <summary>Is a hide cycle currently pending?</summary>
    public bool IsHideScheduled =>
        Interlocked.CompareExchange(ref _cycleCts, null, null) != null;

    public void Dispose()
    {
        // Only the first Dispose cancels; later calls and later marks do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        var prev = Interlocked.Exchange(ref _cycleCts, null);
        try { prev?.Cancel(); prev?.Dispose(); } catch { }
    }
}
