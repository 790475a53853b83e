/*
 * Builds the Video mode's drawer controls, keyboard shortcuts, language pickers and the offline
 * speech-recognition path. The local path is used only when UseLocalAsr holds: the opt-in checkbox
 * is checked, a whisper binary is located and the chosen model is ready. DownloadLocalAsrAsync
 * installs the binary through brew when it is absent, then fetches the chosen model and a
 * best-effort VAD model, holding the shared busy flag and cancellation token for the whole run.
 * TranscribeLocallyAsync runs whisper on a WAV file, maps its progress onto the stage bar, parses
 * the JSON it writes and deletes that file. Status text and the ASR chip are refreshed after each
 * picker change or download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Input;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// The Video mode body: transcribes and translates a clip into captions, with optional
/// offline speech recognition.
/// </summary>
public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Drawer section heading with more space above (14) than below (6), so it separates one group
    /// from the next.
    /// </summary>
    private static TextBlock DrawerHeading(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold };
        t.Margin = new Thickness(0, 14, 0, 6);
        t.Foreground = Brush.Parse("#22D3EE");
        return t;
    }

    private static TextBlock DrawerNote(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        t.Margin = new Thickness(0, 0, 0, 4);
        t.Foreground = Brush.Parse("#94A3B8");
        return t;
    }

    /// <summary>
    /// Builds a full-width, left-aligned drawer button whose label wraps. The primary flag only
    /// changes the font weight and colors, and enabled sets IsEnabled once at creation. The click
    /// handler ignores its sender and arguments and just calls run.
    /// </summary>
    private static Button DrawerButton(string text, Action run, bool primary = false, bool enabled = true)
    {
        var b = new Button
        {
            Content = new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12,
                FontWeight = primary ? FontWeight.SemiBold : FontWeight.Normal,
            },
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 6),
            IsEnabled = enabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brush.Parse(primary ? "#0E3552" : "#0E1728"),
            BorderBrush = Brush.Parse(primary ? "#38BDF8" : "#1F2A4A"),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        b.Click += (_, _) => run();
        return b;
    }

    /// <summary>
    /// Handles keys only while the view is on screen. Escape is checked before the focus test so it
    /// also works inside text boxes, and each press closes a single layer.
    /// </summary>
    private void OnVideoKeyDown(object? sender, KeyEventArgs e)
    {
        if (!IsOnScreen) return;
        // Esc closes fade editing, then the modal, then the drawer — even while typing.
        if (e.Key == Key.Escape)
        {
            if (_fadeEditing) { ExitFadeEdit(); e.Handled = true; return; }
            if (VideoModalHost.IsVisible) { CloseModal(null); e.Handled = true; return; }
            if (VideoDrawerHost.IsVisible) { CloseVideoDrawer(); e.Handled = true; return; }
        }
        // Space and the modifier shortcuts yield while a text box has focus.
        bool editing = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox;
        // Space toggles playback only with no modifiers and an enabled play button. Any other
        // Space press falls through and is not handled.
        if (e.Key == Key.Space && e.KeyModifiers == KeyModifiers.None && !editing
            && VideoPlayButton.IsEnabled)
        {
            VideoPlayButton_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // Control and Meta are treated alike, so each shortcut works with either key. Shift is
        // read separately to tell ⌘Z apart from ⌘⇧Z.
        if (((e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
              e.KeyModifiers.HasFlag(KeyModifiers.Meta)) && !editing))
        {
            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            switch (e.Key)
            {
                // The Shift-guarded Z case sits before plain Z because the cases are tried in
                // order, and plain Z would also match a shifted press.
                case Key.Z when shift: VideoRedoButton_Click(this, new RoutedEventArgs()); break;                 // ⌘⇧Z
                case Key.Z: VideoUndoButton_Click(this, new RoutedEventArgs()); break;                            // ⌘Z
                case Key.Y: VideoRedoButton_Click(this, new RoutedEventArgs()); break;                            // ⌘Y
                // The save is started without being awaited. Shift is passed through as the flag
                // that picks ⇧⌘S over ⌘S.
                case Key.S: _ = SaveVideoProjectAsync(shift); break;                                              // ⌘S / ⇧⌘S
                case Key.O: VideoOpenProjectButton_Click(this, new RoutedEventArgs()); break;                    // ⌘O
                case Key.E: MergeSelectedCues(); break;                                                         // ⌘E: ต่อ
                // Unmapped keys return before Handled is set, so other handlers still see them.
                default: return;
            }
            e.Handled = true;
        }
    }

    // ---------- language pickers ----------

    /// <summary>Selected spoken-language tag, or "auto" when that item isn't selected.</summary>
    private string SelectedVideoSpokenLang()
    {
        return (VideoSourceLangComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";
    }

    /// <summary>
    /// Looks the code up in VideoSpokenLangs. An unknown code yields the default tuple, whose Item2
    /// is null, so the code itself is upper-cased instead, e.g. "zz" → "ZZ".
    /// </summary>
    internal static string VideoLangName(string code)
        => VideoSpokenLangs.FirstOrDefault(l => l.Item1 == code).Item2 ?? code.ToUpperInvariant();

    /// <summary>Is a given target-language tag currently checked in the common checkbox row?</summary>
    private bool VideoLangChecked(string tag)
        => VideoTargetLangPanel.Children.OfType<CheckBox>().Any(c => (string?)c.Tag == tag && c.IsChecked == true);

    /// <summary>Checked target languages (tag and label) from the checkbox row; Thai is left out
    /// unless local ASR is used.</summary>
    private List<(string, string)> SelectedVideoExtraLangs(bool useLocal)
    {
        var langs = new List<(string, string)>();
        // Thai is allowed only with local ASR. Unchecked boxes and boxes with a non-string tag are
        // skipped, and the label falls back to the tag when Content isn't a string.
        bool allowTh = useLocal;
        foreach (var cb in VideoTargetLangPanel.Children.OfType<CheckBox>())
        {
            if (cb.IsChecked != true) continue;
            if (cb.Tag is not string tag || (tag == "th" && !allowTh)) continue;
            langs.Add((tag, cb.Content as string ?? tag));
        }
        return langs;
    }


    /// <summary>
    /// Reuses the shared message with the install command rewritten to the formula name
    /// whisper-cpp, which is the same name InstallWhisperBinaryAsync installs.
    /// </summary>
    private static string AsrMissingMessage =>
        LocalAsrTool.MissingMessage.Replace("brew install whisper.cpp", "brew install whisper-cpp", StringComparison.Ordinal);

    private void VideoSourceLang_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skips status syncs raised while the UI is still being set up.
        if (!_videoUiReady) return;
        SyncVideoStatusBar();
    }

    /// <summary>
    /// Local ASR masters: the opt-in checkbox is ON AND the binary + chosen model are both ready.
    /// Returns false otherwise (missing/declined), so the caller keeps the normal online path.
    /// </summary>
    private bool UseLocalAsr() =>
        VideoLocalAsrCheckBox.IsChecked == true &&
        MediaTools.LocateWhisper() is not null &&
        LocalAsrModels.IsReady(SelectedLocalAsrModel());

    /// <summary>The model chosen in the picker, or large-v3-turbo when none is selected.</summary>
    private LocalAsrModel SelectedLocalAsrModel()
        => (VideoLocalAsrModelComboBox?.SelectedItem as ComboBoxItem)?.Tag as LocalAsrModel
           ?? LocalAsrModels.ById("large-v3-turbo");

    private void PopulateLocalAsrModels()
    {
        // Runs only once: it returns when the picker already has items, so toggling the checkbox
        // again adds no duplicates. Only the two large-v3 variants from the catalog are offered.
        if (VideoLocalAsrModelComboBox.Items.Count > 0) return;
        foreach (var m in LocalAsrModels.Catalog.Where(m => m.Id is "large-v3-turbo" or "large-v3"))
            VideoLocalAsrModelComboBox.Items.Add(new ComboBoxItem
            {
                Content = (m.Id == "large-v3" ? "แม่นยำ" : "เร็ว+แม่น") + " • " + m.ApproxSizeThai,
                Tag = m,
            });
        // Preselects the first model that is already downloaded and falls back to the first item,
        // so a ready model is picked without user action.
        int idx = VideoLocalAsrModelComboBox.Items.OfType<ComboBoxItem>()
            .ToList().FindIndex(i => i.Tag is LocalAsrModel m && LocalAsrModels.IsReady(m));
        VideoLocalAsrModelComboBox.SelectedIndex = idx >= 0 ? idx : 0;
    }

    private void VideoLocalAsr_Toggled(object? sender, RoutedEventArgs e)
    {
        // The panel is null during initialization, and the method returns then without touching
        // the picker.
        if (VideoLocalAsrPanel is null) return;
        PopulateLocalAsrModels();
        VideoLocalAsrPanel.IsVisible = VideoLocalAsrCheckBox.IsChecked == true;
        RefreshLocalAsrStatus();
        RefreshAsrChip();
    }

    private void VideoLocalAsrModel_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (VideoLocalAsrStatusText is null) return; // fires during InitializeComponent, before the panel exists
        RefreshLocalAsrStatus();
        RefreshAsrChip(); // readiness of the chosen model changed
    }

    private void RefreshLocalAsrStatus()
    {
        if (VideoLocalAsrStatusText is null) return;
        var model = SelectedLocalAsrModel();
        bool haveBinary = MediaTools.LocateWhisper() is not null;
        bool haveModel = LocalAsrModels.IsReady(model);
        // Download stays enabled while either the model or the binary is missing, but never during
        // a busy run, because the download itself uses the busy state.
        VideoLocalAsrDownloadButton.IsEnabled = !_videoBusy && (!haveModel || !haveBinary);
        // Four messages cover the four binary/model combinations. The model size appears wherever
        // the model still needs downloading.
        VideoLocalAsrStatusText.Text = haveBinary
            ? (haveModel ? "พร้อมใช้งานออฟไลน์" : "ยังไม่ได้โหลดตัวช่วย (" + model.ApproxSizeThai + ")")
            : (haveModel
                ? "โมเดลครบ - กดดาวน์โหลดตัวถอดเสียง (whisper.cpp)"
                : "ต้องโหลดตัวช่วย (" + model.ApproxSizeThai + ") และตัวถอดเสียง (whisper.cpp)");
        ToolTip.SetTip(VideoLocalAsrStatusText, haveBinary
            ? (haveModel
                ? "โมเดลและตัวถอดเสียงครบแล้ว — ถอดเสียงคลิปนี้ไม่คิดเครดิต\nคำแปลยังคิดค่าบริการตามจริง"
                : "กด “ดาวน์โหลดตัวช่วยถอดเสียง” โหลดครั้งเดียว ใช้ออฟไลน์ได้ตลอด")
            : "กด “ดาวน์โหลดตัวช่วยถอดเสียง” — " + AsrMissingMessage.Replace("\n", " "));
        // The status bar is synced last so it reflects the readiness just computed.
        SyncVideoStatusBar();
    }

    /// <summary>Explicit (never silent) on-demand download of the selected ASR model.</summary>
    private async void VideoLocalAsrDownloadButton_Click(object? sender, RoutedEventArgs e)
    {
        await DownloadLocalAsrAsync();
    }

    private async Task DownloadLocalAsrAsync()
    {
        // A click during any busy run is ignored.
        if (_videoBusy) return;
        var model = SelectedLocalAsrModel();
        ShowVideoError(null);
        SetVideoBusy(true);
        // Uses the shared video cancellation token, so the mode's cancel stops the download and
        // the brew install.
        var ct = _videoCts!.Token;
        var sw = Stopwatch.StartNew();
        try
        {
            VideoLocalAsrProgressBar.IsVisible = true;
            VideoLocalAsrProgressBar.Value = 0;
            // The client has no timeout, so only the token can end a long or stalled transfer.
            using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            // Progress<double> posts back to the UI context it was created on, so the callback can
            // set controls directly. p is a 0–1 fraction, e.g. 0.425 shows 42.5%.
            var progress = new Progress<double>(p =>
            {
                VideoLocalAsrProgressBar.Value = p * 100;
                VideoProgressBar.Value = p * 100;
                VideoLocalAsrStatusText.Text = $"กำลังโหลด… {p * 100:0.#}%";
                ShowStageBusy("กำลังติดตั้งตัวถอดเสียงในเครื่อง…", p * 100);
                if (IsOnScreen) _ctx.Shell.SetProgress(p);
            });
            // Install the whisper.cpp binary first when it is missing.
            if (MediaTools.LocateWhisper() is null)
            {
                // Returning here when brew is missing or the user declines still runs the finally
                // block, which resets the busy state and the bars.
                if (!await InstallWhisperBinaryAsync(ct)) return;
            }
            // Chosen model, downloaded resumably.
            if (!LocalAsrModels.IsReady(model))
            {
                SetVideoProgress("กำลังดาวน์โหลดตัวช่วยถอดเสียง " + model.ApproxSizeThai + " (ครั้งเดียว)...");
                Log("asr download model=" + model.Id + " url=" + model.Url);
                // The shared client and progress reporter are passed in. The ready flag in the
                // next log line records whether the model counts as ready afterwards.
                await ResumableDownload.DownloadModelAsync(model, http, progress, Log, ct);
                Log($"asr download model={model.Id} done in {sw.Elapsed.TotalSeconds:0}s ready={LocalAsrModels.IsReady(model)}");
            }
            // VAD model is best-effort.
            if (!LocalAsrModels.IsReady(LocalAsrModels.VadModel))
            {
                SetVideoProgress("กำลังโหลดตัวตรวจจับช่วงที่มีเสียงพูด…");
                // No progress reporter is passed, so the bars keep their last value. Failures
                // other than cancellation are only logged, while a cancel reaches the outer
                // handler.
                try { await ResumableDownload.DownloadModelAsync(LocalAsrModels.VadModel, http, null, Log, ct); }
                catch (Exception vadEx) when (vadEx is not OperationCanceledException) { Log("vad model skipped: " + vadEx.Message); }
            }
            SetVideoProgress("โหลดตัวช่วยถอดเสียงครบแล้ว — ใช้งานแบบไม่ต้องต่อเน็ตได้");
        }
        catch (OperationCanceledException) { SetVideoProgress("ยกเลิกการดาวน์โหลดแล้ว"); }
        catch (Exception ex) { ShowVideoError("ดาวน์โหลดตัวช่วยถอดเสียงไม่สำเร็จ: " + ex.Message); }
        finally
        {
            // Cleanup runs on success, failure, cancel and early return alike. It then
            // re-evaluates readiness to update the button and the status text.
            VideoLocalAsrProgressBar.IsVisible = false;
            HideStageBusy();
            SetVideoBusy(false);
            RefreshLocalAsrStatus();
        }
    }

    /// <summary>Shell out to <c>brew install whisper-cpp</c> with live output into the status card.
    /// Returns false when Homebrew isn't installed (after showing a hint) or the user declines.</summary>
    private async Task<bool> InstallWhisperBinaryAsync(CancellationToken ct)
    {
        // Checks the two standard brew locations by file existence rather than searching PATH. If
        // neither exists, the user gets a hint and the method returns false.
        string? brew = (new[] { "/opt/homebrew/bin/brew", "/usr/local/bin/brew" }).FirstOrDefault(File.Exists);
        if (brew is null)
        {
            _ctx.Shell.ShowHint("ยังไม่พบตัวถอดเสียงในเครื่อง (whisper.cpp)", AsrMissingMessage);
            return false;
        }
        // Asks for consent before running anything. Declining returns false without a hint.
        if (!await ConfirmModalAsync("ติดตั้งตัวถอดเสียง (whisper.cpp)",
                "แอปรุ่นนี้ไม่ได้แนบตัวถอดเสียงมาด้วย\nติดตั้ง whisper.cpp ผ่าน Homebrew ให้เลยไหม (brew install whisper-cpp)",
                "ติดตั้ง", false))
            return false;
        SetVideoProgress("กำลังติดตั้งตัวถอดเสียง whisper.cpp ผ่าน Homebrew…");
        ShowStageBusy("กำลังติดตั้งตัวถอดเสียง whisper.cpp…");
        // Output is redirected so it can be streamed, no shell is involved, and the arguments go
        // through ArgumentList.
        var psi = new ProcessStartInfo(brew) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add("install"); psi.ArgumentList.Add("whisper-cpp");
        // Auto-update is turned off for this run so brew goes straight to the install.
        psi.Environment["HOMEBREW_NO_AUTO_UPDATE"] = "1";
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("เรียก Homebrew ไม่ได้");
        // Each non-empty stdout line arrives off the UI thread and is posted to the UI thread as
        // the busy caption. Stderr lines go only to the log.
        proc.OutputDataReceived += (_, a) => { if (a.Data is { Length: > 0 }) Avalonia.Threading.Dispatcher.UIThread.Post(() => VideoStageBusyText.Text = a.Data); };
        proc.ErrorDataReceived += (_, a) => { if (a.Data is { Length: > 0 }) Log("brew: " + a.Data); };
        proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
        // Cancelling kills the brew process tree. The wait itself takes no token, so it returns
        // only after the process exits, and the cancellation is rethrown after that.
        using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } }))
            await proc.WaitForExitAsync(CancellationToken.None);
        ct.ThrowIfCancellationRequested();
        // Success is judged by whether whisper can now be located, not by the exit code, which
        // appears only in the error text.
        if (MediaTools.LocateWhisper() is null)
            throw new InvalidOperationException($"ติดตั้ง whisper.cpp ไม่สำเร็จ (brew exit {proc.ExitCode})");
        return true;
    }

    /// <summary>
    /// Offline transcription. Returns <see cref="MeetingSegment"/>s. Throws an
    /// <see cref="InvalidOperationException"/> whose message is user-shown. <paramref name="langOverride"/>
    /// forces a specific spoken language for this call only without touching the UI.
    /// </summary>
    private async Task<List<MeetingSegment>> TranscribeLocallyAsync(string wavPath, CancellationToken ct, string? langOverride = null)
    {
        var whisper = MediaTools.LocateWhisper();
        if (whisper is null)
        {
            // Offer the Homebrew install when the binary is missing.
            if (!await InstallWhisperBinaryAsync(ct))
                throw new InvalidOperationException(AsrMissingMessage);
            // The binary is located again after the install so that whisper is set for the run
            // below, and the status panel is refreshed.
            whisper = MediaTools.LocateWhisper();
            RefreshLocalAsrStatus();
        }
        var model = SelectedLocalAsrModel();
        // Unlike the binary, a missing model is not fetched here; it has to come from the download
        // button.
        if (!LocalAsrModels.IsReady(model))
            throw new InvalidOperationException("ยังไม่ได้ดาวน์โหลดตัวช่วยถอดเสียง");
        SetVideoProgress("กำลังถอดเสียงในเครื่อง (ไม่คิดเครดิต)…");
        ShowStageBusy("กำลังถอดเสียงในเครื่อง…", 20);
        // An explicit one-off override wins; otherwise the picker's selection.
        string spoken = langOverride ?? SelectedVideoSpokenLang();
        Log($"whisper exe={whisper.Exe} model={model.Id} lang={spoken} vad={LocalAsrModels.IsReady(LocalAsrModels.VadModel)}");
        var sw = Stopwatch.StartNew();
        // RunAsync returns the path of the JSON output. The line callback can run off the UI
        // thread, so each update is posted. A parsed percentage p maps to 20 + 0.6p, so whisper
        // fills 20–80, e.g. 50% → 50.
        string json = await LocalAsrRunner.RunAsync(whisper, LocalAsrModels.PathFor(model), wavPath, spoken,
            line =>
            {
                var pct = LocalAsrProgress.Parse(line);
                if (pct is null) return;
                int p = pct.Value;
                Dispatcher.UIThread.Post(() =>
                {
                    ShowStageBusy("กำลังถอดเสียงในเครื่อง…", 20 + p * 0.6);
                    VideoProgressBar.Value = 20 + p * 0.6;
                    // The shell's progress is updated only while the view is on screen and still
                    // busy, using the bar value as a 0–1 fraction.
                    if (IsOnScreen && _videoBusy) _ctx.Shell.SetProgress(VideoProgressBar.Value / 100.0);
                });
            }, ct);
        // The JSON file is deleted whether reading and parsing succeed or throw.
        try
        {
            var jsonText = await File.ReadAllTextAsync(json, ct);
            // When the picker is on auto, adopt the detected language.
            var detected = WhisperJsonParser.DetectedLanguage(jsonText);
            // The detected language replaces the picker's selection only when the picker is on
            // auto, so a manual choice is kept. A run with langOverride still adopts the detected
            // language if the picker shows auto.
            if (detected is not null && SelectedVideoSpokenLang() == "auto")
                SelectTag(VideoSourceLangComboBox, detected);
            // The parsed segments pass through WhisperTokenGlue before they are returned.
            var segs = WhisperTokenGlue.Apply(WhisperJsonParser.Parse(jsonText));
            Log($"whisper done in {sw.Elapsed.TotalSeconds:0.0}s segments={segs.Count} detected={detected ?? "-"}");
            return segs;
        }
        finally { TryDelete(json); }
    }

    // ==================== VIDEO TAB EVENT HANDLERS ====================

    private async void VideoTranscribeButton_Click(object? sender, RoutedEventArgs e)
    {
        // A plain transcribe click runs the shared transcribe-and-translate flow with its flag set
        // to false.
        await VideoTranscribeAndTranslateAsync(false);
    }

}
