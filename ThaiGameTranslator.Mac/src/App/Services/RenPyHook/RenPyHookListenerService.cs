using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.App.Services.RenPyHook;

/// <summary>
/// Long-lived HTTP listener host that accepts text-event POSTs from
/// any currently-active TGT_TextHook (Ren'Py) injection and surfaces
/// them as a C# event the rest of the app can subscribe to.
///
/// Architectural choice: HttpListener (BCL) rather than a raw TCP
/// listener because:
///   - URL prefix matching handles bind-to-loopback + path filtering
///     for free
///   - the listener is loopback-only so the \"open a port to the net\"
///     concern does NOT apply; this is purely local IPC
///
/// Threat model: every launch carries a random token. The HTTP
/// request includes that token via the X-TGT-Token header. Anything
/// that can ALSO reach this loopback port is already on the user's
/// machine — so the token is mostly an anti-collision and
/// anti-confusion check across multiple TGT launches.
///
/// Lifecycle:
///   Start()  reuses a stored port + token when possible, otherwise
///            picks an ephemeral free port and a fresh token, kicks
///            off the accept loop, returns (port, token, reused).
///   Stop()   cancels the accept loop and disposes the HttpListener.
///
/// No process inspection. No game memory touch.
/// </summary>
public sealed class RenPyHookListenerService : IDisposable
{
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    private readonly Action<string>? _logger;
    /// <summary>
    /// Hash of the last non-heartbeat post and when it arrived, guarded by lock(this); the pair
    /// drives the 250 ms duplicate filter.
    /// </summary>
    private string _lastHash = string.Empty;
    private long _lastHashAtMs;

    /// <summary>
    /// Fires for every accepted text post, EXCEPT heartbeats and
    /// consecutive duplicates with the same hash within 250ms.
    /// </summary>
    public event EventHandler<CapturedText>? TextCaptured;

    /// <summary>
    /// TCP port the active listener is bound to. 0 means not
    /// yet started.
    /// </summary>
    public int Port { get; private set; }

    /// <summary>
    /// Set true only after the HttpListener has started, and false in Stop; a second Start while
    /// true returns the live port and token.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Tick count (ms) of the last heartbeat post. 0 = none received.
    /// </summary>
    public long LastHeartbeatAtMs { get; private set; }

    /// <summary>
    /// Environment.TickCount64 counts up from boot, so a recorded heartbeat is always above 0 and 0
    /// can only mean none was received.
    /// </summary>
    public bool IsHeartbeatReceived => LastHeartbeatAtMs > 0;

    /// <summary>
    /// Per-launch token expected in the X-TGT-Token header.
    /// Empty string = not yet started.
    /// </summary>
    public string Token { get; private set; } = string.Empty;

    public RenPyHookListenerService(Action<string>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Start the listener.
    /// Port selection:
    ///   - If <paramref name="preferredPort"/> and
    ///     <paramref name="preferredToken"/> are both supplied and the
    ///     TcpListener bind probe at that port succeeds, we reuse
    ///     THAT port and token — the game sees the same listener URL
    ///     from a previous session and the installed hook keeps
    ///     working without regeneration.
    ///   - Otherwise (no preferred port/token, or the bind attempt at
    ///     preferredPort fails) we fall back to an ephemeral port and
    ///     a fresh per-launch token.
    ///
    /// Returns the effective port, token, AND a reuse flag.
    /// If <c>reused=false</c>, the listener URL has CHANGED and the
    /// caller must regenerate the installed hook and persist the new
    /// (port, token).
    ///
    /// Logs the session source for this run:
    ///   \"stored_per_game\"   — reused preferredPort+preferredToken
    ///   \"fresh_random\"      — no preferred port, or probe failed,
    ///                          or preferredToken missing.
    ///
    /// When already running, the current port + token are returned
    /// with reused=false.
    /// </summary>
    public (int Port, string Token, bool Reused) Start(
        int? preferredPort = null,
        string? preferredToken = null)
    {
        // A second call returns reused=false even though the URL has not changed, so the caller
        // regenerates and persists the same pair.
        if (IsRunning)
        {
            // Already running — return existing port + token.
            return (Port, Token, false);
        }

        int selected;
        string token;
        bool reused = false;

        // A port without a token, or a token without a port, is never reused on its own; both have
        // to be present.
        bool tryPreferred = preferredPort.HasValue
            && preferredPort.Value > 0
            && !string.IsNullOrWhiteSpace(preferredToken);

        if (tryPreferred)
        {
            // Probe — bind briefly to verify availability.
            try
            {
                // The probe binds the same loopback address the HttpListener uses below. Another
                // process can still take the port between probe.Stop() and listener.Start().
                var probe = new TcpListener(IPAddress.Loopback, preferredPort!.Value);
                probe.Start();
                probe.Stop();
                selected = preferredPort.Value;
                token = preferredToken!;
                reused = true;   // both port AND token reused
            }
            catch
            {
                _logger?.Invoke(
                    $"[renpy-hook] preferred_port_busy " +
                    $"preferred={preferredPort} — falling back to ephemeral");
                // The busy preferred token is thrown away too, so port and token are always
                // replaced together.
                var (ep, et) = PickEphemeral();
                selected = ep;
                token = et;
                // reused stays false — caller MUST regenerate config
            }
        }
        else
        {
            var (ep, et) = PickEphemeral();
            selected = ep;
            token = et;
        }

        var listener = new HttpListener();
        // Bind only to loopback — the hook lives inside the user's own
        // game process.
        listener.Prefixes.Add($"http://127.0.0.1:{selected}/hook/");
        // This can throw, for example if the ephemeral port was taken after the probe released it;
        // state is only assigned below, so IsRunning stays false.
        listener.Start();

        _listener = listener;
        _cts = new CancellationTokenSource();
        Port = selected;
        Token = token;
        IsRunning = true;
        // Port, Token and IsRunning are set before the loop starts, so HandleAsync compares
        // against this launch's token from the first request on.
        _loopTask = Task.Run(() => AcceptLoopAsync(_cts.Token));

        _logger?.Invoke(
            $"[renpy-hook] listener_start port={selected} stable={reused} " +
            $"tokenSource={(reused ? "stored_per_game" : "fresh_random")}");

        // Reason-tagged log line so a future audit can quickly see
        // whether a listener start was a warm reuse or a port-change.
        _logger?.Invoke(
            $"[renpy-hook] session_source={(reused ? "stored_per_game" : "fresh_random")} " +
            $"stable={reused} port={selected} " +
            $"reason={(reused ? "preferred_port_available" : (tryPreferred ? "preferred_port_busy_or_unavailable" : "no_preferred_supplied"))}");
        return (selected, token, reused);
    }

    /// <summary>
    /// Falls back to a random ephemeral port + randomly-generated
    /// token (used for first-install OR for an existing config
    /// whose preferredPort is currently busy).
    /// </summary>
    private static (int port, string token) PickEphemeral()
    {
        // Port 0 lets the OS pick a free port. It is released straight away so the HttpListener
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int selected = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Span<byte> randomBytes = stackalloc byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(randomBytes);
        }
        // 32 random bytes give 44 Base64 characters; the one '=' pad is trimmed to 43. '+' and '/'
        // become '-' and '_' so the token can go in a header or URL as is.
        string token = Convert.ToBase64String(randomBytes)
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        return (selected, token);
    }

    public void Stop()
    {
        if (!IsRunning) return;
        // Each step is guarded on its own so a failure in one still lets the rest run and
        // IsRunning reach false.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        IsRunning = false;
        _logger?.Invoke($"[renpy-hook] listener_stop port={Port}");
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        var listener = _listener;
        if (listener == null) return;

        // Stop() makes GetContextAsync throw, which ends the loop through the catch blocks below.
        while (!ct.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                // Any other accept failure also ends the loop, but IsRunning stays true until Stop
                // is called.
                ctx = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException)
            {
                // Listener was stopped — exit cleanly.
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger?.Invoke($"[renpy-hook] accept_failed {ex.GetType().Name}: {ex.Message}");
                return;
            }

            // Fire-and-forget per request.
            _ = Task.Run(() => HandleAsync(ctx), ct);
        }
    }

    /// <summary>
    /// Handle ONE HTTP request:
    ///   GET  /hook/ping  — heartbeat probe; returns 200 \"ok\" without
    ///                       a token check.
    ///   anything else    — requires the X-TGT-Token header (401
    ///                       otherwise); the JSON body is parsed,
    ///                       heartbeats are recorded, text posts fire
    ///                       TextCaptured. Answered with 204.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            string method = ctx.Request.HttpMethod ?? "?";
            string path = ctx.Request.Url?.AbsolutePath ?? "?";
            // A missing header becomes an empty string, which never equals the random token once
            // the listener has started.
            string presentedToken = ctx.Request.Headers["X-TGT-Token"] ?? string.Empty;
            bool tokenPresent = !string.IsNullOrEmpty(presentedToken);

            _logger?.Invoke(
                $"[renpy-hook] http_request method={method} path={path} " +
                $"tokenPresent={tokenPresent}");

            // GET /hook/ping — connectivity probe.
            if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) &&
                (path.EndsWith("/hook/ping", StringComparison.OrdinalIgnoreCase) ||
                 path.EndsWith("/hook/ping/", StringComparison.OrdinalIgnoreCase)))
            {
                _logger?.Invoke("[renpy-hook] http_accept kind=ping");
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "text/plain";
                byte[] pong = Encoding.UTF8.GetBytes("ok");
                ctx.Response.ContentLength64 = pong.Length;
                await ctx.Response.OutputStream.WriteAsync(pong, 0, pong.Length).ConfigureAwait(false);
                ctx.Response.Close();
                return;
            }

            // Every other request must carry this launch's token.
            if (!string.Equals(presentedToken, Token, StringComparison.Ordinal))
            {
                _logger?.Invoke($"[renpy-hook] http_reject reason=bad_token status=401 path={path}");
                ctx.Response.StatusCode = 401;
                ctx.Response.Close();
                return;
            }

            // Read body
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            CapturedText? captured = null;
            try
            {
                // An empty or non-JSON body makes Parse throw and the request gets 400.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                string? kind = TryStr(root, "kind") ?? "unknown";
                string? text = TryStr(root, "text") ?? string.Empty;
                string? speaker = TryStr(root, "speaker");
                string? hash = TryStr(root, "textHash") ?? string.Empty;
                long ts = TryLong(root, "timestamp");
                // A post with no text still gets 204, including a heartbeat with no text, which
                // then does not update LastHeartbeatAtMs.
                if (!string.IsNullOrEmpty(text))
                {
                    captured = new CapturedText(
                        Kind: kind,
                        Speaker: speaker,
                        Text: text,
                        TextHash: hash,
                        TimestampMs: ts);
                }
            }
            catch (Exception ex)
            {
                _logger?.Invoke($"[renpy-hook] parse_failed {ex.GetType().Name}: {ex.Message}");
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }

            if (captured is { } c)
            {
                // Heartbeat firings update proof-of-life and are
                // not surfaced as a TextCaptured event.
                if (string.Equals(c.Kind, "heartbeat", StringComparison.OrdinalIgnoreCase))
                {
                    // Heartbeats skip the duplicate filter below and do not change _lastHash.
                    LastHeartbeatAtMs = Environment.TickCount64;
                    _logger?.Invoke("[renpy-hook] http_accept kind=heartbeat");
                    _logger?.Invoke($"[renpy-hook] heartbeat_received text=\"{(c.Text.Length > 80 ? c.Text.Substring(0, 80) + "…" : c.Text)}\"");
                    ctx.Response.StatusCode = 204;
                    ctx.Response.Close();
                    return;
                }

                long now = Environment.TickCount64;
                bool shouldFire = true;
                lock (this)
                {
                    // Only back-to-back repeats are dropped. For example, hash A at t=0 fires and
                    // A at t=200 is dropped. A at t=0, then B, then A again all fire, because B
                    // resets _lastHash. A missing textHash becomes an empty string, so hashless
                    // posts within 250 ms collapse into one.
                    if (string.Equals(_lastHash, c.TextHash, StringComparison.Ordinal)
                        && now - _lastHashAtMs < 250)
                    {
                        shouldFire = false;
                    }
                    // The timestamp is also refreshed on a dropped repeat, so a burst spaced under
                    // 250 ms apart keeps being dropped.
                    _lastHash = c.TextHash;
                    _lastHashAtMs = now;
                }

                if (shouldFire)
                {
                    _logger?.Invoke($"[renpy-hook] http_accept kind={c.Kind}");
                    _logger?.Invoke(
                        $"[renpy-hook] received kind={c.Kind} " +
                        $"speaker={c.Speaker ?? "(none)"} " +
                        $"textLen={c.Text.Length}");
                    // The event is raised on a thread-pool thread, not the UI thread.
                    try { TextCaptured?.Invoke(this, c); } catch { /* subscriber bug, do not propagate */ }
                }
            }
            ctx.Response.StatusCode = 204; // No Content — fast 2xx ack
            ctx.Response.Close();
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[renpy-hook] handle_failed {ex.GetType().Name}: {ex.Message}");
            try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
        }
    }

    private static string? TryStr(JsonElement root, string name)
    {
        if (root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String)
            return el.GetString();
        return null;
    }

    private static long TryLong(JsonElement root, string name)
    {
        // A non-integer or out-of-range timestamp reads as 0 rather than failing the parse.
        if (root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt64(out var l))
            return l;
        return 0;
    }

    /// <summary>
    /// One captured text event from the in-game TGT_TextHook
    /// caller.
    /// </summary>
    public sealed record CapturedText(
        string Kind,
        string? Speaker,
        string Text,
        string TextHash,
        long TimestampMs);
}
