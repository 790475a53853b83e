using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// "Translate video to Thai": the video mode. Licence purchase, export, subtitle files and project save.
/// </summary>
public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    private async System.Threading.Tasks.Task ShowPromptPayAsync(CheckoutResponse checkout, string label)
    {
        Bitmap? qr = null;
        try
        {
            var png = (await _ctx.Host.ApiClient.GetBillingOrderQrAsync(checkout.OrderId)).Item1;
            // If the QR download or decode fails, qr stays null. The dialog still opens with an
            // empty image, so the user can still close it or ask for a check.
            qr = new Bitmap(new MemoryStream(png));
        }
        catch (Exception ex)
        {
            Log("licence qr failed: " + ex.Message);
        }
        var img = new Image { Source = qr, Width = 240, Height = 240, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        // The amount is in satang and is divided by 100 for display. For example, 4900 is shown as
        // 49.00 baht.
        VideoModalBody.Text = $"{label}\nยอดชำระ {checkout.Amount / 100d:N2} บาท — สแกน QR ด้วยแอปธนาคาร\nระบบตรวจสิทธิ์ให้เองทุก 5 วินาที";
        var host = (StackPanel)VideoModalBody.Parent!;
        // The QR image goes in at index 2 of the modal body's parent panel. It is taken out again
        // once the dialog closes, so the next modal opened from the same host does not show a
        // leftover QR.
        host.Children.Insert(2, img);
        var dialog = ChooseModalAsync("ชำระเงินด้วย PromptPay", VideoModalBody.Text, "ตรวจสิทธิ์ตอนนี้", string.Empty, "ปิด");
        using var poll = new CancellationTokenSource();
        // This background loop asks for a licence status refresh every 5 seconds while the dialog
        // is open. Nothing awaits it, and it stops only through poll.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            while (!poll.IsCancellationRequested)
            {
                // Delay throws when poll is cancelled. That exception is the loop's exit, so it is
                // caught and turned into a break rather than logged.
                try { await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5), poll.Token); }
                catch { break; }
                // A failed status check is only logged, and the loop tries again after the next
                // delay.
                try { await _ctx.Host.License.RefreshStatusAsync("checkout_payment", poll.Token); }
                catch (Exception ex) { Log("licence payment check failed: " + ex.Message); }
            }
        });
        // Only a true result counts as the user claiming payment. A false or null result, such as
        // closing the window, is treated as not paid.
        var ok = await dialog;
        poll.Cancel();
        // Removing the image and disposing the bitmap only after the dialog finishes keeps the
        // bitmap from being disposed while it is still on screen.
        host.Children.Remove(img);
        qr?.Dispose();
        // paymentClaimed only selects which message is shown. Ownership itself is always read back
        // from the refreshed licence state.
        await RefreshVideoLicenseAfterPurchaseAsync(ok == true);
    }

    private async System.Threading.Tasks.Task RefreshVideoLicenseAfterPurchaseAsync(bool paymentClaimed)
    {
        try
        {
            ShowStageBusy("กำลังตรวจสิทธิ์…");
            // The ILicenseInfo service is optional. When it is absent, a completed task is awaited
            // so the host licence refresh below still runs.
            await (_ctx.Get<ILicenseInfo>()?.RefreshAsync() ?? System.Threading.Tasks.Task.CompletedTask);
            await _ctx.Host.License.RefreshStatusAsync("video_license_purchase", default);
        }
        catch (Exception ex)
        {
            // A refresh failure is only logged. The chips below still redraw from whatever state
            // the licence holds now.
            Log("licence refresh failed: " + ex.Message);
        }
        finally
        {
            HideStageBusy();
        }
        // The chips are refreshed after the busy overlay is hidden, whether the refresh succeeded
        // or failed.
        RefreshVideoLicenseChip();
        RefreshAsrChip();
        if (VideoLicenseOwned)
        {
            _ctx.Shell.ShowHint("ซื้อไลเซนส์สำเร็จ", "ปลดล็อกแล้ว — ส่งออกวีดีโอได้เต็มความยาว ความละเอียดเต็ม และไม่มีลายน้ำ");
        }
        else if (paymentClaimed)
        {
            SetVideoProgress("ชำระเงินแล้วแต่ยังไม่เห็นสิทธิ์ — รอสักครู่แล้วกดชิป \"ไลเซนส์วีดีโอ\" เพื่อตรวจอีกครั้ง");
        }
        else
        {
            // Not a success — the window was closed or the purchase never completed.
            SetVideoProgress("ยังไม่ได้ซื้อไลเซนส์จัดการวีดีโอ — กดชิป \"ไลเซนส์วีดีโอ\" เมื่อพร้อมชำระเงิน");
        }
    }

    /// <summary>"Export video…" from the top icon row opens the Export drawer.</summary>
    private void VideoExportMenuButton_Click(object? sender, RoutedEventArgs e) => OpenExportDrawer();
    private void OpenExportDrawer() => OpenVideoDrawer("ส่งออก", FillVideoDrawer);

    // ------------------------------ export

    /// <summary>
    /// The track's per-cue voice clips, in time order. Vanished files are dropped here.
    /// </summary>
    private static List<VoiceClip> VoiceClipsOf(SubtitleTrack? track) =>
        track == null
            ? new List<VoiceClip>()
            : track.Cues.Where(c => !string.IsNullOrWhiteSpace(c.VoiceAudioPath) && File.Exists(c.VoiceAudioPath))
                .OrderBy(c => c.StartSec)
                .Select(c => new VoiceClip(c.VoiceAudioPath!, c.StartSec, Math.Clamp(c.VoiceVolume, 0, 2)))
                .ToList();

    /// <summary>Whether any track carries a voice clip.</summary>
    private bool AnyVoiceClip() => _videoProject?.Tracks.Any(t => VoiceClipsOf(t).Count > 0) == true;

    private async System.Threading.Tasks.Task ExportVideoAsync(SubtitleDelivery delivery)
    {
        // Export does nothing while another video job runs or before a video and project are
        // loaded.
        if (_videoBusy || _videoProject == null || _videoPath == null || _videoSource == null) return;
        var burned = _videoProject.BurnTracks.ToList();
        if (burned.Count == 0)
        {
            ShowVideoError("ยังไม่ได้เลือกภาษาที่จะขึ้นจอ");
            return;
        }
        var ffmpeg = FfmpegTool.Locate();
        if (ffmpeg == null)
        {
            ShowVideoError(FfmpegTool.MissingMessage);
            return;
        }
        // Only burn-in needs the subtitle filter check. Separate-file delivery goes ahead with any
        // ffmpeg that was found.
        if (delivery == SubtitleDelivery.Burn && !MediaTools.CanBurnSubtitles(ffmpeg))
        {
            // burn-in needs the libass subtitle filter — the bare system ffmpeg isn't enough
            ShowVideoError(FfmpegTool.LibassInstallHintThai);
            return;
        }
        // Declining the unfinished-translation prompt cancels the export before the save picker
        // opens.
        if (!await ConfirmUnfinishedTranslationsAsync(burned)) return;

        var picker = StorageProvider;
        var file = await picker.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = delivery == SubtitleDelivery.Burn ? "ส่งออกวีดีโอ (ฝังซับ)" : "ส่งออกวีดีโอ + ไฟล์ซับแยก",
            SuggestedFileName = _videoProject.Name + "-sub.mp4",
            DefaultExtension = "mp4",
            FileTypeChoices = [new FilePickerFileType("MP4") { Patterns = ["*.mp4"] }],
        });
        // A cancelled picker, or a storage item with no local path, ends the export silently.
        if (file?.TryGetLocalPath() is not string chosen) return;
        await ExportVideoAsync(chosen, delivery, true);
    }

    /// <summary>
    /// Asks before writing tracks whose translation isn't finished; untranslated cues stay in the
    /// source language.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ConfirmUnfinishedTranslationsAsync(IEnumerable<SubtitleTrack> tracks)
    {
        var unfinished = tracks.Where(t => t.Cues.Count == 0).ToList();
        if (unfinished.Count == 0) return true;
        Log("export with unfinished translations: " + string.Join(", ", unfinished.Select(t => t.LanguageCode)));
        var message = string.Join("\n", unfinished.Select(t => t.DisplayName))
            + "\n\nส่งออกตอนนี้ ท่อนที่ยังไม่แปลจะเป็นภาษาต้นทาง";
        // The counter counts only prompts actually shown. When every track has cues, it returns
        // true without touching the counter.
        UnfinishedTranslationPrompts++;
        return await ConfirmModalAsync("ยังแปลไม่เสร็จ", message, "ส่งออกเลย", false);
    }

    internal int UnfinishedTranslationPrompts { get; private set; }

    internal System.Threading.Tasks.Task<bool> ConfirmUnfinishedTranslationsForTestAsync(IEnumerable<SubtitleTrack> tracks) =>
        ConfirmUnfinishedTranslationsAsync(tracks);

    /// <summary>Reveal the file in Finder (selected).</summary>
    private void RevealInFinder(string path)
    {
        try
        {
            // The -R flag makes open select the file in Finder instead of opening it. ArgumentList
            // passes the path as one argument, so spaces need no quoting.
            Process.Start(new ProcessStartInfo("/usr/bin/open") { ArgumentList = { "-R", path }, UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex)
        {
            Log("reveal failed: " + ex.Message);
        }
    }

    /// <summary>Open a URI/file in the user's browser or default app.</summary>
    private void OpenExternal(string uri)
    {
        try
        {
            // The URI is passed as a single argument. Failures are logged and never thrown to the
            // caller.
            Process.Start(new ProcessStartInfo("/usr/bin/open") { ArgumentList = { uri }, UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex)
        {
            Log("open failed: " + ex.Message);
        }
    }

    /// <summary>Save ALL tracks: write each language's .srt side by side with the picked name.</summary>
    private async System.Threading.Tasks.Task SaveAllSrtAsync()
    {
        if (_videoProject == null || _videoProject.Tracks.Count == 0) return;
        if (!await ConfirmUnfinishedTranslationsAsync(_videoProject.Tracks)) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "บันทึกไฟล์ซับ",
            SuggestedFileName = _videoProject.Name,
            FileTypeChoices = [new FilePickerFileType("SubRip (*.srt)") { Patterns = ["*.srt"] }],
            DefaultExtension = "srt",
        });
        if (file?.TryGetLocalPath() is not string picked) return;
        try
        {
            // If one write throws, files already written for earlier tracks stay on disk, and the
            // error names only the failure.
            var written = WriteAllSrt(picked);
            SetVideoProgress("บันทึกแล้ว: " + string.Join(", ", written.Select(Path.GetFileName)));
        }
        catch (Exception ex)
        {
            ShowVideoError("บันทึกไฟล์ซับไม่สำเร็จ: " + ex.Message);
        }
    }

    /// <summary>Save ALL: <c>name.&lt;language-code&gt;.srt</c> for every track.</summary>
    private List<string> WriteAllSrt(string picked)
    {
        // The stem drops a typed .srt so the language code sits before the extension. For example,
        // "/x/clip.srt" becomes "/x/clip", which produces "/x/clip.th.srt".
        var stem = Path.Combine(Path.GetDirectoryName(picked)!, StripSrtSuffix(Path.GetFileName(picked)));
        var written = new List<string>();
        foreach (var track in _videoProject!.Tracks)
        {
            // Two tracks with the same language code write to the same path, and the later track's
            // file is the one left on disk.
            var path = stem + "." + track.LanguageCode + ".srt";
            // UTF8Encoding(true) writes a byte-order mark ahead of the text.
            File.WriteAllText(path, SrtSubtitleWriter.Build(track, _videoProject.Style), new System.Text.UTF8Encoding(true));
            written.Add(path);
        }
        return written;
    }

    /// <summary>
    /// The match ignores case: "Clip.SRT" becomes "Clip", while "clip" is returned unchanged.
    /// </summary>
    private static string StripSrtSuffix(string name) =>
        name.EndsWith(".srt", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    /// <summary>Save ONE track's cues as a .srt file.</summary>
    private async System.Threading.Tasks.Task SaveSingleTrackSrtAsync(SubtitleTrack track)
    {
        if (_videoProject == null) return;
        if (!await ConfirmUnfinishedTranslationsAsync([track])) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "บันทึกซับ " + track.DisplayName,
            SuggestedFileName = _videoProject.Name + "." + track.LanguageCode + ".srt",
            FileTypeChoices = [new FilePickerFileType("SubRip (*.srt)") { Patterns = ["*.srt"] }],
            DefaultExtension = "srt",
        });
        if (file?.TryGetLocalPath() is not string picked) return;
        try
        {
            File.WriteAllText(picked, SrtSubtitleWriter.Build(track, _videoProject.Style), new System.Text.UTF8Encoding(true));
            SetVideoProgress("บันทึกแล้ว: " + Path.GetFileName(picked));
        }
        catch (Exception ex)
        {
            ShowVideoError("บันทึกไฟล์ซับไม่สำเร็จ: " + ex.Message);
        }
    }

    // ------------------------------ import a corrected .srt back

    /// <summary>
    /// "โหลด .srt" — re-import an externally-corrected subtitle file. The loaded cues replace the
    /// track's cue list wholesale: the file is the new source of truth.
    /// Which track a file belongs to is matched by its FILE NAME, not its content: this app WRITES
    /// every track as "&lt;name&gt;.&lt;language-code&gt;.srt", so the import reads the same shape back
    /// ("clip.th.srt" → the Thai track). Unknown codes are rejected loudly.
    /// </summary>
    private async void VideoLoadSubsButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_videoBusy || _videoProject == null || _videoProject.Tracks.Count == 0) return;
        var picker = StorageProvider;
        var picked = await picker.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "โหลดไฟล์ซับที่แก้แล้ว",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("SubRip (*.srt)") { Patterns = ["*.srt"] },
                new FilePickerFileType("ทุกไฟล์") { Patterns = ["*"] },
            ],
        });
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not string path) return;
        // Busy state is checked again after the picker because a job may have started while the
        // picker was open.
        if (RefuseWhileBusy("load .srt")) return;
        LoadSrtIntoTrack(path);
    }

    /// <summary>
    /// Applies a corrected .srt to the track named by the file-name language code.
    /// Returns true when the track accepted it.
    /// </summary>
    private bool LoadSrtIntoTrack(string path)
    {
        if (_videoProject == null) return false;
        try
        {
            // "clip.th.srt" → "th"
            var code = Path.GetExtension(Path.GetFileNameWithoutExtension(path)).TrimStart('.');
            // The code comparison ignores case, so "clip.TH.srt" loads into the "th" track.
            var track = _videoProject.Tracks.FirstOrDefault(t => string.Equals(t.LanguageCode, code, StringComparison.OrdinalIgnoreCase));
            if (track == null)
            {
                ShowVideoError("ไม่รู้ว่าไฟล์นี้เป็นซับภาษาไหน — ตั้งชื่อไฟล์ให้ลงท้ายด้วยรหัสภาษา เช่น ชื่อคลิป.th.srt "
                    + "(ตอนนี้มี: " + string.Join(", ", _videoProject.Tracks.Select(t => t.LanguageCode)) + ")");
                return false;
            }
            // The file is read only after a track has matched, so a badly named file is never
            // parsed.
            var loaded = SrtSubtitleReader.Parse(File.ReadAllText(path));
            // An empty parse leaves the track's existing cues untouched.
            if (loaded.Count == 0)
            {
                ShowVideoError("ไฟล์ซับนี้ไม่มีท่อนที่อ่านได้ (ตรวจรูปแบบเวลา 00:00:01,000 --> 00:00:03,500)");
                return false;
            }
            ShowVideoError(null);
            // The parsed list replaces the track's cues outright. No old cues or voice-clip paths
            // are kept.
            track.Cues = loaded;
            _videoProject.UpdatedAt = DateTimeOffset.Now;
            // The editors, cue grid and preview are rebuilt from the new cue list so no view keeps
            // showing the old cues.
            PopulateVideoEditTracks(true);
            RefreshVideoCueGrid(-1, false);
            QueueLivePreview();
            SetVideoProgress($"โหลดซับ {track.DisplayName} ({track.LanguageCode}) แล้ว — {loaded.Count} ท่อน • กดส่งออกได้เลย");
            return true;
        }
        catch (Exception ex)
        {
            ShowVideoError("โหลดไฟล์ซับไม่สำเร็จ: " + ex.Message);
            return false;
        }
    }

    /// <summary>The per-project folder for voice clips, created on demand.</summary>
    private static string VoiceDir(string projectName)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Characters that are invalid in file names become '_', and a null name falls back to
        // "project". Projects whose names differ only in those characters share one folder.
        var safe = string.Concat((projectName ?? "project").Select(c => bad.Contains(c) ? '_' : c));
        var dir = Path.Combine(LocalAsrTool.DataDir, "voice", safe);
        // CreateDirectory does nothing when the folder already exists, so calling this again is
        // harmless.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Counts the per-cue voice clips the project actually carries on disk at this moment — the same
    /// file-existence test <see cref="VoiceClipsOf"/> applies, so a path pointing at a deleted file
    /// isn't claimed as dubbed.
    /// </summary>
    internal static int VoicedCueCount(SubtitleTrack track) =>
        track.Cues.Count(c => !string.IsNullOrWhiteSpace(c.VoiceAudioPath) && File.Exists(c.VoiceAudioPath));

    // ============================== PROJECT SAVE ==============================
    //
    // A project file stores the SOURCE VIDEO PATH, never the decoded media.

    /// <summary>Saves where the project is already known, asking only when there's no .tjt yet.</summary>
    private void VideoSaveProjectButton_Click(object? sender, RoutedEventArgs e) => SaveVideoProjectAsync(false);

    private async System.Threading.Tasks.Task SaveVideoProjectAsync(bool saveAs)
    {
        if (_videoProject == null)
        {
            ShowVideoError("ยังไม่ได้เปิดวีดีโอ — ไม่มีอะไรให้บันทึก");
            return;
        }
        var path = _videoProjectPath;
        // The picker is shown only for Save As or when the project has no file yet. Otherwise the
        // last saved path is reused.
        if (saveAs || string.IsNullOrWhiteSpace(path))
        {
            var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "บันทึกโปรเจกต์แปลวีดีโอ",
                SuggestedFileName = (string.IsNullOrWhiteSpace(_videoProject.Name) ? "project" : _videoProject.Name)
                    + VideoProjectStore.Extension,
                DefaultExtension = VideoProjectStore.Extension.TrimStart('.'),
                FileTypeChoices = [new FilePickerFileType("โปรเจกต์แปลวีดีโอ (*.tjt)") { Patterns = ["*" + VideoProjectStore.Extension] }],
            });
            // Cancelling the picker leaves _videoProjectPath unchanged.
            if (f?.TryGetLocalPath() is not string chosen) return;
            path = chosen;
        }

        SaveVideoProjectTo(path);
    }

    /// <summary>The single save path — syncs the UI into the project and writes it.</summary>
    private bool SaveVideoProjectTo(string path)
    {
        try
        {
            // The UI state is copied into the project first so the file holds the current style,
            // framing and terms.
            SyncVideoProjectFromUi();
            VideoProjectStore.Save(_videoProject, path, _ctx.Host.Version.Version);
            // The path is remembered only after a successful write, so a failed first save still
            // asks for a location next time.
            _videoProjectPath = path;
            ShowVideoError(null);
            var cues = _videoProject!.Tracks.Sum(t => t.Cues.Count);
            // The voice count uses the same on-disk test as export, so clips that have been
            // deleted are not reported.
            var voiced = _videoProject.Tracks.Sum(VoicedCueCount);
            SetVideoProgress($"บันทึกโปรเจกต์แล้ว: {Path.GetFileName(path)} — ซับ {_videoProject.Tracks.Count} ภาษา / {cues} ท่อน"
                + (voiced > 0 ? $" · เสียงพากย์ {voiced} ท่อน" : string.Empty));
            return true;
        }
        catch (Exception ex)
        {
            ShowVideoError("บันทึกโปรเจกต์ไม่สำเร็จ: " + ex.Message);
            return false;
        }
    }

    /// <summary>Copies the editor's current settings into the project before it is written.</summary>
    private void SyncVideoProjectFromUi()
    {
        if (_videoProject == null) return;
        _videoProject.Style = BuildVideoStyle();
        _videoProject.Framing = BuildVideoFraming();
        _videoProject.SpokenLanguage = SelectedVideoSpokenLang();
        _videoProject.Background = SelectedBackgroundMode();
        // Terms are split on commas and line breaks, trimmed, and empty entries are dropped. For
        // example, "a, b\n\nc" becomes [a, b, c].
        _videoProject.ContextTerms = (VideoContextTermsBox.Text ?? string.Empty)
            .Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // When no video is open, the stored source path and source are left unchanged instead of
        // being cleared.
        if (_videoPath != null) _videoProject.SourcePath = _videoPath;
        if (_videoSource != null) _videoProject.Source = _videoSource;
        _videoProject.UpdatedAt = DateTimeOffset.Now;
    }
}
