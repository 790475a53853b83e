/*
 * Runs a self-test of the macOS voice features when the app is started with this entry's flag.
 * RunAsync makes a scratch folder, turns off real folder reveals and runs eleven steps in order,
 * turning any exception into a failed check so later steps still run. Most steps build a
 * MacVoiceSession through NewSession and Request with fake billing and audio, point it at a
 * refused or local WebSocket address, then check how it finishes. Other steps drive
 * VoiceConnectWatchdog, MacMeetingUploader and MacMicrophoneDeviceControl directly with hand-moved
 * clocks and fake backends. Static test hooks are reset afterwards, and the exit code is the
 * number of failed checks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Speech.Services;
using HttpListener = System.Net.HttpListener;
using HttpListenerContext = System.Net.HttpListenerContext;

namespace ThaiGameTranslator.Mac.Support;

// Self-test for the voice/meeting fixes — the connect watchdog, insufficient-credit alert,
// close without revealing the folder, orphan scan vs. server cache and the microphone volume
// fallback. Temporary files live in a scratch folder that is removed afterwards.
public sealed class VoiceConnectWatchdogSupportEntry : ISupportEntry
{
    /// <summary>
    /// The command-line switch this entry answers to.
    /// </summary>
    public string Flag => "--voice-p5-selftest";

    /// <summary>
    /// The return value is t.Failures, so only failed checks make it non-zero; passes and skips
    /// both leave it at zero.
    /// </summary>
    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // When no marker argument is given, the marker is "v" plus the local time as HHmmss (for
        // example v143005 at 14:30:05). It is passed to the log and names the scratch subfolder,
        // which keeps separate runs apart.
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? ("v" + DateTime.Now.ToString("HHmmss"));
        var t = new VoiceSelfTestLog(host, "p5-selftest", marker);
        // Scratch folder under the system temp path, at tgt-voice-p5/<marker>; the folder is
        // created before any step needs it.
        var tmp = Path.Combine(Path.GetTempPath(), "tgt-voice-p5", marker);
        Directory.CreateDirectory(tmp);
        // Real folder reveals are suppressed for the whole run. AppCloseNoFinderAsync expects
        // MacFolderOpener.Requests to rise by one on a user stop even while suppressed, so
        // requests are still counted.
        MacFolderOpener.SuppressForTest = true;
        t.Log("start tmp=" + tmp);

        // The steps run one at a time, in this order. Several of them share static state, such as
        // the folder opener flag, the microphone control hooks and the host logger. The
        // synchronous steps are wrapped to return a completed task, and the real-microphone step
        // touches hardware only when the argument mic is "1".
        var steps = new Func<Task>[]
        {
            () => { WatchdogRules(t); return Task.CompletedTask; },
            () => WatchdogNeverConnectsAsync(host, t),
            () => WatchdogAudioModeNotWatchedAsync(host, t),
            () => WatchdogLostAsync(host, t),
            () => InsufficientCreditsStatusAsync(host, t),
            () => AppCloseNoFinderAsync(host, t, tmp),
            () => StaleStartFailureAsync(host, t),
            () => OrphanScanSkipsServerCacheAsync(host, t, tmp),
            () => { MicrophoneVolumeFallback(t, tmp, VoiceSelfTestLog.Arg(args, "mic") == "1"); return Task.CompletedTask; },
            () => { MicrophoneVolumeSettleAndCrash(t, tmp); return Task.CompletedTask; },
            () => TabSwitchWhileStartingAsync(host, t, tmp),
        };
        foreach (var step in steps)
        {
            // A step that throws is recorded as the failed check step-crashed, with the full
            // exception text, and the loop moves on to the next step.
            try { await step(); }
            catch (Exception ex) { t.Check("step-crashed", false, ex.ToString()); }
        }

        // Reset only after the last step. Each step's exceptions are caught above, so this line is
        // reached in every case.
        MacFolderOpener.SuppressForTest = false;
        t.Log($"done pass={t.Passes} fail={t.Failures} skip={t.Skips}");
        // Deleting the scratch folder is best effort: a locked or already missing folder must not
        // turn a finished run into a crash.
        try { Directory.Delete(tmp, recursive: true); } catch { }
        return t.Failures;
    }

    // --- builders ------------------------------------------------------

    // A refused address: Port 9 on localhost. Connect attempts fail immediately, so the session
    // stays alive (the loop keeps reconnecting) while the watchdog does the timing.
    private static readonly Uri DeadSocket = new("ws://127.0.0.1:9/speech/realtime");

    /// <summary>
    /// Builds a session wired entirely to fakes. Billing calls go through a real
    /// ThaiTranslatorApiClient whose HttpClient uses FakeVoiceBillingHandler, so no request reaches
    /// the network. Transcript lines are queued for the checks and also logged, and status changes
    /// are collected in order. startDelayMs becomes the fake handler's StartDelayMs and is 30 ms by
    /// default.
    /// </summary>
    internal static (MacVoiceSession Session, FakeVoiceBillingHandler Billing, ConcurrentQueue<string> Lines, List<string> Statuses)
        NewSession(MacAppHost host, int startDelayMs = 30)
    {
        var lines = new ConcurrentQueue<string>();
        var statuses = new List<string>();
        var billing = new FakeVoiceBillingHandler { StartDelayMs = startDelayMs };
        var store = new InMemoryTokenStore();
        // Seeds the in-memory token store synchronously, so the client has an access and a refresh
        // token before the session makes its first billing call.
        store.SetTokensAsync("selftest-access", "selftest-refresh").GetAwaiter().GetResult();
        var api = new ThaiTranslatorApiClient(
            new ApiOptions { BaseUrl = "http://voice-billing.selftest.invalid/api/", Platform = "macos" },
            store,
            new HttpClient(billing) { BaseAddress = new Uri("http://voice-billing.selftest.invalid/api/") });
        var session = new MacVoiceSession(
            host,
            line => { lines.Enqueue(line); host.Logger.Info(line); },
            new CountingSpeechSubtitleOverlay(),
            new NullOverlayService(),
            tokenStore: store,
            billingApi: () => api);
        // Statuses may be appended while a test reads them, so every add and every read (in Last
        // and in StaleStartFailureAsync) locks the list itself.
        session.StatusChanged += s => { lock (statuses) statuses.Add(s); };
        return (session, billing, lines, statuses);
    }

    /// <summary>
    /// Baseline request shared by the session tests. The audio factory returns the given fake
    /// source, and the backend URL is forced to the given socket. Running flags, folder reveal,
    /// transcript saving and meeting microphone mixing are all off. Tests turn single settings back
    /// on with a with expression.
    /// </summary>
    internal static VoiceSessionRequest Request(VoiceSessionKind kind, IAudioFrameSource audio, Uri socket) =>
        new()
        {
            Kind = kind,
            TitleHint = null,
            AudioFactory = () => audio,
            BackendUrlOverride = socket,
            PersistRunningFlags = false,
            OpenFolderOnStop = false,
            SaveTranscriptFileOverride = false,
            MeetingIncludeMicrophone = false,
            // Keep the test off the network: should a transcript line arrive, its TTS attempt
            // fails locally instead of waiting on Soniox.
            TtsSynthesizer = (_, _) => Task.FromException<SonioxTtsResponse>(new InvalidOperationException("offline")),
        };

    /// <summary>
    /// Polls every 20 ms and returns true as soon as the condition holds, or false once more than
    /// timeoutMs has passed. The condition is tested before the deadline, so a condition that is
    /// already true returns true even with a zero timeout. After the final 20 ms delay the
    /// condition also gets one more evaluation before false is returned.
    /// </summary>
    internal static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            await Task.Delay(20);
        }
        return true;
    }

    /// <summary>
    /// Returns the newest status, or "-" when none has been raised yet, so the check messages
    /// always have something to print and never index an empty list.
    /// </summary>
    internal static string Last(List<string> statuses) { lock (statuses) return statuses.Count == 0 ? "-" : statuses[statuses.Count - 1]; }

    // --- pure watchdog rules --------------------------------

    private static void WatchdogRules(VoiceSelfTestLog t)
    {
        // Fixed UTC start time. The watchdogs read the clock through the lambda below, so each
        // reassignment of now moves their time forward with no real waiting. Every case below
        // continues from the time the previous case left behind.
        var now = new DateTime(2026, 9, 26, 12, 0, 0, DateTimeKind.Utc);
        var cache = false;

        // Each watchdog gets two 20 s timeouts (connect and lost, as the cases below show),
        // callbacks for the shared cache flag and the clock, and a 90 s pre-socket timeout.
        VoiceConnectWatchdog NewWatchdog() =>
            new(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20), () => cache, () => now, TimeSpan.FromSeconds(90));

        // Never connects → ws_connect_timeout at just over 20 s, never earlier.
        var neverConnects = NewWatchdog();
        neverConnects.NoteStatus(RealtimeSubtitleStatus.Connecting);
        // Connecting at t=0, then 19 s pass: the tick must return null. After 2 more seconds, at
        // t=21 s, it must return ws_connect_timeout.
        now = now.AddSeconds(19);
        var r19a = neverConnects.Tick();
        now = now.AddSeconds(2);
        var r21a = neverConnects.Tick();

        // Connected then dropped for good → ws_lost; a reconnected session disarms the clock.
        var dropped = NewWatchdog();
        dropped.NoteStatus(RealtimeSubtitleStatus.Connecting);
        // A connected log line moves the watchdog off the connect clock. The disconnect 5 s later
        // starts the lost clock.
        dropped.NoteLog("BackendSpeech: connected ws://x/speech/realtime");
        now = now.AddSeconds(5);
        dropped.NoteLog("BackendSpeech: disconnected close: NormalClosure");
        // 19 s after the disconnect, which is still under 20 s: null. A new connected line then
        // disarms the clock, so even 30 s later the tick is null.
        now = now.AddSeconds(19);
        var r19b = dropped.Tick();
        dropped.NoteLog("BackendSpeech: connected ws://x/speech/realtime");
        now = now.AddSeconds(30);
        var r49b = dropped.Tick();
        // A connection error restarts the lost clock. 21 s later, past the 20 s limit, the tick
        // must return ws_lost.
        dropped.NoteLog("BackendSpeech: connection error: refused");
        now = now.AddSeconds(21);
        var r71b = dropped.Tick();

        // Capture failure while connected → capture_lost, once its 20 s have run.
        var capture = NewWatchdog();
        capture.NoteStatus(RealtimeSubtitleStatus.Connecting);
        capture.NoteStatus(RealtimeSubtitleStatus.ListeningForAudio);
        // Capture fails while the session is listening for audio. 21 s later the tick must name
        // capture_lost, not a connection reason.
        capture.NoteCaptureFailed();
        now = now.AddSeconds(21);
        var rCapture = capture.Tick();

        // Cache playback — the watchdog stays quiet however long it lasts.
        var cachePlayback = NewWatchdog();
        // While the cache callback reports true, a tick 60 s later must return null. The same
        // captured flag is read by every watchdog made through NewWatchdog.
        cache = true;
        now = now.AddSeconds(60);
        var rCache = cachePlayback.Tick();
        // Reset at once, so the later watchdogs see live playback again.
        cache = false;

        // A healthy live session is never touched, however long it runs.
        var healthy = NewWatchdog();
        healthy.NoteStatus(RealtimeSubtitleStatus.Connecting);
        healthy.NoteStatus(RealtimeSubtitleStatus.ListeningForAudio);
        // Listening for 10 minutes with no failure must still tick null, because no clock is
        // armed.
        now = now.AddMinutes(10);
        var rHealthy = healthy.Tick();

        // A slow phase before the socket stays within the 90 s pre-socket clock; once the
        // socket starts connecting, the 20 s connect clock applies.
        var rSlow = NewWatchdog();
        // No status at all for 60 s stays inside the 90 s pre-socket window, so the tick is null.
        // Connecting then starts the 20 s clock: null at +19 s and ws_connect_timeout at +21 s,
        // which is only 81 s after creation, so the result comes from the connect clock.
        now = now.AddSeconds(60);
        var rSlow60 = rSlow.Tick();
        rSlow.NoteStatus(RealtimeSubtitleStatus.Connecting);
        now = now.AddSeconds(19);
        var rSlow19 = rSlow.Tick();
        now = now.AddSeconds(2);
        var rSlow21 = rSlow.Tick();

        // A phase that never reaches the socket is stopped by the 90 s pre-socket backstop.
        var preSocketStalled = NewWatchdog();
        // No status ever arrives: null at 89 s, and at 91 s the pre-socket backstop fires. The
        // backstop reports the same reason, ws_connect_timeout.
        now = now.AddSeconds(89);
        var rStall89 = preSocketStalled.Tick();
        now = now.AddSeconds(2);
        var rStall91 = preSocketStalled.Tick();

        // All of the watchdog cases feed one check. The detail prints every tick result, with "-"
        // for null, together with the watchdog's default timeouts, so a failure shows which case
        // broke.
        t.Check("watchdog-rules",
            r19a is null && r21a == "ws_connect_timeout" &&
            r19b is null && r49b is null && r71b == "ws_lost" &&
            rCapture == "capture_lost" &&
            rCache is null && rHealthy is null &&
            rSlow60 is null && rSlow19 is null && rSlow21 == "ws_connect_timeout" &&
            rStall89 is null && rStall91 == "ws_connect_timeout",
            $"never-connected 19s={r19a ?? "-"} 21s={r21a ?? "-"}; dropped 19s={r19b ?? "-"} reconnected={r49b ?? "-"} dropped-again 21s={r71b ?? "-"}; " +
            $"capture-failed 21s={rCapture ?? "-"}; cache-playback 60s={rCache ?? "-"}; healthy 10min={rHealthy ?? "-"}; " +
            $"slow cache phase 60s={rSlow60 ?? "-"} then socket +19s={rSlow19 ?? "-"} +21s={rSlow21 ?? "-"} " +
            $"(before: stopped at 20 s mid-download); hung lookup 89s={rStall89 ?? "-"} 91s={rStall91 ?? "-"} " +
            $"(defaults connect={VoiceConnectWatchdog.DefaultConnectTimeout.TotalSeconds:0}s pre-socket={VoiceConnectWatchdog.DefaultPreSocketTimeout.TotalSeconds:0}s lost={VoiceConnectWatchdog.DefaultLostTimeout.TotalSeconds:0}s)");
    }

    // --- the session stops itself with ws_connect_timeout ------

    private static async Task WatchdogNeverConnectsAsync(MacAppHost host, VoiceSelfTestLog t)
    {
        // Live-interpreter session against the refused port, with both watchdog timeouts at 2 s.
        // It passes only if the session stops itself for ws_connect_timeout, logs
        // reached_socket=True connected=False, records exactly one watchdog stop, stops the one
        // billing session it started and ends on the Thai connect-failure status.
        var (session, billing, lines, statuses) = NewSession(host);
        VoiceSessionSummary? finished = null;
        // Finished supplies the summary whose Reason is checked. The WaitUntilAsync call below
        // polls for this assignment.
        session.Finished += s => finished = s;

        var audio = new FakeAudioSource("mic", 1000, 0);
        var sw = Stopwatch.StartNew();
        var started = await session.StartAsync(
            Request(VoiceSessionKind.LiveInterpreter, audio, DeadSocket) with
            {
                // The 2 s timeouts keep the test short.
                ConnectWatchdogTimeout = TimeSpan.FromSeconds(2),
                LostWatchdogTimeout = TimeSpan.FromSeconds(2),
            });
        // 12 s leaves plenty of room over the 2 s timeout for the reconnect loop and the shutdown
        // to finish.
        var stopped = await WaitUntilAsync(() => finished != null, 12000);

        // Snapshots of the billing ids the fake handler saw. SequenceEqual requires each started
        // id to be stopped, in the same order and with no extras.
        var started0 = billing.Started.ToArray();
        var stopped0 = billing.Stopped.ToArray();
        var logged = lines.Any(l => l.Contains("billing watchdog: ws_connect_timeout reached_socket=True connected=False", StringComparison.Ordinal));
        t.Check("watchdog-never-connects",
            started && stopped && finished!.Reason == "ws_connect_timeout" && !session.IsRunning &&
            session.WatchdogStops == 1 && logged && started0.Length == 1 &&
            stopped0.SequenceEqual(started0) && Last(statuses) == "เชื่อมต่อระบบแปลเสียงไม่สำเร็จ — หยุดแปลเพื่อไม่ให้เสียเครดิต",
            $"start={started} finished={stopped} reason={finished?.Reason ?? "-"} after {sw.ElapsedMilliseconds} ms (timeout 2 s); " +
            $"billing started=[{string.Join(",", started0)}] stopped=[{string.Join(",", stopped0)}] watchdogStops={session.WatchdogStops} " +
            $"status=\"{Last(statuses)}\" log=\"{lines.LastOrDefault(l => l.Contains("billing watchdog")) ?? "-"}\"");
        // Disposed after the checks, so a session still running after a failure is torn down
        // before the next step.
        session.Dispose();
    }

    // --- a แปลเสียง session is never watched --------------------------

    private static async Task WatchdogAudioModeNotWatchedAsync(MacAppHost host, VoiceSelfTestLog t)
    {
        // The Audio kind must never be watched. With a 1 s connect timeout and a socket that keeps
        // refusing, the session must still be running after 2.5 s and record zero watchdog stops.
        var (session, _, _, _) = NewSession(host);
        var audio = new FakeAudioSource("sys", 1000, 0);
        var started = await session.StartAsync(
            Request(VoiceSessionKind.Audio, audio, DeadSocket) with { ConnectWatchdogTimeout = TimeSpan.FromSeconds(1) });
        await Task.Delay(2500); // well past the 1 s connect timeout — the socket is still refusing
        var stillRunning = session.IsRunning;
        // Stopped explicitly because the watchdog never will. This also stops the reconnect loop
        // before Dispose.
        await session.StopAsync("user_stop");
        t.Check("watchdog-audio-mode-unwatched", started && stillRunning && session.WatchdogStops == 0,
            $"แปลเสียง with a refused socket still running after 2.5 s (connect timeout 1 s)={stillRunning} watchdogStops={session.WatchdogStops}");
        session.Dispose();
    }

    // --- a connection lost mid-session stops with one sentence --

    // A local server accepts the socket and sends hello and bridge_ready; then either the
    // capture fails or the server closes every socket. Either way the session must stop itself
    // with one sentence.
    private static async Task WatchdogLostAsync(MacAppHost host, VoiceSelfTestLog t)
    {
        // Both scenarios run in turn, each with its own port, listener, socket bag and session, so
        // nothing left over from the first can affect the second.
        foreach (var scenario in new[] { "capture_lost", "ws_lost" })
        {
            // Asks the OS for a free loopback port before the HTTP listener binds to it.
            var port = FreePort();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            // If HttpListener cannot start, the current scenario is recorded as skipped. The break
            // then leaves the loop, so any scenario after it is not attempted.
            try { server.Start(); }
            catch (Exception ex) { t.Skip("watchdog-" + scenario, "no local HttpListener: " + ex.Message); break; }
            var sockets = new ConcurrentBag<WebSocket>();
            // While accepting is false, every new request gets a 503, so the session's reconnect
            // attempts fail and it cannot recover from the ws_lost fault.
            var accepting = true;
            // Accept loop on its own task. GetContextAsync throws once the listener stops, which
            // ends the loop. A request that is not a WebSocket upgrade is also answered with 503.
            var serverLoop = Task.Run(async () =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await server.GetContextAsync(); }
                    catch { break; }
                    if (!accepting || !ctx.Request.IsWebSocketRequest)
                    {
                        ctx.Response.StatusCode = 503;
                        ctx.Response.Close();
                        continue;
                    }
                    try
                    {
                        // Every accepted socket is kept, so the ws_lost scenario can close all of
                        // them later.
                        var wsctx = await ctx.AcceptWebSocketAsync(subProtocol: null);
                        sockets.Add(wsctx.WebSocket);
                        // Hello first (bridge_ready false), then bridge_ready.
                        await SendJsonAsync(wsctx.WebSocket, """{"type":"hello","session_id":"selftest","target_lang":"th","bridge_ready":false}""");
                        await SendJsonAsync(wsctx.WebSocket, """{"type":"bridge_ready","session_id":"selftest"}""");
                        // Reads and discards whatever the client sends until the socket leaves the
                        // Open state. It runs on its own task so the accept loop can take the next
                        // connection at once.
                        _ = Task.Run(async () =>
                        {
                            var buf = new byte[8192];
                            try { while (wsctx.WebSocket.State == WebSocketState.Open) await wsctx.WebSocket.ReceiveAsync(buf, CancellationToken.None); }
                            catch { }
                        });
                    }
                    catch { }
                }
            });

            var (session, billing, lines, statuses) = NewSession(host);
            VoiceSessionSummary? finished = null;
            session.Finished += s => finished = s;
            var audio = new FakeAudioSource("mic", 1000, 0);
            var started = await session.StartAsync(
                Request(VoiceSessionKind.LiveInterpreter, audio, new Uri($"ws://127.0.0.1:{port}/speech/realtime")) with
                {
                    ConnectWatchdogTimeout = TimeSpan.FromSeconds(4),
                    LostWatchdogTimeout = TimeSpan.FromSeconds(2),
                });
            // Up to 5 s for the session to log a connected line from the local server.
            var connected = await WaitUntilAsync(() => lines.Any(l => l.Contains("BackendSpeech: connected")), 5000);
            // 2.5 s is longer than the 2 s lost timeout. A connected session that has no fault
            // must still be running, with no Finished summary, before any fault is injected.
            await Task.Delay(2500);
            var healthy = session.IsRunning && finished == null;

            // Times from the fault to the stop. The elapsed time is only reported; it is not
            // checked.
            var sw = Stopwatch.StartNew();
            if (scenario == "capture_lost")
            {
                audio.RaiseCaptureFailed(new InvalidOperationException("fake device-lost: microphone unplugged"));
            }
            else
            {
                // Stops accepting first, so that no reconnect can succeed. Then it closes the
                // output of every socket, and falls back to Abort for any socket where that close
                // throws.
                accepting = false;
                foreach (var ws in sockets)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "selftest: server down", CancellationToken.None); }
                    catch { try { ws.Abort(); } catch { } }
                }
            }
            // Up to 8 s for the session to stop itself after the fault.
            var stopped = await WaitUntilAsync(() => finished != null, 8000);

            var started0 = billing.Started.ToArray();
            var stopped0 = billing.Stopped.ToArray();
            // Each scenario has its own expected Thai status line. The reason checked must equal
            // the scenario name.
            var expectedStatus = scenario == "capture_lost"
                ? "ไมโครโฟนหยุดส่งเสียง — หยุดแปลเพื่อไม่ให้เสียเครดิต"
                : "การเชื่อมต่อระบบแปลเสียงหลุด — หยุดแปลเพื่อไม่ให้เสียเครดิต";
            t.Check("watchdog-" + scenario,
                started && connected && healthy && stopped && finished!.Reason == scenario &&
                session.WatchdogStops == 1 &&
                started0.Length == 1 && stopped0.SequenceEqual(started0) && Last(statuses) == expectedStatus,
                $"connected={connected} healthy_after_2.5s={healthy} stopped={stopped} reason={finished?.Reason ?? "-"} {sw.ElapsedMilliseconds} ms after the fault (lost timeout 2 s); " +
                $"billing started=[{string.Join(",", started0)}] stopped=[{string.Join(",", stopped0)}] status=\"{Last(statuses)}\"");
            // Cleanup order: dispose the session, stop the listener so that GetContextAsync throws
            // and the accept loop ends, then await that loop while ignoring its errors.
            session.Dispose();
            try { server.Stop(); } catch { }
            try { await serverLoop; } catch { }
        }
    }

    /// <summary>
    /// Sends the JSON as one UTF-8 text frame. Errors are swallowed, so a client that has already
    /// gone does not fault the server loop.
    /// </summary>
    internal static async Task SendJsonAsync(WebSocket ws, string json)
    {
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port. The port is read back from the
    /// endpoint and released, so the HttpListener can bind it next.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // --- out of credits while running → final status + alert ---

    private static async Task InsufficientCreditsStatusAsync(MacAppHost host, VoiceSelfTestLog t)
    {
        // The Audio kind is used because it is not watched, so only the credit path can end this
        // session, even though its socket is refused.
        var (session, billing, _, statuses) = NewSession(host);
        VoiceSessionSummary? finished = null;
        session.Finished += s => finished = s;
        var alerts = new List<VoiceAlert>();
        session.AlertRequested += a => alerts.Add(a);
        var audio = new FakeAudioSource("sys", 1000, 0);
        // OnBillingInsufficient is private, so the next statement reaches it through reflection.
        // The arguments carry the active billing session id, or null when there is none, along
        // with fixed values for the other fields.
        var started = await session.StartAsync(Request(VoiceSessionKind.Audio, audio, DeadSocket));
        // Raise the out-of-credits path directly, as the billing service would.
        typeof(MacVoiceSession).GetMethod("OnBillingInsufficient",
                BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(session, new object?[] { new VoiceBillingInsufficientArgs(session.Billing?.ActiveSessionId, 1, 0, null, "", "") });
        // Up to 8 s for the session to finish after the out-of-credits event.
        var done = await WaitUntilAsync(() => finished != null, 8000);
        // An empty dispatch at Background priority lets the UI work already queued run first, so
        // the last status and the alert are in place before they are read.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
        // Passes only with reason insufficient_credits, the Thai credits-ran-out text as the last
        // status, at least one InsufficientCredits alert and exactly one billing stop.
        t.Check("insufficient-credits-status",
            started && done && finished!.Reason == "insufficient_credits" &&
            Last(statuses) == "เครดิตหมดระหว่างแปลเสียง" &&
            alerts.Any(a => a.Kind == VoiceAlertKind.InsufficientCredits) && billing.Stopped.Count == 1,
            $"reason={finished?.Reason ?? "-"} final status=\"{Last(statuses)}\" (Windows ends on เครดิตหมดระหว่างแปลเสียง) " +
            $"alert={alerts.FirstOrDefault()?.Title ?? "-"} billing stopped={billing.Stopped.Count}");
        session.Dispose();
    }

    // --- app close is no-Finder; user 'หยุด&บันทึก' still reveals ---

    private static async Task AppCloseNoFinderAsync(MacAppHost host, VoiceSelfTestLog t, string tmp)
    {
        // Transcript files the two sessions create must not linger in the real voice history
        // folder once the check is done — remember them, then clean up whatever survives.
        var written = new ConcurrentBag<string>();
        // The core work runs inside try, so the recorded transcript files are removed even when a
        // check inside it throws.
        try { await AppCloseNoFinderCoreAsync(host, t, written); }
        finally
        {
            // Each distinct transcript path is deleted if it still exists. Its folder is removed
            // only when it is left empty. A failure on one file is logged and the loop goes on.
            var removed = 0;
            foreach (var path in written.Distinct())
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    File.Delete(path);
                    removed++;
                    var dir = Path.GetDirectoryName(path);
                    if (dir != null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
                }
                catch (Exception ex) { t.Log("could not remove self-test transcript " + path + ": " + ex.Message); }
            }
            // Logs how many of the recorded transcript files were actually removed; files that had
            // already disappeared are not counted.
            t.Log($"self-test transcripts removed={removed} of {written.Distinct().Count()}");
        }
    }

    private static async Task AppCloseNoFinderCoreAsync(MacAppHost host, VoiceSelfTestLog t, ConcurrentBag<string> written)
    {
        // (a) app close via Dispose: the transcript file is finalised, the billing session
        //     stopped, Finder untouched.
        var (session, billing, lines, _) = NewSession(host);
        // Records each non-empty transcript path the session reports, for the cleanup in
        // AppCloseNoFinderAsync.
        session.TranscriptChanged += p => { if (!string.IsNullOrEmpty(p)) written.Add(p); };
        var audio = new FakeAudioSource("sys", 1000, 0);
        // Baseline reveal count. The check compares the difference, so reveals from earlier steps
        // do not matter.
        var before = MacFolderOpener.Requests;
        // Folder reveal and transcript saving are turned on. Closing through Dispose must still
        // reveal nothing, while the transcript file is still finalised.
        var started = await session.StartAsync(Request(VoiceSessionKind.Audio, audio, DeadSocket) with
        {
            OpenFolderOnStop = true,
            SaveTranscriptFileOverride = true,
        });
        await Task.Delay(300);
        // Dispose is the app-close path, as opposed to StopAsync below.
        session.Dispose();
        // Finalisation runs in the background, so the transcript-closed log line may appear only
        // after this wait.
        await Task.Delay(1500); // finalisation runs in the background
        var closedLine = lines.LastOrDefault(l => l.Contains("Voice transcript file closed")) ?? "-";
        var revealed = MacFolderOpener.Requests - before;
        // Passes with zero reveals, a transcript-closed log line and exactly one billing stop.
        t.Check("app-close-no-finder",
            started && revealed == 0 && closedLine != "-" && billing.Stopped.Count == 1,
            $"folder reveals on app close={revealed} transcript=\"{closedLine}\" billing stopped={billing.Stopped.Count}");

        // (b) the user's own 'หยุด&บันทึก' still reveals the folder.
        (session, _, _, _) = NewSession(host);
        // A second session built the same way; only the session is kept from NewSession this time.
        session.TranscriptChanged += p => { if (!string.IsNullOrEmpty(p)) written.Add(p); };
        var before2 = MacFolderOpener.Requests;
        await session.StartAsync(Request(VoiceSessionKind.Audio, new FakeAudioSource("sys", 1000, 0), DeadSocket) with
        {
            OpenFolderOnStop = true,
            SaveTranscriptFileOverride = true,
        });
        await Task.Delay(300);
        // An explicit user stop is the path that must reveal the folder, exactly once.
        await session.StopAsync("user_stop");
        var revealed2 = MacFolderOpener.Requests - before2;
        t.Check("user-stop-still-reveals", revealed2 == 1, $"folder reveals on หยุด={revealed2} (Windows FinaliseVoiceTranscript opens Explorer)");
        session.Dispose();
        // Gives the disposed session time to finish its background work before
        // AppCloseNoFinderAsync deletes its files.
        await Task.Delay(300);
    }

    // --- a start failure after the session ended is not shown --

    private static async Task StaleStartFailureAsync(MacAppHost host, VoiceSelfTestLog t)
    {
        // Checks that a start failure reported after the user has already stopped is only logged.
        // It must never appear as a status.
        var (session, _, lines, statuses) = NewSession(host);
        // The fake source is set to fail on start with a NullReferenceException. The session is
        // stopped before that failure surfaces.
        var audio = new FakeAudioSource("sys", 1000, 900) { StartFailure = new NullReferenceException("Object reference not set to an instance of an object.") };
        var startTask = session.StartAsync(Request(VoiceSessionKind.Audio, audio, DeadSocket));
        // StartAsync returns while the audio start is still pending in the background. The comment
        // on the 1.5 s delay below describes that attempt.
        var started = await startTask;
        await Task.Delay(250);
        await session.StopAsync("user_stop");
        await Task.Delay(1500); // the background start attempt trips and records its failure
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
        List<string> seen;
        // Takes a copy under the same lock used by the StatusChanged handler.
        lock (statuses) seen = statuses.ToList();
        // Any status starting with the Thai start-failure prefix would mean the stale failure was
        // shown.
        var failureShown = seen.Any(s => s.StartsWith("เริ่มแปลเสียงไม่สำเร็จ", StringComparison.Ordinal));
        var ignoredCount = session.StaleStartFailuresIgnored;
        // Passes with exactly one ignored stale failure, no failure status at all, and the Thai
        // Stopped text as the final status.
        t.Check("stale-start-failure-logged-only",
            started && ignoredCount == 1 && !failureShown && Last(statuses) == RealtimeSubtitleStatus.Stopped.ToThaiText(),
            $"ignored={ignoredCount} failure_in_status={failureShown} final=\"{Last(statuses)}\" " +
            $"log=\"{lines.LastOrDefault(l => l.Contains("after stop (ignored)")) ?? "-"}\"");
        session.Dispose();
    }

    // --- the orphan scan and the server cache never mix ---------

    internal static void WriteFakeWav(string path)
    {
        // Creates any missing folders, then writes 4096 zero bytes under the given .wav path.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[4096]);
    }

    private static async Task OrphanScanSkipsServerCacheAsync(MacAppHost host, VoiceSelfTestLog t, string tmp)
    {
        // The first root holds only a file under _server, the server-cache folder. Scanning it
        // must send no HTTP request and recover nothing.
        var platformRoot = Path.Combine(tmp, "orphans-cache");
        // A server-cache download under _server.
        WriteFakeWav(Path.Combine(platformRoot, "_server", "0f3a-history-meeting.wav"));

        var (uploader, h1) = NewUploader(host);
        var recovered1 = await uploader.RecoverOrphansAsync(recordingInProgress: null, root: platformRoot);

        var dated = Path.Combine(tmp, "orphans-dated");
        // A control file in a dated folder. Scanning this second root must produce at least one
        // request, which shows the scan does work on real orphans.
        WriteFakeWav(Path.Combine(dated, "2026-09-26", "meeting-1200.wav")); // control: a genuine interrupted seam
        var (uploader2, h2) = NewUploader(host);
        await uploader2.RecoverOrphansAsync(recordingInProgress: null, root: dated);

        // The handler answers every request with 503, so nothing is actually uploaded. The check
        // only looks at whether any requests were made.
        t.Check("orphan-scan-skips-server-cache",
            h1.Paths.IsEmpty && recovered1 == 0 && !h2.Paths.IsEmpty,
            $"_server/*.wav → requests={h1.Paths.Count} recovered={recovered1} (no re-upload, no second charge); " +
            $"control dated orphan → requests=[{string.Join(", ", h2.Paths.Take(3))}]");
    }

    /// <summary>
    /// Builds an uploader whose API client sends every request to a CountingHandler, with the token
    /// store seeded the same way as in NewSession.
    /// </summary>
    private static (MacMeetingUploader Uploader, CountingHandler Handler) NewUploader(MacAppHost host)
    {
        var handler = new CountingHandler();
        var store = new InMemoryTokenStore();
        store.SetTokensAsync("selftest-access", "selftest-refresh").GetAwaiter().GetResult();
        var api = new ThaiTranslatorApiClient(
            new ApiOptions { BaseUrl = "http://meeting.selftest.invalid/api/", Platform = "macos" },
            store, new HttpClient(handler) { BaseAddress = new Uri("http://meeting.selftest.invalid/api/") });
        return (new MacMeetingUploader(api, host.Logger.Info), handler);
    }

    /// <summary>
    /// Records each request as "METHOD /path". It answers with a 503 and a JSON error body, so the
    /// client gets a server error instead of any network access.
    /// </summary>
    private sealed class CountingHandler : HttpMessageHandler
    {
        public ConcurrentQueue<string> Paths { get; } = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Paths.Enqueue(request.Method?.ToString() + " " + request.RequestUri!.AbsolutePath);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
            {
                Content = new StringContent("{\"error\":{\"code\":\"SELFTEST\",\"message\":\"offline\"}}", Encoding.UTF8, "application/json"),
            });
        }
    }

    // --- file-level fallback when no input volume can mute ------

    private static void MicrophoneVolumeFallback(VoiceSelfTestLog t, string tmp, bool exercise)
    {
        // Logs every input with its capability flags, so a failed or skipped microphone check can
        // be read against the hardware it ran on.
        var inputs = MacMicrophoneDeviceControl.InputDevices();
        t.Log("inputs: " + string.Join(" | ", inputs.Select(d => $"{d.Name} id={d.DeviceId} default={d.IsDefault} mute_settable={d.MuteSettable} volume_elements={d.VolumeMuteSettable} in_use={d.InUse}")));
        var snapshot = MacMicrophoneDeviceControl.GetSnapshot();
        var def = inputs.FirstOrDefault(d => d.IsDefault);
        // The check requires a snapshot of the default input. Then either device mute is
        // supported, or the volume fallback flag must equal whether the default input has any
        // settable volume element; > binds tighter than ==, so a bool is compared with a bool.
        t.Check("mic-card-capability", snapshot.Available && (snapshot.MuteSupported || snapshot.VolumeMuteSupported == def.VolumeMuteSettable > 0),
            $"default=\"{snapshot.Name}\" settable_mute={snapshot.MuteSupported} volume_fallback={snapshot.VolumeMuteSupported} " +
            $"→ the card mutes {(snapshot.MuteSupported ? "the device (every app)" : snapshot.VolumeMuteSupported ? "by input volume 0 (every app)" : "inside the app only")}");

        // Picks an idle input that has a settable volume element. Sorting by MuteSettable puts
        // inputs without device mute first, since false sorts before true, and ThenBy prefers a
        // non-default input.
        var target = inputs.Where(d => d.VolumeMuteSettable > 0 && !d.InUse).OrderBy(d => d.MuteSettable).ThenBy(d => d.IsDefault).FirstOrDefault();
        // Skips unless mic=1 was passed and an input qualified. A DeviceId of 0 means
        // FirstOrDefault found no match.
        if (!exercise || target.DeviceId == 0)
        {
            t.Skip("mic-volume-mute-roundtrip", exercise ? "no idle input with a settable volume" : "pass mic=1 to exercise it on an idle input (~0.3 s at volume 0)");
            return;
        }

        // Exercise the real read → remember → mute → restore cycle on that input, then put the
        // user's level back. The file lives in the self-test scratch dir and is checked for
        // removal on both the restore path and the crash path.
        var before = MacMicrophoneDeviceControl.ReadInputVolume(target.DeviceId);
        // The restore file is redirected into the scratch folder for this test. The original path
        // is put back in finally.
        var path = Path.Combine(tmp, "microphone-volume-mute.txt");
        var originalFile = MacMicrophoneDeviceControl.VolumeRestoreFile;
        MacMicrophoneDeviceControl.VolumeRestoreFile = path;
        try
        {
            var muted = MacMicrophoneDeviceControl.TrySetVolumeMuted(true, out var muteDetail, target.DeviceId);
            var atZero = MacMicrophoneDeviceControl.ReadInputVolume(target.DeviceId);
            var fileWritten = File.Exists(path);
            Thread.Sleep(300);
            // 300 ms at volume 0 before unmuting; the file must exist while the input is muted.
            var unmuted = MacMicrophoneDeviceControl.TrySetVolumeMuted(false, out var unmuteDetail, target.DeviceId);
            var restored = MacMicrophoneDeviceControl.ReadInputVolume(target.DeviceId);
            // After unmute the level must be within 0.02 of the level before. When the level
            // before was at or below 0.001, the expected value is 0.75 instead (before 0 → expect
            // 0.75). The restore file must be gone.
            t.Check("mic-volume-mute-roundtrip",
                muted && atZero is <= 0.001f && fileWritten && unmuted && restored is not null && before is not null &&
                Math.Abs(restored.Value - (before.Value <= 0.001f ? 0.75f : before.Value)) < 0.02f && !File.Exists(path),
                $"device=\"{target.Name}\" before={before:0.###} muted={muted}({muteDetail}) at={atZero:0.###} restore_file_written={fileWritten} " +
                $"unmuted={unmuted}({unmuteDetail}) after={restored:0.###} restore_file_removed={!File.Exists(path)}");

            // With the process that saved the level gone, the input is put back at the next
            // launch instead of staying silent.
            if (target.IsDefault)
            {
                // A live pid's file is left alone.
                MacMicrophoneDeviceControl.TrySetVolumeMuted(true, out _, target.DeviceId);
                // Rewrites only the pid line, once to pid=1 and later to pid=999999. The rest of
                // the file, holding the saved levels, stays as written by the mute.
                var file = File.ReadAllLines(path);
                File.WriteAllLines(path, file.Select(l => l.StartsWith("pid=", StringComparison.Ordinal) ? "pid=1" : l));
                var whileAlive = MacMicrophoneDeviceControl.RestoreVolumeAfterCrash();
                var stillMuted = MacMicrophoneDeviceControl.ReadInputVolume(target.DeviceId);
                var keptAtZero = stillMuted is <= 0.001f && File.Exists(path);

                File.WriteAllLines(path, file.Select(l => l.StartsWith("pid=", StringComparison.Ordinal) ? "pid=999999" : l));
                // With the owner dead, the restore must put the saved level back and delete the
                // file.
                var atNextLaunch = MacMicrophoneDeviceControl.RestoreVolumeAfterCrash();
                var restoredAtLaunch = MacMicrophoneDeviceControl.ReadInputVolume(target.DeviceId);
                // Clears any mute still held in this process before the check and finally run.
                MacMicrophoneDeviceControl.RestoreAllVolumes();
                t.Check("mic-volume-crash-restore",
                    keptAtZero && restoredAtLaunch is not null && before is not null &&
                    Math.Abs(restoredAtLaunch.Value - (before.Value <= 0.001f ? 0.75f : before.Value)) < 0.02f && !File.Exists(path),
                    $"live owner → \"{whileAlive}\" kept at 0={keptAtZero}; dead owner → \"{atNextLaunch}\" level={restoredAtLaunch:0.###}");
            }
        }
        finally
        {
            // Safety net: if the input ended more than 0.02 away from its level before the test,
            // it is unmuted once more. The restore file path is then put back even when a check
            // threw.
            if (before is not null)
            {
                var now = MacMicrophoneDeviceControl.ReadInputVolume(target.DeviceId);
                if (now is not null && Math.Abs(now.Value - before.Value) > 0.02f)
                    MacMicrophoneDeviceControl.TrySetVolumeMuted(false, out _, target.DeviceId);
            }
            MacMicrophoneDeviceControl.VolumeRestoreFile = originalFile;
        }
    }

    // --- the mute holds for the device's real route ---------
    //
    // Driven through a fake volume backend whose writes only take hold after one more read:
    // the mute must hold while the route still reports the old level, the restore file must
    // list every muted input, a leftover file from a dead owner puts the levels back, and a
    // change made elsewhere is respected. Afterwards the fake, the clock and the file are reset.
    private static void MicrophoneVolumeSettleAndCrash(VoiceSelfTestLog t, string tmp)
    {
        // A null level never counts as near, so a missing reading fails the check instead of
        // throwing.
        static bool Near(float? v, float want) => v is { } x && Math.Abs(x - want) < 0.001f;
        var fake = new FakeVolumeBackend();
        var now = new DateTime(2026, 9, 26, 12, 0, 0, DateTimeKind.Utc);
        var path = Path.Combine(tmp, "fake-volume-mute.txt");
        var originalFile = MacMicrophoneDeviceControl.VolumeRestoreFile;
        // The fake backend, the hand-moved clock and a scratch restore file replace the real ones.
        // All three are reset in finally.
        MacMicrophoneDeviceControl.BackendForTest = fake;
        MacMicrophoneDeviceControl.NowForTest = () => now;
        MacMicrophoneDeviceControl.VolumeRestoreFile = path;
        try
        {
            // The fake route still reports the pre-mute level on the first read after the write.
            var muted = MacMicrophoneDeviceControl.TrySetVolumeMuted(true, out var muteDetail, FakeVolumeBackend.A);
            // The first read after the mute sees the fake's old 0.6 level. At +120 ms the input
            // must still count as muted, and at +240 ms it must still be muted with the saved
            // volume held.
            now = now.AddMilliseconds(120);
            var during = MacMicrophoneDeviceControl.VolumeMutedForTest(FakeVolumeBackend.A);
            now = now.AddMilliseconds(120);
            var after = MacMicrophoneDeviceControl.VolumeMutedForTest(FakeVolumeBackend.A);
            var heldLocked = MacMicrophoneDeviceControl.HoldsSavedVolume(FakeVolumeBackend.A);

            // Muting a second input with two volume elements lists both devices in the file.
            MacMicrophoneDeviceControl.TrySetVolumeMuted(true, out _, FakeVolumeBackend.B);
            // Each Settled call reads twice, which lets B's pending writes for elements 1 and 2
            // take hold before the file is read.
            fake.Settled(FakeVolumeBackend.B, 1);
            fake.Settled(FakeVolumeBackend.B, 2);
            var file = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            var fileListsBoth = file.Contains("device=selftest-fake-A", StringComparison.Ordinal) &&
                                file.Contains("device=selftest-fake-B", StringComparison.Ordinal);

            // A crash that happens while the lock still HOLDS at 0: the file on disk is the
            // only record of what to put back.
            var survivor = File.ReadAllLines(path).Select(l => l.StartsWith("pid=", StringComparison.Ordinal) ? "pid=999999" : l).ToArray();
            // Clears this process's memory of the mutes, as a new launch would have. The surviving
            // file, rewritten with pid=999999, is then the only record of the saved levels.
            MacMicrophoneDeviceControl.ForgetForTest();
            File.WriteAllLines(path, survivor);
            var crashRestore = MacMicrophoneDeviceControl.RestoreVolumeAfterCrash();
            // A restore after a crash must bring back A at 0.6 and B at 0.4 and 0.45, and it must
            // delete the file.
            var levelA = fake.Settled(FakeVolumeBackend.A, 0);
            var levelB1 = fake.Settled(FakeVolumeBackend.B, 1);
            var levelB2 = fake.Settled(FakeVolumeBackend.B, 2);
            var restoredAll = Near(levelA, 0.6f) && Near(levelB1, 0.4f) && Near(levelB2, 0.45f) && !File.Exists(path);

            // An older file left by a dead owner still puts the saved level back.
            File.WriteAllLines(path, new[] { "selftest-fake-A", "pid=999999", "0=0.6" });
            // The older file format has the device line, the pid line and element=level lines. A
            // is set to 0 without going through the app, and the restore must put back 0.6.
            fake.SetElsewhere(FakeVolumeBackend.A, 0, 0f);
            var notOurs = MacMicrophoneDeviceControl.RestoreVolumeAfterCrash();
            var leftAlone = Near(fake.Settled(FakeVolumeBackend.A, 0), 0.6f);

            // Raised elsewhere after 2 s: the first read still reports muted, the second
            // respects the change and releases the saved level.
            MacMicrophoneDeviceControl.TrySetVolumeMuted(true, out _, FakeVolumeBackend.A);
            // Lets the new mute on A take hold, so the route reads 0 before the clock moves.
            fake.Settled(FakeVolumeBackend.A, 0);
            now = now.AddSeconds(2);
            // 2 s later A is raised to 0.5 without going through the app. The first read still
            // reports muted. The second read must respect the change, release the saved level and
            // remove the file.
            fake.SetElsewhere(FakeVolumeBackend.A, 0, 0.5f);
            var firstRead = MacMicrophoneDeviceControl.VolumeMutedForTest(FakeVolumeBackend.A);
            var secondRead = MacMicrophoneDeviceControl.VolumeMutedForTest(FakeVolumeBackend.A);
            var released = !MacMicrophoneDeviceControl.HoldsSavedVolume(FakeVolumeBackend.A) && !File.Exists(path);

            // Unmuting keeps the level set elsewhere.
            var unmuted = MacMicrophoneDeviceControl.TrySetVolumeMuted(false, out var unmuteDetail, FakeVolumeBackend.A);
            // Unmuting after that release must leave A at the 0.5 set outside the app, not put
            // back the old 0.6.
            var userLevel = fake.Settled(FakeVolumeBackend.A, 0);

            t.Check("mic-volume-settle-and-crash",
                muted && during && after && heldLocked && fileListsBoth && restoredAll &&
                leftAlone && firstRead && !secondRead && released && unmuted && Near(userLevel, 0.5f),
                $"mute({muteDetail ?? "ok"}) → tick +120 ms reads the old level: still muted={during} (before: released, saved level lost); +240 ms muted={after} saved_level_held={heldLocked}; " +
                $"two inputs muted → file has both={fileListsBoth}; crash → \"{crashRestore}\" levels A={levelA:0.##} B={levelB1:0.##}/{levelB2:0.##} file_removed={!File.Exists(path)}; " +
                $"older file → \"{notOurs}\"; raised elsewhere after 2 s → 1st read muted={firstRead} 2nd read muted={secondRead} released={released}; unmute keeps the user's level={userLevel:0.##}");
        }
        finally
        {
            // Clears any mutes, forgets in-memory state, and puts back the real backend, clock and
            // restore file, whether or not the check passed.
            MacMicrophoneDeviceControl.RestoreAllVolumes();
            MacMicrophoneDeviceControl.ForgetForTest();
            MacMicrophoneDeviceControl.BackendForTest = null;
            MacMicrophoneDeviceControl.NowForTest = null;
            MacMicrophoneDeviceControl.VolumeRestoreFile = originalFile;
        }
    }

    /// <summary>
    /// In-memory volume backend with two inputs. A has one volume element, element 0, at 0.6. B has
    /// elements 1 and 2, at 0.4 and 0.45. Writes are delayed by one read to mimic a route that
    /// settles late.
    /// </summary>
    internal sealed class FakeVolumeBackend : MacMicrophoneDeviceControl.IVolumeBackend
    {
        public const uint A = 2147420673;
        public const uint B = 2147420674;
        /// <summary>
        /// Counts every Write call.
        /// </summary>
        public int Writes { get; private set; }

        /// <summary>
        /// Settled level per device and element pair.
        /// </summary>
        private readonly Dictionary<(uint Device, uint Element), float> _level = new();
        /// <summary>
        /// Writes that have not yet taken hold, with the number of reads that still return the old
        /// level.
        /// </summary>
        private readonly Dictionary<(uint Device, uint Element), (float Value, int Remaining)> _pending = new();

        public FakeVolumeBackend()
        {
            _level[(A, 0)] = 0.6f;
            _level[(B, 1)] = 0.4f;
            _level[(B, 2)] = 0.45f;
        }

        public uint DefaultInput() => A;
        public uint[] Devices() => new[] { A, B };
        public string Uid(uint device) => device switch { A => "selftest-fake-A", B => "selftest-fake-B", _ => null };
        public uint[] VolumeElements(uint device) => device switch { B => new[] { 1u, 2u }, A => new[] { 0u }, _ => Array.Empty<uint>() };

        // A write takes hold only after its first read — the route kept the old level once.
        public float? Read(uint device, uint element)
        {
            // Example trace: A is at 0.6 and Write(A, 0, 0) stores a pending write with one read
            // remaining. The first read lowers that to 0 and returns 0.6. The second read applies
            // 0, removes the pending entry and returns 0. An element with no level returns null.
            var key = (device, element);
            if (_pending.TryGetValue(key, out var pending))
            {
                if (pending.Remaining > 0) { _pending[key] = (pending.Value, pending.Remaining - 1); return _level[key]; }
                _level[key] = pending.Value;
                _pending.Remove(key);
            }
            return _level.TryGetValue(key, out var level) ? level : null;
        }

        public int Write(uint device, uint element, float value)
        {
            // Any earlier pending write on the same element is replaced. The new one again waits
            // for one read.
            _pending[(device, element)] = (value, 1);
            Writes++;
            return 0; // noErr: the scalar says "done", the route takes a moment
        }

        /// <summary>Reads past a pending write and returns the settled level.</summary>
        public float? Settled(uint device, uint element) { Read(device, element); return Read(device, element); }
        /// <summary>
        /// Simulates a change made outside the app. Any pending write is dropped, so the new value
        /// holds at once and is not overwritten later.
        /// </summary>
        public void SetElsewhere(uint device, uint element, float value)
        {
            _pending.Remove((device, element));
            _level[(device, element)] = value;
        }
    }

    // --- the mic card uses the same file-volume fallback --

    private static void MicCardVolumeMuteUi(ThaiGameTranslator.Mac.Views.Modes.VoiceModeView view, VoiceSelfTestLog t, string tmp)
    {
        // Without microphone permission the card cannot be exercised.
        if (view.TestMicPermissionDenied) { t.Skip("mic-card-volume-mute-ui", "microphone permission denied for this app"); return; }

        // Same fake backend, clock and restore-file swap as in MicrophoneVolumeSettleAndCrash,
        // this time driven through the microphone card.
        var fake = new FakeVolumeBackend();
        var now = new DateTime(2026, 9, 26, 12, 0, 0, DateTimeKind.Utc);
        var originalFile = MacMicrophoneDeviceControl.VolumeRestoreFile;
        MacMicrophoneDeviceControl.BackendForTest = fake;
        MacMicrophoneDeviceControl.NowForTest = () => now;
        MacMicrophoneDeviceControl.VolumeRestoreFile = Path.Combine(tmp, "fake-card-volume-mute.txt");
        try
        {
            // Each tick returns a tuple that the check reads as: card on, status text, app mute
            // and volume held.
            var initial = view.TestMicCardTick();

            // A user mute routes through the shared fallback …
            view.TestMicToggle(false);
            // After the click the card must be off, with the app mute and the volume hold both
            // set, even though this refresh still reads the old level.
            var muted = view.TestMicCardTick();
            // … and the level stays held at 0 on the following tick.
            now = now.AddMilliseconds(120);
            // +120 ms: the card must still be off, and the settled level on A must be 0.
            var mutedStuck = view.TestMicCardTick();
            var levelAfterRestoreRead = fake.Settled(FakeVolumeBackend.A, 0);

            // Raised elsewhere → the app's own mute is gone.
            now = now.AddSeconds(2);
            // 2 s later the level is raised to 0.5 outside the app. The first tick must still show
            // off. The second tick must show on, with the app mute and the volume hold cleared.
            fake.SetElsewhere(FakeVolumeBackend.A, 0, 0.5f);
            var dropped = view.TestMicCardTick();
            var narrated = view.TestMicCardTick();

            // Retoggling after that is a fresh mute; unmute restores the level as usual.
            view.TestMicToggle(false);
            // Mutes again, lets the write settle and ticks once. The unmute that follows must
            // restore the 0.5 the user set, and the refresh must show on without the app mute.
            now = now.AddMilliseconds(120);
            fake.Settled(FakeVolumeBackend.A, 0);
            view.TestMicCardTick();
            view.TestMicToggle(true);
            var restoredLevel = fake.Settled(FakeVolumeBackend.A, 0);
            var restoredRefresh = view.TestMicCardTick();

            // All stages are judged in one check. The detail string records every tick result, so
            // a failure shows which stage broke.
            t.Check("mic-card-volume-mute-ui",
                initial.Item1 && !muted.Item1 && muted.Item3 && muted.Item4 && !mutedStuck.Item1 &&
                levelAfterRestoreRead is <= 0.001f &&
                !dropped.Item1 && narrated.Item1 && !narrated.Item3 && !narrated.Item4 &&
                restoredLevel is { } rl && Math.Abs(rl - 0.5f) < 0.001f && restoredRefresh.Item1 && !restoredRefresh.Item3,
                $"idle \"{initial.Item2}\" on={initial.Item1}; click off → card on={muted.Item1} app_mute={muted.Item3} volume_held={muted.Item4} " +
                $"(the click's refresh read the old level; before: the mute released itself here); +120 ms on={mutedStuck.Item1} level={levelAfterRestoreRead:0.##}; " +
                $"raised to 0.5 elsewhere → 1st tick on={dropped.Item1}, 2nd tick on={narrated.Item1} app_mute={narrated.Item3}; off+on → level={restoredLevel:0.##} \"{restoredRefresh.Item2}\"");
        }
        finally
        {
            // Resets the microphone control hooks, as in MicrophoneVolumeSettleAndCrash.
            MacMicrophoneDeviceControl.RestoreAllVolumes();
            MacMicrophoneDeviceControl.ForgetForTest();
            MacMicrophoneDeviceControl.BackendForTest = null;
            MacMicrophoneDeviceControl.NowForTest = null;
            MacMicrophoneDeviceControl.VolumeRestoreFile = originalFile;
        }
    }

    // --- switching tab while a session is starting -------------

    private static async Task TabSwitchWhileStartingAsync(MacAppHost host, VoiceSelfTestLog t, string tmp)
    {
        // Switching tabs while a session is starting keeps the starting buttons; once idle,
        // start is enabled again and stop disabled.
        var window = new MainWindow(host);
        try
        {
            // The main window must hold exactly one VoiceModeView; Single throws otherwise, and
            // the step is then recorded as crashed.
            var view = window.Views.OfType<ThaiGameTranslator.Mac.Views.Modes.VoiceModeView>().Single();
            var start = view.FindControl<Avalonia.Controls.Button>("StartButton")!;
            var stop = view.FindControl<Avalonia.Controls.Button>("StopButton")!;
            // Marks the view as starting, then switches between the two voice tabs. The start
            // button must stay disabled and the stop button enabled.
            view.TestVoiceState.ViewStarting = true;
            view.OnActivated("LiveInterpreter");
            view.OnActivated("Audio");
            // Lets queued UI updates run before the button states are read.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
            var startingButtons = (start.IsEnabled, stop.IsEnabled);

            // Once starting is cleared, switching tabs again must enable start and disable stop.
            view.TestVoiceState.ViewStarting = false;
            view.OnActivated("Audio");
            view.OnActivated("LiveInterpreter");
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
            t.Check("tab-switch-while-starting",
                !startingButtons.Item1 && startingButtons.Item2 &&
                start.IsEnabled && !stop.IsEnabled,
                $"while starting: เริ่มแปล enabled={startingButtons.Item1} หยุด enabled={startingButtons.Item2}; idle: เริ่มแปล={start.IsEnabled} หยุด={stop.IsEnabled}");

            // The microphone card on the same page.
            MicCardVolumeMuteUi(view, t, tmp);
            view.Dispose();
        }
        finally
        {
            // The window's services are released even when a check or the card step throws.
            window.ReleaseServices();
        }
    }
}
