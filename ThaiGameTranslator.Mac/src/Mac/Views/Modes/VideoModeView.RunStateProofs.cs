/*
 * Renders live preview stills for the video mode with ffmpeg and runs three IModeRunState checks
 * that drive the real controls and report pass or fail with detail text. The preview writes the
 * current style and framing into the project, picks a sample time from the selected cue, renders
 * through the burn chain or the plain thumbnail path, and coalesces overlapping requests through
 * the _previewRendering and _previewPending flags. The checks change shared view state (job and
 * mask cancellation sources, busy state, text colour, text-behind mask and player) and then read
 * back controls and flags.
 */
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Translate;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    // Renders one preview frame with the current style; a request that
    // arrives while a render is running is queued and run afterwards.
    private async Task QueueLivePreview()
    {
        // Without both a video path and a probed source there is nothing to sample, so the request
        // is dropped.
        if (_videoPath is null || _videoSource is null) return;
        // Requests that arrive during a render collapse into one pending flag, so any number of
        // them leads to at most one follow-up render.
        if (_previewRendering) { _previewPending = true; return; }

        var ff = Core.Services.Video.FfmpegTool.Locate();
        if (ff is null) return; // no ffmpeg → no preview, silently
        // The busy flag is set only after ffmpeg is found, so a missing tool cannot leave it stuck
        // on.
        _previewRendering = true;
        SetVideoLiveState("rendering");

        var project = _videoProject;
        var tracks = project?.BurnTracks.ToList() ?? new();
        // A fresh GUID goes into each temp name, so a queued follow-up render never shares files
        // with the current one; the finally block deletes them all.
        var still = Path.Combine(Path.GetTempPath(), $"tgt-live-{Guid.NewGuid():N}.png");
        var assPath = Path.Combine(Path.GetTempPath(), $"tgt-live-{Guid.NewGuid():N}.ass");
        string? wmPng = null;
        try
        {
            var live = BuildVideoStyle();
            var spec = BuildVideoExportSpec(still);
            if (project is not null)
            {
                // The preview writes the live style and framing back into the project as well as
                // rendering them.
                project.Style = live;
                project.Framing = spec.Framing;
            }

            var sel = SelectedEditTrack();
            // The selected cue is used only when its index is within the selected track; otherwise
            // the first cue of the first burn track is used, or null when there are no cues.
            var cue = sel is not null && _videoSelectedCue >= 0 && _videoSelectedCue < sel.Cues.Count
                ? sel.Cues[_videoSelectedCue]
                : tracks.FirstOrDefault()?.Cues.FirstOrDefault();
            // Example: a cue at 2.0 s samples at 2.15 s; with no cue and a 6 s video it samples at
            // min(1, 2) + 0.15 = 1.15 s; an explicit _previewAtSec wins; the result is clamped to
            // [0, duration − 0.05].
            var sampleAt = Math.Clamp(_previewAtSec ?? ((cue?.StartSec ?? Math.Min(1.0, _videoSource.DurationSec / 3.0)) + 0.15),
                0, Math.Max(0, _videoSource.DurationSec - 0.05));

            // With cues the frame goes through the burn filter chain, so it
            // matches the export. Without cues only the framed thumbnail is
            // rendered.
            if (tracks.Count > 0 && tracks.Any(t => t.Cues.Count > 0) && MediaTools.CanBurnSubtitles(ff))
            {
                // The watermark PNG is built only when the licence is not owned; null means no
                // overlay.
                wmPng = VideoLicenseOwned ? null : VideoWatermark.BuildPng();
                var burn = new BurnRequest
                {
                    SourcePath = _videoPath!,
                    AssPath = assPath,
                    OutputPath = still,
                    Source = _videoSource,
                    Spec = spec,
                    WatermarkPngPath = wmPng,
                    MaskPath = BurnMaskPath(),
                    MaskFeatherSigma = TextBehindFeather(),
                    Background = SelectedBackgroundMode(),
                    TextBehind = _textBehindOn,
                    FontsDir = MediaTools.FontsDir,
                };
                // The filter is built here only for its output size, which sizes the subtitle text
                // fit and the ASS canvas.
                var (_, ow, oh) = Core.Services.Video.FfmpegArgsBuilder.BuildFilter(burn);
                // UTF8Encoding(false) writes the subtitle file without a byte order mark.
                File.WriteAllText(assPath, Core.Services.Video.AssSubtitleWriter.Build(
                    tracks,
                    Services.Video.MacTextFit.ForRender(live, ow, oh, tracks),
                    ow, oh, AllPresets()), new UTF8Encoding(false));
                var args = Core.Services.Video.FfmpegArgsBuilder.PreviewFrameArgs(burn, sampleAt, still);
                await Core.Services.Video.FfmpegTool.RunWithProgressAsync(ff, args, 1.0, null, _lifetime.Token);
            }
            else
            {
                var args = Core.Services.Video.FfmpegArgsBuilder.ThumbnailArgs(
                    _videoPath!, sampleAt, still, _videoSource, spec);
                await Core.Services.Video.FfmpegTool.RunWithProgressAsync(ff, args, 1.0, null, _lifetime.Token);
            }
            // While playing, the still is not shown so it cannot overwrite playback frames, but
            // the playhead still moves to the sample time.
            if (!_videoPlaying) SetPreviewBitmap(still);
            UpdateTimelinePlayhead(sampleAt);
            SetVideoLiveState("ok");
        }
        catch (Exception ex)
        {
            SetVideoLiveState("fail");
            Log("live preview: " + ex.Message);
        }
        finally
        {
            TryDelete(still);
            TryDelete(assPath);
            TryDelete(wmPng);
            // Cleared in finally so a failed render does not block later previews.
            _previewRendering = false;
        }

        // The pending re-run starts only after the flag is cleared and is not awaited, so this
        // call returns before it finishes.
        if (_previewPending) { _previewPending = false; _ = QueueLivePreview(); }
    }

    /// <summary>
    /// Busies the view, cancels through the real Stop handler, optionally transcribes a recording
    /// against the first cue, then unbusies, returning one named result per step.
    /// </summary>
    async Task<List<(string Check, bool Passed, string Detail)>> IModeRunState.RunCueRecordingCancelCheckAsync(string wav)
    {
        var lines = new List<(string, bool, string)>();
        SetVideoBusy(true);
        var jobCts = _videoCts!;
        // Sampled while busy: both record buttons must be disabled at this point.
        var recordButtonsDisabled = !VideoCueRecordButton.IsEnabled && !VideoRecordNewCueButton.IsEnabled;

        // An in-flight mask request must not be able to publish disabled into
        // the shared controls after the recording job finishes.
        _maskCts?.Dispose();
        // A fresh mask source with _maskRendering set stands for an in-flight mask job, so the
        // check can see whether Stop cancels it too.
        _maskCts = new CancellationTokenSource();
        var maskToken = _maskCts.Token;
        _maskRendering = true;
        VideoCancelButton_Click(this, new RoutedEventArgs());
        // Passes only when both the job token and the mask token were cancelled by the one click.
        var cancelPropagated = jobCts.IsCancellationRequested && maskToken.IsCancellationRequested;
        lines.Add(("stop-cancels-mask", cancelPropagated, $"job_cancelled={jobCts.IsCancellationRequested} mask_cancelled={maskToken.IsCancellationRequested}"));
        _maskRendering = false;

        if (wav is not null)
        {
            var firstCue = _videoProject?.Tracks.FirstOrDefault()?.Cues.FirstOrDefault();
            if (firstCue is not null)
            {
                var jobSource = _videoCts;
                await TranscribeRecordedVoiceAsync(wav, false, firstCue);
                // The recording path must neither replace the job's cancellation source nor end
                // the busy state.
                var keptCancel = ReferenceEquals(jobSource, _videoCts) && _videoBusy;
                var cancelledCleanly = recordButtonsDisabled && keptCancel && TestStatus.StartsWith("อัดเสียงเรียบร้อย", StringComparison.Ordinal);
                lines.Add(("record-while-busy", cancelledCleanly, $"record_buttons_disabled_while_busy={recordButtonsDisabled} job_cancel_source_kept={keptCancel} still_busy={_videoBusy} status=\"{TestStatus}\""));
            }
        }

        // Ending the busy state must enable both record buttons again; the last result checks
        // this.
        SetVideoBusy(false);
        var recordButtonsEnabled = VideoCueRecordButton.IsEnabled && VideoRecordNewCueButton.IsEnabled;
        lines.Add(("record-buttons-after-job", recordButtonsEnabled, $"enabled_after={recordButtonsEnabled}"));
        return lines;
    }
    /// <summary>
    /// Opens the native colour panel through the last swatch, sets a colour on it, then closes it
    /// and restores the prior colour.
    /// </summary>
    async Task<string> IModeRunState.RunPickerProofAsync(string hex)
    {
        // Click the last swatch button, then drive the native colour panel.
        var preColor = _videoTextColorHex;
        Button? last = null;
        foreach (var b in ((Panel)VideoTextColorSwatches).Children.OfType<Button>())
            last = b;
        last!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The fixed delays give the native panel time to open, deliver the colour and close.
        await Task.Delay(400);

        var open = MacColorPanel.IsOpen;
        var (windowId, inProcess) = MacColorPanel.Describe();

        MacColorPanel.SetColorForTest(hex);
        await Task.Delay(600);

        // Read the live state before closing the panel.
        var liveColor = _videoTextColorHex;
        var hexField = VideoTextColorHex.Text;
        var style = BuildVideoStyle().TextColor;
        MacColorPanel.Close();
        await Task.Delay(400);
        var closed = !MacColorPanel.IsOpen;
        // The prior colour is restored through the same callback a user pick would use, so the
        // style is rebuilt as well.
        PickColor(VideoTextColorSwatches, VideoTextColorHex, preColor,
            (h) => { _videoTextColorHex = h; OnStyleChanged(); });

        // Passes only if the panel opened in process with a positive window id, the field and the
        // built style both took the hex (case-insensitive), and the panel closed.
        var ok = open && inProcess && windowId > 0
              && string.Equals(liveColor, hex, StringComparison.OrdinalIgnoreCase)
              && string.Equals(style, hex, StringComparison.OrdinalIgnoreCase)
              && closed;
        return (ok ? "PASS" : "FAIL")
            + $" opened={open} in_process={inProcess} window={windowId}"
            + $" live={liveColor} hexbox={hexField} style={style} closed={closed}"
            + $" restored={_videoTextColorHex}";
    }
    /// <summary>
    /// Returns null when the player or mask is unavailable, so the check is skipped rather than
    /// failed.
    /// </summary>
    async Task<(bool? Revealed, string Detail)> IModeRunState.RunSamMaskNoRevealProofAsync(string mask)
    {
        if (_player is null || !_playerReady) return (null, "player not ready");
        if (!ThaiGameTranslator.Core.Services.Video.Sam2MaskTool.IsReady(mask)) return (null, "no mask");
        var priorMask = _textBehindMaskPath;
        var priorOn = _textBehindOn;
        var priorTag = VideoMuteButton.Tag;
        // The player is muted and the button tag set to match; the prior tag is restored in
        // finally.
        VideoMuteButton.Tag = "muted"; _player.Muted = true;
        try
        {
            _textBehindMaskPath = mask;
            _textBehindOn = true;
            _maskProxyFeather = double.NaN;
            await EnsureMaskProxyAsync();
            if (_maskProxyCount == 0) return (false, "no proxy frames were built");
            StartPlayback();
            var awaitingAtStart = _awaitingFirstPlayFrame;
            UpdateForegroundCutout(0.2);
            var cutoutVisibleAtStart = _cutoutImage?.IsVisible == true;
            // Polls every 33 ms for at most 60 rounds (about 2 s) until the first playback frame
            // arrives.
            for (int i = 0; i < 60 && _awaitingFirstPlayFrame; i++)
                await Task.Delay(33);
            var reveal = LastPlaySurfaceReveal;
            UpdateForegroundCutout(_player.CurrentSeconds);
            // After the first frame the cutout must be visible and show the player's own current
            // frame.
            var cutoutShownAfter = _cutoutImage?.IsVisible == true && _cutoutImage.Source == _player.Frame;
            StopPlayback(false);
            // Passes only if playback started awaiting its first frame, the cutout was hidden
            // then, and it appeared afterwards.
            var ok = awaitingAtStart && !cutoutVisibleAtStart && cutoutShownAfter;
            return (ok, $"proxy frames={_maskProxyCount}; right after ▶ awaiting_first_frame={awaitingAtStart} cutout_shown={cutoutVisibleAtStart} " +
                        $"(before the fix: shown over the still with the old bitmap); after \"{reveal}\" cutout_shown={cutoutShownAfter}");
        }
        finally
        {
            // Runs on every exit, including the early return, restoring the mask settings and
            // clearing the proxy cache.
            if (_videoPlaying) StopPlayback(false);
            _textBehindMaskPath = priorMask; _textBehindOn = priorOn;
            ClearProxyCache(); _maskProxyCount = 0; _maskProxyFeather = double.NaN;
            VideoMuteButton.Tag = priorTag;
        }
    }
}
