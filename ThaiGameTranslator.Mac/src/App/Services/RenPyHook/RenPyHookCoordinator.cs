using System.Text.RegularExpressions;

namespace ThaiGameTranslator.App.Services.RenPyHook;

/// <summary>
/// Main-process coordinator binding the Ren'Py hook installer
/// and listener service. Lifecycle:
///
///   1. <see cref="Start"/> — start listener, install hook file with the
///      handshake token + listener port baked in.
///   2. Listener fires <see cref="RenPyHookListenerService.TextCaptured"/>
///      for dialogue (immediate emit) and screen_text/menu_choice
///      (move into 600 ms merge buffer).
///   3. Coordinator task collects fragments and emits the merged
///      <see cref="HookText"/> on timer expiry.
///   4. <see cref="Stop"/> — disables listener, ignores future posts.
///   5. <see cref="Uninstall"/> — removes hook file.
///
/// Idempotent: calling Start twice is a no-op; Stop before Start is a
/// no-op. All side effects are explicit and best-effort — install or
/// listener failures must never crash the main app.
/// </summary>
public sealed class RenPyHookCoordinator : IDisposable
{
    /// <summary>
    /// v3.4.3 hardening — a fresh hook text must arrive within
    /// `FreshWindowMs` of now for the coordinator to consider it captured.
    /// Anything older is media-sync drift or other Ren'Py traffic from a
    /// previous game session and must be skipped by the worker bridge's
    /// Ren'Py path.
    /// </summary>
    public const int FreshWindowMs = 1500;

    /// <summary>
    /// GameTextWorkerBridge sends
    /// <c>restart { useOcr: false }</c> at startup grace expiry, before the
    /// first hook line lands, so it cannot rely on the normal
    /// <see cref="FreshWindowMs"/> rule. Extend freshness to the first capture
    /// until this deadline when the listener process starts for that path.
    /// </summary>
    public const int StartupGraceMs = 8000;

    /// <summary>
    /// Ren'Py fires <c>renpy.say</c> once per character when typewriter
    /// is on, and once per string when typewriter is off. 600 ms is the
    /// design doc's first-pass value: long enough to merge a typical
    /// multi-character screen_text fragment run, short enough that
    /// dialogue lag stays imperceptible.
    /// </summary>
    public const int MergeWindowMs = 600;

    /// <summary>
    /// Guards the merge buffer and the flush token. Every read or swap of _buffer and _flushCts
    /// happens under this lock, because captures arrive on listener threads while flushes run on
    /// pool threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<RenPyHookListenerService.CapturedText> _buffer = new();
    private readonly Action<string>? _logger;
    private readonly RenPyHookListenerService _listener;
    private CancellationTokenSource? _flushCts;
    /// <summary>
    /// Holds Environment.TickCount64 values rather than wall-clock times. Zero means nothing has
    /// arrived yet. It is read and written through Interlocked so that 64-bit access stays atomic
    /// across threads.
    /// </summary>
    private long _lastTextAtMs;
    /// <summary>
    /// Holds the TickCount64 deadline set by BumpFreshnessForStartupGrace. Zero means grace was
    /// never armed.
    /// </summary>
    private long _startupGraceUntilMs;
    private bool _started;
    /// <summary>
    /// These two fields throttle IsTransportRetrying to one log read per second. They are touched
    /// without the lock, so two concurrent callers may both run the probe.
    /// </summary>
    private long _transportProbeAtMs;
    private bool _transportProbeCached;

    public RenPyHookCoordinator(Action<string>? logger = null)
    {
        _logger = logger;
        _listener = new RenPyHookListenerService(logger);
        // The handler is detached again in Dispose before the listener is stopped, so a late
        // capture cannot reach a disposed coordinator.
        _listener.TextCaptured += OnListenerText;
    }

    /// <summary>Emitted when a merged candidate is ready for translation.</summary>
    public event EventHandler<HookText>? OnTextReady;

    /// <summary>Listener port (0 if not running). Useful for diagnostics.</summary>
    public int Port => _listener.Port;

    /// <summary>Session token currently expected on every accepted POST.</summary>
    public string Token => _listener.Token;

    /// <summary>Whether the listener is currently accepting POSTs.</summary>
    public bool IsRunning => _listener.IsRunning;

    /// <summary>Path to the installed hook file, or null if not installed.</summary>
    public string? InstalledHookPath { get; private set; }

    /// <summary>Game folder the hook is installed into, or null.</summary>
    public string? GameFolder { get; private set; }

    /// <summary>
    /// 2.6.7 Ren'Py pipeline integrity — did the hook reach us at all?
    /// Set by the listener service the instant the first <c>heartbeat</c>
    /// arrives. False on a PROCESS_LOADED session means hook install
    /// failed or Ren'Py never executed our init.
    /// </summary>
    public bool IsHeartbeatReceived => _listener.IsHeartbeatReceived;

    /// <summary>
    /// 2.6.7 — UTC ms of the most recent heartbeat; 0 when none received.
    /// </summary>
    public long LastHeartbeatAtMs => _listener.LastHeartbeatAtMs;

    /// <summary>Last reason <see cref="ShouldBlockOcrFallback"/> returned true, or null.</summary>
    public string? LastBlockReason { get; private set; }

    /// <summary>
    /// v6.0 — true after the hook was rewritten in a way the
    /// running game process won't pick up (a <c>renpy_hook</c> worker
    /// command, or a script version change detected at <see cref="Start"/>).
    /// The listener stays alive and accepts heartbeats, but text posts keep
    /// coming from the OLD in-memory script until the game restarts. This
    /// flag lets the UI surface the Restart prompt without re-running game
    /// detection.
    /// </summary>
    public bool RestartRequired { get; private set; }

    /// <summary>
    /// Set by the user when they click "Reload hook and restart game".
    /// Causes <see cref="ShouldBlockOcrFallback"/> to return false, allowing
    /// OCR to be used temporarily in place of Ren'Py capture.
    /// </summary>
    public bool UseOcrTemporarilyOverride { get; set; }

    /// <summary>
    /// Mark the coordinator as needing a game restart. Surfaces the prompt
    /// dialog the next time the bridge tries to capture; the bridge polls
    /// <see cref="ShouldBlockOcrFallback"/> to decide whether to suppress
    /// capture.
    /// </summary>
    public void MarkRestartRequired(string reason)
    {
        RestartRequired = true;
        _logger?.Invoke($"[renpy-hook] restart_required reason={reason}");
    }

    /// <summary>
    /// Clear the restart-required flag. Callers are the launcher (after it
    /// has spawned a fresh game) or the Restart-confirmation click in the
    /// prompt dialog. Logs at info-tier so the audit timeline shows
    /// exactly when the prompt's premise stopped holding.
    /// </summary>
    public void ClearRestartRequired(string reason)
    {
        // Returning early when the flag is already clear keeps repeated calls from writing
        // duplicate log lines.
        if (!RestartRequired) return;
        RestartRequired = false;
        // This drops a stale "restart_required" reason. ShouldBlockOcrFallback sets a new reason
        // on its next call.
        LastBlockReason = null;
        _logger?.Invoke(
            $"[renpy-hook] restart_requirement_cleared reason={reason} " +
            $"gameStartedAfterHookInstall=True");
        _logger?.Invoke("[renpy-hook] waiting_for_heartbeat");
    }

    /// <summary>
    /// Should the OCR fallback in the worker bridge be suppressed right now?
    /// Returns false while <see cref="UseOcrTemporarilyOverride"/> is set.
    /// Otherwise returns true when a heartbeat has been received, when
    /// <see cref="RestartRequired"/> is set, or when the hook's runtime log
    /// shows its transport retrying.
    /// </summary>
    public bool ShouldBlockOcrFallback()
    {
        // The checks run in priority order. The user override wins over everything, so OCR stays
        // allowed even while a heartbeat is live or a restart is pending. LastBlockReason always
        // reflects the branch that decided the result.
        if (UseOcrTemporarilyOverride)
        {
            LastBlockReason = null;
            return false;
        }
        if (IsHeartbeatReceived)
        {
            LastBlockReason = "renpy_hook_active";
            return true;
        }
        // Keep OCR disabled while a game restart is pending.
        if (RestartRequired)
        {
            LastBlockReason = "renpy_hook_restart_required";
            return true;
        }
        // This check runs last and is the only one that touches the disk, so the cheaper flag
        // checks short-circuit it.
        if (IsTransportRetrying())
        {
            LastBlockReason = "renpy_hook_transport_retrying";
            return true;
        }
        LastBlockReason = null;
        return false;
    }

    /// <summary>
    /// R1 Ren'Py A/V — log tail probe (throttled to 1 s). Detects runtime
    /// signals that indicate the hook is alive but its transport is wedged:
    /// a recent <c>heartbeat_failed</c>, <c>heartbeat_retry_scheduled</c>,
    /// <c>post_failed</c> or <c>queue_event</c> entry is treated as
    /// OCR-blocking.
    /// </summary>
    private bool IsTransportRetrying()
    {
        var folder = GameFolder;
        // Before Start records a folder there is no log to read, so the answer is "not retrying".
        if (string.IsNullOrEmpty(folder)) return false;
        var now = Environment.TickCount64;
        // Calls less than 1000 ms apart reuse the last answer. For example, a probe at t=5000
        // serves every call until t=5999.
        if (now - _transportProbeAtMs < 1000)
        {
            return _transportProbeCached;
        }
        // The timestamp is stamped before the read. A failing or slow read therefore still counts
        // as a probe and is not retried on every call.
        _transportProbeAtMs = now;
        try
        {
            var tail = RenPyHookInstaller.TailRuntimeLog(folder, 30);
            var sawRetry = false;
            foreach (var line in tail)
            {
                // Any one of these markers within the last 30 lines is enough. Ordinal matching
                // keeps the search case-sensitive.
                if (line.IndexOf("heartbeat_failed", StringComparison.Ordinal) >= 0
                    || line.IndexOf("heartbeat_retry_scheduled", StringComparison.Ordinal) >= 0
                    || line.IndexOf("post_failed", StringComparison.Ordinal) >= 0
                    || line.IndexOf("queue_event", StringComparison.Ordinal) >= 0)
                {
                    sawRetry = true;
                    break;
                }
            }
            _transportProbeCached = sawRetry;
        }
        catch
        {
            // A failed read counts as "not retrying", so a broken log can never keep OCR blocked
            // by itself.
            _transportProbeCached = false;
        }
        return _transportProbeCached;
    }

    /// <summary>
    /// Minimal listener self-test. Issues an unauthenticated
    /// GET /hook/ping against our own loopback port and checks the listener
    /// responds with a success status. This only verifies listener liveness.
    /// </summary>
    public async Task<bool> SelfTestAsync()
    {
        if (!IsRunning)
        {
            _logger?.Invoke($"[renpy-hook-debug] listenerSelfTest port={Port} result=fail_not_running");
            return false;
        }
        try
        {
            using var client = new System.Net.Http.HttpClient
            {
                Timeout = TimeSpan.FromMilliseconds(500),
            };
            var url = $"http://127.0.0.1:{Port}/hook/ping";
            using var rsp = await client.GetAsync(url).ConfigureAwait(false);
            var ok = rsp.IsSuccessStatusCode;
            _logger?.Invoke(
                $"[renpy-hook-debug] listenerSelfTest port={Port} " +
                $"result={(ok ? "ok" : "fail_status_" + (int)rsp.StatusCode)}");
            return ok;
        }
        catch (Exception ex)
        {
            _logger?.Invoke(
                $"[renpy-hook-debug] listenerSelfTest port={Port} " +
                $"result=fail_{ex.GetType().Name} message={ex.Message}");
            return false;
        }
    }

    /// <summary>Start listener + install hook. Idempotent.</summary>
    public bool Start(string gameFolder)
    {
        // A second Start while running returns true without touching the listener, the hook file
        // or the folder, even if gameFolder differs.
        if (_started) return true;
        try
        {
            // Look up the last persisted session before start so we can
            // try to reuse its port/token.
            var previousSession = RenPyHookSessionStore.Load(gameFolder);
            _logger?.Invoke(
                $"[renpy-hook] listener_prestart reason=renpy_candidate_detected " +
                $"preferredPort={(previousSession != null ? previousSession.Port.ToString() : "(none)")}");
            // Reusing the previous port and token lets a game that is still running the old
            // in-memory hook keep reaching the listener. The listener reports whether that reuse
            // succeeded.
            var (port, token, reused) = _listener.Start(
                preferredPort: previousSession?.Port,
                preferredToken: previousSession?.Token);

            var result = RenPyHookInstaller.Install(gameFolder, port, token);
            if (!result.Ok)
            {
                _logger?.Invoke($"[renpy-hook] install_failed gameFolder={gameFolder} reason={result.Reason}");
                // If the install fails, the listener is stopped so it is not left running with no
                // hook pointing at it.
                _listener.Stop();
                return false;
            }
            // Drift is only detected against a previous session. On a first install there is
            // nothing to compare, so no restart is required.
            var scriptVersionChanged = previousSession is not null
                && !string.Equals(
                    previousSession.ScriptVersion,
                    RenPyHookInstaller.ScriptVersion,
                    StringComparison.Ordinal);
            var session = new RenPyHookSessionStore.SessionRecord
            {
                Port = port,
                Token = token,
                InstalledAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ScriptVersion = RenPyHookInstaller.ScriptVersion,
            };
            // The new session is saved before the version comparison is acted on. This makes the
            // next Start reuse this port and token and compare against the new version.
            RenPyHookSessionStore.Save(gameFolder, session);
            if (scriptVersionChanged)
            {
                _logger?.Invoke(
                    $"[renpy-hook] script_version_drift previous={previousSession?.ScriptVersion} "
                    + $"current={RenPyHookInstaller.ScriptVersion} — restart required");
                RestartRequired = true;
            }
            InstalledHookPath = result.HookPath;
            GameFolder = gameFolder;
            // The flag is set only after every step has succeeded. Any exception leaves _started
            // false, so a later Start retries from scratch.
            _started = true;
            _logger?.Invoke($"[renpy-hook] install_success path={result.HookPath} reusedSession={reused}");
            _logger?.Invoke(
                $"[renpy-hook] waiting_for_game_text timeoutMs={FreshWindowMs}");
            _logger?.Invoke($"[game-text-source] selected=renpy_hook priority=1 reason=renpy_detected");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[renpy-hook] start_failed {ex.GetType().Name}: {ex.Message}");
            try { _listener.Stop(); } catch { /* ignore */ }
            return false;
        }
    }

    /// <summary>Stop accepting POSTs. Safe to call when not started.</summary>
    public void Stop()
    {
        if (!_started) return;
        // The flag is cleared first so that a second Stop returns early. A text already being
        // dispatched may still emit.
        _started = false;
        try
        {
            CancellationTokenSource? oldCts;
            lock (_gate)
            {
                // The flush token is swapped out under the lock and cancelled outside it. A flush
                // already past its delay cannot re-emit cleared fragments, because it finds an
                // empty buffer and returns.
                oldCts = _flushCts;
                _flushCts = null;
                _buffer.Clear();
            }
            try { oldCts?.Cancel(); oldCts?.Dispose(); } catch { /* ignore */ }
            _listener.Stop();
            _logger?.Invoke("[renpy-hook] stop listener=True bufferCleared=True");
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[renpy-hook] stop_failed {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Remove the hook file from the active game folder. Called from the
    /// Settings → Game Text → "Remove hook" button. Returns
    /// <c>no_active_install</c> when no game folder has been set by a
    /// prior <see cref="Start"/>.
    /// </summary>
    public RenPyHookInstaller.InstallResult Uninstall()
    {
        var folder = GameFolder;
        if (string.IsNullOrEmpty(folder))
        {
            // Nothing is deleted here. Without a prior Start the coordinator does not know which
            // folder to clean.
            return new RenPyHookInstaller.InstallResult(false, string.Empty, "no_active_install");
        }
        var result = RenPyHookInstaller.Uninstall(folder);
        if (result.Ok)
        {
            _logger?.Invoke($"[renpy-hook] uninstall_success gameFolder={folder} {result.Reason}");
        }
        else
        {
            _logger?.Invoke($"[renpy-hook] uninstall_failed gameFolder={folder} reason={result.Reason}");
        }
        return result;
    }

    public void Dispose()
    {
        _listener.TextCaptured -= OnListenerText;
        Stop();
        _listener.Dispose();
    }

    // ----------------------- v3.4.3 freshness API --------------------

    /// <summary>
    /// True when the most recent accepted hook text arrived within
    /// <see cref="FreshWindowMs"/> (or listener startup grace). Used by the
    /// worker bridge to skip stale Ren'Py traffic on game switches.
    /// </summary>
    public bool IsFresh()
    {
        var now = Environment.TickCount64;
        var last = System.Threading.Interlocked.Read(ref _lastTextAtMs);
        // The window is inclusive. A text seen at t=10000 is fresh through t=11500 and stale at
        // t=11501.
        var texts = last > 0 && (now - last) <= FreshWindowMs;
        if (texts)
        {
            return true;
        }

        var grace = System.Threading.Interlocked.Read(ref _startupGraceUntilMs);
        // Grace is a separate fallback. It makes the coordinator fresh before any text has
        // arrived, or after the last text went stale, until the deadline passes.
        return grace > 0 && now <= grace;
    }

    /// <summary>
    /// Milliseconds since the most recent hook text was received,
    /// or <see cref="long.MaxValue"/> when none has been received. Used
    /// for log diagnostics on the skip-stale path.
    /// </summary>
    public long LastTextAgeMs()
    {
        var last = System.Threading.Interlocked.Read(ref _lastTextAtMs);
        // long.MaxValue means "never" so that any age threshold comparison treats the no-text case
        // as stale.
        return last == 0
            ? long.MaxValue
            : Environment.TickCount64 - last;
    }

    /// <summary>
    /// Treat the listener as eligible for hook captures during cold start by
    /// extending freshness independent of stale POST timestamps. Used when
    /// the worker bridge enters Ren'Py-only mode at restart={useOcr:false}.
    /// </summary>
    public void BumpFreshnessForStartupGrace()
    {
        // Calling this again replaces the deadline instead of extending it. A call at t=1000 gives
        // grace until t=9000.
        var until = Environment.TickCount64 + StartupGraceMs;
        System.Threading.Interlocked.Exchange(ref _startupGraceUntilMs, until);
        _logger?.Invoke(
            $"[renpy-hook] freshness_armed reason=startup_grace windowMs={StartupGraceMs}");
    }

    private void OnListenerText(object? sender, RenPyHookListenerService.CapturedText captured)
    {
        // Record arrival time before kind routing so the freshness
        // timestamp covers every text the hook delivers, not just
        // dialogue.
        System.Threading.Interlocked.Exchange(ref _lastTextAtMs, Environment.TickCount64);

        // Dialogue is forwarded immediately; the 600 ms merge wait would be
        // pure additive latency. screen_text / menu_* keep buffering: those
        // fire once per character with typewriter on and would spam the worker.
        if (string.Equals(captured.Kind, "dialogue", StringComparison.OrdinalIgnoreCase))
        {
            EmitReady(new HookText(
                Kind: captured.Kind,
                Speaker: captured.Speaker,
                Text: captured.Text.Trim(),
                TimestampMs: captured.TimestampMs,
                TextHash: captured.TextHash));
            return;
        }

        lock (_gate)
        {
            _buffer.Add(captured);
            // Cancel any in-flight flush so new fragments restart the window.
            try
            {
                // Each new fragment cancels the pending flush and schedules a fresh 600 ms one. A
                // steady run of fragments therefore delays emission until 600 ms after the last
                // fragment.
                _flushCts?.Cancel();
                _flushCts?.Dispose();
            }
            catch { /* ignore */ }

            var newCts = new CancellationTokenSource();
            _flushCts = newCts;
            // Fire-and-forget the delayed flush. Captured CTS guards
            // against the cancel-and-restart case opening a second flush.
            _ = Task.Run(() => ScheduleFlush(newCts.Token));
        }
    }

    private async Task ScheduleFlush(CancellationToken ct)
    {
        try
        {
            await Task.Delay(MergeWindowMs, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // This covers a cancel that lands after the delay completes but before the buffer is
        // taken.
        if (ct.IsCancellationRequested) return;

        List<RenPyHookListenerService.CapturedText> snapshot;
        lock (_gate)
        {
            // An empty buffer means Stop cleared it, or another flush already drained it.
            if (_buffer.Count == 0) return;
            snapshot = _buffer.ToList();
            _buffer.Clear();
            // The token is cleared under the lock so the next fragment starts a fresh window. The
            // finished token is not disposed here.
            _flushCts = null;
        }

        var fragments = snapshot
            .Select(c => c.Text?.Trim() ?? string.Empty)
            .Where(s => s.Length > 0)
            .ToList();
        if (fragments.Count == 0) return;

        // De-dupe consecutive identical fragments before joining. A
        // textual run like "Coming soon!" "Coming soon!" "Coming soon!"
        // (caused by listener-side resends or duplicate emissions) would
        // otherwise read as a repeated run when joined raw.
        var deduped = new List<string>(fragments.Count);
        string? previous = null;
        foreach (var f in fragments)
        {
            // Only adjacent repeats collapse. For example, "A","A","B","A" becomes "A B A".
            if (f != previous)
            {
                deduped.Add(f);
                previous = f;
            }
        }

        var joined = string.Join(" ", deduped);
        // This collapses internal whitespace runs, so "Hi\n  there" becomes "Hi there".
        joined = Regex.Replace(joined, @"\s+", " ").Trim();
        if (joined.Length == 0) return;

        _logger?.Invoke(
            $"[renpy-hook] merge fragments={snapshot.Count} unique={deduped.Count} textLen={joined.Length}");

        // The merged text takes its speaker, timestamp and hash from the first fragment, including
        // fragments that were later dropped as blank. The hash therefore does not describe the
        // joined text.
        var lead = snapshot[0];
        EmitReady(new HookText(
            Kind: "screen_text",
            Speaker: lead.Speaker,
            Text: joined,
            TimestampMs: lead.TimestampMs,
            TextHash: lead.TextHash));
    }

    private void EmitReady(HookText t)
    {
        try
        {
            // A throwing subscriber is logged and swallowed, because this runs on listener and
            // pool threads where an unhandled exception would crash the app.
            OnTextReady?.Invoke(this, t);
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[renpy-hook] ready_subscriber_threw {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Merged candidate ready for the translation pipeline. <see cref="Kind"/>
    /// is "dialogue" for the immediate path (no merging) and "screen_text"
    /// for buffered fragments.
    /// </summary>
    public sealed record HookText(
        string Kind,
        string Speaker,
        string Text,
        long TimestampMs,
        string? TextHash = null);
}
