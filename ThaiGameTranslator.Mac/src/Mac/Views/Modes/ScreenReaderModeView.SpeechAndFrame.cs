using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class ScreenReaderModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Panel translate for the reader box: the configured style and its locked terms
    /// (none → empty list).
    /// </summary>
    private async Task<string?> TranslateForScreenReaderAsync(string text, string lang, string targetLang)
    {
        var style = CurrentStyle(); // เมนูย่อ «สไตล์แปล» (profile ปัจจุบัน)
        // A null style or an empty term list both become an empty array, so the request never
        // carries a null list.
        IReadOnlyList<LockedTerm> terms = style?.LockedTerms is { Count: > 0 } t ? t : Array.Empty<LockedTerm>();
        var result = await _ctx.Host.Translator.TranslateAsync(new ThaiGameTranslator.Translate.Services.AiTranslationRequest(
            text, style, terms, lang, targetLang,
            null, false, true, false, null, true)).ConfigureAwait(false);
        // A successful call that returns only whitespace is treated as a failure, and null tells
        // the caller to skip the translation.
        if (!result.Success || string.IsNullOrWhiteSpace(result.TranslatedText))
        {
            LogInfo($"{Log}[watch] translate error={result.Error ?? "empty"}");
            return null;
        }
        return result.TranslatedText;
    }

    /// <summary>
    /// Cloud voice for the reader's synth requests; the returned bytes play on the mac device.
    /// </summary>
    private Func<string, string, string, string, Task<ThaiGameTranslator.Mac.Services.ScreenReader.ScreenReaderTtsClip?>> BuildCloudTts()
    {
        var api = _ctx.Host.ApiClient;
        return async (text, voiceName, gender, language) =>
        {
            // ภาษาไทยส่ง null, ภาษาอื่นส่งภาษาตามเดิม
            var cloudLanguage = string.Equals(language, "th-TH", StringComparison.OrdinalIgnoreCase)
                ? null : language;
            var resp = await api.SynthesizeTtsAsync(new ThaiGameTranslator.Api.Models.TtsSynthesizeRequest(
                text,
                voiceName,
                null,
                "chirp",
                gender,
                cloudLanguage),
                default,
                ThaiGameTranslator.Core.Services.ScreenReader.ScreenReaderTextChunker.TimeoutFor(text)).ConfigureAwait(false);
            // A missing response, a not-ok reply or empty audio all become null. The caller treats
            // null as "no clip".
            if (resp is null || !resp.Ok || string.IsNullOrEmpty(resp.AudioBase64))
                return null;
            return new ThaiGameTranslator.Mac.Services.ScreenReader.ScreenReaderTtsClip(
                Convert.FromBase64String(resp.AudioBase64),
                resp.Mime,
                resp.Voice ?? gender,
                resp.CreditsCharged,
                resp.Source);
        };
    }

    /// <summary>
    /// Resolves a character's gender by name from the backend (6 s timeout); no name or a
    /// failed answer → Unknown.
    /// </summary>
    private Func<string, string, CancellationToken, Task<(ThaiGameTranslator.Core.Services.ScreenReader.SpeakerGender Gender, string Source)>>
        BuildCharacterResolver()
    {
        var api = _ctx.Host.ApiClient;
        var log = _ctx.Host.Logger;
        return async (name, _, ct) =>
        {
            if (string.IsNullOrWhiteSpace(name))
                return (ThaiGameTranslator.Core.Services.ScreenReader.SpeakerGender.Unknown, "no_name");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var resp = await api.ResolveCharacterGenderAsync(new ThaiGameTranslator.Api.Models.CharacterGenderRequest(
                name, null, "image/png"),
                ct, TimeSpan.FromSeconds(6)).ConfigureAwait(false);
            // Failures come back as Unknown with a source tag rather than throwing, so the reader
            // can keep speaking.
            if (resp is null || !resp.Ok)
                return (ThaiGameTranslator.Core.Services.ScreenReader.SpeakerGender.Unknown, "backend_error");
            log.Info($"{Log}[avatar] backend name=\"{name}\" → gender={resp.Gender} source={resp.Source} " +
                     $"ms={sw.ElapsedMilliseconds} credits={resp.CreditsCharged:F3}");
            // The match ignores case. Any value other than male or female, null included, maps to
            // Unknown.
            var gender = resp.Gender?.ToLowerInvariant() switch
            {
                "male" => ThaiGameTranslator.Core.Services.ScreenReader.SpeakerGender.Male,
                "female" => ThaiGameTranslator.Core.Services.ScreenReader.SpeakerGender.Female,
                _ => ThaiGameTranslator.Core.Services.ScreenReader.SpeakerGender.Unknown,
            };
            return (gender, resp.Source ?? "backend");
        };
    }

    /// <summary>
    /// Asks the user for a speaker's gender, placing the prompt near the watched region.
    /// </summary>
    private Task<ThaiGameTranslator.Core.Services.ScreenReader.SpeakerGender> AskGenderAsync(
        string name, string portraitPng, CancellationToken ct)
    {
        // The watch rect is copied into a new Rect so the prompt can sit near it. Without an
        // active watch, near stays null.
        Rect? near = _controller?.WatchRect is { } r ? new Rect(r.X, r.Y, r.Width, r.Height) : null;
        // The prompt is a UI window, so it is created on the UI thread even when the caller is
        // not.
        return Dispatcher.UIThread.InvokeAsync<ThaiGameTranslator.Core.Services.ScreenReader.SpeakerGender>(() =>
            ThaiGameTranslator.Mac.Views.ScreenReader.ScreenReaderGenderPrompt.AskAsync(name, portraitPng, near, LogInfo, ct));
    }

    /// <summary>
    /// Harness-only: <c>TGT_QA_ALLOW_OVERLAY_CAPTURE=1</c> lets the overlay windows be captured.
    /// Product default never sets it (frame windows stay capture-excluded).
    /// </summary>
    private static bool OverlayCaptureAllowedForQa =>
        System.Environment.GetEnvironmentVariable("TGT_QA_ALLOW_OVERLAY_CAPTURE") == "1";

    private Views.Overlay.FrameOutlineWindow FrameWindow()
    {
        // Lazily created once and reused. Every show and hide goes through this single instance.
        if (_frame is not null) return _frame;
        // KeepAlive keeps the window object around while hidden so it can be shown again. Dispose
        // clears it before Close so the window really closes.
        _frame = new Views.Overlay.FrameOutlineWindow(LogInfo) { KeepAlive = true }; // hide-mode alive
        if (OverlayCaptureAllowedForQa)
            _frame.OverlayStyle = _frame.OverlayStyle with { ExcludeFromCapture = false };
        return _frame;
    }

    private Views.ScreenReader.ScreenReaderFrameToolbar Toolbar()
    {
        if (_toolbar is not null) return _toolbar;
        _toolbar = new Views.ScreenReader.ScreenReaderFrameToolbar(LogInfo)
        {
            CloseClicked = StopWatch,
            HideClicked = ToggleFrameCollapsed,
            ToggleTranslateClicked = ToggleTranslate,
            PickRegionClicked = () =>
            {
                // The task is not awaited. RepickAsync catches and logs its own exceptions, so the
                // click handler returns at once. A pid of 0 means no game window was frontmost at
                // the click.
                RepickAsync(_toolbar?.LastClickFrontPid ?? 0); // เลิกดูจุดนี้ → เลือกช่องใหม่
                return;
            },
        };
        if (OverlayCaptureAllowedForQa)
            _toolbar.OverlayStyle = _toolbar.OverlayStyle with { ExcludeFromCapture = false };
        return _toolbar;
    }

    private void ShowFrame(Rect rect)
    {
        // Hidden mode only suppresses the overlay. The watch rect is still tracked, and
        // SetFrameVisible(true) redraws it later from the controller.
        if (!_frameVisibility.Visible) return; // กดซ่อนแล้ว = watch ยังรัน แต่กรอบไม่ขึ้น
        try
        {
            var win = FrameWindow();
            win.ShowAt(rect);
            win.SetPhase(Views.Overlay.FramePhase.Done, "กำลังอ่านกรอบนี้");
            Toolbar().ShowAt(rect, _ctx.Host.Settings.ScreenReaderTranslate);
        }
        catch (Exception ex) { LogInfo($"{Log}[watch] frame show FAILED: {ex.Message}"); }
    }

    private void HideFrame()
    {
        // Each hide is guarded on its own, so a failure in the frame still lets the toolbar hide,
        // and the reverse.
        try { _frame?.HideFrame(); } catch { }
        try { _toolbar?.HideOverlay(); } catch { }
    }

    /// <summary>
    /// Toggles the frame preference (<see cref="_frameVisibility"/>): with a running watch the
    /// frame and toolbar are shown/hidden in place right away; the watch keeps running either way.
    /// </summary>
    private void SetFrameVisible(bool visible)
    {
        // OFF = host hidden in place, watch KEEPS running.
        if (visible) _frameVisibility.Show(); else _frameVisibility.Hide();
        if (visible)
        {
            if (_controller?.WatchRect is { } r)
                ShowFrame(new Rect(r.X, r.Y, r.Width, r.Height));
        }
        else
        {
            HideFrame();
        }

        LogInfo($"{Log} frames_visible={_frameVisibility.Visible} " +
                $"(preference show_frame={_ctx.Host.Settings.ScreenReaderShowFrame} is seed-only; watch keeps running)");
    }

    /// <summary>
    /// The toolbar's hide button: collapses the frame+toolbar or shows them again
    /// (the watch keeps running).
    /// </summary>
    private void ToggleFrameCollapsed() => SetFrameVisible(_frame?.IsVisible != true);

    /// <summary>
    /// The toolbar's translate button: flips the translate setting, saves it, and mirrors it to the
    /// controller, the toolbar and the panel checkbox (<c>_filling</c> guard → no echo).
    /// </summary>
    private void ToggleTranslate()
    {
        var s = _ctx.Host.Settings;
        s.ScreenReaderTranslate = !s.ScreenReaderTranslate;
        _ctx.Host.SaveSettings();
        // The setting is saved before it is pushed to the controller and the UI, so the stored
        // value is the one source each of them copies.
        Controller().TranslateEnabled = s.ScreenReaderTranslate;
        _toolbar?.SetTranslateState(s.ScreenReaderTranslate);
        // The _filling guard keeps the checkbox change handler from toggling the setting a second
        // time while the panel is synced to the new value.
        _filling = true;
        try
        {
            TranslateCheck.IsChecked = s.ScreenReaderTranslate;
            TargetLangCombo.IsEnabled = s.ScreenReaderTranslate;
        }
        finally { _filling = false; }
        LogInfo($"{Log} translate={s.ScreenReaderTranslate} (frame toolbar)");
    }

    // ── "เลือกช่องอ่านใหม่" ที่ติดกรอบ ─────
    /// <summary>
    /// Re-pick the reading region: stop the watch, hide toolbar+frame, give focus back to the game
    /// window (when one was frontmost), then run the picker.
    /// </summary>
    internal async Task RepickAsync(int frontPid)
    {
        try
        {
            // The watch stops before anything else, so no capture runs while the region is being
            // replaced.
            _controller?.StopRegionWatch();
            HideFrame(); // from here on nothing of the reader appears in the pick
            var repickOnGame = frontPid > 0;
            if (repickOnGame)
            {
                // Injectable for the headless test (no real frontmost app there).
                if (ActivatePidForTest is { } activatePid)
                    activatePid(frontPid);
                else
                    ThaiGameTranslator.Mac.Views.ScreenReader.ScreenReaderFrameToolbar.ActivatePid(frontPid, LogInfo);
                var frontmost = FrontmostPidForTest
                    ?? ThaiGameTranslator.Mac.Views.ScreenReader.ScreenReaderFrameToolbar.FrontmostPid;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 30 ms for up to 600 ms until the game pid is frontmost again, so the
                // picker opens over the game. After the timeout it goes on anyway, and the log
                // records which pid ended up in front.
                while (frontmost() != frontPid && sw.ElapsedMilliseconds < 600)
                    await Task.Delay(30).ConfigureAwait(true);
                LogInfo($"{Log}[watch] repick: focus back to pid={frontPid} before the picker " +
                        $"(front={frontmost()} after {sw.ElapsedMilliseconds} ms); main window left as is");
            }
            else
            {
                // With no game pid there is no focus to wait for. The short delay gives the hidden
                // frame and toolbar time to leave the screen before the picker captures.
                await Task.Delay(120).ConfigureAwait(true);
            }

            // Set only for the duration of the pick and reset in the finally, so a failed or
            // cancelled pick cannot leave the flag on for later picks.
            _repickLeavesMainWindow = repickOnGame;
            try
            {
                await PickUnderCursorAsync().ConfigureAwait(true);
            }
            finally
            {
                _repickLeavesMainWindow = false;
            }
        }
        catch (Exception ex)
        {
            LogInfo($"{Log}[watch] repick FAILED: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void DebugCapture_Click(object? sender, RoutedEventArgs e) => _ = RunDebugCaptureAsync();

    /// <summary>
    /// ประโยคตัวอย่าง = กล่องข้อความ (พิมพ์/วาง/กดจากตัวอย่าง → แปล+พร้อมพูด).
    /// </summary>
    private void Sample_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Content: string sample }) return;
        SourceText.Text = sample;
        SourceText.Focus();
        SourceText.CaretIndex = sample.Length; // เคอร์เซอร์ท้ายประโยค
    }

    /// <summary>
    /// พิมพ์ → debounce 800 มิลลิวินาที → preview แปล.
    /// </summary>
    private void SourceText_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_ctx is null) return; // ก่อน init เสร็จ
        // Each keystroke cancels the preview still in flight and restarts the 800 ms timer. Only
        // the last pause in typing triggers a translation.
        try { _previewCts?.Cancel(); } catch { } // พิมพ์ใหม่ = ยกเลิกรอบเก่า
        _previewDebounce ??= CreateDebounce();
        _previewDebounce.Stop();
        _previewDebounce.Start();
    }

    private DispatcherTimer CreateDebounce()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PreviewDebounceMs) };
        t.Tick += async (_, _) =>
        {
            // The timer is stopped first so it fires once per pause. Otherwise it would repeat
            // every 800 ms.
            t.Stop();
            // The async tick is an event handler, so exceptions are caught here. An uncaught one
            // would reach the dispatcher.
            try { await UpdatePreviewAsync().ConfigureAwait(true); }
            catch (Exception ex) { LogInfo($"{Log}[preview-translate] tick failed: {ex.GetType().Name}: {ex.Message}"); }
        };
        return t;
    }

    /// <summary>«แปลใหม่» — แปลซ้ำทันทีโดยไม่รอ debounce; กล่องว่าง = ล้างผลและแจ้งสถานะ.</summary>
    private async Task RetranslatePreviewAsync()
    {
        if (string.IsNullOrWhiteSpace(SourceText.Text))
        {
            SetPreviewResult(string.Empty);
            _ctx.Shell.SetStatus(EmptyPreviewHint);
            return;
        }
        await UpdatePreviewAsync().ConfigureAwait(true);
    }

    /// <summary>Raw result text (test seam: never reads back the zero-width break-inserted display).</summary>
    internal string PreviewResultRaw => _previewResultRaw;

    /// <summary>
    /// Preview result writes go through this single routing point so the display gets the
    /// zero-width break opportunities.
    /// </summary>
    internal void SetPreviewResult(string text)
    {
        // Null is stored as empty. The raw text is kept apart from the display copy, which gains
        // the zero-width break opportunities.
        _previewResultRaw = text ?? string.Empty;
        ResultText.Text = ThaiGameTranslator.Mac.Services.Overlay.ThaiTextBreaks
            .InsertBreakOpportunities(_previewResultRaw);
    }

    /// <summary>
    /// QA hook: <c>TGT_SR_QA_REGION=x,y,w,h</c> selects this mode and starts watching that region
    /// 2 seconds after startup.
    /// </summary>
    private void TryApplyQaStartup()
    {
        var raw = Environment.GetEnvironmentVariable("TGT_SR_QA_REGION");
        if (string.IsNullOrWhiteSpace(raw)) return;
        if (!TryParseRect(raw, out var rect))
        {
            LogInfo($"{Log}[qa] bad TGT_SR_QA_REGION=\"{raw}\" (want x,y,w,h)");
            return;
        }
        // Runs once, 2 s later, so the shell has time to finish starting up before the mode is
        // selected and the watch begins.
        DispatcherTimer.RunOnce(() =>
        {
            try
            {
                _ctx.Shell.SelectMode(ModeTag);
                StartWatch(rect);
                LogInfo($"{Log}[qa] startup hook applied rect={raw}");
            }
            catch (Exception ex) { LogInfo($"{Log}[qa] startup hook FAILED: {ex.Message}"); }
        }, TimeSpan.FromSeconds(2));
    }

    internal static bool TryParseRect(string raw, out Rect rect)
    {
        rect = default;
        var parts = raw.Split(',');
        if (parts.Length != 4) return false;
        var values = new double[4];
        for (var i = 0; i < 4; i++)
        {
            // The invariant culture makes "." the decimal separator, so the value parses the same
            // under any system locale.
            if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                return false;
        }
        // Width and height must each be at least 8. For example "10,20,100,5" is rejected.
        // Negative x and y are accepted.
        if (values[2] < 8 || values[3] < 8) return false;
        rect = new Rect(values[0], values[1], values[2], values[3]);
        return true;
    }

    public void Dispose()
    {
        // Each step is guarded on its own, so one failing disposal does not keep the later windows
        // from closing.
        try { _controller?.Dispose(); } catch { }
        try { _previewCts?.Cancel(); } catch { }
        try
        {
            if (_frame is not null)
            {
                _frame.KeepAlive = false;
                _frame.Close();
            }
        }
        catch { }
        try
        {
            if (_toolbar is not null)
            {
                _toolbar.KeepAlive = false;
                _toolbar.Close();
            }
        }
        catch { }
    }

    internal void TestLogLine(string line) => LogInfo(line);
}
