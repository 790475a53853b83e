/*
 * Runs an unattended check of the meeting recorder and logs each step as a pass, fail or skip. It
 * records system audio and, when allowed, the microphone to a WAV while a spoken clip plays
 * through the speakers, and mutes the microphone partway through. It then splits and compresses
 * that file, lists and downloads server history when signed in, runs orphan recovery over planted
 * files, and tests the debug-capture role gate. The optional paid step runs a full meeting session
 * through the voice self-test. The process result is the failure count, so 0 means every check
 * that ran passed.
 */
using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// <c>--meeting-selftest [seconds=7] [paid=1] [marker=mNNNN]</c>: checks the meeting recorder
/// without a user at the screen — audio to disk, in-app mute, the segment split and compression,
/// the server history and downloads, orphan recovery, and the CEO-only debug gate.
/// </summary>
public sealed class VoiceMeetingSupportEntry : ISupportEntry
{
    public string Flag => "--meeting-selftest";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The default marker is "m" plus the clock time, so 14:05:09 gives m140509; it names both
        // the log and the temp folder.
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? $"m{DateTime.Now:HHmmss}";
        var log = new VoiceSelfTestLog(host, "meeting-selftest", marker);
        // Out-of-range values are clamped: seconds=2 becomes 4, seconds=40 becomes 30, and a
        // missing or non-numeric value gives 7.
        var seconds = int.TryParse(VoiceSelfTestLog.Arg(args, "seconds"), out var s) ? Math.Clamp(s, 4, 30) : 7;
        var paid = VoiceSelfTestLog.Arg(args, "paid") == "1";
        // Routes helper output into the host logger, so native helper messages appear beside the
        // self-test lines.
        MacHelper.DefaultLog = host.Logger.Info;

        var mic = MacPermissions.MicrophoneState();
        var screen = MacPermissions.ScreenRecordingState();
        log.Log($"start seconds={seconds} paid={paid} screenRecording={screen} microphone={mic}");

        var signedIn = await log.RestoreSessionAsync();

        // Each marker gets its own temp folder, so a rerun with the same marker reuses and
        // overwrites its files.
        var dir = Path.Combine(Path.GetTempPath(), "tgt-meeting-selftest", marker);
        Directory.CreateDirectory(dir);
        // Rendered to a WAV first, then played through the speakers while recording.
        var speech = await VoiceSelfTestLog.SayToWavAsync(dir, "speech", "This is the meeting recorder test. Both sources are mixed.", rate: 16000);
        // A null clip is logged as a failure but does not stop the run; later steps fall back to
        // the recorded WAV instead.
        log.Check("say-clip", speech != null, speech ?? "say/afconvert failed");
        var wav = Path.Combine(dir, "หน้าจอที่กำลังใช้งาน_selftest.wav");

        var system = MacAudioStream.SystemAudio(sampleRate: 16000, log: host.Logger.Info);
        var recorder = new MacMeetingRecorder(host.Logger.Info);
        // Without microphone permission the recorder runs on system audio only, and the
        // microphone-dependent checks below are relaxed or skipped.
        var granted = mic == MacPermissionState.Granted;
        long micBefore = 0, micMuted = 0;
        try
        {
            await system.StartAsync();
            log.Check("recorder-start", await recorder.StartAsync(wav, system, includeMicrophone: granted) && recorder.IsRecording,
                $"mic={recorder.Microphone is not null} (granted={granted}) system={system.IsRunning} path={wav}");

            var sw = Stopwatch.StartNew();
            // The 700 ms delay lets recording get under way before playback starts, so the clip's
            // start lands in the file.
            var sayTask = speech is null ? Task.CompletedTask : Task.Run(async () => {
                await Task.Delay(700);
                await VoiceSelfTestLog.RunAsync("/usr/bin/afplay", [speech]);
            });
            // Mute starts at seconds-3 but never before 2 s: 7 s gives 4 s, while 4 s gives 2 s.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, seconds - 3)));

            // While muted, the microphone pump must not write any bytes.
            if (recorder.Microphone is { } mike)
            {
                // The 300 ms pause lets frames already in flight be counted before the baseline is
                // read. Over the next 1.5 s, the check expects the byte count not to grow.
                mike.SuppressFrames = true;
                await Task.Delay(300);
                micBefore = recorder.MicBytes;
                await Task.Delay(1500);
                micMuted = recorder.MicBytes;
                mike.SuppressFrames = false;
            }

            // The loop waits for both the full recording time and the end of playback, whichever
            // comes later.
            while (sw.Elapsed < TimeSpan.FromSeconds(seconds) || !sayTask.IsCompleted)
                await Task.Delay(100);
            // A short tail keeps the last buffered audio from being cut off at Stop.
            await Task.Delay(400);

            // The counters are read before Stop so they reflect the live session.
            var micBytes = recorder.MicBytes;
            var sysBytes = recorder.SystemBytes;
            recorder.Stop();
            recorder.Dispose();

            var (valid, dataBytes, header) = VoiceSelfTestLog.ReadWavHeader(wav);
            // The data is taken as 32,000 bytes per second, that is 16,000 two-byte samples per
            // second.
            var written = dataBytes / 32000d;
            log.Check("wav-header", valid, header);
            // For seconds=7, the file must hold at least 5.5 s and no more than the measured wall
            // time plus 1 s.
            log.Check("wav-duration", written >= seconds - 1.5 && written <= sw.Elapsed.TotalSeconds + 1, $"written={written:F1} s wall={sw.Elapsed.TotalSeconds:F1} s");
            log.Check("both-sources", sysBytes > 0 && (!granted || micBytes > 0),
                $"micBytes={micBytes} sysBytes={sysBytes} (the system stream is the realtime session's own, tapped)");
            var peak = VoiceSelfTestLog.MaxFrameRms(wav);
            // The peak must exceed 400 in int16 units, which shows the played clip actually
            // reached the file.
            log.Check("speech-level", peak > 400, $"loudest 50 ms RMS={peak:F0} (int16; the say clip through the speakers)");

            if (granted) log.Check("in-app-mute", micMuted == micBefore, $"mic bytes during 1.5 s of mute: {micMuted - micBefore} (before={micBefore})");
            else log.Skip("in-app-mute", "microphone not granted to this bundle");
        }
        catch (Exception e) { log.Check("recorder", false, $"{e.GetType().Name}: {e.Message}"); }
        finally
        {
            // Cleanup errors are swallowed so one failing release cannot stop the others or mask
            // the earlier result.
            try { recorder.Dispose(); } catch { }
            try { await system.StopAsync(); } catch { }
            system.Dispose();
        }

        // Split the recording into 2 s segments and compress the first one.
        var uploader = new MacMeetingUploader(host.ApiClient, host.Logger.Info);
        if (File.Exists(wav))
        {
            var segDir = Path.Combine(dir, "segments");
            var segments = MacMeetingUploader.SplitWav(wav, 2000, segDir);
            // Total length in milliseconds, at 32 bytes per millisecond.
            var total = VoiceSelfTestLog.ReadWavHeader(wav).DataBytes / 32L;
            // A 7-second recording at 2 s gives 4 segments.
            var expected = (int)Math.Ceiling(total / 2000d);
            var sum = segments.Sum(s => s.DurationMs);
            var headers = segments.All(s => VoiceSelfTestLog.ReadWavHeader(s.Path).Ok);
            // The check requires segment durations to add up to within 2 ms of the total, and the
            // i-th segment to start at i×2000 ms.
            log.Check("split", segments.Count == expected && headers && Math.Abs(sum - total) <= 2
                    && segments.Select((s, i) => s.StartMs == i * 2000L).All(b => b),
                $"segments={segments.Count} expected={expected} sumMs={sum} totalMs={total} headers={(headers ? "ok" : "bad")} (Windows 5-min segments, run at 2 s)");

            var compressed = new List<string>();
            // The first segment is compressed, or the whole WAV when splitting produced none.
            var (bytes, mime) = await uploader.CompressAsync(segments.FirstOrDefault()?.Path ?? wav, compressed);
            // afinfo confirms the output is AAC, and the check also requires it to be smaller than
            // its WAV source.
            var afinfo = await VoiceSelfTestLog.RunAsync("/usr/bin/afinfo", [bytes]);
            var wavBytes = new FileInfo(segments.FirstOrDefault()?.Path ?? wav).Length;
            log.Check("compress", mime == "audio/mp4" && afinfo.Output.Contains("aac", StringComparison.OrdinalIgnoreCase) && new FileInfo(bytes).Length < wavBytes,
                $"mime={mime} bytes={new FileInfo(bytes).Length} (wav {wavBytes}) afinfo=\"{FirstLine(afinfo.Output, "Data format")}\"");
        }

        // Orphan recovery: a recording that already has its .th.txt and an empty WAV are skipped.
        var day = Path.Combine(dir, "orphans", DateTime.Now.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(day);
        // Copies the spoken clip, or the recording if the clip is missing, as a finished recording
        // that already has a transcript.
        File.Copy(speech ?? wav, Path.Combine(day, "done.wav"), overwrite: true);
        File.WriteAllText(Path.ChangeExtension(Path.Combine(day, "done.wav"), ".th.txt"), "already saved");
        // 44 zero bytes: a header-sized file that holds no samples.
        File.WriteAllBytes(Path.Combine(day, "empty.wav"), new byte[44]);

        string? recovered = null;
        if (signedIn)
        {
            // Pages are fetched from the server five at a time and cached inside the test folder.
            var store = new MeetingHistoryStore(async (page, limit) => await host.ApiClient.ListMeetingSessionsAsync(page, limit), pageSize: 5, cacheRoot: Path.Combine(dir, "_server"));
            await store.RefreshAsync();
            var rows = store.Rows.ToList();
            log.Check("history-list", store.TotalCount >= rows.Count && rows.Count <= store.PageSize,
                $"{store.PageInfo} rows={rows.Count} first=\"{rows.FirstOrDefault()?.DateDisplay} {rows.FirstOrDefault()?.TitleDisplay}\" " +
                $"flags={string.Join(",", rows.Select(r => (r.HasAudio ? "A" : "-") + (r.HasTranscript ? "T" : "-") + (r.HasOriginal ? "O" : "-")))}");
            // Paging is tested only when there is a second page; forward then back must land on 2
            // and then 1.
            if (store.TotalPages > 1)
            {
                await store.NextPageAsync();
                var page = store.CurrentPage;
                await store.PrevPageAsync();
                log.Check("history-paging", page == 2 && store.CurrentPage == 1, $"next→{page} prev→{store.CurrentPage} of {store.TotalPages}");
            }
            else log.Skip("history-paging", $"only {store.TotalPages} page");

            // The download test needs a row that has both a Thai transcript and an original
            // transcript.
            var pick = rows.FirstOrDefault(r => r.HasTranscript && r.HasOriginal);
            // The first completed session's id, if any, is bound to a planted recording for the
            // recovery pass.
            recovered = rows.FirstOrDefault(r => r.Status == "completed")?.Id;
            if (pick is not null)
            {
                foreach (var kind in new[] { "th", "original" })
                {
                    var pulled = await MeetingHistoryStore.DownloadArtifactAsync(host.ApiClient, pick, kind);
                    // A missing download yields empty text, which fails the check.
                    var pulledText = pulled is not null && File.Exists(pulled) ? await File.ReadAllTextAsync(pulled) : string.Empty;
                    log.Check("download-" + kind, pulledText.Length > 0, $"{Path.GetFileName(pulled)} {pulledText.Length} chars \"{Clip(pulledText)}\"");
                }
                var withAudio = rows.FirstOrDefault(r => r.HasAudio);
                if (withAudio is not null)
                {
                    var pulled = await MeetingHistoryStore.DownloadArtifactAsync(host.ApiClient, withAudio, "audio");
                    var info = (await VoiceSelfTestLog.RunAsync("/usr/bin/afinfo", [pulled!])).Output;
                    log.Check("download-audio", File.Exists(pulled) && new FileInfo(pulled!).Length > 1000,
                        $"{Path.GetFileName(pulled)} bytes={(File.Exists(pulled) ? new FileInfo(pulled!).Length : 0)} \"{FirstLine(info, "estimated duration")}\"");
                }
                else log.Skip("download-audio", "no row with audio");
            }
            else log.Skip("download", "no meeting with transcripts on this account");

            // A recording bound to the completed session, for the recovery pass below.
            if (recovered is not null)
            {
                var empty = Path.Combine(day, "recovered.wav");
                File.Copy(speech ?? wav, empty, overwrite: true);
                // The sidecar JSON ties the copied recording to the completed session id.
                File.WriteAllText(Path.ChangeExtension(empty, ".session.json"), "{\"sessionId\":\"" + recovered + "\"}");
            }
        }
        else log.Skip("history-list", "signed out — sign in to test the server list / downloads / paid path");

        // Given the orphans folder that contains the dated day folder.
        var n = await uploader.RecoverOrphansAsync(null, Path.GetDirectoryName(day)!);
        var th = Path.Combine(day, "recovered.th.txt");
        // With a bound session, exactly one file must be recovered into a .th.txt and its sidecar
        // removed; otherwise nothing may be recovered.
        if (recovered is not null)
            log.Check("orphan-recovery", n == 1 && File.Exists(th) && !File.Exists(Path.Combine(day, "recovered.session.json")),
                $"recovered={n} saved={File.Exists(th)} (done.wav has .th.txt, empty.wav is 44 bytes → both skipped; nothing uploaded)");
        else log.Check("orphan-recovery-skips", n == 0, $"recovered={n} (done.wav has .th.txt, empty.wav is 44 bytes → skipped)");

        // CEO gate: the debug block is shown for exactly one account type (CEO).
        var gate = new[] { ("ceo", true), ("CEO", true), ("admin", false), ("user", false), ("", false), (null as string, false) };
        // Collects every role whose visibility differs from the expected value; the cases include
        // upper and lower case, empty and null.
        var gateFails = gate.Where(r => VoiceModeView.IsDebugCaptureVisible(r.Item1) != r.Item2).ToList();
        log.Check("debug-capture-visibility", gateFails.Count == 0, $"{string.Join(" ", gate.Select(r => $"{r.Item1 ?? "(none)"}→{VoiceModeView.IsDebugCaptureVisible(r.Item1)}"))} (Windows MainWindow.xaml.cs:2943-2969: CEO only)");

        // Paid: a full meeting session through the voice self-test.
        if (paid && signedIn)
        {
            // The nested run returns its own failure count, so 0 means the paid session passed.
            var create = await new VoiceSupportEntry().RunAsync(host, ["--voice-selftest", "mode=meeting", $"marker={marker}-paid", "overlay=0", "seconds=10"], desktop);
            log.Check("paid-session", create == 0, $"--voice-selftest mode=meeting marker={marker}-paid failures={create} (lines above)");
        }
        else log.Skip("paid-session", !paid ? "paid=1 not given (costs about 1 credit)" : "signed out");

        log.Log($"done pass={log.Passes} fail={log.Failures} skip={log.Skips}");
        // The failure count becomes the exit code.
        return log.Failures;
    }

    /// <summary>First line of <paramref name="text"/> containing <paramref name="contains"/>, trimmed.</summary>
    private static string FirstLine(string text, string contains) =>
        text.Split('\n').FirstOrDefault(l => l.Contains(contains, StringComparison.OrdinalIgnoreCase))?.Trim() ?? "";

    private static string Clip(string text)
    {
        // Line breaks become ⏎ so a transcript excerpt stays on one log line.
        var one = text.Replace("\r", " ").Replace("\n", " ⏎ ");
        // Text longer than 120 characters is cut to 120 plus an ellipsis, so 200 characters become
        // 121.
        return one.Length > 120 ? one[..120] + "…" : one;
    }
}
