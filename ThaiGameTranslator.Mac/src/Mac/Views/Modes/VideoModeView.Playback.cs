using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Views.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>The in-app player and its foreground‑cutout layer.</summary>
public sealed partial class VideoModeView
{
    // ================== In-app playback ==================
    /// <summary>
    /// Load the voice clips of the first track that has any into the in-app
    /// voice preview mixer; stop it when there are none.
    /// </summary>
    private void LoadVoicePreview()
    {
        // The voice preview uses only the first burn track that has voice clips; later tracks with
        // clips are ignored.
        var clipTrack = _videoProject?.BurnTracks.FirstOrDefault(t => VoiceClipsOf(t).Count > 0);
        var clips = VoiceClipsOf(clipTrack);
        // With no clips, a preview left over from a previous project would keep playing, so it is
        // stopped here.
        if (clips.Count == 0) { _voicePreview?.Stop(); return; }
        _voicePreview ??= new MacVoicePreviewMixer(Log);
        _voicePreview.Load(clips);
        // Clips that cannot be opened are only skipped in the in-app preview, so the message
        // counts both kinds and says that the export still mixes every clip.
        if (_voicePreview.UnplayableCount > 0)
            SetVideoProgress(
                $"เล่นเสียงพากย์ในแอปได้ {_voicePreview.Count} ท่อน • เปิดไม่ได้ {_voicePreview.UnplayableCount} ท่อน" +
                " — ไฟล์ที่ส่งออกยังผสมให้ครบทุกท่อน");
    }

    /// <summary>
    /// Open the source in the actual player. Files with a display rotation, or
    /// that the native player refuses, are played through a playback copy instead.
    /// </summary>
    private void PreparePlayer(string path)
    {
        // Playback stops without rendering a frame, because the old frame belongs to the file
        // being replaced.
        StopPlayback(renderFrame: false);
        // A copy belongs to one specific source path; leaving the last title's
        // proxy running would seek the new file against the stale one.
        CancelPlaybackProxy();
        _player ??= new MacVideoPlayer(Log);
        // This is cleared before Open so the play button tooltip does not report a copy while the
        // source file is being opened directly.
        _playingProxy = null;
        DetachPlayerFrame();
        // Only an upright source is opened directly; any rotation takes the
        // playback copy.
        _playerReady = _videoSource != null && _videoRotation == 0
                       && _player.Open(path, _videoSource.Width, _videoSource.Height,
                                       1280);
        if (_videoRotation != 0)
            Log($"player: display rotation {_videoRotation}° — playing an upright " +
                "copy instead of the file itself");
        // A rotated source also reaches this branch, because _playerReady stays false whenever the
        // rotation is not zero.
        if (!_playerReady && _videoSource != null)
            // The native player refuses this file: stream a playback copy instead
            // of stranding the user on the scrub strip.
            StartPlaybackProxy(path, forceTranscode: false);
        UpdatePlayButtonState();
        // A new file keeps the mute state stored on the mute button's Tag instead of starting with
        // sound on.
        if (_playerReady)
            _player!.Muted = Equals(VideoMuteButton.Tag, "muted");
    }

    /// <summary>Clear the frame shown by the player image and the cutout image.</summary>
    private void DetachPlayerFrame()
    {
        if (_playerImage != null)
        {
            _playerImage.Source = null;
        }

        if (_cutoutImage != null)
        {
            _cutoutImage.Source = null;
        }
    }

    /// <summary>Enable the play button and set its tooltip from the player and proxy state.</summary>
    private void UpdatePlayButtonState()
    {
        VideoPlayButton.IsEnabled = _playerReady;
        // The tooltip depends on three states: playing a copy, building a copy (with its
        // percentage), or not playable at all. It shows the plain play tip only when the file
        // opens directly.
        var tip = _playerReady && _playingProxy != null
            ? "เล่น / หยุด (Space) — ตอนเล่นซับวาดสดจากจังหวะเสียง หยุดแล้วเฟรม" +
              "เป็นของจริงจาก ffmpeg\n(เล่นจากสำเนาที่แอปทำไว้สำหรับเล่นในแอป" +
              " — ส่งออกยังใช้ไฟล์ต้นฉบับ)"
            : !_playerReady && _proxyCts != null
                ? $"กำลังเตรียมไฟล์นี้ให้เล่นต่อเนื่องได้… {_proxyPercent}% — " +
                  "ระหว่างนี้ใช้แถบเลื่อนเฟรมได้"
                : !_playerReady ? NotPlayableTip : PlayTip;
        ToolTip.SetTip(VideoPlayButton, tip);
    }

    /// <summary>
    /// Play <paramref name="path"/> continuously through a playback copy: a cached
    /// copy is reused when it opens, otherwise a new one is built in the background
    /// while the play button's tooltip reports its percentage.
    /// </summary>
    private void StartPlaybackProxy(string path, bool forceTranscode)
    {
        var info = _videoSource;
        if (info is null || _player is null) return;

        // A forced transcode skips the cached copy, because that copy may be the one that just
        // failed.
        if (!forceTranscode)
        {
            var remux = MacPlaybackProxy.Existing(path);
            if (remux != null)
            {
                DetachPlayerFrame();
                if (_player.Open(remux, info.Width, info.Height, 1280))
                {
                    _playerReady = true;
                    _playingProxy = MacPlaybackProxy.Kind.Remux;
                    Log($"player: playing the cached playback copy {Path.GetFileName(remux)}");
                    return;
                }

                // A cached copy that will not open is deleted so that later calls rebuild it
                // instead of trying it again.
                MacPlaybackProxy.Discard(path); // the cached copy wouldn't open
            }
        }

        var tools = FfmpegTool.Locate();
        // Without ffmpeg no copy can be built, and the player stays not ready with the scrub strip
        // as the only view.
        if (tools == null) return;
        // This cancels any earlier build before the new token source is stored, so only one build
        // ever reports progress.
        CancelPlaybackProxy();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _proxyCts = cts;
        _proxyPercent = 0;
        // Progress<double> posts onto the UI thread.
        var progress = new Progress<double>(f =>
        {
            // Progress from a build that was cancelled or replaced is dropped; the comparison is
            // by the token source instance.
            if (_proxyCts != cts) return;
            // Example: f = 0.437 gives 43, so several reports inside the same whole percent cause
            // one tooltip update.
            var pct = (int)Math.Floor(f * 100d);
            if (pct == _proxyPercent) return; // suppress no-op re-renders at 1 % ticks
            _proxyPercent = pct;
            UpdatePlayButtonState();
        });

        // The build runs without being awaited, and _proxyCts ties its results to this call.
        _ = BuildPlaybackProxyAsync(tools, path, info, forceTranscode, progress, cts);
    }

    /// <summary>
    /// Cancel the playback copy being built, if any. Progress callbacks can still
    /// arrive just after cancellation; the token check in the progress handler ignores them.
    /// </summary>
    private void CancelPlaybackProxy()
    {
        var cts = _proxyCts;
        // The field is cleared before Cancel so that progress callbacks run by the cancellation
        // already fail the identity check.
        _proxyCts = null;
        if (cts == null) return;
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        cts.Dispose();
    }

    /// <summary>The text-behind cutout only shows while playing with a ready mask and its proxy frames.</summary>
    private bool CutoutActive =>
        _videoPlaying && !_awaitingFirstPlayFrame && _videoSource != null && _maskProxyCount > 0 &&
        _textBehindOn && TextBehindMaskReady();

    /// <summary>
    /// Build (or reuse) the small per-frame mask images for the current feather;
    /// a stamp file records the feather the frames were built with.
    /// </summary>
    private async Task EnsureMaskProxyAsync()
    {
        var maskPath = TextBehindMaskReady() && _textBehindOn ? _textBehindMaskPath : null;
        // The _maskProxyBuilding flag keeps a second play from starting a parallel build into the
        // same directory.
        if (maskPath == null || _maskProxyBuilding) return;
        var feather = TextBehindFeather();
        // The feather is written with the invariant culture so the stamp matches on every locale.
        // Example: 2.5 is stored as "2.5" and never "2,5".
        var key = feather.ToString("0.##", CultureInfo.InvariantCulture);
        var dir = Sam2MaskTool.ProxyDirFor(maskPath);
        var stamp = Path.Combine(dir, "feather.txt");
        // The frames on disk already match this feather. Only the in-memory count and cache are
        // refreshed, and only when the feather changed since the last load.
        if (File.Exists(stamp) && File.ReadAllText(stamp).Trim() == key)
        {
            if (!_maskProxyFeather.Equals(feather))
            {
                _maskProxyFeather = feather;
                _maskProxyCount = Directory.GetFiles(dir, "*.png").Length;
                ClearProxyCache();
            }
            return;
        }

        var tools = FfmpegTool.Locate();
        if (tools == null) return;
        _maskProxyBuilding = true;
        // The count is set to zero first so CutoutActive stays false while the frames are being
        // rewritten.
        _maskProxyCount = 0;
        HideCutout();
        try
        {
            // The old frames are deleted, because a build with fewer frames would otherwise leave
            // stale higher-numbered PNGs behind.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            await FfmpegTool.RunWithProgressAsync(tools, Sam2MaskTool.ProxyArgs(maskPath, dir, feather, 480),
                0d, null, _lifetime.Token);
            // The stamp is written only after ffmpeg succeeds, so a failed or cancelled build is
            // retried on the next play.
            File.WriteAllText(stamp, key);
            _maskProxyCount = Directory.GetFiles(dir, "*.png").Length;
            _maskProxyFeather = feather;
            ClearProxyCache();
            Log($"text-behind proxy frames={_maskProxyCount} feather={key}");
        }
        catch (Exception ex)
        {
            Log("text-behind proxy failed: " + ex.Message);
        }
        finally
        {
            _maskProxyBuilding = false;
        }
    }

    /// <summary>Drop the proxy pictures and whatever mask is looking at them.</summary>
    private void ClearProxyCache()
    {
        // The mask is detached before the bitmaps are disposed, so the brush never points at a
        // disposed bitmap.
        if (_cutoutImage != null) _cutoutImage.OpacityMask = null;
        foreach (var bmp in _maskProxyCache.Values) bmp.Dispose();
        _maskProxyCache.Clear();
        // Setting this to -1 makes the next cutout update rebuild the mask even when the frame
        // number is unchanged.
        _cutoutFrameShown = -1;
    }

    private void HideCutout()
    {
        if (_cutoutImage == null) return;
        _cutoutImage.IsVisible = false;
        _cutoutImage.OpacityMask = null;
        _cutoutFrameShown = -1;
    }

    internal static Bitmap TryLoadProxyFrame(string path, out string error)
    {
        try
        {
            error = null;
            return new Bitmap(path);
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    /// <summary>Show the cutout for the frame at <paramref name="sec"/>, masked by its proxy picture.</summary>
    private void UpdateForegroundCutout(double sec)
    {
        if (_cutoutImage == null) return;
        if (!CutoutActive) { _cutoutImage.IsVisible = false; _cutoutFrameShown = -1; return; }
        // The proxy frames are numbered from 1. Example: 2.0 s at 30 fps gives frame 61, clamped
        // to the frame count.
        var frame = Math.Clamp((int)Math.Round(sec * _videoSource!.Fps) + 1, 1, _maskProxyCount);
        if (frame != _cutoutFrameShown)
        {
            if (!_maskProxyCache.TryGetValue(frame, out var bmp))
            {
                var path = Path.Combine(Sam2MaskTool.ProxyDirFor(_textBehindMaskPath!),
                                        $"{frame:00000}.png");
                if (!File.Exists(path)) { _cutoutImage.IsVisible = false; return; }
                // The cache is capped by clearing it completely once it holds more than 240
                // bitmaps, not by evicting single frames.
                if (_maskProxyCache.Count > 240) ClearProxyCache();
                // A proxy frame that fails to decode hides the cutout; the failure is logged once.
                var bmp2 = TryLoadProxyFrame(path, out var decodeError);
                if (bmp2 == null)
                {
                    if (!_cutoutLoadFailureLogged)
                    {
                        _cutoutLoadFailureLogged = true;
                        Log($"text-behind proxy frame {frame} unreadable: {decodeError}");
                    }
                    HideCutout();
                    return;
                }
                bmp = bmp2;
                _maskProxyCache[frame] = bmp;
            }
            _cutoutImage.OpacityMask = new ImageBrush(bmp) { Stretch = Stretch.Fill };
            _cutoutFrameShown = frame;
        }
        // The cutout shows the live player frame through the mask, above the subtitles.
        _cutoutImage.Source = _player?.Frame;
        _cutoutImage.IsVisible = true;
        _cutoutImage.InvalidateVisual();
    }

    /// <summary>Create the player box (picture, live subtitle layer, cutout) once, inside the preview stage.</summary>
    private void EnsurePlayerSurface()
    {
        if (_playerBox != null) return;
        _playerImage = new Image { Stretch = Stretch.Fill };
        _liveSubLayer = new Canvas { IsHitTestVisible = false };
        _cutoutImage = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false, IsVisible = false };
        var canvas = new Canvas();
        canvas.Children.Add(_playerImage);
        canvas.Children.Add(_liveSubLayer);
        canvas.Children.Add(_cutoutImage);
        _playerBox = new Border
        {
            Child = canvas,
            ClipToBounds = true,
            Background = Brushes.Black,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The player box goes in at index 1, so it sits above the stage's first child and below
        // the rest.
        VideoPreviewStage.Children.Insert(1, _playerBox);
        _liveScene = new SubtitleOverlayScene(_liveSubLayer);
    }

    private void VideoPlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_videoPlaying) { StopPlayback(true); return; }
        StartPlayback();
    }

    private void StartPlayback()
    {
        if (!_playerReady || _player == null || _videoSource == null || _videoBusy) return;
        EnsurePlayerSurface();
        // The start point is kept 0.05 s before the end, so a slider parked at the end still has a
        // frame to seek to. A negative duration becomes 0.
        var from = Math.Clamp(VideoScrubSlider.Value, 0d, Math.Max(0d, _videoSource.DurationSec - 0.05));
        _player.Seek(from);
        // The volume is applied after the seek because region volume and fade depend on the start
        // time.
        ApplyPlaybackVolume(from);
        _player.Play();
        LoadVoicePreview();
        _ = EnsureMaskProxyAsync();
        _videoPlaying = true;
        _overlayDirty = true;
        _playerImage!.Source = _player.Frame;
        // The player box stays hidden until the first frame arrives.
        _awaitingFirstPlayFrame = true;
        _firstPlayFrameWaitTicks = 0;
        _playerBox!.IsVisible = false;
        VideoPreviewImage.Opacity = 1d;
        VideoPlayIcon.Data = Geometry.Parse(PauseIcon);
        LayoutPlaybackOverlay();
        _playTimer ??= CreatePlayTimer();
        _playTimer.Start();
        SetVideoLiveState("playing");
        Log($"play from {from:0.00}s");
    }

    private void RevealPlayerSurface(bool freshFrame)
    {
        _awaitingFirstPlayFrame = false;
        if (!_videoPlaying || _playerBox == null) return;
        _playerBox.IsVisible = true;
        VideoPreviewImage.Opacity = 0d;
        LastPlaySurfaceReveal = freshFrame ? $"first-frame after {_firstPlayFrameWaitTicks} tick(s)" : "timeout";
        Log("play surface shown (" + LastPlaySurfaceReveal + ")");
    }

    private void StopPlayback(bool renderFrame = true)
    {
        _playTimer?.Stop();
        _voicePreview?.Stop();
        // The timer and voice preview are stopped even when not playing, because PreparePlayer
        // calls this for every new file.
        if (!_videoPlaying) return;
        _videoPlaying = false;
        _awaitingFirstPlayFrame = false;
        _player?.Pause();
        if (_playerBox != null) _playerBox.IsVisible = false;
        if (_cutoutImage != null) _cutoutImage.IsVisible = false;
        VideoPreviewImage.Opacity = 1d;
        VideoPlayIcon.Data = Geometry.Parse(PlayIcon);
        if (!renderFrame || _videoSource == null)
        {
            SetVideoLiveState("ok");
            return;
        }

        // Leave the scrub bar where playback stopped and render that frame.
        var at = _player?.CurrentSeconds ?? VideoScrubSlider.Value;
        // The _playerSyncing flag marks this slider change as coming from playback, so the slider
        // handler can skip treating it as a user seek.
        _playerSyncing = true;
        try
        {
            VideoScrubSlider.Value = Math.Clamp(at, 0d, VideoScrubSlider.Maximum);
        }
        finally
        {
            _playerSyncing = false;
        }
        _previewAtSec = at;
        UpdateTimelinePlayhead(at);
        SetVideoLiveState("rendering");
        QueueLivePreview();
    }

    /// <summary>
    /// The player gave up mid-play: retry through a transcoded copy unless that is
    /// what just failed, else fall back to the scrub strip.
    /// </summary>
    private void OnPlayerFailed()
    {
        // The ready flag is cleared first so StopPlayback and the button state treat the player as
        // unusable.
        _playerReady = false;
        StopPlayback(renderFrame: false);
        var copy = _playingProxy;
        _playingProxy = null;
        Log("player: item failed while playing (copy=" + (copy?.ToString() ?? "no") + ")");
        // A failed transcoded copy is final; a failed direct file or remuxed copy gets one more
        // try through a transcode.
        if (copy != MacPlaybackProxy.Kind.Transcode)
        {
            var path = _videoPath;
            if (path != null && _videoSource != null && FfmpegTool.Locate() != null)
            {
                // Only a remuxed copy that failed is deleted; when the source itself failed, there
                // is no copy to delete.
                if (copy.HasValue) MacPlaybackProxy.Discard(path);
                StartPlaybackProxy(path, forceTranscode: true);
                UpdatePlayButtonState();
                SetVideoProgress("เล่นต่อเนื่องจากไฟล์นี้ตรง ๆ ไม่ได้ — กำลังทำสำเนาสำหรับเล่นในแอป ระหว่างนี้ใช้แถบเลื่อนเฟรมได้");
                QueueLivePreview();
                return;
            }
        }
        UpdatePlayButtonState();
        SetVideoProgress("เล่นต่อเนื่องไม่ได้กับไฟล์นี้ — ใช้แถบเลื่อนเฟรมดูทีละเฟรมได้เหมือนเดิม");
        QueueLivePreview();
    }

    private void SeekPlayer(double sec)
    {
        if (_player == null || !_playerReady) return;
        _player.Seek(Math.Max(0d, sec));
        ApplyPlaybackVolume(Math.Max(0d, sec));
        _overlayDirty = true;
    }

    private DispatcherTimer CreatePlayTimer()
    {
        // The timer runs at Render priority every 33 ms, about 30 ticks a second.
        var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        timer.Tick += PlayerTimer_Tick;
        return timer;
    }

    /// <summary>
    /// Player volume = slider × the original-audio region volume × its fade
    /// envelope at <paramref name="sec"/>, ducked while voice clips play.
    /// </summary>
    private void ApplyPlaybackVolume(double sec)
    {
        if (_player == null) return;
        var slider = Math.Clamp(VideoVolumeSlider.Value, 0d, 1d);
        var region = AudioRegionEditor.At(_videoProject?.OriginalAudio ?? new List<AudioRegion>(), sec)?.Volume ?? 1d;
        var fade = AudioFadeEnvelope.ValueAt(_videoProject?.OriginalAudioFade ?? new List<AudioFadePoint>(), sec);
        // Example: slider 0.8 × region 1 × fade 0.5 × duck 0.15 gives 0.06 while voice clips play.
        var duck = _videoVoiceDuckOriginal && AnyVoiceClip() ? 0.15 : 1d;
        _player.Volume = (float)Math.Clamp(slider * region * fade * duck, 0d, 1d);
    }

    private void VideoVolumeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (!_videoUiReady) return;
        ApplyPlaybackVolume(_player?.CurrentSeconds ?? 0d);
        // Raising the volume unmutes.
        if (e.NewValue > 0d && Equals(VideoMuteButton.Tag, "muted"))
            VideoMuteButton_Click(VideoMuteButton, new RoutedEventArgs());
    }

    private void VideoMuteButton_Click(object sender, RoutedEventArgs e)
    {
        var muted = !Equals(VideoMuteButton.Tag, "muted");
        VideoMuteButton.Tag = muted ? "muted" : "on";
        ToolTip.SetTip(VideoMuteButton, muted ? "เปิดเสียง" : "ปิดเสียง");
        VideoMuteButton.Opacity = muted ? 0.45 : 1d;
        if (_player != null) _player.Muted = muted;
        // Muting also stops the voice preview, so no dubbed audio keeps playing once the player is
        // muted.
        if (muted) _voicePreview?.Stop();
    }
}
