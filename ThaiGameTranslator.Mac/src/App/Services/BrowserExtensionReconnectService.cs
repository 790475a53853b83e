using System;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.App.Services
{
    /// <summary>
    /// Polling reconnect loop for the Chrome extension bridge. It tries a probe every
    /// <see cref="DefaultInterval"/> ms; once the state service reports a connection
    /// (polled in the loop, or via its <c>StateChanged</c> event reaching
    /// <see cref="BrowserExtensionState.Connected"/>), the loop cancels its token and exits.
    /// </summary>
    /// <remarks>
    /// Designed to:
    /// <list type="bullet">
    /// <item>
    ///   <description>
    ///   Stop the moment Chrome actually re-talks (immediate reconnect). The state service's
    ///   <c>IsConnected</c> flag is treated as the truth source; the loop keeps probing only
    ///   while it returns <c>false</c>.
    ///   </description>
    /// </item>
    /// <item>
    ///   <description>
    ///   Be dispose-safe and re-startable. The same service instance can be started
    ///   repeatedly; a new loop only begins once the previous one has finished.
    ///   </description>
    /// </item>
    /// <item>
    ///   <description>
    ///   Restart itself on any state change other than Connected and InstalledNotConnected
    ///   while no loop is running.
    ///   </description>
    /// </item>
    /// </list>
    /// </remarks>
    public sealed class BrowserExtensionReconnectService : IDisposable
    {
        // Tuned to be just frequent enough that the user sees "connected" within ~2-3 s
        // of Chrome coming back, while quiet enough that log noise from the loop does not
        // exceed ~30 lines / minute during a normal disconnect.
        private static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(2000);

        private readonly BrowserExtensionConnectionStateService _state;
        private readonly Func<CancellationToken, Task>? _check;
        private readonly Action<string>? _logger;
        private readonly bool _showDebugLogs;
        private readonly TimeSpan _interval;

        private readonly object _lock = new object();
        private CancellationTokenSource? _cts;
        private Task? _loopTask;
        private bool _disposed;

        // ---- connect-diagnostics fields ---------------------------------------------
        private int _failedAttemptCount;
        /// <summary>
        /// MinValue means no loop has started yet; GraceElapsedMs reports 0 until then.
        /// </summary>
        private DateTime _loopStartedUtc = DateTime.MinValue;

        public int FailedAttemptCount
        {
            get { lock (_lock) { return _failedAttemptCount; } }
        }

        /// <summary>Elapsed milliseconds measured from the moment the reconnect loop last started.</summary>
        public long GraceElapsedMs
        {
            get
            {
                lock (_lock)
                {
                    if (_loopStartedUtc == DateTime.MinValue) { return 0; }
                    // Clamped at zero so a backwards clock change cannot produce a negative
                    // elapsed time.
                    return (long)Math.Max(0.0, (DateTime.UtcNow - _loopStartedUtc).TotalMilliseconds);
                }
            }
        }

        /// <param name="state">The shared connection state service. The loop reads it.</param>
        /// <param name="check">
        /// Awaitable probe, e.g. <c>bridge.CheckConnectionAsync</c> or a fast nudge. Receives a
        /// cancellation token. May be null; in that case the loop only re-reads the state.
        /// </param>
        /// <param name="logger">Optional line sink; called only when debug logging is enabled.</param>
        /// <param name="showDebugLogs">When false, the loop produces no log output (rails).</param>
        /// <param name="interval">Optional override for the gap between probes.</param>
        public BrowserExtensionReconnectService(
            BrowserExtensionConnectionStateService state,
            Func<CancellationToken, Task>? check = null,
            Action<string>? logger = null,
            bool showDebugLogs = true,
            TimeSpan? interval = null)
        {
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _check = check;
            _logger = logger;
            _showDebugLogs = showDebugLogs;
            _interval = interval ?? DefaultInterval;
            // Subscribed for the life of the instance; only Dispose unsubscribes.
            _state.StateChanged += OnStateChanged;
        }

        /// <summary>True after <see cref="EnsureStarted"/> while the loop has not yet stopped.</summary>
        public bool IsRunning
        {
            get
            {
                lock (_lock)
                {
                    var t = _loopTask;
                    return t != null && !t.IsCompleted;
                }
            }
        }

        /// <summary>
        /// Start the reconnect loop. No-op when the extension is already connected,
        /// when a loop is already running, or when the service has been disposed.
        /// The failed-attempt count is reset only while the extension has never connected.
        /// </summary>
        public void EnsureStarted()
        {
            lock (_lock)
            {
                if (_disposed) { return; }
                var existing = _loopTask;
                // A finished task does not block a restart, so the same instance can run a new
                // loop after a previous one exits.
                if (existing != null && !existing.IsCompleted) { return; }
                if (_state.IsConnected) { return; }
                _loopStartedUtc = DateTime.UtcNow;
                // After a first successful connection the failed count carries over across
                // restarts, so diagnostics show the total number of attempts since the drop.
                if (!_state.HasEverConnected)
                {
                    _failedAttemptCount = 0;
                }
                var cts = new CancellationTokenSource();
                _cts = cts;
                var token = cts.Token;
                // The token goes into Task.Run too, so a Stop before the task is scheduled means
                // it never runs.
                _loopTask = Task.Run(() => RunAsync(token), token);
                DebugLog(
                    $"[extension-reconnect] loop started intervalMs={(int)_interval.TotalMilliseconds}");
            }
        }

        /// <summary>Cancel and await any running loop.</summary>
        public void Stop(string reason)
        {
            CancellationTokenSource? cts;
            Task? task;
            lock (_lock)
            {
                cts = _cts;
                task = _loopTask;
                // Fields are cleared under the lock, but cancel and wait happen outside it,
                // because the loop's own logging takes the same lock through FailedAttemptCount
                // and GraceElapsedMs.
                _cts = null;
                _loopTask = null;
            }
            if (cts == null) { return; }
            try { cts.Cancel(); } catch { /* ignore */ }
            try { cts.Dispose(); } catch { /* ignore */ }
            // The wait is bounded at 500 ms, so a hung probe cannot block the caller indefinitely;
            // the loop may still be unwinding after Stop returns.
            try { task?.Wait(TimeSpan.FromMilliseconds(500)); } catch { /* ignore */ }
            DebugLog("[extension-reconnect] loop stopped reason=" + reason);
        }

        public void Dispose()
        {
            if (_disposed) { return; }
            // This flag is set before Stop, so an EnsureStarted raised by a late StateChanged
            // event returns without starting a loop.
            _disposed = true;
            try { _state.StateChanged -= OnStateChanged; } catch { /* ignore */ }
            Stop("dispose");
        }

        private async Task RunAsync(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    if (_check != null)
                    {
                        try
                        {
                            await _check(ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { break; }
                        catch (Exception ex)
                        {
                            DebugLog("[extension-reconnect] check threw " + ex.GetType().Name + ": " + ex.Message);
                        }
                    }
                    else
                    {
                        // No probe delegate supplied (e.g. in tests). The state service may still
                        // have its own decay tick cleaning things up; we just re-read.
                        try { _state.DecayIfStale(); } catch { /* ignore */ }
                    }

                    var snapA = _state.Current;

                    // IsConnected is checked after the probe so a probe that reconnects ends the
                    // loop without waiting one more interval.
                    if (_state.IsConnected)
                    {
                        DebugLog(
                            $"[extension-reconnect] check attempt state={snapA.State} reason={snapA.Reason} " +
                            $"failed_attempt_count={FailedAttemptCount} grace_elapsed_ms={GraceElapsedMs} " +
                            $"hasEverConnectedExtension={(_state.HasEverConnected ? "true" : "false")}");
                        DebugLog("[extension-reconnect] connected; stopping loop");
                        bool stillConnected;
                        CancellationTokenSource? ownCts = null;
                        // The fields are released inline, and only while they still belong to this
                        // loop, so a later loop started by a new drop is never cancelled from here.
                        lock (_lock)
                        {
                            stillConnected = _state.IsConnected;
                            if (stillConnected)
                            {
                                _failedAttemptCount = 0;
                                if (_cts != null && _cts.Token == ct)
                                {
                                    ownCts = _cts;
                                    _cts = null;
                                    _loopTask = null;
                                }
                            }
                        }
                        if (stillConnected)
                        {
                            try { ownCts?.Dispose(); } catch { /* ignore */ }
                            if (ownCts != null) { DebugLog("[extension-reconnect] loop stopped reason=connected"); }
                            break;
                        }
                    }

                    int failedCount;
                    // The count only grows on attempts that end not connected; a probe that throws
                    // still counts as a failed attempt.
                    lock (_lock) { failedCount = ++_failedAttemptCount; }
                    DebugLog(
                        $"[extension-reconnect] check attempt state={snapA.State} reason={snapA.Reason} " +
                        $"failed_attempt_count={failedCount} grace_elapsed_ms={GraceElapsedMs} " +
                        $"hasEverConnectedExtension={(_state.HasEverConnected ? "true" : "false")}");

                    // The delay observes the token, so Stop ends the wait at once instead of after
                    // up to one interval.
                    try { await Task.Delay(_interval, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
            catch (OperationCanceledException) { /* ignore */ }
        }

        private void OnStateChanged(BrowserExtensionConnectionSnapshot snap)
        {
            // Stop the loop the moment any other task observed a connect.
            if (snap.State == BrowserExtensionState.Connected)
            {
                if (IsRunning)
                {
                    DebugLog("[extension-reconnect] connected; stopping loop");
                    // Stop runs synchronously here on the thread that raised the event, and that
                    // thread blocks for up to 500 ms while the loop unwinds.
                    Stop("state_changed_connected");
                }
                return;
            }
            // A service that has never connected does not start retrying on its own; the first
            // loop must come from an explicit EnsureStarted.
            if (snap.State == BrowserExtensionState.InstalledNotConnected)
            {
                return;
            }
            // Any other state: make sure the loop is running.
            if (!IsRunning)
            {
                DebugLog("[extension-reconnect] stale connection; restarting loop reason=" + snap.Reason);
                // EnsureStarted still returns early when the service is disposed or already
                // connected.
                EnsureStarted();
            }
        }

        private void DebugLog(string line)
        {
            if (!_showDebugLogs) { return; }
            // Both the per-instance switch and the global Basic category must be on before the
            // logger is called.
            if (!DebugLogConfig.Default.IsEnabled(LogCategory.Basic)) { return; }
            _logger?.Invoke(line);
        }
    }
}
