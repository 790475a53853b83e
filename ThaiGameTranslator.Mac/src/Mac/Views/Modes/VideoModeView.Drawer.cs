/*
 * Supplies the video mode's lookup tables, the extras drawer and the playback timer handler. The
 * drawer rebuilds its buttons from the current project, busy flag and video path, and every action
 * closes the drawer before handing off to the save, open, export or import handlers, mostly
 * without awaiting the task. The timer tick keeps the frame image, cutout, scrub slider, voice
 * preview and live overlay in step with the player position, and rewinds at the end. The remaining
 * small handlers forward pointer, splitter, bounds and visibility events to methods such as
 * EndTextPositionDrag, EndLayerDrag and ExitFadeEdit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// Video mode: pick a video, edit and voice its subtitle tracks, save projects, and export the result.
/// </summary>
public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Each entry keeps its leading dot and is lower-case.
    /// </summary>
    internal static readonly string[] VideoExtensions =
        { ".mp4", ".mov", ".mkv", ".webm", ".avi", ".m4v", ".mpg", ".mpeg", ".wmv" };

    /// <summary>
    /// Pairs a language code with its display label; the first entry is the auto-detect code rather
    /// than a language.
    /// </summary>
    internal static readonly (string Code, string Label)[] VideoSpokenLangs =
    {
        ("auto", "ตรวจอัตโนมัติ"),
        ("th", "ไทย"), ("en", "อังกฤษ"), ("ja", "ญี่ปุ่น"), ("zh", "จีน"), ("ko", "เกาหลี"),
        ("vi", "เวียดนาม"), ("id", "อินโดนีเซีย"), ("es", "สเปน"), ("fr", "ฝรั่งเศส"),
        ("de", "เยอรมัน"), ("ru", "รัสเซีย"),
    };

    /// <summary>
    /// Colours are #RRGGBB strings, the same form SetVideoTextColor stores as the text colour.
    /// </summary>
    internal static readonly (string Hex, string Name)[] VideoColors =
    {
        ("#FFFFFF", "ขาว"), ("#FFD400", "เหลือง"), ("#22D3EE", "ฟ้า"),
        ("#4ADE80", "เขียว"), ("#FB7185", "ชมพู"), ("#000000", "ดำ"),
    };

    /// <summary>
    /// Each guide ties a platform key to a target aspect, three fractional values and a size
    /// caption; the "none" guide pairs VideoAspect.Source with zeros.
    /// </summary>
    private static readonly PlatformGuide[] PlatformGuides =
    {
        new PlatformGuide("tiktok", "TikTok", VideoAspect.Vertical9x16, 0.111, 0.156, 0.068, "1080×1920 · 9:16"),
        new PlatformGuide("reels", "Reels", VideoAspect.Vertical9x16, 0.102, 0.177, 0.083, "1080×1920 · 9:16"),
        new PlatformGuide("shorts", "Shorts", VideoAspect.Vertical9x16, 0.102, 0.13, 0.068, "1080×1920 · 9:16"),
        new PlatformGuide("feed", "ฟีด 4:5", VideoAspect.Portrait4x5, 0, 0.09, 0.04, "1080×1350 · 4:5"),
        new PlatformGuide("youtube", "YouTube", VideoAspect.Wide16x9, 0, 0.08, 0.04, "1920×1080 · 16:9"),
        new PlatformGuide("none", "ต้นฉบับ", VideoAspect.Source, 0, 0, 0, "ขนาดเท่าต้นฉบับ"),
    };

    /// <summary>
    /// AspectOrder and AspectLabels are parallel arrays of five entries, so the label at index i
    /// describes AspectOrder[i], and reordering one requires reordering the other.
    /// </summary>
    private static readonly VideoAspect[] AspectOrder =
    {
        VideoAspect.Source, VideoAspect.Vertical9x16, VideoAspect.Portrait4x5, VideoAspect.Square1x1, VideoAspect.Wide16x9,
    };

    private static readonly string[] AspectLabels =
        { "เท่าต้นฉบับ", "9:16 (TikTok / Reels)", "4:5 (IG)", "1:1 (จัตุรัส)", "16:9 (YouTube)" };

    /// <summary>
    /// The word timings tile the cue exactly, each word starting where the previous one ends, from
    /// 0.15 to 2.25. The first two words keep a trailing space, so joining the words gives Text.
    /// </summary>
    private static readonly SubtitleCue GallerySample = new SubtitleCue
    {
        StartSec = 0.15,
        EndSec = 2.25,
        Text = "สวัสดี ทุกคน ครับ",
        Words = new List<SubtitleWord>
        {
            new SubtitleWord("สวัสดี ", 0.15, 0.85),
            new SubtitleWord("ทุกคน ", 0.85, 1.55),
            new SubtitleWord("ครับ", 1.55, 2.25),
        },
    };

    private void OnLicenseStateChanged(object? sender, EventArgs e)
    {
        // Post moves the work onto the UI thread, which the chip refresh needs whichever thread
        // raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            _licenseRefreshedAt = DateTime.MinValue;   // force a fresh fetch — the license just changed
            RefreshVideoLicenseChip();
            // The refresh task is discarded, so the handler returns without waiting for the fetch.
            _ = RefreshLicenseQuietlyAsync();
        });
    }

    /// <summary>
    /// Wraps the synchronous click handler in an already-completed Task so it can serve where an
    /// async callback is expected.
    /// </summary>
    private Task PickVideoAsync()
    {
        VideoPickFileButton_Click(this, new RoutedEventArgs());
        return Task.CompletedTask;
    }

    private Task OpenExportAsync()
    {
        OpenExportDrawer();
        return Task.CompletedTask;
    }

    private void FadeEditDoneButton_Click(object? sender, RoutedEventArgs e)
    {
        ExitFadeEdit();
    }

    private void CutoutImage_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a double-click enters fade editing; single clicks return without marking the event
        // handled.
        if (e.ClickCount != 2) return;
        // Marking the event handled stops the double-click from also reaching handlers further up
        // the tree.
        e.Handled = true;
        EnterFadeEdit();
    }

    /// <summary>Small icon button with a tooltip, for the preview overlay.</summary>
    internal static Button OverlayGlyphButton(string glyph, Action act, string tip)
    {
        // The fixed 18×18 size with a 9-point glyph keeps these buttons small enough to sit over
        // the preview.
        var b = new Button { Content = glyph, Classes = { "icon" }, Width = 18, Height = 18, FontSize = 9 };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => act();
        return b;
    }

    /// <summary>Video extras drawer: save project / resolution / export / voice / srt / import.</summary>
    private void FillVideoDrawer(StackPanel body)
    {
        // With no project, an empty list stands in, so the counts and loops below work without
        // null checks.
        var tracks = _videoProject?.Tracks ?? new();
        var burnTracks = _videoProject?.BurnTracks.ToList() ?? new List<SubtitleTrack>();
        // Both export buttons depend on this flag. It needs a free worker, at least one track and
        // a chosen video.
        bool canDeliver = !_videoBusy && tracks.Count > 0 && _videoPath != null;

        body.Children.Add(DrawerHeading("โปรเจกต์ (.tjt)"));
        // Once the project has a path, the label shows that file name and the button overwrites
        // it; otherwise it asks for a location.
        body.Children.Add(DrawerButton(
            _videoProjectPath is { } p ? $"บันทึกทับ “{Path.GetFileName(p)}”" : "บันทึกโปรเจกต์…",
            () => { CloseVideoDrawer(); _ = SaveVideoProjectAsync(saveAs: false); },
            enabled: _videoProject != null));
        body.Children.Add(DrawerButton("บันทึกเป็นไฟล์ใหม่…", () => { CloseVideoDrawer(); _ = SaveVideoProjectAsync(saveAs: true); }, enabled: _videoProject != null));
        body.Children.Add(DrawerButton("เปิดโปรเจกต์ที่บันทึกไว้…", () => { CloseVideoDrawer(); VideoOpenProjectButton_Click(this, new RoutedEventArgs()); }, enabled: !_videoBusy));
        body.Children.Add(DrawerNote("ไฟล์ .tjt เก็บซับทุกภาษา เสียงพากย์ ไทม์ไลน์ และสไตล์ · ตัววีดีโอเก็บเป็นพาธ — เปิดเครื่องอื่นแล้วพาธไม่ตรง ระบบจะให้เลือกไฟล์วีดีโอใหม่"));

        body.Children.Add(DrawerHeading("ความละเอียด"));
        var quality = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        // The items are copied into new ComboBoxItems because an Avalonia control can belong to
        // only one parent.
        foreach (var it in VideoQualityComboBox.Items.OfType<ComboBoxItem>())
            quality.Items.Add(new ComboBoxItem { Content = it.Content, Tag = it.Tag });
        quality.SelectedIndex = VideoQualityComboBox.SelectedIndex;
        // The sync runs one way, from the drawer combo into VideoQualityComboBox. A cleared
        // selection (-1) is not copied back.
        quality.SelectionChanged += (_, _) => { if (quality.SelectedIndex >= 0) VideoQualityComboBox.SelectedIndex = quality.SelectedIndex; };
        body.Children.Add(quality);

        body.Children.Add(DrawerHeading("วีดีโอ"));
        // With two burn tracks named A and B, the label appends the count 2 and "A · B".
        string burnLabel = burnTracks.Count <= 1
            ? "ฝังซับลงวีดีโอ"
            : $"ฝังซับลงวีดีโอ — ได้ {burnTracks.Count} ไฟล์ ({string.Join(" · ", burnTracks.Select(t => t.DisplayName))})";
        // Without a licence, the free limits are appended: VideoFreeExportSec with no decimals,
        // VideoFreeMaxShortSide, and a watermark notice.
        if (!VideoLicenseOwned) burnLabel += $"  ·  ยังไม่มีไลเซนส์: {VideoFreeExportSec:0} วิ · {VideoFreeMaxShortSide}p · ติดลายน้ำ";
        body.Children.Add(DrawerButton(burnLabel, () =>
        { CloseVideoDrawer(); ExportVideoAsync(SubtitleDelivery.Burn); }, primary: true, enabled: canDeliver));
        body.Children.Add(DrawerButton(
            burnTracks.Count <= 1
                ? "วีดีโอสะอาด + ไฟล์ซับแยก (.srt)"
                : $"วีดีโอสะอาด + ไฟล์ซับแยก ({burnTracks.Count} ภาษา)",
            () => { CloseVideoDrawer(); ExportVideoAsync(SubtitleDelivery.Sidecar); }, enabled: canDeliver));
        // When delivery is blocked, a missing video path decides the message; otherwise the
        // no-subtitles message is shown.
        if (!canDeliver)
            body.Children.Add(DrawerNote(_videoPath == null ? "ยังไม่ได้เลือกไฟล์วีดีโอ" : "ยังไม่มีซับ — ถอดเสียงหรือนำเข้า .srt ก่อน"));

        body.Children.Add(DrawerHeading("เสียงพากย์"));
        if (tracks.Count == 0)
        {
            body.Children.Add(DrawerNote("ยังไม่มีซับ — ถอดเสียงก่อน"));
        }
        else
        {
            foreach (var t in tracks)
            {
                // The voiced-cue count chooses between the "add more voice" and "generate voice"
                // labels and decides whether a clear button is added.
                int haveVoice = VoicedCueCount(t);
                // Each iteration of foreach gets its own t, so every lambda acts on its own track.
                body.Children.Add(DrawerButton(
                    haveVoice > 0
                        ? $"เจนเสียงเพิ่มสำหรับ “{t.DisplayName}” (มีแล้ว {haveVoice}/{t.Cues.Count} ท่อน)"
                        : $"เจนเสียงจากซับ “{t.DisplayName}” ({t.Cues.Count} ท่อน)",
                    () => { CloseVideoDrawer(); _ = GenerateVoiceForTrackAsync(t); }, enabled: t.Cues.Count > 0 && !_videoBusy));
                if (haveVoice > 0)
                    body.Children.Add(DrawerButton($"ล้างเสียงพากย์ “{t.DisplayName}”", () => { CloseVideoDrawer(); ClearVoiceForTrack(t); }, enabled: true));
            }

            body.Children.Add(DrawerNote("อัดเสียงเองได้ที่ปุ่ม 🎙 ข้างช่องแก้ข้อความของท่อนที่เลือก"));
            var duck = new CheckBox { Content = "ลดเสียงต้นฉบับลงตอนมีเสียงพากย์", IsChecked = _videoVoiceDuckOriginal, Margin = new Thickness(0, 6, 0, 0), FontSize = 12 };
            // The checkbox writes straight into _videoVoiceDuckOriginal, so the setting takes
            // effect without any separate apply step.
            duck.IsCheckedChanged += (_, _) => _videoVoiceDuckOriginal = duck.IsChecked == true;
            body.Children.Add(duck);
        }

        body.Children.Add(DrawerHeading("ไฟล์ซับ (.srt)"));
        if (tracks.Count == 0)
        {
            body.Children.Add(DrawerNote("ยังไม่มีซับ — ถอดเสียงก่อน"));
        }
        else
        {
            // The save-all button shows the track count, which is also the number of .srt files it
            // announces.
            body.Children.Add(DrawerButton($"บันทึกทุกภาษา ({tracks.Count} ไฟล์)", () => { CloseVideoDrawer(); _ = SaveAllSrtAsync(); }, enabled: true));
            foreach (var t in tracks)
                body.Children.Add(DrawerButton($"บันทึกเฉพาะ “{t.DisplayName}” ({t.Cues.Count} ท่อน)", () => { CloseVideoDrawer(); _ = SaveSingleTrackSrtAsync(t); }, enabled: true));
        }

        body.Children.Add(DrawerHeading("นำเข้า"));
        // Importing is allowed only when the project already has tracks and no work is running.
        body.Children.Add(DrawerButton("โหลด .srt ที่แก้มาแล้วกลับเข้าโปรเจกต์", () => { CloseVideoDrawer(); VideoLoadSubsButton_Click(this, new RoutedEventArgs()); }, enabled: !_videoBusy && tracks.Count > 0));
    }

    // Drawer → existing handlers.
    private void VDSaveProject() { CloseVideoDrawer(); _ = SaveVideoProjectAsync(saveAs: false); }
    /// <summary>
    /// These shortcuts repeat the drawer button actions: each closes the drawer before calling the
    /// same handler.
    /// </summary>
    private void VDSaveProjectAs() { CloseVideoDrawer(); _ = SaveVideoProjectAsync(saveAs: true); }
    private void VDOpenProject() { CloseVideoDrawer(); VideoOpenProjectButton_Click(this, new RoutedEventArgs()); }
    private void VDBurn() { CloseVideoDrawer(); ExportVideoAsync(SubtitleDelivery.Burn); }
    private void VDDeliverables() { CloseVideoDrawer(); ExportVideoAsync(SubtitleDelivery.Sidecar); }
    private void VDSaveSrt() { CloseVideoDrawer(); _ = SaveAllSrtAsync(); }
    private void VDLoadSrt() { CloseVideoDrawer(); VideoLoadSubsButton_Click(this, new RoutedEventArgs()); }

    private void LayerStrip_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // An in-progress layer drag is ended with a null argument when capture is lost, so the
        // drag state does not linger.
        if (_layerDragKind.HasValue) EndLayerDrag(null);
    }

    /// <summary>Trims whitespace, a byte-order mark and surrounding quotes from an imported field.</summary>
    internal static string CleanField(string s) => s.Trim().Trim('\uFEFF').Trim('"').Trim();

    /// <summary>
    /// Both track checks dereference _videoProject with the null-forgiving operator, so callers
    /// need a loaded project or they get a NullReferenceException.
    /// </summary>
    private bool IsTrackInProject(SubtitleTrack t) => _videoProject!.Tracks.Contains(t);

    private bool HasTrack(SubtitleTrack t) => _videoProject!.Tracks.Contains(t);

    private void PlayerTimer_Tick(object? sender, EventArgs e)
    {
        if (!_videoPlaying || _player == null) return;
        // Status 2 is treated as a player failure: OnPlayerFailed runs and the rest of the tick is
        // skipped.
        if (_player.Status == 2)
        {
            OnPlayerFailed();
            return;
        }

        // The position is read before the frame update, and the same value drives the volume,
        // slider, overlay and end check for this tick.
        double position = _player.CurrentSeconds;
        bool newFrame = _player.TryUpdateFrame();
        if (newFrame && _playerImage != null)
        {
            // Source is reassigned only when the player hands out a different frame object.
            // InvalidateVisual still forces a redraw when the object is unchanged.
            if (!ReferenceEquals(_playerImage.Source, _player.Frame)) _playerImage.Source = _player.Frame;
            // The cutout follows the new frame only when it already shows a source.
            if (_cutoutImage?.Source != null && !ReferenceEquals(_cutoutImage.Source, _player.Frame)) _cutoutImage.Source = _player.Frame;
            _playerImage.InvalidateVisual();
        }
        // The surface appears on the first new frame or after 30 ticks without one. The counter
        // only grows on frameless ticks, because || skips the increment when newFrame is true.
        if (_awaitingFirstPlayFrame && (newFrame || ++_firstPlayFrameWaitTicks >= 30))
            RevealPlayerSurface(newFrame);

        ApplyPlaybackVolume(position);
        // The voice preview gets the slider volume clamped to 0–1 and is muted when the mute
        // button's Tag is the string "muted".
        _voicePreview?.Tick(position, Math.Clamp(VideoVolumeSlider.Value, 0, 1), VideoMuteButton.Tag is string tag && tag == "muted");

        // The flag marks this slider update as coming from the player, and finally clears it even
        // if setting Value throws.
        _playerSyncing = true;
        try { VideoScrubSlider.Value = Math.Clamp(position, 0, VideoScrubSlider.Maximum); }
        finally { _playerSyncing = false; }

        RenderLiveOverlay(position);
        UpdateForegroundCutout(position);
        // Playback within 0.05 s of the end counts as finished, so a 10 s video stops and rewinds
        // to 0 once the position reaches 9.95.
        if (_videoSource != null && position >= _videoSource.DurationSec - 0.05)
        {
            StopPlayback(true);
            _player.Seek(0);
        }
    }

    /// <summary>
    /// Ending the text drag on both release and capture loss keeps it from sticking when the
    /// pointer leaves without a release.
    /// </summary>
    private void PreviewBg_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e) => EndTextPositionDrag();

    private void PreviewBg_PointerCaptureLost(object? sender, Avalonia.Input.PointerCaptureLostEventArgs e) => EndTextPositionDrag();

    /// <summary>Lets pending layout and rendering run before continuing.</summary>
    internal static Task YieldToRenderAsync()
        => Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background).GetTask();

    private void SetVideoTextColor(string hex)
    {
        // The colour is stored first so OnStyleChanged sees the new value.
        _videoTextColorHex = hex;
        OnStyleChanged();
    }

    private void Splitter_DragCompleted(object? sender, VectorEventArgs e)
    {
        // The cast assumes the handler is attached only to GridSplitter instances.
        OnSplitterDragCompleted((GridSplitter)sender!);
    }

    private void PreviewHost_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only bounds changes re-run the guide and overlay layout; all other property changes are
        // ignored.
        if (e.Property == Visual.BoundsProperty)
        {
            UpdatePreviewGuides();
            LayoutPlaybackOverlay();
        }
    }

    private void VideoTabAnim_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // The gallery timer only starts here when the tab animation becomes visible; hiding it
        // does not stop the timer.
        if (e.Property == Visual.IsVisibleProperty && VideoTabAnim.IsVisible)
            _galleryTimer?.Start();
    }

    /// <summary>
    /// Items are appended without clearing the box, and SelectedIndex 0 then selects whichever item
    /// was already first.
    /// </summary>
    internal static void FillCombo<T>(ComboBox box, (string Label, T Value)[] items)
    {
        foreach (var (label, value) in items)
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        box.SelectedIndex = 0;
    }
}
