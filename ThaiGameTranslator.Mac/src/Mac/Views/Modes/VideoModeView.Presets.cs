/*
 * Drives the subtitle look controls of the video mode: colour swatches with a hex box, and a
 * preset gallery that lists the built-in presets followed by user presets kept as JSON in the
 * local data folder. Each gallery card gets its own overlay scene, and one background timer
 * redraws every card from a shared looping clock while the animation tab is visible. Clicking a
 * card either restyles the whole clip or, in per-cue scope, stamps the preset on the selected cue
 * of every track after pushing undo. The _stylePushing flag marks combo changes made by code, so
 * the change handlers skip them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>สีหน้าจอ — อ่าน hex แล้วเติม swatch + hex box เป็นตัวจบ.</summary>
    private void BuildColorSwatches(WrapPanel host, TextBox hexBox, string current,
        Action<string> apply)
    {
        // Rebuilds the panel from scratch, so a second call does not leave old swatches behind.
        host.Children.Clear();
        foreach (var c in VideoColors)
        {
            var hex = c.Hex;
            host.Children.Add(SwatchButton(hex, c.Name, current, () => PickColor(host, hexBox, hex, apply)));
        }
        var more = new Button { Classes = { "icon" }, Width = 24, Height = 24, Margin = new Thickness(0, 0, 6, 6) };
        more.Content = new TextBlock { Text = "…", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(more, "เลือกสีอื่น…");
        // The "…" button has no picker of its own; it applies whatever is typed in the hex box,
        // the same as Enter or losing focus.
        more.Click += (_, _) => TryApplyHex(host, hexBox, apply);
        host.Children.Add(more);

        hexBox.Text = current;
        hexBox.LostFocus += (_, _) => TryApplyHex(host, hexBox, apply);
        hexBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { TryApplyHex(host, hexBox, apply); e.Handled = true; }
        };
        // Highlights the swatch matching the current value; if no swatch matches, every swatch
        // gets the unselected border.
        MarkSwatch(host, current);
    }

    private static void TryApplyHex(WrapPanel host, TextBox hexBox, Action<string> apply)
    {
        // Accepts input with or without the leading '#', so " ff8800 " becomes "#ff8800", passes
        // both checks and is stored as "#FF8800".
        var text = (hexBox.Text ?? string.Empty).Trim();
        if (!text.StartsWith('#')) text = "#" + text;
        // Only six hex digits are accepted; "#FFF" (length 4) or "#GG0000" (parse fails) return
        // silently and leave the typed text and the applied colour untouched.
        if (text.Length != 7 || !int.TryParse(text[1..], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out _)) return;
        // The upper-cased value is what MarkSwatch compares against and what apply receives, so
        // stored colours are always six upper-case digits plus '#'.
        hexBox.Text = text.ToUpperInvariant();
        MarkSwatch(host, hexBox.Text);
        apply(hexBox.Text);
    }

    private static void PickColor(WrapPanel host, TextBox hexBox, string hex, Action<string> apply)
    {
        // Same path as a valid typed hex, but it skips validation because swatch values come from
        // VideoColors.
        hexBox.Text = hex;
        MarkSwatch(host, hex);
        apply(hex);
    }

    /// <summary>วงกลมสีหลัก — วงนอกคือสีจริง วงใน 2px = วง selected — ไม่ใช่การ์ดครอบทั้งช่อง.</summary>
    private static Button SwatchButton(string hex, string name, string current, Action click)
    {
        // The hex is kept in Tag so MarkSwatch can later find this button and recolour its ring
        // without rebuilding the panel.
        var btn = new Button
        {
            Width = 24, Height = 24, Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(0),
            Tag = hex,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            // เอา chrome ของ "pill" ออกให้หมด เหลือแค่ Border วงกลม
            Template = new FuncControlTemplate<Button>((b, _) =>
                new ContentPresenter { [!ContentPresenter.ContentProperty] = b[!ContentControl.ContentProperty] }),
        };
        var ring = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(ParseColor(hex)),
            BorderThickness = new Thickness(2),
            BorderBrush = string.Equals(hex, current, StringComparison.OrdinalIgnoreCase)
                ? Brushes.White : Brush.Parse("#33FFFFFF"),
        };
        btn.Content = ring;
        ToolTip.SetTip(btn, $"{name} {hex}");
        btn.Click += (_, _) => click();
        return btn;
    }

    private static void MarkSwatch(WrapPanel host, string hex)
    {
        foreach (var child in host.Children)
        {
            // Skips anything that is not a tagged swatch with a Border ring, such as the "…"
            // button, which has no Tag.
            if (child is not Button btn || btn.Tag is not string h
                || btn.Content is not Border ring) continue;
            ring.BorderBrush = string.Equals(h, hex, StringComparison.OrdinalIgnoreCase)
                ? Brushes.White : Brush.Parse("#33FFFFFF");
        }
    }
    /// <summary>พรีเซ็ต: รายชื่อ = ตัวอย่างในตัว + ของที่ผู้ใช้บันทึกไว้.</summary>
    private static string UserPresetPath =>
        Path.Combine(LocalAsrTool.DataDir, "subtitle-presets.json");

    /// <summary>
    /// Returns a new list each time, built-ins first, then user presets in saved order; nothing
    /// removes a user preset that reuses a built-in id.
    /// </summary>
    private IReadOnlyList<SubtitlePreset> AllPresets()
    {
        LoadUserPresets();
        return SubtitlePresets.BuiltIn.Concat(_userPresets).ToList();
    }

    private void LoadUserPresets()
    {
        // The flag is set before reading, so a missing or broken file is tried only once per view;
        // later calls keep the in-memory list.
        if (_userPresetsLoaded) return;
        _userPresetsLoaded = true;
        try
        {
            if (!File.Exists(UserPresetPath)) return;
            // A file holding JSON null gives an empty list instead of an exception.
            var loaded = JsonSerializer.Deserialize<List<UserPresetFile>>(File.ReadAllText(UserPresetPath))
                         ?? new List<UserPresetFile>();
            foreach (var item in loaded)
                _userPresets.Add(new SubtitlePreset(item.Id, item.Name, "พรีเซ็ตของฉัน", item.Style) { IsUser = true });
        }
        catch (Exception ex)
        {
            // On a bad file, the error is only logged and any presets added before the failure
            // stay in the list.
            Log($"presets: {ex.Message}");
        }
    }

    private void SaveUserPresets()
    {
        try
        {
            // Creates the data folder on first save, because WriteAllText would fail on a missing
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(UserPresetPath)!);
            // Writes the whole user list each time, so deletes and replacements are saved by
            // overwriting the file.
            var data = _userPresets.Select(p => new UserPresetFile { Id = p.Id, Name = p.Name, Style = p.Style }).ToList();
            File.WriteAllText(UserPresetPath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { ShowVideoError($"บันทึกพรีเซ็ตไม่สำเร็จ: {ex.Message}"); }
    }

    private void RenderPresetGallery()
    {
        LoadUserPresets();
        // Clearing _galleryCards together with the panel keeps the timer from drawing scenes whose
        // cards are gone.
        VideoPresetGallery.Children.Clear();
        _galleryCards.Clear();
        foreach (var preset in SubtitlePresets.BuiltIn.Concat(_userPresets))
            VideoPresetGallery.Children.Add(BuildPresetCard(preset));
        // The timer is created once and restarted here, because its tick stops it whenever the tab
        // is hidden or the view is off screen.
        _galleryTimer ??= CreateGalleryTimer();
        _galleryTimer.Start();
    }

    private Button BuildPresetCard(SubtitlePreset p)
    {
        const double w = TimelineLabelWidth;
        const double h = 62;
        var field = new Canvas
        {
            Width = w, Height = h, ClipToBounds = true,
            Background = Brush.Parse("#141A22"),
        };
        var caption = new TextBlock
        {
            Text = p.Name, FontSize = 11.5,
            Margin = new Thickness(6, 3, 6, 4), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var body = new StackPanel();
        body.Children.Add(field);
        body.Children.Add(caption);

        var surface = new Border
        {
            Width = 126, CornerRadius = new CornerRadius(6),
            Background = Brush.Parse("#181E26"), BorderThickness = new Thickness(1),
            BorderBrush = Brush.Parse(p.Id == _activePresetId ? "#22D3EE" : "#12FFFFFF"),
            Child = body, Tag = p.Id, ClipToBounds = true,
        };
        var btn = new Button
        {
            Content = surface, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Tag = p.Id, Cursor = new Cursor(StandardCursorType.Hand),
            Template = new FuncControlTemplate<Button>((b, _) =>
                new ContentPresenter { [!ContentPresenter.ContentProperty] = b[!ContentControl.ContentProperty] }),
        };
        ToolTip.SetTip(btn, p.Description + (p.IsUser ? "\nคลิกขวาเพื่อลบ" : string.Empty));
        btn.Click += (_, _) => ApplyPreset(p);
        // Only user presets get the right-click handler, so built-ins cannot be deleted from the
        // gallery.
        if (p.IsUser)
            btn.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Right) return;
                // Removes by id, saves, then rebuilds the gallery so the deleted card and its
                // scene leave _galleryCards.
                _userPresets.RemoveAll(x => x.Id == p.Id);
                SaveUserPresets();
                RenderPresetGallery();
                SetVideoProgress($"ลบพรีเซ็ต “{p.Name}” แล้ว");
            };

        var style = MediaTools.MapFontForMac(p.Style).Clone();
        style.MarginVerticalPx = VideoFreeExportSec;
        style.MarginHorizontalPx = 24;
        style.MaxLines = 2;
        var scene = new SubtitleOverlayScene(field);
        scene.Configure(w, h, 0.3, 413, 206.66666666666669);
        // The card keeps a copy of the preset carrying the adjusted preview style; p itself, used
        // by the click handler, keeps its original style.
        _galleryCards.Add((p with { Style = style }, scene, surface));
        return btn;
    }

    /// <summary>เล่นซับในแกลเลอรี่วนเอง — key =
    /// <c>(DateTime.UtcNow - _galleryEpoch).TotalSeconds % GalleryLoopSec</c>.</summary>
    private DispatcherTimer CreateGalleryTimer()
    {
        // Background priority at 50 ms gives about 20 redraws per second without running ahead of
        // input handling.
        var t = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
        var tracks = new List<SubtitleTrack>
        {
            new()
            {
                LanguageCode = "th", DisplayName = "ไทย",
                Cues = new List<SubtitleCue> { GallerySample },
            },
        };
        t.Tick += (_, _) =>
        {
            if (!VideoTabAnim.IsVisible || !IsOnScreen || _galleryCards.Count == 0) { t.Stop(); return; }
            // Every card renders at the same key, so all previews stay in step; for example, 27.4
            // s elapsed with a 6 s loop gives key 3.4.
            double key = (DateTime.UtcNow - _galleryEpoch).TotalSeconds % GalleryLoopSec;
            foreach (var (preset, scene, _) in _galleryCards)
            {
                // A fresh flag per card, so one scene setting it cannot change how the next card
                // renders.
                bool noAnim = false;
                scene.Render(tracks, preset.Style, key, ref noAnim, null);
            }
        };
        return t;
    }

    /// <summary>คลิกการ์ด = ใช้พรีเซ็ต. โหมดเฉพาะท่อน → ใส่ให้ท่อนที่เลือกเท่านั้น.</summary>
    private void ApplyPreset(SubtitlePreset p)
    {
        // In per-cue scope this always returns true, even with no cue selected, so the clip-wide
        // style is never changed by mistake.
        if (TryApplyPresetToSelectedCue(p)) return;
        // Starts from the style the controls currently show, lays the preset's look over it, then
        // pushes the result back to the controls.
        var style = BuildVideoStyle();
        SubtitlePresets.ApplyLook(p, style);
        _activePresetId = p.Id;
        PushStyleToControls(style);
        // Repaints the existing card borders instead of rebuilding the gallery, so the scenes and
        // timer keep running.
        foreach (var (preset, _, surface) in _galleryCards)
            surface.BorderBrush = Brush.Parse(preset.Id == p.Id ? "#22D3EE" : "#12FFFFFF");
        SetVideoProgress($"ใช้พรีเซ็ต “{p.Name}” แล้ว");
        OnStyleChanged();
    }

    private void VideoSavePresetButton_Click(object sender, RoutedEventArgs e)
    {
        var name = VideoPresetNameBox.Text?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            SetVideoProgress("ตั้งชื่อพรีเซ็ตก่อนบันทึก");
            VideoPresetNameBox.Focus();
            return;
        }
        LoadUserPresets();
        // Ids use eight hex characters of a new GUID with a "user-" prefix, keeping them apart
        // from built-in ids.
        var id = "user-" + Guid.NewGuid().ToString("N")[..8];
        // Saving under an existing name, compared case-insensitively (for example "Bold" over
        // "bold"), replaces that preset, but with a new id.
        _userPresets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        // Captures the full current style from the controls, not only the parts a built-in preset
        // would set.
        _userPresets.Add(new SubtitlePreset(id, name, "พรีเซ็ตของฉัน", BuildVideoStyle()) { IsUser = true });
        SaveUserPresets();
        _activePresetId = id;
        VideoPresetNameBox.Text = string.Empty;
        RenderPresetGallery();
        SetVideoProgress($"บันทึกพรีเซ็ต “{name}” แล้ว");
    }

    /// <summary>ท่อนแปลที่ตรงกับแถวที่เลือก (ข้ามชั้นที่ท่อนนั้นไม่มี).</summary>
    private List<SubtitleCue> CuesAtSelectedIndex()
    {
        var list = new List<SubtitleCue>();
        // With no project or no selection (index -1), this returns an empty list, which callers
        // treat as "nothing selected".
        if (_videoProject is null || _videoSelectedCue < 0) return list;
        foreach (var track in _videoProject.Tracks)
            if (_videoSelectedCue < track.Cues.Count) list.Add(track.Cues[_videoSelectedCue]);
        return list;
    }

    /// <summary>โหมดเฉพาะท่อน = กดพรีเซ็ตใส่ท่อนที่เลือก. โหมดทั้งคลิป = ใช้พรีเซ็ตระดับ Style.</summary>
    private bool TryApplyPresetToSelectedCue(SubtitlePreset p)
    {
        if (!FxScopeIsCue) return false;
        var cues = CuesAtSelectedIndex();
        if (cues.Count == 0)
        {
            SetVideoProgress("เลือกท่อนในไทม์ไลน์ก่อน แล้วค่อยกดพรีเซ็ต");
            return true;
        }
        // Undo is pushed once before all tracks change, so a single undo reverts every language
        // together.
        PushVideoUndo();
        foreach (var c in cues)
        {
            c.FxPresetId = p.Id;
            // Clears any per-cue animation set earlier, so the cue now takes its look from the
            // preset id.
            c.FxAnimation = null;
        }
        AfterCueFxChanged($"ท่อนที่ {_videoSelectedCue + 1}: ใช้ “{p.Name}” เฉพาะท่อนนี้");
        return true;
    }

    /// <summary>โหมดท่อน = อ่าน/เขียน "ท่อนแปล" (ท่อนเดียวกันทุกภาษา). โหมดทั้งคลิป = Style ทั้งคลิป.</summary>
    private void VideoAnimationCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by SelectTag while _stylePushing is set, and any that fire before
        // the UI is ready.
        if (!_videoUiReady || _stylePushing) return;
        if (FxScopeIsCue)
        {
            var cues = CuesAtSelectedIndex();
            if (cues.Count == 0)
            {
                SetVideoProgress("เลือกท่อนในไทม์ไลน์ก่อน");
                return;
            }
            PushVideoUndo();
            var anim = VideoTag(VideoAnimationComboBox, SubtitleAnimation.FadeIn);
            // The animation is written to the cues only; the clip-wide style and OnStyleChanged
            // are left alone in this scope.
            foreach (var c in cues) c.FxAnimation = anim;
            AfterCueFxChanged($"ท่อนที่ {_videoSelectedCue + 1}: {SubtitleAnimationNames.Thai(anim)} เฉพาะท่อนนี้");
            return;
        }
        OnStyleChanged();
    }

    private void VideoFxScope_Changed(object sender, RoutedEventArgs e)
    {
        // Radio buttons raise this for both unchecking and checking, so only the newly checked one
        // is handled.
        if (!_videoUiReady || sender is not RadioButton { IsChecked: true }) return;
        if (FxScopeIsCue)
            _videoGlobalAnimation = VideoTag(VideoAnimationComboBox, SubtitleAnimation.FadeIn);
        else
        {
            _stylePushing = true;
            // Leaving cue scope puts the saved clip-wide animation back in the combo without
            // letting the change handler treat it as an edit.
            try { SelectTag(VideoAnimationComboBox, _videoGlobalAnimation); }
            finally { _stylePushing = false; }
        }
        SyncFxUiForSelection();
        if (_videoProject is not null) RefreshVideoCueGrid(_videoSelectedCue, false);
        QueueLivePreview();
    }

    private void VideoFxClearCue_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens with no selection, and no undo entry is pushed either.
        var cues = CuesAtSelectedIndex();
        if (cues.Count == 0) return;
        PushVideoUndo();
        foreach (var c in cues)
        {
            c.FxPresetId = null;
            c.FxAnimation = null;
        }
        AfterCueFxChanged($"ท่อนที่ {_videoSelectedCue + 1}: กลับไปใช้แอนิเมชันของทั้งคลิป");
    }

    private void AfterCueFxChanged(string message)
    {
        // Shared ending for every per-cue change: report, redraw the grid row, mark the overlay
        // stale, then preview.
        SetVideoProgress(message);
        RefreshVideoCueGrid(_videoSelectedCue, false);
        _overlayDirty = true; // fx รายท่อนไม่ใช่ style → preview ตัด cache เอง
        QueueLivePreview();
    }

    private void SyncFxUiForSelection()
    {
        var cue = SelectedCue();
        var hasOverride = cue is not null && SubtitleCueFx.HasOverride(cue);
        // The clear button shows only in cue scope and only when the selected cue carries its own
        // preset or animation.
        VideoFxClearCueButton.IsVisible = FxScopeIsCue && hasOverride;
        VideoFxScopeStatus.Text = !FxScopeIsCue
            ? "พรีเซ็ต/แอนิเมชันที่เลือกใช้กับทุกท่อนเหมือนกัน"
            : cue is null
                ? "เลือกท่อนในไทม์ไลน์ แล้วกดพรีเซ็ตหรือเลือกแอนิเมชัน — ใส่ให้ท่อนนั้นท่อนเดียว"
                : $"ท่อนที่ {_videoSelectedCue + 1}: {SubtitleCueFx.LabelThai(BuildVideoStyle(), cue, AllPresets())}" +
                  (hasOverride ? " (เฉพาะท่อนนี้)" : " (ตามทั้งคลิป)");
        // โชว์แอนิเมชันของท่อนที่เลือก (ทั้งท่อนเฉพาะน และ ของทั้งคลิป) ไม่ใช่ค่า Style เปล่าๆ
        if (FxScopeIsCue && cue is not null)
        {
            _stylePushing = true;
            // Shows the animation the cue will actually play, after its overrides are resolved
            // against the clip style and all presets.
            try { SelectTag(VideoAnimationComboBox, SubtitleCueFx.Effective(BuildVideoStyle(), cue, AllPresets()).Animation); }
            finally { _stylePushing = false; }
        }
    }
}
