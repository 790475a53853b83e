using System;
using System.Text.Json;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Start-to-withdraw watchdog. A voice translation session arms this when it
/// boots; any failure here trips an ordered withdraw and surfaces a status
/// sentence for the status card.
///
/// Invariant: this watchdog ends exactly one of three ways — the translation
/// connects (<see cref="NoteConnected"/>), a Retry/a sign-out disarms it
/// (<see cref="Dispose"/>), or it expires (<see cref="Expired"/>) and the
/// session withdraws. There is no timeout that merely logs; every timeout ENDS.
/// </summary>
public sealed class VoiceConnectWatchdog : IDisposable {
    private const int TimerPeriod = 500;

    private readonly object _gate = new object();
    private readonly Func<DateTime> _now;
    private readonly Func<bool> _isCachePlayback;
    private System.Threading.Timer? _timer;
    private DateTime _armedAt;
    private DateTime? _connectingAt;
    private DateTime? _connectedAt;
    private DateTime? _openSince;
    private bool _openHealthy;
    private bool _openAwaitsBridge;
    private int _bridgeWaits;
    private int _opens;
    private int _shortDrops;
    private int _bridgeReadies;
    private DateTime? _socketLostAt;
    private DateTime? _captureLostAt;
    private bool _fired;

    /// <summary>
    /// One-line per-session summary for the status card / stuck-page diagnostics:
    /// how many connections opened, how many dropped before becoming healthy,
    /// how many bridge_ready signals arrived and how many hello frames reported
    /// bridge_ready=false.
    /// </summary>
    public string ConnectionCounters {
        get { lock (_gate) return $"opens={_opens} short_drops={_shortDrops} bridge_ready={_bridgeReadies} hello_bridge_false={_bridgeWaits}"; }
    }

    /// <summary>A connect attempt or an open socket was seen.</summary>
    public bool ReachedSocket { get { lock (_gate) return _connectingAt is not null || _opens > 0; } }

    /// <summary>The session became healthy at least once.</summary>
    public bool EverConnected { get { lock (_gate) return _connectedAt is not null; } }

    /// <summary>
    /// Status-card sentence for a connect attempt that never came up, including
    /// a WebSocket that opened but whose backend bridge never became ready.
    /// </summary>
    public const string ConnectTimeoutStatus =
        "เชื่อมต่อระบบแปลเสียงไม่สำเร็จ — หยุดแปลเพื่อไม่ให้เสียเครดิต";

    /// <summary>
    /// Status-card sentence for a connection that was up and then died.
    /// </summary>
    public const string ConnectionLostStatus =
        "การเชื่อมต่อระบบแปลเสียงหลุด — หยุดแปลเพื่อไม่ให้เสียเครดิต";

    /// <summary>
    /// Status-card sentence for a capture that delivered no audio at all —
    /// nothing to translate, so continuing would only bill silence.
    /// </summary>
    public const string CaptureLostStatus =
        "ไมโครโฟนหยุดส่งเสียง — หยุดแปลเพื่อไม่ให้เสียเครดิต";

    /// <summary>
    /// Verbose stderr volume — raw /voice frames, status telemetry, unknown
    /// events — off the customer status surface: users must see
    /// product protocol (connected, bridge_ready, errors), not a wire dump.
    /// Connection outcomes — "connected", "bridge_ready", "WebSocket
    /// connected", error events — are NOT verbose and must never match.
    /// </summary>
    public const string RawEventLinePrefix = "BackendSpeech event: ";

    public static bool IsVerboseOnlyServiceLine(string msg) =>
        msg.StartsWith(RawEventLinePrefix, StringComparison.Ordinal)
        || msg.StartsWith("BackendSpeech event counters: ", StringComparison.Ordinal)
        || msg.StartsWith("BackendSpeech: unknown event type=", StringComparison.Ordinal);

    /// <summary>
    /// Time allowed from the first connect attempt to an open speech WebSocket.
    /// </summary>
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Time a lost socket or a silent capture may last before the session withdraws.
    /// </summary>
    public static readonly TimeSpan DefaultLostTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Time allowed from arming to the first connect attempt.
    /// </summary>
    public static readonly TimeSpan DefaultPreSocketTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// How long an open connection must survive before it counts as healthy
    /// rather than as a short reconnect.
    /// </summary>
    public static readonly TimeSpan DefaultHealthyAfterOpen = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Maximum wall time from <c>hello</c> with <c>bridge_ready=false</c> to <c>bridge_ready</c>.
    /// </summary>
    public TimeSpan BridgeReadyTimeout { get; }

    public TimeSpan ConnectTimeout { get; }
    public TimeSpan LostTimeout { get; }

    /// <summary>
    /// Bounded wait for <c>connect_realtime</c> / worker start — before any
    /// <c>connected</c> or <c>connecting</c>. A wedged worker now guarantees an
    /// actionable status card.
    /// </summary>
    public TimeSpan PreSocketTimeout { get; }

    public TimeSpan HealthyAfterOpen { get; }

    /// <summary>
    /// Fires at most once per watchdog for the session — expiry is terminal,
    /// nothing re-arms it. <c>reason</c> is a stable log token; the message is
    /// the status-card sentence.
    /// </summary>
    public event Action<string, string>? Expired;

    public VoiceConnectWatchdog(
        TimeSpan? connectTimeout,
        TimeSpan? lostTimeout,
        Func<bool>? isCachePlayback = null,
        Func<DateTime>? now = null,
        TimeSpan? preSocketTimeout = null,
        TimeSpan? healthyAfterOpen = null,
        TimeSpan? bridgeReadyTimeout = null
    ) {
        // A null, zero or negative value falls back to the default, so a caller cannot disable a
        // timeout by passing zero.
        ConnectTimeout = connectTimeout is { } c && c > TimeSpan.Zero ? c : DefaultConnectTimeout;
        LostTimeout = lostTimeout is { } l && l > TimeSpan.Zero ? l : DefaultLostTimeout;
        PreSocketTimeout = preSocketTimeout is { } p && p > TimeSpan.Zero ? p : DefaultPreSocketTimeout;
        HealthyAfterOpen = healthyAfterOpen is { } h && h > TimeSpan.Zero ? h : DefaultHealthyAfterOpen;
        // The bridge wait defaults to the connect timeout that was just resolved, so
        // ConnectTimeout must be assigned first.
        BridgeReadyTimeout = bridgeReadyTimeout is { } b && b > TimeSpan.Zero ? b : ConnectTimeout;
        _isCachePlayback = isCachePlayback ?? (() => false);
        _now = now ?? (() => DateTime.UtcNow);
        // Sets a baseline so Tick can measure the pre-socket timeout even if Arm is never called.
        _armedAt = _now();
    }

    /// <summary>
    /// (Re)starts the wall-clock from now and starts the periodic check if it
    /// is not running yet.
    /// </summary>
    public void Arm() {
        lock (_gate) {
            _armedAt = _now();
            // The timer is created once; a second Arm only moves the pre-socket clock and never
            // stacks a second timer.
            _timer ??= new System.Threading.Timer(_ => Tick(), null, TimerPeriod, TimerPeriod);
        }
    }

    /// <summary>
    /// Feeds the watchdog from the status stream. Only the genuine WebSocket
    /// attempt (<see cref="RealtimeSubtitleStatus.Connecting"/>) starts the
    /// connect clock and only the open socket (<see cref="RealtimeSubtitleStatus.ListeningForAudio"/>,
    /// <see cref="RealtimeSubtitleStatus.NoSpeechDetected"/>) counts as a connection.
    /// <see cref="RealtimeSubtitleStatus.Translating"/> marks the session healthy.
    /// </summary>
    public void NoteStatus(RealtimeSubtitleStatus status) {
        if (status == RealtimeSubtitleStatus.Connecting) {
            // Only the first attempt is recorded, so repeated Connecting statuses during
            // reconnects cannot push the connect deadline back.
            lock (_gate) _connectingAt ??= _now();
        } else if (status == RealtimeSubtitleStatus.Translating) {
            NoteHealthy();
        } else if (status == RealtimeSubtitleStatus.ListeningForAudio ||
            status == RealtimeSubtitleStatus.NoSpeechDetected) {
            NoteConnected();
        }
    }

    /// <summary>
    /// Keeps a precise bridge diagnostic out of the customer-grade status
    /// transition. These can arrive before desktop status reaches
    /// <see cref="RealtimeSubtitleStatus.Connecting"/>.
    /// </summary>
    public void NoteLog(string message) {
        if (string.IsNullOrEmpty(message)) return;

        // Every raw event line returns here, even one that is not a hello, so a dump line is never
        // mistaken for a connect or disconnect outcome below.
        if (message.StartsWith(RawEventLinePrefix, StringComparison.Ordinal)) {
            if (message.Contains("\"hello\"", StringComparison.Ordinal) &&
                TryReadHelloBridgeReady(message.AsSpan(RawEventLinePrefix.Length), out var bridgeReady)) {
                NoteHello(bridgeReady);
            }
            return;
        }

        // Checked before the connected prefixes so a bridge_ready line returns before any later
        // prefix test can claim it.
        if (message.StartsWith("BackendSpeech: bridge_ready", StringComparison.Ordinal)) {
            NoteBridgeReady();
            return;
        }
        if (message.StartsWith("BackendSpeech: connected", StringComparison.Ordinal) ||
            message.StartsWith("BackendSpeech: WebSocket connected", StringComparison.Ordinal)) {
            NoteConnected();
        } else if (message.StartsWith("BackendSpeech: disconnected", StringComparison.Ordinal) ||
            message.StartsWith("BackendSpeech: connection error", StringComparison.Ordinal)) {
            NoteDisconnected();
        }
    }

    /// <summary>
    /// A bridge is healthy only after it has survived the grace period or the
    /// backend has declared the Realtime leg ready. Promoting immediately on
    /// the WebSocket open would make a bridge that opens and closes quickly
    /// count as "healthy", defeating the very failure this watchdog catches.
    ///
    /// The connect timeout stays anchored to the first open. Otherwise a
    /// bridge that keeps reopening but closes just before the health threshold
    /// would reset the clock forever and leave the customer on “connecting”
    /// with no withdraw.
    /// </summary>
    public void NoteConnected() {
        lock (_gate) {
            var now = _now();
            // Promotion runs against the previous open before it is replaced, so a connection that
            // already outlived the grace period is counted as healthy.
            PromoteIfStable(now);
            // A repeated connected signal for the same open is ignored, so the open counter and
            // open time are not reset.
            if (_openSince is null) { _openSince = now; _openHealthy = false; _openAwaitsBridge = false; _opens++; }
        }
    }

    public void NoteHello(bool? bridgeReady) {
        // A true or absent bridge_ready leaves the normal grace rule in place; only an explicit
        // false switches this open to waiting for the bridge.
        if (bridgeReady != false) return;
        lock (_gate) {
            // A hello that arrives with no open connection, or after the open is already healthy,
            // changes nothing.
            if (_openSince is null || _openHealthy) return;
            // Counted once per open, however many false hellos that open receives.
            if (!_openAwaitsBridge) { _bridgeWaits++; }
            _openAwaitsBridge = true;
        }
    }

    /// <summary>
    /// Parses the frame as a real <c>BackendSpeech event</c> <c>hello</c> with
    /// the boolean <c>bridge_ready</c> wire field. Absent means the backend
    /// predates the field and defaults to the old behavior.
    /// </summary>
    internal static bool TryReadHelloBridgeReady(ReadOnlySpan<char> json, out bool? bridgeReady) {
        bridgeReady = null;
        try {
            // A missing field leaves the value unknown, while a boolean says
            // whether the Realtime leg behind the bridge is up.
            using var doc = JsonDocument.Parse(json.ToString());
            var root = doc.RootElement;
            // A JSON array or scalar is parsed without error but is not a hello frame.
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("type", out var type)
                || type.ValueKind != JsonValueKind.String
                || !string.Equals(type.GetString(), "hello", StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            if (root.TryGetProperty("bridge_ready", out var ready)) {
                bridgeReady = ready.ValueKind switch {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }
            return true;
        } catch (JsonException) {
            return false;
        }
    }

    public void NoteBridgeReady() {
        lock (_gate) _bridgeReadies++;
        NoteHealthy();
    }

    /// <summary>
    /// Counts a drop of a connection that never became healthy and starts the
    /// lost-connection clock.
    /// </summary>
    public void NoteDisconnected() {
        lock (_gate) {
            var now = _now();
            PromoteIfStable(now);
            // Only a drop before health counts as short; the open is cleared either way so the
            // next connect starts a new one.
            if (_openSince is not null && !_openHealthy) _shortDrops++;
            _openSince = null;
            _openHealthy = false;
            _openAwaitsBridge = false;
            // The first loss is kept across repeated disconnects, so flapping cannot keep
            // deferring the lost timeout.
            _socketLostAt ??= now;
        }
    }

    /// <summary>
    /// A live translation segment is real evidence that the bridge is working,
    /// even before the grace period ends. A short first utterance must not be
    /// withdrawn merely because it finishes sooner than the stability window.
    /// </summary>
    public void NoteActivity() {
        lock (_gate) {
            MarkHealthy(_now());
            // Audio-derived activity also clears the silent-capture clock, so a capture that
            // recovers does not withdraw later.
            _captureLostAt = null;
        }
    }

    /// <summary>
    /// Marks the session healthy right away instead of waiting the full grace
    /// period.
    /// </summary>
    private void NoteHealthy() {
        lock (_gate) MarkHealthy(_now());
    }

    private void MarkHealthy(DateTime now) {
        if (_openSince is not null) _openHealthy = true;
        // The first healthy moment is kept; it permanently disables both connect timeouts.
        _connectedAt ??= now;
        _socketLostAt = null;
    }

    private void PromoteIfStable(DateTime now) {
        // An open waiting for the bridge is never promoted by age alone; only a bridge_ready or
        // activity signal makes it healthy.
        if (_openSince is { } opened && !_openHealthy && !_openAwaitsBridge
            && now - opened >= HealthyAfterOpen) {
            MarkHealthy(now);
        }
    }

    /// <summary>
    /// True only while the socket has not yet survived <see cref="HealthyAfterOpen"/>
    /// (or <see cref="BridgeReadyTimeout"/> while waiting for the bridge) —
    /// a drop then is still a reconnect. A connection open longer than that
    /// window is a real session.
    /// </summary>
    private bool YoungOpenConnection(DateTime now) {
        if (_openSince is { } opened && !_openHealthy)
            return now - opened < (_openAwaitsBridge ? BridgeReadyTimeout : HealthyAfterOpen);
        return false;
    }

    /// <summary>
    /// Capture opened but the host audio graph delivered nothing. The first such
    /// observation is remembered for the session; the timeout runs against it.
    /// </summary>
    public void NoteCaptureFailed() {
        lock (_gate) _captureLostAt ??= _now();
    }

    /// <summary>
    /// Evaluates the timeouts once, returning the reason when this call is the
    /// one that fires (later calls return null — the session is already ended).
    /// Split out from the timer so the withdraw decision is testable without
    /// real timers or sleeps.
    /// </summary>
    public string? Tick() {
        string? reason = null;
        string? message = null;

        lock (_gate) {
            if (_fired) return null;
            // Cache playback never withdraws, and because _fired stays false the watchdog can
            // still fire once playback ends.
            if (_isCachePlayback()) return null;

            var now = _now();
            PromoteIfStable(now);
            // While a fresh reopen is still in its grace window, the connect and lost timeouts
            // hold off, so a normal reconnect is not cut short.
            var inReconnectGrace = YoungOpenConnection(now);

            // For example, a Connecting status at 0 s with no healthy signal fires once a tick
            // lands at or after 20 s, unless a young open is in its grace period.
            if (_connectedAt is null && _connectingAt is { } attempt
                && now - attempt >= ConnectTimeout && !inReconnectGrace) {
                reason = "ws_connect_timeout";
                message = ConnectTimeoutStatus;
            }
            // Covers the wedged worker / connect attempt that never starts.
            // Arm() resets armed_at for each new Talk press.
            else if (_connectedAt is null && _connectingAt is null && now - _armedAt >= PreSocketTimeout) {
                reason = "ws_connect_timeout";
                message = ConnectTimeoutStatus;
            } else if (_socketLostAt is { } lost && now - lost >= LostTimeout && !inReconnectGrace) {
                reason = "ws_lost";
                message = ConnectionLostStatus;
            } else if (_captureLostAt is { } silent && now - silent >= LostTimeout) {
                reason = "capture_lost";
                message = CaptureLostStatus;
            }

            if (reason is null) return null;
            // Set inside the lock so concurrent timer ticks cannot both fire.
            _fired = true;
        }

        try {
            // Invoked outside the lock so a handler that calls back into the watchdog, for example
            // Dispose, cannot deadlock.
            Expired?.Invoke(reason, message!);
        } catch {
            // A throwing handler must not break the timer callback.
        }
        return reason;
    }

    public void Dispose() {
        System.Threading.Timer? timer;
        lock (_gate) {
            // Disposing counts as the end, so a tick already in flight returns null instead of
            // raising Expired.
            _fired = true;
            timer = _timer;
            _timer = null;
        }
        // Disposed outside the lock because a timer callback may be waiting on _gate.
        timer?.Dispose();
    }
}
