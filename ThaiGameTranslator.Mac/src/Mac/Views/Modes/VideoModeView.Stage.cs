using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>The stage around the preview: busy overlay, still frame, guides, text position and export framing.</summary>
public sealed partial class VideoModeView
{
    private const string PlatformGuideTag = "platform-guide";

    /// <summary>The engine the foreground layer is rendered with; SAM 2.1 until the labels are applied.</summary>
    internal static string MaskEngineLabel => _maskEngineLabel ?? SamEngineLabel;

    /// <summary>Dims the stage with a message; a known percent (0–100) also moves the progress bar.</summary>
    private void ShowStageBusy(string text, double? percent = null)
    {
        VideoStageBusyText.Text = percent is { } p ? $"{text} {p:0}%" : text;
        VideoStageBusyOverlay.IsVisible = true;
        if (percent is { } value) VideoProgressBar.Value = Math.Clamp(value, 0, 100);
    }

    private void HideStageBusy() => VideoStageBusyOverlay.IsVisible = false;

    /// <summary>ffmpeg progress (0–1) on the stage overlay.</summary>
    private void ShowStageProgress(string text, double fraction) => ShowStageBusy(text, Math.Clamp(fraction, 0, 1) * 100);

    private static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The live-preview state under the stage: rendering, ok, fail or playing.</summary>
    private void SetVideoLiveState(string state)
    {
        VideoLiveText.Text = state switch
        {
            "rendering" => "กำลังทำภาพตัวอย่าง…",
            "playing" => "กำลังเล่น",
            "fail" => "ทำภาพตัวอย่างไม่สำเร็จ",
            _ => "พรีวิวสด",
        };
    }

    /// <summary>Shows a rendered still; the file is read into memory so the caller may delete it.</summary>
    private void SetPreviewBitmap(string pngPath)
    {
        if (!File.Exists(pngPath)) return;
        Bitmap bitmap;
        using (var stream = File.OpenRead(pngPath)) bitmap = new Bitmap(stream);
        var old = _previewBitmap;
        _previewBitmap = bitmap;
        VideoPreviewImage.Source = bitmap;
        VideoDropHint.IsVisible = false;
        old?.Dispose();
        UpdatePreviewGuides();
    }

    /// <summary>The scrub bar spans the loaded clip and starts at its head.</summary>
    private void ResetScrubBar()
    {
        VideoScrubSlider.Maximum = Math.Max(0.01, _videoSource?.DurationSec ?? 0.01);
        VideoScrubSlider.Value = 0;
        VideoScrubBar.IsVisible = _videoSource != null;
    }

    /// <summary>The preview's tooltip tells where the text is anchored.</summary>
    private void UpdateTextPosStatus()
    {
        var (x, y) = CurrentTextAnchor();
        ToolTip.SetTip(VideoPreviewStage, _videoPosX is null || _videoPosY is null
            ? "ตำแหน่งข้อความตามสไตล์ — ลากข้อความบนภาพเพื่อย้าย"
            : $"ตำแหน่งข้อความ {x * 100:0}% , {y * 100:0}% — กด “คืนตำแหน่งข้อความ” เพื่อกลับไปตามสไตล์");
    }

    private static T Place<T>(T control, double left, double top) where T : Control
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        return control;
    }

    /// <summary>Which cue each burned track shows at <paramref name="sec"/>.</summary>
    private static string ActiveCuesKey(IReadOnlyList<SubtitleTrack> tracks, double sec)
        => string.Join("|", tracks.Select(t => t.Cues.FindIndex(c => c.StartSec <= sec && sec < c.EndSec)));

    /// <summary>
    /// Draws the live subtitles over the playing video. The fitted style is rebuilt only when the
    /// style changed or another set of cues comes on screen.
    /// </summary>
    private void RenderLiveOverlay(double sec)
    {
        if (_liveScene is null || _videoProject is null || _liveOutW <= 0 || _liveOutH <= 0) return;
        var tracks = _videoProject.BurnTracks.Where(t => t.Cues.Count > 0).ToList();
        var key = ActiveCuesKey(tracks, sec);
        if (_overlayDirty || _liveStyle is null || key != _liveStyleCues)
        {
            _liveStyle = MacTextFit.ForRender(BuildVideoStyle(), _liveOutW, _liveOutH, _videoProject.BurnTracks);
            _liveStyleCues = key;
            LiveStyleBuilds++;
        }
        _liveScene.Render(tracks, _liveStyle, sec, ref _overlayDirty, AllPresets());
    }

    /// <summary>SAM 2.1 when its helper is installed; otherwise Apple Vision where macOS offers it.</summary>
    private void ApplyMaskEngineLabels()
    {
        _maskEngineLabel = Sam2MaskTool.Locate() is null && Services.Video.MacForegroundMask.IsSupported
            ? VisionEngineLabel
            : SamEngineLabel;
        VideoLayerSamCheckBox.Content = $"ซ้อนเลเยอร์ฉากหน้า ({MaskEngineLabel})";
        ToolTip.SetTip(VideoLayerSamCheckBox, MaskEngineLabel == VisionEngineLabel
            ? VisionNote
            : $"{SamEngineLabel} ติดตามคน/สัตว์/สิ่งของทั้งคลิป แล้ววางซับไว้หลังวัตถุ");
        RefreshTextBehindUi();
    }

    /// <summary>A press on the preview picks the text up; moves and the release are handled by the stage.</summary>
    private void HookTextDrag()
    {
        VideoPreviewStage.PointerPressed += (_, e) =>
        {
            double w = VideoGuideLayer.Width, h = VideoGuideLayer.Height;
            if (_videoPlaying || !(w > 2) || !(h > 2) || !e.GetCurrentPoint(VideoGuideLayer).Properties.IsLeftButtonPressed) return;
            (_posDragX0, _posDragY0) = CurrentTextAnchor();
            _posDragStart = e.GetPosition(VideoGuideLayer);
            _posDragging = true;
            _posSnapped = false;
            VideoPreviewStage.Cursor = new Cursor(StandardCursorType.SizeAll);
            e.Pointer.Capture(VideoPreviewStage);
            DrawTextPositionGuide(w, h);
            e.Handled = true;
        };
    }

    /// <summary>A clip named by TGT_VIDEO_QA_FIXTURE opens when the view is ready, without transcribing.</summary>
    private async Task LoadVideoQaFixtureAsync()
    {
        var path = Environment.GetEnvironmentVariable("TGT_VIDEO_QA_FIXTURE");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        Log("qa fixture " + path);
        await SelectVideoFileAsync(path, false);
    }

    private VideoFraming BuildVideoFraming() => new()
    {
        Aspect = _videoAspect,
        Zoom = VideoZoomSlider.Value,
        PanX = VideoPanXSlider.Value,
        PanY = VideoPanYSlider.Value,
    };

    /// <summary>The export as the controls stand: quality, frame rate and framing.</summary>
    private VideoExportSpec BuildVideoExportSpec(string outputPath) => new()
    {
        OutputPath = outputPath,
        Quality = VideoTag(VideoQualityComboBox, ExportQuality.FullHd1080),
        Framing = BuildVideoFraming(),
        Fps = VideoTag<double?>(VideoFpsComboBox, null),
    };

    /// <summary>The size the export will have, e.g. "ส่งออก 1080×1920 · 9:16".</summary>
    private void UpdateExportTargetText()
    {
        if (_videoSource is not { Width: > 0, Height: > 0 } src)
        {
            VideoExportTargetText.Text = "ส่งออก " + _platform.ExportNote;
            return;
        }
        var spec = BuildVideoExportSpec(string.Empty);
        var aspect = FfmpegArgsBuilder.AspectRatio(spec.Framing.Aspect, src.Width, src.Height);
        var (_, _, cropW, cropH) = FfmpegArgsBuilder.ComputeCrop(src.Width, src.Height, aspect,
            spec.Framing.Zoom, spec.Framing.PanX, spec.Framing.PanY);
        var (outW, outH) = FfmpegArgsBuilder.ComputeOutputSize(spec.Quality, cropW, cropH, aspect);
        VideoExportTargetText.Text = $"ส่งออก {outW}×{outH} · {_platform.Name}";
    }

    private void SetAspect(VideoAspect aspect)
    {
        _videoAspect = aspect;
        _overlayDirty = true;
    }

    /// <summary>A platform brings its canvas shape and the safe areas its own buttons cover.</summary>
    private void ApplyPlatform(PlatformGuide platform)
    {
        _platform = platform;
        SetAspect(platform.Aspect);
        UpdateExportTargetText();
        UpdatePreviewGuides();
        if (_videoPath != null) QueueLivePreview();
    }

    /// <summary>Lays the guide layer over the shown picture and outlines the platform's safe area.</summary>
    private void UpdatePreviewGuides()
    {
        var shown = VideoPreviewImage.Source is null ? default : VideoPreviewImage.Bounds;
        VideoGuideLayer.Width = shown.Width;
        VideoGuideLayer.Height = shown.Height;
        for (int i = VideoGuideLayer.Children.Count - 1; i >= 0; i--)
            if (VideoGuideLayer.Children[i] is Control { Tag: PlatformGuideTag })
                VideoGuideLayer.Children.RemoveAt(i);
        double w = shown.Width, h = shown.Height;
        if (w > 2 && h > 2 && (_platform.TopUi > 0 || _platform.BottomUi > 0 || _platform.RightRail > 0))
        {
            VideoGuideLayer.Children.Add(Place(new Rectangle
            {
                Width = w * (1 - _platform.RightRail) - w * 0.05,
                Height = h * (1 - _platform.TopUi - _platform.BottomUi),
                Stroke = Brush.Parse("#66FACC15"),
                StrokeThickness = 1,
                StrokeDashArray = [3, 3],
                IsHitTestVisible = false,
                Tag = PlatformGuideTag,
            }, w * 0.05, h * _platform.TopUi));
        }
        DrawTextPositionGuide(w, h);
    }

    /// <summary>A freshly loaded clip with sound and no subtitles yet goes straight to transcription.</summary>
    private async Task MaybeAutoTranscribeAsync()
    {
        if (_videoBusy || _videoSource is not { HasAudio: true } || _videoProject is not { Tracks.Count: 0 }) return;
        await VideoTranscribeAndTranslateAsync();
    }

    /// <summary>Reads the clip's sound as 8 kHz mono PCM through ffmpeg and keeps one peak per bar.</summary>
    private async Task LoadVideoWaveformAsync(FfmpegPaths tools, string path, CancellationToken ct)
    {
        _videoPeaks = [];
        if (_videoSource is not { HasAudio: true } src) return;
        var psi = new System.Diagnostics.ProcessStartInfo(tools.Ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in FfmpegArgsBuilder.WaveformPcmArgs(path)) psi.ArgumentList.Add(a);
        using var proc = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("เรียก ffmpeg ไม่ได้");
        _ = proc.StandardError.ReadToEndAsync(ct);
        using var pcm = new MemoryStream();
        using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch (InvalidOperationException) { } }))
        {
            await proc.StandardOutput.BaseStream.CopyToAsync(pcm, ct);
            await proc.WaitForExitAsync(CancellationToken.None);
        }
        ct.ThrowIfCancellationRequested();
        // About ten bars a second, between 200 and 4000 bars.
        var bars = Math.Clamp((int)(src.DurationSec * 10), 200, 4000);
        _videoPeaks = proc.ExitCode == 0 ? FfmpegArgsBuilder.PcmToPeaks(pcm.ToArray(), bars) : [];
        Log($"waveform bars={_videoPeaks.Length} pcm={pcm.Length}");
    }

    private sealed partial class wx
    {
        public VideoModeView hvi = null!;
        public Control hit = null!;
        public double px;
        public Func<double, double> hvk = null!;
        public Func<double, double> hvj = null!;
    }
}
