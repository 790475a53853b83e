using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Speech.Models;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Authenticated WebSocket transport to the backend realtime speech
/// pipeline. Sends binary PCM frames (Int16 little-endian, 16 kHz mono) up;
/// parses JSON text messages coming down. Reconnects with exponential
/// backoff on transport failures.
///
/// The auth token in the request URL is the same value the REST endpoints
/// accept via Bearer.
/// </summary>
public sealed class BackendRealtimeSpeechTranslationService : IAsyncDisposable
{
    // Cap on the clean close handshake during stop; past it the socket is aborted.
    private static readonly TimeSpan GracefulCloseTimeout = TimeSpan.FromSeconds(1);
    // DisposeAsync is called during app shutdown; don't let a stuck backend
    // close handshake freeze the UI. StopAsync already caps its own close
    // step at 1s, this outer cap covers any extra awaits we add.
    private static readonly TimeSpan DisposeStopTimeout = TimeSpan.FromSeconds(3);

    private readonly Uri _endpoint;
    private readonly string _authToken;
    private readonly System.Action<string>? _logger;
    private readonly bool _verboseLogEvents;

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _readLoop;
    private readonly object _stateLock = new object();
    private volatile bool _running;
    /// <summary>
    /// Grows 500, 1000, 2000 ms and so on between reconnects, capped at MaxBackoffMs (30 s).
    /// </summary>
    private int _backoffMs = 500;
    private const int MaxBackoffMs = 30_000;
    private readonly BackendSpeechEventCounters _counters = new();
    private readonly System.Diagnostics.Stopwatch _counterStatsClock = new();

    public BackendRealtimeSpeechTranslationService(
        Uri backendWsUrl,
        string authToken,
        System.Action<string>? logger = null,
        bool verboseLogEvents = false,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? queryParameters = null)
    {
        if (backendWsUrl is null) throw new ArgumentNullException(nameof(backendWsUrl));
        if (string.IsNullOrWhiteSpace(authToken))
            throw new ArgumentException("auth token is required", nameof(authToken));
        // The token goes in the URL as well as the header, because some hosts reject pre-handshake
        // headers.
        _endpoint = AppendAuthQuery(backendWsUrl, authToken, queryParameters);
        _authToken = authToken;
        _logger = logger;
        _verboseLogEvents = verboseLogEvents;
    }

    public bool IsRunning => _running;
    public BackendSpeechEventCounters Counters => _counters;
    public event Action<BackendSpeechEventParser.ParsedEvent>? EventReceived;
    public event Action<string, string>? UserFacingError;
    public event Action<string>? Connected;
    public event Action<string>? Disconnected;

    public Task StartAsync(CancellationToken ct = default)
    {
        lock (_stateLock)
        {
            if (_running) return Task.CompletedTask;
            _running = true;
            // Linked so the caller's token also stops the reconnect loop; disposed only in
            // DisposeAsync.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _counters.Reset();
            _counterStatsClock.Restart();
        }
        // Assigned outside the lock, so a StopAsync racing right after StartAsync can see a null
        // loop and skip waiting for it.
        _readLoop = Task.Run(() => RunWithReconnectAsync(_cts!.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        Task? loop;
        CancellationTokenSource? cts;
        lock (_stateLock)
        {
            if (!_running) return;
            _running = false;
            cts = _cts;
            loop = _readLoop;
        }
        // Cancel first so the pending ReceiveAsync and any backoff delay wake before the close
        // handshake.
        try { cts?.Cancel(); } catch { }

        // Best-effort close. CloseAsync can itself hang on a half-dead TLS
        // connection, so cap it and swallow.
        try { await CloseSocketAsync(GracefulCloseTimeout, ct).ConfigureAwait(false); } catch { }

        // The read loop is now likely awake with OperationCanceledException
        // or socket-closed. Wait for it until it exits or the caller's
        // token is cancelled.
        if (loop is null || loop.IsCompleted) return;
        try
        {
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // With no caller token this waits for the loop indefinitely; the caller's token is the
            // only deadline.
            var winner = await Task.WhenAny(
                loop,
                Task.Delay(Timeout.InfiniteTimeSpan, waitCts.Token)).ConfigureAwait(false);
            if (winner != loop)
                _logger?.Invoke("BackendSpeech: stop deadline hit before read loop exited");
        }
        catch (OperationCanceledException)
        {
            _logger?.Invoke("BackendSpeech: stop deadline hit before read loop exited");
        }
    }

    /// <summary>
    /// Synchronous, best-effort teardown for the click-Stop path. Cancels the
    /// outstanding read loop's CancellationToken and Aborts the WebSocket so
    /// any in-flight ReceiveAsync immediately raises OperationCanceledException.
    /// Does NOT wait for the read loop to drain. The detached Task.Run loop
    /// will see _running=false / cts.IsCancellationRequested on next iteration
    /// and exit on its own. Idempotent.
    /// </summary>
    public void Abort()
    {
        _running = false;
        try { _cts?.Cancel(); } catch { }
        // Exchange makes sure only one of Abort and CloseSocketAsync disposes a given socket.
        var ws = System.Threading.Interlocked.Exchange(ref _ws, null);
        if (ws is null) return;
        try { ws.Abort(); } catch { }
        try { ws.Dispose(); } catch { }
    }

    /// <summary>Send a binary PCM frame upstream. No-op if socket is closed.</summary>
    public async ValueTask SendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken ct = default)
    {
        var ws = _ws;
        // Frames sent while disconnected or reconnecting are dropped, not queued.
        if (ws is null || ws.State != WebSocketState.Open) return;
        try
        {
            await ws.SendAsync(pcm, WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException
                                   || ex is OperationCanceledException
                                   || ex is ObjectDisposedException)
        {
            // Socket dropped underneath us; the read loop's reconnect path
            // owns recovery. Don't spam logs on every frame.
        }
    }

    private async Task RunWithReconnectAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _running)
        {
            try
            {
                await ConnectAndPumpAsync(ct).ConfigureAwait(false);
                // Reached only when the server closes or the loop ends cleanly, so only a clean
                // end resets the backoff.
                _backoffMs = 500; // healthy session resets backoff
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger?.Invoke("BackendSpeech: connection error: " + ex.Message);
                Disconnected?.Invoke(ex.Message);
            }

            // Checked before sleeping so a stop during a failed connect doesn't wait out the
            // backoff.
            if (!_running || ct.IsCancellationRequested) break;
            try { await Task.Delay(_backoffMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            _backoffMs = Math.Min(_backoffMs * 2, MaxBackoffMs);
        }
    }

    private async Task ConnectAndPumpAsync(CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        try
        {
            ws.Options.SetRequestHeader("Authorization", "Bearer " + _authToken);
        }
        catch
        {
            // Some host platforms restrict pre-handshake headers; query-auth
            // still works.
        }

        // Track the live socket so stop/abort can close it.
        _ws = ws;

        await ws.ConnectAsync(_endpoint, ct).ConfigureAwait(false);
        Connected?.Invoke(_endpoint.GetLeftPart(UriPartial.Path));
        _logger?.Invoke("BackendSpeech: WebSocket connected");

        var rxBuffer = new byte[64 * 1024];
        var assembler = new System.IO.MemoryStream();
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            // The buffer is reused per message; GetBuffer below is read only up to Length, so
            // leftover bytes from larger earlier messages are never decoded.
            assembler.SetLength(0);
            WebSocketReceiveResult? result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(rxBuffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Disconnected?.Invoke("close: " + result.CloseStatus + " " + result.CloseStatusDescription);
                    return;
                }
                // Messages over 64 KB arrive in several fragments and are joined here until
                // EndOfMessage.
                assembler.Write(rxBuffer, 0, result.Count);
            } while (!result.EndOfMessage);

            // Binary messages from the server are received and then ignored.
            if (result.MessageType != WebSocketMessageType.Text) continue;
            var jsonText = Encoding.UTF8.GetString(assembler.GetBuffer(), 0, (int)assembler.Length);
            if (_verboseLogEvents)
                _logger?.Invoke("BackendSpeech event: " + jsonText);

            var evt = BackendSpeechEventParser.Parse(jsonText);
            // Counted before the parse-error check so malformed messages also show up in the
            // counters.
            _counters.Increment(evt);
            if (evt.ParseError is not null)
            {
                _logger?.Invoke("BackendSpeech parse error: " + evt.ParseError);
                MaybeLogCounterSnapshot();
                continue;
            }

            if (evt.Kind == BackendSpeechEventParser.EventKind.Unknown && _verboseLogEvents)
                _logger?.Invoke("BackendSpeech: unknown event type=\"" + (evt.RawType ?? "<null>") + "\"");

            if (evt.Kind == BackendSpeechEventParser.EventKind.Error)
            {
                var thai = BackendSpeechEventParser.MapErrorCodeToThai(evt.ErrorCode ?? "UNKNOWN", evt.ErrorMessage);
                // Error events raise UserFacingError and are still passed on through
                // EventReceived.
                UserFacingError?.Invoke(evt.ErrorCode ?? "UNKNOWN", thai);
            }

            EventReceived?.Invoke(evt);
            MaybeLogCounterSnapshot();
        }
    }

    private void MaybeLogCounterSnapshot()
    {
        if (!_verboseLogEvents)
            return;
        // Limits snapshots to one per 5 s, and only when verbose logging is on.
        if (_counterStatsClock.ElapsedMilliseconds < 5_000)
            return;
        _logger?.Invoke("BackendSpeech event counters: " + _counters.FormatSummary());
        _counterStatsClock.Restart();
    }

    private async Task CloseSocketAsync(TimeSpan graceTimeout, CancellationToken ct)
    {
        var ws = System.Threading.Interlocked.Exchange(ref _ws, null);
        if (ws is null) return;
        try
        {
            // A graceful close is tried only in Open or CloseReceived; any other state is aborted
            // directly.
            if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
            {
                // `using` disposes the CTS on exit so we don't accumulate
                // timer registrations.
                using var grace = CancellationTokenSource.CreateLinkedTokenSource(ct);
                grace.CancelAfter(graceTimeout);
                try
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "stop", grace.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _logger?.Invoke($"BackendSpeech: graceful close exceeded {graceTimeout.TotalSeconds:F0}s — aborting");
                    try { ws.Abort(); } catch { }
                }
                catch (Exception ex)
                {
                    _logger?.Invoke("BackendSpeech: close failed: " + ex.Message);
                    try { ws.Abort(); } catch { }
                }
            }
            else
            {
                try { ws.Abort(); } catch { }
            }
        }
        finally
        {
            try { ws.Dispose(); } catch { }
        }
    }

    private static Uri AppendAuthQuery(Uri url, string token,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? queryParameters = null)
    {
        // Keep any existing query, then append auth and the extra parameters.
        var forward = new UriBuilder(url);
        var existing = forward.Query;
        // Keeps any existing query: "?a=1" becomes "a=1&auth=...".
        var q = new StringBuilder(string.IsNullOrEmpty(existing) ? "" : existing.TrimStart('?') + "&");
        q.Append("auth=").Append(Uri.EscapeDataString(token));
        if (queryParameters is not null)
        {
            foreach (var parameter in queryParameters)
            {
                // Blank keys or values are skipped, not sent as empty parameters.
                if (string.IsNullOrWhiteSpace(parameter.Key) || string.IsNullOrWhiteSpace(parameter.Value))
                {
                    continue;
                }

                q.Append('&')
                    .Append(Uri.EscapeDataString(parameter.Key))
                    .Append('=')
                    .Append(Uri.EscapeDataString(parameter.Value));
            }
        }

        forward.Query = q.ToString();
        return forward.Uri;
    }

    public async ValueTask DisposeAsync()
    {
        // DisposeAsync is called during app shutdown where we'd rather
        // bail than wait on the read loop. Wrap in a hard outer timeout
        // so a stuck backend close handshake can't hang the UI.
        using var hardStop = new CancellationTokenSource(DisposeStopTimeout);
        try { await StopAsync(hardStop.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        try { _cts?.Dispose(); } catch { }
    }
}
