/*
 * Test hooks that drive the video editor through its real controls and handlers, then report each
 * result with a detail string. They change live view state and restore some of it afterwards: the
 * search box, effect scope, language burn flags, fade points and the voice cue, but not the
 * original-audio split. The editor check needs a loaded project with at least one track and one
 * cue. The playback hooks need an open player and wait on Task.Delay while the player reacts.
 * Editor checks return named tuples and the licence check returns a nullable pass. The playback
 * checks return text that starts with PASS, FAIL or SKIP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView
{
    /// <summary>
    /// Editor checks through the real controls: cue search, per-cue effect preset, single
    /// language display, the merge error card, original-audio regions and the fade/voice mix.
    /// </summary>
    public async Task<List<(string Name, bool Pass, string Detail)>> TestEditorChecksAsync()
    {
        var results = new List<(string Name, bool Pass, string Detail)>();
        var project = _videoProject;
        // Falls back to the first track when none is selected. Both this line and the next use
        // index 0, so an empty track list or cue list throws here.
        var track = SelectedEditTrack() ?? project.Tracks[0];
        int cueCount = track.Cues.Count;
        // Searches for the first space-separated word of the first cue. A blank cue text gives "x"
        // instead, so the search term is never empty.
        string word = track.Cues[0].Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "x";

        VideoCueSearchBox.Text = word;
        // Yields so the filtered list and its count label are rebuilt before they are read.
        await YieldToRenderAsync();
        string countText = VideoCueListCount.Text ?? string.Empty;
        // The nonsense term should match no cue, which leaves only the empty-state TextBlock in
        // the panel.
        VideoCueSearchBox.Text = "zzqqzz";
        await YieldToRenderAsync();
        string emptyText = VideoCueListPanel.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? string.Empty;
        // Clears the search so the later steps work on the full cue list.
        VideoCueSearchBox.Text = string.Empty;
        await YieldToRenderAsync();
        // Passes when the count label contains a '/' and the empty-list message starts with the
        // expected Thai prefix.
        results.Add(("cue-search",
            countText.Contains('/') && emptyText.StartsWith("ไม่พบ", StringComparison.Ordinal),
            $"\"{word}\" → \"{countText}\" · nonsense → \"{emptyText}\""));

        // Per-cue scope with cue 0 selected makes ApplyPreset write only to that cue.
        VideoFxScopeCue.IsChecked = true;
        RefreshVideoCueGrid(0, false);
        // Index 2 requires at least three built-in presets.
        var preset = SubtitlePresets.BuiltIn[2];
        ApplyPreset(preset);
        // Cue 0 must carry the preset id while every other cue stays null.
        bool cueSet = track.Cues[0].FxPresetId == preset.Id && track.Cues.Skip(1).All(c => c.FxPresetId == null);
        bool clearVisible = VideoFxClearCueButton.IsVisible;
        VideoFxClear_ClickForTest();
        bool cleared = track.Cues[0].FxPresetId == null;
        // Puts the effect scope back to all cues for the steps that follow.
        VideoFxScopeAll.IsChecked = true;
        results.Add(("fx-per-cue", cueSet & clearVisible & cleared,
            $"preset={preset.Id} cue1={(cueSet ? "set" : "missing")} others_untouched={cueSet} clear_button={clearVisible} cleared={cleared}"));

        // Single-language display needs two or more tracks to be meaningful, so this check is
        // skipped otherwise.
        if (project.Tracks.Count >= 2)
        {
            VideoLangShowOne.IsChecked = true;
            var last = project.Tracks[^1];
            // In show-one mode, toggling the last track should leave exactly one burning track,
            // and it must be that one.
            ToggleLangDisplay(last);
            bool single = project.Tracks.Count(t => t.Burn) == 1 && last.Burn;
            VideoLangShowAll.IsChecked = true;
            // Restores by burning every track, then runs the change handler so the view picks it
            // up.
            foreach (var t in project.Tracks) t.Burn = true;
            AfterLangDisplayChanged();
            results.Add(("lang-display-single", single,
                "burning=" + string.Join(",", project.Tracks.Where(t => t.Burn).Select(t => t.LanguageCode)) + " after restore"));
        }

        // Selects the last cue. There is no following cue to merge with, so the merge is expected
        // to fail with the error card and leave the cue count unchanged.
        RefreshVideoCueGrid(cueCount - 1, false);
        MergeSelectedCues();
        string card = VideoErrorPanel.IsVisible ? VideoErrorBody.Text ?? string.Empty : string.Empty;
        // Passing null hides the error card again.
        ShowVideoError(null);
        results.Add(("error-card",
            card.Contains("ท่อนสุดท้าย", StringComparison.Ordinal) && track.Cues.Count == cueCount,
            $"card=\"{card}\" cues={track.Cues.Count}"));

        // Places the split point at the smaller of 2 s and half the duration. A 3 s clip gives 1.5
        // s; an unknown duration falls back to 4 / 2 = 2 s.
        _previewAtSec = Math.Min(2, (_videoSource?.DurationSec ?? 4) / 2);
        _videoPlayheadSec = _previewAtSec;
        // Splitting at the playhead is expected to leave exactly two original-audio regions.
        VideoAudioSplit_Click(this, new RoutedEventArgs());
        int regions = project.OriginalAudio.Count;
        SelectOriginalRegion(0);
        // The slider edits the selected region, so the first region's volume should become 0.5 and
        // appear as volume=0.5 in the mix.
        VideoAudioVolumeSlider.Value = 0.5;
        string mix = FfmpegArgsBuilder.BuildAudioFilter(new BurnRequest
        {
            SourcePath = _videoPath,
            AssPath = string.Empty,
            OutputPath = "/tmp/x.mp4",
            Source = _videoSource,
            Spec = BuildVideoExportSpec("/tmp/x.mp4"),
            WatermarkPngPath = string.Empty,
            OriginalAudioRegions = project.OriginalAudio,
            OriginalAudioFade = project.OriginalAudioFade,
        }, 1) ?? string.Empty;
        results.Add(("audio-region",
            regions == 2 && Math.Abs(project.OriginalAudio[0].Volume - 0.5) < 0.01 && mix.Contains("volume=0.5", StringComparison.Ordinal),
            $"regions={regions} r1={project.OriginalAudio[0].Volume:0.00} editor=\"{VideoAudioSelText.Text}\" mix=\"{mix}\""));

        // The first click enters fade editing and the second leaves it. The status after leaving
        // should report the one point added in between.
        VideoAudioFade_Click(this, new RoutedEventArgs());
        bool fadeMode = _fadeEditing;
        project.OriginalAudioFade.Add(new AudioFadePoint { Sec = 1, Volume = 0.3 });
        VideoAudioFade_Click(this, new RoutedEventArgs());
        string exitStatus = TestStatus;
        // A 64-byte zero-filled file at a unique temp path gives the cue a voice file path for the
        // mix.
        string wav = Path.Combine(Path.GetTempPath(), $"tgt-voice-{Guid.NewGuid():N}.wav");
        File.WriteAllBytes(wav, new byte[64]);
        var cue = track.Cues[0];
        // Saves the cue's voice path and volume so they can be put back after the check.
        string? savedPath = cue.VoiceAudioPath;
        double savedVolume = cue.VoiceVolume;
        cue.VoiceAudioPath = wav;
        SelectVoiceCue(track, cue);
        // With the voice cue selected, the same slider now sets the cue's voice volume, which is
        // read back into voiceLevel below.
        VideoAudioVolumeSlider.Value = 0.5;
        string voiceMix = FfmpegArgsBuilder.BuildAudioFilter(new BurnRequest
        {
            SourcePath = _videoPath,
            AssPath = string.Empty,
            OutputPath = "/tmp/x.mp4",
            Source = _videoSource,
            Spec = BuildVideoExportSpec("/tmp/x.mp4"),
            WatermarkPngPath = string.Empty,
            OriginalAudioRegions = project.OriginalAudio,
            OriginalAudioFade = project.OriginalAudioFade,
            VoiceClips = VoiceClipsOf(track),
        }, 1) ?? string.Empty;
        double voiceLevel = cue.VoiceVolume;
        // Undoes the voice, fade and selection changes. Deleting the temp file ignores
        // IOException.
        cue.VoiceAudioPath = savedPath;
        cue.VoiceVolume = savedVolume;
        project.OriginalAudioFade.Clear();
        SelectOriginalRegion(0);
        try { File.Delete(wav); } catch (IOException) { }
        results.Add(("audio-fade-voice",
            fadeMode && !_fadeEditing && exitStatus.Contains("มี 1 จุด", StringComparison.Ordinal)
                && Math.Abs(voiceLevel - 0.5) < 0.01
                && voiceMix.Contains("eval=frame", StringComparison.Ordinal)
                && voiceMix.Contains("[1:a]volume=0.5,adelay=", StringComparison.Ordinal),
            $"fade_mode_on={fadeMode} exit=\"{exitStatus}\" voice_level={voiceLevel:0.00} mix=\"{voiceMix}\""));

        await Task.CompletedTask;
        return results;
    }

    /// <summary>
    /// Clicking the licence chip with a fresh throttle must still force one licence re-read
    /// before the purchase offer. Null result when signed out or the account already owns it.
    /// </summary>
    public async Task<(bool? Pass, string Detail)> TestLicenseOfferRefreshAsync()
    {
        // Returns a null result with no click when no account is signed in.
        if (!_ctx.Host.Session.IsAuthenticated) return (null, "signed out — nothing to refresh");
        int before = LicenseRefreshesBeforeOffer;
        // Marks the licence as just refreshed, so only a forced re-read by the chip click can
        // raise the counter.
        _licenseRefreshedAt = DateTime.UtcNow;
        VideoLicenseChipButton_Click(this, new RoutedEventArgs());
        // Polls up to 100 times at 100 ms, about 10 s, stopping early once the counter moves or
        // the licence shows as owned.
        for (int i = 0; i < 100 && LicenseRefreshesBeforeOffer == before && !VideoLicenseOwned; i++)
            await Task.Delay(100);
        bool owned = VideoLicenseOwned;
        int refreshes = LicenseRefreshesBeforeOffer - before;
        // Owned gives null, because the chip then shows a hint instead of an offer. Otherwise the
        // check passes only on exactly one re-read.
        return (owned ? (bool?)null : refreshes == 1,
            owned
                ? $"account owns the licence — the chip shows the owned hint (refreshes={refreshes})"
                : $"forced licence re-reads before the ซื้อ offer={refreshes} (throttle was fresh) owned_after={VideoLicenseOwned}");
    }

    /// <summary>
    /// Plays clip A, then reloads clip B: the first layout after the reload must render and the
    /// image must not keep showing clip A's stale frame.
    /// </summary>
    public async Task<string> TestReloadFirstFrameAsync(string clipA, string clipB)
    {
        // The mute button's tag is set to "muted" for the test and restored in the finally block,
        // even on an early SKIP return.
        object? savedMuteTag = VideoMuteButton.Tag;
        VideoMuteButton.Tag = "muted";
        try
        {
            await TestLoadAsync(clipA, false);
            if (!_playerReady || _player == null) return "SKIP clip A not playable (" + Path.GetExtension(clipA) + ")";
            _player.Muted = true;
            StartPlayback();
            int framesA = 0;
            // Thirty polls at 33 ms cover about one second of clip A and count the frames that
            // updated.
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(33);
                if (_player.TryUpdateFrame()) framesA++;
            }
            var frameA = _player.Frame;
            PixelSize? sizeA = frameA?.PixelSize;
            // Leaves clip A's frame on the image so a stale source after the reload can be
            // detected.
            if (_playerImage != null && frameA != null) _playerImage.Source = frameA;
            StopPlayback(false);

            await TestLoadAsync(clipB, false);
            if (!_playerReady || _player == null) return "SKIP clip B not playable (" + Path.GetExtension(clipB) + ")";
            _player.Muted = true;
            // Records clip B's frame size before playback, so it can be compared with clip A's
            // size.
            PixelSize? sizeB = _player.Frame?.PixelSize;
            StartPlayback();
            string layout;
            try
            {
                // Forces measure, arrange and a render into a 64×36 bitmap. Any exception is
                // captured as the layout result instead of failing the hook.
                var img = _playerImage!;
                img.InvalidateMeasure();
                img.Measure(new Size(640, 360));
                img.Arrange(new Rect(0, 0, 640, 360));
                using var rtb = new RenderTargetBitmap(new PixelSize(64, 36));
                rtb.Render(img);
                layout = "rendered";
            }
            catch (Exception ex) { layout = "threw " + ex.GetType().Name + ": " + ex.Message; }
            // The image counts as live when it has no source or shows the current player frame
            // rather than clip A's frame.
            bool sourceLive = _playerImage?.Source == null || ReferenceEquals(_playerImage.Source, _player.Frame);
            StopPlayback(false);
            // The clips must differ in pixel size; otherwise the stale frame could not be told
            // apart and the check fails.
            bool ok = (layout == "rendered" & sourceLive) && sizeA != sizeB;
            return (ok ? "PASS " : "FAIL ")
                + $"a_frames={framesA} a={sizeA} b={sizeB} first_layout_after_reload={layout} image_source_live={sourceLive}";
        }
        finally { VideoMuteButton.Tag = savedMuteTag; }
    }

    /// <summary>
    /// Proxy-failure recovery through the real seams: a playback that cannot host its copy must
    /// stop in place, tell the user where to look, and then play from a transcoded copy.
    /// </summary>
    public async Task<string> TestPlaybackProxyFailureAsync()
    {
        // Needs an open, ready player.
        if (_player == null || !_playerReady) return "SKIP player not open";
        StartPlayback();
        await Task.Delay(500);
        bool wasPlaying = _videoPlaying;
        double at = _player.CurrentSeconds;
        // After simulated failure, the player should within 300 ms stop playing, disable the play
        // button and clear readiness.
        _player.SimulateFailure = true;
        await Task.Delay(300);
        bool stoppedOk = wasPlaying && !_videoPlaying
            && !VideoPlayButton.IsEnabled && !_playerReady;
        string status = TestStatus;
        // A non-null cancellation source means a proxy copy job has been started.
        bool copyStarted = _proxyCts != null;
        _player.SimulateFailure = false;
        // Waits up to three minutes for the copy to become playable.
        bool ready = await TestWaitPlaybackProxyAsync(TimeSpan.FromMinutes(3));
        string detail = $"was_playing={wasPlaying} at={at:0.00}s playing_after={_videoPlaying} " +
                        $"stopped_ok={stoppedOk} status=\"{status}\" " +
                        $"copy_started={copyStarted} then_ready={ready} copy={_playingProxy?.ToString() ?? "-"} " +
                        $"tip=\"{TestPlayTip.Replace("\n", " / ")}\"";
        // The status must start with the expected Thai message, and playback must resume from a
        // transcoded proxy.
        bool ok = stoppedOk && status.StartsWith("เล่นต่อเนื่องจากไฟล์นี้ตรง ๆ ไม่ได้", StringComparison.Ordinal)
               && copyStarted && ready && _playingProxy == MacPlaybackProxy.Kind.Transcode;
        // Reopens the player on the source path after the test.
        if (_videoPath != null) PreparePlayer(_videoPath);
        return (ok ? "PASS " : "FAIL ") + detail;
    }
}
