/*
 * Handles the video editor's timeline and cue editing: playhead placement, ruler scrubbing,
 * dragging cue blocks to move or resize them, cue selection, committing typed text and timecodes,
 * split/delete/shift, snapshot undo/redo, and the right-rail tabs. A press only arms a drag in
 * shared fields (_dragArmed, _dragCue and the origin values). PointerMoved turns it into a real
 * drag after 3px and pushes one undo snapshot. Release or capture loss resets that state, then
 * either refreshes the grid and preview or selects the cue. Edits call PushVideoUndo before
 * changing cues; undo and redo move whole-project snapshots between two stacks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using AvBitmap = Avalonia.Media.Imaging.Bitmap;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using CoreServices = ThaiGameTranslator.Core.Services;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView
{
    private void UpdateTimelinePlayhead(double? atSec = null)
    {
        // Passing a time stores it; calling with no argument re-places the playhead from the last
        // stored time.
        if (atSec.HasValue) _videoPlayheadSec = atSec;
        if (_videoSource is null || _videoPlayheadSec is null) { VideoTimelinePlayhead.IsVisible = false; return; }
        // Math.Max keeps the upper bound at least 0, so a zero or negative duration still gives
        // Clamp a valid range.
        var t = Math.Clamp(_videoPlayheadSec.Value, 0, Math.Max(0, _videoSource.DurationSec));
        // The time maps to pixels after the track-label column; for example, at 50 px per second,
        // 2 s lands 100px right of TimelineLabelWidth.
        var x = TimelineLabelWidth + t * VideoPxPerSec;
        Canvas.SetLeft(VideoTimelinePlayhead, x - 5);
        Canvas.SetTop(VideoTimelinePlayhead, 0);
        VideoTimelinePlayhead.Height = Math.Max(VideoFreeExportSec, 20 + VideoTimelineTracks.Bounds.Height);
        VideoTimelinePlayhead.IsVisible = true;
        // Keep the playhead in view while playing (only if it actually left the viewport).
        if (_dragKind != TimelineDragKind.None) return;
        // Auto-scroll is skipped while a cue drag is active, so the timeline never scrolls under a
        // block being dragged.
        var scrollX = VideoTimelineScroll.Offset.X;
        var view = VideoTimelineScroll.Viewport.Width;
        // Viewport width is 0 before layout, and scrolling is skipped then.
        if (view <= 0) return;
        // The view scrolls only when the playhead is within 10px of either edge or outside them,
        // and then it centres the playhead. For example, with an 800px view, x = 1500 gives offset
        // 1100, floored at 0.
        if (x < scrollX + 10 || x > scrollX + view - 10)
            VideoTimelineScroll.Offset = new Vector(Math.Max(0, x - view / 2), VideoTimelineScroll.Offset.Y);
    }

    private void OnRulerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_videoSource is null) return;
        // Clicks on the label column, left of time zero, are ignored.
        var x = e.GetPosition(VideoTimelineRuler).X - TimelineLabelWidth;
        if (x < 0) return;
        // Seeks by setting the scrub slider rather than the playhead, capped at the slider's
        // maximum.
        VideoScrubSlider.Value = Math.Clamp(x / VideoPxPerSec, 0, VideoScrubSlider.Maximum);
        e.Handled = true;
    }

    private static TimelineDragKind HitKind(Border block, PointerEventArgs e)
    {
        // Pixels 0 to 6 from either edge resize the cue and the rest moves it. The start test runs
        // first, so on a 6px-wide block every point resizes the start.
        var x = e.GetPosition(block).X;
        if (x <= 6) return TimelineDragKind.ResizeStart;
        if (x >= block.Bounds.Width - 6) return TimelineDragKind.ResizeEnd;
        return TimelineDragKind.Move;
    }

    private void VideoTimelineBlock_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Blocks carry a (track, cue index) tuple in Tag; presses are ignored while the view is
        // busy.
        if (_videoBusy || sender is not Border block || block.Tag is not (SubtitleTrack track, int index)) return;
        if (!e.GetCurrentPoint(block).Properties.IsLeftButtonPressed) return;
        // Guards a stale index if the track's cues changed since the block was built.
        if (index < 0 || index >= track.Cues.Count) return;
        e.Handled = true;
        // A double-click selects the cue and focuses its text, and it returns before a drag is
        // armed.
        if (e.ClickCount == 2)
        {
            SelectCueFromTimeline(track, index, focusText: true);
            return;
        }
        // ctrl/cmd-click toggles multi-select — edit tracks only.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            // Modifier-clicks on tracks other than the selected edit track are consumed without
            // effect.
            if (ReferenceEquals(track, SelectedEditTrack())) { ToggleMultiSelect(index); RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: true); }
            return;
        }
        // Arm the drag but DON'T change the selection yet: a plain click
        // selects on release; a move here only happens once the pointer
        // really travels 3px (see Moved) — clicks never nudge a cue.
        _dragArmed = HitKind(block, e);
        // The origin values are kept so each move is computed from the press point rather than by
        // adding up deltas.
        _dragCue = track.Cues[index];
        _dragOriginX = e.GetPosition(VideoTimelineTracks).X;
        _dragOriginStart = _dragCue.StartSec;
        _dragOriginEnd = _dragCue.EndSec;
        _dragTrack = track;
        _dragIndex = index;
        _dragBlock = block;
        // Capture keeps Moved and Released arriving at this block even after the pointer leaves
        // it.
        e.Pointer.Capture(block);
    }

    private void VideoTimelineBlock_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Border block) return;
        var left = e.GetCurrentPoint(block).Properties.IsLeftButtonPressed;
        // First real movement: snapshot for undo, then start moving/resizing.
        if (_dragKind == TimelineDragKind.None && _dragArmed != TimelineDragKind.None && _dragCue is not null && left)
        {
            // Distance is measured in VideoTimelineTracks coordinates because the block itself
            // moves during the drag.
            var dx = Math.Abs(e.GetPosition(VideoTimelineTracks).X - _dragOriginX);
            // Undo is pushed once per drag, at the moment it starts, not on every move.
            if (dx > 3) { PushVideoUndo(); _dragKind = _dragArmed; }
        }
        // Reached while hovering or while only armed, before the 3px threshold; the cursor
        // previews which edge action a press would take.
        if (_dragKind == TimelineDragKind.None || _dragCue is null)
        {
            // Hover only: no button held (or captured elsewhere) — just the cursor.
            block.Cursor = new Cursor(HitKind(block, e) == TimelineDragKind.Move ? StandardCursorType.Hand : StandardCursorType.SizeWestEast);
            return;
        }
        if (!left) return;
        // For example, a 60px move at 30 px per second gives a delta of 2 s.
        var deltaSec = (e.GetPosition(VideoTimelineTracks).X - _dragOriginX) / VideoPxPerSec;
        double start = _dragOriginStart, end = _dragOriginEnd;
        switch (_dragKind)
        {
            case TimelineDragKind.Move:
                // Move keeps the duration and stops the start at 0.
                start = Math.Max(0, _dragOriginStart + deltaSec);
                end = start + (_dragOriginEnd - _dragOriginStart);
                break;
            case TimelineDragKind.ResizeStart:
                // Keeps at least 0.05 s of cue. For example, with an origin of 1.0–2.0 and a delta
                // of +1.5, start = min(1.95, 2.5) = 1.95.
                start = Math.Min(_dragOriginEnd - 0.05, Math.Max(0, _dragOriginStart + deltaSec));
                break;
            case TimelineDragKind.ResizeEnd:
                end = Math.Max(_dragOriginStart + 0.05, _dragOriginEnd + deltaSec);
                break;
        }
        // The block is then drawn from the cue's stored times after SetTiming, not from the local
        // start and end.
        SubtitleEditor.SetTiming(_dragCue, start, end);
        // Live repaint just this block — a full grid/preview rebuild per
        // pointer move is what made dragging laggy and unstable.
        Canvas.SetLeft(block, _dragCue.StartSec * VideoPxPerSec);
        // A minimum width of 6px keeps very short cues visible and clickable.
        block.Width = Math.Max(6, (_dragCue.EndSec - _dragCue.StartSec) * VideoPxPerSec);
        VideoStageText.Text = $"{SrtSubtitleWriter.Timecode(_dragCue.StartSec)} → {SrtSubtitleWriter.Timecode(_dragCue.EndSec)}";
    }

    private void VideoTimelineBlock_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The armed kind is read before it is cleared, because it decides later whether this
        // release counts as a click.
        var armed = _dragArmed;
        _dragArmed = TimelineDragKind.None;
        var moved = _dragCue is not null && _dragKind != TimelineDragKind.None;
        var movedCue = _dragCue;
        _dragKind = TimelineDragKind.None;
        _dragCue = null;
        e.Pointer.Capture(null);
        // A finished drag gets the full grid refresh and preview that were held back during the
        // moves.
        if (moved)
        {
            RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
            QueueLivePreview();
            SetVideoProgress($"ปรับเวลาแล้ว: {SrtSubtitleWriter.Timecode(movedCue!.StartSec)} → {SrtSubtitleWriter.Timecode(movedCue.EndSec)}");
            return;
        }
        // A plain click: select the cue now.
        if (armed == TimelineDragKind.None || _dragTrack is null || _dragIndex < 0) { FlushDeferredTranslationRefresh(); return; }
        // The first click on a cue only selects it; clicking the already-selected cue of the edit
        // track also focuses its text.
        var editable = ReferenceEquals(_dragTrack, SelectedEditTrack()) && _dragIndex == _videoSelectedCue;
        SelectCueFromTimeline(_dragTrack, _dragIndex, focusText: editable);
        FlushDeferredTranslationRefresh();
    }

    private void VideoTimelineBlock_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Capture can be lost with nothing in progress; it is ignored then.
        if (_dragKind == TimelineDragKind.None && _dragArmed == TimelineDragKind.None) return;
        // A null sender comes from the test hook; loss reported by a block other than the dragged
        // one is ignored.
        if (sender is not null && sender != _dragBlock) return;
        var moved = _dragCue is not null && _dragKind != TimelineDragKind.None;
        _dragKind = TimelineDragKind.None;
        _dragArmed = TimelineDragKind.None;
        _dragCue = null;
        DragCaptureLosses++;
        // Unlike release, capture loss never selects a cue, even if a drag was only armed.
        if (moved) { RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false); QueueLivePreview(); }
        else FlushDeferredTranslationRefresh();
    }

    // Test hooks: observe drag state and force the capture-lost path.
    internal int DragCaptureLosses { get; private set; }
    internal (bool Armed, bool Dragging) TimelineDragStateForTest => (_dragArmed != TimelineDragKind.None, _dragKind != TimelineDragKind.None);
    internal void ArmTimelineDragForTest(bool dragging) { _dragArmed = TimelineDragKind.Move; if (dragging) _dragKind = TimelineDragKind.Move; }
    /// <summary>
    /// Passes null for both arguments, which this handler tolerates because it only compares the
    /// sender with _dragBlock and never reads the event args.
    /// </summary>
    internal void LoseTimelineCaptureForTest() => VideoTimelineBlock_PointerCaptureLost(null, null!);

    internal bool IsCueEditingForTest => IsCueEditing();

    private void SelectCueFromTimeline(SubtitleTrack track, int index, bool focusText)
    {
        // Every caller path rechecks the index, because selection may arrive after the cues
        // changed.
        if (index < 0 || index >= track.Cues.Count) return;
        // Clicking a timeline block should also pick the track in the editor.
        if (!ReferenceEquals(track, SelectedEditTrack()))
        {
            var trackIndex = _videoProject?.Tracks.IndexOf(track) ?? -1;
            if (trackIndex >= 0 && trackIndex < VideoEditTrackComboBox.Items.Count)
            {
                // The flag is raised only for the programmatic combo change and is cleared in
                // finally even if that throws.
                _populatingEditTracks = true;
                try { VideoEditTrackComboBox.SelectedIndex = trackIndex; }
                finally { _populatingEditTracks = false; }
            }
        }
        // Selecting from the timeline always drops any multi-selection.
        _videoMultiSel.Clear();
        RefreshVideoCueGrid(index, keepMultiSel: false);
        if (VideoScrubBar.IsVisible)
            VideoScrubSlider.Value = Math.Min(VideoScrubSlider.Maximum, track.Cues[index].StartSec + 0.15);
        QueueLivePreview();
        if (focusText)
        {
            VideoCueTextBox.Focus();
            VideoCueTextBox.SelectAll();
            SetVideoProgress($"แก้ข้อความท่อนที่ {index + 1} — พิมพ์แล้วกด Enter");
        }
        else
        {
            SetVideoProgress($"เลือกท่อนที่ {index + 1} • {SrtSubtitleWriter.Timecode(track.Cues[index].StartSec)} — {track.Cues[index].Text}");
        }
    }

    // ---------------- cue editor + split/merge/delete ----------------

    private SubtitleCue? SelectedCue()
    {
        var track = SelectedEditTrack();
        // An out-of-range _videoSelectedCue yields null, so a stale index after a deletion reads
        // as "no selection".
        return track is not null && _videoSelectedCue >= 0 && _videoSelectedCue < track.Cues.Count ? track.Cues[_videoSelectedCue] : null;
    }

    private int SelectedCueIndex() => SelectedCue() is null ? -1 : _videoSelectedCue;

    private void LoadSelectedCueIntoEditor()
    {
        var cue = SelectedCue();
        // The nullable comparison is false when there is no edit track, so the row hides then.
        var editable = SelectedEditTrack()?.Cues.Count > 0;
        // Always visible when there are cues.
        VideoCueEditorRow.IsVisible = editable;
        VideoCueEditorLabel.Text = cue is null ? "ยังไม่ได้เลือกท่อน" : "ท่อนที่เลือก";
        // While this flag is set, VideoCueField_Commit returns early, so filling the boxes is
        // never taken as an edit. Finally clears it on the early return too.
        _loadingCueEditor = true;
        try
        {
            foreach (var box in new[] { VideoCueStartBox, VideoCueEndBox, VideoCueTextBox })
            { box.IsEnabled = cue is not null; }
            if (cue is null)
            {
                VideoCueStartBox.Text = string.Empty;
                VideoCueEndBox.Text = string.Empty;
                VideoCueTextBox.Text = editable ? "คลิกท่อนในไทม์ไลน์หรือในรายการซ้ายเพื่อแก้ไข" : string.Empty;
                return;
            }
            VideoCueStartBox.Text = SrtSubtitleWriter.Timecode(cue.StartSec);
            VideoCueEndBox.Text = SrtSubtitleWriter.Timecode(cue.EndSec);
            VideoCueTextBox.Text = cue.Text;
        }
        finally { _loadingCueEditor = false; }
    }

    private void VideoCueField_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter commits; other keys pass through to the box.
        if (e.Key != Key.Enter) return;
        VideoCueField_Commit(sender, e);
        e.Handled = true;
    }

    private void VideoCueField_Commit(object? sender, RoutedEventArgs e)
    {
        if (_loadingCueEditor) return;
        var cue = SelectedCue();
        if (cue is null) return;
        // The Timecode comparisons below compare text against the same formatting used to fill the
        // boxes, so untouched fields read as unchanged.
        var textChanged = VideoCueTextBox.Text != cue.Text;
        // Don't rewrite the timing just because the fields lost focus with
        // identical (rounded-down) numbers — that only churns the timeline.
        var timingChanged = VideoCueStartBox.Text != SrtSubtitleWriter.Timecode(cue.StartSec)
                         || VideoCueEndBox.Text != SrtSubtitleWriter.Timecode(cue.EndSec);
        if (!textChanged && !timingChanged) { FlushDeferredTranslationRefresh(); return; }
        // One snapshot covers both the text and the timing change.
        PushVideoUndo();
        if (textChanged) SubtitleEditor.SetText(cue, VideoCueTextBox.Text ?? string.Empty);
        // Timing: apply whichever field parses, keep the other as it was.
        var start = cue.StartSec;
        var end = cue.EndSec;
        // A box that fails to parse keeps the old value. For example, garbage in Start and a valid
        // End changes only the end.
        if (SrtSubtitleReader.TryTimecode(VideoCueStartBox.Text ?? string.Empty, out var s)) start = s;
        if (SrtSubtitleReader.TryTimecode(VideoCueEndBox.Text ?? string.Empty, out var en)) end = en;
        // A tolerance of 1e-6 s avoids rewriting timing when the parsed value equals the current
        // one.
        if (Math.Abs(start - cue.StartSec) > 1e-6 || Math.Abs(end - cue.EndSec) > 1e-6)
            SubtitleEditor.SetTiming(cue, start, end);
        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        QueueLivePreview();
    }

    private void VideoSplitCueButton_Click(object? sender, RoutedEventArgs e)
    {
        var track = SelectedEditTrack();
        var index = SelectedCueIndex();
        if (track is null || index < 0) { ShowVideoError("เลือกท่อนที่จะแยกก่อน"); return; }
        var cue = track.Cues[index];
        PushVideoUndo();
        // Splits at the cue's midpoint; for example, 10–14 s splits at 12 s.
        if (!SubtitleEditor.Split(track.Cues, index, (cue.StartSec + cue.EndSec) / 2))
        { ShowVideoError("ท่อนนี้แยกไม่ได้ (มีคำเดียว หรือจุดตัดทำให้ฝั่งหนึ่งว่าง)"); return; }
        ShowVideoError(null);
        RefreshVideoCueGrid(index, keepMultiSel: false);
        QueueLivePreview();
        SetVideoProgress($"แยกท่อนที่ {index + 1} แล้ว — รวม {track.Cues.Count} ท่อน");
    }

    private void VideoMergeCueButton_Click(object? sender, RoutedEventArgs e) => MergeSelectedCues();

    private void VideoDeleteCueButton_Click(object? sender, RoutedEventArgs e)
    {
        var track = SelectedEditTrack();
        var index = SelectedCueIndex();
        if (track is null || index < 0) { ShowVideoError("เลือกท่อนที่จะลบก่อน"); return; }
        PushVideoUndo();
        track.Cues.RemoveAt(index);
        ShowVideoError(null);
        // Selects the cue that moved into the deleted slot, or the new last cue. An empty track
        // gives -1, meaning no selection.
        RefreshVideoCueGrid(Math.Min(index, track.Cues.Count - 1), keepMultiSel: false);
        QueueLivePreview();
        SetVideoProgress($"ลบท่อนแล้ว — เหลือ {track.Cues.Count} ท่อน");
    }

    private void VideoShiftCuesButton_Click(object? sender, RoutedEventArgs e)
    {
        var track = SelectedEditTrack();
        if (track is null) return;
        // The shift amount comes from the sender's Tag string, parsed with invariant culture (for
        // example "-0.5"). A missing or unparseable Tag, or zero, does nothing.
        if (!double.TryParse((sender as Control)?.Tag as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var offset)) return;
        if (offset == 0) return;
        var keep = SelectedCueIndex();
        PushVideoUndo();
        SubtitleEditor.ShiftAll(track.Cues, offset);
        RefreshVideoCueGrid(keep, keepMultiSel: false);
        QueueLivePreview();
        // The +0.0;-0.0 format always shows a sign, for example +0.5 or -1.0.
        SetVideoProgress($"เลื่อนเวลาซับ {track.DisplayName} ทั้งไฟล์ {offset:+0.0;-0.0} วินาที");
    }

    // ---------------- undo / redo ----------------

    private static SubtitleCue CloneCue(SubtitleCue c) => new()
    {
        StartSec = c.StartSec,
        EndSec = c.EndSec,
        Text = c.Text,
        Speaker = c.Speaker,
        Words = c.Words.ToList(),
        FxPresetId = c.FxPresetId,
        FxAnimation = c.FxAnimation,
        VoiceAudioPath = c.VoiceAudioPath,
        VoiceSource = c.VoiceSource,
        VoiceVolume = c.VoiceVolume,
    };

    /// Deep copy of every track + its cues. The billing sequence number rides
    /// along with each copy for ReapplyBilledTranslations.
    private List<CueSnapshot> TakeVideoSnapshot()
        => (_videoProject?.Tracks ?? new List<SubtitleTrack>()).Select(t => new CueSnapshot(t, t.Cues.Select(CloneCue).ToList(), _billedSeq)).ToList();

    private void PushVideoUndo()
    {
        // With no tracks nothing is pushed, and the redo stack is also left untouched.
        if (_videoProject is null || _videoProject.Tracks.Count == 0) return;
        _videoUndo.Push(TakeVideoSnapshot());
        // Stack enumerates newest first, so Take keeps the newest VideoUndoDepth entries. Reverse
        // then puts the oldest first, so pushing them back restores the original order.
        if (_videoUndo.Count > VideoUndoDepth)
        {
            // Drop the oldest by rebuilding the stack (Stack has no demote).
            var keep = _videoUndo.Take(VideoUndoDepth).Reverse().ToList();
            _videoUndo.Clear();
            foreach (var s in keep) _videoUndo.Push(s);
        }
        // Any new edit makes the redo history invalid.
        _videoRedo.Clear();
        UpdateUndoButtons();
    }

    private void ResetVideoUndo()
    {
        _videoUndo.Clear();
        _videoRedo.Clear();
        UpdateUndoButtons();
    }

    private void RestoreVideoSnapshot(List<CueSnapshot> snap)
    {
        if (_videoProject is null) return;
        // The snapshot's track references decide which tracks survive; tracks added after it was
        // taken are removed.
        var kept = snap.Select(s => s.Track).ToHashSet();
        // Tracks that undo removes must be taken off the translation
        // pipeline, or a worker keeps translating a track the project no
        // longer shows.
        foreach (var removed in _videoProject.Tracks.Where(t => !kept.Contains(t)).ToList()) CancelTrackTranslation(removed);
        // Removal comes after cancellation, so every removed track is first taken off the
        // translation pipeline.
        _videoProject.Tracks.RemoveAll(t => !kept.Contains(t));
        var brought = new List<SubtitleTrack>();
        var kept_translated = 0;
        for (var i = 0; i < snap.Count; i++)
        {
            var (track, cues, billedSeq) = snap[i];
            // Cues are cloned again instead of adopted, so the cue list inside the snapshot is not
            // handed to the live track.
            track.Cues = cues.Select(CloneCue).ToList();
            // The snapshot may predate translations that landed since: keep them.
            kept_translated += ReapplyBilledTranslations(track, billedSeq);
            // A track missing from the project goes back in at its snapshot position, clamped to
            // the current end of the list.
            if (!_videoProject.Tracks.Contains(track)) { _videoProject.Tracks.Insert(Math.Min(i, _videoProject.Tracks.Count), track); brought.Add(track); }
        }
        if (kept_translated > 0) Log($"undo/redo kept {kept_translated} translated row(s) that arrived after the snapshot");
        PopulateVideoEditTracks(false);
        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        QueueLivePreview();
        // _undoNote is set only when a track brought back had an interrupted background
        // translation; callers show it in place of the default message.
        var restoredInterrupted = brought.Where(_interruptedTranslations.Contains).ToList();
        if (restoredInterrupted.Count > 0)
            _undoNote = $"คืนซับ{string.Join(", ", restoredInterrupted.Select(t => t.DisplayName))}แล้ว — การแปลเบื้องหลังหยุดไว้ตอนเอาออก ท่อนที่ยังไม่ได้แปลยังเป็นภาษาต้นทาง (เอาติ๊กออกแล้วติ๊กใหม่เพื่อแปลอีกครั้ง หรือพิมพ์คำแปลเอง)";
    }

    private void VideoUndoButton_Click(object? sender, RoutedEventArgs e)
    {
        // Ignored while busy or when the stack is empty.
        if (_videoBusy || !_videoUndo.TryPop(out var snap)) return;
        // The current state goes straight to redo rather than through PushVideoUndo, so the redo
        // stack is not cleared and no depth cap applies.
        _videoRedo.Push(TakeVideoSnapshot());
        // The note is cleared first so that only this restore can set it.
        _undoNote = null;
        RestoreVideoSnapshot(snap);
        UpdateUndoButtons();
        SetVideoProgress(_undoNote ?? "ย้อนกลับการแก้ซับแล้ว");
    }

    private void VideoRedoButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_videoBusy || !_videoRedo.TryPop(out var snap)) return;
        // This mirrors undo; pushing directly here skips the VideoUndoDepth trim.
        _videoUndo.Push(TakeVideoSnapshot());
        _undoNote = null;
        RestoreVideoSnapshot(snap);
        UpdateUndoButtons();
        SetVideoProgress(_undoNote ?? "ทำซ้ำการแก้ซับแล้ว");
    }

    private void UpdateUndoButtons()
    {
        // Returns early if the undo button field is not yet assigned.
        if (VideoUndoButton is null) return;
        VideoUndoButton.IsEnabled = !_videoBusy && _videoUndo.Count > 0;
        VideoRedoButton.IsEnabled = !_videoBusy && _videoRedo.Count > 0;
    }

    // ---------------- right rail: tabs ----------------

    private void VideoTab_Checked(object? sender, RoutedEventArgs e)
    {
        // Uncheck events and tabs without a string Tag fall through the pattern; the VideoTabLook
        // check returns early if that panel field is not yet assigned.
        if (sender is not RadioButton { IsChecked: true, Tag: string tab } || VideoTabLook is null) return;
        VideoTabLang.IsVisible = tab == "lang";
        VideoTabLook.IsVisible = tab == "look";
        VideoTabAnim.IsVisible = tab == "anim";
        VideoTabFrame.IsVisible = tab == "frame";
        // The gallery timer is only started here; leaving the anim tab does not stop it in this
        // method.
        if (tab == "anim") _galleryTimer?.Start();
    }

}
