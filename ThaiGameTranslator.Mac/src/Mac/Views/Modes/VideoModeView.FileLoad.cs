/*
 * Handles three parts of the video mode view: re-applying billed subtitle edits onto a track's
 * cues, reordering timeline layers by dragging their labels, and loading a clip or project from
 * the file picker or a drop onto the stage. Layer rows are registered with AddLayerRow and looked
 * up by LayerRowAt, while _layerDragKind and _layerDragTrack carry the drag from BeginLayerDrag
 * through the pointer handlers to EndLayerDrag. Loading runs probe, project reset, thumbnail,
 * waveform and language detection in that order under SetVideoBusy, and may then start
 * auto-transcription. The _videoBusy flag gates picking, dropping, loading and dragging.
 */
using ThaiGameTranslator.Mac.Shell;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView
{
    /// <summary>
    /// Re-applies every billed edit of a track (<see cref="_billedTranslations"/>)
    /// that is newer than <paramref name="snapshotSeq"/> onto its current cues.
    /// Returns how many cues were rewritten.
    /// </summary>
    private int ReapplyBilledTranslations(SubtitleTrack track, long snapshotSeq)
    {
        // Edits are keyed by the cue text after JoinManualLines, so a track with no entry or an
        // empty dictionary has nothing to re-apply.
        if (!_billedTranslations.TryGetValue(track, out var edits) || edits.Count == 0)
        {
            return 0;
        }
        var missed = 0;
        foreach (var cue in track.Cues)
        {
            // Each cue is matched by its current joined text, and cues with no matching key are
            // left alone; if several cues share one text, each is rewritten and counted.
            if (!edits.TryGetValue(SubtitleEditor.JoinManualLines(cue.Text), out var billed))
            {
                continue;
            }
            // The comparison is inclusive. With snapshotSeq 6, an edit with Seq 5 or 6 is skipped
            // and one with Seq 8 is applied, adding 1 to the count.
            if (billed.Seq <= snapshotSeq)
            {
                continue; // the snapshot already has this edit
            }
            SubtitleEditor.SetText(cue, billed.Text);
            missed++;
        }
        return missed;
    }

    /// <summary>
    /// Refreshes the cue grid (or defers the refresh while a cue is being edited),
    /// the live preview and the progress text when a track's translation advances.
    /// </summary>
    private void OnTrackTranslationProgress(SubtitleTrack track)
    {
        // The `!= true` test also covers a null project, so progress from a track that is not in
        // the current project is dropped.
        if (_videoProject?.Tracks.Contains(track) != true)
        {
            return;
        }
        // While a cue is being edited, the grid is not rebuilt; the flag records a pending refresh
        // and the counter tallies how many were deferred, and only the language pills are updated.
        if (IsCueEditing())
        {
            _translationRefreshDeferred = true;
            DeferredTranslationRefreshes++;
            RefreshLangDisplayPills();
        }
        else
        {
            // Keeps the selected cue index but drops any multi-selection.
            RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        }
        QueueLivePreview();
        // The progress text is written only when the track reports a percentage.
        if (track.TranslateProgress is { } percent)
        {
            SetVideoProgress($"กำลังแปลภาษา{track.DisplayName}… {percent}%");
        }
    }

    /// <summary>Adds a layer's timeline row and remembers its kind + track for
    /// the drag handler's row hit-test.</summary>
    private T AddLayerRow<T>(T row, LayerKind kind, SubtitleTrack? track) where T : Control
    {
        // Entries are appended in the same order as the rows are added to the column, and
        // LayerRowAt scans them in that order.
        _layerRows.Add((row, kind, track));
        VideoTimelineTracks.Children.Add(row);
        return row;
    }

    /// <summary>The layer row under a track-column y position, or null over a gap.</summary>
    private (Control Row, LayerKind Kind, SubtitleTrack? Track)? LayerRowAt(double y)
    {
        foreach (var entry in _layerRows)
        {
            var r = entry.Row.Bounds;
            // The row's bottom margin counts as part of the row, so the gap below it still hits
            // it. For example, a row with Top 40, Bottom 64 and a bottom margin of 4 matches y in
            // [40, 68); the first matching row wins.
            if (y >= r.Top && y < r.Bottom + entry.Row.Margin.Bottom)
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Makes a layer label a drag source: press on the label, drag vertically,
    /// release over any layer row. The move/release handlers are hooked once on
    /// the shared track column when the first drag begins.
    /// </summary>
    private void HookLayerLabelDrag(Control label, LayerKind kind, SubtitleTrack? track)
    {
        label.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
        ToolTip.SetTip(label, "ลากขึ้น-ลงเพื่อสลับลำดับเลเยอร์ (หรือใช้ปุ่ม ▲▼)");
        label.PointerPressed += (_, e) =>
        {
            // Only a single left-button press starts a drag, so double clicks and other buttons
            // are ignored.
            if (e.ClickCount != 1 || !e.GetCurrentPoint(label).Properties.IsLeftButtonPressed)
            {
                return;
            }
            // Keep buttons inside the label clickable.
            if (e.Source is Visual v && FindAncestor<Button>(v) is not null)
            {
                return;
            }
            // Marks the press handled so it does not bubble further once the drag has started.
            e.Handled = true;
            BeginLayerDrag(kind, track, e.Pointer);
        };
    }

    private static T? FindAncestor<T>(Visual v) where T : class
    {
        for (Visual? x = v; x is not null; x = x.GetVisualParent())
        {
            if (x is T t)
            {
                return t;
            }
        }
        return null;
    }

    private void BeginLayerDrag(LayerKind kind, SubtitleTrack? track, IPointer pointer)
    {
        if (_videoBusy)
        {
            return;
        }
        // The column handlers are attached once and never removed. The flag keeps later drags from
        // subscribing them again, which would run each handler several times.
        if (!_layerDragHooked)
        {
            _layerDragHooked = true;
            VideoTimelineTracks.PointerMoved += LayerDrag_PointerMoved;
            VideoTimelineTracks.PointerReleased += LayerDrag_PointerReleased;
            // If capture is lost mid-drag, passing null ends the drag without any reorder.
            VideoTimelineTracks.PointerCaptureLost += (_, _) => { if (_layerDragKind is not null) { EndLayerDrag(null); } };
        }
        _layerDragKind = kind;
        _layerDragTrack = track;
        // Capturing to the track column routes move and release events there even when the pointer
        // leaves the label.
        pointer.Capture(VideoTimelineTracks);
        SetVideoProgress(kind == LayerKind.Foreground
            ? "ลากเลเยอร์ฉากหน้าไปวางเหนือ/ใต้แถวซับเพื่อสลับหน้า-หลัง"
            : $"ลากเลเยอร์ซับ {track?.DisplayName} ไปวางที่แถวที่ต้องการ");
    }

    private void LayerDrag_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_layerDragKind is null)
        {
            return;
        }
        var point = e.GetCurrentPoint(VideoTimelineTracks);
        // If the button is no longer down, for example because the release was not seen, the drag
        // is cancelled.
        if (!point.Properties.IsLeftButtonPressed)
        {
            EndLayerDrag(null);
            return;
        }
        // Moving only updates the hint text; the reorder happens on release.
        var row = LayerRowAt(e.GetPosition(VideoTimelineTracks).Y);
        if (row is { } hit)
        {
            SetVideoProgress($"วางที่: {LayerName(hit.Kind, hit.Track)} — ปล่อยเมาส์เพื่อสลับลำดับ");
        }
    }

    private void LayerDrag_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_layerDragKind is null)
        {
            return;
        }
        // Releasing over a gap gives null, and EndLayerDrag then only clears the drag state.
        var row = LayerRowAt(e.GetPosition(VideoTimelineTracks).Y);
        EndLayerDrag(row);
        e.Pointer.Capture(null);
    }

    /// <summary>
    /// The default arm covers every kind not listed, naming it as dubbed audio with the track name.
    /// </summary>
    private static string LayerName(LayerKind kind, SubtitleTrack? track) => kind switch
    {
        LayerKind.Foreground => $"ฉากหน้า ({VideoModeView.MaskEngineLabel})",
        LayerKind.Subtitle => $"ซับ {track?.DisplayName}",
        LayerKind.Image => "ภาพ",
        LayerKind.AudioOriginal => "เสียงต้นฉบับ",
        _ => $"เสียงพากย์ {track?.DisplayName}",
    };

    private void EndLayerDrag((Control Row, LayerKind Kind, SubtitleTrack? Track)? drop)
    {
        // The drag state is cleared before any check, so every early return leaves no drag in
        // progress.
        var kind = _layerDragKind;
        var track = _layerDragTrack;
        _layerDragKind = null;
        _layerDragTrack = null;
        if (kind is null || drop is null || _videoProject is null)
        {
            return;
        }
        var (_, dropKind, dropTrack) = drop.Value;

        // Foreground layer: dropped on a subtitle row it goes above the whole
        // subtitle stack, dropped anywhere else it goes below it.
        if (kind is LayerKind.Foreground)
        {
            MoveForegroundLayer(dropKind == LayerKind.Subtitle);
            return;
        }

        // Only subtitle layers are reordered below.
        if (kind != LayerKind.Subtitle || track is null)
        {
            return;
        }
        if (dropKind == LayerKind.Foreground)
        {
            // Dropping a subtitle layer onto the foreground row flips the
            // foreground to the other side of the subtitle stack.
            MoveForegroundLayer(!_videoProject.ForegroundAboveSubtitles);
            return;
        }
        // Dropping onto the same track, or onto any row that is neither foreground nor subtitle,
        // changes nothing.
        if (dropKind != LayerKind.Subtitle || ReferenceEquals(dropTrack, track))
        {
            return;
        }

        var tracks = _videoProject.Tracks;
        var fromIdx = tracks.IndexOf(track);
        // IndexOf gives -1 for a track that is no longer in the list, and that case aborts below.
        var toIdx = dropTrack is null ? -1 : tracks.IndexOf(dropTrack);
        if (fromIdx < 0 || toIdx < 0 || fromIdx == toIdx)
        {
            return;
        }
        // The layer takes the dropped-on row's slot; everything between shifts by one.
        tracks.RemoveAt(fromIdx);
        tracks.Insert(toIdx, track);
        // Stamps the project as modified.
        _videoProject.UpdatedAt = DateTimeOffset.Now;

        // Full rebuild (not just the cue grid) so the layer rows repaint in the new order too.
        PopulateVideoEditTracks(false);
        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        QueueLivePreview();
        // toIdx is zero-based, so one is added for the message.
        SetVideoProgress($"ย้ายเลเยอร์ซับ {track.DisplayName} ไปลำดับที่ {toIdx + 1} แล้ว");
    }

    /// <summary>Test seam: move subtitle track <paramref name="fromTrack"/> so it
    /// takes over the row of track <paramref name="toTrack"/>, exactly like a drag
    /// release over that layer row, without synthesizing pointer input.</summary>
    internal bool TestDragLayer(int fromTrack, int toTrack)
    {
        // Out-of-range indices or a missing project return false instead of throwing.
        if (_videoProject is null || fromTrack < 0 || toTrack < 0
            || fromTrack >= _videoProject.Tracks.Count || toTrack >= _videoProject.Tracks.Count)
        {
            return false;
        }
        var track = _videoProject.Tracks[fromTrack];
        var dst = _videoProject.Tracks[toTrack];
        // FirstOrDefault on a value tuple yields a default tuple whose Row is null when no
        // subtitle row exists for the target track, and that is what the next check detects.
        var drop = _layerRows.FirstOrDefault(r => r.Kind == LayerKind.Subtitle && ReferenceEquals(r.Track, dst));
        if (drop.Row is null)
        {
            return false;
        }
        // Sets the drag state directly, as BeginLayerDrag would, but skips its busy check and
        // pointer capture.
        _layerDragKind = LayerKind.Subtitle;
        _layerDragTrack = track;
        EndLayerDrag(drop);
        // Success means the moved track now sits at the target index.
        return ReferenceEquals(_videoProject.Tracks[toTrack], track);
    }

    // ------------------------------------------------------------------ file

    private async void VideoPickFileButton_Click(object? sender, RoutedEventArgs e)
    {
        // Checked before opening the dialog and checked again after it, because _videoBusy can
        // change while the picker awaits.
        if (_videoBusy)
        {
            return;
        }
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "เลือกไฟล์วีดีโอ",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("ไฟล์วีดีโอ")
                {
                    // Patterns are built by prefixing each extension with "*", so ".mp4" becomes
                    // "*.mp4". This assumes the entries carry a leading dot, matching the
                    // Path.GetExtension comparison used when loading.
                    Patterns = VideoExtensions.Select(x => $"*{x}").ToList(),
                },
                new FilePickerFileType("โปรเจกต์แปลวีดีโอ (*.tjt)") { Patterns = ["*.tjt"] },
                new FilePickerFileType("ทุกไฟล์") { Patterns = ["*"] },
            ],
        });
        // Items without a local file path are ignored.
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } path)
        {
            return;
        }
        if (RefuseWhileBusy("pick"))
        {
            return;
        }
        // A .tjt file opens as a project; anything else goes to SelectVideoFileAsync, which checks
        // the extension itself, so other file types picked through the catch-all filter end in an
        // error message.
        if (string.Equals(Path.GetExtension(path), ".tjt", StringComparison.OrdinalIgnoreCase))
        {
            await OpenVideoProjectAsync(path);
        }
        else
        {
            await SelectVideoFileAsync(path);
        }
    }

    internal int TestRotation => _videoRotation;

    /// <summary>
    /// Refuses picking or opening a different file while a job is running,
    /// since that would replace the project the job works on.
    /// </summary>
    private bool RefuseWhileBusy(string what)
    {
        if (!_videoBusy)
        {
            return false;
        }
        SetVideoProgress("กำลังทำงานอยู่ — รอให้เสร็จก่อน หรือกดหยุด");
        Log(what + " refused: a job is running");
        BusyRefusals++;
        return true;
    }

    internal int BusyRefusals { get; private set; }

    // --------------------------------------------------------- drag & drop

    private void HookVideoDrop()
    {
        // Handling both direct and bubbled events lets drags over the stage area's children reach
        // these handlers too.
        VideoStageArea.AddHandler(DragDrop.DragEnterEvent, OnVideoDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        VideoStageArea.AddHandler(DragDrop.DragOverEvent, OnVideoDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        VideoStageArea.AddHandler(DragDrop.DragLeaveEvent, (_, _) => StopVideoDropGlow(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        VideoStageArea.AddHandler(DragDrop.DropEvent, OnVideoDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void OnVideoDragOver(object? sender, DragEventArgs e)
    {
        // Any file lights the drop zone; the extension is only checked after the drop.
        var hasFile = e.Data.GetFiles()?.Any() == true;
        // A drop is offered only when files are present and no job is running.
        e.DragEffects = hasFile && !_videoBusy ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        if (hasFile && !_videoBusy)
        {
            StartVideoDropGlow();
        }
    }

    private void OnVideoDrop(object? sender, DragEventArgs e)
    {
        StopVideoDropGlow();
        e.Handled = true;
        if (_videoBusy)
        {
            SetVideoProgress("กำลังทำงานอยู่ — รอให้เสร็จก่อนแล้วค่อยวางไฟล์ใหม่");
            return;
        }
        // Only the first dropped file is used, and only if it has a local path.
        if (e.Data.GetFiles()?.FirstOrDefault() is not { } item || item.TryGetLocalPath() is not { } path)
        {
            return;
        }
        if (string.Equals(Path.GetExtension(path), ".tjt", StringComparison.OrdinalIgnoreCase))
        {
            // The load is started without awaiting, because this handler is synchronous.
            _ = OpenVideoProjectAsync(path);
        }
        else
        {
            _ = SelectVideoFileAsync(path);
        }
    }

    private void StartVideoDropGlow()
    {
        VideoDropZoneGlow.IsVisible = true;
        VideoDropHintFrame.Stroke = Brush.Parse("#22D3EE");
        VideoDropZone.Background = Brush.Parse("#0C22D3EE");
    }

    private void StopVideoDropGlow()
    {
        VideoDropZoneGlow.IsVisible = false;
        VideoDropHintFrame.Stroke = Brush.Parse("#2F4260");
        VideoDropZone.Background = Brushes.Transparent;
    }

    // --------------------------------------------------------- load / probe

    private async Task SelectVideoFileAsync(string path, bool autoTranscribe = true)
    {
        if (RefuseWhileBusy("load " + Path.GetFileName(path)))
        {
            return;
        }
        // Clears any error left over from an earlier attempt.
        ShowVideoError(null);
        if (!File.Exists(path))
        {
            ShowVideoError("ไม่พบไฟล์: " + path);
            return;
        }
        // The extension must be in VideoExtensions, compared case-insensitively.
        if (!VideoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        {
            ShowVideoError("ไฟล์นี้ไม่ใช่วีดีโอที่รองรับ — รองรับ " + string.Join(" ", VideoExtensions));
            return;
        }
        // If ffmpeg cannot be found, the load stops before the view enters the busy state.
        var tools = FfmpegTool.Locate();
        if (tools is null)
        {
            ShowVideoError(FfmpegTool.MissingMessage);
            return;
        }

        EnsureVideoUi();
        SetVideoBusy(true);
        // The token is read right after SetVideoBusy(true), and the code relies on _videoCts being
        // non-null at that point.
        var ct = _videoCts!.Token;
        SetVideoProgress("กำลังอ่านข้อมูลวีดีโอ…");
        ShowStageBusy("กำลังเปิดคลิป… เดี๋ยวถอดเสียงให้อัตโนมัติ");
        // Awaiting an empty background-priority dispatch lets the busy overlay render before
        // probing starts.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        bool willAutoTranscribe = false;
        try
        {
            ShowStageBusy("กำลังอ่านข้อมูลวีดีโอ…");
            var probed = await FfmpegTool.ProbeAsync(tools, path, ct);
            var rotation = await MacVideoRotation.ProbeAsync(tools, path, ct);
            // For a rotated clip, the probed size is replaced by the displayed size, so later
            // steps work in display dimensions.
            if (rotation != 0)
            {
                var shown = MacVideoRotation.ToDisplay(probed, rotation);
                Log($"load: display rotation {rotation}° — coded {probed.Width}x{probed.Height} → shown {shown.Width}x{shown.Height}");
                probed = shown;
            }
            // A clip without audio is rejected here, before any project state is touched; finally
            // still clears the busy state.
            if (!probed.HasAudio)
            {
                ShowVideoError("คลิปนี้ไม่มีแทร็กเสียง จึงถอดเสียงพูดไม่ได้");
                return;
            }

            // State is replaced only after the probe succeeded, so a failed load leaves the
            // previous project intact.
            _videoPath = path;
            _videoSource = probed;
            _videoRotation = rotation;
            // Translations running for the old project are cancelled before the project object is
            // replaced.
            CancelTrackTranslations();
            VideoSourceLangComboBox.SelectedIndex = 0;
            _videoProject = new VideoProject
            {
                Name = Path.GetFileNameWithoutExtension(path),
                SourcePath = path,
                Source = probed,
            };
            // A null project path means the new project has not been saved yet.
            _videoProjectPath = null;
            _videoSelectedCue = -1;
            ResetVideoUndo();

            VideoFileText.Text = $"{Path.GetFileName(path)}  •  {probed.Width}x{probed.Height}  •  {probed.Fps:0.##} fps  •  {TimeSpan.FromSeconds(probed.DurationSec):hh\\:mm\\:ss}";
            ToolTip.SetTip(VideoFileText, path + "\n" + VideoFileText.Text);
            Log($"load {path} {probed.Width}x{probed.Height} {probed.Fps:0.##}fps {probed.DurationSec:0.00}s audio={probed.HasAudio}");
            ResetScrubBar();
            PreparePlayer(path);
            OnVideoLoadedForMask();
            PopulateVideoEditTracks(resetUndo: true);
            SetVideoProgress("พร้อมแล้ว — กด \"ถอดเสียง + แปล\" บนแถบเครื่องมือ");

            ShowStageBusy("กำลังทำภาพตัวอย่าง…", null);
            await ShowVideoThumbnailAsync(tools, path, ct);
            ShowStageBusy("กำลังทำรูปคลื่นเสียง…", null);
            await LoadVideoWaveformAsync(tools, path, ct);
            RefreshVideoCueGrid(-1);
            UpdateExportTargetText();
            QueueLivePreview();
            // Detection may change the selected source language. Cancellation from it propagates
            // to the catch below, while its other failures are only logged.
            await DetectSpokenLanguageAsync(tools, path, ct);
            // Auto-transcription is flagged only when every step above completed without an
            // exception.
            willAutoTranscribe = autoTranscribe;
        }
        catch (OperationCanceledException)
        {
            SetVideoProgress("ยกเลิกการเปิดคลิปแล้ว");
        }
        catch (Exception error)
        {
            ShowVideoError("อ่านไฟล์วีดีโอไม่สำเร็จ: " + error.Message);
        }
        finally
        {
            // Busy is cleared before auto-transcription so that it can run as its own job; the
            // stage overlay stays up in that case and is hidden after it finishes.
            SetVideoBusy(false);
            if (!willAutoTranscribe)
            {
                HideStageBusy();
            }
        }
        // This runs outside the try block, so exceptions from auto-transcription are not caught by
        // this method.
        if (willAutoTranscribe)
        {
            await MaybeAutoTranscribeAsync();
            HideStageBusy();
        }
    }

    /// <summary>Detects the spoken language from the opening audio of the clip with
    /// the local ASR model and selects it in the source-language picker when the
    /// detection is confident enough. Runs locally, without credits.</summary>
    private async Task DetectSpokenLanguageAsync(FfmpegPaths tools, string path, CancellationToken ct)
    {
        var whisper = MediaTools.LocateWhisper();
        var selected = SelectedLocalAsrModel();
        // Detection is skipped without an error message when the whisper binary or the selected
        // local model is not ready.
        if (whisper is null || !LocalAsrModels.IsReady(selected))
        {
            Log("lang-detect skipped reason=local_asr_not_ready");
            return;
        }
        // A GUID in the temp file name avoids collisions between loads; the file is deleted in
        // finally.
        var wav = Path.Combine(Path.GetTempPath(), $"tgt-langprobe-{Guid.NewGuid():N}.wav");
        try
        {
            SetVideoProgress("กำลังตรวจภาษาที่พูดในคลิป…");
            ShowStageBusy("กำลังตรวจภาษาที่พูดในคลิป…\n(ในเครื่อง ไม่คิดเครดิต)");
            // Only the first 30 seconds from the start are extracted for detection.
            const int probeSec = 30;
            await FfmpegTool.RunWithProgressAsync(tools, FfmpegArgsBuilder.ExtractAudioArgs(path, wav, 0d, probeSec), probeSec, null, ct);
            var (lang, confidence) = await MacLanguageProbe.DetectAsync(whisper, LocalAsrModels.PathFor(selected), wav, ct);
            Log($"lang-detect lang={lang ?? "(none)"} p={confidence:0.00}");
            // A language is accepted only at confidence 0.5 or above and only if a picker item's
            // Tag equals it. For example, "ja" at 0.42 gives null and the fallback message, while
            // "ja" at 0.80 selects the item tagged "ja".
            var candidate = lang is null || confidence < 0.5 ? null : VideoSourceLangComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == lang);
            if (candidate is null)
            {
                SetVideoProgress("ตรวจภาษาที่พูดไม่ได้ (ไม่พบเสียงพูดหรือไม่มั่นใจพอ) — จะให้ตรวจอัตโนมัติตอนถอดเสียง");
                return;
            }
            VideoSourceLangComboBox.SelectedItem = candidate;
            SetVideoProgress($"ตรวจพบภาษาที่พูด: {candidate.Content} — กด \"ถอดเสียง + แปล\" ได้เลย");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the load reports it as cancelled; other errors are only
            // logged and the load continues.
            throw;
        }
        catch (Exception error)
        {
            Log("lang-detect failed: " + error.Message);
        }
        finally
        {
            TryDelete(wav);
        }
    }

    private async Task ShowVideoThumbnailAsync(FfmpegPaths tools, string path, CancellationToken ct)
    {
        var png = Path.Combine(Path.GetTempPath(), $"tgt-thumb-{Guid.NewGuid():N}.png");
        try
        {
            // A third of the way in, but never later than one second.
            var at = Math.Min(1d, Math.Max(0d, (_videoSource?.DurationSec ?? 2d) / 3d));
            // The expected duration of 1 is passed only for progress reporting.
            await FfmpegTool.RunWithProgressAsync(tools, FfmpegArgsBuilder.ThumbnailArgs(path, at, png, _videoSource, BuildVideoExportSpec(png)), 1, null, ct);
            SetPreviewBitmap(png);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            // A thumbnail is cosmetic — the clip is already loaded, so never fail the load over it.
            Log("thumbnail skipped: " + error.Message);
        }
        finally
        {
            // The PNG is deleted after SetPreviewBitmap has returned, so the bitmap must already
            // have been read from it by then.
            TryDelete(png);
        }
    }
}
