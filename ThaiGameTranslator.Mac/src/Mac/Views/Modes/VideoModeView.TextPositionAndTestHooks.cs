/*
 * Lets the user drag where subtitle text sits over the video preview, and gives a test harness
 * internal hooks to read and drive the view. A pointer move turns the pixel offset since the drag
 * began into a 0‥1 fraction of the guide layer, clamps it inside the style's safe insets, snaps it
 * to the horizontal centre, and stores it in _videoPosX/_videoPosY. Each change redraws the guide
 * shapes, updates the status, marks the overlay dirty and queues a live preview. The hooks wrap
 * private handlers and fields. One of them compares where bright text lands in the preview with
 * where it lands in an offscreen render sized like the export.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Video;

namespace ThaiGameTranslator.Mac.Views.Modes
{
    public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
    {
        private void VideoStage_PointerMoved(object? sender, PointerEventArgs e)
        {
            // Moves are ignored unless a drag is active, so plain hovering never changes the
            // position.
            if (!_posDragging) return;
            double w = VideoGuideLayer.Width, h = VideoGuideLayer.Height;
            // Written as !(w > 2) so that NaN also returns early; Avalonia leaves Width as NaN
            // when it is unset, and dividing by a tiny or NaN size would give a useless fraction.
            if (!(w > 2) || !(h > 2)) return;
            var p = e.GetPosition(VideoGuideLayer);
            SubtitleStyle style = BuildVideoStyle();
            // The offset is a fraction of the layer size. For example, a start of 0.5 and a 96 px
            // move on a 960 px layer gives 0.6. Both bounds are pulled in by CenterSnapFrac beyond
            // the safe insets.
            double x = Math.Clamp(_posDragX0 + (p.X - _posDragStart.X) / w,
                style.SafeInsetLeft + CenterSnapFrac, 1 - style.SafeInsetRight - CenterSnapFrac);
            double y = Math.Clamp(_posDragY0 + (p.Y - _posDragStart.Y) / h,
                style.SafeInsetTop + CenterSnapFrac, 1 - style.SafeInsetBottom - CenterSnapFrac);
            // Horizontal only: any x within CenterSnapFrac of 0.5 becomes exactly 0.5, and
            // _posSnapped tells the guide drawing to show the locked look.
            bool snapped = Math.Abs(x - 0.5) < CenterSnapFrac;
            if (snapped) x = 0.5;
            // An unchanged position skips the redraw and preview queueing that every other move
            // triggers.
            if (_videoPosX == x && _videoPosY == y) return;
            _videoPosX = x;
            _videoPosY = y;
            _posSnapped = snapped;
            DrawTextPositionGuide(w, h);
            UpdateTextPosStatus();
            _overlayDirty = true;
            QueueLivePreview();
        }

        private void EndTextPositionDrag()
        {
            // Guards against double ending, such as release followed by capture loss.
            if (!_posDragging) return;
            _posDragging = false;
            VideoPreviewStage.Cursor = Cursor.Default;
            // _posDragging is already false here, so this call only removes the guide shapes.
            DrawTextPositionGuide(VideoGuideLayer.Width, VideoGuideLayer.Height);
            UpdateTextPosStatus();
            QueueLivePreview();
        }

        /// จุดยึดของของขอบบนผืนงาน — ตรงที่ข้อความจะยึด (สัดส่วน 0‥1)
        private (double X, double Y) CurrentTextAnchor()
        {
            // An explicit dragged position wins only when both axes are set; otherwise the anchor
            // comes from the style.
            if (_videoPosX is { } px && _videoPosY is { } py) return (px, py);
            SubtitleStyle style = BuildVideoStyle();
            // กล่องจริงของของขอบ — ความสูงบรรทัด 1.25 เท่า × บรรทัด
            double boxH = style.FontSizePx * 1.25 * Math.Max(1, style.MaxLines);
            double ax = style.Alignment == SubtitleAlignment.Left ? 0.25
                : style.Alignment == SubtitleAlignment.Right ? 0.75 : 0.5;
            // Margins and box height are divided by 1080. For example, a margin of 60 with boxH
            // 100 gives (60+50)/1080 ≈ 0.102 for Top, and 1 − 0.102 ≈ 0.898 for Bottom.
            double ay = style.VerticalPosition == SubtitleVerticalPosition.Middle ? 0.5
                : style.VerticalPosition == SubtitleVerticalPosition.Top
                    ? (style.MarginVerticalPx + boxH / 2) / 1080.0
                    : 1 - (style.MarginVerticalPx + boxH / 2) / 1080.0;
            // The result is kept within 0.05‥0.95 so the guide dot never sits on the stage edge.
            return (Math.Clamp(ax, 0.05, 0.95), Math.Clamp(ay, 0.05, 0.95));
        }

        private void DrawTextPositionGuide(double w, double h)
        {
            // Walks backwards so RemoveAt does not shift the indexes still to be visited. Only
            // children tagged PosGuideTag are removed, so other layer content stays.
            for (int i = VideoGuideLayer.Children.Count - 1; i >= 0; i--)
            {
                if (VideoGuideLayer.Children[i] is Control ctl && ctl.Tag is string tag && tag == PosGuideTag)
                    VideoGuideLayer.Children.RemoveAt(i);
            }
            // Clearing comes first, so calling this when no drag is active simply leaves the layer
            // without guides.
            if (!_posDragging || w <= 2 || h <= 2) return;

            // The snapped state gets a solid colour, while the free state uses a semi-transparent
            // one, matching the thicker solid line below.
            var guideColor = _posSnapped ? Color.Parse("#22D3EE") : Color.FromArgb(0x99, 0x38, 0xBD, 0xF8);

            // เส้นกึ่งกลาง — สว่าง + ทึบเมื่อติดล็อก (ให้รู้ชัดว่าจะอยู่ตรงกลางพอดี)
            VideoGuideLayer.Children.Add(new Line
            {
                StartPoint = new Point(w / 2, 0),
                EndPoint = new Point(w / 2, h),
                Stroke = new SolidColorBrush(guideColor),
                StrokeThickness = _posSnapped ? 2 : 1,
                StrokeDashArray = _posSnapped ? null : new Avalonia.Collections.AvaloniaList<double> { 4, 4 },
                IsHitTestVisible = false,
                Tag = PosGuideTag,
            });

            // จุดยึด — ข้อความจะอยู่ตรงที่นี่
            var (ax, ay) = CurrentTextAnchor();
            // The 10 px dot is offset by half its size so its centre lands on the anchor fraction
            // scaled to layer pixels.
            VideoGuideLayer.Children.Add(Place(new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = new SolidColorBrush(guideColor),
                Stroke = Brush.Parse("#0B1220"),
                StrokeThickness = 1.5,
                IsHitTestVisible = false,
                Tag = PosGuideTag,
            }, ax * w - 5, ay * h - 5));

            if (_posSnapped)
            {
                // The label sits 6 px right of the centre line and 6 px from the top, and appears
                // only while snapped.
                VideoGuideLayer.Children.Add(Place(new Border
                {
                    Background = new SolidColorBrush(guideColor),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1),
                    IsHitTestVisible = false,
                    Tag = PosGuideTag,
                    Child = new TextBlock { Text = "กึ่งกลาง", FontSize = 10.5, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#0B1220") },
                }, w / 2 + 6, 6));
            }
        }

        private void VideoTextPosReset_Click(object? sender, RoutedEventArgs e)
        {
            // Clearing both axes makes CurrentTextAnchor fall back to the style-derived anchor.
            _videoPosX = null;
            _videoPosY = null;
            UpdateTextPosStatus();
            _overlayDirty = true;
            QueueLivePreview();
        }

        /// <summary>คำตอบของ modal สำหรับการทดสอบ</summary>
        internal Func<string, bool?>? SelfTestAnswer { get; set; }

        /// <summary>ปลดล็อก license ชั่วคราว โดยไม่คง flag ไว้จริง</summary>
        internal bool? LicenseOverride { get; set; }

        /// <summary>
        /// The Test* members below read private fields or control text directly; text getters turn
        /// null into an empty string.
        /// </summary>
        internal VideoProject? TestProject => _videoProject;
        /// <summary>source ที่เลือกไว้</summary>
        internal VideoSourceInfo? TestSource => _videoSource;
        internal string TestFileHeader => VideoFileText.Text ?? string.Empty;
        internal Control? TestStageChild => VideoPreviewImage;
        internal bool TestHasPreview => VideoPreviewImage.Source != null;
        /// <summary>
        /// Returns (0, 0) when no preview bitmap exists.
        /// </summary>
        internal (int W, int H) TestPreviewPixels => _previewBitmap != null
            ? (_previewBitmap.PixelSize.Width, _previewBitmap.PixelSize.Height) : (0, 0);
        /// <summary>ยอดจุดคลื่น — 0 = ไม่มี</summary>
        internal int TestPeaks => _videoPeaks.Length;
        internal bool TestPlayerReady => _playerReady;
        internal string TestPlayTip => ToolTip.GetTip(VideoPlayButton) as string ?? string.Empty;
        internal string TestSpokenLang => SelectedVideoSpokenLang();
        internal string TestStatus => VideoStageText.Text ?? string.Empty;
        /// <summary>
        /// Gives an empty string whenever the error panel is hidden, even if the body still holds
        /// old text.
        /// </summary>
        internal string TestError => VideoErrorPanel.IsVisible ? VideoErrorBody.Text ?? string.Empty : string.Empty;
        internal string TestLiveState => VideoLiveText.Text ?? string.Empty;
        internal string TestAsrChip => VideoAsrChipText.Text ?? string.Empty;
        internal string TestLicenseChip => VideoLicenseChipText.Text ?? string.Empty;
        internal string TestExportTarget => VideoExportTargetText.Text ?? string.Empty;
        /// <summary>ชื่อฟอนต์ที่เลือกอยู่ — "-" เมื่อไม่มี</summary>
        internal string TestFontFamily => VideoFontComboBox.SelectedItem as string ?? "-";
        internal void TestSetFontSize(double px) => VideoFontSizeSlider.Value = px;
        /// <summary>สัมประสิทธิ์ความกว้างกลิฟของ style ปัจจุบัน</summary>
        internal string TestGlyphFactor => MacTextFit.GlyphFactors(BuildVideoStyle()).ToString();
        internal bool TestLocalAsrReady => UseLocalAsr();
        internal int TestUndoDepth => _videoUndo.Count;
        internal bool TestBusy => _videoBusy;
        internal bool TestLicenseOwned => VideoLicenseOwned;

        internal Task TestLoadAsync(string path, bool autoTranscribe) => SelectVideoFileAsync(path, autoTranscribe);
        internal Task TestDownloadAsrAsync() => DownloadLocalAsrAsync();
        internal Task TestTranscribeAsync(bool priceConfirmed) =>
            VideoTranscribeAndTranslateAsync(priceConfirmed);

        /// <summary>
        /// The timer is stopped so it cannot queue a render of its own. The loop waits while a
        /// render is in progress, checking up to 200 times with a delay of VideoUndoDepth each
        /// time. The pending flag is then cleared and a render is queued at the requested time and
        /// awaited.
        /// </summary>
        internal async Task TestRenderPreviewAsync(double at)
        {
            _livePreviewTimer?.Stop();
            for (int i = 0; i < 200 && _previewRendering; i++) await Task.Delay(VideoUndoDepth);
            _previewPending = false;
            _previewAtSec = at;
            await QueueLivePreview();
        }

        internal Task<List<string>> TestExportAsync(SubtitleDelivery delivery, string path) =>
            ExportVideoAsync(path, delivery, false);
        internal List<string> TestWriteAllSrt(string path) => WriteAllSrt(path);
        /// <summary>นำเข้า SRT เป็นซับ (แปล) ลงภาษาที่เลือกอยู่</summary>
        internal bool TestLoadSrt(string path) => LoadSrtIntoTrack(path);
        internal bool TestSaveProject(string path) => SaveVideoProjectTo(path);
        internal Task TestOpenProjectAsync(string path) => OpenVideoProjectAsync(path);
        /// <summary>
        /// Ticking the checkbox starts the mask work. After a short wait, this polls every 250 ms
        /// until _maskRendering clears or ten minutes pass, and does not report which of the two
        /// happened.
        /// </summary>
        internal async Task TestRenderMaskAsync()
        {
            VideoLayerSamCheckBox.IsChecked = true;
            await Task.Delay(200);
            var deadline = DateTime.UtcNow.AddMinutes(10);
            while (_maskRendering && DateTime.UtcNow < deadline) await Task.Delay(250);
        }
        internal string TestMaskPath => BurnMaskPath();
        internal async Task<int> TestBuildMaskProxyAsync()
        {
            // NaN is unequal to every number, including itself, so no stored feather value can
            // match it before the proxy is ensured.
            _maskProxyFeather = double.NaN;
            await EnsureMaskProxyAsync();
            return _maskProxyCount;
        }
        internal void TestSetBackground(VideoBackgroundMode mode) =>
            SelectTag(VideoBgModeComboBox, mode);
        internal async Task TestChooseModalAsync()
        {
            var pick = await ChooseModalAsync(
                "ต้องการแปลเป็นอังกฤษใช่หรือไม่",
                "ใส่ซับอังกฤษ"
                + "\n\n" + "แปลจากไทย 2 ท่อน — ≈ 1 เครดิต (คิดตามจริง ส่วนที่แปลไม่สำเร็จคืนให้)"
                + "\n\n" + "แปลอัตโนมัติ = แปลให้เลย (ตัดต่อต่อได้ระหว่างแปล)\nสร้างเอง = คัดลอกข้อความไทยมาให้พิมพ์ทับ",
                "แปลอัตโนมัติ",
                "สร้างเอง",
                "ไม่ใส่ภาษานี้");
            // A null pick is logged as "cancel".
            Log("ui harness choose-modal answered=" + (pick?.ToString() ?? "cancel"));
        }
        internal Task TestBuyLicenseAsync() => BuyVideoLicenseAsync();

        /// <summary>ถอดติ๊กภาษาเดียว — ตรงกับการกดชิปข้างหน้าใน Mac (ต่างจาก SetTargets ที่ล้างทุกตัว)</summary>
        internal void TestUntickLanguage(string code)
        {
            // First throws if no chip carries that code, and the cast throws if a chip's Tag is
            // not a string.
            var chip = VideoTargetLangPanel.Children.OfType<CheckBox>().First(c => (string)c.Tag! == code);
            chip.IsChecked = false;
        }
        internal bool TestLangChipChecked(string code) =>
            VideoTargetLangPanel.Children.OfType<CheckBox>().First(c => (string)c.Tag! == code).IsChecked == true;

        internal bool TestAttachVoice(int trackIndex, int cueIndex, string audioPath)
        {
            // Returns false without changing anything when there is no project, the track index is
            // past the end, the cue index is past the end or the audio file does not exist.
            if (_videoProject == null || trackIndex >= _videoProject.Tracks.Count) return false;
            var cues = _videoProject.Tracks[trackIndex].Cues;
            if (cueIndex >= cues.Count || !File.Exists(audioPath)) return false;
            cues[cueIndex].VoiceAudioPath = audioPath;
            cues[cueIndex].VoiceSource = "record";
            RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
            return true;
        }
        internal async Task<(int Done, int Total)> TestGenerateVoiceAsync(int trackIndex)
        {
            if (_videoProject == null || trackIndex >= _videoProject.Tracks.Count) return (0, 0);
            var track = _videoProject.Tracks[trackIndex];
            // A token source is created only if none exists, so an existing one is reused.
            _videoCts ??= new CancellationTokenSource();
            await GenerateVoiceForTrackAsync(track);
            // Only cues whose audio path is set and whose file exists count as done, so it returns
            // counts such as (3, 5).
            int done = track.Cues.Count(c => !string.IsNullOrEmpty(c.VoiceAudioPath) && File.Exists(c.VoiceAudioPath!));
            return (done, track.Cues.Count);
        }
        internal void TestRefreshTracks() { PopulateVideoEditTracks(true); RefreshVideoCueGrid(-1, keepMultiSel: false); }
        internal void TestSetLocalAsr(bool on) => VideoLocalAsrCheckBox.IsChecked = on;
        internal void TestSetTargets(params string[] codes)
        {
            // Every chip ends up checked exactly when its tag is in codes; chips whose Tag is not
            // a string are unchecked.
            foreach (var c in VideoTargetLangPanel.Children.OfType<CheckBox>())
                c.IsChecked = codes.Contains(c.Tag as string);
        }
        internal void TestSetQuality(ExportQuality q) => SelectTag(VideoQualityComboBox, q);
        internal void TestSetPlatform(string id) => ApplyPlatform(PlatformGuides.First(p => p.Id == id));
        internal void TestSelectCue(int index) => RefreshVideoCueGrid(index, keepMultiSel: false);
        internal void TestSplitSelected() => VideoSplitCueButton_Click(this, new RoutedEventArgs());
        internal void TestUndo() => VideoUndoButton_Click(this, new RoutedEventArgs());
        internal void TestRedo() => VideoRedoButton_Click(this, new RoutedEventArgs());
        internal void TestCancel() => VideoCancelButton_Click(this, new RoutedEventArgs());

        internal Task TestAddLanguageAsync(string code)
        {
            var chip = VideoTargetLangPanel.Children.OfType<CheckBox>().First(c => (string)c.Tag! == code);
            // The flag is raised only around the IsChecked change and is reset in finally even if
            // that throws. The track is then added by calling AddLanguageTrackAsync directly, with
            // the chip text as label or the code when there is none.
            _syncingLangChips = true;
            try { chip.IsChecked = true; }
            finally { _syncingLangChips = false; }
            return AddLanguageTrackAsync(chip, code, chip.Content as string ?? code);
        }

        /// <summary>วัด bounding box ของพิกเซลสว่างทั้งทาง preview (Avalonia) และทาง export (scene → bitmap)</summary>
        internal async Task<(Avalonia.Rect Ui, Avalonia.Rect Export)> TestOverlayMatchAsync(double at)
        {
            // The previous override is kept and restored in finally, so the forced true lasts only
            // for this measurement.
            bool? before = LicenseOverride; LicenseOverride = true;
            try
            {
                await TestRenderPreviewAsync(at);
                var uiBox = _previewBitmap != null ? BrightBox(_previewBitmap) : default;
                var spec = BuildVideoExportSpec(string.Empty);
                var source = _videoSource!;
                double aspect = FfmpegArgsBuilder.AspectRatio(spec.Framing.Aspect, source.Width, source.Height);
                var crop = FfmpegArgsBuilder.ComputeCrop(source.Width, source.Height, aspect,
                    spec.Framing.Zoom, spec.Framing.PanX, spec.Framing.PanY);
                var (outW, outH) = FfmpegArgsBuilder.ComputeOutputSize(spec.Quality, crop.W, crop.H, aspect);
                // The offscreen render uses half the output size. For example, a 1920×1080 output
                // gives a 960×540 canvas.
                double outWd = Math.Floor(outW / 2d), outHd = Math.Floor(outH / 2d);
                var host = new Canvas { Width = outWd, Height = outHd };
                var stage = new Border { Width = outWd, Height = outHd, Background = Brushes.Black, Child = host };
                var scene = new SubtitleOverlayScene(host);
                // The scale is outHd/1080 and the width is given on a 1080-tall basis, so for
                // 1920×1080 it is a scale of 0.5 with width 1920 and height 1080.
                scene.Configure(outWd, outHd, outHd / 1080d, (int)Math.Round(1080d * outW / outH), 1080d);
                bool prem = true;
                // Only burn tracks that have cues are drawn, with text fitted against the full
                // output size rather than the halved canvas.
                scene.Render(_videoProject!.BurnTracks.Where(t => t.Cues.Count > 0).ToList(),
                    MacTextFit.ForRender(BuildVideoStyle(), outW, outH, _videoProject.BurnTracks),
                    at, ref prem, AllPresets());
                // The stage is measured and arranged by hand because it is never attached to a
                // window, and rendering it without layout would draw nothing useful.
                stage.Measure(new Avalonia.Size(outWd, outHd));
                stage.Arrange(new Avalonia.Rect(0, 0, outWd, outHd));
                using var rtb2 = new RenderTargetBitmap(new PixelSize((int)outWd, (int)outHd), new Vector(96, 96));
                rtb2.Render(stage);
                // Both boxes are fractions of their own bitmap, so preview and export can be
                // compared despite different pixel sizes.
                return (uiBox, BrightBox(rtb2));
            }
            finally { LicenseOverride = before; }
        }
        internal (bool Ok, Avalonia.Rect Box) TestSavePreview(string path)
        {
            // Without a preview bitmap, nothing is saved and the result is (false, default).
            if (_previewBitmap == null) return (false, default);
            _previewBitmap.Save(path);
            return (true, BrightBox(_previewBitmap));
        }
        internal bool TestRenderStageWithGlow(string path)
        {
            // The glow is started for the capture and always stopped in finally, even if rendering
            // or saving throws.
            StartVideoDropGlow();
            try
            {
                // A fixed 960×540 layout is forced so the capture does not depend on the current
                // window size.
                var size = new Avalonia.Size(960, 540);
                VideoStage.Measure(size);
                VideoStage.Arrange(new Avalonia.Rect(size));
                using var rtb = new RenderTargetBitmap(new PixelSize(960, 540));
                rtb.Render(VideoStage);
                rtb.Save(path);
                return File.Exists(path);
            }
            finally { StopVideoDropGlow(); }
        }

        /// <summary>bbox ของพิกเซลสว่าง (luma ≥150) หน่วย 0..1 — อ่านผ่าน WriteableBitmap BGRA</summary>
        private static Avalonia.Rect BrightBox(Bitmap bmp)
        {
            var pixels = bmp.PixelSize;
            // The pixels are copied into a premultiplied BGRA buffer so the byte order below is
            // known whatever the source format is.
            using var wb = new WriteableBitmap(pixels, new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);
            using var fb = wb.Lock();
            bmp.CopyPixels(fb, AlphaFormat.Premul);
            var row = new byte[fb.RowBytes];
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            for (int y = 0; y < pixels.Height; y++)
            {
                // Each row is copied using RowBytes as the stride, because a row can hold more
                // bytes than width × 4.
                Marshal.Copy(fb.Address + y * fb.RowBytes, row, 0, row.Length);
                for (int x = 0; x < pixels.Width; x++)
                {
                    byte b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2];
                    // Weighted luma below 150 is skipped, so dark and black pixels never widen the
                    // box.
                    if (0.299 * r + 0.587 * g + 0.114 * b < 150) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            // When no pixel passes, the result is the default zero rectangle. Otherwise the box is
            // inclusive. For example, minX 96 and maxX 863 on a 960 px width give x 0.1 and width
            // 768/960 = 0.8.
            return maxX < 0
                ? default
                : new Avalonia.Rect((double)minX / pixels.Width, (double)minY / pixels.Height,
                    (double)(maxX - minX + 1) / pixels.Width, (double)(maxY - minY + 1) / pixels.Height);
        }

        internal string TestPanelRoundTrip()
        {
            // The three panel sizes are captured before collapsing so they can be compared as a
            // tuple afterwards.
            var before = (_videoLeftWidth, _videoRightWidth, _videoBottomHeight);
            // ยุบ/คืน รอบเดียวมองไม่เห็น ทำ 2 รอบ
            for (int i = 0; i < 2; i++)
            {
                // Every panel is collapsed and then restored, twice over.
                SetVideoLeftCollapsed(true); SetVideoRightCollapsed(true); SetVideoBottomCollapsed(true);
                SetVideoLeftCollapsed(false); SetVideoRightCollapsed(false); SetVideoBottomCollapsed(false);
            }
            var after = (_videoLeftWidth, _videoRightWidth, _videoBottomHeight);
            // The saved layout file's text is included as-is, or "(none)" if it does not exist, so
            // the string shows what was persisted as well as what changed.
            var file = File.Exists(LayoutPath) ? File.ReadAllText(LayoutPath) : "(none)";
            return (before == after ? "same" : "CHANGED")
                 + $" before={before} after={after} cols=({VideoLeftCol.Width},{VideoRightCol.Width},{VideoBottomRow.Height}) file={file}";
        }
    }
}
