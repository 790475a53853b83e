/*
 * Lets the user pick a capture target, shows a live translation preview of typed text, copies
 * history rows and edits the advanced OCR and debug settings. Picking hides the app window, waits
 * 3 seconds, asks the helper for the frontmost window, and selects that window's row, adding one
 * if the catalog lacks it. Each text change cancels the running preview and restarts a debounce
 * timer. Its tick calls UpdatePreviewAsync, which uses a sequence number, a 6-second cancellation
 * token and a 64-entry cache so stale answers are dropped and repeats cost no request.
 * LoadAdvanced fills the settings controls while _advancedLoading is set, so the change handlers
 * skip saving until loading finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Translate.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// Capture mode: the interactive type/translate preview, foreground target picking,
/// history copy and the advanced OCR / debug settings card.
/// </summary>
public sealed partial class CaptureModeView : UserControl, IModeView, IDisposable, IModeRunState
{
    /// <summary>Hide the app window, prompt the user to focus a target, wait 3s, then take
    /// whatever the OS considers frontmost and select it as the capture target.</summary>
    private async Task PickForegroundAsync()
    {
        // Re-entry guard: a second trigger during the 3-second wait returns at once. The flag is
        // cleared in the finally block.
        if (_pickingForeground)
        {
            return;
        }

        _pickingForeground = true;
        var window = _ctx.Owner;
        // Visibility is recorded before hiding so the finally block re-shows only a window that
        // was visible to begin with.
        var hadVisible = window.IsVisible;
        Log("[mac-capture] GlobalHotkey: triggered action=PickForeground");
        _ctx.Shell.SetStatus("คลิก/สลับไปที่หน้าต่างที่ต้องการภายใน 3 วินาที...");
        _ctx.Get<IShellNotifier>()?.Notify(PickForegroundNotice);
        try
        {
            // The window is hidden only when it is active, so the app itself is not the frontmost
            // window when the wait ends. A window that is visible but inactive stays shown.
            if (hadVisible && window.IsActive)
            {
                window.Hide();
            }

            // This gives the user three seconds to click or switch to the target window.
            await Task.Delay(TimeSpan.FromSeconds(3));
            NativeFrontmost? front;
            try
            {
                front = await MacHelper.Shared.GetFrontmostAsync();
            }
            catch (Exception ex)
            {
                Log("[mac-capture] PickForeground failed: " + ex.Message);
                _ctx.Shell.SetStatus("ไม่สามารถระบุหน้าต่างเป้าหมายได้");
                return;
            }

            // If the app's own process is frontmost, for example because the user clicked back
            // into it, the pick is cancelled instead of targeting itself.
            if (front.Pid == Environment.ProcessId)
            {
                _ctx.Shell.SetStatus("ยกเลิก: พบหน้าต่างของแอปเอง — กรุณาคลิกที่เกม/แอปเป้าหมายก่อน");
                return;
            }

            // A frontmost process with no window id means no window has focus, so nothing is
            // selected.
            if (front.WindowId == null)
            {
                Log("[mac-capture] PickForeground: desktop shell in front (" + front.BundleId + ")");
                _ctx.Shell.SetStatus("ยกเลิก: ตอนนี้ไม่มีหน้าต่างเป้าหมายในโฟกัส");
                return;
            }

            // The catalog is reloaded first so the match by window id runs against the current
            // window list.
            await ReloadTargetsAsync("pick_foreground");
            var row = _targets.FirstOrDefault(t => t.WindowId == front.WindowId);
            if (row == null)
            {
                // Safety net — categorize inline if the catalog missed the frontmost window,
                // then add a row so the picker can show it.
                var all = await MacHelper.Shared.GetWindowsAsync(true);
                // The fallback searches the full window list by the same id and builds a Window
                // row from its category and display name.
                var win = all.FirstOrDefault(x => x.Id == front.WindowId);
                if (win != null)
                {
                    var (cat, reason) = MacCaptureTargets.Categorize(win);
                    row = new CaptureTarget
                    {
                        Kind = CaptureTargetKind.Window,
                        DisplayName = MacCaptureTargets.DisplayNameFor(cat, win),
                        IconText = "▢",
                        Category = cat,
                        CategoryReason = reason,
                        Window = win,
                    };
                    _targets.Add(row);
                    // Icon loading is not awaited, so the row can be selected before its icon
                    // arrives.
                    _ = MacCaptureTargets.LoadIconsAsync([row], null);
                }
            }

            // The row is still null when the window was missing from both the catalog and the full
            // list.
            if (row == null)
            {
                _ctx.Shell.SetStatus("ไม่สามารถระบุหน้าต่างเป้าหมายได้");
                return;
            }

            TargetCombo.SelectedItem = row;
            Log($"[mac-capture] TargetSelected: category={row.Category} app=\"{row.AppName}\" window={row.WindowId} pid={row.Pid}");
            _ctx.Shell.SetStatus("เลือกเป้าหมาย: " + row.DisplayName);
        }
        finally
        {
            _pickingForeground = false;
            // The window is shown again only if it was visible before, is hidden now, and no
            // capture run is active. During a run it stays hidden.
            if (hadVisible && !window.IsVisible && !_run.IsRunning)
            {
                // Only re-show the main window; no run is started here.
                window.Show();
            }
        }
    }

    private void Sample_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only buttons whose content is a plain string act as samples. Any other sender is
        // ignored.
        if (sender is not Button { Content: string text })
        {
            return;
        }

        SourceText.Text = text;
        SourceText.Focus();
        // The caret moves to the end so the user can keep typing after the sample text.
        SourceText.CaretIndex = text.Length;
    }

    private async Task ReadClipboardAsync()
    {
        SourceText.Text = await _ctx.Platform.ReadClipboardAsync();
        // A null or whitespace-only clipboard gives the "no text" status. Otherwise the read is
        // reported as done.
        _ctx.Shell.SetStatus(string.IsNullOrWhiteSpace(SourceText.Text) ? "Clipboard ไม่มีข้อความ" : "อ่าน Clipboard แล้ว");
    }

    private void SourceText_Changed(object? sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent applies the XAML, before `_ctx`
        // has been assigned.
        if (_ctx == null)
        {
            return;
        }
        var text = SourceText.Text ?? string.Empty;
        // Each edit cancels the preview still in flight. Exceptions from Cancel are swallowed so a
        // keystroke never throws.
        if (_previewCts != null)
        {
            try
            {
                _previewCts.Cancel();
            }
            catch
            {
            }
            _previewCts = null;
        }

        // Stopping here and starting at the end restarts the debounce, so the timer ticks only
        // after typing pauses.
        _previewTimer.Stop();
        var trimmed = text.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            // The result is cleared only if a preview had been sent. Resetting _previewLastSent
            // lets the same text translate again if it is retyped.
            if (_previewLastSent.Length > 0)
            {
                ResultText.Text = string.Empty;
            }

            _previewLastSent = string.Empty;
            return;
        }

        // Text shorter than two characters never starts the timer, but any in-flight preview has
        // already been cancelled above.
        if (trimmed.Length < 2)
        {
            return;
        }

        // Text that is the same as the last request after trimming starts no new request. Adding
        // only a trailing space is such a case. The comparison is ordinal, so a change in letter
        // case still counts as new text.
        if (string.Equals(trimmed, _previewLastSent, StringComparison.Ordinal))
        {
            return;
        }

        _previewTimer.Start();
    }

    private async void PreviewTimer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped so there is one preview per pause rather than a repeat every
        // interval.
        _previewTimer.Stop();
        await UpdatePreviewAsync();
    }

    /// <summary>Re-evaluate the preview right away (mode / style change) instead of waiting
    /// out the debounce.</summary>
    private void SchedulePreviewNow()
    {
        ApplyPreviewFont();
        if (string.IsNullOrWhiteSpace(SourceText.Text))
        {
            return;
        }

        _previewLastSent = string.Empty;
        // This call is not awaited and skips the debounce, so the preview refreshes at once.
        _ = UpdatePreviewAsync();
    }

    private async Task UpdatePreviewAsync()
    {
        var text = SourceText.Text ?? string.Empty;
        ApplyPreviewFont();
        if (string.IsNullOrWhiteSpace(text))
        {
            ResultText.Text = string.Empty;
            return;
        }

        // A signed-out session sends no request and clears the result.
        if (!_ctx.Host.Session.IsAuthenticated)
        {
            ResultText.Text = string.Empty;
            _ctx.Shell.SetStatus("เข้าสู่ระบบก่อนแปลข้อความ");
            return;
        }

        _previewCts?.Cancel();
        // Each request gets a fresh source that times out after 6 seconds. Cancelling from typing
        // and timing out both surface as OperationCanceledException.
        _previewCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        var ct = _previewCts.Token;

        // Each request takes a new sequence number. A response whose number is no longer current
        // is discarded, not shown.
        var seq = ++_previewSeq;
        // The trimmed text is stored for the duplicate check in SourceText_Changed, while the
        // request itself sends the untrimmed text.
        _previewLastSent = text.Trim();

        var mode = _captureMode;
        var modeProfile = TranslationModeMap.For(mode);
        var style = SelectedStyle;
        var targetLang = SelectedTargetLang();

        var previewText = text;
        string? capNote = null;
        // A positive CharCap truncates the text. With a cap of 500, a 620-character text sends
        // only its first 500 characters, and the cap note replaces the source badge in the status.
        // A cap of zero or less means no limit.
        if (modeProfile.CharCap > 0 && previewText.Length > modeProfile.CharCap)
        {
            previewText = previewText.Substring(0, modeProfile.CharCap);
            capNote = mode == TranslationMode.GeneralFree
                ? "โหมดฟรีรองรับข้อความไม่เกิน 500 ตัวอักษรต่อครั้ง กรุณาเลือกกรอบให้เล็กลง หรือใช้เครดิตเพื่อแปลด้วยโหมดเร็ว/สมดุล/แม่นยำ"
                : MacCaptureLoop.PaidTextTooLongMessage(modeProfile.CharCap);
        }

        // The key combines mode id, style id (empty when there is no style), target language and
        // the possibly truncated text. Changing any one of them misses the cache.
        var cacheKey = $"{modeProfile.Id}|{style?.Id}|{targetLang}|{previewText}";
        if (_previewCache.TryGetValue(cacheKey, out var cached))
        {
            ResultText.Text = cached;
            PreviewPendingText.IsVisible = false;
            Log($"[mac-capture] [preview-translate] reused seq={seq} mode={modeProfile.Id} (same text/mode/style/lang — no request)");
            // The status is left alone while a capture run is active so the run's own messages are
            // not overwritten.
            if (!_run.IsRunning)
            {
                _ctx.Shell.SetStatus(capNote ?? "💾 Source: Memory");
            }

            return;
        }

        _ctx.Shell.SetStatus("กำลังแปลตัวอย่าง...");
        PreviewPendingText.IsVisible = true;
        // The count goes up only for real requests. Cache hits return above without counting.
        PreviewRequestCount++;
        Log($"[mac-capture] [preview-translate] request_start seq={seq} isPreview=true providerMode=preview_race chars={previewText.Length} " +
            $"mode={modeProfile.Id} backend={MacAppHost.BackendModeFor(mode) ?? "(null)"}");
        var sw = Stopwatch.StartNew();
        try
        {
            TranslationResult result;
            try
            {
                result = await _translation.Service.TranslateAsync(new TranslationRequest
                {
                    SourceText = previewText,
                    StyleProfile = style,
                    IsPreview = true,
                    TargetLang = targetLang,
                }, ct);
            }
            catch (OperationCanceledException)
            {
                // If a newer preview has started, the cancellation came from superseding work and
                // is discarded quietly. Otherwise it is reported as a timeout.
                if (seq != _previewSeq)
                {
                    Log($"[mac-capture] [preview-translate] response_discarded seq={seq} currentSeq={_previewSeq}");
                    return;
                }

                Log($"[mac-capture] [preview-translate] response_timeout seq={seq}");
                _ctx.Shell.SetStatus("ตัวอย่างแปลช้าเกินไป ระบบจะลองใหม่เมื่อหยุดพิมพ์");
                return;
            }
            catch (Exception ex)
            {
                Log($"[mac-capture] [preview-translate] response_error seq={seq} err={ex.Message}");
                _ctx.Shell.SetStatus("ตัวอย่างแปลล้มเหลว ระบบจะลองใหม่เมื่อหยุดพิมพ์");
                return;
            }

            // A successful response is still dropped if a newer request has started since this one
            // was sent.
            if (seq != _previewSeq)
            {
                Log($"[mac-capture] [preview-translate] response_discarded seq={seq} currentSeq={_previewSeq}");
                return;
            }

            // The token may have been cancelled after the response arrived, for example by an
            // edit. In that case the result is dropped.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            ResultText.Text = result.TranslatedText;
            Log($"[mac-capture] [preview-translate] response_applied seq={seq} ms={sw.ElapsedMilliseconds} source={result.Source}");
            // Only non-empty AI results are cached. Memory results and empty text are never stored
            // here.
            if (result.Source == TranslationSource.Ai && !string.IsNullOrEmpty(result.TranslatedText))
            {
                // The cache is bounded by wiping every entry once it holds 64. No individual
                // entries are evicted.
                if (_previewCache.Count >= 64)
                {
                    _previewCache.Clear();
                }

                _previewCache[cacheKey] = result.TranslatedText;
            }

            if (!_run.IsRunning)
            {
                var sourceBadge = result.Source switch
                {
                    TranslationSource.Memory => "💾 ",
                    TranslationSource.Ai => "🤖 ",
                    _ => string.Empty,
                };
                var matchedSuffix = result.MatchedTerms.Count > 0 ? $" • matched {result.MatchedTerms.Count}" : string.Empty;
                _ctx.Shell.SetStatus(capNote ?? $"{sourceBadge}Source: {result.Source}{matchedSuffix}");
            }

            // Credits are refreshed only after an AI answer in a paid mode. The refresh call is
            // not awaited.
            if (result.Source == TranslationSource.Ai && mode != TranslationMode.GeneralFree)
            {
                _ctx.Shell.RefreshCreditsAsync();
            }
        }
        finally
        {
            // Only the latest request hides the pending indicator, so an older request finishing
            // cannot hide it while a newer one is still waiting.
            if (seq == _previewSeq)
            {
                PreviewPendingText.IsVisible = false;
            }
        }
    }


    private async void History_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Any selection change, whether by mouse or keyboard, copies the selected row right away.
        if (HistoryList.SelectedItem is OcrDebugRowViewModel row)
        {
            await CopyRowAsync(row);
        }
    }

    private async void History_KeyDown(object? sender, KeyEventArgs e)
    {
        // Cmd+C on macOS or Ctrl+C copies. The key is marked handled only when a row is selected.
        if (e.Key == Key.C && (e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control)))
        {
            if (HistoryList.SelectedItem is OcrDebugRowViewModel row)
            {
                e.Handled = true;
                await CopyRowAsync(row);
            }
        }
    }

    private async Task CopyRowAsync(OcrDebugRowViewModel row)
    {
        try
        {
            // A missing top level or clipboard throws, so the catch reports the failure through
            // the same status path as a failed write.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard
                            ?? throw new InvalidOperationException("no clipboard");
            await clipboard.SetTextAsync(row.CopyText);
            _ctx.Shell.SetStatus($"คัดลอกข้อความ #{row.Index} แล้ว");
        }
        catch (Exception ex)
        {
            _ctx.Shell.SetStatus("คัดลอกไม่สำเร็จ: " + ex.Message);
        }
    }

    private void ClearHistory_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ClearHistory();
    }

    private void ClearHistory()
    {
        _history.Clear();
        _ctx.Shell.SetStatus("ล้างประวัติเรียบร้อย");
    }

    // ---------- Advanced Settings ----------

    private void UpdateDebugCaptureVisibility()
    {
        var role = _ctx.Host.Session.CurrentUser?.Role;
        var visible = DebugCaptureAllowed;
        // Visibility is logged only when it changes, not on every call.
        if (DebugCaptureButton.IsVisible != visible)
        {
            Log($"[mac-capture] [runtime] debug_capture_visible={visible} role={role ?? "(none)"} testHarness={TestShowDebugCapture}");
        }

        DebugCaptureButton.IsVisible = visible;
    }

    private void DebugCapture_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _ = DebugCaptureAsync();
    }

    internal static bool DebugUiRequested
    {
        get
        {
            // Dev-only launch switches: TGT_DEBUG_UI=1 or --debug-ui.
            return Environment.GetEnvironmentVariable("TGT_DEBUG_UI") == "1"
                || Environment.GetCommandLineArgs().Any(a => a.Equals("--debug-ui", StringComparison.OrdinalIgnoreCase));
        }
    }


    /// <summary>The advanced OCR card shows when the settings flag is on or a dev launch
    /// switch (--debug-ui / TGT_DEBUG_UI=1) is given.</summary>
    internal static bool AdvancedUiVisible(AppSettings settings)
    {
        return settings.Debug.ShowAdvancedOcrSettings || DebugUiRequested;
    }

    private void LoadAdvanced()
    {
        var settings = _ctx.Host.Settings;
        var debug = settings.Debug;
        // Section visibility is recomputed on every load from the settings flag and the dev
        // switches.
        AdvancedOcrSection.IsVisible = AdvancedUiVisible(settings);
        // While this flag is set, the SelectionChanged and IsChecked events raised by filling the
        // controls return early in the change handlers and save nothing.
        _advancedLoading = true;
        try
        {
            // Two engine options: accurate (default) and fast.
            OcrEngineCombo.ItemsSource = new[] { "Apple Vision (accurate)", "Apple Vision (fast)" };
            // Only "vision_fast", in any letter case, selects the fast entry. Every other value,
            // including null, selects accurate.
            OcrEngineCombo.SelectedIndex = string.Equals(debug.OcrEngineMode, "vision_fast", StringComparison.OrdinalIgnoreCase)
                ? 1 : 0;
            // The combo lists the enum names as strings, and Advanced_Changed parses the selected
            // name back.
            CloudVisionModeCombo.ItemsSource = Enum.GetNames<CloudVisionMode>();
            CloudVisionModeCombo.SelectedItem = settings.CloudVisionMode.ToString();
            // Language detector: "auto" or the plain heuristic.
            LanguageDetectorCombo.ItemsSource = new[] { "auto", "heuristic" };
            LanguageDetectorCombo.SelectedItem = string.Equals(debug.LanguageDetectorMode, "heuristic", StringComparison.OrdinalIgnoreCase)
                ? "heuristic"
                : "auto";
            OcrScaleCombo.ItemsSource = new[] { "2x", "3x" };
            // A scale of 3 or more shows "3x". Every smaller value, including 0, shows "2x".
            OcrScaleCombo.SelectedItem = debug.OcrScale >= 3 ? "3x" : "2x";
            TranslationQualityCombo.ItemsSource = new ComboBoxItem[]
            {
                new() { Content = "เร็วที่สุด", Tag = nameof(TranslationQuality.Fastest) },
                new() { Content = "สมดุล", Tag = nameof(TranslationQuality.Balanced) },
                new() { Content = "ปรับสำนวนด้วย AI", Tag = nameof(TranslationQuality.AiPolished) },
            };
            // Entries are matched by comparing each Tag with the enum value's name. If nothing
            // matches, the combo is left with no selection.
            TranslationQualityCombo.SelectedItem = TranslationQualityCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == settings.TranslationQuality.ToString());
            PostProcessModeCombo.ItemsSource = new ComboBoxItem[]
            {
                new() { Content = "ปิด", Tag = nameof(PostProcessMode.Off) },
                new() { Content = "เปิดหลังแปลเร็ว", Tag = nameof(PostProcessMode.OnAfterDraft) },
                new() { Content = "เฉพาะโหมดคุณภาพ", Tag = nameof(PostProcessMode.QualityOnly) },
            };
            PostProcessModeCombo.SelectedItem = PostProcessModeCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == settings.PostProcessMode.ToString());
            OcrIgnoreBrowserCheckBox.IsChecked = debug.IgnoreBrowserToolbar;
            OcrShowSkippedCheckBox.IsChecked = debug.VerboseSkipped;
            // Both skipped checkboxes load from the single VerboseSkipped setting.
            DebugVerboseSkippedCheckBox.IsChecked = debug.VerboseSkipped;
            DebugBoxesCheckBox.IsChecked = debug.ShowOcrBoxes;
            DebugSourceCheckBox.IsChecked = debug.ShowSourceText;
            DebugConfidenceCheckBox.IsChecked = debug.ShowConfidence;
            DebugSaveCaptureCheckBox.IsChecked = debug.SaveDebugCapture;
            DebugSaveOcrCheckBox.IsChecked = debug.SaveOcrJson;
            DebugAllowDevWindowCheckBox.IsChecked = debug.AllowDevWindowTranslation;
            DebugOverlayBoundsCheckBox.IsChecked = debug.OverlayDebugBounds;
            DebugFilesText.Text = "ไฟล์ดีบัก: " + Path.Combine(_ctx.Host.DataDirectory, "debug");
        }
        finally
        {
            _advancedLoading = false;
        }
    }

    /// <summary>Auto-save on change: engine mode, cloud vision mode, language detector and the
    /// debug toggles persist immediately.</summary>
    private void Advanced_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Events raised while loading, or before the view is initialized, must not write settings.
        if (_advancedLoading || !_initialized)
        {
            return;
        }

        var settings = _ctx.Host.Settings;
        var debug = settings.Debug;
        // Mirroring the two skipped checkboxes raises this handler again, so guard the
        // whole combo+checkbox mapping block.
        _advancedLoading = true;
        try
        {
            // Index 1 maps to fast. Any other index, including -1 for no selection, maps to
            // accurate.
            debug.OcrEngineMode = OcrEngineCombo.SelectedIndex == 1
                ? "vision_fast"
                : "vision_accurate";
            // A selection that cannot be parsed leaves the saved cloud vision mode unchanged.
            if (Enum.TryParse<CloudVisionMode>(CloudVisionModeCombo.SelectedItem as string, out var cloudVisionMode))
            {
                settings.CloudVisionMode = cloudVisionMode;
            }

            // No selection falls back to "auto".
            debug.LanguageDetectorMode = LanguageDetectorCombo.SelectedItem as string ?? "auto";
            // The sender tells which checkbox the user changed. Its state is copied to its twin
            // before VerboseSkipped is read.
            if (ReferenceEquals(sender, OcrShowSkippedCheckBox))
            {
                // Keep both skipped checkboxes in sync.
                DebugVerboseSkippedCheckBox.IsChecked = OcrShowSkippedCheckBox.IsChecked;
            }

            if (ReferenceEquals(sender, DebugVerboseSkippedCheckBox))
            {
                OcrShowSkippedCheckBox.IsChecked = DebugVerboseSkippedCheckBox.IsChecked;
            }

            // This is read from the debug checkbox after mirroring, so it matches whichever
            // checkbox the user clicked.
            debug.VerboseSkipped = DebugVerboseSkippedCheckBox.IsChecked == true;
            debug.ShowOcrBoxes = DebugBoxesCheckBox.IsChecked == true;
            debug.ShowSourceText = DebugSourceCheckBox.IsChecked == true;
            debug.ShowConfidence = DebugConfidenceCheckBox.IsChecked == true;
            debug.SaveDebugCapture = DebugSaveCaptureCheckBox.IsChecked == true;
            debug.SaveOcrJson = DebugSaveOcrCheckBox.IsChecked == true;
            debug.AllowDevWindowTranslation = DebugAllowDevWindowCheckBox.IsChecked == true;
            debug.OverlayDebugBounds = DebugOverlayBoundsCheckBox.IsChecked == true;
        }
        finally
        {
            _advancedLoading = false;
        }

        // Saving happens after the guard is cleared. Every change rewrites all the fields mapped
        // above, not only the one that changed.
        _ctx.Host.SaveSettings();
        // The status label is refreshed from the detector the run holds right after the save.
        LanguageDetectorStatusText.Text = "Language detector: " + _run.Detector.Name;
        Log($"[mac-capture] advanced settings engine={debug.OcrEngineMode} cloudVision={settings.CloudVisionMode} detector={debug.LanguageDetectorMode} " +
            $"skipped={debug.VerboseSkipped} boxes={debug.ShowOcrBoxes} src={debug.ShowSourceText} conf={debug.ShowConfidence} " +
            $"saveCapture={debug.SaveDebugCapture} saveOcr={debug.SaveOcrJson} devWindows={debug.AllowDevWindowTranslation} bounds={debug.OverlayDebugBounds}");
    }

    /// <summary>OcrScale / TranslationQuality / PostProcessMode / browser-toolbar auto-save on
    /// change; they apply to the next capture.</summary>
    private void AdvancedField_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_advancedLoading || !_initialized)
        {
            return;
        }

        var settings = _ctx.Host.Settings;
        string field;
        // The sender decides which single field is written. An unknown sender returns before
        // anything is saved.
        if (ReferenceEquals(sender, OcrScaleCombo))
        {
            settings.Debug.OcrScale = OcrScaleCombo.SelectedItem as string == "3x" ? 3 : 2;
            field = $"ocrScale={settings.Debug.OcrScale}";
        }
        else if (ReferenceEquals(sender, TranslationQualityCombo))
        {
            var tag = (TranslationQualityCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            // A missing or unparsable tag falls back to Balanced.
            settings.TranslationQuality = Enum.TryParse<TranslationQuality>(tag, ignoreCase: true, out var quality)
                ? quality
                : TranslationQuality.Balanced;
            field = $"TranslationQuality={settings.TranslationQuality}";
        }
        else if (ReferenceEquals(sender, PostProcessModeCombo))
        {
            var tag = (PostProcessModeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            // A missing or unparsable tag falls back to OnAfterDraft.
            settings.PostProcessMode = Enum.TryParse<PostProcessMode>(tag, ignoreCase: true, out var mode)
                ? mode
                : PostProcessMode.OnAfterDraft;
            field = $"PostProcessMode={settings.PostProcessMode}";
        }
        else if (ReferenceEquals(sender, OcrIgnoreBrowserCheckBox))
        {
            settings.Debug.IgnoreBrowserToolbar = OcrIgnoreBrowserCheckBox.IsChecked == true;
            field = $"ignoreBrowserToolbar={settings.Debug.IgnoreBrowserToolbar}";
        }
        else
        {
            return;
        }

        // Only the one field selected above changes before the settings are saved.
        _ctx.Host.SaveSettings();
        Log($"[mac-capture] advanced setting {field}");
    }
}
