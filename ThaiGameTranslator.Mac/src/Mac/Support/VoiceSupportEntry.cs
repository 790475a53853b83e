/*
 * Drives one end-to-end run of a realtime voice session and reports each stage as a PASS or FAIL
 * log line, returning the number of failed checks as the exit value. RunAsync parses name=value
 * arguments, restores the signed-in session, and synthesises speech with the system `say` tool. It
 * then starts a MacVoiceSession with event handlers that fill local lists, polls those lists and
 * session properties under fixed time limits, and calls StopAsync. Only then does it evaluate most
 * checks against the Finished summary. Log and Check share the host, the marker and the failure
 * counter set at the top of RunAsync, so they must not be called before it.
 */
using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Launchable self-test of the realtime voice chain on macOS.
///
/// Runs a real <see cref="MacVoiceSession"/> for the signed-in account. Audio comes from the
/// system `say` voice: played on the speaker in <c>mode=audio</c>, or converted to 16 kHz mono
/// PCM and fed as a file in <c>mode=interpreter</c>. <c>mode=meeting</c> checks the meeting
/// recording and its optional upload.
/// </summary>
public sealed class VoiceSupportEntry : ISupportEntry
{
    /// <summary>
    /// The switch string this entry exposes through its Flag property.
    /// </summary>
    public string Flag => "--voice-selftest";

    /// <summary>
    /// Set at the start of RunAsync; Log dereferences it with `!`, so Log and Check are only valid
    /// after that assignment.
    /// </summary>
    private MacAppHost? _host;
    /// <summary>
    /// Incremented by every failed Check and returned as the run's result, so 0 means every check
    /// passed.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Tags every log line and names the temporary speech files, so lines and files from different
    /// runs can be told apart.
    /// </summary>
    private string _marker = "";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        // Without marker=, the marker is the local time as HHmmss, for example "v143005".
        _marker = Arg(args, "marker=") ?? $"v{DateTime.Now:HHmmss}";
        var mode = (Arg(args, "mode=") ?? "audio").ToLowerInvariant();
        // seconds= is clamped to 5..60, so seconds=3 becomes 5 and seconds=90 becomes 60; a
        // missing or non-numeric value gives 12.
        var seconds = int.TryParse(Arg(args, "seconds="), out var parsedSeconds)
            ? Math.Clamp(parsedSeconds, 5, 60)
            : 12;
        // Any value other than "0", including a missing argument, turns these options on.
        var useOverlay = Arg(args, "overlay=") != "0";
        var uploadMeeting = Arg(args, "upload=") != "0";
        // play=0 skips playing the synthesised speech on the speaker.
        var playAudio = Arg(args, "play=") != "0";
        // browser=1 attaches a recording browser link to the live interpreter session.
        var browserLink = Arg(args, "browser=") == "1" || Arg(args, "inbound=") == "1";
        // inbound=1 also feeds synthesised audio into the browser link's inbound handler.
        var inboundLeg = Arg(args, "inbound=") == "1";
        // Routes MacHelper's default log output into the host logger, so native helper messages
        // land in the same log as the check lines.
        MacHelper.DefaultLog = host.Logger.Info;
        Log($"start mode={mode} seconds={seconds} overlay={useOverlay} screenRecording={MacPermissions.ScreenRecordingState()} microphone={MacPermissions.MicrophoneState()}");

        // Without a restored account there is nothing to test, so the run ends with exactly one
        // failure.
        if (!await VoiceSelfTestLog.RestoreSessionAsync(host, Log))
        {
            Check("signed-in", false, "no session — sign in in the app first");
            return _failures;
        }

        // Read only for the before/after credit line logged at the end; a null balance prints as
        // "?".
        var startCredits = await host.TryGetCreditBalanceAsync();

        var workDir = Path.Combine(Path.GetTempPath(), "tgt-voice-selftest");
        Directory.CreateDirectory(workDir);
        var isInterpreterMode = mode == "interpreter";
        var isMeetingMode = mode == "meeting";
        var spokenText = Arg(args, "text=")
                         ?? (isInterpreterMode
                             ? "สวัสดีครับ วันนี้อากาศดีมาก เราไปกินข้าวด้วยกันไหม"
                             : "Hello, this is a test of the realtime voice translation.");
        var speech = Path.Combine(workDir, $"say-{_marker}.aiff");
        // Interpreter mode speaks Thai text with the Kanya voice, since that mode translates Thai
        // to English; the other modes use the default voice for the English sentence.
        var code = isInterpreterMode
            ? await RunAsync("/usr/bin/say", "-v", "Kanya", "-o", speech, spokenText)
            : await RunAsync("/usr/bin/say", "-o", speech, spokenText);
        Check("say-file", code == 0 && File.Exists(speech), $"exit={code} {speech}");

        PcmFileAudioSource? fileSource = null;
        if (isInterpreterMode)
        {
            // afconvert writes 16-bit little-endian PCM at 16 kHz on one channel, the format the
            // file source feeds in place of the microphone.
            var wav = Path.ChangeExtension(speech, ".wav");
            code = await RunAsync(
                "/usr/bin/afconvert", "-f", "WAVE", "-d", "LEI16@16000", "-c", "1", speech, wav);
            Check("thai-pcm", code == 0 && File.Exists(wav), $"afconvert exit={code} {wav}");
            fileSource = new PcmFileAudioSource(wav, 500);
        }

        var overlay = useOverlay ? null : new CountingSpeechSubtitleOverlay();
        // The recording browser link exists only in interpreter mode with browser=1 or inbound=1;
        // the lambda passed below returns null otherwise.
        var link = isInterpreterMode && browserLink ? new RecordingBrowserLink() : null;
        var session = new MacVoiceSession(
            host,
            host.Logger.Info,
            overlay,
            null,
            () => link,
            null,
            null);
        session.UploadMeetingOnStop = uploadMeeting;

        // These locals are filled by the event handlers below, and the polling loops and final
        // checks read them.
        var statuses = new List<string>();
        var meetingStatuses = new List<string>();
        var segments = new List<(VoiceCommittedSegment Segment, long? Latency)>();
        var s2s = 0;
        string? transcriptPath = null;
        VoiceSessionSummary? summary = null;
        session.StatusChanged += t =>
        {
            statuses.Add(t);
            Log($"status \"{t}\"");
        };
        session.AlertRequested += a => Log($"alert \"{a.Title}\" {a.Kind}: {a.Body}");
        session.SegmentCommitted += (seg, latency) => segments.Add((seg, latency));
        // Each speech-to-speech segment is counted for the evidence text and queued for synthesis
        // when a live interpreter TTS exists.
        session.SpeechToSpeechSegmentReady += seg =>
        {
            s2s++;
            session.LiveInterpreterTts?.Queue(seg);
        };
        session.BillingChanged += snap =>
        {
            if (snap is not null)
            {
                Log($"billing session={snap.SessionId} speech={snap.SpeechDetected} credits={snap.CreditsCharged} usable={snap.UsableCredits}");
            }
        };
        session.TranscriptChanged += p =>
        {
            if (p is not null)
            {
                transcriptPath = p;
            }
        };
        session.MeetingPostStatus += t =>
        {
            meetingStatuses.Add(t);
            Log($"meeting \"{t}\"");
        };
        session.Uploader.Status += t =>
        {
            meetingStatuses.Add(t);
            Log($"meeting \"{t}\"");
        };
        session.Finished += sum => summary = sum;

        // Interpreter mode turns Thai speech into English and is the only mode that supplies the
        // file audio source. Meeting and audio modes target Thai and leave AudioFactory null.
        var request = new VoiceSessionRequest
        {
            Kind = isInterpreterMode
                ? VoiceSessionKind.LiveInterpreter
                : (isMeetingMode ? VoiceSessionKind.MeetingRecord : VoiceSessionKind.Audio),
            TitleHint = "หน้าจอที่กำลังใช้งาน",
            OpenFolderOnStop = false,
            AudioFactory = fileSource is null ? null : () => fileSource,
            TargetLanguage = isInterpreterMode ? "en" : "th",
            TargetLanguageDisplay = isInterpreterMode ? "English (en)" : null,
        };
        var started = await session.StartAsync(request);
        Check("start", started, $"running={session.IsRunning} kind={request.Kind} billingSession={session.Billing?.ActiveSessionId ?? "-"}");
        // A failed start skips everything else, because the later checks all depend on a running
        // session.
        if (!started)
        {
            return _failures;
        }
        // Meeting recordings are expected to have no live billing object at all, while the other
        // kinds must open a billing session at start.
        if (isMeetingMode)
        {
            Check(
                "meeting-no-live-billing",
                session.Billing is null,
                "meeting bills server-side at upload (Windows MEETING-BILLING)");
        }
        else
        {
            Check("billing-start", !string.IsNullOrEmpty(session.Billing?.ActiveSessionId), $"session={session.Billing?.ActiveSessionId ?? "-"}");
        }

        // Wait for the WebSocket to connect before sending audio.
        var wait = Stopwatch.StartNew();
        var connectedText = RealtimeSubtitleStatus.ListeningForAudio.ToThaiText();
        // Polls every 100 ms for up to 40 s until both the listening status has been raised and
        // the controller reports the backend WebSocket as its source.
        while (wait.Elapsed < TimeSpan.FromSeconds(40)
               && !(statuses.Contains(connectedText)
                    && session.Controller?.Source == RealtimeSubtitleController.ActiveSource.BackendWebSocket))
        {
            await Task.Delay(100);
        }
        // Null when a file source replaced the microphone, in which case peak stays 0 and the
        // frame count comes from the file source.
        var stream = session.Audio as MacAudioStream;
        var connected = session.Controller?.Source == RealtimeSubtitleController.ActiveSource.BackendWebSocket
                        && statuses.Contains(connectedText);
        Check("ws-and-audio-started", connected, $"source={session.Controller?.Source} connected={statuses.Contains(connectedText)} after {wait.ElapsedMilliseconds} ms audio={session.Audio?.GetType().Name} running={session.Audio?.IsRunning}");

        var paceSw = Stopwatch.StartNew();
        var inboundPump = Task.CompletedTask;
        var inboundPushed = 0;
        // The inbound leg needs interpreter mode, inbound=1 and a browser link, because it pushes
        // audio straight into the link's inbound handler.
        if (isInterpreterMode && inboundLeg && link is not null)
        {
            var inboundWav = await VoiceSelfTestLog.SayToWavAsync(
                workDir, $"inbound-{_marker}", "Good morning everyone, thank you for joining.", null, 16000);
            var inboundPcm = inboundWav is null
                ? Array.Empty<byte>()
                : PcmFileAudioSource.ExtractPcm(File.ReadAllBytes(inboundWav));
            inboundPump = Task.Run(async () =>
            {
                await Task.Delay(1000);
                // Each 1600-byte frame is 800 16-bit samples, 50 ms at 16 kHz. The loop runs 32000
                // bytes past the end, about one second of zero frames. A 3200-byte clip yields 22
                // frames: 2 with speech and 20 of silence.
                for (var off = 0; off < inboundPcm.Length + 32000; off += 1600)
                {
                    var frame = new byte[1600];
                    if (off < inboundPcm.Length)
                    {
                        Array.Copy(inboundPcm, off, frame, 0, Math.Min(1600, inboundPcm.Length - off));
                    }
                    // Only frames the handler accepts by returning true are counted; a null
                    // handler counts nothing.
                    if (link.InboundPcmHandler?.Invoke(frame) == true)
                    {
                        Interlocked.Increment(ref inboundPushed);
                    }
                    await Task.Delay(50);
                }
            });
        }
        // In audio and meeting modes the speech is played twice on the speaker, 800 ms after start
        // and again 1.5 s after the first play ends. The task is stored in inboundPump so the
        // pacing loop waits for it.
        if (!isInterpreterMode && playAudio)
        {
            inboundPump = Task.Run(async () =>
            {
                await Task.Delay(800);
                await RunAsync("/usr/bin/afplay", speech);
                await Task.Delay(1500);
                await RunAsync("/usr/bin/afplay", speech);
            });
        }

        var peak = 0.0;
        // && binds tighter than ||. The loop runs at least `seconds` and continues past it while
        // the background task is unfinished, but not beyond 40 s. With seconds=12 and a 20 s pump
        // it ends near 20 s.
        while (paceSw.Elapsed < TimeSpan.FromSeconds(seconds) || !inboundPump.IsCompleted && paceSw.Elapsed < TimeSpan.FromSeconds(40))
        {
            await Task.Delay(100);
            if (stream is not null)
            {
                peak = Math.Max(peak, stream.Peak);
            }
        }
        // One committed segment through the production chain (wait for it, bounded):
        var wait2 = Stopwatch.StartNew();
        // Waits at most 8 s more for the first committed segment; the check later fails if none
        // arrives.
        while (segments.Count == 0 && wait2.Elapsed < TimeSpan.FromSeconds(8))
        {
            await Task.Delay(100);
        }
        if (isInterpreterMode)
        {
            // When local playback is enabled the wait is for a played clip, otherwise only for a
            // synthesised one. The loop exits at once if the session has no live interpreter TTS.
            var playWhenReady = host.Settings.RealtimeSpeech.LiveInterpreterSpokenAudioEnabled;
            var ttsWait = Stopwatch.StartNew();
            while (ttsWait.Elapsed < TimeSpan.FromSeconds(25)
                   && session.LiveInterpreterTts is { } tts
                   && (playWhenReady ? tts.ClipsPlayed : tts.ClipsSynthesised) == 0)
            {
                await Task.Delay(200);
            }
            if (inboundLeg)
            {
                var inboundTtsWait = Stopwatch.StartNew();
                while (inboundTtsWait.Elapsed < TimeSpan.FromSeconds(25)
                       && session.InboundTts is { ClipsPlayed: 0 })
                {
                    await Task.Delay(200);
                }
            }
        }
        // All of these values are captured before StopAsync, because the inbound-handler check
        // compares the handler's presence while running with its state after stop.
        var synthesisedClips = session.InboundTts?.ClipsSynthesised ?? 0;
        var playedClips = session.InboundTts?.ClipsPlayed ?? 0;
        // Falls back from the microphone stream to the file source, and to -1 when neither exists,
        // which fails the frame check.
        var framesSent = stream?.FramesRead ?? fileSource?.FramesSent ?? -1;
        var overlayPaints = overlay?.PaintCount ?? (session.SpeechOverlay as MacSpeechSubtitleOverlay)?.PaintCount ?? 0;
        var overlayLine = overlay?.LastCurrentLine
                          ?? (session.SpeechOverlay as MacSpeechSubtitleOverlay)?.LastCurrentLine;
        var speechSent = session.Billing?.SpeechDetectedSent ?? false;
        var meetingAudioPath = session.MeetingAudioPath;
        var (echoSynthesised, echoPlayed, echoEngagements, echoSuppressedFrames) = (
            session.LiveInterpreterTts?.ClipsSynthesised ?? 0,
            session.LiveInterpreterTts?.ClipsPlayed ?? 0,
            session.EchoGuardEngagements,
            fileSource?.SuppressedFrames ?? 0L);
        var inboundLegStarted = session.InboundController is not null;
        var whileRunningHandlerSet = link?.InboundPcmHandler is not null;
        await session.StopAsync("selftest");

        // The diagnostic snapshot is published through the Finished event → summary.
        var sumWait = Stopwatch.StartNew();
        // The Finished event may arrive after StopAsync returns, so the summary is awaited for up
        // to 12 s; diag stays null on timeout and the checks that read it fail.
        while (summary is null && sumWait.Elapsed < TimeSpan.FromSeconds(12))
        {
            await Task.Delay(100);
        }
        var diag = summary?.Diagnostic;

        // More than 100 frames of 50 ms means more than 5 s of audio reached the session.
        Check("audio-frames", framesSent > 100, $"frames={framesSent} peak={peak:F3} (50 ms frames, PCM16 16 kHz)");
        // With speech played on the speaker the VAD must have opened at least once. Interpreter
        // mode expects the VAD off, so every captured frame is sent; play=0 in audio or meeting
        // mode runs neither check.
        if (playAudio && !isInterpreterMode)
        {
            Check("vad-opened", diag?.VadEverOpened == true, $"vadEverOpened={diag?.VadEverOpened} captured={diag?.CapturedFrames} sent={diag?.SentFrames}");
        }
        else if (isInterpreterMode)
        {
            Check("vad-off-all-frames-sent", diag is { } d && d.SentFrames == d.CapturedFrames && d.SentFrames > 0,
                $"captured={diag?.CapturedFrames} sent={diag?.SentFrames}");
        }
        Check("ws-connected", diag?.BackendConnected == true, $"backendConnected={diag?.BackendConnected} bridgeReady={diag?.BridgeReady} errors={diag?.BackendErrors} stage={diag?.Stage}");
        // With play=0 in any mode no speech is expected, so the run must end with zero credits and
        // no detected speech. It returns here and skips the translation checks.
        if (!playAudio)
        {
            Check("no-speech-no-charge", summary?.BillingStop?.CreditsCharged == 0 && summary.BillingStop?.SpeechDetected == false,
                $"session={summary?.BillingSessionId ?? "-"} creditsCharged={summary?.BillingStop?.CreditsCharged.ToString() ?? "-"} speech={summary?.BillingStop?.SpeechDetected} stage={diag?.Stage}");
            // The Thai status texts compared here and below are matched by exact string equality
            // with what the session raised.
            Check("idle-billing-card", statuses.Contains("หยุดแปลเสียงแล้ว"), string.Join(" | ", statuses.Distinct()));
            session.Dispose();
            Log($"done failures={_failures}");
            return _failures;
        }

        // On an empty list FirstOrDefault yields a default tuple, so seg is null and translated
        // becomes empty.
        var (seg, latencyMs) = segments.FirstOrDefault();
        var translated = seg?.TranslatedText ?? string.Empty;
        Check("committed-segment", segments.Count > 0, $"count={segments.Count} original=\"{seg?.OriginalText}\" lang={seg?.SourceLanguage}->{seg?.TargetLanguage} latencyMs={latencyMs}");
        if (isInterpreterMode)
        {
            // English output passes with any ASCII letter; Thai output passes with any character
            // in the Thai block U+0E00–U+0E7F.
            Check("english-translation", translated.Any(char.IsAsciiLetter), $"translated=\"{translated}\"");
        }
        else
        {
            Check("thai-translation", translated.Any(c => c is >= '\u0e00' and <= '\u0e7f'), $"translated=\"{translated}\"");
        }
        Check("subtitle-overlay", overlayPaints > 0, $"paints={overlayPaints} lastLine=\"{overlayLine}\" real={useOverlay}");
        if (!isMeetingMode)
        {
            Check("billing-speech-detected", speechSent, $"speechDetectedSent={speechSent}");
            Check("billing-stop", summary?.BillingStop is not null, $"session={summary?.BillingSessionId ?? "-"} creditsCharged={summary?.BillingStop?.CreditsCharged.ToString() ?? "-"} speech={summary?.BillingStop?.SpeechDetected}");
            // The second credit unit is only checked when the run lasts at least 22 s, long enough
            // to pass the 20 s tick described in the evidence text.
            if (isInterpreterMode && seconds >= 22)
            {
                Check("billing-unit-2-by-tick", (summary?.BillingStop is { } st2) && st2.CreditsCharged >= 2,
                    $"creditsCharged={summary?.BillingStop?.CreditsCharged.ToString() ?? "-"} after {seconds} s (unit 1 at start, unit 2 by the 20 s tick)");
            }
        }
        // Needs both a transcript path that exists on disk and a summary reporting at least one
        // transcript segment.
        var transcriptOk = transcriptPath is not null && File.Exists(transcriptPath)
                           && (summary?.TranscriptSegments ?? 0) > 0;
        Check("transcript-file", transcriptOk, $"path={transcriptPath ?? "-"} segments={summary?.TranscriptSegments}");
        Check("status-texts", statuses.Contains("กำลังเชื่อมต่อระบบแปลเสียง...")
                              && statuses.Contains("หยุดแปลเสียงแล้ว"), string.Join(" | ", statuses.Distinct()));
        if (isInterpreterMode)
        {
            Check("tts-synthesised", echoSynthesised > 0,
                $"speechToSpeechSegments={s2s} synthesised={echoSynthesised}");
            var spokenLocal = host.Settings.RealtimeSpeech.LiveInterpreterSpokenAudioEnabled;
            Check("tts-played", !spokenLocal || echoPlayed > 0,
                $"played={echoPlayed} localPlayback={spokenLocal}");
            // The echo guard only has to engage when the spoken answer is played locally.
            Check("echo-guard", !spokenLocal || (echoEngagements > 0 && echoSuppressedFrames > 0),
                $"engagements={echoEngagements} micFramesSuppressed={echoSuppressedFrames} (~{echoSuppressedFrames * 50} ms of TTS)");
            if (link is not null)
            {
                var states = string.Join(",", link.States.Select(st => $"{(st.Enabled ? "on" : "off")}:{st.TargetLanguage}/{st.VoiceGender}"));
                // Expects at least two state pushes: the first enabled with English as target and
                // the last disabled.
                Check("browser-state", link.States.Count >= 2 && link.States[0].Enabled && link.States[0].TargetLanguage == "en" && !link.States[^1].Enabled,
                    $"states={states}");
                // Every synthesised clip must have been forwarded to the browser link, so the two
                // counts must be equal and non-zero.
                Check("browser-audio", link.Clips.Count > 0 && link.Clips.Count == echoSynthesised,
                    $"clips={link.Clips.Count} synthesised={echoSynthesised} first=\"{link.Clips.FirstOrDefault().TranslatedText}\" mime={link.Clips.FirstOrDefault().Mime}");
                // The handler must have been set while running and cleared by StopAsync.
                Check("inbound-handler", whileRunningHandlerSet && inboundLegStarted && link.InboundPcmHandler is null,
                    $"whileRunning={whileRunningHandlerSet} inboundLeg={inboundLegStarted} afterStop={(link.InboundPcmHandler is null ? "cleared" : "still set")}");
                if (inboundLeg)
                {
                    Check("inbound-accepted", inboundPushed > 0, $"framesAccepted={inboundPushed}");
                    Check("inbound-thai-tts", synthesisedClips > 0 && playedClips > 0,
                        $"synthesised={synthesisedClips} played={playedClips}");
                }
            }
        }
        if (isMeetingMode)
        {
            // A missing file gives length 0. The 32_044 threshold is a 44-byte header plus 32000
            // bytes, one second of 16 kHz mono 16-bit audio, so 96_044 bytes logs as "~3.0 s".
            var el = meetingAudioPath is not null && File.Exists(meetingAudioPath)
                ? new FileInfo(meetingAudioPath).Length : 0;
            Check("meeting-wav", el > 32_044, $"path={meetingAudioPath ?? "-"} bytes={el} (~{(el - 44) / 32000.0:F1} s)");
            if (uploadMeeting && session.LastMeetingUpload is { } meetingUpload)
            {
                // Bounded wait for the upload to finish.
                var uploadWatch = Stopwatch.StartNew();
                // WhenAny returns the first task to finish without rethrowing the upload's
                // exception, so a slow or failed upload shows up as a FAIL instead of an
                // exception.
                await Task.WhenAny(meetingUpload, Task.Delay(TimeSpan.FromMinutes(6)));
                // The saved transcript is expected beside the recording, sharing its name with a
                // .th.txt extension.
                var transcriptCandidate = meetingAudioPath is null
                    ? null : Path.ChangeExtension(meetingAudioPath, ".th.txt");
                Check(
                    "meeting-upload",
                    meetingUpload.IsCompleted
                    && meetingStatuses.Any(t => t.StartsWith("บันทึกการประชุมเสร็จสิ้น", StringComparison.Ordinal)),
                    $"after {uploadWatch.Elapsed.TotalSeconds:F0} s last=\"{meetingStatuses.LastOrDefault()}\"");
                Check(
                    "meeting-transcript-saved",
                    transcriptCandidate is not null && File.Exists(transcriptCandidate),
                    $"{transcriptCandidate} {(transcriptCandidate is not null && File.Exists(transcriptCandidate) ? File.ReadAllText(transcriptCandidate).Replace("\r\n", " ⏎ ") : "")}");
            }
            else if (!uploadMeeting && meetingAudioPath is not null)
            {
                // upload=0: remove the recording and its side files so nothing is left behind
                // for a later recovery upload.
                string[] junk = [meetingAudioPath, Path.ChangeExtension(meetingAudioPath, ".txt"),
                    Path.ChangeExtension(meetingAudioPath, ".session.json")];
                // A file that cannot be deleted is logged and skipped; cleanup failures do not
                // count as check failures.
                foreach (var p in junk)
                {
                    try
                    {
                        if (File.Exists(p))
                        {
                            File.Delete(p);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"cleanup {p} failed: {ex.Message}");
                    }
                }
                Log($"cleanup upload=0: removed {Path.GetFileName(meetingAudioPath)} and its transcript (no orphan left for recovery)");
            }
        }

        // Logged for comparison only; no check depends on the credit difference.
        var endCredits = await host.TryGetCreditBalanceAsync();
        Log($"credits before={startCredits?.ToString() ?? "?"} after={endCredits?.ToString() ?? "?"}");
        session.Dispose();
        Log($"done failures={_failures}");
        return _failures;
    }

    /// <summary>
    /// Every line carries the same prefix and the run's marker, so a single run can be filtered out
    /// of the shared log.
    /// </summary>
    private void Log(string line) => _host!.Logger.Info($"[mac-voice] selftest {_marker} {line}");

    private void Check(string name, bool ok, string evidence)
    {
        if (!ok)
        {
            _failures++;
        }
        Log($"{(ok ? "PASS" : "FAIL")} {name}: {evidence}");
    }

    private static string? Arg(string[] args, string prefix)
    {
        var match = args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        // Matching is case-insensitive and the first argument with the prefix wins; "mode=" alone
        // returns an empty string, which selects the audio kind.
        return match is null ? null : match[prefix.Length..];
    }

    /// <summary>
    /// Starts the tool directly without a shell, passing each argument separately so text with
    /// spaces needs no quoting, and returns its exit code.
    /// </summary>
    private static async Task<int> RunAsync(string file, params string[] arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false };
            foreach (var a in arguments)
            {
                psi.ArgumentList.Add(a);
            }
            using var process = Process.Start(psi)!;
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch
        {
            // Any failure to start or wait on the process, such as a missing tool, yields -1,
            // which the caller's checks treat as failure.
            return -1;
        }
    }
}
