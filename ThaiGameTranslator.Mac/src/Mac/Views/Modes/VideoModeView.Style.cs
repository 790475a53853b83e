/*
 * Builds the video-mode subtitle styling controls once, then converts between those controls and a
 * SubtitleStyle in both directions. EnsureVideoUi fills each combo box, hooks events and runs the
 * first refreshes, returning early until a context exists. BuildVideoStyle reads the controls plus
 * the colour and position fields into a fresh style, while PushStyleToControls writes a style back
 * with _stylePushing raised so the change handlers stay quiet. Every style handler ends in
 * OnStyleChanged, which marks the overlay dirty, redraws guides, refreshes the cue grid when
 * tracks exist and queues a live preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView
{
    private void EnsureVideoUi()
    {
        if (_videoUiReady || _ctx == null) return; // skip but leave _videoUiReady false → retry next activation
        foreach (var (code, label) in VideoSpokenLangs)
        {
            // The shown label is only for display; the spoken-language code rides in Tag so it can
            // be read back by tag rather than by position.
            VideoSourceLangComboBox.Items.Add(new ComboBoxItem { Content = label, Tag = code });
        }
        VideoSourceLangComboBox.SelectedIndex = 0;

        PopulateLocalAsrModels();
        // Only an explicit true on the checkbox shows the local ASR panel; unchecked or
        // indeterminate hides it.
        VideoLocalAsrPanel.IsVisible = VideoLocalAsrCheckBox.IsChecked == true;

        FillCombo(VideoVPositionComboBox,
        [
            ("ล่าง", SubtitleVerticalPosition.Bottom),
            ("กลางจอ", SubtitleVerticalPosition.Middle),
            ("บน", SubtitleVerticalPosition.Top)
        ]);
        FillCombo(VideoAnimationComboBox,
        [
            ("ไล่สีตามเสียงพูด (คาราโอเกะ)", SubtitleAnimation.WordHighlight),
            ("ไม่มี", SubtitleAnimation.None),
            ("จางเข้า", SubtitleAnimation.FadeIn),
            ("เลื่อนขึ้น", SubtitleAnimation.SlideUp),
            ("พิมพ์ทีละตัว", SubtitleAnimation.Typewriter),
            ("ป๊อปทีละคำ", SubtitleAnimation.WordPop),
            ("เด้งลงมา", SubtitleAnimation.BounceDown),
            ("ไฮไลต์ทีละคำ", SubtitleAnimation.KaraokeSweep),
            ("สปริงเด้งเล็กน้อย", SubtitleAnimation.SpringPop),
            ("เรืองแสงคำที่พูด", SubtitleAnimation.Glow)
        ]);
        FillCombo(VideoQualityComboBox,
        [
            ("เท่าต้นฉบับ", ExportQuality.Source),
            ("480p (SD)", ExportQuality.Sd480),
            ("720p (HD)", ExportQuality.Hd720),
            ("1080p (Full HD)", ExportQuality.FullHd1080),
            ("1440p (2K)", ExportQuality.Qhd1440),
            ("2160p (4K)", ExportQuality.Uhd4K)
        ]);
        // This index depends on the order of the list just above (Source, 480p, 720p, 1080p), so
        // reordering those entries moves the default.
        VideoQualityComboBox.SelectedIndex = 3; // 1080p
        FillCombo(VideoBgModeComboBox,
        [
            ("คงพื้นหลังเดิม", VideoBackgroundMode.Keep),
            ("ลบพื้นหลัง — พื้นดำ", VideoBackgroundMode.Black),
            ("ลบพื้นหลัง — พื้นขาว", VideoBackgroundMode.White),
            ("เบลอพื้นหลัง", VideoBackgroundMode.Blur)
        ]);
        FillCombo(VideoAlignComboBox,
        [
            ("กึ่งกลาง", SubtitleAlignment.Center),
            ("ชิดซ้าย", SubtitleAlignment.Left),
            ("ชิดขวา", SubtitleAlignment.Right)
        ]);
        FillCombo(VideoAnimSpeedComboBox,
        [
            ("ปกติ", AnimationSpeed.Normal),
            ("ช้า", AnimationSpeed.Slow),
            ("เร็ว", AnimationSpeed.Fast)
        ]);
        // The "as source" entry has a null Tag, and a null Tag never matches the `is T` test in
        // VideoTag, so reading this combo returns the caller's fallback for it rather than null.
        FillCombo(VideoFpsComboBox,
        [
            ("ตามต้นฉบับ", (double?)null),
            ("24", (double?)24),
            ("25", (double?)25),
            ("30", (double?)30),
            ("50", (double?)50),
            ("60", (double?)60)
        ]);

        // Every installed font A–Z; the default is the preferred Thai-capable one among them.
        var fonts = Mac.Services.Video.MediaTools.InstalledFonts().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var name in fonts)
        {
            VideoFontComboBox.Items.Add(name);
        }
        // If the preferred Thai font is not among the installed names, IndexOf gives -1 and the
        // next line falls back.
        var findex = fonts.IndexOf(Mac.Services.Video.MediaTools.DefaultThaiFont(fonts));
        // Falls back to the first font, or to -1 (no selection) when no fonts were found, which
        // makes BuildVideoStyle use "Thonburi".
        VideoFontComboBox.SelectedIndex = findex >= 0 ? findex : (fonts.Count > 0 ? 0 : -1);

        PopulateVideoStyles();

        // Colour rows: hand-rolled swatches + hex boxes.
        SetupVideoColorPickers();

        HookLangChips();
        HookVideoDrop();
        HookTextDrag();
        VideoTimelineRuler.PointerPressed += OnRulerPressed;
        // The sender of DragCompleted is the splitter itself, so the cast lets one handler serve
        // all three splitters.
        foreach (var split in new[] { VideoLeftSplitter, VideoRightSplitter, VideoBottomSplitter })
            split.DragCompleted += (sender, _) => OnSplitterDragCompleted((GridSplitter)sender!);
        HookPanelClamp();
        // Guides and the playback overlay are placed relative to the preview image, so any change
        // to its bounds re-lays them out.
        VideoPreviewImage.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty) { UpdatePreviewGuides(); LayoutPlaybackOverlay(); }
        };
        // The gallery timer is started only when the animation tab turns visible; the
        // null-conditional skips it if no timer exists.
        VideoTabAnim.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty && VideoTabAnim.IsVisible)
                _galleryTimer?.Start();
        };
        // Selections made above fire change events while this flag is still false, so the style
        // handlers ignore them; the refreshes below run with it already set.
        _videoUiReady = true;

        RenderPresetGallery();
        ApplyPlatform(PlatformGuides[0]); // แนะนำทั่วไป — safe-area guides drawn over the composed preview
        ApplyEditorLayout();
        RefreshLocalAsrStatus();
        RefreshAsrChip();
        RefreshVideoLicenseChip();
        ApplyBusyUi();
        RefreshVideoCueGrid();
        ApplyMaskEngineLabels();
        RefreshTextBehindUi();
        VideoStageText.Text = "คงพื้นหลังเดิม";

        LoadVideoQaFixtureAsync();
        // Logs tool and model state at startup, printing "missing" when ffmpeg or whisper cannot
        // be located.
        Log($"ui ready ffmpeg={Core.Services.Video.FfmpegTool.Locate()?.Ffmpeg ?? "missing"} whisper={Mac.Services.Video.MediaTools.LocateWhisper()?.Exe ?? "missing"} " +
            $"model={SelectedLocalAsrModel().Id}:{LocalAsrModels.IsReady(SelectedLocalAsrModel())} font={VideoFontComboBox.SelectedItem}");
    }

    /// <summary>
    /// Takes styles from the first of the two data folders that yields at least one profile, else a
    /// built-in five-entry list, and preselects "general" or the first item.
    /// </summary>
    private void PopulateVideoStyles()
    {
        VideoStyleComboBox.Items.Clear();
        var styles = new List<(string Id, string Name)>();
        foreach (var dir in new[] { Path.Combine(AppContext.BaseDirectory, "data", "video-styles"), Path.Combine(AppContext.BaseDirectory, "data", "styles") })
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                // A folder that exists but loads zero profiles does not stop the loop, so the
                // second folder is still tried; a load error is logged and also moves on.
                styles = new StyleProfileLoader().LoadFromDirectory(dir).Select(s => (s.Id, s.Name)).ToList();
                if (styles.Count > 0) break;
            }
            catch (Exception ex) { Log("styles: " + ex.Message); }
        }
        if (styles.Count == 0)
            styles = [("general", "ทั่วไป"), ("wuxia", "กำลังภายใน"), ("historical", "ย้อนยุค"), ("thai_period", "ไทยพีเรียด"), ("ai_adaptive", "AI ปรับตามเนื้อหา")];

        foreach (var (id, name) in styles)
        {
            VideoStyleComboBox.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        }
        // FindIndex returns -1 when no style has id "general", in which case the first entry is
        // selected.
        var gi = styles.FindIndex(x => x.Id == "general");
        VideoStyleComboBox.SelectedIndex = gi >= 0 ? gi : 0;
    }

    /// <summary>
    /// Yields "general" when nothing is selected or the Tag is not a string.
    /// </summary>
    private string SelectedVideoStyleId() => (VideoStyleComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "general";

    /// <summary>
    /// Returns the selected item's Tag only if it is a T; a null box, no selection, a plain-string
    /// item or a null Tag all give the fallback.
    /// </summary>
    private static T VideoTag<T>(ComboBox box, T fallback)
        => (box?.SelectedItem as ComboBoxItem)?.Tag is T v ? v : fallback;

    /// <summary>
    /// Selects the first ComboBoxItem whose Tag equals the value; when none matches, the current
    /// selection is left as it is.
    /// </summary>
    private static void SelectTag<T>(ComboBox box, T value)
    {
        if (box == null) return;
        foreach (var item in box.Items)
        {
            if (item is ComboBoxItem ci && ci.Tag is T t && EqualityComparer<T>.Default.Equals(t, value))
            {
                box.SelectedItem = ci;
                return;
            }
        }
    }

    /// <summary>
    /// Accepts hex with or without a leading '#', so "FF8800" becomes "#FF8800"; anything
    /// unparseable, null included, comes back as white.
    /// </summary>
    internal static Color ParseColor(string hex)
    {
        try { return Color.Parse(hex.StartsWith('#') ? hex : "#" + hex); }
        catch (Exception) { return Colors.White; }
    }

    /// <summary>
    /// Picks dark or white text from the box colour's weighted luminance; e.g. #FFFF00 gives
    /// (0.299·255 + 0.587·255)/255 ≈ 0.886 &gt; 0.55 → "#111111", while #0000FF gives 0.114 →
    /// "#FFFFFF".
    /// </summary>
    internal static string ContrastTextFor(string boxHex)
    {
        var box = ParseColor(boxHex);
        var lum = (0.299 * box.R + 0.587 * box.G + 0.114 * box.B) / 255.0;
        return lum > 0.55 ? "#111111" : "#FFFFFF";
    }

    // A RadioButton is ternary (IsChecked true/false/null); only an explicit `true` counts as the Cue scope.
    private bool FxScopeIsCue => VideoFxScopeCue?.IsChecked == true;

    /// <summary>
    /// Each control read falls back to a default when the control is null; animation comes from
    /// _videoGlobalAnimation while the Cue scope is checked, bold counts as on unless explicitly
    /// false, and each safe inset is at least 0.05, so a platform BottomUi of 0.2 yields 0.2.
    /// </summary>
    private SubtitleStyle BuildVideoStyle() => new()
    {
        FontFamily = VideoFontComboBox?.SelectedItem as string ?? "Thonburi",
        FontSizePx = VideoFontSizeSlider?.Value ?? 56,
        TextColor = _videoTextColorHex,
        HighlightColor = _videoHighlightHex,
        HighlightScale = VideoHighlightScaleSlider?.Value ?? 1.0,
        HighlightBox = VideoHighlightBoxCheckBox?.IsChecked == true,
        HighlightBoxColor = _videoBoxHex,
        HighlightBoxTextColor = ContrastTextFor(_videoBoxHex),
        VerticalPosition = VideoTag(VideoVPositionComboBox, SubtitleVerticalPosition.Bottom),
        Animation = FxScopeIsCue ? _videoGlobalAnimation : VideoTag(VideoAnimationComboBox, SubtitleAnimation.WordHighlight),
        BackgroundBox = VideoBackgroundBoxCheckBox?.IsChecked == true,
        Bold = VideoBoldCheckBox?.IsChecked != false,
        Italic = VideoItalicCheckBox?.IsChecked == true,
        Alignment = VideoTag(VideoAlignComboBox, SubtitleAlignment.Center),
        Speed = VideoTag(VideoAnimSpeedComboBox, AnimationSpeed.Normal),
        OutlineWidthPx = VideoOutlineSlider?.Value ?? 4,
        ShadowDepthPx = VideoShadowSlider?.Value ?? 2,
        MarginVerticalPx = VideoMarginSlider?.Value ?? 96,
        PosX = _videoPosX,
        PosY = _videoPosY,
        MaxLines = 3,
        SafeInsetLeft = 0.05,
        SafeInsetTop = Math.Max(0.05, _platform.TopUi),
        SafeInsetRight = Math.Max(0.05, _platform.RightRail),
        SafeInsetBottom = Math.Max(0.05, _platform.BottomUi),
    };

    private void PushStyleToControls(SubtitleStyle s)
    {
        // Raised so that slider, checkbox and combo events triggered below return early instead of
        // calling OnStyleChanged for every single assignment.
        _stylePushing = true;
        try
        {
            SelectTag(VideoAnimationComboBox, s.Animation);
            SelectTag(VideoAnimSpeedComboBox, s.Speed);
            _videoTextColorHex = s.TextColor;
            _videoHighlightHex = s.HighlightColor;
            _videoBoxHex = s.HighlightBoxColor;
            VideoTextColorHex.Text = s.TextColor;
            VideoHighlightColorHex.Text = s.HighlightColor;
            VideoBoxColorHex.Text = s.HighlightBoxColor;
            MarkSwatch(VideoTextColorSwatches, s.TextColor);
            MarkSwatch(VideoHighlightColorSwatches, s.HighlightColor);
            MarkSwatch(VideoBoxColorSwatches, s.HighlightBoxColor);
            // Values are clamped to the control ranges used here: highlight scale 1.0–1.3, outline
            // and shadow 0–12, font size 24–120.
            VideoHighlightScaleSlider.Value = Math.Clamp(s.HighlightScale, 1.0, 1.3);
            VideoHighlightBoxCheckBox.IsChecked = s.HighlightBox;
            VideoOutlineSlider.Value = Math.Clamp(s.OutlineWidthPx, 0, 12);
            VideoShadowSlider.Value = Math.Clamp(s.ShadowDepthPx, 0, 12);
            VideoBackgroundBoxCheckBox.IsChecked = s.BackgroundBox;
            VideoBoldCheckBox.IsChecked = s.Bold;
            VideoItalicCheckBox.IsChecked = s.Italic;
            VideoFontSizeSlider.Value = Math.Clamp(s.FontSizePx, 24, 120);
            // A font that is not installed keeps the current selection instead of adding an
            // unknown name.
            if (VideoFontComboBox.Items.Contains(s.FontFamily)) VideoFontComboBox.SelectedItem = s.FontFamily;
            SelectTag(VideoAlignComboBox, s.Alignment);
            SelectTag(VideoVPositionComboBox, s.VerticalPosition);
            // The margin is clamped to whatever range the slider itself declares.
            VideoMarginSlider.Value = Math.Clamp(s.MarginVerticalPx, VideoMarginSlider.Minimum, VideoMarginSlider.Maximum);
            _videoPosX = s.PosX;
            _videoPosY = s.PosY;
        }
        finally { _stylePushing = false; }
        // Runs after the flag is cleared so the labels show the pushed values in one pass.
        UpdateStyleLabels();
    }

    private void UpdateStyleLabels()
    {
        // Guards against calls before the named label controls exist.
        if (VideoOutlineLabel == null) return;
        VideoFontSizeText.Text = ((int)Math.Round(VideoFontSizeSlider.Value)).ToString(CultureInfo.InvariantCulture);
        VideoOutlineLabel.Text = $"ความหนาเส้นขอบ {VideoOutlineSlider.Value:0}";
        VideoShadowLabel.Text = $"เงา {VideoShadowSlider.Value:0}";
        VideoMarginLabel.Text = $"ระยะขอบล่าง {VideoMarginSlider.Value:0}";
        // The 1.001 threshold treats a scale of 1.0 as "no enlargement"; 1.15 shows as "1.15×".
        VideoHighlightScaleLabel.Text = VideoHighlightScaleSlider.Value <= 1.001
            ? "ขยายคำที่พูด — ไม่ขยาย"
            : $"ขยายคำที่พูด {VideoHighlightScaleSlider.Value:0.00}×";
    }

    private void VideoStyleChanged(object? sender, RoutedEventArgs e)
    {
        if (!_videoUiReady || _stylePushing) return;
        OnStyleChanged();
    }

    private void VideoStyleCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (!_videoUiReady || _stylePushing) return;
        OnStyleChanged();
    }

    private void VideoFontSizeSlider_ValueChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The size text is updated before the guard, so it tracks the slider even during a push or
        // before setup finishes.
        if (VideoFontSizeText != null) VideoFontSizeText.Text = ((int)Math.Round(e.NewValue)).ToString(CultureInfo.InvariantCulture);
        if (!_videoUiReady || _stylePushing) return;
        OnStyleChanged();
    }

    private void VideoStyleSlider_ValueChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        UpdateStyleLabels();
        if (!_videoUiReady || _stylePushing) return;
        OnStyleChanged();
    }

    private void VideoHighlightScaleSlider_ValueChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        UpdateStyleLabels();
        if (!_videoUiReady || _stylePushing) return;
        OnStyleChanged();
    }

    private void OnStyleChanged()
    {
        _overlayDirty = true;
        UpdatePreviewGuides();
        // A null project makes the comparison false, so the grid is refreshed only when a project
        // with tracks is loaded.
        if (_videoProject?.Tracks.Count > 0)
            RefreshVideoCueGrid(_videoSelectedCue);   // gallery glyphs reflect the live style
        QueueLivePreview();
    }

    // ---------- color pickers: hand-rolled swatches + hex text boxes ----------

    private void SetupVideoColorPickers()
    {
        // Each picker starts from its current hex field and, on pick, stores the new hex in that
        // field before raising a style change.
        BuildColorSwatches(VideoTextColorSwatches, VideoTextColorHex, _videoTextColorHex, hex => { _videoTextColorHex = hex; OnStyleChanged(); });
        BuildColorSwatches(VideoHighlightColorSwatches, VideoHighlightColorHex, _videoHighlightHex, hex => { _videoHighlightHex = hex; OnStyleChanged(); });
        BuildColorSwatches(VideoBoxColorSwatches, VideoBoxColorHex, _videoBoxHex, hex => { _videoBoxHex = hex; OnStyleChanged(); });
    }
}
