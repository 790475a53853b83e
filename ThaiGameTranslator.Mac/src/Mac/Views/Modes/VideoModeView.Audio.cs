/*
 * Builds the audio lanes of the video timeline: one row for the original soundtrack, split into
 * regions, and one row per subtitle track for cues that have a voice audio file. Clicking a block
 * stores the selection in the shared fields _audioSelKind, _audioSelRegion, _audioSelCue and
 * _audioSelTrack. The handler then calls RefreshVideoCueGrid to rebuild the timeline and
 * RefreshAudioEditor, which reads those same fields to fill the side editor. Double-clicking an
 * original region, or clicking it again once selected, turns on fade editing. In that mode the
 * original row grows taller and gains a clickable volume envelope whose points live in the list
 * FadePoints() returns.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView
{
    /// <summary>
    /// px converts seconds to canvas pixels, and width is the full canvas width. Both are reused
    /// for block placement and for the fade envelope.
    /// </summary>
    private Control BuildOriginalAudioRow(double px, double width)
    {
        var audioColor = Color.Parse("#4ADE80");
        var regions = OriginalAudioRegions();
        // When ducking is on and at least one voice clip exists, 0.15 is passed to EffectiveVolume
        // instead of 1.0. Here it only feeds the export level shown in each tooltip.
        var duckFactor = _videoVoiceDuckOriginal && AnyVoiceClip() ? 0.15 : 1.0;
        // Fade editing switches to the taller FadeRowHeight so the envelope has vertical room
        // under the blocks.
        var rowH = _fadeEditing ? FadeRowHeight : TimelineRowHeight;

        var grid = new Grid
        {
            Height = rowH,
            Margin = new Thickness(0, 0, 0, 4),
            ColumnDefinitions = new ColumnDefinitions($"{TimelineLabelWidth},Auto"),
        };
        var label = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Opacity = _videoSource?.HasAudio == true ? 1.0 : 0.45,
        };
        label.Children.Add(new TextBlock
        {
            Text = _fadeEditing ? "เส้นเสียงต้นฉบับ" : "เสียงต้นฉบับ",
            FontSize = 11,
            Foreground = new SolidColorBrush(audioColor),
            FontWeight = _fadeEditing ? FontWeight.SemiBold : FontWeight.Normal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });
        if (_fadeEditing)
        {
            var doneButton = new Button
            {
                Content = "ปิด",
                Classes = { "tool" },
                Height = 20,
                FontSize = 10,
                Padding = new Thickness(6, 0),
                Margin = new Thickness(4, 0, 0, 0),
            };
            ToolTip.SetTip(doneButton, "ออกจากโหมดจุดเส้นเสียง (หรือกด Esc)");
            doneButton.Click += (_, _) => ExitFadeEdit();
            label.Children.Add(doneButton);
        }
        grid.Children.Add(label);

        var canvas = new Canvas { Width = width, Height = rowH, Background = Brushes.Transparent };
        Grid.SetColumn(canvas, 1);
        grid.Children.Add(canvas);

        for (var i = 0; i < regions.Count; i++)
        {
            // The loop variable is copied because a for-loop counter is shared across iterations.
            // Without the copy, every click handler would see regions.Count.
            var index = i;
            var region = regions[i];
            // Selection highlighting is suppressed while fade editing, so only the envelope reads
            // as active.
            var selected = !_fadeEditing && _audioSelKind == AudioSel.Original && _audioSelRegion == i;
            var effective = AudioRegionEditor.EffectiveVolume(duckFactor, region);
            // A 4 px minimum keeps very short regions visible and clickable. Fill alpha is 0.18 +
            // 0.18 × min(1, Volume). For example, volume 0.5 gives 0.27, and any volume of 1 or
            // more caps at 0.36. A selected block always uses 0.5.
            var block = new Border
            {
                Width = Math.Max(4, (region.EndSec - region.StartSec) * px),
                Height = _fadeEditing ? 14 : 24,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(audioColor, selected ? 0.5 : 0.18 + 0.18 * Math.Min(1, region.Volume)),
                BorderThickness = new Thickness(selected ? 2 : 1),
                BorderBrush = selected ? Brushes.White : new SolidColorBrush(audioColor),
                Padding = new Thickness(5, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = _fadeEditing ? null : new TextBlock
                {
                    Text = region.Volume <= 0.001 ? "ปิดเสียง" : $"{region.Volume * 100:0}%",
                    FontSize = 10.5,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            };
            ToolTip.SetTip(block, $"เสียงต้นฉบับ {SrtSubtitleWriter.Timecode(region.StartSec)} → {SrtSubtitleWriter.Timecode(region.EndSec)}\n" +
                                  $"ระดับท่อนนี้ {region.Volume * 100:0}% · ใช้จริงตอนส่งออก {effective * 100:0}%\n" +
                                  "คลิก = เลือกท่อน · ดับเบิลคลิก = จุดเส้นเสียง (fade)");
            // Double-click enters fade editing on press. That sets _fadeEditing, so the release
            // that follows returns early in the handler below.
            block.PointerPressed += (_, e) =>
            {
                if (e.ClickCount == 2)
                {
                    e.Handled = true;
                    EnterFadeEdit();
                }
            };
            block.PointerReleased += (_, e) =>
            {
                // Releases are ignored during fade editing and for any button other than left.
                if (_fadeEditing || e.InitialPressMouseButton != MouseButton.Left) return;
                e.Handled = true;
                // คลิกท่อนที่เลือกอยู่แล้วซ้ำ = เข้าโหมดเส้นเสียง
                if (_audioSelKind == AudioSel.Original && _audioSelRegion == index) EnterFadeEdit();
                else SelectOriginalRegion(index);
            };
            // Blocks sit at StartSec × px and 3 px down. A region starting at 12.5 s with px = 40
            // lands at x = 500.
            Canvas.SetLeft(block, region.StartSec * px);
            Canvas.SetTop(block, 3);
            canvas.Children.Add(block);
        }

        if (_fadeEditing) DrawFadeEnvelope(canvas, px, width, rowH);

        return grid;
    }

    /// <summary>
    /// Returns null when the track has no cue with a voice file, so no row is produced for it.
    /// </summary>
    private Control? BuildVoiceRow(SubtitleTrack track, double px, double width)
    {
        // แสดงเฉพาะท่อนที่กำหนดไฟล์เสียงแล้ว
        var voiced = track.Cues
            .Select((c, i) => (Cue: c, Index: i))
            .Where(x => !string.IsNullOrWhiteSpace(x.Cue.VoiceAudioPath))
            .ToList();
        // Index is the cue's position in the full track, not among voiced cues; the tooltip shows
        // it 1-based.
        if (voiced.Count == 0) return null;

        var voiceColor = Color.Parse("#A78BFA");
        var grid = new Grid
        {
            Height = TimelineRowHeight,
            Margin = new Thickness(0, 0, 0, 4),
            ColumnDefinitions = new ColumnDefinitions($"{TimelineLabelWidth},Auto"),
        };
        var label = new TextBlock
        {
            Text = $"เสียงพากย์ {track.DisplayName}",
            FontSize = 11,
            Foreground = new SolidColorBrush(voiceColor),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        grid.Children.Add(label);

        var canvas = new Canvas { Width = width, Height = TimelineRowHeight, Background = Brushes.Transparent };
        Grid.SetColumn(canvas, 1);
        grid.Children.Add(canvas);

        foreach (var entry in voiced)
        {
            var cue = entry.Cue;
            var theCue = cue;
            // Selection is matched by object reference, so it follows this exact cue instance.
            var selected = _audioSelKind == AudioSel.Voice && ReferenceEquals(_audioSelCue, cue);
            // File existence is checked on every rebuild. A missing file dims the block to 0.4 and
            // adds a warning line to its tooltip.
            var exists = File.Exists(cue.VoiceAudioPath);
            var block = new Border
            {
                Width = Math.Max(6, (cue.EndSec - cue.StartSec) * px),
                Height = 24,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(voiceColor, selected ? 0.5 : 0.24),
                BorderThickness = new Thickness(selected ? 2 : 1),
                BorderBrush = selected ? Brushes.White : new SolidColorBrush(voiceColor),
                Opacity = exists ? 1.0 : 0.4,
                Padding = new Thickness(5, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = $"{(cue.VoiceSource == "rec" ? "🎙" : "🔊")} {cue.VoiceVolume * 100:0}%",
                    FontSize = 10.5,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            };
            ToolTip.SetTip(block,
                (exists ? string.Empty : "⚠ ไม่พบไฟล์เสียงแล้ว\n") +
                $"ท่อนที่ {entry.Index + 1} · {(cue.VoiceSource == "rec" ? "อัดเอง" : "เสียง TTS")}\n" +
                $"{SrtSubtitleWriter.Timecode(cue.StartSec)} → {SrtSubtitleWriter.Timecode(cue.EndSec)}\n" +
                $"ระดับเสียง {cue.VoiceVolume * 100:0}%\nคลิกเพื่อปรับระดับเสียงของท่อนนี้");
            // No button check here, so a release of any mouse button selects the cue.
            block.PointerReleased += (_, e) =>
            {
                e.Handled = true;
                SelectVoiceCue(track, theCue);
            };
            Canvas.SetLeft(block, cue.StartSec * px);
            Canvas.SetTop(block, 3);
            canvas.Children.Add(block);
        }
        return grid;
    }

    /// <summary>
    /// Needs both a project and a source. Clearing the selection to None disables the volume slider
    /// while the envelope is being edited.
    /// </summary>
    private void EnterFadeEdit()
    {
        if (_videoProject is null || _videoSource is null) return;
        _fadeEditing = true;
        _audioSelKind = AudioSel.None;
        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        RefreshAudioEditor();
        // Sets the vertical offset to double.MaxValue to scroll the timeline as far down as it
        // goes, keeping the horizontal position.
        VideoTimelineScroll.Offset = new Vector(VideoTimelineScroll.Offset.X, double.MaxValue);
        SetVideoProgress("โหมดเส้นเสียง: คลิกในแถบเพื่อจุดระดับเสียง (สูง = ดัง · ต่ำ = เบา) · คลิกจุดเดิมเพื่อลบ · กด Esc หรือปุ่ม “ปิด” เพื่อออก");
    }

    /// <summary>
    /// Does nothing unless fade editing is active. After rebuilding, it reports how many points
    /// exist.
    /// </summary>
    private void ExitFadeEdit()
    {
        if (!_fadeEditing) return;
        _fadeEditing = false;
        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        RefreshAudioEditor();
        var count = FadePoints().Count;
        SetVideoProgress(count == 0
            ? "ออกจากโหมดเส้นเสียงแล้ว (ยังไม่ได้จุดอะไรไว้)"
            : $"ออกจากโหมดเส้นเสียงแล้ว — มี {count} จุด มีผลตอนส่งออก");
    }

    /// <summary>
    /// Volume 0–2 maps linearly onto a plot that starts 20 px down and is h px tall. With rowH =
    /// 80, h = 54, so Y(2) = 20, Y(1) = 47 and Y(0) = 74. VolumeAt is the inverse, so VolumeAt(47)
    /// = 1.0, and it clamps clicks outside the plot to 0 or 2.
    /// </summary>
    private void DrawFadeEnvelope(Canvas canvas, double px, double width, double rowH)
    {
        const double plotTop = 20;
        const double maxVolume = 2;
        var h = Math.Max(24, rowH - 20 - 6);
        // A sorted copy is used for drawing. The click handler edits the unsorted list
        // FadePoints() returns.
        var points = FadePoints().OrderBy(p => p.Sec).ToList();

        double Y(double volume) => plotTop + h * (1 - Math.Clamp(volume, 0, maxVolume) / maxVolume);
        double VolumeAt(double y) => Math.Clamp((1 - (y - plotTop) / h) * maxVolume, 0, maxVolume);

        // เส้นประ = ระดับเสียงเดิม 100%
        canvas.Children.Add(new Line
        {
            StartPoint = new Point(0, Y(1)),
            EndPoint = new Point(width, Y(1)),
            Stroke = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
            StrokeThickness = 1,
            StrokeDashArray = new AvaloniaList<double> { 3, 3 },
            IsHitTestVisible = false,
        });

        var line = new List<Point>();
        // With no points the line is flat at 100%. Otherwise the first and last volumes are held
        // out to the left and right edges.
        if (points.Count == 0)
        {
            line.Add(new Point(0, Y(1)));
            line.Add(new Point(width, Y(1)));
        }
        else
        {
            line.Add(new Point(0, Y(points[0].Volume)));
            line.AddRange(points.Select(p => new Point(p.Sec * px, Y(p.Volume))));
            line.Add(new Point(width, Y(points[points.Count - 1].Volume)));
        }
        canvas.Children.Add(new Polyline
        {
            Points = line,
            Stroke = Brush.Parse("#FBBF24"),
            StrokeThickness = 2,
            IsHitTestVisible = false,
        });

        foreach (var point in points)
        {
            // Dots ignore hit testing so clicks fall through to the hit border. The 4.5 offsets
            // centre each 9 px dot on its point.
            var dot = new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = Brush.Parse("#FBBF24"),
                Stroke = Brushes.White,
                StrokeThickness = 1,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(dot, point.Sec * px - 4.5);
            Canvas.SetTop(dot, Y(point.Volume) - 4.5);
            canvas.Children.Add(dot);
        }

        // Placed at top 17 with height h + 6, it spans 3 px above and below the plot so edge dots
        // stay clickable.
        var hit = new Border
        {
            Width = width,
            Height = h + 6,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Cross),
        };
        ToolTip.SetTip(hit, "คลิกเพื่อเพิ่มจุด · คลิกที่จุดเดิมเพื่อลบ · Esc = ออก");
        Canvas.SetTop(hit, 17);
        hit.PointerReleased += (_, e) =>
        {
            // The px check avoids dividing by zero when converting x to seconds.
            if (e.InitialPressMouseButton != MouseButton.Left || px <= 0) return;
            e.Handled = true;
            var pos = e.GetPosition(hit);
            // Adding 17 converts hit-local y back to canvas y, so Y and VolumeAt apply unchanged.
            var canvasY = pos.Y + 17;
            var fadePoints = FadePoints();
            // A click within 6 px on both axes of a drawn dot removes that point; otherwise a new
            // point is added. With px = 40, a point at 3 s is drawn at x = 120, so a click at x =
            // 124 removes it. An empty click at x = 200 adds a point at 5 s.
            var existing = fadePoints.FindIndex(p =>
                Math.Abs(p.Sec * px - pos.X) <= 6 && Math.Abs(Y(p.Volume) - canvasY) <= 6);
            if (existing >= 0) fadePoints.RemoveAt(existing);
            else fadePoints.Add(new AudioFadePoint { Sec = Math.Max(0, pos.X / px), Volume = VolumeAt(canvasY) });
            RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
            RefreshAudioEditor();
        };
        canvas.Children.Add(hit);
    }

    /// <summary>
    /// Clears the voice fields so only the region index describes the selection.
    /// </summary>
    private void SelectOriginalRegion(int index)
    {
        _audioSelKind = AudioSel.Original;
        _audioSelRegion = index;
        _audioSelCue = null;
        _audioSelTrack = null;
        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        RefreshAudioEditor();
    }

    /// <summary>
    /// A region index of -1 marks that no original region is selected.
    /// </summary>
    private void SelectVoiceCue(SubtitleTrack track, SubtitleCue cue)
    {
        _audioSelKind = AudioSel.Voice;
        _audioSelCue = cue;
        _audioSelTrack = track;
        _audioSelRegion = -1;
        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        RefreshAudioEditor();
    }

    private void RefreshAudioEditor()
    {
        // Returns early until the editor controls exist. The fade button label is set before the
        // source check so it stays current even when the row is hidden.
        if (VideoAudioEditorRow is null) return;
        VideoAudioFadeButton.Content = _fadeEditing ? "ปิดเส้นเสียง (Esc)" : "เส้นเสียง / fade";
        if (_videoProject is null || _videoSource is null)
        {
            VideoAudioEditorRow.IsVisible = false;
            return;
        }
        VideoAudioEditorRow.IsVisible = true;
        VideoAudioVolumeSlider.IsEnabled = _audioSelKind != AudioSel.None;

        if (_audioSelKind == AudioSel.None)
        {
            VideoAudioSelText.Text = _fadeEditing
                ? $"เส้นเสียงต้นฉบับ · {FadePoints().Count} จุด — คลิกในแถบเพื่อจุด · Esc ออก"
                : "คลิกบล็อกในแทร็กเสียงเพื่อปรับดัง-เบา · หรือกด “เส้นเสียง / fade” เพื่อจุดเอง";
            VideoAudioSplitButton.IsEnabled = false;
            VideoAudioMergeButton.IsEnabled = false;
            return;
        }

        double volume;
        string info;
        if (_audioSelKind == AudioSel.Original)
        {
            var regions = OriginalAudioRegions();
            // A stored index can fall outside the region list after the regions change. The
            // selection then resets to None and the method runs once more, taking the None branch
            // and returning.
            if (_audioSelRegion < 0 || _audioSelRegion >= regions.Count)
            {
                _audioSelKind = AudioSel.None;
                RefreshAudioEditor();
                return;
            }
            var region = regions[_audioSelRegion];
            volume = region.Volume;
            info = $"เสียงต้นฉบับ ท่อนที่ {_audioSelRegion + 1}/{regions.Count} · {SrtSubtitleWriter.Timecode(region.StartSec)} → {SrtSubtitleWriter.Timecode(region.EndSec)}";
        }
        else
        {
            if (_audioSelCue is null)
            {
                _audioSelKind = AudioSel.None;
                RefreshAudioEditor();
                return;
            }
            volume = _audioSelCue.VoiceVolume;
            info = $"เสียงพากย์ {_audioSelTrack?.DisplayName} · {SrtSubtitleWriter.Timecode(_audioSelCue.StartSec)} → {SrtSubtitleWriter.Timecode(_audioSelCue.EndSec)}" +
                   (_audioSelCue.VoiceSource == "rec" ? " · อัดเอง" : " · TTS");
        }
        VideoAudioSelText.Text = info;
        // The flag is raised only while the slider is set from code, so handlers checking it can
        // tell this change came from here. The slider is clamped to 0–2, while the text shows the
        // unclamped volume.
        _audioVolumePushing = true;
        try { VideoAudioVolumeSlider.Value = Math.Clamp(volume, 0, 2); }
        finally { _audioVolumePushing = false; }
        VideoAudioVolumeText.Text = volume <= 0.001 ? "ปิดเสียง" : $"{volume * 100:0}%";
        VideoAudioSplitButton.IsEnabled = _audioSelKind == AudioSel.Original;
        // Split and merge apply only to original regions, and merge also needs at least two
        // regions.
        VideoAudioMergeButton.IsEnabled = _audioSelKind == AudioSel.Original && OriginalAudioRegions().Count > 1;
    }
}
