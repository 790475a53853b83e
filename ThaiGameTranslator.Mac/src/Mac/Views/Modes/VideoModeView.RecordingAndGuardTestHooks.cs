/*
 * Test hooks on the video mode view call its handlers and private helpers directly, then return
 * tuples or PASS/FAIL/SKIP strings built from the state those calls leave behind. Most of them
 * read fields such as _videoProject, _trackTranslations, _videoBusy and TestStatus right after a
 * handler runs, so they rely on that handler having updated the state by then. The voice-preview
 * and live-style checks swap out view state and put it back afterwards. The recording, drop and
 * paid-work guard checks leave their edits in the project, behind an undo snapshot where they push
 * one.
 */
using System.Text.Json;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Video;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Needs both a project and a loaded source, and uses the selected edit track or else the
    /// spoken track. The start is clamped into the clip, and the end is two seconds later but
    /// capped at the duration. For example, atSec 50 on a 30 s clip gives a start of 29.8 and an
    /// end of 30. The voice path is attached after insertion, and transcription is awaited before
    /// the cue is returned.
    /// </summary>
    internal async Task<SubtitleCue?> TestRecordNewCueFromFileAsync(double atSec, string wavPath)
    {
        if (_videoProject is null || _videoSource is null)
            return null;
        var track = SelectedEditTrack() ?? EnsureSpokenTrack();
        if (track is null)
            return null;
        // The undo snapshot is taken before the cue is inserted, so undo removes the test cue.
        PushVideoUndo();
        // Math.Max keeps the upper bound at zero or above for clips shorter than 0.2 s, because
        // Math.Clamp throws when min exceeds max.
        var start = Math.Clamp(atSec, 0, Math.Max(0, _videoSource.DurationSec - 0.2));
        var cue = new SubtitleCue
        {
            StartSec = start,
            EndSec = Math.Min(_videoSource.DurationSec, start + 2),
            Text = string.Empty
        };
        var index = SubtitleEditor.InsertInOrder(track.Cues, cue);
        RefreshVideoCueGrid(index, false);
        cue.VoiceAudioPath = wavPath;
        cue.VoiceSource = "rec";
        _voiceRecordWatch = null;
        await TranscribeRecordedVoiceAsync(wavPath, true, cue);
        return cue;
    }

    /// <summary>
    /// Simulates a file drag onto the first ancestor of over (or of the aspect pill) that allows
    /// drops. It raises DragOver and then Drop on that element. Target is "-" when the path cannot
    /// be resolved to a storage file, and "none" when no ancestor accepts drops.
    /// </summary>
    internal async Task<(bool GlowOver, bool GlowAfter, string? VideoPath, string Target, bool StageHadClip)> TestDropFileAsync(
        string path, Control? over = null)
    {
        var file = await StorageProvider.TryGetFileFromPathAsync(new Uri(path));
        if (file is null)
            return (false, false, null, "-", false);
        over ??= VideoAspect916Pill;
        var target = over.GetSelfAndVisualAncestors()
            .OfType<Interactive>()
            .FirstOrDefault(v => DragDrop.GetAllowDrop(v));
        var targetName = (target as Control)?.Name ?? target?.GetType().Name ?? "none";
        // This is read before the drop: a hidden drop hint means a clip was already on the stage.
        var stageHadClip = !VideoDropHint.IsVisible;
        if (target is null)
            return (false, false, _videoPath, targetName, stageHadClip);

        var data = new DataObject();
        data.Set(DataFormats.Files, new List<IStorageItem> { file });
        var dragOver = new DragEventArgs(DragDrop.DragOverEvent, data, target, new Point(20, 20), KeyModifiers.None);
        target.RaiseEvent(dragOver);
        // The glow only counts if the DragOver handler also accepted the drag as a Copy.
        var glowOver = VideoDropZoneGlow.IsEffectivelyVisible && dragOver.DragEffects == DragDropEffects.Copy;
        var drop = new DragEventArgs(DragDrop.DropEvent, data, target, new Point(20, 20), KeyModifiers.None);
        target.RaiseEvent(drop);
        var glowAfter = VideoDropZoneGlow.IsVisible;
        // A fixed settle delay runs first, then the loop polls _videoBusy for at most 400 × 50 ms,
        // which is about 20 s, before the loaded path is reported.
        await Task.Delay(300);
        for (var i = 0; i < 400 && _videoBusy; i++)
            await Task.Delay(50);
        return (glowOver, glowAfter, _videoPath, targetName, stageHadClip);
    }

    private void VideoFxClear_ClickForTest() =>
        VideoFxClearCue_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Polls every 200 ms while a proxy job is registered or until the timeout passes. It then
    /// returns _playerReady either way, so a timeout shows up only as false.
    /// </summary>
    internal async Task<bool> TestWaitPlaybackProxyAsync(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (_proxyCts != null && DateTime.UtcNow < until)
            await Task.Delay(200);
        await Task.Delay(100);
        return _playerReady;
    }

    /// <summary>
    /// Each check fakes a running translation by putting a token source in _trackTranslations, then
    /// confirms that undo, redo and a rebuild from segments cancel or clear it.
    /// </summary>
    internal async Task<List<(string Name, bool Pass, string Detail)>> TestPaidWorkGuardsAsync()
    {
        var results = new List<(string Name, bool Pass, string Detail)>();
        var project = _videoProject;
        var source = VideoSourceTrack();
        if (project is null || source is null)
        {
            results.Add(("discarded-track-guards", false, "no project/source track"));
            return results;
        }

        // The target language always differs from the source: "ja" for an English source and "en"
        // for any other.
        var lang = source.LanguageCode == "en" ? "ja" : "en";
        PushVideoUndo();
        var lines = source.Cues.Select(c => SubtitleEditor.JoinManualLines(c.Text)).ToList();
        var track = SubtitleCueBuilder.BuildTranslatedTrack(source, lines, lang, VideoLangName(lang));
        track.Burn = true;
        project.Tracks.Add(track);
        PopulateVideoEditTracks(false);
        // This index is kept so redo can be checked to put the track back in the same slot.
        var indexBefore = project.Tracks.IndexOf(track);

        var firstCts = new CancellationTokenSource();
        _trackTranslations[track] = firstCts;
        var firstToken = firstCts.Token;
        // Undo is expected to do three things: cancel the registered token, remove the track and
        // drop its registry entry.
        VideoUndoButton_Click(this, new RoutedEventArgs());
        var cancelled = firstToken.IsCancellationRequested;
        var removed = !project.Tracks.Contains(track);
        var cleared = !_trackTranslations.ContainsKey(track);
        results.Add(("undo-cancels-translation", cancelled && removed && cleared,
            $"lang={lang} cancelled={cancelled} track_removed={removed} registry_cleared={cleared} status=\"{TestStatus}\""));

        // Redo should restore the track at its old index and set a status that starts with the
        // fixed prefix checked below.
        VideoRedoButton_Click(this, new RoutedEventArgs());
        var indexAfter = project.Tracks.IndexOf(track);
        var status = TestStatus;
        results.Add(("redo-restores-position",
            indexAfter == indexBefore && status.StartsWith("คืนซับ", StringComparison.Ordinal),
            $"index_before={indexBefore} index_after_redo={indexAfter} status=\"{status}\""));

        var secondCts = new CancellationTokenSource();
        _trackTranslations[track] = secondCts;
        var secondToken = secondCts.Token;
        // Rebuilding tracks from one segment acts as a retranscribe. It must cancel every
        // translation, empty the registry and discard the translated track.
        await BuildTracksFromSegmentsAsync(
            new MeetingSegment[] { new MeetingSegment(0, 0.2, 1.8, "hello again from the guard test", null) },
            false, CancellationToken.None, null);
        results.Add(("retranscribe-cancels-translations",
            secondToken.IsCancellationRequested && _trackTranslations.Count == 0 && !project.Tracks.Contains(track),
            $"cancelled={secondToken.IsCancellationRequested} running_after={_trackTranslations.Count} old_track_kept={project.Tracks.Contains(track)} tracks={project.Tracks.Count}"));
        return results;
    }

    internal async Task<List<(string Name, bool Pass, string Detail)>> TestCommandsAsync()
    {
        var results = new List<(string Name, bool Pass, string Detail)>();
        // Shell commands are tuples, with the id in Item1 and the title in Item2. A missing
        // "video.start" yields a default tuple, so start is null.
        var ids = _ctx.Shell.Commands.Select(c => c.Item1).ToHashSet();
        var start = _ctx.Shell.Commands.FirstOrDefault(c => c.Item1 == "video.start").Item2;
        var paletteStart = PaletteCommands
            .FirstOrDefault(c => c.Title.StartsWith("เริ่ม", StringComparison.Ordinal))?.Title;

        var idleBefore = IsRunning(ModeTag);
        // Entering busy state is expected to create _videoCts, which is captured as the job. The
        // check passes only if the toggle command runs while busy without cancelling that job or
        // replacing it.
        SetVideoBusy(true);
        var job = _videoCts;
        var runningWhileBusy = IsRunning(ModeTag);
        var toggled = await _ctx.Shell.RunCommandAsync("video.toggle-start-stop");
        var cancelledJob = job!.IsCancellationRequested;
        var stillBusy = _videoBusy && ReferenceEquals(job, _videoCts);
        // Busy state is reset so the run state can be checked as idle again.
        SetVideoBusy(false);
        var runningAfter = IsRunning(ModeTag);

        results.Add(("video-commands",
            ids.Contains("video.start") && ids.Contains("video.toggle-start-stop") && start == "ถอดเสียง + แปล"
                && paletteStart != null && toggled && !cancelledJob && stillBusy,
            $"video.start=\"{start}\" toggle_registered={ids.Contains("video.toggle-start-stop")} palette_start_row=\"{paletteStart}\" toggle_while_busy_ran={toggled} cancelled_job={cancelledJob} still_busy={stillBusy}"));
        results.Add(("video-run-state", !idleBefore && runningWhileBusy && !runningAfter,
            $"IModeRunState idle={idleBefore} busy={runningWhileBusy} after={runningAfter}"));
        results.Add(("licence-route", ids.Contains(BuyVideoLicenseDirectCommand),
            $"{BuyVideoLicenseDirectCommand} registered={ids.Contains(BuyVideoLicenseDirectCommand)} (the chip's ซื้อ 299 บาท runs it; no plans window, no second buy press)"));
        return results;
    }

    /// <summary>
    /// Builds a layer row and walks its first Grid, then that Grid's first StackPanel, then the
    /// buttons inside it. If the layout differs, First() throws. Exactly one arrow must exist, and
    /// its tooltip depends on ForegroundAboveSubtitles, which is treated as true when there is no
    /// project.
    /// </summary>
    internal string TestForegroundRowTips()
    {
        var row = (Grid)BuildForegroundLayerRow(10, 20, 200);
        var arrows = row.Children.OfType<Grid>().First()
            .Children.OfType<StackPanel>().First()
            .Children.OfType<Button>().ToList();
        var tips = arrows.Select(b => $"{b.Content}:{ToolTip.GetTip(b)}").ToList();
        var barTip = ToolTip.GetTip(row.Children.OfType<Canvas>().First().Children.OfType<Border>().First()) as string;
        var above = _videoProject?.ForegroundAboveSubtitles ?? true;
        var expected = above
            ? "▼:ย้ายฉากหน้าลงใต้ซับ (ตัวหนังสืออยู่หน้าสุด)"
            : "▲:ย้ายฉากหน้าขึ้นเหนือซับ (วัตถุบังตัวหนังสือ)";
        var pass = arrows.Count == 1 && tips[0] == expected
            && barTip == "เลเยอร์บนสุด: วัตถุที่ " + MaskEngineLabel + " ตรวจพบจะบังซับทุกภาษา · ปิด/เปิดได้ที่แท็บจัดเฟรม";
        return (pass ? "PASS " : "FAIL ") + $"above={above} arrows=[{string.Join(" | ", tips)}] bar_tip=\"{barTip}\"";
    }

    /// <summary>
    /// Reports the current playback proxy, or "none" when there is none.
    /// </summary>
    internal string TestPlayingCopy => _playingProxy?.ToString() ?? "none";

    /// <summary>
    /// Needs a first track with at least two cues. A text file with an .mp3 name stands in for an
    /// unreadable clip. The preview must then list one playable clip and one unplayable clip and
    /// report that in its status.
    /// </summary>
    internal string TestVoicePreviewUnplayable(string goodClip)
    {
        if (_videoProject is null || _videoProject.Tracks.Count == 0 || _videoProject.Tracks[0].Cues.Count < 2)
            return "SKIP need 2 cues";

        var badPath = Path.Combine(Path.GetTempPath(), $"tgt-bad-voice-{Guid.NewGuid():N}.mp3");
        File.WriteAllText(badPath, "this is not audio");
        var cues = _videoProject.Tracks[0].Cues;
        // Voice paths and sources are captured before they are overwritten, so the finally block
        // can restore each cue by index.
        var saved = cues.Select(c => (c.VoiceAudioPath, c.VoiceSource)).ToList();
        try
        {
            foreach (var cue in cues)
                cue.VoiceAudioPath = null;
            cues[0].VoiceAudioPath = goodClip;
            cues[1].VoiceAudioPath = badPath;
            LoadVoicePreview();
            var status = TestStatus;
            var preview = _voicePreview;
            var pass = preview != null && preview.Count == 1 && preview.UnplayableCount == 1
                && status.Contains("เปิดไม่ได้ 1 ท่อน", StringComparison.Ordinal);
            return $"{(pass ? "PASS" : "FAIL")} playable={_voicePreview?.Count} unplayable={_voicePreview?.UnplayableCount} status=\"{status}\"";
        }
        finally
        {
            for (var i = 0; i < cues.Count && i < saved.Count; i++)
            {
                cues[i].VoiceAudioPath = saved[i].VoiceAudioPath;
                cues[i].VoiceSource = saved[i].VoiceSource;
            }
            _voicePreview?.Stop();
            try
            {
                // Only IOException is ignored here, so a leftover temp file does not fail the
                // check.
                File.Delete(badPath);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Renders the whole clip at 30 steps per second into an offscreen 270×480 scene with a
    /// 1080×1920 output. It counts style rebuilds against changes in the active cue set.
    /// </summary>
    internal string TestLiveStyleCache()
    {
        if (_videoProject is null || _videoSource is null)
            return "SKIP no clip";

        var canvas = new Canvas { Width = 270, Height = 480 };
        var savedScene = _liveScene;
        var savedW = _liveOutW;
        var savedH = _liveOutH;
        _liveScene = new SubtitleOverlayScene(canvas);
        _liveScene.Configure(270, 480, 0.4444444444444444, 608, 1080);
        _liveOutW = 1080;
        _liveOutH = 1920;
        // Clearing the cached style and marking the overlay dirty forces the first render to build
        // a style.
        _liveStyle = null;
        _overlayDirty = true;

        var buildsBefore = LiveStyleBuilds;
        var ticks = 0;
        var tracks = _videoProject.BurnTracks.Where(t => t.Cues.Count > 0).ToList();
        var cueSetChanges = 0;
        string? lastKey = null;
        for (var sec = 0.0; sec < _videoSource.DurationSec; sec += 1.0 / 30)
        {
            // The cue key changes whenever the set of active cues changes. Each change is one
            // point where a style rebuild is allowed.
            var key = ActiveCuesKey(tracks, sec);
            if (key != lastKey)
            {
                cueSetChanges++;
                lastKey = key;
            }
            RenderLiveOverlay(sec);
            ticks++;
        }
        var builds = LiveStyleBuilds - buildsBefore;

        // The saved scene and sizes are restored, and the style is cleared again, so the next real
        // render rebuilds for the restored scene.
        _liveScene = savedScene;
        _liveOutW = savedW;
        _liveOutH = savedH;
        _liveStyle = null;
        _overlayDirty = true;

        // For example, a 10 s clip gives about 300 ticks. With 5 cue-set changes, there must be
        // between 1 and 6 builds, and fewer than 75.
        var pass = builds > 0 && builds <= cueSetChanges + 1 && builds < ticks / 4;
        return $"{(pass ? "PASS" : "FAIL")} ticks={ticks} style_builds={builds} cue_set_changes={cueSetChanges}";
    }
}
