/*
 * Handles audio and cue-list editing for video mode: volume for one original-audio region or one
 * voice cue, splitting and merging audio regions at the playhead, filling the track picker, and a
 * card list of cues for the chosen track. RefreshCueList rebuilds every card from scratch. A card
 * click selects its cue, Cmd/Ctrl-click adds it to _videoMultiSel, and a double-click opens an
 * inline editor whose save, cancel and split paths share one closed flag. Cue edits push an undo
 * step before changing cues, then call RefreshVideoCueGrid and QueueLivePreview. MergeSelectedCues
 * merges a multi-selection only when it is a contiguous run.
 */
using System.ComponentModel;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Writes the slider value into whichever audio item is selected: an original-audio region when
    /// _audioSelKind is Original, otherwise the selected voice cue; with neither, nothing changes.
    /// </summary>
    private void VideoAudioVolume_ValueChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Value changes that arrive while _audioVolumePushing is set, or before a project or the
        // label exists, never touch the project.
        if (_audioVolumePushing || _videoProject is null || VideoAudioVolumeText is null)
        {
            return;
        }

        // The level is kept between 0 and 2, so the label reads 0% to 200%; a value of 1.5 shows
        // as 150%.
        var v = Math.Clamp(e.NewValue, 0, 2);
        if (_audioSelKind == AudioSel.Original)
        {
            var regs = OriginalAudioRegions();
            // The stored region index can point past the list, so it is checked before indexing.
            if (_audioSelRegion < 0 || _audioSelRegion >= regs.Count)
            {
                return;
            }

            regs[_audioSelRegion].Volume = v;
        }
        else if (_audioSelCue is not null)
        {
            _audioSelCue.VoiceVolume = v;
        }
        else
        {
            return;
        }

        _videoProject.UpdatedAt = DateTimeOffset.Now;
        // Anything at or below 0.001 counts as muted and shows the muted label; 0.25 shows 25%.
        VideoAudioVolumeText.Text = v <= 0.001 ? "ปิดเสียง" : $"{v * 100:0}%";
        // Uses the player's current time when a player exists, otherwise AudioPlayheadSec, so the
        // region under playback picks up the new level at once.
        ApplyPlaybackVolume(_player?.CurrentSeconds ?? AudioPlayheadSec); // ท่อนที่กำลังเล่น — มีผลทันที
        if (_videoPlaying)
        {
            // The voice preview is reloaded only while playing; when stopped, the new level is
            // used on the next load.
            LoadVoicePreview();
        }

        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        SetVideoProgress(v <= 0.001 ? "ปิดเสียงท่อนนี้แล้ว — มีผลตอนส่งออก" : $"ตั้งระดับเสียงท่อนนี้ {v * 100:0}% — มีผลตอนส่งออก");
    }

    // ตัดท่อนเสียงต้นฉบับ ณ หัวเล่น
    private void VideoAudioSplit_Click(object? sender, RoutedEventArgs e)
    {
        if (_videoProject is null || _videoSource is null)
        {
            return;
        }

        // SplitAt returns a negative index when the playhead cannot split a region; otherwise it
        // returns the index of the region to select.
        var at = AudioPlayheadSec;
        var idx = AudioRegionEditor.SplitAt(_videoProject.OriginalAudio, at, _videoSource.DurationSec);
        if (idx < 0)
        {
            SetVideoProgress($"แบ่งท่อนเสียงที่ {SrtSubtitleWriter.Timecode(at)} ไม่ได้ — เลื่อนหัวเล่นให้อยู่กลางท่อนก่อน");
            return;
        }

        _videoProject.UpdatedAt = DateTimeOffset.Now;
        SelectOriginalRegion(idx);
        SetVideoProgress($"แบ่งท่อนเสียงต้นฉบับที่ {SrtSubtitleWriter.Timecode(at)} แล้ว — ปรับระดับเสียงของท่อนที่เลือกได้เลย");
    }

    private void VideoAudioMerge_Click(object? sender, RoutedEventArgs e)
    {
        if (_videoProject is null || _videoSource is null || _audioSelKind != AudioSel.Original)
        {
            return;
        }

        // MergeWithNext's result can be negative, so the selection is clamped to the first region.
        var pulled = AudioRegionEditor.MergeWithNext(_videoProject.OriginalAudio, _audioSelRegion, _videoSource.DurationSec);
        _videoProject.UpdatedAt = DateTimeOffset.Now;
        SelectOriginalRegion(Math.Max(0, pulled));
        SetVideoProgress("รวมท่อนเสียงแล้ว");
    }

    /// <summary>
    /// Setting the slider raises ValueChanged, so the reset goes through the same volume path as a
    /// drag.
    /// </summary>
    private void VideoAudioReset_Click(object? sender, RoutedEventArgs e)
        => VideoAudioVolumeSlider.Value = 1; // เปิดเสียงเต็ม

    /// <summary>
    /// The fade button toggles: a second press leaves fade editing.
    /// </summary>
    private void VideoAudioFade_Click(object? sender, RoutedEventArgs e)
    {
        if (_fadeEditing)
        {
            ExitFadeEdit();
            return;
        }

        EnterFadeEdit();
    }

    // px ต่อวินาที — ดูจากซูมของไทม์ไลน์
    private double VideoPxPerSec
        => VideoTimelineZoomSlider?.Value ?? VideoFreeExportSec;

    /// <summary>
    /// Returns null when nothing is chosen or the chosen item's Tag is not a SubtitleTrack.
    /// </summary>
    private SubtitleTrack? SelectedEditTrack()
        => (VideoEditTrackComboBox.SelectedItem as ComboBoxItem)?.Tag as SubtitleTrack;

    // เติมแทร็กของโปรเจ็กต์ลงคอมโบ
    private void PopulateVideoEditTracks(bool resetUndo = true)
    {
        // Callers that only refresh the picker can pass false to keep the undo history.
        if (resetUndo)
        {
            ResetVideoUndo();
        }

        // The language code of the current track is kept so the same track can be reselected after
        // the items are rebuilt.
        var keep = SelectedEditTrack()?.LanguageCode;
        // While this flag is set, the SelectionChanged handler returns early; the finally block
        // clears it even if filling the items throws.
        _populatingEditTracks = true;
        try
        {
            VideoEditTrackComboBox.Items.Clear();
            if (_videoProject is not null)
            {
                foreach (var t in _videoProject.Tracks)
                {
                    VideoEditTrackComboBox.Items.Add(new ComboBoxItem { Content = $"{t.DisplayName} ({t.LanguageCode})", Tag = t });
                }
            }

            var idx = _videoProject?.Tracks.FindIndex(t => t.LanguageCode == keep) ?? -1;
            // An empty picker gets -1, a matching language gets its index, and anything else falls
            // back to the first track; with tracks en and th and th chosen before, th stays
            // selected at index 1.
            VideoEditTrackComboBox.SelectedIndex = VideoEditTrackComboBox.Items.Count == 0 ? -1 : idx >= 0 ? idx : 0;
        }
        finally
        {
            _populatingEditTracks = false;
        }

        SyncLangChipsToTracks();
        ApplyBusyUi();
        // The transcript log also depends on the chosen track, so it is redrawn when that tab is
        // showing.
        if (_videoBottomTab == "transcript")
        {
            RenderVideoLog();
        }
    }

    private void VideoEditTrackComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while the picker is being filled or before the UI is ready.
        if (!_videoUiReady || _populatingEditTracks)
        {
            return; // กำลังเติมคอมโบ
        }

        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
    }

    // กรองท่อนตามคำค้น (ไม่สนตัวพิมพ์เล็ก/ใหญ่)
    private bool CueMatchesFilter(SubtitleCue cue)
        => _videoCueFilter.Length == 0 || cue.Text.Contains(_videoCueFilter, StringComparison.OrdinalIgnoreCase);

    private void VideoCueSearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // The filter is trimmed, so a query of only spaces counts as empty and shows the hint
        // again.
        _videoCueFilter = VideoCueSearchBox.Text?.Trim() ?? string.Empty;
        VideoCueSearchHint.IsVisible = _videoCueFilter.Length == 0;
        if (_videoUiReady)
        {
            RefreshCueList(SelectedEditTrack());
        }
    }

    internal int DeferredTranslationRefreshes { get; private set; }

    // ===== รายการท่อนแบบการ์ด — แก้ในที่ / แบ่งท่อน / ⌘E รวม =====

    private bool IsCueEditing()
        => _inlineEditBox is not null
           || VideoCueEditorRow.IsKeyboardFocusWithin
           || _dragKind != TimelineDragKind.None
           || _dragArmed != TimelineDragKind.None;

    /// <summary>
    /// Runs a held-back refresh only when one is pending and no inline edit, editor-row focus or
    /// timeline drag is in progress, so a rebuild does not discard the user's work.
    /// </summary>
    private void FlushDeferredTranslationRefresh()
    {
        if (!_translationRefreshDeferred || IsCueEditing())
        {
            return;
        }

        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
    }

    /// <summary>
    /// Rebuilds the cue cards for a track. A null track is treated as having no cues and shows the
    /// empty placeholder.
    /// </summary>
    private void RefreshCueList(SubtitleTrack? track)
    {
        VideoCueListPanel.Children.Clear();
        // Clearing the panel also drops any open inline editor, so its reference is cleared to
        // match.
        _inlineEditBox = null;
        var cues = track?.Cues ?? new List<SubtitleCue>();
        VideoCueListCount.Text = cues.Count != 0 ? $"{cues.Count} ท่อน · {track!.DisplayName}" : string.Empty;
        if (cues.Count == 0)
        {
            VideoCueListPanel.Children.Add(VideoCueListEmpty);
            return;
        }

        var shown = 0;
        Control? selectedCard = null;
        for (var i = 0; i < cues.Count; i++)
        {
            // Copies the loop index so each card's handlers keep their own cue number;
            // filtered-out cues are skipped but keep their place in the numbering.
            var index = i;
            var cue = cues[i];
            if (!CueMatchesFilter(cue))
            {
                continue;
            }

            shown++;
            var isSelected = index == _videoSelectedCue;
            var isMulti = _videoMultiSel.Contains(index);
            var start = SrtSubtitleWriter.Timecode(cue.StartSec);
            var end = SrtSubtitleWriter.Timecode(cue.EndSec);
            // The number is padded to two digits (cue 3 shows 03), and each timecode loses its
            // last four characters, which removes the milliseconds from an SRT-style 00:01:02,345.
            var header = new TextBlock
            {
                Text = $"{index + 1:00}  {start.Substring(0, start.Length - 4)} → {end.Substring(0, end.Length - 4)}",
                FontSize = 10,
                FontFamily = new FontFamily("Menlo"),
                Foreground = Brush.Parse(isSelected ? "#22D3EE" : "#94A3B8"),
            };
            // Only the displayed copy goes through InsertBreakOpportunities; cue.Text itself is
            // not changed.
            var body = new TextBlock
            {
                Text = ThaiTextBreaks.InsertBreakOpportunities(cue.Text),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
            };
            var stack = new StackPanel();
            stack.Children.Add(header);
            stack.Children.Add(body);
            // Multi-selection styling takes precedence over single selection, with an amber
            // 2-pixel border; Tag holds the cue's index in the full list.
            var card = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 7),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = Brush.Parse(isMulti ? "#2E2512" : isSelected ? "#142A45" : "#181E26"),
                BorderThickness = new Thickness(isMulti ? 2 : 1),
                BorderBrush = Brush.Parse(isMulti ? "#F59E0B" : isSelected ? "#38BDF8" : "#12FFFFFF"),
                Child = stack,
                Tag = index,
            };
            card.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
                {
                    return;
                }

                // A left double-click opens the inline editor and sets _inlineEditPending so the
                // release that follows is ignored.
                if (e.ClickCount == 2)
                {
                    e.Handled = true;
                    _inlineEditPending = true;
                    BeginInlineCueEdit(stack, body, cue, index);
                }
            };
            card.PointerReleased += (_, e) =>
            {
                if (_inlineEditPending)
                {
                    _inlineEditPending = false;
                    return;
                }

                if (e.InitialPressMouseButton != MouseButton.Left)
                {
                    return;
                }

                // Either Cmd or Ctrl toggles the cue in the multi-selection instead of selecting
                // it.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    ToggleMultiSelect(index);
                    return;
                }

                // A plain click selects the cue, clears the multi-selection, and moves the
                // scrubber 0.15 s past the cue start, capped at the slider maximum; a cue starting
                // at 12.0 moves it to 12.15.
                RefreshVideoCueGrid(index, keepMultiSel: false);
                if (VideoScrubBar.IsVisible)
                {
                    VideoScrubSlider.Value = Math.Min(VideoScrubSlider.Maximum, cue.StartSec + 0.15);
                }

                QueueLivePreview();
            };
            VideoCueListPanel.Children.Add(card);
            if (isSelected)
            {
                selectedCard = card;
            }
        }

        if (selectedCard is not null)
        {
            // BringIntoView is posted at Background priority so it runs after the new cards have
            // been laid out.
            Dispatcher.UIThread.Post(() => selectedCard.BringIntoView(), DispatcherPriority.Background);
        }

        // When the filter hides every cue, a not-found line replaces the cards and the count keeps
        // the full total.
        if (shown == 0)
        {
            VideoCueListPanel.Children.Add(new TextBlock
            {
                Text = $"ไม่พบ “{_videoCueFilter}” ในซับ {cues.Count} ท่อน",
                FontSize = 12,
                Margin = new Thickness(2, 6, 0, 0),
                Foreground = Brush.Parse("#A9B4C6"),
            });
            return;
        }

        // A partial match shows shown/total, for example 3/20.
        if (shown != cues.Count)
        {
            VideoCueListCount.Text = $"{shown}/{cues.Count} ท่อน · {track!.DisplayName}";
        }
    }

    /// <summary>
    /// Replaces a card's text with an editable box plus Save, split and counter rows, unless a
    /// video job is busy.
    /// </summary>
    private void BeginInlineCueEdit(StackPanel stack, TextBlock body, SubtitleCue cue, int index)
    {
        if (_videoBusy)
        {
            return;
        }

        _videoSelectedCue = index;
        var box = new TextBox
        {
            Text = cue.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            MinHeight = 48,
            Padding = new Thickness(6, 4),
            Margin = new Thickness(0, 3, 0, 0),
        };
        ToolTip.SetTip(box, "Enter = ขึ้นบรรทัดใหม่ · ปุ่ม บันทึก หรือ ⌘Enter = บันทึก · Esc = ยกเลิก");
        // Escape, Cmd+Enter, Save, a split button and LostFocus all end in Finish or
        // SplitFromEditor. This flag lets only the first one act, so a LostFocus raised after a
        // cancel or a split does nothing.
        var closed = false;
        var counter = new TextBlock
        {
            FontSize = 10,
            Foreground = Brush.Parse("#A9B4C6"),
            Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };

        void UpdateCounter()
        {
            var text = box.Text ?? string.Empty;
            // Lines are counted as newlines plus one, so empty text shows 1 line and 0 characters.
            var lines = text.Count(c => c == '\n') + 1;
            counter.Text = $"{lines} บรรทัด · {text.Length} ตัวอักษร";
        }

        void Finish(bool save)
        {
            if (closed)
            {
                return;
            }

            closed = true;
            _inlineEditBox = null;
            if (save)
            {
                CommitInlineCueEdit(cue, index, box.Text ?? string.Empty);
            }
            else
            {
                // Cancel rebuilds the list, which puts the original text block back.
                RefreshCueList(SelectedEditTrack());
            }
        }

        void SplitFromEditor(int parts)
        {
            if (closed)
            {
                return;
            }

            closed = true;
            _inlineEditBox = null;
            SplitInlineCue(cue, index, parts, box.Text ?? string.Empty);
        }

        // Plain Enter is not handled here, so the box inserts a newline; only Cmd+Enter saves.
        void OnInlineKeyDown(object? s, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Finish(save: false);
            }
            else if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            {
                e.Handled = true;
                Finish(save: true);
            }
        }

        UpdateCounter();
        box.TextChanged += (_, _) => UpdateCounter();

        var buttons = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // The buttons are not focusable, so clicking them keeps focus in the box and does not
        // trigger the LostFocus save first.
        var save = new Button
        {
            Content = "บันทึก",
            Classes = { "tool", "edPrimary" },
            MinWidth = 64,
            Margin = new Thickness(0, 0, 8, 2),
            Focusable = false,
        };
        ToolTip.SetTip(save, "บันทึกข้อความของท่อนนี้ (⌘Enter ก็ได้)");
        save.Click += (_, _) => Finish(save: true);
        buttons.Children.Add(save);
        buttons.Children.Add(new TextBlock
        {
            Text = "แบ่งเป็นท่อน:",
            FontSize = 10.5,
            Foreground = Brush.Parse("#A9B4C6"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 2),
        });
        // Adds split buttons for 2, 3 and 4 parts; parts is copied so each handler keeps its own
        // count.
        for (var n = 2; n <= 4; n++)
        {
            var parts = n;
            var split = new Button
            {
                Content = n.ToString(),
                Classes = { "tool" },
                MinWidth = 26,
                Padding = new Thickness(8, 0),
                Margin = new Thickness(0, 0, 4, 2),
                Focusable = false,
            };
            ToolTip.SetTip(split, $"แบ่งท่อนนี้ออกเป็น {n} ท่อนย่อยที่ขอบคำจริง (เวลาแบ่งตามคำ) — รวมกลับด้วย ⌘+คลิกเลือกท่อน แล้วกด ⌘E");
            split.Click += (_, _) => SplitFromEditor(parts);
            buttons.Children.Add(split);
        }

        // The handler is added on the tunnel route so it sees Escape and Cmd+Enter before the
        // TextBox handles the key.
        box.AddHandler(InputElement.KeyDownEvent, OnInlineKeyDown, RoutingStrategies.Tunnel);
        box.LostFocus += (_, _) => Finish(save: true);
        // The body text block is swapped for the editor, then the buttons and the counter follow
        // below it.
        stack.Children.Remove(body);
        stack.Children.Add(box);
        stack.Children.Add(buttons);
        stack.Children.Add(counter);
        _inlineEditBox = box;
        // Focus is posted so it runs once the box is in the visual tree, with the caret placed at
        // the end of the text.
        Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            box.CaretIndex = box.Text?.Length ?? 0;
        });
    }

    private void CommitInlineCueEdit(SubtitleCue cue, int index, string text)
    {
        // Line endings are normalised to \n before comparing or storing.
        var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
        var before = cue.Text;
        // SetText is first applied to a throwaway cue to see what it would store. The undo step
        // and the real change happen only when that result differs, so an unchanged save adds no
        // undo step.
        var probe = new SubtitleCue { StartSec = cue.StartSec, EndSec = cue.EndSec };
        SubtitleEditor.SetText(probe, normalized);
        if (probe.Text != before)
        {
            PushVideoUndo();
            SubtitleEditor.SetText(cue, normalized);
        }

        RefreshVideoCueGrid(index, keepMultiSel: false);
        QueueLivePreview();
        var lines = cue.Text.Count(c => c == '\n') + 1;
        SetVideoProgress(probe.Text != before ? $"แก้ท่อนที่ {index + 1} แล้ว ({lines} บรรทัด)" : $"ท่อนที่ {index + 1} ไม่มีอะไรเปลี่ยน");
    }

    /// <summary>
    /// Applies any edited text, then splits the cue into n parts.
    /// </summary>
    private void SplitInlineCue(SubtitleCue cue, int index, int n, string text)
    {
        var track = SelectedEditTrack();
        // Stops if the list changed since the editor opened and the index no longer holds the same
        // cue object.
        if (track is null || index >= track.Cues.Count || !ReferenceEquals(track.Cues[index], cue))
        {
            return;
        }

        PushVideoUndo();
        var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
        var probe = new SubtitleCue { StartSec = cue.StartSec, EndSec = cue.EndSec };
        SubtitleEditor.SetText(probe, normalized);
        if (probe.Text != cue.Text)
        {
            SubtitleEditor.SetText(cue, normalized);
        }

        var made = SubtitleEditor.SplitIntoCues(track.Cues, index, n);
        RefreshVideoCueGrid(index, keepMultiSel: false);
        QueueLivePreview();
        // SplitIntoCues reports how many cues it made; fewer than 2 means the cue was not split.
        SetVideoProgress(made >= 2
            ? $"แบ่งท่อนที่ {index + 1} เป็น {made} ท่อนแล้ว (ท่อนที่ {index + 1}–{index + made}) — ⌘+คลิกเลือกท่อน แล้ว ⌘E เพื่อรวมกลับ"
            : "ท่อนนี้สั้นเกินกว่าจะแบ่ง (มีคำเดียว)");
    }

    private void ToggleMultiSelect(int index)
    {
        // The first Cmd-click adds the cue that was already selected, so a selected cue 4 plus a
        // Cmd-click on 5 gives {4, 5}.
        if (_videoMultiSel.Count == 0 && _videoSelectedCue >= 0 && _videoSelectedCue != index)
        {
            _videoMultiSel.Add(_videoSelectedCue);
        }

        // Remove returns false when the index was not selected, in which case it is added; a
        // second Cmd-click removes it.
        if (!_videoMultiSel.Remove(index))
        {
            _videoMultiSel.Add(index);
        }

        RefreshCueList(SelectedEditTrack());
        SetVideoProgress(_videoMultiSel.Count < 2
            ? "⌘+คลิกท่อนอื่นเพิ่ม แล้วกด ⌘E เพื่อรวม"
            : $"เลือก {_videoMultiSel.Count} ท่อน (ท่อนที่ {string.Join(", ", _videoMultiSel.Select(i => i + 1))}) — กด ⌘E เพื่อรวม");
    }

    private void MergeSelectedCues()
    {
        var track = SelectedEditTrack();
        if (track is null)
        {
            return;
        }

        if (_videoMultiSel.Count >= 2)
        {
            var first = _videoMultiSel.Min;
            var last = _videoMultiSel.Max;
            // A selection is accepted only when it covers a contiguous range inside the track: {2,
            // 3, 4} gives 4 − 2 + 1 = 3, which matches its count, while {2, 4} gives 3 against 2
            // and is rejected.
            if (last - first + 1 != _videoMultiSel.Count || last >= track.Cues.Count)
            {
                ShowVideoError("รวมได้เฉพาะท่อนที่ติดกัน — ⌘+คลิกให้ครบทุกท่อนในช่วง");
                return;
            }

            PushVideoUndo();
            SubtitleEditor.MergeRange(track.Cues, first, last);
            var merged = last - first + 1;
            _videoMultiSel.Clear();
            ShowVideoError(null);
            RefreshVideoCueGrid(first, keepMultiSel: false);
            QueueLivePreview();
            SetVideoProgress($"รวม {merged} ท่อนเป็นท่อนที่ {first + 1} แล้ว — เหลือ {track.Cues.Count} ท่อน");
            return;
        }

        // Without a multi-selection, the single selected cue is merged with the next one.
        var sel = SelectedCueIndex();
        if (sel < 0)
        {
            ShowVideoError("⌘+คลิกเลือกท่อนที่จะรวม (อย่างน้อย 2 ท่อน) แล้วกด ⌘E");
            return;
        }

        PushVideoUndo();
        // Merge returns false when the selected cue is the last one.
        if (!SubtitleEditor.Merge(track.Cues, sel))
        {
            ShowVideoError("ท่อนนี้เป็นท่อนสุดท้ายแล้ว");
            return;
        }

        ShowVideoError(null);
        RefreshVideoCueGrid(sel, keepMultiSel: false);
        QueueLivePreview();
        SetVideoProgress($"รวมท่อนที่ {sel + 1} กับท่อนถัดไปแล้ว — เหลือ {track.Cues.Count} ท่อน");
    }

    private bool LangDisplaySingle
        => VideoLangShowOne.IsChecked == true;
}
