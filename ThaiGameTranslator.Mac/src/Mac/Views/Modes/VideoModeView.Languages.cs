using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView
{
    private async void VideoOpenProjectButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_videoBusy) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "เปิดโปรเจกต์แปลวีดีโอ",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("โปรเจกต์แปลวีดีโอ (*.tjt)") { Patterns = new[] { "*.tjt" } },
                new FilePickerFileType("ทุกไฟล์") { Patterns = new[] { "*" } },
            },
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
            return;
        await OpenVideoProjectAsync(path);
    }

    /// <summary>Loads a saved <c>.tjt</c> project: re-opens its source clip and
    /// restores tracks, framing, settings, context.</summary>
    private async Task OpenVideoProjectAsync(string path)
    {
        if (RefuseWhileBusy("open project")) return;
        EnsureVideoUi();
        ShowVideoError(null);
        VideoProject project;
        try { project = VideoProjectStore.Load(path, VoiceDir); }
        catch (Exception ex) { ShowVideoError("เปิดโปรเจกต์ไม่สำเร็จ: " + ex.Message); return; }

        // The project references its clip by path. If it's gone, let the
        // user point at the right file.
        var videoPath = project.SourcePath;
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            var missing = string.IsNullOrWhiteSpace(videoPath) ? "(ไม่ได้บันทึกพาธไว้)" : videoPath;
            SetVideoProgress("ไม่พบไฟล์วีดีโอเดิม: " + missing + " — เลือกไฟล์วีดีโอของโปรเจกต์นี้");
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "หาไฟล์วีดีโอไม่เจอ (" + Path.GetFileName(missing) + ") — เลือกไฟล์วีดีโอของโปรเจกต์นี้",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("ไฟล์วีดีโอ") { Patterns = VideoExtensions.Select(x => "*" + x).ToList() } },
            });
            if (files.Count == 0 || files[0].TryGetLocalPath() is not { } picked)
            { ShowVideoError("ยังเปิดโปรเจกต์ไม่ได้ — ต้องเลือกไฟล์วีดีโอแทน " + missing + " ก่อน"); return; }
            // The file picker awaits for as long as the user takes, and another job may start in
            // that time. Busy is checked again before the clip is swapped in.
            if (RefuseWhileBusy("open project (relocated clip)")) return;
            videoPath = picked;
        }
        // The saved duration is read before project.Source is replaced with measured metadata. The
        // length check below needs the value from the time the project was saved.
        var savedDurationSec = project.Source?.DurationSec ?? 0;

        await SelectVideoFileAsync(videoPath, autoTranscribe: false); // probe the clip, keep the saved project
        // SelectVideoFileAsync leaves _videoPath on the previous clip when it refuses to run, so a
        // path mismatch is the only signal that the probe didn't take. Going on would attach this
        // project to the wrong clip.
        if (!string.Equals(_videoPath, videoPath, StringComparison.Ordinal)) return; // probe refused (busy)

        project.SourcePath = videoPath; // the (possibly relocated) clip this project resolves to
        project.Source = _videoSource ?? project.Source; // measured metadata wins when available
        _videoProject = project;
        _videoProjectPath = path;
        _videoSelectedCue = -1;
        ResetVideoUndo();
        ApplyVideoProjectToUi(project);
        var cueCount = project.Tracks.Sum(t => t.Cues.Count);
        var voicedCount = project.Tracks.Sum(VoicedCueCount);
        var summary = $"เปิดโปรเจกต์ {Path.GetFileName(path)} แล้ว — ซับ {project.Tracks.Count} ภาษา / {cueCount} ท่อน"
                      + (voicedCount > 0 ? $" · เสียงพากย์ {voicedCount} ท่อน" : string.Empty);
        // Cue timing was saved against the original clip's length. A clip of a
        // different length desyncs every cue — warn about it.
        if (_videoSource is not null && savedDurationSec > 1 && Math.Abs(_videoSource.DurationSec - savedDurationSec) > 1.0)
            summary += $" · เตือน: คลิปนี้ยาว {_videoSource.DurationSec:0.#} วิ แต่ตอนบันทึกยาว {savedDurationSec:0.#} วิ — เวลาซับอาจไม่ตรง";
        SetVideoProgress(summary);
    }

    /// <summary>Pushes a loaded project's settings/context/tracks into every
    /// control.</summary>
    private void ApplyVideoProjectToUi(VideoProject project)
    {
        // Map the project's fonts to the Mac's installed families on the way in.
        PushStyleToControls(MediaTools.MapFontForMac(project.Style));
        UpdateTextPosStatus();
        SelectTag(VideoSourceLangComboBox, project.SpokenLanguage);
        SetAspect(project.Framing.Aspect);
        // Saved framing values may fall outside the sliders' current range. Clamping keeps the
        // Value assignment within Minimum and Maximum.
        VideoZoomSlider.Value = Math.Clamp(project.Framing.Zoom, VideoZoomSlider.Minimum, VideoZoomSlider.Maximum);
        VideoPanXSlider.Value = Math.Clamp(project.Framing.PanX, VideoPanXSlider.Minimum, VideoPanXSlider.Maximum);
        VideoPanYSlider.Value = Math.Clamp(project.Framing.PanY, VideoPanYSlider.Minimum, VideoPanYSlider.Maximum);
        // When the project has no terms, the context box keeps whatever text it had.
        if (project.ContextTerms.Count > 0)
            VideoContextTermsBox.Text = string.Join(", ", project.ContextTerms);
        UpdateExportTargetText();
        UpdatePreviewGuides();
        SelectTag(VideoBgModeComboBox, project.Background);
        // A project can only switch the text-behind option off. When the project allows it, the
        // user's current _textBehindOn setting is kept.
        if (!project.ForegroundAboveSubtitles)
            _textBehindOn = false;
        VideoTextBehindCheck.IsChecked = _textBehindOn;
        PopulateVideoEditTracks(resetUndo: true);
        SyncLangChipsToTracks();
        RefreshVideoCueGrid(selectIndex: -1, keepMultiSel: false);
        ApplyBusyUi();
        QueueLivePreview();
    }

    /// <summary>The speech track — found by its flag instead of assuming
    /// <c>Tracks[0]</c>, falling back to the first track.</summary>
    private SubtitleTrack? VideoSourceTrack()
        => _videoProject?.Tracks.FirstOrDefault(t => t.IsSource) ?? _videoProject?.Tracks.FirstOrDefault();

    private void HookLangChips()
    {
        foreach (var cb in VideoTargetLangPanel.Children.OfType<CheckBox>())
        {
            // Each chip gets its own local copy, so every handler toggles the chip it was attached
            // to.
            var chip = cb;
            chip.IsCheckedChanged += (_, _) =>
            {
                SyncVideoStatusBar();
                VideoLangChip_Toggled(chip, chip.IsChecked == true);
            };
        }
    }

    /// <summary>A target-language chip ticks exactly when a track with that code
    /// exists — so chips reflect the project and survive reopening. The speech
    /// language is always on and can't be unticked.</summary>
    private void SyncLangChipsToTracks()
    {
        var project = _videoProject;
        var source = VideoSourceTrack();
        // Writing IsChecked below fires IsCheckedChanged. The flag makes VideoLangChip_Toggled
        // ignore those writes, so syncing never adds or removes tracks.
        _syncingLangChips = true;
        try
        {
            foreach (var cb in VideoTargetLangPanel.Children.OfType<CheckBox>())
            {
                if (cb.Tag is not string code)
                    continue;
                // With no project or no tracks, the chips are re-enabled but their ticks are left
                // alone. The user's picks then carry into the first transcribe and translate run.
                if (project is null || project.Tracks.Count == 0)
                {
                    cb.IsEnabled = true;
                    ToolTip.SetTip(cb, null);
                    continue;
                }
                var isSource = source is not null && source.LanguageCode == code;
                cb.IsChecked = isSource || project.Tracks.Any(t => t.LanguageCode == code);
                // The speech-language chip is always ticked and disabled while a source track
                // exists.
                cb.IsEnabled = !isSource;
                ToolTip.SetTip(cb, isSource ? "ภาษาที่พูดในคลิป — ปิดไม่ได้" : null);
            }
        }
        finally
        {
            _syncingLangChips = false;
        }
    }

    /// <summary>Ticking a not-yet-open target language asks to translate it into
    /// another track; unticking drops the track. While busy the tick is reverted;
    /// without a source track yet the choice is only noted.</summary>
    private void VideoLangChip_Toggled(CheckBox chip, bool on)
    {
        if (_syncingLangChips)
            return;
        if (chip.Tag is not string code)
            return;
        var name = chip.Content as string ?? VideoLangName(code);

        if (_videoBusy)
        {
            // The chip is put back to its state before the click. The flag in UncheckLangChip
            // keeps this revert from being handled as another toggle.
            UncheckLangChip(chip, !on);
            SetVideoProgress("กำลังทำงานอยู่ — รอให้เสร็จก่อนแล้วค่อยติ๊ก" + name);
            return;
        }

        if (_videoProject is null || _videoProject.Tracks.Count == 0)
        {
            // No source yet — the language mix is picked up with the track that
            // ถอดเสียง + แปล then creates.
            SetVideoProgress(on
                ? "ติ๊ก" + name + "ไว้แล้ว — จะได้ซับภาษานี้หลังกด “ถอดเสียง + แปล”"
                : "เอา" + name + "ออกจากชุดที่จะแปลแล้ว");
            return;
        }

        if (on)
            _ = AddLanguageTrackAsync(chip, code, name);
        else
            RemoveLanguageTrack(code, name);
    }

    private void UncheckLangChip(CheckBox chip, bool value = false)
    {
        _syncingLangChips = true;
        try { chip.IsChecked = value; }
        finally { _syncingLangChips = false; }
    }

    /// <summary>Drops the non-source track for a language (undoable), cancelling
    /// its running translation first.</summary>
    private void RemoveLanguageTrack(string code, string name)
    {
        if (_videoProject is null)
            return;
        var source = VideoSourceTrack();
        // The source track is never removed here, even when its code matches.
        var track = _videoProject.Tracks.FirstOrDefault(t => t.LanguageCode == code && t != source);
        if (track is null)
            return;
        // The run is cancelled before the undo snapshot and the removal, so no background
        // translate keeps writing into a track that is no longer in the project.
        CancelTrackTranslation(track);
        PushVideoUndo();
        _videoProject.Tracks.Remove(track);
        _videoProject.UpdatedAt = DateTimeOffset.Now;
        PopulateVideoEditTracks(resetUndo: false);
        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        QueueLivePreview();
        SetVideoProgress("เอาซับ" + name + "ออกแล้ว (⌘Z คืนได้)");
    }

    private async Task AddLanguageTrackAsync(CheckBox chip, string code, string name)
    {
        var source = VideoSourceTrack();
        if (_videoProject is null || source is null)
        {
            SetVideoProgress("ยังไม่มีซับต้นทาง — ถอดเสียงก่อนแล้วค่อยใส่ซับ" + name);
            UncheckLangChip(chip);
            return;
        }
        if (!_ctx.Host.Session.IsAuthenticated)
        {
            ShowVideoError("ใส่ซับ" + name + "ไม่ได้ — ยังไม่ได้เข้าสู่ระบบ (การแปลใช้บริการหลังบ้าน)");
            UncheckLangChip(chip);
            return;
        }
        // This check is case-sensitive, while the source-language check below ignores case.
        if (_videoProject.Tracks.Any(t => t.LanguageCode == code))
        {
            SetVideoProgress("มีซับ" + name + "อยู่แล้ว");
            // The chip stays ticked, which is correct, because a track for this code already
            // exists.
            return;
        }
        // A target that already IS the spoken language needs no translation —
        // the source track itself is that subtitle.
        if (string.Equals(source.LanguageCode, code, StringComparison.OrdinalIgnoreCase))
        {
            SetVideoProgress(name + " เป็นภาษาเดียวกับซับต้นทางอยู่แล้ว — ใช้แทร็กต้นทางได้เลย");
            UncheckLangChip(chip);
            return;
        }

        // One text per source cue, in cue order. The new track and the translate request both
        // index into this list, so its order must follow source.Cues.
        var texts = source.Cues.Select(c => SubtitleEditor.JoinManualLines(c.Text)).ToList();

        // Quote the add. If the quote fails, ask anyway: the manual option
        // needs no credits, and the translate run bills what it ends up doing.
        var startBody = BuildTranslateStart(texts, code);
        // A failed quote leaves this null. The dialog then shows an "ask anyway" line instead of
        // blocking the add.
        long? quoted = null;
        try
        {
            var quote = await _ctx.Host.ApiClient.GamePatchLocalQuoteAsync(startBody);
            if (quote.Success)
                quoted = quote.EstimatedCredits;
            // A quote with Success false is only logged, not thrown. The add still goes ahead
            // without a price.
            Log($"lang quote lang={code} ok={quote.Success} credits={quote.EstimatedCredits} chars={quote.PricedChars}");
        }
        catch (Exception ex)
        {
            Log("lang quote failed: " + ex.Message);
        }

        var costLine = quoted is null
            ? "ขอราคาไม่ได้ตอนนี้ (คิดตามจริงตอนแปล)"
            : $"≈ {quoted:N0} เครดิต (คิดตามจริง ส่วนที่แปลไม่สำเร็จคืนให้)";
        var startNow = await ChooseModalAsync(
            "ต้องการแปลเป็น" + name + "ใช่หรือไม่",
            $"ใส่ซับ{name}\n\n" +
            $"แปลจาก{source.DisplayName} {texts.Count} ท่อน — {costLine}\n\n" +
            "แปลอัตโนมัติ = แปลให้เลย (ตัดต่อต่อได้ระหว่างแปล)\nสร้างเอง = คัดลอกข้อความ" +
            source.DisplayName + "มาให้พิมพ์ทับ",
            "แปลอัตโนมัติ", "สร้างเอง", "ไม่ใส่ภาษานี้");

        // ChooseModalAsync returns true for auto-translate, false for manual and null for cancel.
        if (startNow is null)                                   // Cancel
        {
            UncheckLangChip(chip);
            SetVideoProgress("ไม่ใส่ซับ" + name);
            return;
        }

        // The undo snapshot is pushed before the track is added, so undo removes the whole new
        // track.
        PushVideoUndo();
        var track = SubtitleCueBuilder.BuildTranslatedTrack(source, texts, code, name);
        track.Burn = true; // burned into the preview/export the moment it has text
        _videoProject.Tracks.Add(track);
        _videoProject.UpdatedAt = DateTimeOffset.Now;
        PopulateVideoEditTracks(resetUndo: false);
        RefreshVideoCueGrid(_videoSelectedCue, keepMultiSel: false);
        QueueLivePreview();

        if (startNow == false)                                  // "สร้างเอง": no run
        {
            SetVideoProgress($"สร้างซับ{name}โดยคัดลอกข้อความ{source.DisplayName}มาให้ — " +
                             "ยังไม่ได้แปล (ดับเบิลคลิกท่อนเพื่อพิมพ์คำแปลเอง)");
            return;
        }
        // The quote request body is reused, so the run starts with the same figures that were
        // priced.
        StartTrackTranslation(source, track, texts, startBody); // background: edit while it runs
    }

    /// <summary>The start payload a target-language translate needs — the source
    /// track's text in document mode.</summary>
    private LocalPatchStartRequest BuildTranslateStart(List<string> texts, string code) =>
        new(
            "document",
            "video",
            _videoPath ?? string.Empty,
            Path.GetFileName(_videoPath ?? string.Empty),
            Math.Max(1, texts.Count),
            texts.Sum(t => t.Length),
            code,
            SelectedVideoStyleId(),
            texts.Sum(t => t.Length),
            null,
            null);

    /// <summary>Quotes every new target track and confirms one total. If any
    /// quote fails, or the user declines, nothing is added. Returns the tracks
    /// whose translate run should start (already inserted into
    /// <paramref name="tracks"/>); an empty list means nothing was added.</summary>
    private async Task<List<(SubtitleTrack Track, List<string> Texts, LocalPatchStartRequest Start)>> PrepareBackgroundTranslationsAsync(
        SubtitleTrack source,
        IReadOnlyList<(string Code, string Name)> targets,
        List<SubtitleTrack> tracks)
    {
        // Every early return gives back this empty list, and in those cases nothing has been
        // inserted into tracks.
        var pending = new List<(SubtitleTrack, List<string>, LocalPatchStartRequest)>();
        if (!_ctx.Host.Session.IsAuthenticated)
        {
            ShowVideoError("ยังไม่ได้เข้าสู่ระบบ — ได้ซับ" + source.DisplayName
                           + "แล้ว แต่ยังแปลเป็น " + string.Join(", ", targets.Select(t => t.Name))
                           + " ไม่ได้ (เข้าสู่ระบบแล้วติ๊กภาษาในแท็บภาษาอีกครั้ง)");
            return pending;
        }

        var texts = source.Cues.Select(c => SubtitleEditor.JoinManualLines(c.Text)).ToList();
        var starts = targets.Select(t => (t.Code, t.Name, Start: BuildTranslateStart(texts, t.Code))).ToList();

        // Quote every language, then confirm ONE total.
        long total = 0;
        SetVideoProgress("กำลังขอราคาค่าแปลซับ…");
        try
        {
            foreach (var s in starts)
            {
                var quote = await _ctx.Host.ApiClient.GamePatchLocalQuoteAsync(s.Start);
                // A single failed quote stops the loop, so no partial total is ever shown for
                // confirmation.
                if (!quote.Success)
                    throw new InvalidOperationException("ขอราคาไม่สำเร็จ");
                // For example, quotes of 120 and 80 credits give a confirmed total of 200.
                total += quote.EstimatedCredits;
                Log($"lang quote lang={s.Code} credits={quote.EstimatedCredits} chars={quote.PricedChars}");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log("lang quote failed: " + ex.Message + " — keeping the source track, no translation started");
            ShowVideoError("ขอราคาค่าแปลไม่สำเร็จ — ได้ซับต้นทางแล้ว ติ๊กภาษาอีกครั้งเพื่อแปล");
            return pending;
        }

        var ok = await ConfirmModalAsync(
            "สรุปก่อนแปลซับ",
            $"ใส่ซับเพิ่ม {targets.Count} ภาษา ({string.Join(", ", targets.Select(t => t.Name))})\n" +
            $"{texts.Count} ท่อน • {texts.Sum(t => t.Length):N0} ตัวอักษร\n" +
            $"ค่าแปล ≈ {total:N0} เครดิต (คิดตามจริง ส่วนที่แปลไม่สำเร็จคืนให้)\n\n" +
            "แปลเบื้องหลัง — ตัดต่อต่อได้ระหว่างแปล พิลภาษาจะขึ้น % จนเสร็จ",
            "เริ่มแปล");
        if (!ok)
        {
            SetVideoProgress("ยกเลิกการแปลภาษาเพิ่ม — ติ๊กภาษาในแท็บภาษาได้ทีหลัง");
            return pending;
        }

        // Tracks are created only after confirmation. A declined or failed quote leaves tracks
        // unchanged.
        foreach (var s in starts)
        {
            var track = SubtitleCueBuilder.BuildTranslatedTrack(source, texts, s.Code, s.Name);
            track.Burn = true; // burned into the preview/export the moment it has text
            // Progress 0 marks the track as translating, so its pill shows a percentage before the
            // run starts.
            track.TranslateProgress = 0;
            tracks.Add(track);
            pending.Add((track, texts, s.Start));
        }

        return pending;
    }

    private void StartPendingTranslations(SubtitleTrack source, List<(SubtitleTrack Track, List<string> Texts, LocalPatchStartRequest Start)> pending)
    {
        foreach (var p in pending)
            StartTrackTranslation(source, p.Track, p.Texts, p.Start);
    }

    /// <summary>Spawns a cancellable background translate of one track. Supersedes
    /// an existing run for the same track. The chip pill shows the progress
    /// through <c>TranslateProgress</c>.</summary>
    private void StartTrackTranslation(SubtitleTrack source, SubtitleTrack track, List<string> baseTexts, LocalPatchStartRequest startBody)
    {
        // Cancelling first supersedes any earlier run for this track. That cancel marks the track
        // as interrupted, and the next line clears that mark again for the fresh run.
        CancelTrackTranslation(track);
        _interruptedTranslations.Remove(track);
        var cts = new CancellationTokenSource();
        // The dictionary entry is what later cancels find. It holds the one token source that is
        // live for this track.
        _trackTranslations[track] = cts;
        track.TranslateProgress = 0;
        RefreshLangDisplayPills();
        // The run is fire-and-forget. It stops through cts.Token when the track is removed or the
        // project closes.
        _ = TranslateTrackInBackgroundAsync(source, track, baseTexts, startBody, cts.Token);
    }

    /// <summary>Cancels a running translate for <paramref name="track"/>, if any,
    /// and records it as interrupted.</summary>
    private void CancelTrackTranslation(SubtitleTrack track)
    {
        // Only a track that still has a live run is marked as interrupted. Tracks that have
        // finished are left alone.
        if (_trackTranslations.Remove(track, out var cts))
        {
            cts.Cancel();
            // The source is disposed as soon as it is cancelled, and it has already been taken out
            // of the dictionary, so it is never cancelled twice.
            cts.Dispose();
            _interruptedTranslations.Add(track);
            Log($"lang translate {track.LanguageCode} cancelled");
        }
    }

    private void CancelTrackTranslations()
    {
        // This path does not mark tracks as interrupted. Every record is dropped below.
        foreach (var cts in _trackTranslations.Values)
        {
            cts.Cancel();
            cts.Dispose();
        }
        _trackTranslations.Clear();
        _interruptedTranslations.Clear(); // project closing / opening another one
        _billedTranslations.Clear(); // a fresh project bills from scratch
    }

    /// <summary>Records a per-cue source→translation pair that the server
    /// billed for, stamped with a rising sequence number.</summary>
    private void NoteBilledTranslation(SubtitleTrack track, string source, string translated)
    {
        if (!_billedTranslations.TryGetValue(track, out var map))
            map = _billedTranslations[track] = new Dictionary<string, (string, long)>(StringComparer.Ordinal);
        // The same source text on the same track overwrites the earlier pair. Its sequence number
        // is always raised, so the latest billing wins.
        map[source] = (translated, ++_billedSeq);
    }
}
