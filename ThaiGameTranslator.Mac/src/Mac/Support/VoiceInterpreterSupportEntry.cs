using System.Diagnostics;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// <c>--interpreter-selftest [marker=..] [paid=1] [inbound=1]</c> — live-interpreter checks.
///
/// Free, always:
/// <list type="bullet">
/// <item>The picker's language list built by <see cref="LiveInterpreterLanguage.FromDtos"/>: duplicate
/// codes are dropped, rows carry display name and flag, and search finds a language by Thai name,
/// English name or code (<c>"ญี่"</c> → Japanese, <c>"eng"</c> → English).</item>
/// <item>The incoming translation is synthesised and played, or only synthesised when local playback
/// is off; the microphone pass-through is taken for the playback and released after, and a subtitle
/// that leaves mid-clip stops the playback.</item>
/// <item>The text rule: only text in the target language is spoken.</item>
/// <item>An invalid <c>RealtimeSpeechBackendUrl</c> is refused at preflight with a specific alert.</item>
/// </list>
///
/// <c>paid=1</c> (spends a credit): one backend speech synthesis and one paid interpreter session
/// (overlay off, browser output on); <c>inbound=1</c> is passed on to that session.
/// </summary>
public sealed class VoiceInterpreterSupportEntry : ISupportEntry
{
    public string Flag => "--interpreter-selftest";

    public async Task<int> RunAsync(
        MacAppHost host, string[] args, Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Without a marker argument the time of day is used, so repeated runs get separate temp
        // folders and log tags.
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? "i" + DateTime.Now.ToString("HHmmss");
        var log = new VoiceSelfTestLog(host, "interpreter-selftest", marker);
        var paid = VoiceSelfTestLog.Arg(args, "paid") == "1";
        var inbound = VoiceSelfTestLog.Arg(args, "inbound") == "1";
        MacHelper.DefaultLog = host.Logger.Info;
        log.Log($"start paid={paid} inbound={inbound} microphone={MacPermissions.MicrophoneState()} " +
            $"localPlayback={host.Settings.RealtimeSpeech.LiveInterpreterSpokenAudioEnabled}");

        var signedIn = await log.RestoreSessionAsync();
        // Each run writes its clip under a folder named by the marker, so runs with different
        // markers do not overwrite each other's audio.
        var dir = Path.Combine(Path.GetTempPath(), "tgt-interpreter-selftest", marker);
        Directory.CreateDirectory(dir);

        // === picker language list (LiveInterpreterLanguage.FromDtos) ===========================
        var languages = LiveInterpreterLanguage.FromDtos(
        [
            ("ja", "Japanese", "ญี่ปุ่น"),
            ("en", "English", "อังกฤษ"),
            ("EN", "English", "อังกฤษ"),      // duplicate code → ignored
            ("xx", "Klingon", null),          // no Thai name → English stands in
        ]);
        var en = languages.FirstOrDefault(language => language.Code == "en");
        var xx = languages.FirstOrDefault(language => language.Code == "xx");
        log.Check("language-rows",
            languages.Count == 3 &&
            en?.DisplayName == "อังกฤษ (English)" && en.FlagEmoji == "🇺🇸" &&
            xx?.DisplayName == "Klingon (xx)" && xx.FlagEmoji == "",
            string.Join(" | ", languages.Select(language => $"{language.FlagEmoji}{language.DisplayName}/{language.Code}")));
        log.Check("language-search",
            languages.Where(language => language.SearchText.Contains("ญี่")).Select(language => language.Code).SequenceEqual(["ja"]) &&
            languages.Where(language => language.SearchText.Contains("eng")).Select(language => language.Code).SequenceEqual(["en"]),
            "\"ญี่\" → ja, \"eng\" → en (Thai name / English name / code, like Windows)");

        if (signedIn)
        {
            try
            {
                SonioxOptionsResponse options;
                try
                {
                    options = await host.ApiClient.GetSonioxOptionsAsync();
                }
                catch (Exception ex) when (ex.Message.Contains("NO_TOKEN"))
                {
                    // Another app instance may be rewriting the keychain entry at this instant.
                    // Exactly one retry, after 1.5 s.
                    log.Log("server-languages: NO_TOKEN (keychain being rewritten by another instance) — one retry in 1.5 s");
                    await Task.Delay(1500);
                    // A second NO_TOKEN or any other error here is not caught by the filter and
                    // lands in the outer catch as a failed server-languages check.
                    options = await host.ApiClient.GetSonioxOptionsAsync();
                }
                var served = LiveInterpreterLanguage.FromDtos(
                    options.Languages.Select(l => (l.Code, l.Name, l.ThaiName)));
                var servedEn = served.FirstOrDefault(l => l.Code == "en");
                // More than ten served languages including en is taken as a sign the real list
                // loaded rather than a short fallback.
                log.Check("server-languages", served.Count > 10 && servedEn is not null,
                    $"count={served.Count} en=\"{servedEn?.FlagEmoji}{servedEn?.DisplayName}\" " +
                    $"first=\"{served.FirstOrDefault()?.DisplayName}\" defaults={options.Defaults?.Language}/{options.Defaults?.VoiceGender}");
            }
            catch (Exception ex) { log.Check("server-languages", false, ex.Message); }
        }
        else
        {
            log.Skip("server-languages", "signed out — the picker shows \"เข้าสู่ระบบเพื่อโหลดรายการภาษาที่ระบบรองรับ\"");
        }

        // === inbound subtitle TTS ================================================================
        var clip = await VoiceSelfTestLog.SayToWavAsync(dir, "clip", "Nice to meet you. The weather is great today.", null, 24000);
        log.Check("clip", clip is not null, clip ?? "say/afconvert failed");
        if (clip is not null)
        {
            var wavBytes = await File.ReadAllBytesAsync(clip);
            var pcm = PcmFileAudioSource.ExtractPcm(wavBytes);
            // ExtractPcm gives raw 16-bit mono samples at 24 kHz, so 48 bytes make one
            // millisecond; a 96,000-byte clip is 2,000 ms.
            var clipMs = pcm.Length / 48.0;     // 24 kHz mono 16-bit
            await RunTtsCaseAsync(log, host, "tts-wav", wavBytes, "audio/wav", clipMs, playLocally: true);
            await RunTtsCaseAsync(log, host, "tts-pcm", pcm, "audio/pcm;rate=24000", clipMs, playLocally: true);
            await RunTtsCaseAsync(log, host, "tts-local-off", wavBytes, "audio/wav", clipMs, playLocally: false);
            // The subtitle disappears mid-clip → the playback is stopped.
            await RunTtsCaseAsync(log, host, "tts-stop-mid-clip", wavBytes, "audio/wav", clipMs, playLocally: true, stopAfterMs: 700);
        }

        // === inbound text rule: only text in the target language is spoken ======================
        {
            var spoken = new List<SonioxTtsRequest>();
            // The fake synthesiser returns empty audio, so only the requests are observed and
            // nothing is played; requests are added under a lock because the callback can run off
            // this thread.
            var inboundTts = new MacLiveInterpreterTts(null, host.Logger.Info, () => false,
                (req, _) => { lock (spoken) spoken.Add(req); return Task.FromResult(FakeResponse([], "audio/wav")); },
                true);
            inboundTts.Start("th", "female");
            // With target language th, an English original and an empty translation yields no
            // request at all, which makes the expected count two rather than three.
            inboundTts.Queue(Seg("hello", ""));                        // no Thai text → nothing
            inboundTts.Queue(Seg("สวัสดีครับ", ""));                        // untranslated → the original
            inboundTts.Queue(Seg("good morning", "สวัสดีตอนเช้า"));       // translated → the translation
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 3000 && spoken.Count < 2) await Task.Delay(50);
            await Task.Delay(200);                                    // a stray third request would show up here
            inboundTts.Stop();
            log.Check("inbound-text-rule",
                spoken.Count == 2 && spoken[0].Text == "สวัสดีครับ" && spoken[1].Text == "สวัสดีตอนเช้า" &&
                spoken.All(r => r.Language == "th"),
                $"spoken=[{string.Join(" | ", spoken.Select(r => $"{r.Language}:{r.Text}"))}] " +
                "(empty-byte clips are not played)");
        }

        // === preflight: an invalid backend URL fails the start ==================================
        {
            var rs = host.Settings.RealtimeSpeech;
            var saved = rs.RealtimeSpeechBackendUrl;
            var alerts = new List<VoiceAlert>();
            var statuses = new List<string>();
            var probe = new MacVoiceSession(host, host.Logger.Info, new CountingSpeechSubtitleOverlay());
            probe.AlertRequested += alerts.Add;
            probe.StatusChanged += status => statuses.Add(status);
            bool started;
            try
            {
                // The setting is shared host state; the finally block puts the previous value back
                // even if StartAsync throws, so later checks and the real app see the original
                // URL.
                rs.RealtimeSpeechBackendUrl = "not a url";
                started = await probe.StartAsync(new VoiceSessionRequest
                {
                    Kind = VoiceSessionKind.LiveInterpreter,
                    OpenFolderOnStop = false,
                });
            }
            finally { rs.RealtimeSpeechBackendUrl = saved; }
            log.Check("preflight-backend-url",
                !started && !probe.IsRunning && probe.Billing is null &&
                    alerts.Any(a => a.Body == "ระบบแปลเสียงยังไม่พร้อมใช้งาน กรุณาติดต่อผู้ดูแลระบบ"),
                $"started={started} alert=\"{alerts.FirstOrDefault()?.Body}\" status=\"{statuses.LastOrDefault()}\" " +
                $"(setting restored={rs.RealtimeSpeechBackendUrl == saved})");
            // Disposed after the check so the probe's handlers and any resources it holds are
            // released before the paid session starts.
            probe.Dispose();
        }

        // Without both paid=1 and a restored sign-in the paid checks are skipped, not failed, and
        // the exit code is the failure count so far.
        if (!paid || !signedIn)
        {
            log.Skip("backend-tts", paid ? "signed out" : "paid=1 not given");
            log.Skip("paid-session", paid ? "signed out" : "paid=1 not given (costs about 1 credit)");
            log.Log($"done pass={log.Passes} fail={log.Failures} skip={log.Skips}");
            // The process exit code is the number of failed checks; zero means every run check
            // passed or was skipped.
            return log.Failures;
        }

        // === the backend's own TTS response =====================================================
        try
        {
            var watch = Stopwatch.StartNew();
            var response = await host.ApiClient.SynthesizeSonioxTtsAsync(new SonioxTtsRequest("Hello.", "en", "female"));
            var pcm = Convert.FromBase64String(response.AudioBase64);
            // The playback check always plays locally so the real backend audio goes through the
            // same PlayAsync path as the interpreter.
            var tts = new MacLiveInterpreterTts(host.ApiClient, host.Logger.Info, () => true);
            await tts.PlayAsync(pcm, response.Mime, CancellationToken.None);
            // More than 1,000 bytes is taken as evidence of real audio rather than an empty or
            // error body.
            log.Check("backend-tts", pcm.Length > 1000,
                $"mime={response.Mime} voice={response.Voice} source={response.Source} bytes={pcm.Length} " +
                $"chars={response.Chars} total={watch.ElapsedMilliseconds} ms (played)");
        }
        catch (Exception ex) { log.Check("backend-tts", false, ex.Message); }

        // === the full paid interpreter session: overlay off, browser output on ==================
        var result = await new VoiceSupportEntry().RunAsync(host,
        [
            "--voice-selftest", "mode=interpreter", "marker=" + marker + "-paid",
            "overlay=0", "browser=1", inbound ? "inbound=1" : "inbound=0",
        ], desktop);
        log.Check("paid-session", result == 0, $"--voice-selftest mode=interpreter browser=1 marker={marker}-paid failures={result} (lines above)");

        log.Log($"done pass={log.Passes} fail={log.Failures} skip={log.Skips}");
        return log.Failures;
    }

    /// <summary>
    /// One clip through the real queue path (<see cref="MacLiveInterpreterTts.Queue"/>), with the
    /// backend response injected.
    /// </summary>
    private static async Task RunTtsCaseAsync(
        VoiceSelfTestLog t, MacAppHost host, string name, byte[] audio, string mime,
        double clipMs, bool playLocally, int? stopAfterMs = null)
    {
        var events = new List<string>();
        var clipReady = 0;
        // A null API client with an injected synthesiser keeps this case free and offline; the
        // playLocally flag is read through the callback as the local-playback setting.
        var tts = new MacLiveInterpreterTts(null, host.Logger.Info, () => playLocally,
            (_, _) => Task.FromResult(FakeResponse(audio, mime)));
        var watch = new Stopwatch();
        tts.Passthrough += (playing, reason) => { lock (events) events.Add($"{(playing ? "mic-off" : "mic-on")}@{watch.ElapsedMilliseconds}ms/{reason}"); };
        tts.ClipReady += (_, _) => Interlocked.Increment(ref clipReady);
        tts.Start("en", "female");
        // The stopwatch starts just before queueing, so event timestamps and waited measure from
        // the moment the clip was requested.
        watch.Start();
        tts.Queue(Seg("สวัสดี", "Nice to meet you."));
        // StopPlayback is called while the clip should still be playing, so the stopped counter,
        // not the played one, is expected to rise.
        if (stopAfterMs is { } cut) { await Task.Delay(cut); tts.StopPlayback(); }
        var limit = Stopwatch.StartNew();
        // The loop ends on the first sign of completion for the mode under test, or after 15 s; in
        // local mode a mic-on event also ends it, so a stop that releases the pass-through before
        // the counters move is not waited out.
        while (limit.Elapsed < TimeSpan.FromSeconds(15) && (playLocally
            ? tts.ClipsPlayed + tts.ClipsStopped == 0 && !HasMicOn(events)
            : tts.ClipsSynthesised == 0)) await Task.Delay(50);
        // The extra 150 ms lets a late second clip or event arrive before the counters are read,
        // so a duplicate is counted rather than missed.
        await Task.Delay(150);                       // nothing more must come back afterwards
        var waited = watch.ElapsedMilliseconds;
        var played = tts.ClipsPlayed;
        var stopped = tts.ClipsStopped;
        var synthesised = tts.ClipsSynthesised;
        tts.Stop();
        string[] playback;
        lock (events) playback = events.Where(e => e.EndsWith("/tts-playback")).ToArray();
        // Only pass-through events tagged tts-playback count, and the first two must be take then
        // release; a release without a prior take, or the reverse order, fails every playing case.
        var micOffFirst = playback.Length >= 2 && playback[0].StartsWith("mic-off") && playback[1].StartsWith("mic-on");
        var detail = $"synthesised={synthesised} played={played} stopped={stopped} clipReady={clipReady} " +
                     $"clip={clipMs:F0} ms waited={waited} ms events=[{string.Join(", ", playback)}]";
        bool pass;
        if (stopAfterMs is not null)
            // Cut mid-clip: the request did come back, nothing played, the pass-through was still
            // taken and released, well before the clip would have ended.
            pass = synthesised == 1 && played == 0 && stopped == 1 && micOffFirst && waited < clipMs - 300;
        else if (playLocally)
            // The translation played on this Mac's speaker, so the microphone was only taken for the
            // playback slice and put back after.
            pass = synthesised == 1 && played == 1 && stopped == 0 && clipReady == 1 && micOffFirst &&
                   waited >= clipMs * 0.8;
        else
            // Not played locally: synthesised, no pass-through at all.
            pass = synthesised == 1 && played == 0 && clipReady == 1 && playback.Length == 0;
        t.Check(name, pass, detail);
    }

    private static bool HasMicOn(List<string> events)
    {
        // Read under the same lock the Passthrough handler writes under, since events can be added
        // from another thread.
        lock (events) return events.Any(e => e.StartsWith("mic-on"));
    }

    private static SonioxTtsResponse FakeResponse(byte[] audio, string mime) => new(
        Ok: true,
        AudioBase64: Convert.ToBase64String(audio),
        Mime: mime,
        Source: "selftest",
        Language: "en",
        Voice: "selftest-voice",
        VoiceGender: "female",
        Chars: 17);

    /// <summary>
    /// Every test segment runs from th to en; only the original and translated text vary between
    /// cases.
    /// </summary>
    private static VoiceCommittedSegment Seg(string original, string translated) =>
        new(DateTime.Now, TimeSpan.Zero, TimeSpan.FromSeconds(1), "th", "en", original, translated, true, "selftest");
}
