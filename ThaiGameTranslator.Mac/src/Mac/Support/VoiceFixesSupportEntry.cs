using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Speech.Services;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Support
{
    /// <summary>
    /// `--voice-fixes-selftest [--marker=fNNN]`: checks of the voice session fixes,
    /// with fakes and loopback:
    ///   (1) start-failure-autostop-Audio / -LiveInterpreter — a start whose audio
    ///       start throws ends as `start_failed` and releases its billing session
    ///       (fake billing handler, no real device, no backend connection);
    ///   (2) stop-during-billing-start — stop during the billing start call leaves no
    ///       dangling billing session and the abandoned start's billing session is
    ///       stopped;
    ///   (3) app-close-during-billing-start / app-close-running-stops-billing — Dispose
    ///       while the billing start is in flight and while running over a socket a
    ///       silent listener holds open: a start is always accompanied by a recorded
    ///       stop and Dispose returns promptly;
    ///   (4) meeting-stop-during-mic-start — stop while the mic is still starting
    ///       leaves the mic released and no sample delivered afterwards;
    ///   (5) meeting-own-system-audio — silence after the shared-audio start triggers
    ///       one own system-audio capture, disposed once shared audio returns;
    ///   (6) subtitle-band-lease — one lease losing the race keeps the window visible,
    ///       releases leave nothing behind;
    ///   (7) orphan-scan-once — the orphan scan runs once per sign-in,
    ///       including under racing activations;
    /// plus the static rules (meeting-terminal-status, debug-capture-ceo-only,
    /// transcript-header-year).
    /// </summary>
    public sealed class VoiceFixesSupportEntry : ISupportEntry
    {
        public string Flag => "--voice-fixes-selftest";

        /// <summary>A loopback port that refuses connections immediately (billing start attempts in legs 2–3).</summary>
        private static readonly Uri DeadSocket = new("ws://127.0.0.1:9/speech/realtime");

        public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
        {
            var marker = VoiceSelfTestLog.Arg(args, "marker") ?? "f" + DateTime.Now.ToString("HHmmss");
            var t = new VoiceSelfTestLog(host, "fixes-selftest", marker);
            var tmp = Path.Combine(Path.GetTempPath(), "tgt-voice-fixes", marker);
            Directory.CreateDirectory(tmp);
            t.Log($"start tmp={tmp}");

            await StartFailureStopsBilledSessionAsync(host, t);
            await StopWhileBillingStartInFlightAsync(host, t);
            await DisposeWhileBillingStartInFlightAsync(host, t);
            await MeetingMicRaceAsync(host, t, tmp);
            await MeetingSystemFallbackAsync(host, t, tmp);
            SubtitleBandLease(host, t);
            await OrphanScanGuardAsync(host, t, tmp);
            StaticRules(t);

            t.Log($"done pass={t.Passes} fail={t.Failures} skip={t.Skips}");
            try { Directory.Delete(tmp, recursive: true); } catch { }
            return t.Failures;
        }

        // ----- fixture helpers ------------------------------------------------

        private static (MacVoiceSession session, VoiceSessionState state, FakeVoiceBillingHandler billing, ConcurrentQueue<string> log)
            NewSession(MacAppHost host, int startDelayMs)
        {
            var lines = new ConcurrentQueue<string>();
            var billing = new FakeVoiceBillingHandler { StartDelayMs = startDelayMs };
            var tokens = new InMemoryTokenStore();
            tokens.SetTokensAsync("selftest-access", "selftest-refresh").GetAwaiter().GetResult();
            var api = new ThaiTranslatorApiClient(
                new ApiOptions { BaseUrl = "http://voice-billing.selftest.invalid/api/", Platform = "macos" },
                tokens,
                new HttpClient(billing) { BaseAddress = new Uri("http://voice-billing.selftest.invalid/api/") });
            var session = new MacVoiceSession(host, line =>
            {
                lines.Enqueue(line);
                host.Logger.Info(line);
            }, new CountingSpeechSubtitleOverlay(), new NullOverlayService(), tokenStore: tokens, billingApi: () => api);
            return (session, new VoiceSessionState(session), billing, lines);
        }

        private static VoiceSessionRequest Request(VoiceSessionKind kind, Func<IAudioFrameSource> audio) => new()
        {
            Kind = kind,
            TitleHint = null,
            AudioFactory = audio,
            BackendUrlOverride = DeadSocket,
            PersistRunningFlags = false,
            OpenFolderOnStop = false,
            SaveTranscriptFileOverride = false,
            MeetingIncludeMicrophone = false,
        };

        private static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) return false;
                await Task.Delay(20);
            }
            return true;
        }

        // ----- (1) start failure stops the billing session -----------------------

        private static async Task StartFailureStopsBilledSessionAsync(MacAppHost host, VoiceSelfTestLog t)
        {
            foreach (var kind in new[] { VoiceSessionKind.Audio, VoiceSessionKind.LiveInterpreter })
            {
                // Billing answers late (50 ms): the controller's underlying audio
                // start throws, which must still release the billing session and
                // leave the running gate clean.
                var (session, state, billing, _) = NewSession(host, startDelayMs: 50);
                VoiceSessionSummary? finished = null;
                session.Finished += s => finished = s;
                var flips = new List<bool>();
                state.Changed += () => flips.Add(state.IsRunning);
                var audio = new FakeAudioSource("mic", amplitude: 1000)
                {
                    Delivering = false,
                    StartFailure = new InvalidOperationException("fake capture-failed: the audio device went away"),
                };
                var sw = Stopwatch.StartNew();
                var started = await session.StartAsync(Request(kind, () => audio) with
                {
                    TtsSynthesizer = (_, _) => Task.FromException<SonioxTtsResponse>(
                        new InvalidOperationException("offline")),
                });
                var finishedInTime = await WaitUntilAsync(() => finished != null, 15000);
                var stopped = billing.Stopped.ToArray();
                var begun = billing.Started.ToArray();
                t.Check($"start-failure-autostop-{kind}",
                        started && finishedInTime && finished?.Reason == "start_failed"
                        && !session.IsRunning && !state.IsRunning
                        && begun.Length == 1 && stopped.SequenceEqual(begun)
                        && session.Billing is null,
                        $"start={started} finished={finishedInTime} reason={finished?.Reason ?? "-"}" +
                        $" after {sw.ElapsedMilliseconds} ms; " +
                        $"billing started=[{string.Join(",", begun)}] stopped=[{string.Join(",", stopped)}] " +
                        $"stateFlips=[{string.Join(",", flips)}] running={session.IsRunning} " +
                        $"(audio start threw \"{audio.StartFailure?.Message}\")");
                session.Dispose();
            }
        }

        // ----- (2) stop during the billing start ----------------------------------

        private static async Task StopWhileBillingStartInFlightAsync(MacAppHost host, VoiceSelfTestLog t)
        {
            var (session, state, billing, lines) = NewSession(host, startDelayMs: 900);
            var flips = new List<bool>();
            state.Changed += () => flips.Add(state.IsRunning);
            var running = new List<bool>();
            session.RunningChanged += r => running.Add(r);
            // The stop request interrupts the start; the abandoned start finishes its
            // billing start call late (900 ms through the harness), notices the
            // cancelled run and stops the billing session it already owns.
            var audio = new FakeAudioSource("sys", amplitude: 1000) { Delivering = false };
            var startTask = session.StartAsync(Request(VoiceSessionKind.Audio, () => audio));
            var inFlight = await WaitUntilAsync(() => session.BillingStartInFlight, 3000);
            var stateWhileStarting = state.IsRunning;
            var stopTask = session.StopAsync("user_stop");
            var result = await startTask;
            var stopFinished = ReferenceEquals(await Task.WhenAny(stopTask, Task.Delay(6000)), stopTask);
            var started = billing.Started.ToArray();
            var stopped = billing.Stopped.ToArray();
            t.Check("stop-during-billing-start",
                    inFlight && stateWhileStarting && !result && stopFinished
                    && started.Length == 1 && stopped.SequenceEqual(started)
                    && !session.IsRunning && !session.IsStarting && !state.IsRunning
                    && session.Controller is null && audio.Disposed
                    && !running.Contains(true),
                    $"inFlight={inFlight} stateWhileStarting={stateWhileStarting} start→{result} stopDone={stopFinished} " +
                    $"billing started=[{string.Join(",", started)}] stopped=[{string.Join(",", stopped)}] " +
                    $"audioDisposed={audio.Disposed} " +
                    $"runningEvents=[{string.Join(",", running)}] stateFlips=[{string.Join(",", flips)}] " +
                    $"log=\"{lines.LastOrDefault(l => l.Contains("abandoned")) ?? "-"}\"");
            t.Check("voice-state-flips",
                    flips.SequenceEqual(new[] { true, false }) && state.ChangeCount == 2,
                    $"Changed raised {state.ChangeCount}× with IsRunning=[{string.Join(",", flips)}] " +
                    "(true at start, false after the abandoned start)");
            session.Dispose();
        }

        // ----- (3) app close during the billing start ----------------------------

        private static async Task DisposeWhileBillingStartInFlightAsync(MacAppHost host, VoiceSelfTestLog t)
        {
            // In flight, dead socket: Dispose returns promptly, never awaits the billing start.
            var (session, _, billing, _) = NewSession(host, startDelayMs: 700);
            var audio = new FakeAudioSource("sys", amplitude: 1000) { Delivering = false };
            var startTask = session.StartAsync(Request(VoiceSessionKind.LiveInterpreter, () => audio));
            var inFlight = await WaitUntilAsync(() => session.BillingStartInFlight, 3000);
            var sw = Stopwatch.StartNew();
            session.Dispose();                       // the app-close path
            var disposeMs = sw.ElapsedMilliseconds;
            var stoppedDuringDispose = billing.Stopped.ToArray();
            var result = await startTask;            // lets the abandoned start run to its end
            var started = billing.Started.ToArray();
            t.Check("app-close-during-billing-start",
                    inFlight && started.Length == 1 && stoppedDuringDispose.SequenceEqual(started)
                    && disposeMs < 4500 && !result,
                    $"inFlight={inFlight} Dispose took {disposeMs} ms; billing started=[{string.Join(",", started)}] " +
                    $"stopped before Dispose returned=[{string.Join(",", stoppedDuringDispose)}] start→{result}");

            // A loopback listener that accepts connections, holds them open and never answers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var held = new List<TcpClient>();
            _ = Task.Run(async () =>
            {
                try { while (true) held.Add(await listener.AcceptTcpClientAsync()); } catch { }
            });
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;

            // While running over the socket the silent listener holds open: Dispose
            // records the billing stop and returns promptly.
            (session, _, billing, _) = NewSession(host, startDelayMs: 10);
            audio = new FakeAudioSource("sys", amplitude: 1000) { Delivering = false };
            var ok = await session.StartAsync(Request(VoiceSessionKind.Audio, () => audio) with
            {
                BackendUrlOverride = new Uri($"ws://127.0.0.1:{port}/speech/realtime"),
            });
            await Task.Delay(300);
            var running = session.IsRunning;
            sw.Restart();
            session.Dispose();
            var runningCloseMs = sw.ElapsedMilliseconds;
            var begun = billing.Started.ToArray();
            var closed = billing.Stopped.ToArray();
            t.Check("app-close-running-stops-billing",
                    ok && running && begun.Length == 1 && closed.SequenceEqual(begun)
                    && runningCloseMs < 4500,
                    $"start→{ok} running={running} (socket held open by a silent listener) Dispose took {runningCloseMs} ms; " +
                    $"billing started=[{string.Join(",", begun)}] stopped before Dispose returned=[{string.Join(",", closed)}]");
            listener.Stop();
            foreach (var c in held) { try { c.Dispose(); } catch { } }
        }

        // ----- (4) meeting stop during the mic start + own system audio -----------

        private static async Task MeetingMicRaceAsync(MacAppHost host, VoiceSelfTestLog t, string tmp)
        {
            var mic = new FakeAudioSource("mic", amplitude: 2000, startDelayMs: 800);
            var system = new FakeAudioSource("sys", amplitude: 2000)
            {
                Delivering = false,
            };
            var recorder = new MacMeetingRecorder(host.Logger.Info, null,
                () => mic);
            var wav = Path.Combine(tmp, "race.wav");
            var startTask = recorder.StartAsync(wav, system, includeMicrophone: true);
            await Task.Delay(200);                   // the pipeline start is parked on the mic start

            recorder.Stop();                         // user stop while the recorder is "starting"
            var result = await startTask;
            await Task.Delay(300);                   // a late-delivered frame would repopulate the queue
            t.Check("meeting-stop-during-mic-start",
                    !result && mic.Disposed && !mic.IsRunning && !recorder.IsRecording
                    && recorder.DataBytes == 0 && recorder.MicrophoneSource == null
                    && system.FrameSubscribers == 0,
                    $"start→{result} micDisposed={mic.Disposed} micRunning={mic.IsRunning} recording={recorder.IsRecording} " +
                    $"dataBytes={recorder.DataBytes} systemSubscribers={system.FrameSubscribers} (mic start took 800 ms, stop at 200 ms)");
            recorder.Dispose();
        }

        private static async Task MeetingSystemFallbackAsync(MacAppHost host, VoiceSelfTestLog t, string tmp)
        {
            FakeAudioSource? own = null;
            var shared = new FakeAudioSource("shared", amplitude: 8000) { Delivering = false };
            shared.Start();   // before the recorder subscribes: the recorder does NOT own this source
            var recorder = new MacMeetingRecorder(host.Logger.Info, systemAudioFallback: () => own = new FakeAudioSource("own", amplitude: 3000))
            {
                SystemFallbackDelay = TimeSpan.FromMilliseconds(600),
            };
            var wav = Path.Combine(tmp, "fallback.wav");
            var started = await recorder.StartAsync(wav, shared, includeMicrophone: false);
            var fellBack = await WaitUntilAsync(() => recorder.SystemFallbackActive && recorder.SystemFallbackBytes > 16000, 4000);
            var ownBytes = recorder.SystemFallbackBytes;

            // Shared audio "returns" (the deliberate shape: the fake delivers).
            shared.Delivering = true;
            var dropped = await WaitUntilAsync(() => !recorder.SystemFallbackActive, 3000);
            await Task.Delay(800);                   // a late drain tick would still add to the meeting
            var bytesAfterDrop = recorder.SystemFallbackBytes;
            recorder.Stop();
            recorder.Dispose();
            shared.Dispose();

            var (ok, dataBytes, err) = VoiceSelfTestLog.ReadWavHeader(wav);
            // The early window shrinks to stay inside the own-capture stretch.
            var (early, late, peak) = Levels(wav, (int)Math.Min(32000, Math.Max(3200, ownBytes - 1600)));
            t.Check("meeting-own-system-audio",
                    started && fellBack && dropped
                    && own != null && own.Disposed
                    && recorder.SystemFallbackStarts == 1
                    && ok && early > 2500 && early < 3500 && late > 7000 && late < 9000
                    && peak <= 8000,
                    $"started={started} ownCapture after ≈600 ms silence={fellBack} ownBytes={ownBytes} " +
                    $"droppedWhenSharedDelivered={dropped} ownDisposed={own?.Disposed} ownBytesAfterDrop={bytesAfterDrop - ownBytes} " +
                    $"starts={recorder.SystemFallbackStarts} wav {err}; " +
                    $"RMS own stretch={early:F0} (own 3000) last 0.5 s={late:F0} (shared 8000) peak={peak} (≤8000: never both summed)");
        }

        /// <summary>RMS of <paramref name="wav"/>'s PCM: (the first <paramref name="earlyBytes"/>
        /// starting after the initial leading silence, the last 0.5 s, the whole peak).</summary>
        private static (double early, double late, int peak) Levels(string wav, int earlyBytes = 32_000)
        {
            var pcm = PcmFileAudioSource.ExtractPcm(File.ReadAllBytes(wav));
            double Rms(int from, int to)
            {
                from = Math.Clamp(from & ~1, 0, pcm.Length); to = Math.Clamp(to & ~1, 0, pcm.Length);
                long sum = 0; int n = 0;
                for (var i = from; i + 1 < to; i += 2)
                {
                    var v = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i));
                    sum += (long)v * v; n++;
                }
                return n == 0 ? 0 : Math.Sqrt((double)sum / n);
            }
            int peak = 0;
            for (var i = 0; i + 1 < pcm.Length; i += 2)
                peak = Math.Max(peak, Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i))));
            var startIndex = 0;
            for (var i = 0; i + 1600 <= pcm.Length; i += 1600)
            {
                if (Rms(i, i + 1600) > 1000) { startIndex = i; break; }
            }
            return (Rms(startIndex, startIndex + earlyBytes), Rms(pcm.Length - 16_000, pcm.Length), peak);
        }

        // ----- (6) subtitle band lease ---------------------------------------------

        private static void SubtitleBandLease(MacAppHost host, VoiceSelfTestLog t)
        {
            var window = new SpeechSubtitleWindow(host.Logger.Info);
            try
            {
                var overlay = new MacSpeechSubtitleOverlay(() => window) { Logger = host.Logger.Info };
                window.AutoHide = true;
                var a = overlay.Attach();
                var b = overlay.Attach();
                var staleDetachIgnored = !overlay.Detach(a);            // A lost the race; its release is a no-op
                var bStillShows = overlay.CurrentLease == b && !window.AutoHide;
                var bReleased = overlay.Detach(b);
                t.Check("subtitle-band-lease",
                        a != 0 && b != a && staleDetachIgnored && bStillShows && bReleased
                        && overlay.CurrentLease == 0 && window.AutoHide,
                        $"leaseA={a} leaseB={b} staleDetachIgnored={staleDetachIgnored} " +
                        $"B kept the band (autoHide off)={bStillShows} B detach={bReleased} autoHide restored={window.AutoHide}");
            }
            finally
            {
                try { window.Close(); } catch { }
            }
        }

        // ----- (7) orphan scan once per sign-in ------------------------------------

        private static async Task OrphanScanGuardAsync(MacAppHost host, VoiceSelfTestLog t, string tmp)
        {
            // An empty (per-case) default root: the scans find nothing on this host or on a verifier's.
            var root = Path.Combine(tmp, "orphans-empty");
            Directory.CreateDirectory(root);
            var uploader = new MacMeetingUploader(host.ApiClient, host.Logger.Info) { DefaultRootForTest = root };
            var gate = new ManualResetEventSlim(false);
            try
            {
                var tasks = Enumerable.Range(0, 16).Select(_ => Task.Run(async () =>
                {
                    gate.Wait();                    // release all 16 at once: the duplicated-activation race
                    return await uploader.RecoverOrphansAsync(null);
                })).ToArray();
                gate.Set();
                await Task.WhenAll(tasks);
                var afterBurst = uploader.OrphanScansStarted;   // single-flight: exactly 1 under any interleaving
                await uploader.RecoverOrphansAsync(null);       // a later activation stays a no-op too
                t.Check("orphan-scan-once",
                        afterBurst == 1 && uploader.OrphanScansStarted == 1,
                        $"16 concurrent activations → scans started={afterBurst}; a later activation → {uploader.OrphanScansStarted} " +
                        "(Interlocked once-per-sign-in guard)");
            }
            finally { gate.Dispose(); }
        }

        // ----- static rules ---------------------------------------------------------

        private static void StaticRules(VoiceSelfTestLog t)
        {
            // (8) The Voice view releases the mascot on the recovery banner too: "kept for
            // server recovery" is terminal, while mid-session transcription states are not.
            t.Check("meeting-terminal-status",
                    Views.Modes.VoiceModeView.IsTerminalMeetingStatus("กู้คืนบันทึกการประชุมแล้ว — กำลังประมวลผลบนเซิร์ฟเวอร์")
                    && Views.Modes.VoiceModeView.IsTerminalMeetingStatus("บันทึกการประชุมเสร็จสิ้น ✓ (ดูผลในประวัติด้านล่าง)")
                    && !Views.Modes.VoiceModeView.IsTerminalMeetingStatus("กำลังถอดเสียง..."),
                    "\"กู้คืนบันทึกการประชุมแล้ว — กำลังประมวลผลบนเซิร์ฟเวอร์\" releases the mascot; " +
                    "\"กำลังถอดเสียง...\" does not");

            // (9) The transcript header prints the Gregorian date even under a Thai
            // (Buddhist-calendar) culture, and the culture is restored afterwards.
            var when = new DateTime(2026, 9, 26, 2, 5, 1);
            var previous = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
                var linked = ThaiGameTranslator.App.Services.VoiceTranscriptWriter.Format.Header(
                    "App", when, null, "Thai");
                var mac = MacVoiceSession.WithInvariantCulture(() =>
                    ThaiGameTranslator.App.Services.VoiceTranscriptWriter.Format.Header("App", when, null, "Thai"));
                var cultureAfter = System.Globalization.CultureInfo.CurrentCulture.Name;
                t.Check("transcript-header-year",
                        mac.Contains("วันที่: 2026-09-26") && linked.Contains("วันที่: 2026-09-26")
                        && cultureAfter == "th-TH",
                        $"th-TH region: linked header says \"{Line(linked, "วันที่")}\", " +
                        $"the Mac writer's header says \"{Line(mac, "วันที่")}\" (folder/file use 2026); culture restored={cultureAfter}");
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = previous; }

            // (10) The audio debug capture is visible only for the CEO role, in any case.
            (string? role, bool expectedVisible)[] roles =
            {
                ("ceo", true), ("CEO", true), ("admin", false), ("user", false), (null, false),
            };
            t.Check("debug-capture-ceo-only",
                    roles.All(r => Views.Modes.VoiceModeView.IsDebugCaptureVisible(r.role) == r.expectedVisible),
                    string.Join(" ", roles.Select(r => $"{r.role ?? "(none)"}→{Views.Modes.VoiceModeView.IsDebugCaptureVisible(r.role)}")));
        }

        private static string Line(string text, string prefix)
            => text.Split('\n').FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal))?.Trim() ?? "";
    }
}
