using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Views.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>The subtitle overlay over the playing video.</summary>
public sealed partial class VideoModeView
{

    // ---- subtitle overlay ----

    /// <summary>
    /// Fit the player box over the stage at the export's framed size: the box is
    /// the framed output contained in the stage, the picture is the whole source
    /// scaled and shifted so the crop fills the box, and the live subtitle scene
    /// is configured for the same box.
    /// </summary>
    private void LayoutPlaybackOverlay()
    {
        if (_playerBox == null || _playerImage is null || _liveSubLayer == null ||
            _videoSource is null || _videoPath is null) return;
        var stageW = VideoPreviewStage.Bounds.Width;
        var stageH = VideoPreviewStage.Bounds.Height;
        if (stageW < 10 || stageH < 10) return;

        // The framing is read from the user's current export settings.
        var spec = BuildVideoExportSpec(string.Empty);
        var src = _videoSource;
        var aspect = FfmpegArgsBuilder.AspectRatio(spec.Framing.Aspect, src.Width, src.Height);
        var (cropX, cropY, cropW, cropH) = FfmpegArgsBuilder.ComputeCrop(src.Width, src.Height, aspect,
            spec.Framing.Zoom, spec.Framing.PanX, spec.Framing.PanY);
        var (outW, outH) = FfmpegArgsBuilder.ComputeOutputSize(spec.Quality, cropW, cropH, aspect);
        if (outW <= 0 || outH <= 0) return;

        // CONTAIN the framed image in the measured stage — never exceed it.
        var fit = Math.Min(stageW / outW, stageH / outH);
        var winW = Math.Floor(outW * fit);
        var winH = Math.Floor(outH * fit);

        _playerBox.Width = winW;
        _playerBox.Height = winH;

        // The source is scaled so the crop spans the box, then shifted by the crop origin.
        var scale = winW / cropW;
        _playerImage.Width = src.Width * scale;
        _playerImage.Height = src.Height * scale;
        Canvas.SetLeft(_playerImage, -cropX * scale);
        Canvas.SetTop(_playerImage, -cropY * scale);
        // The cutout uses the same geometry as the picture, so the masked person lines up with the
        // video under the subtitles.
        if (_cutoutImage != null)
        {
            _cutoutImage.Width = _playerImage.Width;
            _cutoutImage.Height = _playerImage.Height;
            Canvas.SetLeft(_cutoutImage, -cropX * scale);
            Canvas.SetTop(_cutoutImage, -cropY * scale);
        }

        _liveSubLayer.Width = winW;
        _liveSubLayer.Height = winH;
        _liveOutW = outW;
        _liveOutH = outH;
        // The live scene lays text out at a 1080-high design size of the output's aspect.
        var designW = (int)Math.Round(1080d * outW / outH);
        _liveScene?.Configure(winW, winH, winH / 1080d, designW, 1080d);
        _overlayDirty = true;
    }

    internal int LiveStyleBuilds { get; private set; }
}
