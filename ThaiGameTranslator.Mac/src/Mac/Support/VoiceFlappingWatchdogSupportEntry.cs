/*
 * Runs a self-test suite for the voice connection watchdog and nearby UI behaviour, and returns
 * the number of failed checks as its result. RunAsync builds an ordered list of named steps,
 * optionally narrows it with the "only" argument, and runs each step in turn; an exception in one
 * step becomes a failed check, so the later steps still run. Every step reports through one shared
 * VoiceSelfTestLog. A temporary folder for the run holds the microphone step's restore file and is
 * removed at the end. The steps cover a watchdog rule check on a simulated clock, three live
 * WebSocket scenarios, checks inside a real main window, and a history wrapping check.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Self-test (<c>--voice-p6-selftest</c>): the cancel watchdog under a flapping
/// reconnect sequence (deterministic rules and a live session against a local HttpListener
/// backend), ⌃⌥S routing with nothing running in each window-shaped mode, voice start refused
/// while a capture translation runs, the microphone card following a default-input change,
/// and zero-width break opportunities in translated history.
/// </summary>
public sealed class VoiceFlappingWatchdogSupportEntry : ISupportEntry
{
    /// <summary>
    /// The command-line flag that selects this entry.
    /// </summary>
    public string Flag => "--voice-p6-selftest";

    /// <summary>
    /// The result is t.Failures, so zero means no check failed; skipped checks are counted
    /// separately and do not raise it.
    /// </summary>
    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Unique per run.
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? "v6" + DateTime.Now.ToString("HHmmss");
        // Every check and log line in this run goes through this one log, tagged with the marker.
        var t = new VoiceSelfTestLog(host, "p6-selftest", marker);
        // The folder is nested under the marker, so runs with different markers never share files.
        var tmp = Path.Combine(Path.GetTempPath(), "tgt-voice-p6", marker);
        Directory.CreateDirectory(tmp);
        // Silence the folder opener so the self-test leaves no windows behind.
        MacFolderOpener.SuppressForTest = true;
        t.Log($"start tmp={tmp}");
        // "only" is a comma-separated list of step names. The three socket scenarios share the
        // name "socket", so they are selected or skipped together; for example "rules,history"
        // runs just the first and last steps.
        var only = VoiceSelfTestLog.Arg(args, "only");
        var steps = new (string Name, Func<Task> Run)[]
        {
            ("rules", () => { WatchdogFlappingRules(t); return Task.CompletedTask; }),
            ("socket", () => WatchdogSocketAsync(host, t, "flap-after-ready")),
            ("socket", () => WatchdogSocketAsync(host, t, "flap-from-start")),
            ("socket", () => WatchdogSocketAsync(host, t, "reconnect-recovers")),
            ("window", () => WindowChecksAsync(host, t, tmp)),
            ("history", () => { HistoryWrap(t); return Task.CompletedTask; }),
        };
        // Steps run one after another, never concurrently, so each socket scenario has its own
        // listener and session to itself.
        foreach (var (name, run) in steps)
        {
            // A null "only" runs every step.
            if (only is not null && !only.Split(',').Contains(name)) continue;
            // A crash is recorded as a failed check named "step-crashed-" plus the step name, and
            // the loop moves on to the next step.
            try { await run(); }
            catch (Exception e) { t.Check("step-crashed-" + name, false, e.ToString()); }
        }
        // This reset runs even after a crashed step, because the loop catches every step
        // exception.
        MacFolderOpener.SuppressForTest = false;
        t.Log($"done pass={t.Passes} fail={t.Failures} skip={t.Skips}");
        // A failure to delete the folder is ignored, so cleanup cannot change the returned count.
        try { Directory.Delete(tmp, recursive: true); } catch { }
        return t.Failures;
    }

    // ---- deterministic rules: a flapping reconnect sequence (no network) ----
    private static void WatchdogFlappingRules(VoiceSelfTestLog t)
    {
        // Time is a fixed UTC instant that moves only when the test advances `now`, so every Tick
        // result is deterministic.
        var now = new DateTime(2026, 9, 26, 12, 0, 0, DateTimeKind.Utc);
        // Each scenario builds a fresh watchdog with 20 s connect and lost timeouts. All of them
        // read the same captured `now`, which keeps advancing from one scenario to the next.
        VoiceConnectWatchdog MakeWatchdog() => new VoiceConnectWatchdog(
            connectTimeout: TimeSpan.FromSeconds(20), lostTimeout: TimeSpan.FromSeconds(20),
            now: () => now);

        // Helper: the connection flaps for `cycles` — each: a reconnect attempt, a short
        // healthy period, then the drop (closeLine).
        (string? Action, double Elapsed) Flap(VoiceConnectWatchdog w, int cycles, string closeLine)
        {
            // Flap returns the first action the watchdog reports, plus the simulated seconds since
            // Flap began. One cycle advances 250 + 50 + 5 × 100 = 800 ms, so 60 cycles span 48 s,
            // well past the 20 s timeouts.
            var start = now;
            for (var i = 0; i < cycles; i++)
            {
                w.NoteLog("BackendSpeech: connected ws://selftest/speech/realtime");
                w.NoteStatus(RealtimeSubtitleStatus.ListeningForAudio);
                w.NoteLog("BackendSpeech: WebSocket connected");
                w.NoteLog("BackendSpeech: hello session=s target_lang=th");
                now = now.AddMilliseconds(250);
                // A non-null Tick result means the watchdog acted during the short healthy period
                // that follows the reconnect.
                if (w.Tick() is { } early) return (early, (now - start).TotalSeconds);
                now = now.AddMilliseconds(50);
                // These reconnects never log bridge_ready. The expected limits below rely on such
                // a reconnect not restarting the watchdog's timer.
                w.NoteLog(closeLine);                              // the drop, immediately
                for (var j = 0; j < 5; j++)
                {
                    now = now.AddMilliseconds(100);
                    if (w.Tick() is { } acted) return (acted, (now - start).TotalSeconds);
                }
            }
            return (null, (now - start).TotalSeconds);
        }

        // (A) flapping from a clean start (backend 4409).
        var wa = MakeWatchdog();
        wa.NoteStatus(RealtimeSubtitleStatus.Connecting);
        // Case A passes if either timeout fires within 21.5 s: the 20 s timeout, plus up to one
        // 800 ms cycle, plus some slack.
        var (a, aSeconds) = Flap(wa, cycles: 60, closeLine: "BackendSpeech: disconnected close: 4409 CONCURRENT_LIMIT");

        // (B) healthy for 60 s first (bridge_ready), then the upstream flaps (accept → close).
        var wb = MakeWatchdog();
        wb.NoteStatus(RealtimeSubtitleStatus.Connecting);
        wb.NoteLog("BackendSpeech: connected ws://selftest/speech/realtime");
        wb.NoteLog("BackendSpeech: bridge_ready");
        // Sixty simulated seconds after bridge_ready, Tick must return null, so a long healthy
        // session is never cut.
        now = now.AddSeconds(60);
        var healthyB = wb.Tick();
        // bSeconds is measured from the start of Flap, so the 60 s healthy period does not count
        // toward B's 21.5 s limit.
        var (b, bSeconds) = Flap(wb, cycles: 60, closeLine: "BackendSpeech: disconnected close: NormalClosure upstream_close");

        // (C) dropped, with reconnects arriving only as VAD statuses
        var wc = MakeWatchdog();
        wc.NoteStatus(RealtimeSubtitleStatus.Connecting);
        wc.NoteLog("BackendSpeech: connected ws://selftest/speech/realtime");
        wc.NoteLog("BackendSpeech: bridge_ready");
        now = now.AddSeconds(5);
        // After the error, only VAD statuses arrive, alternating every 500 ms. The check expects
        // statuses alone never to count as a reconnect.
        wc.NoteLog("BackendSpeech: connection error: refused");
        string? c = null; var cSeconds = 0.0;
        // There are at most 60 half-second steps (30 s). cSeconds = i × 0.5, so a firing on step
        // 42 gives 21.0 s, the largest value case C accepts.
        for (var i = 1; i <= 60 && c is null; i++)
        {
            now = now.AddMilliseconds(500);
            wc.NoteStatus(i % 2 == 0 ? RealtimeSubtitleStatus.SpeechGateListening : RealtimeSubtitleStatus.ListeningForAudio);
            if (wc.Tick() is { } acted) { c = acted; cSeconds = i * 0.5; break; }
        }

        // (D) a slow but genuine reconnect: the drop, the new connection opens 19.5 s later and
        //     bridge_ready follows — the watchdog must not fire, neither then nor 60 s later.
        var wd = MakeWatchdog();
        wd.NoteStatus(RealtimeSubtitleStatus.Connecting);
        wd.NoteLog("BackendSpeech: connected ws://selftest/speech/realtime");
        wd.NoteLog("BackendSpeech: bridge_ready");
        now = now.AddSeconds(10);
        wd.NoteLog("BackendSpeech: disconnected close: EndpointUnavailable");   // the drop
        // The new connection opens 19.5 s after the drop. The ticks at 20 s and 20.5 s are past
        // the 20 s lost timeout, yet both must return null, so an open connection that is still
        // waiting for bridge_ready holds the watchdog off.
        now = now.AddSeconds(19.5);                                      // the new connection opens
        wd.NoteLog("BackendSpeech: connected ws://selftest/speech/realtime");
        now = now.AddSeconds(0.5);
        var dAt20 = wd.Tick();
        now = now.AddSeconds(0.5);
        var dAt20b = wd.Tick();
        // bridge_ready arrives 20.5 s after the drop, and the next tick falls at 21 s.
        wd.NoteLog("BackendSpeech: bridge_ready");
        now = now.AddSeconds(0.5);
        var dReady = wd.Tick();
        now = now.AddSeconds(60);                                        // reconnect still healthy
        // Sixty seconds later the recovered session must still not be cut.
        var dLater = wd.Tick();

        // (E) a reconnect that opens but never reaches bridge_ready: the session is kept
        //     for the next 60 s.
        var we = MakeWatchdog();
        we.NoteStatus(RealtimeSubtitleStatus.Connecting);
        we.NoteLog("BackendSpeech: connected ws://selftest/speech/realtime");
        we.NoteLog("BackendSpeech: bridge_ready");
        now = now.AddSeconds(10);
        we.NoteLog("BackendSpeech: disconnected close: EndpointUnavailable");
        now = now.AddSeconds(3);
        // The reconnect opens 3 s after the drop but never logs bridge_ready.
        we.NoteLog("BackendSpeech: connected ws://selftest/speech/realtime");   // no bridge_ready
        string? e = null;
        // The loop runs 120 ticks of 500 ms, which is 60 simulated seconds, and every tick must
        // return null.
        for (var i = 0; i < 120 && e is null; i++) { now = now.AddMilliseconds(500); e = we.Tick(); }

        // All five cases fold into one pass/fail check named "watchdog-flapping-rules"; the
        // message reports each case's action and timing, so a failure shows which case broke.
        bool Ok(bool b, string name) => t.Check("watchdog-flapping-rules", b, name);
        var aOk = (a == "ws_connect_timeout" || a == "ws_lost") && aSeconds <= 21.5;
        var bOk = healthyB == null && b == "ws_lost" && bSeconds <= 21.5;
        var cOk = c == "ws_lost" && cSeconds <= 21.0;
        var dOk = dAt20 is null && dAt20b is null && dReady is null && dLater is null;
        var eOk = e is null;                                             // must NOT fire
        Ok(aOk && bOk && cOk && dOk && eOk,
            $"A flapping from start (4409) → {a ?? "never"} after {aSeconds:0.0}s; " +
            $"B healthy 60s={healthyB ?? "-"} then upstream down (accept→close) → {b ?? "never"} after {bSeconds:0.0}s; " +
            $"C dropped + only VAD statuses → {c ?? "never"} after {cSeconds:0.0}s; " +
            $"D slow reconnect (open +19.5s, bridge_ready +20.5s) 20s={dAt20 ?? "-"} 20.5s={dAt20b ?? "-"} ready={dReady ?? "-"} +60s={dLater ?? "-"}; " +
            $"E reconnect open ≥5s without bridge_ready → {e ?? "kept"} (60 s) " +
            $"(phase-5 watchdog: A/B/C never fired — every reconnect cleared the drop time)");
    }

    // ---- live: a flapping backend socket → the watchdog ends the session and actually STOPS billing ----
    private static async Task WatchdogSocketAsync(MacAppHost host, VoiceSelfTestLog t, string scenario)
    {
        // The check name carries the scenario, so each of the three live runs reports on its own.
        var check = $"watchdog-{scenario}";
        // Each scenario binds a fresh free port, which keeps one scenario's server from reaching
        // the next scenario's client.
        var port = VoiceConnectWatchdogSupportEntry.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        // If HttpListener cannot start here, the scenario is skipped, not failed.
        try { server.Start(); }
        catch (Exception e) { t.Skip(check, "no local HttpListener: " + e.Message); return; }

        // flap-from-start closes every connection; the other scenarios answer with bridge_ready
        // until flapping is switched on.
        var flapping = scenario == "flap-from-start";
        // The count is kept with Interlocked because connection handlers run on pool threads; it
        // only appears in the flap-from-start message.
        var accepted = 0;                                                   // every accepted WebSocket
        // A ConcurrentBag is used because handlers add sockets from other threads while the test
        // enumerates them.
        var sockets = new ConcurrentBag<WebSocket>();
        // The accept loop runs until server.Stop; GetContextAsync then throws, and the catch
        // breaks out of the loop.
        var serverTask = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await server.GetContextAsync(); }
                catch { break; }
                // Requests that are not WebSocket upgrades get a 400 and are closed.
                if (!ctx.Request.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 400; ctx.Response.Close(); continue;
                }
                // Each connection is handled on its own task, so the accept loop can take the
                // client's reconnects at once.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var wsCtx = await ctx.AcceptWebSocketAsync(null);
                        var ws = wsCtx.WebSocket;
                        Interlocked.Increment(ref accepted);
                        sockets.Add(ws);
                        var buf = new byte[8192];
                        // This drain loop reads and discards client frames, so that incoming
                        // frames, the close frame among them, are processed. It ends when the
                        // state leaves Open or a receive throws.
                        _ = Task.Run(async () =>
                        {
                            try { while (ws.State == WebSocketState.Open) await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None); }
                            catch { }
                        });
                        // Every connection first receives a hello with bridge_ready false, whether
                        // or not it will later be closed.
                        await VoiceConnectWatchdogSupportEntry.SendJsonAsync(ws,
                            "{\"type\":\"hello\",\"session_id\":\"selftest\",\"target_lang\":\"th\",\"bridge_ready\":false}");
                        // `flapping` is read with Volatile because the test thread flips it while
                        // handlers run. Without flapping, the server sends bridge_ready and leaves
                        // the socket open.
                        if (!Volatile.Read(ref flapping))
                        {
                            await VoiceConnectWatchdogSupportEntry.SendJsonAsync(ws,
                                "{\"type\":\"bridge_ready\",\"session_id\":\"selftest\"}");
                            return;
                        }
                        // The socket stays open for 300 ms and is then closed, so each reconnect
                        // is accepted before it drops.
                        await Task.Delay(300);
                        // 4409 is not a named WebSocketCloseStatus, so it is cast from the
                        // integer; flap-after-ready closes with NormalClosure.
                        var close = scenario == "flap-from-start"
                            ? ((WebSocketCloseStatus)4409, "CONCURRENT_LIMIT")
                            : (WebSocketCloseStatus.NormalClosure, "completed");
                        // If the close handshake throws, the socket is aborted, so the client
                        // still sees the drop.
                        try { await ws.CloseOutputAsync(close.Item1, close.Item2, CancellationToken.None); }
                        catch { try { ws.Abort(); } catch { } }
                    }
                    catch { }
                });
            }
        });

        // NewSession returns the session together with its billing record, collected log lines and
        // status texts, which the checks read afterwards.
        var (session, billing, lines, statuses) = VoiceConnectWatchdogSupportEntry.NewSession(host);
        VoiceSessionSummary? finished = null;
        // `finished` turns non-null once the session ends, and its Reason says why.
        session.Finished += summary => finished = summary;
        // Every connection attempt adds one "BackendSpeech: connected" line, so this counts
        // connects so far.
        int Connects() => lines.Count(l => l.Contains("BackendSpeech: connected", StringComparison.Ordinal));
        string WatchdogLog() => lines.LastOrDefault(l => l.Contains("billing watchdog", StringComparison.Ordinal)) ?? "-";

        // A fake source supplies steady audio, so the session runs with no real microphone.
        var src = new FakeAudioSource("mic", amplitude: 1000, startDelayMs: 0);
        var sw = Stopwatch.StartNew();
        // `with` copies the request with the watchdog timeouts cut to 4 s (connect) and 2 s
        // (lost), so each scenario ends within seconds.
        var started = await session.StartAsync(VoiceConnectWatchdogSupportEntry.Request(VoiceSessionKind.Audio, src,
            new Uri($"ws://127.0.0.1:{port}/speech/realtime")) with
        {
            ConnectWatchdogTimeout = TimeSpan.FromSeconds(4), LostWatchdogTimeout = TimeSpan.FromSeconds(2),
        });

        try
        {
            switch (scenario)
            {
                // --- healthy first, then every reconnect is accepted and closed ---
                case "flap-after-ready":
                {
                    // The 2.5 s wait is longer than the 2 s lost timeout, so `healthy` shows that
                    // a session with bridge_ready is not cut.
                    var bridgeReady = await VoiceConnectWatchdogSupportEntry.WaitUntilAsync(() => lines.Any(l => l.Contains("BackendSpeech: bridge_ready")), 5000);
                    await Task.Delay(2500);
                    var healthy = session.IsRunning && finished is null;
                    var connectsBefore = Connects();
                    // Flapping is switched on before the close, so every reconnect after the drop
                    // is accepted and then closed.
                    Volatile.Write(ref flapping, true);
                    var dropAt = Stopwatch.StartNew();
                    // The bag holds every socket so far; closing one that is already closed only
                    // throws into the abort fallback.
                    foreach (var ws in sockets)
                    {
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "completed", CancellationToken.None); }
                        catch { try { ws.Abort(); } catch { } }
                    }
                    // The session has up to 12 s to end.
                    var stopped = await VoiceConnectWatchdogSupportEntry.WaitUntilAsync(() => finished is not null, 12_000);
                    var reconnects = Connects() - connectsBefore;
                    var startedSrc = billing.Started.ToArray(); var stoppedSrc = billing.Stopped.ToArray();
                    // A pass needs reason ws_lost, at least two reconnects, exactly one watchdog
                    // stop, billing started once and stopped for the same sources, and the last
                    // status equal to the expected text.
                    t.Check(check,
                        started && bridgeReady && healthy && stopped && finished!.Reason == "ws_lost" && reconnects >= 2 && session.WatchdogStops == 1 &&
                            startedSrc.Length == 1 && stoppedSrc.SequenceEqual(startedSrc) &&
                            VoiceConnectWatchdogSupportEntry.Last(statuses) == "การเชื่อมต่อระบบแปลเสียงหลุด — หยุดแปลเพื่อไม่ให้เสียเครดิต",
                        $"bridge_ready={bridgeReady} healthy_after_2.5s={healthy}; upstream down → accepted-then-closed reconnects={reconnects} " +
                        $"stopped={stopped} reason={finished?.Reason ?? "-"} {dropAt.ElapsedMilliseconds} ms after the first drop (lost timeout 2 s); " +
                        $"billing started=[{string.Join(",", startedSrc)}] stopped=[{string.Join(",", stoppedSrc)}] status=\"{VoiceConnectWatchdogSupportEntry.Last(statuses)}\" " +
                        $"log=\"{WatchdogLog()}\"");
                    break;
                }

                // --- every connection accepted then closed: never healthy ---
                case "flap-from-start":
                {
                    // Either timeout reason is accepted here, since no connection ever reaches
                    // bridge_ready.
                    var stopped = await VoiceConnectWatchdogSupportEntry.WaitUntilAsync(() => finished is not null, 15_000);
                    var startedSrc = billing.Started.ToArray(); var stoppedSrc = billing.Stopped.ToArray();
                    t.Check(check,
                        started && stopped && (finished!.Reason == "ws_lost" || finished.Reason == "ws_connect_timeout") &&
                        Connects() >= 2 && session.WatchdogStops == 1 &&
                        startedSrc.Length == 1 && stoppedSrc.SequenceEqual(startedSrc),
                        $"every connection accepted then closed 4409 after ~300 ms: connects={Connects()} accepted={Volatile.Read(ref accepted)} " +
                        $"stopped={stopped} reason={finished?.Reason ?? "-"} after {sw.ElapsedMilliseconds} ms (connect 4 s / lost 2 s); " +
                        $"billing started=[{string.Join(",", startedSrc)}] stopped=[{string.Join(",", stoppedSrc)}] log=\"{WatchdogLog()}\"");
                    break;
                }

                // --- reconnect-recovers (a healthy reconnect must not be cut) ---
                default:
                {
                    var bridgeReady = await VoiceConnectWatchdogSupportEntry.WaitUntilAsync(() => lines.Any(l => l.Contains("BackendSpeech: bridge_ready")), 5000);
                    await Task.Delay(1000);
                    foreach (var ws in sockets)
                    {
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "completed", CancellationToken.None); }
                        catch { try { ws.Abort(); } catch { } }
                    }
                    // A second bridge_ready line means the reconnect completed; the test waits up
                    // to 6 s for it.
                    var reconnected = await VoiceConnectWatchdogSupportEntry.WaitUntilAsync(
                        () => lines.Count(l => l.Contains("BackendSpeech: bridge_ready")) >= 2, 6000);
                    // Five seconds is longer than both the 2 s lost timeout and the 4 s connect
                    // timeout, so a watchdog left running would have fired by now.
                    await Task.Delay(5000);
                    var alive = session.IsRunning && finished is null && session.WatchdogStops == 0;
                    t.Check(check,
                        started && bridgeReady && reconnected && alive,
                        $"dropped once, reconnect got bridge_ready={reconnected}; still running 5 s later={alive} " +
                        $"watchdogStops={session.WatchdogStops} connects={Connects()} (a real recovery is not cut)");
                    // This scenario leaves the session running, so it is stopped here before
                    // disposal.
                    await session.StopAsync("user_stop");
                    break;
                }
            }
        }
        finally
        {
            // Disposing the session and stopping the listener ends the accept loop, and awaiting
            // serverTask lets the loop finish before the next scenario binds a new port.
            session.Dispose();
            try { server.Stop(); } catch { }
            try { await serverTask; } catch { }
        }
    }

    /// <summary>
    /// Queues an empty action at Background priority on the UI thread; awaiting it lets UI work
    /// queued at higher priorities run first.
    /// </summary>
    private static Task Flush() => Avalonia.Threading.Dispatcher.UIThread
        .InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background).GetTask();

    /// <summary>
    /// Calls MainWindow's non-public RouteHotkey through reflection, and throws
    /// MissingMethodException if no such method is found.
    /// </summary>
    private static void RouteHotkey(MainWindow window, HotkeyAction action) =>
        (typeof(MainWindow).GetMethod("RouteHotkey",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
            [typeof(HotkeyAction)]) ?? throw new MissingMethodException("MainWindow.RouteHotkey"))
        .Invoke(window, [action]);

    // ---- in-process window checks: ⌃⌥S routing per mode, voice start vs. a capture run,
    //      and the microphone card following a default-input change ----
    private static async Task WindowChecksAsync(MacAppHost host, VoiceSelfTestLog t, string tmp)
    {
        MainWindow? window = null;
        try
        {
            // A real MainWindow is built on the host; ReleaseServices in the finally block runs
            // even if a check throws.
            window = new MainWindow(host);
            IShell shell = window;
            var shellContext = window.Context;
            var voice = window.Views.OfType<VoiceModeView>().Single();
            var screenReader = window.Views.OfType<ScreenReaderModeView>().Single();

            // --- ⌃⌥S with nothing running: the tab does not handle it and the shell
            //     stops no page translation. ---
            var bridge = new StopCountingBridge();
            // A stub bridge is registered so that any page-translation stop sent by the shell is
            // counted.
            shellContext.Register<IBrowserBridge>(bridge);
            // This value is only shown in the check message.
            var gated = CaptureModeView.ShellGatesStopProbe;
            // Audio and LiveInterpreter both map to the same voice view.
            foreach (var (tag, view) in new (string, IModeView)[]
            {
                ("Audio", voice), ("LiveInterpreter", voice), ("ScreenReader", screenReader),
            })
            {
                shell.SelectMode(tag);
                await Flush();
                // The bridge is inactive while the view is asked directly; with nothing running,
                // the view must not handle Stop.
                bridge.SetActive(false);
                var idle = view.HandleHotkey(HotkeyAction.Stop);
                // The bridge is set active before the shell route, so a stop the shell sends on
                // this tab would be counted.
                bridge.SetActive(true);
                await Flush();
                var before = bridge.Stops.Count;
                // through the main window's RouteHotkey, the path the real window runs
                RouteHotkey(window, HotkeyAction.Stop);
                // The short delay and flush let asynchronous routing reach the bridge before the
                // count is read.
                await Task.Delay(100);
                await Flush();
                var received = bridge.Stops.Count - before;
                bridge.SetActive(false);
                t.Check("hotkey-stop-passthrough-" + tag,
                    !idle && received == 0,
                    $"{tag} tab, nothing running: view handled ⌃⌥S={idle} (before: true — the key stopped there); " +
                    $"shell RouteHotkey → page translation kept off the capture tab: stops={received} (shell gates probe={gated})");
            }

            // --- ⌃⌥S stops a voice session that is still starting ---
            shell.SelectMode("Audio");
            await Flush();
            // The view is marked as starting while the core is not running; Stop must be handled
            // by the voice tab and must cancel the start.
            voice.TestVoiceState.ViewStarting = true;                         // view starting, core not
            var handledWhileStarting = voice.HandleHotkey(HotkeyAction.Stop);
            await Flush();
            var startStopped = !voice.TestVoiceState.IsRunning;
            t.Check("hotkey-stop-voice-session",
                handledWhileStarting && startStopped,
                $"voice session starting: ⌃⌥S handled by the voice tab={handledWhileStarting}, start cancelled={startStopped}");

            // --- mutual exclusion: voice Start is refused while a capture translation runs ---
            voice.CaptureRunningForTest = () => true;                        // a capture translation is running
            // The refusal counter must rise by exactly one, with the session not running
            // afterwards.
            var refusalsBefore = voice.StartRefusals;
            // `ran` only shows that the shell executed the command; the refusal itself is judged
            // by the counter.
            var ran = await shell.RunCommandAsync("voice.start");
            await Flush();
            var refused = voice.StartRefusals == refusalsBefore + 1 && !voice.TestVoiceState.IsRunning;
            // With the override cleared, the real probe must read false, since no capture is
            // running in this test window.
            voice.CaptureRunningForTest = null;                              // back to real capture state (idle here)
            var realProbe = voice.CaptureRunActiveForTest;
            t.Check("voice-start-refused-during-capture-run",
                ran && refused && !realProbe,
                $"voice.start ran={ran} refused={refused} running_after={voice.TestVoiceState.IsRunning} " +
                $"status=\"กำลังแปลหน้าจออยู่ — กดหยุดก่อน แล้วค่อยเริ่มแปลเสียง\"; real capture IModeRunState read={realProbe} (idle)");

            // --- default-microphone change reaches the card ---
            shell.SelectMode("LiveInterpreter");
            await Flush();
            // The microphone step runs last, with LiveInterpreter selected.
            MicDeviceChange(voice, t, tmp);
        }
        finally
        {
            window?.ReleaseServices();
        }
    }

    /// <summary>
    /// Swaps MacMicrophoneDeviceControl's backend, clock and restore file for fakes, drives the
    /// card through default-input changes A → B → D → E, and puts everything back in the finally
    /// block.
    /// </summary>
    private static void MicDeviceChange(VoiceModeView view, VoiceSelfTestLog t, string tmp)
    {
        // the card is only interactive with microphone permission for the app
        if (view.TestMicPermissionDenied) { t.Skip("mic-card-default-input-change", "microphone permission denied for this app"); return; }
        // Four device IDs that the snapshots and the fake backend use to tell the devices apart.
        const uint micA = 2147420673u, micB = 2147420684u, micD = 2147420685u, micE = 2147420686u;
        var backend = new VoiceConnectWatchdogSupportEntry.FakeVolumeBackend();
        var now = new DateTime(2026, 9, 26, 12, 0, 0, DateTimeKind.Utc);
        // The original path is kept so the finally block can put it back.
        var originalStore = MacMicrophoneDeviceControl.VolumeRestoreFile;
        MacMicrophoneDeviceControl.BackendForTest = backend;
        MacMicrophoneDeviceControl.NowForTest = () => now;
        // The restore file goes in the run's temporary folder, away from the real saved volumes.
        MacMicrophoneDeviceControl.VolumeRestoreFile = Path.Combine(tmp, "fake-default-change.txt");
        try
        {
            // GetSnapshot now reads through the fake backend installed above.
            view.MicSnapshotForTest = MacMicrophoneDeviceControl.GetSnapshot;
            // A: the app mutes the default input (volume 0)
            view.TestMicToggle(false);
            // The clock moves 120 ms before the fake backend settles A at volume 0.
            now = now.AddMilliseconds(120);
            backend.Settled(micA, 0u);
            // Each tick returns the card's on state, caption, app-mute flag and held flag; with A
            // muted, all three must show a mute.
            var (onA, captionA, appA, heldA) = view.TestMicCardTick();

            // A → B default-input change
            view.MicSnapshotForTest = () => new MacMicrophoneSnapshot(true, micB, "USB Headset (selftest)", true, false, string.Empty);
            // After the default moves to B, the card must read on, with no app mute and nothing
            // held.
            var (onB, captionB, appB, heldB) = view.TestMicCardTick();
            // The returned level is A's restored volume; it must equal 0.6 to within 0.001.
            var adopted = backend.Settled(micA, 0u);   // A's level back

            // B → D, then the in-app mute while D is the default
            view.MicSnapshotForTest = () => new MacMicrophoneSnapshot(true, micD, "Input D (selftest)", false, false, string.Empty);
            view.TestMicToggle(false);
            var (onD, captionD, appD, heldD) = view.TestMicCardTick();
            // Both ticks on D must read off and app-muted, so the in-app mute holds while the
            // default stays the same.
            var (onDAgain, _, appDAgain, _) = view.TestMicCardTick();          // still D

            // E becomes the default: the card shows it on, without app mute
            view.MicSnapshotForTest = () => new MacMicrophoneSnapshot(true, micE, "Input E (selftest)", false, false, string.Empty);
            // E must read on without app mute, so the mute does not carry over to a new default
            // device.
            var (onE, captionE, appE, heldE) = view.TestMicCardTick();

            t.Check("mic-card-default-input-change",
                !onA && appA && heldA &&
                onB && !appB && !heldB &&
                adopted is { } lvl && Math.Abs(lvl - 0.6f) < 0.001f &&
                !onD && appD && !onDAgain && appDAgain &&
                onE && !appE,
                $"A muted (volume 0 + app) on={onA} app_mute={appA} held={heldA} → default = headset: " +
                $"card \"{captionB}\" on={onB} app_mute={appB} (before: stayed true — every frame dropped) " +
                $"A level back={adopted:0.##}; in-app mute on D on={onD}, D again app_mute={appDAgain}, → E \"{captionE}\" app_mute={appE}");
        }
        finally
        {
            // RestoreAllVolumes runs while the fake backend is still installed, so the restore
            // reaches only the fakes; the overrides are cleared after it.
            view.MicSnapshotForTest = MacMicrophoneDeviceControl.GetSnapshot;
            MacMicrophoneDeviceControl.RestoreAllVolumes();
            MacMicrophoneDeviceControl.ForgetForTest();
            MacMicrophoneDeviceControl.BackendForTest = null;
            MacMicrophoneDeviceControl.NowForTest = null;
            MacMicrophoneDeviceControl.VolumeRestoreFile = originalStore;
        }
    }

    /// <summary>Browser bridge stub that counts page-translation stops.</summary>
    private sealed class StopCountingBridge : IBrowserBridge
    {
                /// <summary>
                /// True while a page translation counts as running.
                /// </summary>
                private bool _active;
        public bool IsConnected => true;
        public event Action? StateChanged;
        public Task<bool> TryTranslateTabAsync(object target, CancellationToken ct) => Task.FromResult(false);
        public bool HasActivePageTranslation => _active;
        /// <summary>
        /// Raises StateChanged on every change, so listeners see both activation and deactivation.
        /// </summary>
        public void SetActive(bool active) { _active = active; StateChanged?.Invoke(); }
        /// <summary>
        /// A stop is only counted while active, and it then deactivates the bridge, so a second
        /// stop returns false and adds nothing.
        /// </summary>
        public Task<bool> StopPageTranslationAsync(string reason)
        {
            if (!_active) return Task.FromResult(false);
            Stops.Add(reason);
            SetActive(false);
            return Task.FromResult(true);
        }

        /// <summary>
        /// The reason string of each counted stop.
        /// </summary>
        public List<string> Stops { get; } = new();
    }

    /// <summary>Translated-history wrapping on the display + tooltip side only: zero-width
    /// spaces (U+200B) give Thai text break opportunities; the copy text carries none.</summary>
    private static void HistoryWrap(VoiceSelfTestLog t)
    {
        // The Thai sentence has no spaces, so any break opportunity has to come from inserted
        // zero-width spaces.
        const string thai = "สวัสดีครับยินดีต้อนรับสู่การประชุมวันนี้";
        var row = new VoiceHistoryRow
        {
            Index = 1, SourceText = "hello and welcome",
            TranslatedText = thai,
        };
        const char zws = '\u200B';
        var wrapped = row.TranslatedTextWrapped;
        var breaks = wrapped.Count(ch => ch == zws);
        // A pass needs at least two zero-width spaces, the original text once they are removed, no
        // zero-width space in the copy text, and the source text unchanged.
        t.Check("history-tooltip-thai-breaks",
            breaks >= 2 && wrapped.Replace(zws.ToString(), "") == thai &&
            !row.CopyText.Contains(zws) && row.SourceTextWrapped == row.SourceText,
            $"tooltip breaks={breaks} (\"{wrapped.Replace(zws.ToString(), "|")}\"), copy text has none={!row.CopyText.Contains(zws)}");
    }
}
