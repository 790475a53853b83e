using Avalonia.Threading;

namespace ThaiGameTranslator.Mac.Services.Shell;

/// <summary>
/// A shell-wide process activity holder plus the lane policy that decides when to
/// request (and, just as importantly, release) it.
///
/// While any lane is busy the shell holds an <c>NSProcessInfo</c> activity so it is
/// not App-Napped; realtime lanes additionally get the latency-critical bit. The
/// held options always allow idle system sleep.
/// </summary>
public sealed class ShellActivityGuard : IDisposable
{
    /// <summary>
    /// Lanes that genuinely run (or are awaited) while the player does nothing else:
    /// capture -> OCR -> translate -> overlay, the Ctrl+M voice loop, the overlay's
    /// own screen-reader loop, and both Extension text feeds. Background maintenance
    /// (updates, downloads, version checks, glossary fetch, gallery loading, app
    /// stores) deliberately does not count as realtime.
    /// </summary>
    public static readonly IReadOnlySet<string> RealtimeLanes = new HashSet<string>(StringComparer.Ordinal)
    {
        "capture",
        "voice",
        "screen-reader",
        "hook-text",
        "extension-page",
    };

    private readonly Func<IReadOnlyList<string>> _busyLanes;
    private readonly Action<string> _log;
    private readonly Func<ulong, string, MacProcessActivity?> _begin;
    private readonly DispatcherTimer _timer;
    private MacProcessActivity? _activity;
    private bool _disposed;
    private string _heldFor = string.Empty;

    /// <param name="busyLanes">Polled on the UI thread; returns the labels of every
    /// lane currently busy (empty = no hold). Throwing means "cannot tell,
    /// keep the current state" — never "release".</param>
    /// <param name="begin">Activity factory; the default is
    /// <see cref="MacProcessActivity.Begin"/>. Injectable so the headless suite can
    /// drive the state machine without calling AppKit.</param>
    public ShellActivityGuard(
        Func<IReadOnlyList<string>> busyLanes,
        Action<string> log,
        Func<ulong, string, MacProcessActivity?>? begin = null,
        TimeSpan? interval = null)
    {
        _busyLanes = busyLanes;
        _log = log;
        // The default factory forwards the same log so failures to begin an activity appear
        // alongside the guard's own messages.
        _begin = begin ?? ((options, reason) => MacProcessActivity.Begin(options, reason, log));
        // One second by default, so the hold is released soon after the lanes go quiet.
        _timer = new DispatcherTimer { Interval = interval ?? TimeSpan.FromSeconds(1) };
        // DispatcherTimer ticks on the UI thread, so polling never takes the posting path in
        // Evaluate.
        _timer.Tick += (_, _) => Evaluate("poll");
    }

    /// <summary>True while a process-info activity is currently held.</summary>
    public bool Held => _activity is not null;

    /// <summary>The held lane set ("+"-joined labels), or empty when released.</summary>
    public string HeldFor => _heldFor;

    /// <summary>Options value of the held activity; 0 when released.</summary>
    public ulong HeldOptions => _activity?.Options ?? 0UL;

    public int Begins { get; private set; }
    public int Ends { get; private set; }

    public void Start()
    {
        if (_disposed) return;
        _timer.Start();
        Evaluate("start");
    }

    /// <summary>
    /// Re-evaluate the lane set now (also called on every snip/voice state change so
    /// the hold reacts without waiting for the next poll), then on the timer.
    /// Calls from other threads are posted to the UI thread.
    /// </summary>
    public void Evaluate(string trigger)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Evaluate(trigger));
            return;
        }
        // Checked after dispatching, so a call posted before Dispose but run after it does
        // nothing.
        if (_disposed) return;

        IReadOnlyList<string> busy;
        try
        {
            busy = _busyLanes();
        }
        catch (Exception ex)
        {
            _log($"[mac-shell] app-nap: lane probe failed ({ex.Message}) — state kept");
            // Returning before touching _heldFor keeps any held activity. A failed probe never
            // releases.
            return;
        }

        var signature = string.Join("+", busy);
        // The signature depends on order, so the same lanes reported in a different order count as
        // a change. With unchanged options, the held activity is then reused.
        if (signature == _heldFor) return; // steady state (including steady idle)

        if (busy.Count == 0)
        {
            Release($"idle ({trigger})");
            return;
        }

        // Only the realtime subset earns the latency-critical bit — so a snip or a
        // running game keeps a full CPU share, but extract/update work never does.
        var realtime = busy.Any(RealtimeLanes.Contains);
        // 0x00FFFFFF & ~0x100000 = 0x00EFFFFF. Realtime adds 0xFF << 32, giving 0xFF00EFFFFF.
        var wanted = MacProcessActivity.UserInitiatedAllowingIdleSystemSleep |
                     (realtime ? MacProcessActivity.LatencyCritical : 0UL);

        // Re-issue (replacing the held activity) when the option set changes — e.g.
        // the latency-critical bit drops when the snip lane goes quiet.
        var current = _activity;
        // With the same options, the held activity is kept and its reason keeps the older lane
        // label.
        var next = current is not null && current.Options == wanted
            ? current
            : _begin(wanted, "CyvoVik: " + signature);

        if (next is null && current is null)
        {
            // Could not hold: remember the signature so we do not retry on
            // every tick — the next lane transition retries.
            _log($"[mac-shell] app-nap: could not hold an activity for {signature} ({trigger})");
            // This memo is cleared only by Release or a later successful hold.
            _heldFor = signature;
            return;
        }

        // A failed re-issue keeps the older activity.
        if (next is not null && !ReferenceEquals(next, current))
        {
            // The new activity is begun before the old one ends, so there is no gap without a
            // hold.
            Begins++;
            _activity = next;
            current?.Dispose();
            if (current is not null) Ends++;
        }

        _heldFor = signature;
        // _activity is non-null here because either current was held or next was just assigned.
        _log($"[mac-shell] app-nap: hold for {signature} options=0x{_activity!.Options:X} " +
             $"({(realtime ? "user-initiated + latency-critical" : "user-initiated")}, idle sleep allowed) trigger={trigger}");
    }

    private void Release(string why)
    {
        // Clearing the signature even without an activity resets the failure memo, so the next
        // busy state retries.
        _heldFor = string.Empty;
        if (_activity is null) return;
        _activity.Dispose();
        _activity = null;
        Ends++;
        _log($"[mac-shell] app-nap: release — {why}");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        Release("shell closed");
    }
}
