using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

// `--video-p6-selftest`: guards the video workspace fixes, against a real clip when
// `clip=` is given.
//
//   • a 0-byte proxy frame must yield no bitmap instead of throwing, and a real frame still loads;
//   • the cut list breaks Thai lines between words without touching the cue text;
//   • the ASR lane stays locked while a job is busy;
//   • เจนเสียง (TTS) is refused while a job runs, also when the job starts under its confirm;
//   • export asks about unfinished translations, and no longer once they are finished;
//   • re-transcribe asks first, and its result can be undone;
//   • a translated batch during a timeline drag defers the list refresh.
//
// Every confirm is answered "no".
public sealed class VideoWorkspaceSupportEntry : ISupportEntry
{
    public string Flag => "--video-p6-selftest";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        var log = host.Logger;
        // Tags every log line of this run so concurrent or repeated runs can be told apart; it
        // also keys the scratch folder name.
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? Guid.NewGuid().ToString("N")[..8];
        var failures = 0;
        void Check(string name, bool? pass, string evidence)
        {
            log.Info($"[mac-video] p6 check {name}: {(pass is null ? "SKIP" : pass.Value ? "PASS" : "FAIL")} {evidence} marker={marker}");
            // Only an explicit false counts; a null pass is a SKIP and leaves the exit code at 0.
            if (pass == false) failures++;
        }
        var clip = VoiceSelfTestLog.Arg(args, "clip");

        // ---- 1. the proxy-frame loader must survive a 0-byte PNG (and still load a real one) ----
        var scratch = Path.Combine(Path.GetTempPath(), $"tgt-video-p6-{marker}");
        Directory.CreateDirectory(scratch);
        log.Info($"[mac-video] p6 self-test start marker={marker} clip={clip ?? "-"}");
        {
            var zero = Path.Combine(scratch, "00001.png");
            // A zero-length file stands in for a proxy frame written but not yet filled; loading
            // it must return null with a reason.
            File.WriteAllBytes(zero, []);
            var good = ScreenReaderWatchSupportEntry.Png(Path.Combine(scratch, "00002.png"), 64, 36, true);
            var fromZero = VideoModeView.TryLoadProxyFrame(zero, out var zeroReason);        // used to throw
            // Only the good frame is disposed; the zero-byte load is expected to return null, so
            // there is nothing to free.
            using var fromGood = VideoModeView.TryLoadProxyFrame(good, out var goodReason);
            Check("cutout-proxy-frame-unreadable", fromZero is null && zeroReason is not null && fromGood is not null && goodReason is null,
                $"0-byte frame → no bitmap, no throw ({zeroReason}); good frame → {fromGood?.PixelSize.Width}x{fromGood?.PixelSize.Height} "
                + "(before: new Bitmap threw on the UI thread from the 33 ms play timer, which ends the app)");
        }

        if (clip is null || !File.Exists(clip))
        {
            Check("view", null, "no clip= given");
            // Without a clip only the proxy-frame check has run, so the exit code reflects that
            // one check; the view check is logged as SKIP and does not count as a failure.
            return failures == 0 ? 0 : 1;
        }

        // ---- 2. the video screen on the real widget tree, against a real clip ---------------
        MainWindow? win = null;
        try
        {
            win = new MainWindow(host) { ProbeMode = true };
            // Single() throws if the window holds zero or several video views, which the catch
            // reports as a crash.
            var video = win.Views.OfType<VideoModeView>().Single();
            ((IShell)win).SelectMode("VideoTranslate");
            // every confirm is answered "no"
            video.SelfTestAnswer = _ => false;

            await video.TestLoadAsync(clip, false);
            Check("load", video.TestSource is not null, $"src={video.TestSource?.Width}x{video.TestSource?.Height} status=\"{video.TestStatus}\"");
            // With no target languages chosen, the later checks act only on the two tracks built
            // below.
            video.TestSetTargets([]);                                       // no target languages chosen

            // synthetic tracks: an English source and a Thai translation, three cues each
            var project = video.TestProject;
            // The loaded project's own tracks are dropped so the later checks see exactly these
            // two tracks with three cues each.
            project.Tracks.Clear();
            var source = new SubtitleTrack { LanguageCode = "en", DisplayName = "อังกฤษ", IsSource = true, Burn = true,
                Cues = Enumerable.Range(0, 3).Select(i => new SubtitleCue { StartSec = i, EndSec = i + 0.8, Text = $"line {i + 1} of the guard clip" }).ToList() };
            var pair = new SubtitleTrack { LanguageCode = "th", DisplayName = "ไทย", Burn = true,
                Cues = Enumerable.Range(0, 3).Select(i => new SubtitleCue { StartSec = i, EndSec = i + 0.8,
                    Text = "ประโยคภาษาไทยที่ค่อนข้างยาวสำหรับทดสอบการตัดบรรทัดระหว่างคำในรายการซับ" }).ToList() };
            project.Tracks.Add(source);
            project.Tracks.Add(pair);
            // The view must rebuild from the swapped tracks before the cue-list check reads them.
            video.TestRefreshTracks();

            var breaks = video.TestCueListThaiBreaks(pair);
            Check("cue-list-thai-breaks", breaks.cards == 3 && breaks.wordBreaks == 3 && breaks.cueTextUntouched,
                $"cards={breaks.cards} with word breaks={breaks.wordBreaks} cue text untouched={breaks.cueTextUntouched} first=\"{breaks.first}\"");

            var busy = video.TestAsrLockedWhileBusy();
            Check("asr-lane-locked-while-busy", busy.AutoWhileBusy && busy.ManualWhileBusy && busy.ManualPlayback is false && busy.ManualUsable,
                $"busy: switch locked={busy.AutoWhileBusy} model locked={busy.ManualWhileBusy}; chip click during the job turned the switch on={busy.ManualPlayback} "
                + "(before: yes); idle again unlocked=" + busy.ManualUsable);

            (int refused, bool asked, bool kept) busyTts = await video.TestTtsRefusedWhileBusyAsync(pair);
            Check("tts-refused-while-busy", busyTts is { refused: 1, asked: false, kept: true },
                $"refused={busyTts.refused} confirm asked={busyTts.asked} running job keeps its หยุด source={busyTts.kept}");

            // a job begins WHILE the เจนเสียง confirm is still open (TTS waits behind a signed-in
            // account) and the stale choice is pressed after it
            if (host.Session.IsAuthenticated)
            {
                (int refused, bool kept) overlap = await video.TestTtsJobStartedUnderConfirmAsync(pair);
                Check("tts-refused-after-confirm", overlap == (1, true),
                    $"a job started while the เจนเสียง confirm was open: TTS refused={overlap.refused}, that job keeps its หยุด source={overlap.kept} "
                    + "(before: SetVideoBusy replaced it — the job could no longer be stopped)");
            }
            else Check("tts-refused-after-confirm", null,
                "signed out — เจนเสียง stops at the login check before its confirm");

            // export asks about an unfinished translation, and not once it is finished
            pair.TranslateProgress = 40;                                    // still translating
            var undoneIdle = video.UnfinishedTranslationPrompts;
            // TranslateProgress is set to 40, so a prompt is expected; the confirm answers "no",
            // so export must be refused.
            var exportAfterDecline = await video.ConfirmUnfinishedTranslationsForTestAsync(new[] { source, pair });
            var askedWhileDeclined = video.UnfinishedTranslationPrompts - undoneIdle;
            pair.TranslateProgress = null;
            // With TranslateProgress null the track counts as finished, so export must go ahead
            // without a new prompt.
            var exportAfterAccept = await video.ConfirmUnfinishedTranslationsForTestAsync(new[] { source, pair });
            // Prompts are counted as deltas from the starting count, so prompts raised before this
            // block do not skew either figure; the second call must add none.
            var askedWhileBusy = video.UnfinishedTranslationPrompts - undoneIdle - askedWhileDeclined;
            Check("export-asks-while-translating", !exportAfterDecline && askedWhileDeclined == 1 && exportAfterAccept && askedWhileBusy == 0,
                $"ไทย 40% translated: asked={askedWhileDeclined} declined → export stopped={!exportAfterDecline}; finished: asked={askedWhileBusy} go={exportAfterAccept}");

            // re-transcribe asks before it replaces the tracks
            video.TestSetLocalAsr(true);
            // The local-ASR flag is set first so re-transcription reaches its confirm rather than
            // stopping for want of an engine.
            var refused = await video.TestRetranscribeDeclinedAsync();
            Check("retranscribe-asks-first", refused is { asked: true, kept: true, busy: false },
                $"clip with 2 tracks → ถอดเสียง + แปล asked={refused.asked} declined → tracks kept={refused.kept} busy={refused.busy} status=\"{refused.status}\" "
                + $"(local ASR ready={video.TestLocalAsrReady})");
            var undo = await video.AutopilotRestoreAsync("hello again from the phase six check");
            // undoDepth must be at least 1, so the re-transcription left an undo step behind.
            Check("retranscribe-undo", undo is { Present: true, Removed: true } && undo.Undo >= 1,
                $"re-transcribed tracks replaced={undo.Present} undo depth={undo.Undo} ⌘Z restored the old tracks={undo.Removed} "
                + "(before: the undo history was reset — hand edits gone)");

            // a translated batch committing during a timeline drag
            var mid = video.TestProject.Tracks.First();
            // Uses the first track of the project at this point, after the re-transcribe steps may
            // have replaced the tracks.
            var win2 = video.TestTimelineDragDefersRefresh(mid);
            Check("timeline-drag-defers-refresh",
                win2 is { Deferred: true, DragEnded: true, RefreshRan: true, CaptureLosses: 1 },
                $"translated batch during a drag deferred={win2.Deferred} (before: rebuilt the captured block); "
                + $"capture lost → drag ended={win2.DragEnded} refresh flushed={win2.RefreshRan} losses={win2.CaptureLosses}");
        }
        catch (Exception e)
        {
            // Any exception in the widget checks is logged as one failed "crashed" check instead
            // of escaping, so the run still reaches cleanup and returns 1.
            Check("crashed", false, e.ToString());
        }
        finally
        {
            // Runs even after a crash so the window's services are released before the process
            // exits.
            win?.ReleaseServices();                  // the views fire-and-forget native engine work; free windows detach HERE, not at process exit
            // Cleanup failures are swallowed so they cannot replace the exit code or hide an
            // earlier exception.
            try { Directory.Delete(scratch, recursive: true); } catch { }
        }

        log.Info($"[mac-video] p6 self-test done failures={failures} marker={marker}");
        return failures == 0 ? 0 : 1;
    }
}
