/*
 * Runs a loopback HTTP server through which a browser extension takes work from the desktop app
 * and sends results back. Desktop code calls a Queue* method, which puts a PendingCommand on a
 * FIFO queue and records the command id and type in _commandTypes. The extension polls /poll and
 * receives one command per request, then posts its answer to /result, where the recorded type
 * picks which waiter and early-result dictionary pair receives it. Callers read those answers
 * through the WaitFor* methods, which either find a result that has already arrived or register a
 * TaskCompletionSource and return null on timeout or cancellation. /hello and /auto-pair work
 * without the session token; auto-pair hands the token out after loopback, Origin, allow-list and
 * rate-limit checks, and every other route requires it in X-TGT-Session. Routes the extension
 * starts itself, such as /ocr-request, /refine and /tts-synthesize, go to optional delegate hooks,
 * each with a fixed fallback reply when its hook is unset.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Browser Bridge server. Listens on 127.0.0.1:51787..52000
/// (first free port wins) at <c>/browser-bridge/*</c> for the companion
/// browser extension.
///
/// Wire shape:
///   GET  /browser-bridge/hello     → { ok, bridge, protocolVersion, bridgeId, pairingActive, ... }
///   POST /browser-bridge/auto-pair body: { extension_id, browser, source, extension_name }
///         → { ok, bridgeUrl, token, protocolVersion, pairingScope }
///   GET  /browser-bridge/status    (X-TGT-Session)
///         → { ok, connected, pendingCommands, seconds }
///   GET  /browser-bridge/poll      (X-TGT-Session) → 204 No Content if idle
///         → { commandId, type, ... }
///   POST /browser-bridge/result    (X-TGT-Session) body { command_id, payload }
/// </summary>
public sealed class BrowserBridgeServer : IDisposable
{
    /// <summary>
    /// Path prefix registered with HttpListener and also appended to the bridgeUrl that auto-pair
    /// returns. The listener only receives requests under this prefix, so every suffix check in
    /// HandleAsync runs against paths that begin with it.
    /// </summary>
    public const string DefaultUrlPrefix = "/browser-bridge/";
    /// <summary>
    /// Inclusive scan range for FindAvailablePort: 52000 - 51787 + 1 = 214 candidate ports, tried
    /// from the low end. The bridge therefore lands on 51787 whenever that port is free, and a
    /// later start can land on a different port if it is not.
    /// </summary>
    private const int MinPort = 51787;
    private const int MaxPort = 52000;

    /// <summary>
    /// One queued command in the form HandlePollAsync will serialize. Type selects which of the
    /// optional option objects is read, and the others stay null. SelectionRect is never null
    /// because the extract_text and fallback branches of HandlePollAsync read its coordinates
    /// directly, so commands that carry no selection pass an empty rectangle.
    /// </summary>
    private sealed class PendingCommand
    {
        public string CommandId { get; init; } = string.Empty;
        /// <summary>
        /// Every Queue* method sets Type explicitly. The string must match a branch in
        /// HandlePollAsync to get its own JSON shape, and a branch in HandleResultAsync to get a
        /// typed result; otherwise the command takes the generic paths in both.
        /// </summary>
        public string Type { get; init; } = "extract_text";
        public BrowserSelectionRect SelectionRect { get; init; } = new();
        public BrowserProbeOptions? ProbeOptions { get; init; }
        public BrowserExtractFullPageOptions? FullPageOptions { get; init; }
        public BrowserApplyTranslationsOptions? ApplyOptions { get; init; }
        public BrowserApplyMangaOverlaysOptions? MangaOverlayOptions { get; init; }
        public BrowserClearMangaOverlaysOptions? MangaClearOptions { get; init; }
        public BrowserExtractContext? ExtractContext { get; init; }
        public string? TargetWindowTitle { get; init; }

        /// <summary>
        /// Live-interpreter fields, filled only by the two live interpreter queue methods.
        /// HandlePollAsync sends empty or whitespace window titles as JSON null.
        /// </summary>
        public bool? LiveInterpreterEnabled { get; init; }
        public string? LiveInterpreterTargetLanguage { get; init; }
        public string? LiveInterpreterVoiceGender { get; init; }
        public string? LiveInterpreterAudioBase64 { get; init; }
        public string? LiveInterpreterAudioMime { get; init; }
        public string? LiveInterpreterTranslatedText { get; init; }
        public string? LiveInterpreterTargetWindowTitle { get; init; }
    }

    /// <summary>
    /// Window after the last authenticated request during which IsExtensionConnected reports true.
    /// An extension that polls more often than every 30 seconds therefore stays connected
    /// continuously.
    /// </summary>
    private static readonly TimeSpan ConnectedTimeout = TimeSpan.FromSeconds(30);

    private readonly Action<string>? _logger;
    /// <summary>
    /// FIFO of commands waiting for the extension. The enqueue paths in the Queue* methods and the
    /// dequeue in HandlePollAsync both take _lock.
    /// </summary>
    private readonly Queue<PendingCommand> _queue = new();
    /// <summary>
    /// Guards _queue, and also the listener, cancellation source and accept-loop fields while
    /// StartAsync and StopAsync change them.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Generic result plumbing. Callers of WaitForResultAsync park a TaskCompletionSource here
    /// under the command id, and HandleResultAsync or CompleteResult completes it and removes it.
    /// Ordinal comparison means ids must match exactly, character for character.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BrowserBridgeResponse>> _waiters = new(StringComparer.Ordinal);
    /// <summary>
    /// Early-result store. A generic result that arrives before anyone waits on its id is kept here
    /// until WaitForResultAsync takes it out; entries leave only when they are read.
    /// </summary>
    private readonly ConcurrentDictionary<string, BrowserBridgeResponse> _resultsByCommandId = new(StringComparer.Ordinal);
    /// <summary>
    /// Probe results have their own waiter and early-result pair, so BrowserProbeResponse payloads
    /// never reach WaitForResultAsync. The handling pattern is the same as for the generic pair.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BrowserProbeResponse>> _probeWaiters = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, BrowserProbeResponse> _probeResultsByCommandId = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by apply_translations, clear_translations and restore_original_text, because
    /// HandleResultAsync parses all three as BrowserApplyTranslationsResponse.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BrowserApplyTranslationsResponse>> _applyWaiters = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, BrowserApplyTranslationsResponse> _applyResultsByCommandId = new(StringComparer.Ordinal);
    /// <summary>
    /// Ping results, which reach EnsureReadyAsync through WaitForPingResultAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BrowserBridgePingResult>> _pingWaiters = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, BrowserBridgePingResult> _pingResultsByCommandId = new(StringComparer.Ordinal);
    /// <summary>
    /// summarize_page results, read through WaitForSummaryResultAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<WebPageSummary>> _summaryWaiters = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, WebPageSummary> _summaryResultsByCommandId = new(StringComparer.Ordinal);
    // commandId → type of command queued for it, so HandleResultAsync can
    // dispatch the result payload to the right waiter dictionary.
    private readonly ConcurrentDictionary<string, string> _commandTypes = new(StringComparer.Ordinal);

    /// <summary>
    /// Supplies IsExtensionAllowed. Auto-pair acceptance, CORS origin reflection and preflight
    /// answers all consult it.
    /// </summary>
    private readonly BrowserBridgeAutoPairOptions _autoPairOptions;
    /// <summary>
    /// One attempt counter per extension id, created on the first auto-pair attempt that reaches
    /// the rate-limit check and kept for the lifetime of the server.
    /// </summary>
    private readonly ConcurrentDictionary<string, AutoPairAttemptCounter> _autoPairAttempts = new(StringComparer.Ordinal);
    /// <summary>
    /// Attempts allowed per id within one window. The seventh attempt inside the same minute is
    /// rejected with 429.
    /// </summary>
    private const int AutoPairMaxAttemptsPerMinute = 6;
    /// <summary>
    /// DateTime.MinValue means no successful auto-pair since construction. IsAutoPaired tests
    /// against this sentinel.
    /// </summary>
    private DateTime _autoPairedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Value every authenticated request must present in X-TGT-Session. StartAsync assigns either
    /// the persisted token or a fresh random one, and auto-pair returns it to the extension.
    /// </summary>
    private string _sessionToken = string.Empty;
    /// <summary>
    /// Stamped by HandleAsync on every request that passes the token check. MinValue means there
    /// has been no authenticated contact yet.
    /// </summary>
    private DateTime _lastExtensionContactUtc = DateTime.MinValue;
    /// <summary>
    /// Set only by a successful auto-pair. GetStateSnapshot treats a non-null value as paired, and
    /// /status and /poll logging use it when the extension sends no id header.
    /// </summary>
    private string? _lastPairedExtensionId;
    /// <summary>
    /// Listener, cancellation source and accept loop are created together in StartAsync and
    /// detached together in StopAsync; IsRunning is derived from the listener.
    /// </summary>
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    /// <summary>
    /// Zero until StartAsync finds a port, and BridgeUrl is empty while it is zero. StopAsync does
    /// not reset it, so it keeps the last bound port.
    /// </summary>
    private int _port;
    /// <summary>
    /// Makes Dispose run StopAsync at most once.
    /// </summary>
    private bool _disposed;
    // Persisted pairing identity. When the
    // pairing store is null (legacy direct ctor), the session token
    // stays auto-generated and bridgeId stays empty.
    private readonly ThaiGameTranslator.Core.Services.BrowserBridgePairingStore? _pairingStore;
    /// <summary>
    /// Copied from the pairing store in StartAsync and reported by /hello. It stays empty when
    /// there is no store.
    /// </summary>
    private string _bridgeId = string.Empty;

    /// <summary>
    /// Bridge protocol version exposed via /hello.
    /// </summary>
    public const string BridgeVersion = "2";

    // ----- Refine hook -----
    //
    // Routes POST /browser-bridge/refine from the extension and returns
    // a BrowserBridgeRefineResult. If null, the bridge returns the
    // not-yet-implemented placeholder so the extension UI doesn't break.
    public Func<
        Core.Models.BrowserBridgeRefineCommand,
        CancellationToken,
        Task<Core.Models.BrowserBridgeRefineResult>>? RefineHandler { get; set; }

    // Optional hook for the side menu "⟳ Extract more" button.
    // The bridge route POST /browser-bridge/extract-more-now invokes it and
    // responds with `{ ok, new_blocks }`.
    // Body parsed at the route if present; defaults are used when the
    // extension doesn't pass it (manual button click).
    public Func<ExtractMoreRequestOptions, CancellationToken, Task<int>>? ExtractMoreWithOptionsHandler { get; set; }

    /// <summary>
    /// Body parse contract for /extract-more-now. Populated from the JSON
    /// body the extension sends when the user clicks Extract more.
    /// Older extension builds send no body at all; the parse then keeps
    /// the plain-click defaults (StyleId=null, ForceRender=false).
    /// </summary>
    public sealed record ExtractMoreRequestOptions(
        string? StyleId,
        bool ForceRender,
        string? Origin,
        string? StyleLabel = null,
        string? SourceKind = null,
        string? CaptureMethod = null,
        string? ContentType = null,
        string? DomRequestId = null,
        string? TargetLang = null);

    /// <summary>
    /// No-argument form. HandleExtractMoreNowAsync calls it only when ExtractMoreWithOptionsHandler
    /// is unset, and in that case the parsed body options are not passed on.
    /// </summary>
    public Func<CancellationToken, Task<int>>? ExtractMoreHandler { get; set; }

    /// <summary>
    /// Resolve the display-mapper target language. Wired by MainWindow to
    /// map the selected style/options onto the desired output language.
    /// </summary>
    public Func<string?, string>? ResolveTargetLang { get; set; }

    /// <summary>
    /// Runs speech synthesis for /tts-synthesize. The HttpStatus of its result becomes the HTTP
    /// status of the reply; when it is unset, every request gets a 502 upstream_error.
    /// </summary>
    public Func<BrowserBridgeTtsCommand, CancellationToken, Task<BrowserBridgeTtsResult>>? TtsSynthesizeHandler { get; set; }
    /// <summary>
    /// Processes audio posted to /live-interpreter-inbound-audio. When it is unset, the reply is a
    /// 409 not_running failure.
    /// </summary>
    public Func<BrowserBridgeLiveInterpreterInboundAudioCommand, CancellationToken, Task<BrowserBridgeLiveInterpreterInboundAudioResult>>? LiveInterpreterInboundAudioHandler { get; set; }

    /// <summary>
    /// Page-language summary hook. Invoked when POST
    /// /browser-bridge/page-language lands, so the bridge doesn't need to
    /// know which subsystem owns the per-source page summary.
    /// </summary>
    public Func<PageLanguageSummaryRequest, CancellationToken, Task<PageLanguageSummaryResponse>>? PageLanguageHandler { get; set; }

    // ----- v8E.6 connection state adapter (extension state machine v1) ---------
    //
    // The optional service here is a thin adapter the bridge calls into
    // when something it cares about happens — extension hits /status or
    // /poll, pairs, or the bridge stops. Settings / debug surfaces can
    // subscribe instead of scraping every log line.
    public ThaiGameTranslator.Core.Services.BrowserExtensionConnectionStateService? ConnectionStateService { get; set; }

    // ----- v8E state-log diagnostics (extension state machine v1) -------
    //
    // [extension-state] log lines are these verbose diagnostics.
    // Default off so installs don't accumulate state chatter.
    public bool ShowDebugStateLogs { get; set; }


    /// <summary>
    /// True only after a successful StartAsync and before StopAsync, while the HttpListener reports
    /// that it is listening.
    /// </summary>
    public bool IsRunning => _listener?.IsListening == true;
    public int Port => _port;
    public string SessionToken => _sessionToken;
    public string BridgeUrl => _port > 0 ? $"http://127.0.0.1:{_port}" : string.Empty;
    public bool IsExtensionConnected
    {
        get
        {
            // The timestamp is read once into a local so both checks see the same value while
            // requests update the field. For example, contact 12 s ago gives true, 31 s ago gives
            // false, and no contact ever gives false.
            var t = _lastExtensionContactUtc;
            return t != DateTime.MinValue && DateTime.UtcNow - t < ConnectedTimeout;
        }
    }
    /// <summary>
    /// Only auto-pair writes the timestamp, so after the first successful pairing this stays true
    /// for the lifetime of the object.
    /// </summary>
    public bool IsAutoPaired => _autoPairedAtUtc != DateTime.MinValue;

    /// <summary>The latest extension id accepted via auto-pair (or null if this session is still unpaired).</summary>
    public string? LastPairedExtensionId => _lastPairedExtensionId;

    /// <summary>Persisted UUID for this
    /// install. Empty when the bridge was constructed via the
    /// legacy direct ctor (no pairing store).</summary>
    public string BridgeId => _bridgeId;

    // ----- Lifecycle --------------------------------------------------

    public BrowserBridgeServer(Action<string>? logger = null, BrowserBridgeAutoPairOptions? autoPairOptions = null)
    {
        _logger = logger;
        // Without explicit options, the permissive development policy from
        // BrowserBridgeAutoPairOptions decides which extension ids may pair and which origins
        // receive CORS headers.
        _autoPairOptions = autoPairOptions ?? BrowserBridgeAutoPairOptions.PermissiveDev();
    }

    /// <summary>
    /// Preferred entry point. Loads (or
    /// creates) the pairing file, uses the persisted PlainToken
    /// as the session token, and surfaces the persisted bridgeId
    /// via /hello. The store is owned by the caller.
    /// </summary>
    public BrowserBridgeServer(
        ThaiGameTranslator.Core.Services.BrowserBridgePairingStore pairingStore,
        Action<string>? logger = null,
        BrowserBridgeAutoPairOptions? autoPairOptions = null)
        : this(logger, autoPairOptions)
    {
        // Null is rejected because StartAsync, EnsureReadyAsync and auto-pair all treat a non-null
        // store as the source of the token and the pairing records.
        _pairingStore = pairingStore ?? throw new ArgumentNullException(nameof(pairingStore));
    }

    /// <summary>
    /// Loads the token, binds a port and starts the accept loop, all under _lock so two concurrent
    /// starts cannot both bind. The token and bridgeId are re-read on every real start. After
    /// StopAsync, a restart with a store therefore reuses the persisted token, while a restart
    /// without one issues a new random token, and the extension's old token stops matching.
    /// </summary>
    public Task StartAsync()
    {
        lock (_lock)
        {
            // A call while already running returns at once, keeping the current port and token.
            if (IsRunning) return Task.CompletedTask;
            // When a pairing store is wired,
            // use the persisted PlainToken as the session token and
            // surface the persisted bridgeId. Legacy direct-ctor callers
            // get an auto-generated session token; bridgeId stays empty.
            if (_pairingStore is not null)
            {
                // LoadOrCreate creates the pairing record on first run. WasCreated only changes
                // which log line is written.
                var loaded = _pairingStore.LoadOrCreate();
                _sessionToken = loaded.PlainToken;
                _bridgeId = loaded.Pairing.BridgeId;
                if (loaded.WasCreated)
                    _logger?.Invoke($"BrowserBridge: pairing file created bridgeId={_bridgeId}");
                else
                    _logger?.Invoke($"BrowserBridge: pairing file loaded bridgeId={_bridgeId} paired_extensions={loaded.Pairing.PairedExtensions.Count}");
            }
            else
            {
                _sessionToken = NewSessionToken();
                _bridgeId = string.Empty;
            }
            // The port is chosen by trial binding; 0 means all 214 candidates failed.
            _port = FindAvailablePort();
            if (_port <= 0)
            {
                _logger?.Invoke("BrowserBridge: failed to bind any port in 51787..52000");
                // Throwing here leaves _listener null, so IsRunning stays false and a later
                // StartAsync can try again.
                throw new InvalidOperationException("BrowserBridgeServer: no available port");
            }

            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}{DefaultUrlPrefix}");
            // The probe released the port before this Start, so binding can still fail here. On
            // failure the field is cleared, so IsRunning stays false, and the exception goes back
            // to the caller.
            try { _listener.Start(); }
            catch (HttpListenerException ex)
            {
                _logger?.Invoke($"BrowserBridge: HttpListener.Start failed code={ex.ErrorCode} msg={ex.Message}");
                _listener = null;
                throw;
            }

            // The accept loop receives the token value rather than reading the field, so StopAsync
            // can set _cts to null without affecting a loop that is already running.
            _cts = new CancellationTokenSource();
            // The loop runs on the thread pool; StartAsync itself does all its work synchronously
            // and returns a completed task.
            _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
            // Only the URL goes into this line; the token text never appears in the log.
            _logger?.Invoke($"BrowserBridge: started url={BridgeUrl}{DefaultUrlPrefix} sessionToken=(redacted)");
            if (ShowDebugStateLogs)
                _logger?.Invoke($"[extension-state] bridgeUrl bound={BridgeUrl} bridgeId={_bridgeId}");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Detaches the lifecycle fields under _lock and tears them down outside it, so a concurrent
    /// StartAsync sees a stopped bridge at once. Each teardown step catches its own exception, so
    /// one failure does not skip the remaining steps. Queued commands, waiters and early results
    /// are not cleared by stopping.
    /// </summary>
    public Task StopAsync()
    {
        HttpListener? listener;
        CancellationTokenSource? cts;
        Task? acceptLoop;
        lock (_lock)
        {
            listener = _listener;
            cts = _cts;
            acceptLoop = _acceptLoop;
            _listener = null;
            _cts = null;
            _acceptLoop = null;
        }

        // Cancelling first makes the accept loop's condition fail. Stop and Close then make the
        // pending GetContextAsync throw, which the loop treats as a normal exit.
        try { cts?.Cancel(); } catch { }
        try { listener?.Stop(); } catch { }
        try { listener?.Close(); } catch { }
        try { cts?.Dispose(); } catch { }
        // Waits at most half a second for the loop. Requests already handed to Task.Run are not
        // waited for.
        try { acceptLoop?.Wait(TimeSpan.FromMilliseconds(500)); } catch { }

        _logger?.Invoke("BrowserBridge: stopped");
        // v8C.7 — surface bridge-stop transition for UI state.
        try
        {
            // Publishes an empty bridge URL with reason bridge_stopped, so UI state leaves
            // Connected without waiting for the 30-second contact window to lapse.
            ConnectionStateService?.PublishInstalledNotConnected(
                bridgeUrl: string.Empty,
                extensionId: _lastPairedExtensionId,
                reason: "bridge_stopped");
        }
        catch { }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // The flag is set before stopping, so repeated Dispose calls return at once.
        if (_disposed) return;
        _disposed = true;
        // StopAsync finishes all its work, including its own accept-loop wait of up to 500 ms,
        // before returning, so this 200 ms wait applies to a task that is already complete.
        try { StopAsync().Wait(TimeSpan.FromMilliseconds(200)); } catch { }
    }

    /// <summary>
    /// v8E.6 — called from HandleAsync when an extension /status or
    /// /poll request lands. Publishes Connected to the wider state model.
    ///
    /// v8E.11 — extension URL alignment guard. Logs
    /// [extension-state] bridgeUrl with both the expected and the actual
    /// host whenever they disagree, so a stale port in the extension is
    /// visible in the log.
    /// </summary>
    private void PublishExtensionHit(string path, string? extensionId, string? extensionVersion)
    {
        // Overload with no Host value. The four-argument version then uses the expected URL as the
        // actual one, so no mismatch is ever reported through this path.
        PublishExtensionHit(path, extensionId, extensionVersion, null);
    }

    private void PublishExtensionHit(string path, string? extensionId, string? extensionVersion, string? actualHost)
    {
        var svc = this.ConnectionStateService;
        var expected = BridgeUrl;
        // Without a Host value, actual equals expected, which forces match to true.
        var actual = string.IsNullOrEmpty(actualHost) ? expected : "http://" + actualHost;
        bool match = string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);

        // v8E.12 — id allow-list diagnostics. The dev fallback in
        // BrowserBridgeAutoPairOptions accepts unknown ids, but we still
        // log [extension-state] rejected lines so unexpected ids are
        // visible. Gated by ShowDebugStateLogs.
        bool debugAct = DebugLogConfig.Default.IsEnabled(LogCategory.State);
        // Verbose lines need both ShowDebugStateLogs and the State category enabled in
        // DebugLogConfig.Default. This check only writes a log line: an id other than the
        // production id is still served, and nothing here ends the request.
        if (ShowDebugStateLogs && debugAct && !string.IsNullOrEmpty(extensionId)
            && !string.Equals(extensionId, ThaiGameTranslator.Core.Services.BrowserBridgeExtensionRegistry.ProductionExtensionId, StringComparison.OrdinalIgnoreCase))
        {
            _logger?.Invoke($"[extension-state] rejected unknown extensionId={extensionId} " +
                            $"(expected={ThaiGameTranslator.Core.Services.BrowserBridgeExtensionRegistry.ProductionExtensionId}) — " +
                            $"accepted because dev fallback is on");
        }

        if (ShowDebugStateLogs && debugAct)
        {
            _logger?.Invoke(
                $"[extension-state] bridgeUrl expected={expected} actual={actual} " +
                $"match={(match ? "true" : "false")} path={path}");
        }
        // The mismatch line is written regardless of both debug flags.
        if (!match)
        {
            _logger?.Invoke(
                $"[extension-state] bridgeUrl mismatch expected={expected} actual={actual} " +
                $"extensionId={extensionId ?? "(none)"} — extension may be paired to a stale port");
        }
        // Logging happens even without a state service; only publishing needs one.
        if (svc is null) return;
        try
        {
            // Any path not ending in /poll is reported as status_hit, and HandleAsync calls this
            // only for /status and /poll. An exception thrown by the state service is swallowed,
            // so it never turns the extension's request into a 500.
            var reason = path.EndsWith("/poll", StringComparison.OrdinalIgnoreCase)
                ? "poll_hit"
                : "status_hit";
            svc.PublishConnected(
                bridgeUrl: expected,
                extensionId: extensionId,
                version: extensionVersion,
                reason: reason);
        }
        catch { }
    }

    // ----- Command queue ---------------------------------------------

    public string QueueExtractCommand(BrowserSelectionRect rect)
        => QueueExtractCommand(rect, context: null);

    /// <summary>
    /// v4.1 — extended queue entry accepting a BrowserExtractContext
    /// (target browser, browser-window screen rect, DPI scale, hwnd and
    /// timestamp) that is forwarded to the extension with the command.
    /// </summary>
    public string QueueExtractCommand(BrowserSelectionRect rect, BrowserExtractContext? context)
    {
        // The id is generated outside the lock; only the enqueue needs _lock.
        var commandId = NewCommandId("cmd");
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "extract_text",
                SelectionRect = rect,
                ExtractContext = context
            });
        }
        // The type entry is removed again by HandleResultAsync or CompleteResult. extract_text has
        // no dedicated result branch, so its result lands in the generic store that
        // WaitForResultAsync reads.
        _commandTypes[commandId] = "extract_text";
        // Context is printed through its Format method, or marked as legacy when the caller passed
        // none.
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=extract_text " +
                        $"rect=({rect.X},{rect.Y} {rect.Width}x{rect.Height}) " +
                        $"context={context?.Format() ?? "(legacy, no context)"}");
        return commandId;
    }

    /// <summary>
    /// Queue a `live_interpreter_set_state`
    /// command for the extension, drained by the extension poll loop.
    /// </summary>
    public string QueueLiveInterpreterStateCommand(
        bool enabled,
        string? targetLanguage = null,
        string? voiceGender = null,
        string? targetWindowTitle = null)
    {
        // The prefix carries the requested state: ids start with liveon- when enabled is true and
        // liveoff- when it is false.
        var commandId = NewCommandId(enabled ? "liveon" : "liveoff");
        lock (_lock)
        {
            // Null options become empty strings here. HandlePollAsync later sends a blank window
            // title as JSON null.
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "live_interpreter_set_state",
                SelectionRect = new BrowserSelectionRect(),
                LiveInterpreterEnabled = enabled,
                LiveInterpreterTargetLanguage = targetLanguage ?? string.Empty,
                LiveInterpreterVoiceGender = voiceGender ?? string.Empty,
                LiveInterpreterTargetWindowTitle = targetWindowTitle ?? string.Empty,
            });
        }
        // The extension's reply to this command is only logged, because HandleResultAsync keeps no
        // waiter for live_interpreter_* types.
        _commandTypes[commandId] = "live_interpreter_set_state";
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=live_interpreter_set_state " +
                        $"enabled={enabled} target={targetLanguage ?? string.Empty}");
        return commandId;
    }

    /// <summary>
    /// Queue a `live_interpreter_audio` command
    /// carrying synthesized audio for the browser to play.
    /// </summary>
    public string QueueLiveInterpreterAudioCommand(
        string audioBase64,
        string mime,
        string targetLanguage,
        string translatedText,
        string? targetWindowTitle = null)
    {
        var commandId = NewCommandId("liveaud");
        lock (_lock)
        {
            // A null mime falls back to audio/wav. Null audio becomes an empty string, which is
            // still queued and sent.
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "live_interpreter_audio",
                SelectionRect = new BrowserSelectionRect(),
                LiveInterpreterAudioBase64 = audioBase64 ?? string.Empty,
                LiveInterpreterAudioMime = mime ?? "audio/wav",
                LiveInterpreterTargetLanguage = targetLanguage ?? string.Empty,
                LiveInterpreterTranslatedText = translatedText ?? string.Empty,
                LiveInterpreterTargetWindowTitle = targetWindowTitle ?? string.Empty,
            });
        }
        _commandTypes[commandId] = "live_interpreter_audio";
        // Logs the length of the base64 text rather than the audio itself.
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=live_interpreter_audio " +
                        $"target={targetLanguage ?? string.Empty} base64Chars={(audioBase64 ?? string.Empty).Length}");
        return commandId;
    }

    /// <summary>
    /// Queues a command with no parameters. Its result is parsed as
    /// BrowserApplyTranslationsResponse, so callers read it with WaitForApplyResultAsync, not
    /// WaitForResultAsync.
    /// </summary>
    public string QueueClearTranslationsCommand()
    {
        var commandId = NewCommandId("clear");
        var rect = new BrowserSelectionRect();
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "clear_translations",
                SelectionRect = rect
            });
        }
        _commandTypes[commandId] = "clear_translations";
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=clear_translations");
        return commandId;
    }

    /// <summary>
    /// Same shape and result path as clear_translations; only the type and the id prefix differ.
    /// </summary>
    public string QueueRestoreOriginalTextCommand()
    {
        var commandId = NewCommandId("restore");
        var rect = new BrowserSelectionRect();
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "restore_original_text",
                SelectionRect = rect
            });
        }
        _commandTypes[commandId] = "restore_original_text";
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=restore_original_text");
        return commandId;
    }

    public string QueueApplyTranslationsCommand(BrowserApplyTranslationsOptions options)
    {
        var commandId = NewCommandId("apply");
        // A null options object is replaced by defaults before both the log line and
        // HandlePollAsync read DisplayMode, Phase and Translations from it.
        var opts = options ?? new BrowserApplyTranslationsOptions();
        var rect = new BrowserSelectionRect();
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "apply_translations",
                SelectionRect = rect,
                ApplyOptions = opts
            });
        }
        _commandTypes[commandId] = "apply_translations";
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=apply_translations " +
                        $"displayMode={opts.DisplayMode} phase={opts.Phase} translations={opts.Translations.Count}");
        return commandId;
    }

    /// <summary>
    /// Queues a probe whose result reaches WaitForProbeResultAsync. Null options become defaults;
    /// HandlePollAsync then sends includeVisibleStats and includeArticleCandidates as true when no
    /// options object is stored at all.
    /// </summary>
    public string QueueProbeActiveTabCommand(BrowserProbeOptions? options = null)
    {
        var commandId = NewCommandId("probe");
        var opts = options ?? new BrowserProbeOptions();
        var rect = new BrowserSelectionRect();
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "probe_active_tab",
                SelectionRect = rect,
                ProbeOptions = opts
            });
        }
        _commandTypes[commandId] = "probe_active_tab";
        // An absent hint or empty title is logged as (none).
        var targetTitle = opts.TargetHint?.WindowTitle ?? string.Empty;
        var safeTitle = string.IsNullOrEmpty(targetTitle) ? "(none)" : targetTitle;
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=probe_active_tab " +
                        $"includeVisibleStats={opts.IncludeVisibleStats} includeArticleCandidates={opts.IncludeArticleCandidates} " +
                        $"targetTitle={safeTitle}");
        return commandId;
    }

    /// <summary>
    /// Queues the ping used by EnsureReadyAsync. HandlePollAsync stamps issuedAtUnixMs when it
    /// hands the ping out, not at queue time, so the stamp does not include time spent waiting in
    /// the queue.
    /// </summary>
    public string QueuePingCommand()
    {
        var commandId = NewCommandId("ping");
        var rect = new BrowserSelectionRect();
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "browser_bridge_ping",
                SelectionRect = rect
            });
        }
        _commandTypes[commandId] = "browser_bridge_ping";
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=browser_bridge_ping");
        return commandId;
    }

    // ----- State snapshot + Ensure Ready -----

    /// <summary>
    /// Build a snapshot from the in-memory pairing state + last
    /// observed heartbeat, without running the ping roundtrip.
    /// </summary>
    public ThaiGameTranslator.Core.Models.BrowserBridgeStateSnapshot GetStateSnapshot(string lastPingOutcome = "pending")
    {
        // Builds the snapshot without a network round trip. paired here comes only from an
        // auto-pair in this session, unlike EnsureReadyAsync, which also checks the pairing store.
        // The caller supplies the ping outcome, which is pending by default.
        return ThaiGameTranslator.Core.Services.BrowserBridgeStateSelector.Decide(
            paired: _lastPairedExtensionId is not null,
            connectedRecently: IsExtensionConnected,
            lastPingOutcome: lastPingOutcome);
    }

    /// <summary>
    /// "Ensure Ready" handshake. Order:
    ///
    ///   1. If the bridge isn't running, or there is no pairing record
    ///      and no recent contact → decide as "not_installed".
    ///   2. Queue a fast ping command. Wait up to <paramref name="timeout"/>
    ///      for the matching <c>/result</c> payload.
    ///   3. Decide based on the outcome (success / timeout / error).
    /// </summary>
    public async Task<ThaiGameTranslator.Core.Models.BrowserBridgeStateSnapshot> EnsureReadyAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // A stopped bridge returns not_installed at once, with nothing queued.
        if (!IsRunning)
        {
            _logger?.Invoke("BrowserBridgeEnsureReady: bridge not running");
            return ThaiGameTranslator.Core.Services.BrowserBridgeStateSelector.Decide(
                paired: false,
                connectedRecently: false,
                lastPingOutcome: "not_installed");
        }

        // Paired if this session auto-paired or the pairing store lists any extension.
        // LoadOrCreate may create the record if none exists yet.
        bool paired = _lastPairedExtensionId is not null
            || (this._pairingStore is not null && this._pairingStore.LoadOrCreate().Pairing.PairedExtensions.Count > 0);

        // Without pairing and without contact in the last 30 s, the ping is skipped, so no command
        // is queued.
        if (!paired && !IsExtensionConnected)
        {
            _logger?.Invoke("BrowserBridgeEnsureReady: no pairing and no recent contact — extension not installed");
            return ThaiGameTranslator.Core.Services.BrowserBridgeStateSelector.Decide(
                paired: false,
                connectedRecently: false,
                lastPingOutcome: "not_installed");
        }

        var startMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The ping is delivered only if the extension polls within the timeout. If the wait ends
        // first, the command stays queued and is handed out on the next poll, and its late result
        // goes to the ping store.
        var commandId = QueuePingCommand();
        _logger?.Invoke($"BrowserBridgeEnsureReady: ping queued id={commandId} timeoutMs={(int)timeout.TotalMilliseconds}");

        var ping = await WaitForPingResultAsync(commandId, timeout, ct).ConfigureAwait(false);
        var elapsedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startMs;

        string outcome;
        // null means the timeout or caller cancellation ended the wait; ok=false from the
        // extension maps to network_error. For example, with a 3 s timeout and no /result, the
        // outcome is timeout and elapsedMs is about 3000.
        if (ping is null) outcome = "timeout";
        else if (!ping.Ok) outcome = "network_error";
        else outcome = "success";

        // connectedRecently is read again after the wait, because polls during the wait refresh
        // the contact stamp.
        var snapshot = ThaiGameTranslator.Core.Services.BrowserBridgeStateSelector.Decide(
            paired: paired,
            connectedRecently: IsExtensionConnected,
            lastPingOutcome: outcome);

        _logger?.Invoke($"BrowserBridgeEnsureReady: ready={snapshot.IsReady} health={snapshot.Health} " +
                        $"reason={snapshot.Reason} outcome={outcome} elapsedMs={elapsedMs}");
        return snapshot;
    }

    public string QueueSummarizePageCommand()
    {
        var commandId = NewCommandId("summary");
        var rect = new BrowserSelectionRect();
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "summarize_page",
                SelectionRect = rect
            });
        }
        _commandTypes[commandId] = "summarize_page";
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=summarize_page");
        return commandId;
    }

    /// <summary>Await the WebPageSummary matching commandId.</summary>
    public async Task<WebPageSummary?> WaitForSummaryResultAsync(string commandId, TimeSpan timeout, CancellationToken ct)
    {
        // Returns null for an empty id, on timeout and on caller cancellation; it never throws for
        // these cases.
        if (string.IsNullOrEmpty(commandId)) return null;
        // A result already parked by HandleResultAsync is returned without waiting.
        if (_summaryResultsByCommandId.TryRemove(commandId, out var preEnqueued)) return preEnqueued;
        var tcs = new TaskCompletionSource<WebPageSummary>(TaskCreationOptions.RunContinuationsAsynchronously);
        _summaryWaiters[commandId] = tcs;
        // Second check after registering. A /result that arrived between the first lookup and the
        // registration found no waiter and went to the store, so it is picked up here and the
        // waiter is withdrawn.
        if (_summaryResultsByCommandId.TryRemove(commandId, out var immediate))
        {
            _summaryWaiters.TryRemove(commandId, out _);
            return immediate;
        }
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            // WaitAsync gives up on the linked token, that is, on whichever of caller cancellation
            // or the timeout comes first.
            return await tcs.Task.WaitAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // With the waiter removed, a result that arrives later goes to the store instead of
            // completing a task that nobody reads.
            _summaryWaiters.TryRemove(commandId, out _);
            return null;
        }
    }

    /// <summary>Await the BrowserBridgePingResult matching commandId.</summary>
    public async Task<BrowserBridgePingResult?> WaitForPingResultAsync(string commandId, TimeSpan timeout, CancellationToken ct)
    {
        // Same two-step check, timeout and null-on-cancel rules as WaitForSummaryResultAsync,
        // applied to ping results.
        if (string.IsNullOrEmpty(commandId)) return null;
        if (_pingResultsByCommandId.TryRemove(commandId, out var preEnqueued)) return preEnqueued;
        var tcs = new TaskCompletionSource<BrowserBridgePingResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pingWaiters[commandId] = tcs;
        if (_pingResultsByCommandId.TryRemove(commandId, out var immediate))
        {
            _pingWaiters.TryRemove(commandId, out _);
            return immediate;
        }
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            return await tcs.Task.WaitAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _pingWaiters.TryRemove(commandId, out _);
            return null;
        }
    }

    /// <summary>
    /// Builds prefix-timestamp-guid. The timestamp is 18 characters and the GUID in N format is 32
    /// hex digits, so the total length is the prefix length plus 52. cmd gives 55 characters.
    /// manga_overlay, at 13 characters, gives 65 and loses its last GUID digit to the cut; every
    /// other prefix in this class stays at 63 or below.
    /// </summary>
    private static string NewCommandId(string prefix)
    {
        // Command ids are clamped to 64 characters.
        var raw = $"{prefix}-{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Guid.NewGuid():N}";
        return raw.Length <= 64 ? raw : raw.Substring(0, 64);
    }

    // DomTraversalV1 begin (0.22.0) — queue an extract_full_page command.
    public string QueueExtractFullPageCommand(BrowserExtractFullPageOptions? options = null)
    {
        // Full-page extraction has no dedicated result branch; its reply is parsed as the generic
        // BrowserBridgeResponse and read with WaitForResultAsync.
        var commandId = NewCommandId("dom");
        // Null options become defaults. HandlePollAsync also reads its maxBlocks fallback from a
        // fresh BrowserExtractFullPageOptions, so both defaults come from the same type.
        var opts = options ?? new BrowserExtractFullPageOptions();
        var rect = new BrowserSelectionRect();
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "extract_full_page",
                SelectionRect = rect,
                FullPageOptions = opts
            });
        }
        _commandTypes[commandId] = "extract_full_page";
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=extract_full_page " +
                        $"mode={opts.Mode} maxBlocks={opts.MaxBlocks} includeVisibleRects={opts.IncludeVisibleRects}");
        return commandId;
    }
    // DomTraversalV1 end

    // MangaOverlayV0 (0.26.0) — queue an apply_manga_overlays command.
    public string QueueApplyMangaOverlaysCommand(BrowserApplyMangaOverlaysOptions options)
    {
        // Options are stored as given. HandlePollAsync fills absent parts with defaults: manga
        // layout, an empty group id and rectangle, and an empty item list. The result travels the
        // generic BrowserBridgeResponse path.
        var commandId = NewCommandId("manga_overlay");
        var rect = new BrowserSelectionRect();
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "apply_manga_overlays",
                SelectionRect = rect,
                MangaOverlayOptions = options
            });
        }
        _commandTypes[commandId] = "apply_manga_overlays";
        _logger?.Invoke($"BrowserMangaOverlayApply: queued items={options.Items.Count} groupId={options.GroupId} " +
                        $"layout={options.Layout}");
        return commandId;
    }

    // MangaOverlayV0 — queue a clear_manga_overlays command.
    public string QueueClearMangaOverlaysCommand(BrowserClearMangaOverlaysOptions options)
    {
        // A null GroupId is logged as (all) and sent to the extension as JSON null.
        var commandId = NewCommandId("manga_clear");
        var rect = new BrowserSelectionRect();
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "clear_manga_overlays",
                SelectionRect = rect,
                MangaClearOptions = options
            });
        }
        _commandTypes[commandId] = "clear_manga_overlays";
        _logger?.Invoke("BrowserMangaOverlay: clear requested groupId=" + (options.GroupId ?? "(all)"));
        return commandId;
    }

    /// <summary>
    /// A null or blank title is sent to the extension as null. The log shows (active tab) only for
    /// null.
    /// </summary>
    public string QueueSelectCropRegionCommand(string? targetWindowTitle)
    {
        var commandId = NewCommandId("crop");
        lock (_lock)
        {
            _queue.Enqueue(new PendingCommand
            {
                CommandId = commandId,
                Type = "select_crop_region",
                SelectionRect = new BrowserSelectionRect(),
                TargetWindowTitle = targetWindowTitle
            });
        }
        _commandTypes[commandId] = "select_crop_region";
        _logger?.Invoke($"BrowserBridge: command queued id={commandId} type=select_crop_region " +
                        $"title={targetWindowTitle ?? "(active tab)"}");
        return commandId;
    }

    /// <summary>A result delivered in process, as a /result post would, for a command this server queued; false for any other id.</summary>
    public bool CompleteResult(string commandId, BrowserBridgeResponse response)
    {
        // Removing the type entry first means each queued command can be resolved once. A later
        // /result for the same id finds no type and takes the generic branch, and a second call
        // here returns false.
        if (!_commandTypes.TryRemove(commandId, out _)) return false;
        // The response always goes to the generic waiter or store, whatever type the command was
        // queued with.
        if (_waiters.TryRemove(commandId, out var tcs)) tcs.TrySetResult(response);
        else _resultsByCommandId[commandId] = response;
        return true;
    }

    public async Task<BrowserBridgeResponse?> WaitForResultAsync(string commandId, TimeSpan timeout, CancellationToken ct = default)
    {
        // Returns null for an empty id, on timeout and on caller cancellation.
        if (string.IsNullOrEmpty(commandId)) return null;

        // Check the early-result cache first: the result may have landed
        // before this call.
        if (_resultsByCommandId.TryRemove(commandId, out var preEnqueued))
        {
            return preEnqueued;
        }

        // GetOrAdd means two callers waiting on the same id share one task, and with it each
        // other's cancellation.
        var tcs = _waiters.GetOrAdd(commandId, _ => new TaskCompletionSource<BrowserBridgeResponse>(TaskCreationOptions.RunContinuationsAsynchronously));

        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        // When the caller's token or the timeout fires, the registration cancels the task, which
        // ends the await below with OperationCanceledException. Disposing the registration when
        // the method exits keeps a later cancellation from firing on it.
        using var cancelReg = linkedCts.Token.Register(() => tcs.TrySetCanceled(linkedCts.Token));

        try
        {
            return await tcs.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The waiter is dropped so that a late result goes to the early-result store instead.
            _waiters.TryRemove(commandId, out _);
            return null;
        }
    }

    public async Task<BrowserApplyTranslationsResponse?> WaitForApplyResultAsync(string commandId, TimeSpan timeout, CancellationToken ct = default)
    {
        // Same pattern as WaitForResultAsync, applied to the apply, clear and restore results that
        // HandleResultAsync parses as BrowserApplyTranslationsResponse.
        if (string.IsNullOrEmpty(commandId)) return null;

        if (_applyResultsByCommandId.TryRemove(commandId, out var preEnqueued))
        {
            return preEnqueued;
        }

        var tcs = _applyWaiters.GetOrAdd(commandId, _ => new TaskCompletionSource<BrowserApplyTranslationsResponse>(TaskCreationOptions.RunContinuationsAsynchronously));

        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        using var cancelReg = linkedCts.Token.Register(() => tcs.TrySetCanceled(linkedCts.Token));

        try
        {
            return await tcs.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _applyWaiters.TryRemove(commandId, out _);
            return null;
        }
    }

    /// <summary>
    /// Same pattern as WaitForResultAsync, applied to probe_active_tab results.
    /// </summary>
    public async Task<BrowserProbeResponse?> WaitForProbeResultAsync(string commandId, TimeSpan timeout, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(commandId)) return null;

        if (_probeResultsByCommandId.TryRemove(commandId, out var preEnqueued))
        {
            return preEnqueued;
        }

        var tcs = _probeWaiters.GetOrAdd(commandId, _ => new TaskCompletionSource<BrowserProbeResponse>(TaskCreationOptions.RunContinuationsAsynchronously));

        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        using var cancelReg = linkedCts.Token.Register(() => tcs.TrySetCanceled(linkedCts.Token));

        try
        {
            return await tcs.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _probeWaiters.TryRemove(commandId, out _);
            return null;
        }
    }

    // ----- HTTP loop -------------------------------------------------

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // The listener is captured once so that StopAsync setting the field to null cannot swap it
        // mid-loop.
        var listener = _listener;
        if (listener is null) return;
        while (!ct.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext ctx;
            // Stopping or closing the listener makes GetContextAsync throw one of these, which
            // ends the loop quietly.
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            catch (HttpListenerException) { return; }

            // Each request is handled on its own pool task and is not awaited, so a slow handler
            // such as a long OCR call does not delay later polls. Handlers can therefore run
            // concurrently.
            _ = Task.Run(() => HandleAsync(ctx, ct), ct);
        }
    }

    /// <summary>
    /// Routes one request. OPTIONS preflight is answered before CORS headers or auth. /hello and
    /// /auto-pair are served without the token. Every other path must carry the exact session
    /// token, and only then is the contact stamp refreshed. Routes match by path suffix, and
    /// anything unmatched gets 404.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        try
        {
            var path = ctx.Request.Url?.AbsolutePath ?? string.Empty;
            if (string.Equals(ctx.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                HandlePreflight(ctx);
                return;
            }
            // Access-Control-Allow-Origin is reflected only for allowed extension origins. Other
            // callers are still routed, but a browser will not let a page read the reply.
            ApplyCorsResponseHeaders(ctx);

            // /hello doesn't require the session token — extension uses it
            // to confirm protocol version + endpoint layout before auto-pairing.
            if (path.EndsWith("/hello", StringComparison.OrdinalIgnoreCase))
            {
                await HandleHelloAsync(ctx, ct).ConfigureAwait(false);
                return;
            }

            // /auto-pair validates the caller's address, Origin and
            // extension_id against the _autoPairOptions allow-list before
            // granting the token.
            if (path.EndsWith("/auto-pair", StringComparison.OrdinalIgnoreCase))
            {
                await HandleAutoPairAsync(ctx, ct).ConfigureAwait(false);
                return;
            }

            var header = ctx.Request.Headers["X-TGT-Session"];
            // Ordinal, exact comparison. A mismatch or a missing header gets 401 with an empty
            // body.
            if (!string.Equals(header, _sessionToken, StringComparison.Ordinal))
            {
                _logger?.Invoke($"BrowserBridge: rejected request reason=invalid_token path={path}");
                ctx.Response.StatusCode = 401;
                ctx.Response.Close();
                return;
            }

            // Every authenticated request counts as contact, not only /status and /poll, so
            // /result or /refine also keep IsExtensionConnected true.
            _lastExtensionContactUtc = DateTime.UtcNow;

            // v1.9.5 — every successful poll/status hit writes a log line
            // and publishes the connection state.
            if (path.EndsWith("/status", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith("/poll", StringComparison.OrdinalIgnoreCase))
            {
                var extIdHdr = ctx.Request.Headers["X-TGT-Extension-Id"];
                var extVerHdr = ctx.Request.Headers["X-TGT-Extension-Version"];
                // The id from the header is preferred. Without it, the log shows the id from the
                // last auto-pair, or (unknown).
                var effectiveId = string.IsNullOrEmpty(extIdHdr) ? (_lastPairedExtensionId ?? "(unknown)") : extIdHdr;
                var extVerStr = string.IsNullOrEmpty(extVerHdr) ? "" : " v=" + extVerHdr;
                // The last path segment names the route in the log line, for example poll or
                // status.
                _logger?.Invoke($"BrowserBridge: {path.Split('/').Last()} hit extensionId={effectiveId}{extVerStr}");
                // v8E.8.2 — feed real extension id + version through.
                // v8E.11 — also forward the Host header so
                // PublishExtensionHit can compare against the expected
                // BridgeUrl and warn on stale extension ports.
                var actualHost = ctx.Request.Headers["Host"];
                // An empty id header hands over the last paired id instead. The raw Host header
                // goes along for the URL comparison.
                PublishExtensionHit(path,
                    extensionId: (!string.IsNullOrEmpty(extIdHdr)) ? extIdHdr : _lastPairedExtensionId,
                    extensionVersion: extVerHdr,
                    actualHost: actualHost);
            }

            // /poll and /status first pass through the diagnostics block above, then reach their
            // own handlers here.
            if (path.EndsWith("/poll", StringComparison.OrdinalIgnoreCase))
            {
                await HandlePollAsync(ctx, ct).ConfigureAwait(false);
                return;
            }
            if (path.EndsWith("/result", StringComparison.OrdinalIgnoreCase))
            {
                await HandleResultAsync(ctx, ct).ConfigureAwait(false);
                return;
            }
            if (path.EndsWith("/status", StringComparison.OrdinalIgnoreCase))
            {
                await HandleStatusAsync(ctx, ct).ConfigureAwait(false);
                return;
            }
            if (path.EndsWith("/ocr-request", StringComparison.OrdinalIgnoreCase))
            {
                await HandleOcrRequestAsync(ctx, ct).ConfigureAwait(false);
                return;
            }

            // Extract more now.
            // Optional body parse for {StyleId, ForceRender, Origin}.
            // Older extension builds POST with no body; the parse keeps
            // the defaults.
            if (path.EndsWith("/extract-more-now", StringComparison.OrdinalIgnoreCase))
            {
                await HandleExtractMoreNowAsync(ctx, ct).ConfigureAwait(false);
                return;
            }

            if (path.EndsWith("/stop-translation", StringComparison.OrdinalIgnoreCase))
            {
                await HandleStopTranslationAsync(ctx, ct).ConfigureAwait(false);
                return;
            }

            // Refine a single translated block.
            if (path.EndsWith("/refine", StringComparison.OrdinalIgnoreCase))
            {
                await HandleRefineAsync(ctx, ct).ConfigureAwait(false);
                return;
            }

            // Read-aloud v1 — extension read-aloud button POSTs the source
            // text + voice; desktop runs the TTS handler and returns the
            // audio result. The provider key never touches the extension.
            if (path.EndsWith("/tts-synthesize", StringComparison.OrdinalIgnoreCase))
            {
                await HandleTtsSynthesizeAsync(ctx, ct).ConfigureAwait(false);
                return;
            }

            // Live Interpreter — the extension page posts captured inbound
            // audio here for the desktop to process.
            if (path.EndsWith("/live-interpreter-inbound-audio", StringComparison.OrdinalIgnoreCase))
            {
                await HandleLiveInterpreterInboundAudioAsync(ctx, ct).ConfigureAwait(false);
                return;
            }

            // Page-language summary. Extension POSTs the page's advertised
            // language signals (html[lang], content-language meta,
            // og:locale, visible-text sample) so the desktop can resolve a
            // single per-source language decision.
            if (path.EndsWith("/page-language", StringComparison.OrdinalIgnoreCase))
            {
                await HandlePageLanguageAsync(ctx, ct).ConfigureAwait(false);
                return;
            }

            // Authenticated request with a suffix that no route matches.
            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
        catch (Exception ex)
        {
            // Also receives the OperationCanceledException that several handlers rethrow. Setting
            // 500 can fail when the response is already closed, hence the inner catch.
            _logger?.Invoke($"BrowserBridge: handler threw {ex.GetType().Name}: {ex.Message}");
            try
            {
                ctx.Response.StatusCode = 500;
                ctx.Response.Close();
            }
            catch { }
        }
    }

    /// <summary>
    /// Unauthenticated GET that the extension uses to learn the protocol version and route layout.
    /// Other methods get 405.
    /// </summary>
    private async Task HandleHelloAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        if (!string.Equals(ctx.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }
        var origin = ctx.Request.Headers["Origin"] ?? string.Empty;
        var userAgent = ctx.Request.UserAgent ?? string.Empty;
        _logger?.Invoke($"BrowserBridge: hello origin={origin} userAgent={userAgent}");

        // pairingActive is always true, and bridgeId is empty without a pairing store. The session
        // token is not part of this reply; only auto-pair hands it out.
        var body = JsonSerializer.Serialize(new
        {
            ok = true,
            bridge = "ThaiGameTranslator",
            protocolVersion = BridgeVersion,
            bridgeId = _bridgeId,
            pairingActive = true,
            autoPaired = IsAutoPaired,
            lastPairedExtensionId = _lastPairedExtensionId,
            autoPairEndpoint = "/browser-bridge/auto-pair",
            statusEndpoint = "/browser-bridge/status",
            pollEndpoint = "/browser-bridge/poll",
            resultEndpoint = "/browser-bridge/result",
        });
        await WriteJsonAsync(ctx.Response, body, ct).ConfigureAwait(false);
    }

    private async Task HandlePollAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        PendingCommand? cmd;
        lock (_lock)
        {
            // Takes the oldest command. It leaves the queue here, so it is not offered again even
            // if writing the reply fails.
            cmd = _queue.Count > 0 ? _queue.Dequeue() : null;
        }

        // An empty queue answers 204 with no body, which the extension treats as idle.
        if (cmd is null)
        {
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            return;
        }

        // Each type gets its own JSON shape, with defaults filled in inline: probe flags default
        // to true, full-page mode to viewport, apply to overlay/preview/th with an empty list, and
        // manga layout to manga. Both live interpreter shapes always send sourceLanguage th. An
        // unrecognised type falls through to the last branch, the extract_text shape without
        // extractContext. A new command type needs a branch here, or it is sent in that
        // selection-rectangle shape.
        var body = cmd.Type == "probe_active_tab"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                includeVisibleStats = cmd.ProbeOptions?.IncludeVisibleStats ?? true,
                includeArticleCandidates = cmd.ProbeOptions?.IncludeArticleCandidates ?? true,
                targetHint = cmd.ProbeOptions?.TargetHint
            })
            : cmd.Type == "extract_full_page"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                mode = cmd.FullPageOptions?.Mode ?? "viewport",
                maxBlocks = cmd.FullPageOptions?.MaxBlocks ?? new BrowserExtractFullPageOptions().MaxBlocks,
                includeVisibleRects = cmd.FullPageOptions?.IncludeVisibleRects ?? false,
                contextHint = cmd.FullPageOptions?.ContextHint ?? "manual_dom_click"
            })
            : cmd.Type == "apply_translations"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                displayMode = cmd.ApplyOptions?.DisplayMode ?? "overlay",
                phase = cmd.ApplyOptions?.Phase ?? "preview",
                targetLang = cmd.ApplyOptions?.TargetLang ?? "th",
                translations = cmd.ApplyOptions?.Translations ?? Array.Empty<BrowserApplyTranslationItem>()
            })
            : cmd.Type == "clear_translations" || cmd.Type == "restore_original_text"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type
            })
            : cmd.Type == "apply_manga_overlays"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                groupId = cmd.MangaOverlayOptions?.GroupId ?? string.Empty,
                layout = cmd.MangaOverlayOptions?.Layout ?? "manga",
                selectedRectViewportCss = cmd.MangaOverlayOptions?.SelectedRectViewportCss ?? new BrowserViewportRect(),
                items = cmd.MangaOverlayOptions?.Items ?? Array.Empty<BrowserMangaOverlayItem>()
            })
            : cmd.Type == "clear_manga_overlays"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                groupId = cmd.MangaClearOptions?.GroupId
            })
            : cmd.Type == "browser_bridge_ping"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                issuedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            })
            : cmd.Type == "live_interpreter_set_state"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                enabled = cmd.LiveInterpreterEnabled ?? false,
                sourceLanguage = "th",
                targetLanguage = cmd.LiveInterpreterTargetLanguage ?? string.Empty,
                voiceGender = cmd.LiveInterpreterVoiceGender ?? string.Empty,
                targetWindowTitle = string.IsNullOrWhiteSpace(cmd.LiveInterpreterTargetWindowTitle) ? null : cmd.LiveInterpreterTargetWindowTitle,
                issuedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            })
            : cmd.Type == "live_interpreter_audio"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                audioBase64 = cmd.LiveInterpreterAudioBase64 ?? string.Empty,
                mime = cmd.LiveInterpreterAudioMime ?? "audio/wav",
                sourceLanguage = "th",
                targetLanguage = cmd.LiveInterpreterTargetLanguage ?? string.Empty,
                translatedText = cmd.LiveInterpreterTranslatedText ?? string.Empty,
                targetWindowTitle = string.IsNullOrWhiteSpace(cmd.LiveInterpreterTargetWindowTitle) ? null : cmd.LiveInterpreterTargetWindowTitle,
                issuedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            })
            : cmd.Type == "summarize_page"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type
            })
            : cmd.Type == "select_crop_region"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                targetWindowTitle = string.IsNullOrWhiteSpace(cmd.TargetWindowTitle) ? null : cmd.TargetWindowTitle
            })
            : cmd.Type == "extract_text"
            ? JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                selectionRect = new
                {
                    x = cmd.SelectionRect.X,
                    y = cmd.SelectionRect.Y,
                    width = cmd.SelectionRect.Width,
                    height = cmd.SelectionRect.Height,
                    coordinateSpace = cmd.SelectionRect.CoordinateSpace.ToString().ToLowerInvariant()
                },
                extractContext = cmd.ExtractContext is null ? null : new
                {
                    browserWindowScreenRect = cmd.ExtractContext.BrowserWindowScreenRect is null ? null : new
                    {
                        x = cmd.ExtractContext.BrowserWindowScreenRect.X,
                        y = cmd.ExtractContext.BrowserWindowScreenRect.Y,
                        width = cmd.ExtractContext.BrowserWindowScreenRect.Width,
                        height = cmd.ExtractContext.BrowserWindowScreenRect.Height,
                        coordinateSpace = "screen"
                    },
                    dpiScale = cmd.ExtractContext.DpiScale,
                    targetBrowser = cmd.ExtractContext.TargetBrowser,
                    targetHwnd = cmd.ExtractContext.TargetHwnd,
                    timestampMs = cmd.ExtractContext.TimestampMs
                }
            })
            : JsonSerializer.Serialize(new
            {
                commandId = cmd.CommandId,
                type = cmd.Type,
                selectionRect = new
                {
                    x = cmd.SelectionRect.X,
                    y = cmd.SelectionRect.Y,
                    width = cmd.SelectionRect.Width,
                    height = cmd.SelectionRect.Height,
                    coordinateSpace = cmd.SelectionRect.CoordinateSpace.ToString().ToLowerInvariant()
                }
            });
        // Written with status 200 and an exact content length.
        await WriteJsonAsync(ctx.Response, body, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the extension's answer to a queued command. The envelope gives the command id and a
    /// raw payload. The type recorded at queue time decides which model the payload is parsed into
    /// and which waiter or early-result store receives it. Malformed input gets 400, and accepted
    /// results get 200 with an empty body.
    /// </summary>
    private async Task HandleResultAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
        // The body is read with the request's declared encoding, or UTF-8 when none is declared.
        var raw = await reader.ReadToEndAsync(ct).ConfigureAwait(false);

        string? commandId;
        JsonElement payload;
        try
        {
            var envelope = JsonSerializer.Deserialize<RawResultEnvelope>(raw);
            // A missing payload property leaves the JsonElement at its default, whose ValueKind is
            // Undefined. A payload of JSON null is present, passes this check, and deserializes to
            // null in the typed branches below, which answer 400.
            if (envelope is null || string.IsNullOrEmpty(envelope.CommandId) || envelope.Payload.ValueKind == JsonValueKind.Undefined)
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            commandId = envelope.CommandId;
            payload = envelope.Payload;
        }
        catch
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        // Removing the type makes each queued command dispatchable once. An id that was never
        // queued, or that was already answered, yields null and takes the generic branch at the
        // end.
        _commandTypes.TryRemove(commandId, out var commandType);

        // Parse errors and null payloads both end in 400, without touching any waiter.
        if (string.Equals(commandType, "probe_active_tab", StringComparison.Ordinal))
        {
            BrowserProbeResponse? probeResponse;
            try { probeResponse = JsonSerializer.Deserialize<BrowserProbeResponse>(payload); }
            catch (Exception ex)
            {
                _logger?.Invoke($"BrowserBridge: probe result parse failed id={commandId} {ex.GetType().Name}: {ex.Message}");
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            if (probeResponse is null)
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            _logger?.Invoke($"BrowserBridge: probe result received id={commandId} ok={probeResponse.Ok} " +
                            $"pageKind={probeResponse.PageKind} recommended={probeResponse.RecommendedSourceMode} reason={probeResponse.Reason}");
            // Completes a waiting caller if there is one; otherwise the result is parked for a
            // later WaitForProbeResultAsync.
            if (_probeWaiters.TryRemove(commandId, out var probeWaiter))
            {
                probeWaiter.TrySetResult(probeResponse);
            }
            else
            {
                _probeResultsByCommandId[commandId] = probeResponse;
            }
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
            return;
        }

        // v1.9.0 — summarize_page result handling ---------------------------
        if (string.Equals(commandType, "summarize_page", StringComparison.Ordinal))
        {
            // summarize_page follows the probe pattern: parse, log, hand to a waiter or park in
            // the summary store.
            WebPageSummary? summary;
            try { summary = JsonSerializer.Deserialize<WebPageSummary>(payload); }
            catch (Exception ex)
            {
                _logger?.Invoke($"BrowserBridge: summary result parse failed id={commandId} {ex.GetType().Name}: {ex.Message}");
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            if (summary is null)
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            _logger?.Invoke($"BrowserBridge: summary result received id={commandId} " +
                            $"url={summary.Url} visibleText={summary.VisibleTextLength} " +
                            $"paragraphs={summary.ParagraphCount} mainCandidates={summary.MainCandidateCount}");
            if (_summaryWaiters.TryRemove(commandId, out var summaryWaiter))
            {
                summaryWaiter.TrySetResult(summary);
            }
            else
            {
                _summaryResultsByCommandId[commandId] = summary;
            }
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
            return;
        }

        // v1.9.0 — browser_bridge_ping result handling -----------------------
        if (string.Equals(commandType, "browser_bridge_ping", StringComparison.Ordinal))
        {
            // Ping follows the same pattern; a parked ping result is what a late
            // WaitForPingResultAsync picks up.
            BrowserBridgePingResult? pingResult;
            try { pingResult = JsonSerializer.Deserialize<BrowserBridgePingResult>(payload); }
            catch (Exception ex)
            {
                _logger?.Invoke($"BrowserBridge: ping result parse failed id={commandId} {ex.GetType().Name}: {ex.Message}");
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            if (pingResult is null)
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            _logger?.Invoke($"BrowserBridge: ping result received id={commandId} ok={pingResult.Ok} " +
                            $"extensionId={pingResult.ExtensionId} browser={pingResult.Browser}");
            if (_pingWaiters.TryRemove(commandId, out var pingWaiter))
            {
                pingWaiter.TrySetResult(pingResult);
            }
            else
            {
                _pingResultsByCommandId[commandId] = pingResult;
            }
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
            return;
        }

        // The three DOM-editing commands share one response model and one waiter dictionary, so
        // one apply-style wait covers any of them.
        if (string.Equals(commandType, "apply_translations", StringComparison.Ordinal)
            || string.Equals(commandType, "clear_translations", StringComparison.Ordinal)
            || string.Equals(commandType, "restore_original_text", StringComparison.Ordinal))
        {
            BrowserApplyTranslationsResponse? applyResponse;
            try { applyResponse = JsonSerializer.Deserialize<BrowserApplyTranslationsResponse>(payload); }
            catch (Exception ex)
            {
                _logger?.Invoke($"BrowserBridge: apply result parse failed id={commandId} {ex.GetType().Name}: {ex.Message}");
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            if (applyResponse is null)
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }
            _logger?.Invoke($"BrowserBridge: result received id={commandId} ok={applyResponse.Ok} applied={applyResponse.Applied} " +
                            $"missing={applyResponse.MissingBlockIds.Count}");
            if (_applyWaiters.TryRemove(commandId, out var applyWaiter))
            {
                applyWaiter.TrySetResult(applyResponse);
            }
            else
            {
                _applyResultsByCommandId[commandId] = applyResponse;
            }
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
            return;
        }

        if (string.Equals(commandType, "live_interpreter_set_state", StringComparison.Ordinal)
            || string.Equals(commandType, "live_interpreter_audio", StringComparison.Ordinal))
        {
            // Both live-interpreter commands return a simple
            // { ok, error } shape — surface as a quiet log line.
            bool lkOk = false;
            // Live interpreter replies are only logged, and the extension always gets 200. ok
            // stays false unless the payload has a JSON boolean ok. A non-string error makes
            // GetString throw, which the empty catch absorbs.
            string? lkErr = null;
            try
            {
                if (payload.TryGetProperty("ok", out var lkOkEl))
                {
                    if (lkOkEl.ValueKind == JsonValueKind.True || lkOkEl.ValueKind == JsonValueKind.False)
                        lkOk = lkOkEl.GetBoolean();
                }
                if (payload.TryGetProperty("error", out var lkErrEl))
                    lkErr = lkErrEl.GetString();
            }
            catch { }
            _logger?.Invoke($"BrowserBridge: live interpreter result received id={commandId} " +
                            $"type={commandType} ok={lkOk} error={lkErr ?? ""}");
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
            return;
        }

        // Generic path: extract_text, extract_full_page, manga overlay, crop and any id without a
        // recorded type all end up here as BrowserBridgeResponse.
        BrowserBridgeResponse? response;
        try
        {
            response = JsonSerializer.Deserialize<BrowserBridgeResponse>(payload);
        }
        catch
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        if (response is null)
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        _logger?.Invoke($"BrowserBridge: result received id={commandId} ok={response.Ok} " +
                        $"blocks={response.Blocks.Count} url={response.Url}");

        // Hands the result to the waiter if one exists; otherwise the result is parked for a later
        // WaitForResultAsync call.
        if (_waiters.TryRemove(commandId, out var tcs))
        {
            tcs.TrySetResult(response);
        }
        else
        {
            // Early-result store: WaitForResultAsync reads from this when
            // the result lands before it registers a waiter.
            _resultsByCommandId[commandId] = response;
        }
        ctx.Response.StatusCode = 200;
        ctx.Response.Close();
    }

    /// <summary>
    /// Receives bounded overlay-crop requests from the extension,
    /// dispatches to the registered OCR/translate hook, and returns the
    /// result. Auth is the same session token required by /poll and
    /// /result.
    /// </summary>
    public Func<BrowserOcrRequest, CancellationToken, Task<BrowserOcrResponse>>? BrowserOcrHandler { get; set; }

    /// <summary>
    /// Page-language summary — extension POSTs the page's advertised
    /// language signals. Desktop invokes <see cref="PageLanguageHandler"/>
    /// to resolve the per-source page language summary; the response
    /// carries the resolved code + the selected recognition model.
    /// </summary>
    private async Task HandlePageLanguageAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        // Accepts only POST; the body must be a PageLanguageSummaryRequest.
        if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }
        string raw;
        // The body is read with the declared encoding, or UTF-8 when none is declared, before
        // parsing.
        using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            raw = await reader.ReadToEndAsync(ct).ConfigureAwait(false);

        PageLanguageSummaryRequest? req;
        try { req = JsonSerializer.Deserialize<PageLanguageSummaryRequest>(raw); }
        catch (Exception ex)
        {
            _logger?.Invoke($"BrowserBridge: page_language parse failed {ex.GetType().Name}: {ex.Message}");
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }
        if (req is null)
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        _logger?.Invoke($"BrowserBridge: page_language received tabId={req.TabId} " +
                        $"trigger={req.Trigger ?? "(unset)"} " +
                        $"htmlLang={req.HtmlLang ?? "(empty)"} " +
                        $"metaLang={req.MetaLanguage ?? "(empty)"} " +
                        $"ogLocale={req.OgLocale ?? "(empty)"} " +
                        $"sampleLen={req.VisibleTextSample?.Length ?? 0}");

        PageLanguageSummaryResponse response;
        try
        {
            // The hook's response is serialized as it is returned.
            if (PageLanguageHandler is not null)
            {
                response = await PageLanguageHandler(req, ct).ConfigureAwait(false);
            }
            else
            {
                // Without a handler the reply still says Ok=true, with auto languages, a fallback
                // source and an Error text naming the missing handler.
                response = new PageLanguageSummaryResponse
                {
                    Ok = true,
                    SourceKey = string.Empty,
                    EffectiveLang = "auto",
                    DetectedLang = "auto",
                    LangSource = "fallback",
                    SelectedRecModel = "ppocrv5_mobile_rec",
                    Confidence = 0,
                    Version = 0,
                    Error = "page_language handler not wired",
                };
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown to HandleAsync, which answers 500. Any other handler
            // failure becomes an Ok=false JSON reply with status 200.
            _logger?.Invoke($"BrowserBridge: page_language handler threw {ex.GetType().Name}: {ex.Message}");
            response = new PageLanguageSummaryResponse
            {
                Ok = false,
                EffectiveLang = "auto",
                Error = ex.GetType().Name + ": " + ex.Message,
            };
        }

        var payload = JsonSerializer.Serialize(response);
        await WriteJsonAsync(ctx.Response, payload, ct).ConfigureAwait(false);
    }

    private async Task HandleOcrRequestAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        // Accepts only POST; the body is parsed as BrowserOcrRequest.
        if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }

        // JSON deserialization into BrowserOcrRequest. Body
        // contents stay in memory only.

        using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
        var raw = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        BrowserOcrRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<BrowserOcrRequest>(raw);
        }
        catch
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        // BoxId is required; every reply built here copies it back so the extension can match
        // answers to boxes.
        if (request is null || string.IsNullOrEmpty(request.BoxId))
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        // Log fresh drag boxes and retries differently so duplicate box
        // ids can be told apart in the log.
        if (string.Equals(request.Trigger, "drag", StringComparison.Ordinal))
        {
            // Trigger drag is logged as a new box. Any other trigger value, null included, is
            // logged as a retry.
            _logger?.Invoke($"BrowserOcrBox: created boxId={request.BoxId} " +
                            $"rect=({request.ViewportRect.X},{request.ViewportRect.Y} {request.ViewportRect.Width}x{request.ViewportRect.Height})");
        }
        else
        {
            _logger?.Invoke($"BrowserOcrBox: retry boxId={request.BoxId} " +
                            $"rect=({request.ViewportRect.X},{request.ViewportRect.Y} {request.ViewportRect.Width}x{request.ViewportRect.Height}) " +
                            $"trigger={request.Trigger}");
        }

        _logger?.Invoke($"BrowserOcrBox: request received boxId={request.BoxId} trigger={request.Trigger} " +
                        $"viewport=({request.ViewportRect.X},{request.ViewportRect.Y} {request.ViewportRect.Width}x{request.ViewportRect.Height}) " +
                        $"dpr={request.DevicePixelRatio:F2} url={request.PageUrl}");
        // v0.17.0 — DomTraversal: surface the browser_region_dom minimal
        // log. Only fires when sourceKind is the DOM-derived path.
        if (!string.IsNullOrEmpty(request.SourceKind)
            && request.SourceKind.Equals("browser_region_dom", StringComparison.OrdinalIgnoreCase))
        {
            // The extra DOM line fires only when source_kind is browser_region_dom, ignoring case.
            _logger?.Invoke($"[extension-dom] received blocks=1 trigger={request.Trigger} " +
                            $"chars={(request.DomSourceText ?? string.Empty).Length} " +
                            $"boxId={request.BoxId}");
        }

        BrowserOcrResponse response;
        try
        {
            // Without a handler, a placeholder reply with Ok=true describes the region size and
            // page URL.
            if (BrowserOcrHandler is not null)
            {
                response = await BrowserOcrHandler(request, ct).ConfigureAwait(false);
            }
            else
            {
                // Stub response when no handler is registered.
                response = new BrowserOcrResponse
                {
                    BoxId = request.BoxId,
                    Ok = true,
                    OriginalText = "(stub) selected region " +
                                   $"{request.ViewportRect.Width}x{request.ViewportRect.Height} on {request.PageUrl}",
                    TranslatedText = "(stub) Phase 9 wires the desktop OCR + translate pipeline.",
                    Provider = "stub",
                    OcrEngine = "stub",
                };
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Handler failures other than cancellation become an Ok=false reply with status 200
            // and error as both provider and engine; cancellation goes up to HandleAsync.
            _logger?.Invoke($"BrowserOcrBox: handler threw {ex.GetType().Name}: {ex.Message}");
            response = new BrowserOcrResponse
            {
                BoxId = request.BoxId,
                Ok = false,
                Error = ex.GetType().Name + ": " + ex.Message,
                Provider = "error",
                OcrEngine = "error",
            };
        }

        var payload = JsonSerializer.Serialize(response);
        await WriteJsonAsync(ctx.Response, payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST /browser-bridge/stop-translation.
    /// Called by the extension to stop the active translation. Runs the
    /// registered StopTranslationHandler and reports whether it ran.
    /// </summary>
    private async Task HandleStopTranslationAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        // Accepts only POST. Runs StopTranslationHandler and reports both whether a handler ran
        // and what it returned.
        if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }
        var handler = this.StopTranslationHandler;
        bool stopped = false;
        // ok in the reply means a handler ran, separately from stopped, which is the handler's own
        // answer.
        bool ranSomething = false;
        try
        {
            if (handler is not null)
            {
                stopped = await handler(ct).ConfigureAwait(false);
                ranSomething = true;
            }
            else
            {
                _logger?.Invoke("BrowserBridge: stop-translation skipped reason=no_handler_registered");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger?.Invoke($"BrowserBridge: stop-translation handler threw {ex.GetType().Name}: {ex.Message}");
            // Handler failures are reported as ok=false with status 200.
            var errPayload = JsonSerializer.Serialize(new { ok = false, error = ex.GetType().Name + ": " + ex.Message });
            await WriteJsonAsync(ctx.Response, errPayload, ct).ConfigureAwait(false);
            return;
        }

        _logger?.Invoke($"BrowserBridge: stop-translation handled ran={ranSomething} stopped={stopped}");
        var body = JsonSerializer.Serialize(new
        {
            ok = ranSomething,
            stopped = stopped,
            reason = ranSomething ? "ok" : "no_handler",
        });
        await WriteJsonAsync(ctx.Response, body, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// v8C.22.1.1 — soft-stop hook, so the extension stop path and the
    /// desktop stop path can share one cancellation flow.
    /// Returns true when at least one in-flight capture was cancelled.
    /// </summary>
    public Func<CancellationToken, Task<bool>>? StopTranslationHandler { get; set; }

    /// <summary>
    /// Accepts only POST. Parses optional extraction options from the body, calls the extract-more
    /// hook and replies with the new block count.
    /// </summary>
    private async Task HandleExtractMoreNowAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }

        // Optional JSON body. Extension builds may send
        // {style_id, force_render, origin, ...}; all fields are optional
        // and the defaults below are kept when no body is sent.
        var opts = new ExtractMoreRequestOptions(
            StyleId: null,
            ForceRender: false,
            Origin: null);
        // Defaults for a missing, empty or unparsable body: every string null and ForceRender
        // false.
        try
        {
            // The body is decoded as UTF-8 regardless of the request's declared encoding, and this
            // read does not observe ct.
            using var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var bodyRaw = await sr.ReadToEndAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(bodyRaw))
            {
                // Any JSON parse error jumps to the catch below and keeps the plain defaults.
                using var doc = JsonDocument.Parse(bodyRaw);
                var root = doc.RootElement;
                string? styleId = null;
                bool forceRender = false;
                string? origin = null;
                string? styleLabel = null;
                // v0.17.0 DomTraversalV1 — sidecar metadata for the
                // JSONL log labelling. All optional.
                string? sourceKind = null;
                string? captureMethod = null;
                string? contentType = null;
                string? domRequestId = null;
                string? targetLang = null;
                // A non-object root, such as an array, skips field extraction but still reaches
                // the defaulting below.
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // Each field is taken only when it has the expected JSON type; a number for
                    // style_id, for example, is ignored.
                    if (root.TryGetProperty("style_id", out var sid) && sid.ValueKind == JsonValueKind.String)
                        styleId = sid.GetString();
                    // force_render accepts only JSON true or false; the string "true" leaves it
                    // false.
                    if (root.TryGetProperty("force_render", out var fr))
                    {
                        if (fr.ValueKind == JsonValueKind.True || fr.ValueKind == JsonValueKind.False)
                            forceRender = fr.GetBoolean();
                    }
                    if (root.TryGetProperty("origin", out var og) && og.ValueKind == JsonValueKind.String)
                        origin = og.GetString();
                    if (root.TryGetProperty("style_label", out var sl) && sl.ValueKind == JsonValueKind.String)
                        styleLabel = sl.GetString();
                    if (root.TryGetProperty("source_kind", out var sk) && sk.ValueKind == JsonValueKind.String)
                        sourceKind = sk.GetString();
                    if (root.TryGetProperty("capture_method", out var cm) && cm.ValueKind == JsonValueKind.String)
                        captureMethod = cm.GetString();
                    if (root.TryGetProperty("content_type", out var ct2) && ct2.ValueKind == JsonValueKind.String)
                        contentType = ct2.GetString();
                    if (root.TryGetProperty("dom_request_id", out var did) && did.ValueKind == JsonValueKind.String)
                        domRequestId = did.GetString();
                    if (root.TryGetProperty("target_lang", out var tl) && tl.ValueKind == JsonValueKind.String)
                        targetLang = tl.GetString();
                }
                // With a parsable body, blank origin, source_kind and capture_method become
                // chrome_extension, BrowserDom and DomText; without a body they stay null. For
                // example, {"style_id":"s1"} yields StyleId s1, Origin chrome_extension,
                // SourceKind BrowserDom, CaptureMethod DomText and ForceRender false.
                opts = new ExtractMoreRequestOptions(
                    StyleId: styleId,
                    ForceRender: forceRender,
                    Origin: string.IsNullOrWhiteSpace(origin) ? "chrome_extension" : origin,
                    StyleLabel: styleLabel,
                    SourceKind: string.IsNullOrWhiteSpace(sourceKind) ? "BrowserDom" : sourceKind,
                    CaptureMethod: string.IsNullOrWhiteSpace(captureMethod) ? "DomText" : captureMethod,
                    ContentType: contentType,
                    DomRequestId: domRequestId,
                    TargetLang: targetLang);
            }
        }
        catch (Exception bodyEx)
        {
            // A bad body is logged and the request continues with the defaults.
            _logger?.Invoke($"LazyDom: extract-more body parse failed (using defaults) " +
                            $"err={bodyEx.GetType().Name}: {bodyEx.Message}");
        }

        // v0.17.0 — one-line per-request summary including the sidecar
        // metadata.
        _logger?.Invoke($"[dom-translate] request_start " +
                        $"styleId={opts.StyleId ?? "(default)"} " +
                        $"styleLabel=\"{opts.StyleLabel ?? ""}\" " +
                        $"sourceKind={opts.SourceKind ?? "(none)"} " +
                        $"captureMethod={opts.CaptureMethod ?? "(none)"} " +
                        $"contentType={opts.ContentType ?? "(none)"} " +
                        $"domRequestId={opts.DomRequestId ?? "(none)"} " +
                        $"forceRender={opts.ForceRender} " +
                        $"origin={opts.Origin ?? "(none)"} " +
                        $"reason=user_clicked_dom");

        // -1 in the reply means no handler produced a count.
        int newBlocks = -1;
        bool ranSomething = false;
        try
        {
            // The options-aware handler wins when both hooks are set.
            if (ExtractMoreWithOptionsHandler is not null)
            {
                newBlocks = await ExtractMoreWithOptionsHandler(opts, ct).ConfigureAwait(false);
                ranSomething = true;
            }
            else if (ExtractMoreHandler is not null)
            {
                newBlocks = await ExtractMoreHandler(ct).ConfigureAwait(false);
                ranSomething = true;
            }
            else
                _logger?.Invoke("LazyDom: extract-more skipped reason=no_handler_registered");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger?.Invoke($"LazyDom: extract-more handler threw {ex.GetType().Name}: {ex.Message}");
            var errPayload = JsonSerializer.Serialize(new { ok = false, error = ex.GetType().Name + ": " + ex.Message });
            await WriteJsonAsync(ctx.Response, errPayload, ct).ConfigureAwait(false);
            return;
        }

        // target_lang is the request's own target_lang, possibly null, passed through
        // ResolveTargetLang. The field is null when no resolver is set.
        var body = JsonSerializer.Serialize(new
        {
            ok = ranSomething,
            new_blocks = newBlocks,
            reason = ranSomething ? "ok" : "no_handler",
            // Echo the resolved display target language; null when no
            // resolver is wired.
            target_lang = ResolveTargetLang?.Invoke(opts.TargetLang),
        });
        await WriteJsonAsync(ctx.Response, body, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts only POST. Refines one translated block through RefineHandler and always answers
    /// with a BrowserBridgeRefineResult body once the request is valid.
    /// </summary>
    private async Task HandleRefineAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }

        BrowserBridgeRefineCommand? req;
        string raw;
        using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            raw = await reader.ReadToEndAsync(ct).ConfigureAwait(false);

        try
        {
            req = JsonSerializer.Deserialize<BrowserBridgeRefineCommand>(raw);
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"BrowserBridge: refine parse failed {ex.GetType().Name}: {ex.Message}");
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }
        // BlockId and SourceText are required; TranslatedText may be absent.
        if (req is null || string.IsNullOrEmpty(req.BlockId) || string.IsNullOrEmpty(req.SourceText))
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        _logger?.Invoke($"BrowserBridge: refine received blockId={req.BlockId} styleId={req.StyleId ?? "(default)"} " +
                        $"srcLen={req.SourceText.Length} curTransLen={req.TranslatedText?.Length ?? 0} url={req.PageUrl}");

        BrowserBridgeRefineResult result;
        try
        {
            // Without a handler the reply is Ok=false with error code not_yet_implemented, still
            // sent with status 200.
            if (RefineHandler is not null)
            {
                result = await RefineHandler(req, ct).ConfigureAwait(false);
            }
            else
            {
                // Stub — keeps the extension UI from erroring when no
                // refine handler is wired.
                result = new BrowserBridgeRefineResult(
                    BlockId: req.BlockId,
                    Ok: false,
                    RefinedText: null,
                    Provider: null,
                    CreditsUsed: 0,
                    CacheHit: false,
                    ErrorCode: "not_yet_implemented",
                    Message: "Refine pipeline not yet wired — extension UI scaffolding only.");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Handler exceptions map to provider_error with the exception text. Cancellation is
            // rethrown above and goes up to HandleAsync.
            _logger?.Invoke($"BrowserBridge: refine handler threw {ex.GetType().Name}: {ex.Message}");
            result = new BrowserBridgeRefineResult(
                BlockId: req.BlockId,
                Ok: false,
                RefinedText: null,
                Provider: null,
                CreditsUsed: 0,
                CacheHit: false,
                ErrorCode: "provider_error",
                Message: $"{ex.GetType().Name}: {ex.Message}");
        }

        var payload = JsonSerializer.Serialize(result);
        await WriteJsonAsync(ctx.Response, payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Read-aloud v1. Extension POSTs the source text + optional voice;
    /// desktop runs the configured TTS handler and returns the result.
    /// </summary>
    private async Task HandleTtsSynthesizeAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        // Accepts only POST. Every outcome after the method check, parse failures included, is
        // written as a BrowserBridgeTtsResult whose own status becomes the HTTP status.
        if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }

        string raw;
        using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            raw = await reader.ReadToEndAsync(ct).ConfigureAwait(false);

        BrowserBridgeTtsCommand? req;
        try
        {
            req = JsonSerializer.Deserialize<BrowserBridgeTtsCommand>(raw);
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"BrowserBridge: tts parse failed {ex.GetType().Name}: {ex.Message}");
            // Parse failures still produce a JSON body with status 400 rather than a bare status
            // code, so the extension always receives the same reply shape.
            await WriteTtsResultAsync(ctx, BrowserBridgeTtsResult.Failure(400, "bad_request", "ข้อความไม่ถูกต้อง"), ct).ConfigureAwait(false);
            return;
        }
        // Whitespace-only text counts as missing.
        if (req is null || string.IsNullOrWhiteSpace(req.Text))
        {
            await WriteTtsResultAsync(ctx, BrowserBridgeTtsResult.Failure(400, "bad_request", "ไม่มีข้อความสำหรับอ่านออกเสียง"), ct).ConfigureAwait(false);
            return;
        }

        _logger?.Invoke($"BrowserBridge: tts received textLen={req.Text.Length} " +
                        $"voice={req.Voice ?? "(default)"} model={req.Model ?? "(default)"}");

        BrowserBridgeTtsResult result;
        try
        {
            if (TtsSynthesizeHandler is not null)
            {
                result = await TtsSynthesizeHandler(req, ct).ConfigureAwait(false);
            }
            else
            {
                // Without a handler the reply is a 502 upstream_error.
                result = BrowserBridgeTtsResult.Failure(502, "upstream_error", "TTS relay not wired — read-aloud unavailable.");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger?.Invoke($"BrowserBridge: tts handler threw {ex.GetType().Name}: {ex.Message}");
            result = BrowserBridgeTtsResult.Failure(502, "upstream_error", $"{ex.GetType().Name}: {ex.Message}");
        }

        _logger?.Invoke($"BrowserBridge: tts result ok={result.Ok} status={result.HttpStatus} " +
                        $"source={result.Source ?? "-"} error={result.Error ?? "-"}");
        await WriteTtsResultAsync(ctx, result, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The result object decides the HTTP status of the reply.
    /// </summary>
    private static Task WriteTtsResultAsync(HttpListenerContext ctx, BrowserBridgeTtsResult result, CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(result);
        return WriteJsonAsync(ctx.Response, payload, result.HttpStatus, ct);
    }

    /// <summary>
    /// Accepts only POST. Passes inbound audio to LiveInterpreterInboundAudioHandler, and every
    /// outcome after the method check is written as an inbound-audio result carrying its own HTTP
    /// status.
    /// </summary>
    private async Task HandleLiveInterpreterInboundAudioAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }

        string raw;
        using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
            raw = await reader.ReadToEndAsync(ct).ConfigureAwait(false);

        BrowserBridgeLiveInterpreterInboundAudioCommand? req;
        try
        {
            req = JsonSerializer.Deserialize<BrowserBridgeLiveInterpreterInboundAudioCommand>(raw);
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"BrowserBridge: live inbound audio parse failed {ex.GetType().Name}: {ex.Message}");
            await WriteLiveInterpreterInboundAudioResultAsync(
                ctx,
                BrowserBridgeLiveInterpreterInboundAudioResult.Failure(400, "bad_request", "audio request is invalid"),
                ct).ConfigureAwait(false);
            return;
        }

        // A body without audio_base64, or with only whitespace, is rejected with 400.
        if (req is null || string.IsNullOrWhiteSpace(req.AudioBase64))
        {
            await WriteLiveInterpreterInboundAudioResultAsync(
                ctx,
                BrowserBridgeLiveInterpreterInboundAudioResult.Failure(400, "bad_request", "audio_base64 is required"),
                ct).ConfigureAwait(false);
            return;
        }

        BrowserBridgeLiveInterpreterInboundAudioResult result;
        try
        {
            // Without a handler the reply is 409 not_running.
            result = LiveInterpreterInboundAudioHandler is not null
                ? await LiveInterpreterInboundAudioHandler(req, ct).ConfigureAwait(false)
                : BrowserBridgeLiveInterpreterInboundAudioResult.Failure(409, "not_running", "live interpreter inbound audio is not running");
        }
        catch (Exception ex)
        {
            // This catch has no separate cancellation clause, so a cancelled handler is also
            // reported as a 502 upstream_error reply.
            _logger?.Invoke($"BrowserBridge: live inbound audio handler threw {ex.GetType().Name}: {ex.Message}");
            result = BrowserBridgeLiveInterpreterInboundAudioResult.Failure(502, "upstream_error", $"{ex.GetType().Name}: {ex.Message}");
        }

        await WriteLiveInterpreterInboundAudioResultAsync(ctx, result, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as the TTS writer: the result's HttpStatus becomes the HTTP status.
    /// </summary>
    private static Task WriteLiveInterpreterInboundAudioResultAsync(
        HttpListenerContext ctx,
        BrowserBridgeLiveInterpreterInboundAudioResult result,
        CancellationToken ct)
    {
        var payload = JsonSerializer.Serialize(result);
        return WriteJsonAsync(ctx.Response, payload, result.HttpStatus, ct);
    }

    private async Task HandleStatusAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        // A MinValue stamp is replaced by the current time, so seconds is 0 rather than a span of
        // thousands of years.
        var payload = JsonSerializer.Serialize(new
        {
            ok = true,
            connected = IsExtensionConnected,
            pendingCommands = _queue.Count,
            seconds = (DateTime.UtcNow - (_lastExtensionContactUtc == DateTime.MinValue ? DateTime.UtcNow : _lastExtensionContactUtc)).TotalSeconds
        });
        await WriteJsonAsync(ctx.Response, payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Status 200 is the default for every JSON reply that does not carry its own status.
    /// </summary>
    private static Task WriteJsonAsync(HttpListenerResponse response, string json, CancellationToken ct)
        => WriteJsonAsync(response, json, 200, ct);

    /// <summary>
    /// Sets status, JSON content type and exact byte length before writing, then closes both the
    /// stream and the response, so the caller must not touch the response afterwards.
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerResponse response, string json, int statusCode, CancellationToken ct)
    {
        response.StatusCode = statusCode;
        response.ContentType = "application/json; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, ct).ConfigureAwait(false);
        response.OutputStream.Close();
        response.Close();
    }

    /// <summary>
    /// Tries each port from 51787 upward by starting and at once stopping a throwaway listener on
    /// the same prefix StartAsync will use. Any exception counts as taken. Returns 0 once all 214
    /// have failed.
    /// </summary>
    private static int FindAvailablePort()
    {
        for (var port = MinPort; port <= MaxPort; port++)
        {
            try
            {
                using var probe = new HttpListener();
                probe.Prefixes.Add($"http://127.0.0.1:{port}{DefaultUrlPrefix}");
                probe.Start();
                probe.Stop();
                return port;
            }
            catch
            {
                // continue scanning
            }
        }
        return 0;
    }

    /// <summary>
    /// 24 random bytes give 32 Base64 characters with no padding, since 24 is a multiple of 3. +
    /// and / are swapped for - and _ so the token is URL-safe, and TrimEnd('=') has nothing to
    /// remove at this length.
    /// </summary>
    private static string NewSessionToken()
    {
        var bytes = new byte[24];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// Auto-pair handler. The extension calls /hello first (no auth) to confirm
    /// the bridge is alive, then POSTs /auto-pair with its extension id. We
    /// require a loopback caller, validate the Origin against the body's id
    /// and the allow-list, rate-limit attempts, and on success return the
    /// session token so polling can proceed without a manual paste.
    /// </summary>
    private async Task HandleAutoPairAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        // Accepts only POST. The checks run in a fixed order, and the first failure ends the
        // request through RejectAutoPairAsync.
        if (!string.Equals(ctx.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 405;
            ctx.Response.Close();
            return;
        }

        var remoteAddress = ctx.Request.RemoteEndPoint?.Address;
        // A missing remote endpoint is treated the same as a non-loopback one and gets 403.
        if (remoteAddress is null || !IPAddress.IsLoopback(remoteAddress))
        {
            // Cross-machine extension attaches must be rejected at the IP layer
            // even if HttpListener somehow accepted a non-loopback connection.
            await RejectAutoPairAsync(ctx, "non_localhost", $"remote={remoteAddress}", ct).ConfigureAwait(false);
            return;
        }

        string rawBody;
        using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
        {
            rawBody = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        }
        AutoPairRequest? req;
        // Malformed JSON is folded into the same bad_body rejection as a missing id.
        try { req = JsonSerializer.Deserialize<AutoPairRequest>(rawBody); }
        catch { req = null; }

        if (req is null || string.IsNullOrWhiteSpace(req.ExtensionId))
        {
            await RejectAutoPairAsync(ctx, "bad_body", "", ct).ConfigureAwait(false);
            return;
        }

        var originRaw = ctx.Request.Headers["Origin"] ?? string.Empty;
        // A missing Origin header becomes an empty string, fails this prefix test and gets 400.
        if (!originRaw.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
        {
            await RejectAutoPairAsync(ctx, "invalid_origin", $"origin={originRaw}", ct).ConfigureAwait(false);
            return;
        }
        var originId = originRaw.Substring("chrome-extension://".Length).TrimEnd('/');
        if (!string.Equals(originId, req.ExtensionId, StringComparison.OrdinalIgnoreCase))
        {
            await RejectAutoPairAsync(ctx, "extension_id_mismatch", $"origin={originRaw} body={req.ExtensionId}", ct).ConfigureAwait(false);
            return;
        }

        // The configured allow-list can refuse an id that passed the origin checks; that case gets
        // 403.
        if (!_autoPairOptions.IsExtensionAllowed(req.ExtensionId))
        {
            await RejectAutoPairAsync(ctx, "extension_not_allowed", $"id={req.ExtensionId}", ct).ConfigureAwait(false);
            return;
        }

        // Only requests that passed every earlier check are counted, per extension id.
        if (!CheckAutoPairRateLimit(req.ExtensionId))
        {
            await RejectAutoPairAsync(ctx, "rate_limited", $"id={req.ExtensionId}", ct).ConfigureAwait(false);
            return;
        }

        // Accept
        _autoPairedAtUtc = DateTime.UtcNow;
        // In-memory pairing state changes before the store write, so a store failure still leaves
        // this session paired.
        _lastPairedExtensionId = req.ExtensionId;
        // When a pairing store is wired,
        // record the extension from this request so the pairing file's
        // PairedExtensions list reflects reality.
        if (this._pairingStore is not null)
        {
            try
            {
                var loadedPairing = this._pairingStore.LoadOrCreate().Pairing;
                // RecordExtensionSeen reports whether the id was new to the stored list.
                // Exceptions are logged and do not block the reply.
                bool added = this._pairingStore.RecordExtensionSeen(
                    loadedPairing,
                    req.ExtensionId,
                    req.Browser ?? string.Empty);
                _logger?.Invoke(
                    $"BrowserBridgeAutoPair: pairing-store update extensionId={req.ExtensionId} " +
                    $"added={added}");
            }
            catch (Exception ex)
            {
                _logger?.Invoke($"BrowserBridgeAutoPair: pairing-store update threw {ex.GetType().Name}: {ex.Message}");
            }
        }
        _logger?.Invoke($"BrowserBridgeAutoPair: accepted extensionId={req.ExtensionId} " +
                        $"browser={req.Browser} source={req.Source} " +
                        $"extensionName={(string.IsNullOrEmpty(req.ExtensionName) ? "(none)" : req.ExtensionName)}");
        // v8C.7 — surface the auto_paired reason immediately so the
        // snapshot doesn't wait for the next /status or /poll round-trip.
        try
        {
            // Publishing here means the snapshot shows the pairing before the next /status or
            // /poll. Subscriber exceptions are swallowed.
            ConnectionStateService?.PublishConnected(
                bridgeUrl: this.BridgeUrl,
                extensionId: req.ExtensionId,
                version: null,
                reason: "auto_paired");
        }
        catch { }

        // Unlike BridgeUrl, the bridgeUrl sent here includes the /browser-bridge/ prefix. Every
        // accepted extension receives the same session token.
        var body = JsonSerializer.Serialize(new
        {
            ok = true,
            bridgeUrl = $"http://127.0.0.1:{_port}{DefaultUrlPrefix}",
            token = _sessionToken,
            protocolVersion = BridgeVersion,
            pairingScope = "auto"
        });
        await WriteJsonAsync(ctx.Response, body, ct).ConfigureAwait(false);
    }

    private async Task RejectAutoPairAsync(
        HttpListenerContext ctx,
        string reason,
        string detail,
        CancellationToken ct)
    {
        var detailSuffix = string.IsNullOrEmpty(detail) ? string.Empty : " " + detail;
        _logger?.Invoke($"BrowserBridgeAutoPair: rejected reason={reason}{detailSuffix}");
        // Status by reason: rate_limited gives 429; non_localhost and extension_not_allowed give
        // 403; bad_body, invalid_origin and extension_id_mismatch fall through to 400.
        ctx.Response.StatusCode = reason switch
        {
            "rate_limited" => 429,
            "non_localhost" => 403,
            "extension_not_allowed" => 403,
            _ => 400
        };
        ctx.Response.ContentType = "application/json; charset=utf-8";
        var body = JsonSerializer.Serialize(new { ok = false, reason });
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.ContentLength64 = bytes.Length;
        // The finally block closes the stream and the response even if the write fails or is
        // cancelled; the write's exception still propagates to HandleAsync.
        try { await ctx.Response.OutputStream.WriteAsync(bytes, ct).ConfigureAwait(false); }
        finally
        {
            try { ctx.Response.OutputStream.Close(); } catch { }
            try { ctx.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Fixed one-minute window per id, reset once more than a minute has passed since the window
    /// began. Rejected attempts still raise the count. For example, seven requests within 20 s: the
    /// first six return true and the seventh false. A request 61 s after the window began starts a
    /// new window at count 1.
    /// </summary>
    private bool CheckAutoPairRateLimit(string extensionId)
    {
        var counter = _autoPairAttempts.GetOrAdd(extensionId, _ => new AutoPairAttemptCounter());
        // Locking the counter object serializes attempts for one id, while attempts for different
        // ids do not block each other.
        lock (counter)
        {
            var now = DateTime.UtcNow;
            if (now - counter.WindowStartUtc > TimeSpan.FromMinutes(1))
            {
                counter.WindowStartUtc = now;
                counter.Count = 0;
            }
            counter.Count++;
            return counter.Count <= AutoPairMaxAttemptsPerMinute;
        }
    }

    /// <summary>
    /// Per-request CORS allow-list: only chrome-extension:// origins whose
    /// id is allowed by the auto-pair options get Access-Control-Allow-Origin
    /// reflected.
    /// </summary>
    private bool IsAllowedExtensionOrigin(string? origin)
    {
        if (string.IsNullOrEmpty(origin)) return false;
        if (!origin.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase)) return false;
        // The id is the text after the scheme with trailing slashes trimmed, checked against the
        // same allow-list as auto-pair.
        var id = origin.Substring("chrome-extension://".Length).TrimEnd('/');
        return _autoPairOptions.IsExtensionAllowed(id);
    }

    private void ApplyCorsResponseHeaders(HttpListenerContext ctx)
    {
        var origin = ctx.Request.Headers["Origin"];
        // Disallowed origins get no CORS headers at all, although the request is still routed
        // normally.
        if (!IsAllowedExtensionOrigin(origin)) return;
        ctx.Response.Headers["Access-Control-Allow-Origin"] = origin!;
        ctx.Response.Headers["Vary"] = "Origin";
    }

    /// <summary>
    /// Disallowed or missing origins get 403, so the browser does not send the real request.
    /// Allowed ones get the permitted methods and headers, cached by the browser for 600 s, that is
    /// 10 minutes.
    /// </summary>
    private void HandlePreflight(HttpListenerContext ctx)
    {
        var origin = ctx.Request.Headers["Origin"];
        if (!IsAllowedExtensionOrigin(origin))
        {
            ctx.Response.StatusCode = 403;
            ctx.Response.Close();
            return;
        }
        ctx.Response.Headers["Access-Control-Allow-Origin"] = origin!;
        ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
        ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-TGT-Session, X-TGT-Extension-Id, X-TGT-Extension-Version";
        // The allowed-headers list must name X-TGT-Session and the extension id and version
        // headers, or the browser will refuse to send them on the real request.
        ctx.Response.Headers["Access-Control-Max-Age"] = "600";
        ctx.Response.Headers["Vary"] = "Origin";
        ctx.Response.StatusCode = 204;
        ctx.Response.Close();
    }

    /// <summary>
    /// Wire shape of the /auto-pair body, mapped from snake_case names. Absent fields keep their
    /// empty-string initializers.
    /// </summary>
    private sealed class AutoPairRequest
    {
        [JsonPropertyName("extension_id")]   public string ExtensionId { get; set; } = string.Empty;
        [JsonPropertyName("extension_version")] public string ExtensionVersion { get; set; } = string.Empty;
        [JsonPropertyName("browser")]        public string Browser { get; set; } = string.Empty;
        [JsonPropertyName("source")]         public string Source { get; set; } = string.Empty;
        [JsonPropertyName("extension_name")] public string ExtensionName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Changed only under lock(counter) in CheckAutoPairRateLimit. The first window starts when the
    /// counter is created.
    /// </summary>
    private sealed class AutoPairAttemptCounter
    {
        public DateTime WindowStartUtc { get; set; } = DateTime.UtcNow;
        public int Count { get; set; }
    }

    /// <summary>
    /// The payload is kept as a raw JsonElement so HandleResultAsync can parse it into a model
    /// chosen after looking up the command id.
    /// </summary>
    private sealed class RawResultEnvelope
    {
        [JsonPropertyName("command_id")] public string CommandId { get; set; } = string.Empty;
        [JsonPropertyName("payload")]    public JsonElement Payload { get; set; }
    }
}
