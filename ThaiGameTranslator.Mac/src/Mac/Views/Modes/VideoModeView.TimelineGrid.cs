/*
 * Builds the video mode's language pills and its timeline: one lane per subtitle track with a
 * block for each cue, plus mask, waveform, original-audio and voice rows and a time ruler above
 * them. Each track's Burn flag is the only state that says which languages show. Pill clicks and
 * the display-mode radio buttons change Burn, then go through AfterLangDisplayChanged, which
 * rebuilds the timeline (and so the pills) and queues a preview. Every horizontal position is
 * seconds times VideoPxPerSec. RefreshVideoCueGrid clears and recreates every row on each call,
 * and does nothing until _videoUiReady is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using Shape = Avalonia.Controls.Shapes.Shape;

namespace ThaiGameTranslator.Mac.Views.Modes
{
    public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
    {
        // ============================================================
        //  "สลับภาษาเพื่อตรวจ" — สองโหมด:
        //    • แสดงพร้อมกัน (ค่าเริ่มต้น) — เปิด/ปิดเป็นรายภาษาได้อิสระ ซ้อนกันในจอเดียว
        //    • แสดงทีละภาษา — เลือกได้ "ทีละอันเท่านั้น" เหมือนสวิตช์ (เลือกอันหนึ่ง → อันอื่นปิด)
        //  ใช้ SubtitleTrack.Burn เป็นค่าเดียวว่าภาษาไหนแสดง/ส่งออก
        // ============================================================

        /// <summary>
        /// แถบปุ่มภาษา "จะเห็น/จะส่งออก" — สร้างใหม่ทุกครั้งที่ Burn/รายการภาษาเปลี่ยน
        /// </summary>
        private void RefreshLangDisplayPills()
        {
            SyncVideoStatusBar();

            // A null project gives an empty list, so the row is hidden and the panel is left
            // empty.
            var tracks = _videoProject?.Tracks ?? new List<SubtitleTrack>();
            VideoLangDisplayRow.IsVisible = tracks.Count > 0;
            // The pills are rebuilt from scratch each time, and each click handler captures its
            // own track.
            VideoLangDisplayPanel.Children.Clear();

            foreach (var track in tracks)
            {
                // While TranslateProgress has a value, the pill shows it (for example "EN 40%")
                // and stays disabled, so Burn cannot be changed mid-translation from here.
                var pill = new Button
                {
                    // "กำลังแสดง" ตามค่า Burn — ระหว่างแปลโชว์ % และกดไม่ได้จนกว่าจะแปลเสร็จ
                    Content = track.TranslateProgress is int p ? $"{track.DisplayName} {p}%" : track.DisplayName,
                    IsEnabled = track.TranslateProgress is null,
                    Classes = { "tool" },
                    Height = 26,
                    Padding = new Thickness(10, 0),
                    Margin = new Thickness(0, 0, 4, 4),
                    Opacity = track.Burn ? 1.0 : 0.45,
                    FontWeight = track.Burn ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal,
                    [ToolTip.TipProperty] = LangDisplaySingle
                        ? (track.Burn ? "กำลังแสดงภาษานี้" : "กดเพื่อสลับมาแสดงภาษานี้")
                        : (track.Burn ? "กำลังแสดง — กดเพื่อซ่อน" : "ซ่อนอยู่ — กดเพื่อแสดงพร้อมกัน"),
                };
                // Click = การกระทำเสมอ — ไม่ผูกกับ IsChecked
                pill.Click += (_, _) => ToggleLangDisplay(track);
                VideoLangDisplayPanel.Children.Add(pill);
            }
        }

        /// <summary>
        /// Applies one pill click. In single mode the clicked track becomes the only one shown. In
        /// combined mode the track's Burn is flipped, but the last visible language cannot be
        /// hidden.
        /// </summary>
        private void ToggleLangDisplay(SubtitleTrack track)
        {
            if (_videoProject == null) return;
            if (LangDisplaySingle)
            {
                // สวิตช์: ภาษาที่กด = ภาษาเดียวที่แสดง
                foreach (var tr in _videoProject.Tracks) tr.Burn = ReferenceEquals(tr, track);
                // ให้ combo ภาษาที่แก้ตามภาษาที่เลือก
                int idx = _videoProject.Tracks.IndexOf(track);
                // IndexOf returns -1 for a track not in the list, which is skipped. The combo is
                // assigned only when it differs, so clicking the language already being edited
                // leaves it untouched.
                if (idx >= 0 && VideoEditTrackComboBox.SelectedIndex != idx) VideoEditTrackComboBox.SelectedIndex = idx;
            }
            else
            {
                // Example: tracks TH (shown) and EN (hidden). Clicking TH finds one shown track,
                // so it reports the message and returns with TH still shown. Clicking EN skips the
                // check because EN is hidden, and EN turns on.
                if (track.Burn && _videoProject.Tracks.Count(t => t.Burn) <= 1)
                {
                    SetVideoProgress("ต้องแสดงอย่างน้อย 1 ภาษา");
                    return;
                }
                track.Burn = !track.Burn;
            }
            // Both branches end here, so the timeline, pills, preview and status text always
            // follow the new Burn values.
            AfterLangDisplayChanged();
        }

        private void VideoLangDisplayMode_Changed(object? sender, RoutedEventArgs e)
        {
            // Radio buttons raise Changed when unchecked as well as when checked. Only the newly
            // checked one passes the test below, so the work runs once per mode switch.
            if (!_videoUiReady || _videoProject == null) return;
            // ทำงานเฉพาะ RadioButton ที่ถูกเลือก
            if (sender is RadioButton { IsChecked: true })
            {
                // สลับเป็น "ทีละอันเท่านั้น" → เหลือเปิดแค่ภาษาเดียว
                if (LangDisplaySingle)
                {
                    // Picks the one language to keep: the first shown track, else the first track.
                    // The edit track wins if it is shown. Example: A hidden, B shown, C shown;
                    // editing C keeps C, editing A keeps B.
                    var keep = _videoProject.Tracks.FirstOrDefault(t => t.Burn)
                        ?? _videoProject.Tracks.FirstOrDefault();
                    // ภาษาที่กำลังแก้และเปิดแสดงอยู่ → ใช้ภาษานี้
                    var sel = SelectedEditTrack();
                    if (sel is { Burn: true }) keep = sel;
                    // keep is null only when there are no tracks, and then Burn is left alone.
                    if (keep != null)
                        foreach (var t in _videoProject.Tracks) t.Burn = ReferenceEquals(t, keep);
                }
                // Switching to combined mode changes no Burn value; it only refreshes the display
                // and status text.
                AfterLangDisplayChanged();
            }
        }

        private void AfterLangDisplayChanged()
        {
            if (_videoProject == null) return;
            // รีเฟรช timeline (ซึ่งรีเฟรชปุ่มภาษาด้วย) และ preview
            RefreshVideoCueGrid(_videoSelectedCue);
            QueueLivePreview();
            // Lists the shown languages in track order, for example "TH + EN".
            var on = string.Join(" + ", _videoProject.Tracks.Where(t => t.Burn).Select(t => t.DisplayName));
            SetVideoProgress(LangDisplaySingle ? "แสดงทีละภาษา: " + on : "แสดงพร้อมกัน: " + on);
        }

        private void VideoTimelineZoom_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
        {
            // Zoom changes VideoPxPerSec, so the whole grid is rebuilt at the new scale and the
            // selected cue is kept.
            if (_videoUiReady) RefreshVideoCueGrid(_videoSelectedCue);
        }

        /// <summary>
        /// selectIndex is a cue index in the edit track, or -1 for none. keepMultiSel keeps the
        /// multi-selection set instead of clearing it.
        /// </summary>
        private void RefreshVideoCueGrid(int selectIndex = -1, bool keepMultiSel = false)
        {
            if (!_videoUiReady) return;
            // กำลังสร้าง timeline ใหม่อยู่แล้ว → ยกเลิกการรีเฟรชที่เลื่อนไว้
            _translationRefreshDeferred = false;
            // Style and presets are computed once here and reused for every cue block and label
            // below.
            var style = BuildVideoStyle();
            var presets = AllPresets();
            bool fxCue = FxScopeIsCue;

            // _videoMultiSel holds cue indices of the edit track and is emptied unless the caller
            // asks to keep it.
            if (!keepMultiSel) _videoMultiSel.Clear();
            // The pills are rebuilt here, so callers that refresh the grid also refresh the pills.
            RefreshLangDisplayPills();
            VideoTimelineTracks.Children.Clear();
            _layerRows.Clear();
            VideoTimelineRuler.Children.Clear();

            var tracks = _videoProject?.Tracks ?? new List<SubtitleTrack>();
            VideoTimelineEmptyText.IsVisible = tracks.Count == 0;
            // With no tracks, selection is cleared, and if a video exists only the ruler and a
            // waveform row are drawn.
            if (tracks.Count == 0)
            {
                _videoSelectedCue = -1;
                RefreshCueList(null);
                // ยังไม่มีซับ แต่มีวิดีโอ → วาดไม้บรรทัดกับรูปคลื่นเสียง
                if (_videoSource != null)
                {
                    double pxE = VideoPxPerSec;
                    // The lane is at least 200 px wide; e.g. 90 s at 50 px/s gives 4500 px.
                    double widthE = Math.Max(200, _videoSource.DurationSec * pxE);
                    DrawTimelineRuler(_videoSource.DurationSec, pxE, widthE);
                    AddLayerRow(BuildWaveformRow(_videoSource.DurationSec, pxE, widthE),
                        LayerKind.Image, null);
                }
                LoadSelectedCueIntoEditor();
                UpdateTimelinePlayhead(null);
                VideoEditWarnText.Text = string.Empty;
                return;
            }

            var edit = SelectedEditTrack();
            // An index out of range, or no edit track, turns the selection into -1.
            _videoSelectedCue = selectIndex >= 0 && edit != null && selectIndex < edit.Cues.Count
                ? selectIndex : -1;
            RefreshCueList(edit);

            double px = VideoPxPerSec;
            // Length is the later of the video duration and the last cue end, so cues past the
            // video's end still fit. DefaultIfEmpty keeps Max from throwing when no track has
            // cues.
            double total = Math.Max(_videoSource?.DurationSec ?? 0,
                tracks.SelectMany(t => t.Cues).Select(c => c.EndSec).DefaultIfEmpty(0).Max());
            double width = Math.Max(200, total * px);
            DrawTimelineRuler(total, px, width);

            // เลเยอร์ฉากหน้า (mask): เหนือซับ = แถวบนสุด, ใต้ซับ = ต่อจากแถวซับ
            bool fxReady = _textBehindMaskPath != null && Sam2MaskTool.IsReady(_textBehindMaskPath);
            // The test against false means both a null project and true place the foreground row
            // above the subtitles.
            bool fxAboveSubs = _videoProject?.ForegroundAboveSubtitles != false;
            if (fxReady && fxAboveSubs)
                AddLayerRow(BuildForegroundLayerRow(total, px, width), LayerKind.Foreground, null);

            // Rows follow Tracks order, so the first track is the top row and the front layer.
            for (int ti = 0; ti < tracks.Count; ti++)
            {
                var track = tracks[ti];
                bool isEdit = ReferenceEquals(track, edit);

                var row = new Grid
                {
                    Height = TimelineRowHeight,
                    Margin = new Thickness(0, 0, 0, 4),
                    ColumnDefinitions = new ColumnDefinitions($"{TimelineLabelWidth},Auto"),
                };
                // label ของแถว: ชื่อภาษา (+% ขณะแปล) และปุ่มเลื่อนเลเยอร์
                var theTrack = track;
                string labelText = track.TranslateProgress is int pct ? $"{track.DisplayName} {pct}%" : track.DisplayName;
                // The up arrow is left out for the first row and the down arrow for the last,
                // matching MoveSubtitleLayer's bounds.
                var label = BuildLayerLabel(labelText, isEdit, track.Burn ? 1.0 : 0.5,
                    ti > 0 ? (() => MoveSubtitleLayer(theTrack, -1)) : null,
                    ti < tracks.Count - 1 ? (() => MoveSubtitleLayer(theTrack, +1)) : null);
                // ลาก label เพื่อเรียงเลเยอร์ได้เมื่อมีมากกว่าหนึ่งเลเยอร์
                if (tracks.Count > 1 || fxReady)
                    HookLayerLabelDrag(label, LayerKind.Subtitle, theTrack);
                // A drag hook is attached only when something can be reordered against: another
                // track or the foreground layer.
                row.Children.Add(label);

                var canvas = new Canvas
                {
                    Width = width,
                    Height = TimelineRowHeight,
                    Background = Brushes.Transparent,
                };
                Grid.SetColumn(canvas, 1);
                row.Children.Add(canvas);

                for (int ci = 0; ci < track.Cues.Count; ci++)
                {
                    var cue = track.Cues[ci];
                    bool selected = isEdit && ci == _videoSelectedCue;
                    // Selection and multi-selection apply only to the edit track, since the
                    // indices refer to its cues.
                    bool inMulti = isEdit && _videoMultiSel.Contains(ci);

                    var cueStyle = SubtitleCueFx.Effective(style, cue, presets);
                    var color = ParseColor(cueStyle.HighlightColor);
                    // บล็อกบน timeline = ช่วงเวลาที่ข้อความนี้แสดง
                    double blockLeft = cue.StartSec * px;
                    // Blocks are at least 6 px wide; e.g. a 0.05 s cue at 50 px/s would be 2.5 px
                    // and is widened to 6 so it stays clickable.
                    double blockW = Math.Max(6, (cue.EndSec - cue.StartSec) * px);

                    // Orange multi-select border wins over the white selected border; otherwise
                    // the border is the cue's highlight colour. Tag records (track, cue index) for
                    // the shared pointer handlers.
                    var block = new Border
                    {
                        Width = blockW,
                        Height = 24,
                        CornerRadius = new CornerRadius(4),
                        Background = new SolidColorBrush(color, selected ? 0.55 : 0.26),
                        BorderThickness = new Thickness(selected || inMulti ? 2 : 1),
                        BorderBrush = inMulti ? Brush.Parse("#F59E0B")   // ส้ม = อยู่ในกลุ่มที่เลือกหลายอัน
                            : selected ? (IBrush)Brushes.White : new SolidColorBrush(color, 1.0),
                        Opacity = track.Burn ? 1.0 : 0.55,                // ภาษาที่ซ่อน → จางลงทั้งแถว
                        Padding = new Thickness(5, 0),
                        Cursor = new Cursor(StandardCursorType.Hand),
                        Tag = (track, ci),
                    };
                    // The label shows animation detail when the effect scope is per cue or this
                    // cue has its own override.
                    block.Child = BuildTimelineCueLabel(cue, cueStyle, fxCue || SubtitleCueFx.HasOverride(cue), style, presets);
                    string fxLabel = SubtitleCueFx.LabelThai(style, cue, presets);
                    // The tooltip shows start and end timecodes, the text, and the animation name,
                    // marked as per-cue or clip-wide.
                    ToolTip.SetTip(block,
                        $"{SrtSubtitleWriter.Timecode(cue.StartSec)} → {SrtSubtitleWriter.Timecode(cue.EndSec)}\n{cue.Text}\n" +
                        $"แอนิเมชัน: {fxLabel}{(SubtitleCueFx.HasOverride(cue) ? " (เฉพาะท่อนนี้)" : " (ตามทั้งคลิป)")}");
                    // All blocks share these handlers; each handler tells blocks apart through the
                    // sender's Tag.
                    block.PointerPressed += VideoTimelineBlock_PointerPressed;
                    block.PointerMoved += VideoTimelineBlock_PointerMoved;
                    block.PointerReleased += VideoTimelineBlock_PointerReleased;
                    block.PointerCaptureLost += VideoTimelineBlock_PointerCaptureLost;

                    Canvas.SetLeft(block, blockLeft);
                    Canvas.SetTop(block, 3);
                    canvas.Children.Add(block);
                }

                AddLayerRow(row, LayerKind.Subtitle, track);
            }

            // ฉากหน้าใต้ซับ = ต่อจากแถวซับ
            if (fxReady && !fxAboveSubs)
                AddLayerRow(BuildForegroundLayerRow(total, px, width), LayerKind.Foreground, null);

            // รูปคลื่นเสียง
            AddLayerRow(BuildWaveformRow(total, px, width), LayerKind.Image, null);

            // Original audio gets a row only when a video is loaded. A voice row is added for each
            // track only when BuildVoiceRow returns one.
            if (_videoSource != null)
                AddLayerRow(BuildOriginalAudioRow(px, width), LayerKind.AudioOriginal, null);
            foreach (var track in tracks)
            {
                var row = BuildVoiceRow(track, px, width);
                if (row != null) AddLayerRow(row, LayerKind.AudioVoice, track);
            }
            // The editors, effect controls and playhead are updated only after all rows exist.
            RefreshAudioEditor();

            LoadSelectedCueIntoEditor();
            SyncFxUiForSelection();
            UpdateTimelinePlayhead(null);

            // เตือนท่อนที่เวลาทับกันในภาษาที่กำลังแก้
            var overlaps = edit == null ? new List<int>() : SubtitleEditor.Overlaps(edit.Cues);
            VideoEditWarnText.Text = overlaps.Count == 0 ? string.Empty
                : $"⚠ มีท่อนเวลาทับกัน {overlaps.Count} จุด (ท่อนที่ {string.Join(", ", overlaps.Take(5).Select(i => i + 1))})";
        }

        // ============================================================
        //  เลเยอร์
        // ============================================================

        private Control BuildLayerLabel(string text, bool editing, double opacity, Action? up, Action? down,
            string upTip = "ย้ายซับภาษานี้ขึ้นหน้า (ทับภาษาอื่น)", string downTip = "ย้ายซับภาษานี้ลงหลัง")
        {
            // Local helper making a small icon button that runs the given action on click.
            Button Arrow(string glyph, Action act, string tip)
            {
                var b = new Button
                {
                    Content = glyph,
                    Classes = { "icon" },
                    Width = 18,
                    Height = 18,
                    FontSize = 9,
                    [ToolTip.TipProperty] = tip,
                };
                b.Click += (_, _) => act();
                return b;
            }

            // ข้อความ + ปุ่มลูกศรขึ้น/ลงชิดขวา
            var dock = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 6, 0), // ระยะห่างจาก canvas
                Opacity = opacity,                  // ภาษาที่ซ่อน → จางลงทั้งแถว
                // พื้นโปร่งใสเพื่อให้พื้นที่ว่างรอบข้อความกด/ลากได้
                Background = Brushes.Transparent,
                Children =
                {
                    new TextBlock { Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                        Foreground = Brush.Parse(editing ? "#22D3EE" : "#94A3B8"),
                        FontWeight = editing ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal },
                },
            };
            var arrows = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(arrows, 1);
            // Each arrow is added only when its action is given, so end rows show a single arrow.
            if (up != null) arrows.Children.Add(Arrow("▲", up, upTip));
            if (down != null) arrows.Children.Add(Arrow("▼", down, downTip));
            dock.Children.Add(arrows);
            return dock;
        }

        // --- เลเยอร์ซับภาษา: ขึ้นหน้า (ทับภาษาอื่น) / ลงหลัง ---

        /// <summary>เลเยอร์ซับภาษา = เรียงลำดับ Tracks — ขึ้นหน้า = ต้นรายการ</summary>
        private void MoveSubtitleLayer(ThaiGameTranslator.Core.Services.Video.SubtitleTrack track, int delta)
        {
            // Swaps the track with its neighbour in Tracks; -1 moves it toward the front. Example:
            // [A,B,C] moving C by -1 gives [A,C,B]. A target outside the list does nothing.
            if (_videoProject == null) return;
            var tracks = _videoProject.Tracks;
            int i = tracks.IndexOf(track);
            int j = i + delta;
            if (i < 0 || j < 0 || j >= tracks.Count) return;
            (tracks[i], tracks[j]) = (tracks[j], tracks[i]);
            // combo เลือกภาษาที่แก้ต้องเรียงตามลำดับใหม่ด้วย
            PopulateVideoEditTracks(false);
            // The edit combo is repopulated first for the new order, then the grid is rebuilt with
            // the same cue index.
            RefreshVideoCueGrid(_videoSelectedCue);
            QueueLivePreview();
            SetVideoProgress($"ย้ายเลเยอร์ซับ{track.DisplayName}{(delta < 0 ? "ขึ้นหน้า" : "ลงหลัง")}แล้ว");
        }

        /// <summary>แถวรูปคลื่นเสียงของวิดีโอบน timeline</summary>
        private Control BuildWaveformRow(double totalSec, double px, double width)
        {
            // The row is 34 px high, so waveform bars are drawn around the centre line at y = 17.
            var row = new Grid
            {
                Height = 34,
                Margin = new Thickness(0, 0, 0, 6),
                ColumnDefinitions = new ColumnDefinitions($"{TimelineLabelWidth},Auto"),
            };
            row.Children.Add(new TextBlock
            {
                Text = "เสียง",
                FontSize = 11,
                Foreground = Brush.Parse("#94A3B8"),
                VerticalAlignment = VerticalAlignment.Center,
            });

            var lane = new Border
            {
                Width = width,
                Height = 34,
                CornerRadius = new CornerRadius(4),
                Background = Brush.Parse("#0C1422"),
            };
            Grid.SetColumn(lane, 1);

            // With no peaks or a zero total length, placeholder text is shown instead of a
            // waveform.
            if (_videoPeaks.Length != 0 && totalSec > 0)
            {
                double maxPeak = _videoPeaks.Max();
                // The loudest peak is scaled to a 15 px half-height so bars fit the lane; e.g. max
                // 0.5 gives scale 30, so a 0.25 peak reaches 7.5 px. A maximum of 0.001 or less
                // gives scale 0, leaving only 1 px bars.
                double scale = maxPeak > 0.001 ? 15 / maxPeak : 0;
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    // ความกว้างของส่วนที่เป็นเสียงจริง (timeline อาจยาวกว่าวิดีโอ)
                    double audioWidth = (_videoSource?.DurationSec ?? totalSec) / totalSec * width;
                    for (int i = 0; i < _videoPeaks.Length; i++)
                    {
                        // Each peak sits at the centre of its slot; with 100 peaks over 3000 px
                        // the first bar is at x = 15.
                        double x = (i + 0.5) / _videoPeaks.Length * audioWidth;
                        // Stops once bars would pass the lane's right edge.
                        if (x > width) break;
                        // Half-height is at least 1 px, so silent stretches still show a 2 px
                        // mark.
                        double half = Math.Max(1, _videoPeaks[i] * scale);
                        ctx.BeginFigure(new Point(x, 17 - half), false);
                        ctx.LineTo(new Point(x, 17 + half));
                        ctx.EndFigure(false);
                    }
                }
                lane.Child = new Avalonia.Controls.Shapes.Path
                {
                    Data = geometry,
                    Stroke = Brush.Parse("#3EC9A7"),
                    StrokeThickness = 1,
                };
            }
            else
            {
                lane.Child = new TextBlock
                {
                    Text = "  (ยังไม่มีรูปคลื่น)",
                    FontSize = 10,
                    Foreground = Brush.Parse("#94A3B8"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }

            row.Children.Add(lane);
            return row;
        }

        /// <summary>ไม้บรรทัดเวลาเหนือ timeline — ระยะขีดเลือกให้ห่างกันอย่างน้อย 60px</summary>
        private void DrawTimelineRuler(double totalSec, double px, double width)
        {
            // The ruler includes the label column, because every tick is offset by
            // TimelineLabelWidth to line up with the lanes.
            VideoTimelineRuler.Width = width + TimelineLabelWidth;
            double[] steps = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600 };
            // Chooses the smallest step whose ticks are at least 60 px apart; at 25 px/s, 1 s
            // gives 25 and 2 s gives 50, so 5 s (125 px) is used. If none reaches 60 px, 600 s is
            // used.
            double step = steps.FirstOrDefault(s => s * px >= 60, steps[steps.Length - 1]);
            IBrush brush = Brush.Parse("#94A3B8");

            double sec = 0;
            // The 0.001 tolerance keeps the tick at exactly the end despite rounding; a 10 s total
            // with a 5 s step gives ticks at 0, 5 and 10.
            while (sec <= totalSec + 0.001)
            {
                var label = new TextBlock
                {
                    Text = TimeSpan.FromSeconds(sec).ToString(totalSec >= 3600 ? @"h\:mm\:ss" : @"m\:ss"),
                    FontSize = 10,
                    Foreground = brush,
                };
                Canvas.SetLeft(label, TimelineLabelWidth + sec * px);
                Canvas.SetTop(label, 2);
                VideoTimelineRuler.Children.Add(label);

                var tick = new Avalonia.Controls.Shapes.Rectangle
                {
                    Width = 1,
                    Height = 6,
                    Fill = brush,
                    Opacity = 0.7,
                };
                Canvas.SetLeft(tick, TimelineLabelWidth + sec * px);
                Canvas.SetTop(tick, 14);
                VideoTimelineRuler.Children.Add(tick);

                sec += step;
            }
        }
    }
}
