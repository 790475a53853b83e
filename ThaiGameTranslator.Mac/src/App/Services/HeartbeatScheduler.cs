using System;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Background ticker that pings POST /device/heartbeat every interval (5 minutes by default).
/// A tick is skipped when <see cref="NoteActivity"/> has been called within the last interval.
/// </summary>
public sealed class HeartbeatScheduler : IDisposable
{
    private readonly LicenseService _license;
    private readonly AppLogger? _logger;
    private readonly TimeSpan _interval;
    private Timer? _timer;
    private volatile bool _running;
    private int _ticking;          // re-entrancy guard
    private DateTime _lastActivityUtc = DateTime.MinValue;

    public HeartbeatScheduler(LicenseService license, AppLogger? logger = null, TimeSpan? interval = null)
    {
        _license = license;
        _logger = logger;
        // Defaults to 5 minutes. The same value is the timer period and the idle threshold in
        // OnTick.
        _interval = interval ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>Mark the app as "active right now". Cheap; safe to call on every keystroke.</summary>
    public void NoteActivity() => _lastActivityUtc = DateTime.UtcNow;

    public void Start()
    {
        // A second Start while running is a no-op, so only one timer exists at a time.
        if (_running) return;
        _running = true;
        // The first tick fires after one full interval, not immediately.
        _timer = new Timer(OnTick, null, _interval, _interval);
        _logger?.Info($"Heartbeat scheduler started: interval={_interval}");
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        // Disposing the timer does not wait for a tick already in flight. The _running check in
        // OnTick makes any later callback return at once.
        try { _timer?.Dispose(); } catch { }
        _timer = null;
        _logger?.Info("Heartbeat scheduler stopped");
    }

    public void Dispose() => Stop();

    /// <summary>
    /// This is async void, so an exception escaping it would be unobserved on the thread pool. That
    /// is why the await is wrapped in a catch-all.
    /// </summary>
    private async void OnTick(object? state)
    {
        if (!_running) return;

        // _lastActivityUtc starts at DateTime.MinValue, so the first tick always pings unless
        // activity was noted. For example, with a 5-minute interval and activity 3 minutes ago,
        // this tick is skipped.
        var idleFor = DateTime.UtcNow - _lastActivityUtc;
        if (idleFor < _interval) return;   // activity noted within the last interval — skip this ping

        // Re-entrancy guard: if a previous tick is still inflight, drop this one.
        if (Interlocked.CompareExchange(ref _ticking, 1, 0) != 0) return;
        try
        {
            await _license.HeartbeatAsync().ConfigureAwait(false);
        }
        catch
        {
            // HeartbeatAsync already swallows known errors.
        }
        finally
        {
            // The flag is reset in finally, so a failed ping never blocks later ticks.
            Interlocked.Exchange(ref _ticking, 0);
        }
    }
}
