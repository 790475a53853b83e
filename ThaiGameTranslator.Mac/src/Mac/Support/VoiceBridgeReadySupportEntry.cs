/*
 * Runs a command-line self-test of the voice pipeline and returns the number of failed checks.
 * RunAsync walks a fixed list of named steps, which the "only" argument can filter, and records
 * every outcome through one shared VoiceSelfTestLog. HelloRules drives VoiceConnectWatchdog
 * instances offline on a captured fake clock. HelloSocketAsync runs a real session against a local
 * HttpListener WebSocket server that sends a hello with bridge_ready false. MicUidAsync builds a
 * MainWindow and checks that the mic mute stays keyed to the device UID, using test hooks on
 * VoiceModeView and MacMicrophoneDeviceControl that the mic steps restore in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Voice self-test: backend connection phases (the connect and loss watchdogs reading the
/// backend's hello / bridge_ready frames) and the mic card's mute following the device UID,
/// driven through the real app objects. Only the WebSocket backend and the raw device
/// levels are faked.
/// </summary>
public sealed class VoiceBridgeReadySupportEntry : ISupportEntry
{
    public string Flag => "--voice-p7-selftest";

    // Hello frames as the backend sends them.
    private const string Open =
        "BackendSpeech: connected ws://selftest/speech/realtime";
    /// <summary>
    /// A hello carrying bridge_ready false must not count as connected on its own. HelloTrue and
    /// HelloNoField must count as connected.
    /// </summary>
    private const string HelloFalse =
        "{\"type\":\"hello\",\"session_id\":\"s\",\"target_lang\":\"th\",\"bridge_ready\":false}";
    private const string HelloTrue =
        "{\"type\":\"hello\",\"session_id\":\"s\",\"target_lang\":\"th\",\"bridge_ready\":true}";
    private const string HelloNoField =
        "{\"type\":\"hello\",\"session_id\":\"s\",\"target_lang\":\"th\"}";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // When no marker argument is given, the default is built from the local time of day, so
        // repeated runs get distinct temp folders and log tags.
        var marker = VoiceSelfTestLog.Arg(args, "marker")
            ?? "v7" + DateTime.Now.ToString("HHmmss");
        var t = new VoiceSelfTestLog(host, "p7-selftest", marker);
        var tmp = Path.Combine(Path.GetTempPath(), "tgt-voice-p7", marker);
        Directory.CreateDirectory(tmp);
        MacFolderOpener.SuppressForTest = true;
        t.Log("start tmp=" + tmp);
        var only = VoiceSelfTestLog.Arg(args, "only");
        // Two entries share the name "socket", so only=socket runs both the no-bridge and the
        // late-bridge variants.
        foreach (var (name, step) in new (string Name, Func<Task> Run)[]
        {
            ("rules", () => { HelloRules(t); return Task.CompletedTask; }),
            ("socket", () => HelloSocketAsync(host, t, readyAfterMs: null)),
            ("socket", () => HelloSocketAsync(host, t, readyAfterMs: 1500)),
            ("mic", () => MicUidAsync(host, t, tmp))
        })
        {
            // The filter splits on commas and matches whole names exactly. For example,
            // "rules,mic" skips both socket runs.
            if (only != null && !only.Split(',').Contains(name)) continue;
            // An exception from a step is recorded as a failed check named step-crashed-<name>,
            // and the loop goes on to the next step.
            try { await step(); }
            catch (Exception ex) { t.Check("step-crashed-" + name, false, ex.ToString()); }
        }
        MacFolderOpener.SuppressForTest = false;
        t.Log($"done pass={t.Passes} fail={t.Failures} skip={t.Skips}");
        // A failure to delete the temp folder is ignored.
        try { Directory.Delete(tmp, recursive: true); } catch { }
        // The failure count becomes the exit code, so it is 0 only when no check failed. Skips do
        // not count as failures.
        return t.Failures;
    }

    // ---- pure rules ------------------------------------------------------------------

    private static void HelloRules(VoiceSelfTestLog t)
    {
        // P folds "not a hello" and "hello without the field" into null. The no-field case below
        // therefore calls TryReadHelloBridgeReady directly: it must return true with a null value,
        // which is how it differs from the token event and the junk text.
        static bool? P(string json)
            => VoiceConnectWatchdog.TryReadHelloBridgeReady(json, out var v) ? v : null;
        // This captured clock value is read by every watchdog built below. Scenarios advance it in
        // sequence, so each scenario starts where the previous one left off. Each watchdog is
        // created fresh per scenario.
        var frozen = new DateTime(2026, 9, 26, 12, 0, 0, DateTimeKind.Utc);

        var parsing = P(HelloFalse) == false && P(HelloTrue) == true
            && VoiceConnectWatchdog.TryReadHelloBridgeReady(HelloNoField, out var noField) && noField == null
            && !VoiceConnectWatchdog.TryReadHelloBridgeReady(
                "{\"type\":\"translation_tokens\",\"tokens\":[]}", out _)
            && !VoiceConnectWatchdog.TryReadHelloBridgeReady("not json", out _);

        // Raw backend frames and event counters are verbose-only; the parsed summary lines are not.
        var filterShapes = MacVoiceSession.IsVerboseOnlyServiceLine("BackendSpeech event: " + HelloFalse)
            && MacVoiceSession.IsVerboseOnlyServiceLine("BackendSpeech event counters: hello=1")
            && MacVoiceSession.IsVerboseOnlyServiceLine("BackendSpeech: unknown event type=\"x\"")
            && !MacVoiceSession.IsVerboseOnlyServiceLine("BackendSpeech: bridge_ready")
            && !MacVoiceSession.IsVerboseOnlyServiceLine("BackendSpeech: hello session=s target_lang=th");

        t.Check("watchdog-hello-parse",
            parsing && filterShapes,
            $"false→{P(HelloFalse)?.ToString() ?? "null"} true→{P(HelloTrue)?.ToString() ?? "null"} no-field→null; token event / junk are not a hello; " +
            $"verbose-only lines filtered={filterShapes}");

        // Scenario F: hello without bridge_ready, and the backend never speaks again.
        // The connect watchdog stops the session at its deadline.
        var a = NewWatchdog();
        // Each scenario feeds the watchdog what the session would forward: the Connecting status,
        // the connected line, the raw hello frame, and in some scenarios the parsed summary line.
        a.NoteStatus(RealtimeSubtitleStatus.Connecting);
        a.NoteLog(Open);
        a.NoteLog(Raw(HelloFalse));
        a.NoteLog("BackendSpeech: hello session=s target_lang=th");
        // The clock moves 6 s before the first Tick. earlyA must be null (no stop yet), and
        // EverConnected must be false because a hello with bridge_ready false does not mark the
        // session connected.
        frozen = frozen.AddSeconds(6);
        var earlyA = a.Tick();
        var healthyEarly = a.EverConnected;
        // Drive measures from the +6 s point, so adding 6 gives the time since the socket opened.
        // For example, a stop 14 s into Drive reads 20 s, which is inside the 19.5 to 21.5 window
        // the check expects.
        var (stopA, dA) = Drive(a, seconds: 60);
        dA += 6;

        // Scenario G: bridge_ready at +3 s clears the connect deadline.
        var b = NewWatchdog();
        b.NoteStatus(RealtimeSubtitleStatus.Connecting);
        b.NoteLog(Open);
        b.NoteLog(Raw(HelloFalse));
        frozen = frozen.AddSeconds(3);
        // bridge_ready arrives 3 s after the hello, as a raw frame followed by its summary line,
        // well inside the 20 s connect deadline.
        b.NoteLog(Raw("{\"type\":\"bridge_ready\",\"session_id\":\"s\"}"));
        b.NoteLog("BackendSpeech: bridge_ready");
        // 120 s of driving is far past both 20 s timeouts, so a null reason here means this
        // watchdog never stopped the session.
        var (stopB, _) = Drive(b, seconds: 120);
        var healthyB = b.EverConnected;

        // Scenario H: hello with bridge_ready:true.
        var c = NewWatchdog();
        c.NoteStatus(RealtimeSubtitleStatus.Connecting);
        c.NoteLog(Open);
        c.NoteLog(Raw(HelloTrue));
        var (stopC, _) = Drive(c, seconds: 120);
        var healthyC = c.EverConnected;

        // Scenario I: old-server hello — no bridge_ready field at all: stays healthy.
        var d = NewWatchdog();
        d.NoteStatus(RealtimeSubtitleStatus.Connecting);
        d.NoteLog(Open);
        d.NoteLog(Raw(HelloNoField));
        // EverConnected is read after the clock advances, to show that a hello with no field
        // counts as connected by itself.
        frozen = frozen.AddSeconds(6);
        var healthyD = d.EverConnected;
        var (stopD, _) = Drive(d, seconds: 120);

        // Scenario J: after a drop, a reconnect whose hello still says bridge_ready:false
        // and nothing after it is stopped by the loss watchdog.
        var e = NewWatchdog();
        e.NoteStatus(RealtimeSubtitleStatus.Connecting);
        e.NoteLog(Open);
        e.NoteLog(Raw(HelloFalse));
        // The bridge_ready summary line marks this first connection healthy. It is followed 30 s
        // later by a drop and, 1 s after the drop, a reconnect whose hello says false.
        e.NoteLog("BackendSpeech: bridge_ready");
        frozen = frozen.AddSeconds(30);
        e.NoteLog("BackendSpeech: disconnected close: EndpointUnavailable");
        frozen = frozen.AddSeconds(1);
        e.NoteLog(Open);
        e.NoteLog(Raw(HelloFalse));
        var (stopE, dE) = Drive(e, seconds: 60);
        // Drive starts 1 s after the drop, so adding 1 makes dE the time since the drop. The check
        // expects it to be about 20 s.
        dE += 1;

        // Scenario K: a hello(false) followed by speech traffic keeps the session.
        var f = NewWatchdog();
        f.NoteStatus(RealtimeSubtitleStatus.Connecting);
        f.NoteLog(Open);
        f.NoteLog(Raw(HelloFalse));
        frozen = frozen.AddSeconds(2);
        // A Translating status 2 s after the hello is the speech traffic that must keep this
        // session past the connect deadline.
        f.NoteStatus(RealtimeSubtitleStatus.Translating);
        var (stopF, _) = Drive(f, seconds: 90);

        // Every scenario must match its expected outcome for the combined check to pass. Only F
        // and J may stop, and only with their own reason inside the timing window.
        var ok = earlyA == null && !healthyEarly && stopA == "ws_connect_timeout"
            && dA is >= 19.5 and <= 21.5
            && stopB == null && healthyB
            && stopC == null && healthyC
            && stopD == null && healthyD
            && stopE == "ws_lost" && dE is >= 19.5 and <= 21.5
            && stopF == null;

        t.Check("watchdog-hello-bridge-false", ok,
            $"F hello(false) open, no bridge_ready: healthy at +6s={healthyEarly} (before: True) → {stopA ?? "never"} " +
            $"after {dA:0.0}s {a.ConnectionCounters}; " +
            $"G bridge_ready +3s → {stopB ?? "kept"} healthy={healthyB}; H hello(true) → {stopC ?? "kept"} healthy={healthyC}; " +
            $"I no field: healthy at +6s={healthyD} → {stopD ?? "kept"}; " +
            $"J reconnect hello(false) without bridge_ready → {stopE ?? "never"} after {dE:0.0}s of the drop; " +
            $"K hello(false) then tokens → {stopF ?? "kept"}");

        // A watchdog with 20 s connect and loss timeouts on the shared test clock.
        VoiceConnectWatchdog NewWatchdog() =>
            new(TimeSpan.FromSeconds(20),
                TimeSpan.FromSeconds(20),
                null, () => frozen,
                TimeSpan.FromSeconds(90),
                null,
                null);

        // Advances the shared clock in half-second steps until the watchdog stops the session.
        (string? reason, double atSeconds) Drive(VoiceConnectWatchdog w, int seconds)
        {
            var start = frozen;
            // There are seconds*2 iterations of 500 ms, so 60 means 120 ticks. Elapsed time
            // therefore has half-second resolution, which the 19.5 to 21.5 s windows absorb.
            for (var i = 0; i < seconds * 2; i++)
            {
                frozen = frozen.AddMilliseconds(500);
                // Returns at the first non-null stop reason. The elapsed time includes the step
                // that triggered it.
                if (w.Tick() is { } reason) return (reason, (frozen - start).TotalSeconds);
            }
            // No stop happened: the reason is null and the time is the full driven span.
            return (null, (frozen - start).TotalSeconds);
        }
    }

    // ---- real socket, real session, fake billing -------------------------------------

    private static async Task HelloSocketAsync(MacAppHost host, VoiceSelfTestLog t, int? readyAfterMs)
    {
        // The 7 s wait in the late-bridge case is sized against this 2 s loss timeout and the 4 s
        // connect timeout.
        var lostTimeout = TimeSpan.FromSeconds(2);

        var name = readyAfterMs == null
            ? "watchdog-socket-hello-no-bridge"
            : "watchdog-socket-hello-late-bridge";

        // The listener binds to loopback only, on a port chosen by FreePort.
        var port = VoiceConnectWatchdogSupportEntry.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        // If the listener cannot start on this machine, the check is skipped rather than failed.
        try { listener.Start(); }
        catch (Exception ex) { t.Skip(name, "no local HttpListener: " + ex.Message); return; }
        // Handlers run on pool threads, so the count is incremented with Interlocked and read back
        // with Volatile.Read.
        var accepted = 0;
        var serverSockets = new System.Collections.Concurrent.ConcurrentBag<WebSocket>();
        // Accepts requests until the listener stops. Stopping it in the finally block makes
        // GetContextAsync throw, which breaks the loop.
        var serverLoop = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { break; }
                if (!ctx.Request.IsWebSocketRequest)
                {
                    // Plain HTTP requests get a 400 response and are not counted as sockets.
                    ctx.Response.StatusCode = 400;
                    ctx.Response.Close();
                    continue;
                }
                // Each upgrade runs in its own task so the loop can keep accepting. Any reconnect
                // would then show up as accepted greater than 1.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var wsContext = await ctx.AcceptWebSocketAsync(null);
                        var ws = wsContext.WebSocket;
                        Interlocked.Increment(ref accepted);
                        serverSockets.Add(ws);

                        // Drain incoming client frames while the socket is open.
                        var buf = new byte[8192];
                        // Reads and discards client frames until the socket leaves the Open state.
                        // Errors end the drain silently.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                while (ws.State == WebSocketState.Open)
                                    await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                            }
                            catch { }
                        });

                        // hello with bridge_ready:false, then optionally a late bridge_ready.
                        await VoiceConnectWatchdogSupportEntry.SendJsonAsync(ws, HelloFalse);
                        // Only the late-bridge variant sends bridge_ready, after the given delay
                        // in milliseconds.
                        if (readyAfterMs is { } ready)
                        {
                            await Task.Delay(ready);
                            await VoiceConnectWatchdogSupportEntry.SendJsonAsync(ws,
                                "{\"type\":\"bridge_ready\",\"session_id\":\"s\"}");
                        }
                    }
                    catch
                    {
                    }
                });
            }
        });

        // NewSession returns the session together with its billing recorder, its collected log
        // lines and its status texts.
        var (session, billing, lines, statuses) = VoiceConnectWatchdogSupportEntry.NewSession(host, 30);
        VoiceSessionSummary? finished = null;
        // The waits below poll for a non-null summary as the signal that the session has stopped.
        session.Finished += s => finished = s;
        var mic = new FakeAudioSource("mic", 1000, 0);
        var sw = Stopwatch.StartNew();
        // Raw backend event lines may reach the log only under the user's own verbose flag.
        var userVerbose = host.Settings.RealtimeSpeech.DebugLogRealtimeSpeechEvents;
        // The with expression keeps the shared request and shortens the timeouts: connect to 4 s
        // and loss to 2 s.
        var started = await session.StartAsync(VoiceConnectWatchdogSupportEntry.Request(VoiceSessionKind.Audio, mic,
            new Uri($"ws://127.0.0.1:{port}/speech/realtime")) with
        {
            ConnectWatchdogTimeout = TimeSpan.FromSeconds(4),
            LostWatchdogTimeout = lostTimeout
        });
        try
        {
            if (readyAfterMs == null)
            {
                // hello(bridge_ready:false) and nothing after it: the 4 s connect watchdog
                // stops the session.
                var hello = await VoiceConnectWatchdogSupportEntry.WaitUntilAsync(
                    () => lines.Any(l => l.Contains("BackendSpeech: hello")), timeoutMs: 5000);
                // 3.5 s after the hello line, the session must still be running, so the hello
                // alone did not stop it.
                await Task.Delay(3500);
                var stillRunningAt35 = session.IsRunning && finished == null;
                // Waits up to 12 s for the connect watchdog to finish the session.
                var stopped = await VoiceConnectWatchdogSupportEntry.WaitUntilAsync(
                    () => finished != null, timeoutMs: 12000);
                var startsN = billing.Started.ToArray();
                var stops = billing.Stopped.ToArray();
                // The check requires all of these: reason ws_connect_timeout, exactly one watchdog
                // stop, one accepted socket (so no reconnect), a single billing start whose id
                // list equals the stopped list, the expected final status text, and no raw event
                // lines unless the user's verbose flag was set.
                t.Check(name,
                    started && hello && stillRunningAt35 && stopped
                    && finished!.Reason == "ws_connect_timeout"
                    && session.WatchdogStops == 1 && Volatile.Read(ref accepted) == 1
                    && startsN.Length == 1 && stops.SequenceEqual(startsN)
                    && VoiceConnectWatchdogSupportEntry.Last(statuses) ==
                       "เชื่อมต่อระบบแปลเสียงไม่สำเร็จ — หยุดแปลเพื่อไม่ให้เสียเครดิต"
                    && (userVerbose || !lines.Any(l => l.Contains("BackendSpeech event: "))),
                    $"hello(bridge_ready:false), socket open, no bridge_ready: stopped={stopped} reason={finished?.Reason ?? "-"} after {sw.ElapsedMilliseconds} ms " +
                    $"(connect 4 s; before: kept running and billed, promoted at 5 s); one socket (accepted={Volatile.Read(ref accepted)}); " +
                    $"billing started=[{string.Join(",", startsN)}] stopped=[{string.Join(",", stops)}] status=\"{VoiceConnectWatchdogSupportEntry.Last(statuses)}\"; " +
                    $"raw event lines in the log={lines.Any(l => l.Contains("BackendSpeech event: "))} (user verbose={userVerbose}); log=\"{BillingLine()}\"");
            }
            else
            {
                // hello(bridge_ready:false), then bridge_ready 1.5 s later: the session
                // stays running past both watchdog timeouts.
                var stillRunningAt35 = await VoiceConnectWatchdogSupportEntry.WaitUntilAsync(
                    () => lines.Any(l => l.Contains("BackendSpeech: bridge_ready")), timeoutMs: 6000);
                await Task.Delay(7000); // connect 4 s + loss 2 s both long past
                // Healthy means still running, not finished, and zero watchdog stops.
                var healthy = session.IsRunning && finished == null && session.WatchdogStops == 0;
                t.Check(name,
                    started && stillRunningAt35 && healthy
                    && (userVerbose || !lines.Any(l => l.Contains("BackendSpeech event: "))),
                    $"hello(bridge_ready:false), bridge_ready {readyAfterMs} ms later → still running 7 s later={healthy} " +
                    $"watchdogStops={session.WatchdogStops}; raw event lines in the log=" +
                    $"{lines.Any(l => l.Contains("BackendSpeech event: "))} (user verbose={userVerbose})");
                // An explicit user stop ends the session before it is disposed.
                await session.StopAsync("user_stop");
            }
        }
        finally
        {
            // The session is disposed first. Then the listener stops, which ends the server loop,
            // and the loop is awaited so no accept is still pending when the step returns.
            session.Dispose();
            try { listener.Stop(); } catch { }
            try { await serverLoop; } catch { }
        }

        // Returns the last line that mentions the billing watchdog, or "-" if none does.
        string BillingLine() => lines.LastOrDefault(l => l.Contains("billing watchdog", StringComparison.Ordinal)) ?? "-";
    }

    /// <summary>
    /// Queues an empty action at Background priority and awaits it, so UI work already queued at
    /// higher priority runs first.
    /// </summary>
    private static Task Flush() =>
        Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background).GetTask();

    // ---- mic UI truth -------------------------------------------------------------------

    private static async Task MicUidAsync(MacAppHost host, VoiceSelfTestLog t, string tmp)
    {
        MainWindow? window = null;
        try
        {
            window = new MainWindow(host);
            // Single throws unless there is exactly one VoiceModeView. RunAsync then records the
            // throw as a crashed mic step.
            var voice = window.Views.OfType<VoiceModeView>().Single();
            ((IShell)window).SelectMode("LiveInterpreter");
            // Flushing lets the mode switch's queued UI work finish before the permission flag is
            // read.
            await Flush();
            if (voice.TestMicPermissionDenied)
            {
                // The skip uses the name mic-held-mute-uid, not the names of the two checks it
                // replaces.
                t.Skip("mic-held-mute-uid", "microphone permission denied for this app");
                return;
            }

            // Both the in-app mute and the volume mute must follow the device UID across a
            // re-enumeration under a new device id.
            AppMuteFollowsUid(voice, t);
            VolumeMuteFollowsUid(voice, t, tmp);
        }
        finally
        {
            // Runs even on the skip return, so the window's services are always released.
            window?.ReleaseServices();
        }
    }

    /// <summary>
    /// Through the page's own card tick: an in-app mute made on device id X is still that
    /// device's after it is re-enumerated under id Y with the same UID, and a different
    /// UID does not carry the mute key.
    /// </summary>
    private static void AppMuteFollowsUid(VoiceModeView view, VoiceSelfTestLog t)
    {
        // Builds a snapshot with the given id, name and DeviceUid. The remaining constructor
        // arguments are fixed.
        static MacMicrophoneSnapshot Mic(uint id, string uid, string name) =>
            new(true, id, name, false, false, string.Empty) { DeviceUid = uid };
        try
        {
            // An in-app mute on the first id. The mute key is expected to be the UID, not the
            // numeric id.
            view.MicSnapshotForTest = () => Mic(0x7FFF0B01u, "selftest-usb-1", "USB Mic (selftest)");
            view.TestMicToggle(false);
            var before = view.TestMicCardTick();
            var keyBefore = view.TestMicMuteKey;

            // Same UID under a new id: the mute and its key must carry over unchanged.
            view.MicSnapshotForTest = () => Mic(0x7FFF0B02u, "selftest-usb-1", "USB Mic (selftest)");
            var after = view.TestMicCardTick();
            var keyAfter = view.TestMicMuteKey;

            // A different UID must show the toggle on, no mute, and a null mute key.
            view.MicSnapshotForTest = () => Mic(0x7FFF0B03u, "selftest-usb-2", "Other Mic (selftest)");
            var other = view.TestMicCardTick();

            var ok = !before.toggleChecked && before.muted && keyBefore == "selftest-usb-1"
                && !after.toggleChecked && after.muted && keyAfter == "selftest-usb-1"
                && other.toggleChecked && !other.muted && view.TestMicMuteKey == null;
            t.Check("mic-held-mute-uid-app", ok,
                $"in-app mute on id={0x7FFF0B01u:X} uid=selftest-usb-1 key={keyBefore}; re-enumerated id={0x7FFF0B02u:X} " +
                $"same uid → on={after.toggleChecked} app_mute={after.muted} (before: released — keyed on the AudioObjectID); " +
                $"another input uid=selftest-usb-2 → on={other.toggleChecked} app_mute={other.muted}");
        }
        finally
        {
            // Restores the real snapshot source even if a tick throws.
            view.MicSnapshotForTest = MacMicrophoneDeviceControl.GetSnapshot;
        }
    }

    private sealed class ReenumeratingVolumeBackend : MacMicrophoneDeviceControl.IVolumeBackend
    {
        // One microphone that, when re-enumerated, disappears under V1 and comes back
        // under V2 with the same UID at a raised level.
        public const uint V1 = 0x7FFF0C01, V2 = 0x7FFF0C02;
        public const float Original = 0.5f, ComesBackAt = 0.8f;

        /// <summary>
        /// Holds levels only for devices that are present, so after Reenumerate, Level(V1) returns
        /// null.
        /// </summary>
        private readonly Dictionary<uint, float> _level = new() { [V1] = Original };
        private uint _current = V1;

        /// <summary>
        /// Removes V1, adds V2 at 0.8, and makes V2 the default input and the only listed device.
        /// </summary>
        public void Reenumerate() { _level.Remove(V1); _level[V2] = ComesBackAt; _current = V2; }

        public float? Level(uint device) => _level.TryGetValue(device, out var v) ? v : null;
        public uint DefaultInput() => _current;
        public uint[] Devices() => new[] { _current };
        /// <summary>
        /// Both ids report the same UID, which is what lets the saved volume follow the device.
        /// </summary>
        public string? Uid(uint device) => device is V1 or V2 ? "selftest-usb-volume" : null;
        /// <summary>
        /// A present device exposes one volume element, 0. A removed device exposes none.
        /// </summary>
        public uint[] VolumeElements(uint device) => _level.ContainsKey(device) ? new[] { (uint)0 } : Array.Empty<uint>();
        public float? Read(uint device, uint element) => element == 0 ? Level(device) : null;
        public int Write(uint device, uint element, float value)
        {
            // Writing to any element other than 0, or to an absent device, fails with -1.
            // Otherwise the value is stored and 0 is returned.
            if (element != 0 || !_level.ContainsKey(device)) return -1;
            _level[device] = value;
            return 0;
        }
    }

    /// <summary>
    /// Through the page's own card tick: the volume card's saved level follows the
    /// microphone's UID across a re-enumeration, and the unmute restores the original level
    /// on the new device id.
    /// </summary>
    private static void VolumeMuteFollowsUid(VoiceModeView view, VoiceSelfTestLog t, string tmp)
    {
        var backend = new ReenumeratingVolumeBackend();
        // The real restore-file path is saved so the finally block can put it back.
        var priorFile = MacMicrophoneDeviceControl.VolumeRestoreFile;
        var now = new DateTime(2026, 9, 26, 12, 0, 0, DateTimeKind.Utc);
        MacMicrophoneDeviceControl.BackendForTest = backend;
        MacMicrophoneDeviceControl.NowForTest = () => now;
        MacMicrophoneDeviceControl.VolumeRestoreFile = Path.Combine(tmp, "fake-reenumerate.txt");
        // The adoption counter is global, so only the change during this step is checked.
        var adoptionsBefore = MacMicrophoneDeviceControl.ReenumeratedAdoptions;
        try
        {
            view.MicSnapshotForTest = MacMicrophoneDeviceControl.GetSnapshot;
            view.TestMicToggle(false); // Volume 0 mute on the original device id
            now = now.AddSeconds(2);
            // The tick 2 s later must see the toggle off and the volume held, with V1's level
            // written to 0.
            var muted = view.TestMicCardTick();
            var levelMuted = backend.Level(ReenumeratingVolumeBackend.V1);

            backend.Reenumerate(); // same microphone, new AudioObjectID, raised level
            now = now.AddSeconds(2);
            var afterReenum = view.TestMicCardTick();
            now = now.AddSeconds(2);
            // Two ticks after the re-enumeration. The second one checks that the state stays put:
            // the check expects a level of 0 on V2, the saved level moved from V1 to V2, and
            // exactly one adoption.
            var held = view.TestMicCardTick();
            var levelHeld = backend.Level(ReenumeratingVolumeBackend.V2);
            var moved = MacMicrophoneDeviceControl.HoldsSavedVolume(ReenumeratingVolumeBackend.V2);
            var stale = MacMicrophoneDeviceControl.HoldsSavedVolume(ReenumeratingVolumeBackend.V1);
            var adopted = MacMicrophoneDeviceControl.ReenumeratedAdoptions - adoptionsBefore;

            view.TestMicToggle(true); // the unmute stroke: must land, not no-op
            var levelAfter = backend.Level(ReenumeratingVolumeBackend.V2);

            // The unmute must restore the original 0.5 within 0.001, not the 0.8 level the device
            // came back at.
            var ok = muted is { toggleChecked: false, volumeMuted: true }
                && levelMuted == 0f
                && afterReenum is { toggleChecked: false, volumeMuted: true }
                && held is { toggleChecked: false, volumeMuted: true }
                && levelHeld == 0f
                && moved && !stale && adopted == 1
                && levelAfter is { } restored && Math.Abs(restored - ReenumeratingVolumeBackend.Original) < 0.001f;
            t.Check("mic-held-mute-uid-volume", ok,
                $"volume-0 mute on id={ReenumeratingVolumeBackend.V1:X} (level {levelMuted}); re-enumerated as " +
                $"id={ReenumeratingVolumeBackend.V2:X} same uid at level {ReenumeratingVolumeBackend.ComesBackAt} → card on={afterReenum.toggleChecked}/{held.toggleChecked} held={held.volumeMuted} " +
                $"new id level={levelHeld} saved level moved to the new id={moved} (old id={stale}) adoptions={adopted}; " +
                $"unmute → level {levelAfter:0.##} " +
                $"(before: the card saw a 'raised elsewhere' level and dropped the mute)");
        }
        finally
        {
            view.MicSnapshotForTest = MacMicrophoneDeviceControl.GetSnapshot;
            // This runs while the fake backend is still installed, so the restores write to the
            // fake devices before the hooks are cleared.
            MacMicrophoneDeviceControl.RestoreAllVolumes();
            MacMicrophoneDeviceControl.ForgetForTest();
            MacMicrophoneDeviceControl.BackendForTest = null;
            MacMicrophoneDeviceControl.NowForTest = null;
            MacMicrophoneDeviceControl.VolumeRestoreFile = priorFile;
        }
    }

    // ---- fixtures ---------------------------------------------------------------------

    /// <summary>A backend-frame log line, exactly as the native bridge forwards it.</summary>
    private static string Raw(string json) => "BackendSpeech event: " + json;
}
