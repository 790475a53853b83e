using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;
using Thickness = Avalonia.Thickness;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// Capture Text mode view — the Mac port of the Windows main window's left control column
/// (browser → app → region → Start/Stop → style → font + size) plus its preview and a
/// frame-loop status line — all inside this module's content area.
public sealed partial class CaptureModeView : UserControl, IModeView, IDisposable, IModeRunState
{
    /// Windows ModeCombo_SelectionChanged: preset-only modes stay picker-visible via the PICKER
    /// KNOB while the five hardware modes keep their behavior. Ports the full
    /// CaptureMethodCombo_SelectionChanged hardware branch minus the BACKEND switch.
    private void Mode_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) { return; }

        var mode = SelectedMode;
        var profile = TranslationModeMap.For(mode);
        var settings = _ctx.Host.Settings;
        settings.HasManuallySelectedGameMode = true;
        Log($"[mac-capture] [game-mode] selected={GameTranslationModeMap.From(mode)} source=user translationMode={profile.Id}");
        // Selecting any non-Hook Text translation mode ends a live Hook session.
        if (mode != TranslationMode.HookText)
            _ctx.Get<IHookTextSession>()?.End("mode_change");

        // PICKER KNOB ONLY: game modes stay translation_mode=0/OCR-family for billing even
        // though the label says Game.
        if (mode is TranslationMode.GameFilePatch or TranslationMode.HookText)
        {
            _selectedGameMode = mode;
            _prefs.LastManualGameMode = mode;
            UpdateModeHint(mode);
            _ctx.Host.SaveSettings();
            Log($"[mac-capture] [translation-mode] selected={profile.Id} (game-only mode, OCR pipeline untouched; " +
                $"card bills {TranslationModeMap.For(_captureMode).Id})");
            return;
        }

        // Picking a capture mode clears any remembered game mode, so the game-mode and
        // capture-mode selections never both hold.
        _selectedGameMode = null;
        _prefs.LastManualGameMode = null;

        _captureMode = mode;
        settings.TranslationMode = mode;

        // Windows derives OcrPerformanceMode FROM the capture method: the fast modes map to Fast,
        // every other mode to Accurate. The preset values (interval / scale / cloud vision + budget)
        // apply wholesale on every selection.
        var perf = mode switch
        {
            TranslationMode.Fast or TranslationMode.CloudFast => OcrPerformanceMode.Fast,
            _ => OcrPerformanceMode.Accurate,
        };
        // The preset is applied as a whole on every capture-mode pick. Any manual interval, scale
        // or cloud-vision tuning is overwritten.
        settings.OcrPerformanceMode = perf;
        var preset = OcrPerformanceModeMap.For(perf);
        settings.CaptureIntervalMs = preset.CaptureIntervalMs;
        settings.Debug.OcrScale = preset.OcrScale;
        settings.CloudVisionMode = preset.CloudVisionMode;
        settings.CloudCallLimitPerCycle = preset.CloudCallLimitPerCycle;

        UpdateModeHint(mode);
        // _advancedLoading is raised while the combo is set in code. The combo's change handler
        // then cannot treat this as a user edit, and the try/finally lowers the flag even if the
        // assignment throws.
        _advancedLoading = true;
        try { CloudVisionModeCombo.SelectedItem = settings.CloudVisionMode.ToString(); }
        finally { _advancedLoading = false; }
        _ctx.Host.SaveSettings();

        Log($"[mac-capture] [mode-select] selectedModeId={profile.Id}");
        Log($"[mac-capture] [translation-mode] selected={profile.Id} cost={profile.Cost}credits charCap={profile.CharCap} " +
            $"cloud={profile.UsesCloudOcr} refine={profile.UsesAiRefine} derivedOcrPerf={perf} interval={settings.CaptureIntervalMs}ms " +
            $"cloudVision={settings.CloudVisionMode} cloudLimit={settings.CloudCallLimitPerCycle} backend={MacAppHost.BackendModeFor(mode)}");
        SchedulePreviewNow();
    }

    private void UpdateModeHint(TranslationMode mode)
    {
        var text = TranslationModeMap.For(mode).HintTextThai;
        var inlines = new Avalonia.Controls.Documents.InlineCollection();
        var last = 0;

        // Each price match is shown in bold, green when the "free" group matched and red
        // otherwise. The text between and after matches is kept as plain runs.
        foreach (Match match in PriceLineClassifier.Price.Matches(text))
        {
            if (match.Index > last)
                inlines.Add(new Avalonia.Controls.Documents.Run(text[last..match.Index]));

            inlines.Add(new Avalonia.Controls.Documents.Run(match.Value)
            {
                Foreground = new SolidColorBrush(match.Groups["free"].Success
                    ? Color.FromRgb(76, 217, 100)
                    : Color.FromRgb(255, 82, 82)),
                FontWeight = FontWeight.Bold,
            });

            // last always points past the latest match, so no character is emitted twice or
            // dropped.
            last = match.Index + match.Length;
        }

        if (last < text.Length)
            inlines.Add(new Avalonia.Controls.Documents.Run(text[last..]));

        ModeHintText.Inlines = inlines;
    }

    /// Load + preselect + apply. _initialized is held off during the preselect so the initial
    /// SelectedItem assignment can't re-save over itself.
    private async void LoadFontsAsync()
    {
        var fonts = await Task.Run(() => MacCaptureFonts.LoadThaiCapable(Log));
        _fonts = fonts;
        var selected = MacCaptureFonts.Resolve(_ctx.Host.Settings.FontFamily, fonts);
        // _initialized is held false while ItemsSource and SelectedItem are set. This stops
        // Font_Changed from saving the font it is loading, and the previous value is restored
        // afterwards.
        var wasInitialized = _initialized;
        _initialized = false;
        FontCombo.ItemsSource = fonts;
        FontCombo.SelectedItem = selected;
        _initialized = wasInitialized;
        ApplyPreviewFont();
        // If the saved family has no Thai-capable match, the resolved face replaces it and is
        // persisted. The substitution then happens only once.
        if (!string.Equals(selected, _ctx.Host.Settings.FontFamily, StringComparison.Ordinal))
        {
            Log($"[mac-capture] font \"{_ctx.Host.Settings.FontFamily}\" → \"{selected}\" (macOS Thai face)");
            _ctx.Host.Settings.FontFamily = selected;
            _ctx.Host.SaveSettings();
        }
    }

    private string SelectedFont => FontCombo.SelectedItem as string ?? "Thonburi";

    private void Font_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // The preview is updated even before init, so the loaded font shows at once. Persisting
        // waits until init is done.
        ApplyPreviewFont();
        if (!_initialized) { return; }
        _ctx.Host.Settings.FontFamily = SelectedFont;
        _ctx.Host.SaveSettings();
    }

    private void ApplyPreviewFont()
    {
        // A family name that FontFamily rejects leaves the current preview font in place. The size
        // and line height below are still applied.
        try { var family = new FontFamily(SelectedFont); ResultText.FontFamily = family; FontSampleText.FontFamily = family; }
        catch { /* keep the XAML default font */ }
        ResultText.FontSize = _fontSize;
        // The line height is 1.36 times the font size. For example, a size of 20 gives a line
        // height of 27.2.
        ResultText.LineHeight = _fontSize * 1.36;
    }

    /// Port of AppShell.LoadCurrentFontSizeAndFrame slice: size preselected + pushed
    /// to the preview, status line from any saved frame.
    private void LoadFontSizeAndFrame()
    {
        // A saved size outside MinFontSize..MaxFontSize is clamped here. The clamped value is not
        // written back until the user changes the size.
        _fontSize = Math.Clamp(_ctx.Host.Settings.FontSize, MinFontSize, MaxFontSize);
        FontSizeText.Text = _fontSize.ToString();
        ApplyPreviewFont();
        var frame = _ctx.Host.Settings.FixedFrame;
        // The frame status is shown only for an enabled frame with a positive size. Otherwise the
        // status line stays hidden.
        if (frame != null && frame.IsEnabled && frame.Width > 0 && frame.Height > 0)
        {
            SetFrameStatus($"กรอบที่บันทึกไว้: ({frame.X},{frame.Y}) {frame.Width}×{frame.Height}");
        }
    }

    private void FontSizeMinus_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ChangeFontSize(-2);
    private void FontSizePlus_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ChangeFontSize(+2);

    /// Port of Font_D_New_Click/Font_A_New_Click: ±2px, clamp 10..96, push to
    /// the preview now, persist.
    private void ChangeFontSize(int delta)
    {
        // Each click moves the size by ±2 and clamps it. At the maximum, a plus click keeps the
        // value the same but still saves it.
        _fontSize = Math.Clamp(_fontSize + delta, MinFontSize, MaxFontSize);
        FontSizeText.Text = _fontSize.ToString();
        ApplyPreviewFont();
        _ctx.Host.Settings.FontSize = _fontSize;
        _ctx.Host.SaveSettings();
    }

    private void SetFrameStatus(string text)
    {
        FrameStatusText.Text = text ?? string.Empty;
        FrameStatusText.IsVisible = !string.IsNullOrEmpty(text);
    }

    /// Port of MainWindow.UpdateLanguageStatusLine — always shown:
    /// setting "Auto" → "OCR: Auto language"; otherwise the Apple Vision language is appended.
    private void UpdateOcrLanguageLine()
    {
        var kept = _run.Language.Label;
        OcrLanguageText.Text = kept == "Auto"
            ? "OCR: Auto language"
            : "OCR: Auto language (Apple Vision: " + kept + ")";
    }

    /// <summary>
    /// Most members are passed as getters, so the run sees style, font, size and mode changes
    /// mid-run. SelectedTargetLang is passed as it stands.
    /// </summary>
    private CaptureRunSettings RunSettings => new(
        () => SelectedStyle,
        SelectedTargetLang,
        () => SelectedFont,
        () => _fontSize,
        () => _captureMode, // re-reads the CURRENT setting per cycle
        () => _prefs.TranslateCopiedText,
        () => _prefs.ReadAppText);

    private void UpdateButtons()
    {
        if (_ctx == null) { return; }
        var running = _run.IsRunning;
        // Start stays disabled while a capture run, a pending start or a voice session is live.
        // Stop is enabled by any live session of any kind.
        StartButton.IsEnabled = !running && !_starting && !VoiceSessionRunning();
        StopButton.IsEnabled = running || VoiceSessionRunning() || (_ctx.Get<IHookTextSession>()?.IsRunning ?? false)
            || PageTranslationRunning();
        TargetCombo.IsEnabled = !running && !_starting;
        RefreshButton.IsEnabled = !running && !_starting;
        BrowseGameButton.IsEnabled = !running;
        CropRegionButton.IsEnabled = !running && !_starting;
        if (_ctx.Get<IBrowserBridge>() is MacBrowserBridgeService bridge) { ExtensionChipView.RenderForTest(bridge.ResolveUiState()); }
        UpdateOcrLanguageLine();
    }

    private void ExtensionChip_Action(ExtensionChipAction action) => _ = _ctx.Shell.RunCommandAsync(
        action == ExtensionChipAction.Install ? "integrations.extension-install" : "integrations.extension-reconnect");

    // --------------------------------------------------------------- wiring

    private void Start_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _ = StartAsync(false, false);

    private void Stop_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _ = StopAllAsync("user_stop");

    /// Windows StopButton_Click: any live session — either the window-capture pipeline OR a
    /// root voice session — stops; if neither is running, nothing is stopped.
    internal async Task StopAllAsync(string reason)
    {
        // A root voice session is live — stop it FIRST, leaving the capture run untouched
        // whether or not the capture pipeline is also running.
        if (VoiceSessionRunning())
        {
            Log($"[mac-capture] StopButton: voice session running → voice.stop first (capture run={_run.IsRunning} left as is, Windows order)");
            await _ctx.Shell.RunCommandAsync("voice.stop");
            UpdateButtons();
            return;
        }

        // Hook Text stops through its own command. This runs BEFORE the capture controller
        // stop so a hook session tears down regardless of whether a capture run is also live;
        // the controller stop below is harmless when none is.
        var hook = _ctx.Get<IHookTextSession>();
        if (hook != null && hook.IsRunning)
        {
            Log("[mac-capture] StopButton: Hook Text running → integrations.hook-text-stop");
            await _ctx.Shell.RunCommandAsync("integrations.hook-text-stop");
        }

        // DOM (extension) page translation has no capture controller to stop above, so it gets
        // an explicit stop. Only when no capture is running.
        if (!_run.IsRunning && PageTranslationRunning())
            await StopPageTranslationAsync("user_stop_desktop");

        // No-op when nothing is running.
        StopRun(reason);
        UpdateButtons();
    }

    /// An extension-owned DOM translation can still be alive after OCR capture is idle/not running.
    private bool PageTranslationRunning()
        => _ctx.Get<IBrowserBridge>() is { HasActivePageTranslation: true };

    private async Task StopPageTranslationAsync(string reason)
    {
        var bridge = _ctx.Get<IBrowserBridge>();
        if (bridge == null) { return; }
        Log("[mac-capture] StopButton: DOM page translation running → stop reason=" + reason);
        if (await bridge.StopPageTranslationAsync(reason))
        {
            _ctx.Shell.SetStatus("หยุดแปลแล้ว — พร้อมแปลต่อ");
        }
        UpdateButtons();
    }

    private void WatchBrowserBridge()
    {
        var bridge = _ctx.Get<IBrowserBridge>();
        // Watching the same bridge again is a no-op. A replaced bridge is unsubscribed first, so
        // UpdateButtons is never hooked twice.
        if (bridge == null || ReferenceEquals(bridge, _watchedBridge)) { return; }
        if (_watchedBridge != null) { _watchedBridge.StateChanged -= UpdateButtons; }
        _watchedBridge = bridge;
        bridge.StateChanged += UpdateButtons;
        UpdateButtons();
    }

    /// Capture run OR voice session alive. Primary signal: the root's IVoiceSessionState;
    /// the voice view's StopButton is the fallback.
    private bool VoiceSessionRunning()
    {
        var state = _ctx.Get<IVoiceSessionState>();
        // A registered IVoiceSessionState is authoritative. The voice view's Stop button is
        // consulted only when none is registered.
        if (state != null) { return state.IsRunning; }
        var btn = VoiceStopButton();
        return btn != null && btn.IsEnabled;
    }

    private Avalonia.Controls.Button? VoiceStopButton()
    {
        if (_ctx.Owner is not MainWindow window) { return null; }
        foreach (var view in window.Views)
        {
            if (view is VoiceModeView voice)
            {
                var btn = voice.FindControl<Avalonia.Controls.Button>("StopButton");
                // The missing-button warning is logged once per view to avoid repeated log lines.
                if (btn == null && !_loggedNoVoiceStop)
                {
                    _loggedNoVoiceStop = true;
                    Log("[mac-capture] StopButton: voice view has no \"StopButton\" and no IVoiceSessionState is registered — หยุด cannot see a running voice session");
                }
                return btn;
            }
        }
        return null;
    }

    private void WatchVoiceSession()
    {
        var state = _ctx.Get<IVoiceSessionState>();
        if (state != null)
        {
            if (ReferenceEquals(state, _watchedVoiceState)) { return; }
            _watchedVoiceState = state;
            state.Changed += UpdateButtons;
            UpdateButtons();
            return;
        }

        // The button fallback subscribes only once. The lambda is never removed.
        if (_watchingVoiceButton) { return; }
        var btn = VoiceStopButton();
        if (btn == null) { return; }
        _watchingVoiceButton = true;
        btn.PropertyChanged += (_, e) =>
        {
            if (e.Property == InputElement.IsEnabledProperty) { UpdateButtons(); }
        };
    }

    private void WatchHookSession()
    {
        var hook = _ctx.Get<IHookTextSession>();
        if (hook == null || ReferenceEquals(hook, _watchedHook)) { return; }
        _watchedHook = hook;
        hook.Changed += UpdateButtons;
        UpdateButtons();
    }

    /// Windows StopRun. Reached from the stop button and the global stop hotkey.
    private void StopRun(string reason, bool restoreMainWindow = true)
    {
        // StopRun does nothing unless a capture run is live, so callers may invoke it
        // unconditionally.
        if (!_run.IsRunning) { return; }

        Log("[mac-capture] [run-mode] user_stop_requested action=request_graceful_stop reason=" + reason);
        var stopOverride = StopRunOverrideForTest;
        // A test override replaces the real stop. Neither the status text nor _run.Stop runs then.
        if (stopOverride != null)
        {
            stopOverride(reason);
            return;
        }
        _ctx.Shell.SetStatus("Stopping...");
        _run.Stop(reason, restoreMainWindow: restoreMainWindow);
        _ctx.Shell.SetStatus("Stopped — Ready");
    }

    private async Task StartGameModeAsync(CaptureTarget game, TranslationMode gameMode)
    {
        CaptureTarget resolved = game;
        var where = resolved.BrowsedPath ?? resolved.DisplayName;

        if (gameMode == TranslationMode.HookText)
        {
            // Hook Text never enters the OCR region pipeline. With a resolved game path it starts
            // straight from the card; a failed card start falls back to the game integration window.
            var gamePath = CardGamePath(resolved);
            // Hook Text starts from the card only with a resolved path and an integration context.
            // A failure there is logged and falls through to the integration window, not OCR.
            if (gamePath != null && MacIntegrations.Context != null)
            {
                Log($"[mac-capture] [game-mode] start route=hook_text action=start_hook_text game=\"{where}\" path=\"{gamePath}\"");
                try
                {
                    await MacIntegrations.StartHookTextFromCardAsync(_ctx, gamePath);
                    return;
                }
                catch (Exception ex) { Log($"[mac-capture] [game-mode] hook text start failed {ex.GetType().Name}: {ex.Message}"); }
            }
            else if (HasCommand("integrations.hook-text-start"))
            {
                Log($"[mac-capture] [game-mode] start route=hook_text action=start_hook_text game=\"{where}\"");
                // If the hook-text command reports failure, the game integration window is opened
                // instead.
                if (await _ctx.Shell.RunCommandAsync("integrations.hook-text-start")) { return; }
            }
        }

        Log($"[mac-capture] [game-mode] start route={TranslationModeMap.For(gameMode).Id} open=game_integration_window game=\"{where}\"");
        if (!await _ctx.Shell.RunCommandAsync("integrations.game-modes"))
            _ctx.Shell.SetStatus("เปิดโหมดแปลเกมไม่ได้ — ลองกด Browse เลือกเกมอีกครั้ง");
    }

    private bool HasCommand(string id) => _ctx.Shell.Commands.Any(c => c.Item1 == id);

    /// Windows GetCurrentGameModeProfilePath.
    internal static string? CardGamePath(CaptureTarget target)
    {
        // A browsed path always wins. Otherwise only a live window with a positive pid can yield a
        // bundle.
        if (!string.IsNullOrWhiteSpace(target.BrowsedPath)) { return target.BrowsedPath; }
        if (target.Kind != CaptureTargetKind.Window || target.Pid <= 0) { return null; }
        return GameBundleFor(target, MacCaptureNative.AppPaths(target.Pid));
    }

    /// Windows StartGameModeCompletion BROWSED branch: a HARD gate — the
    /// snapshot must match a CURRENTLY RUNNING bundle, never a non-running title, and
    /// never just start the list's first row.
    private async Task StartBrowsedAsync(CaptureTarget browsed, bool forceNewRegion)
    {
        // An empty bundle path cannot equal a real bundle. Its prefix becomes "/", though, so any
        // absolute executable path would match the prefix test.
        var bundle = browsed.BrowsedPath ?? string.Empty;
        await ReloadTargetsAsync("browse_start");
        // This picks only a running window whose app bundle equals the browsed path, or whose
        // executable lies inside it. The trailing '/' is trimmed and then re-added, so
        // "/A/Game.app" never matches "/A/Game.app2/x". If nothing matches, the start is refused
        // instead of taking the first row.
        var running = _targets.FirstOrDefault(t =>
        {
            if (t.Kind != CaptureTargetKind.Window) { return false; }
            var (executable, appBundle) = MacCaptureNative.AppPaths(t.Pid);
            return string.Equals(appBundle, bundle, StringComparison.Ordinal)
                || executable != null && executable.StartsWith(bundle.TrimEnd('/') + "/", StringComparison.Ordinal);
        });
        if (running == null)
        {
            TargetCombo.SelectedItem = browsed;
            _ctx.Shell.SetStatus("เกมที่เลือกยังไม่ได้เปิดอยู่ — เปิดเกมก่อน แล้วกดเริ่มแปลอีกครั้ง (หรือเลือก [อัตโนมัติ] หน้าจอที่กำลังใช้งาน)");
            return;
        }
        TargetCombo.SelectedItem = running;
        await StartWindowAsync(running, forceNewRegion);
    }

    /// Shared start body for the normal path and the Browse route (everything Windows'
    /// StartCaptureAsync does after SelectedListItem resolution).
    private async Task StartWindowAsync(CaptureTarget target, bool forceNewRegion)
    {
        var initial = MacCaptureNative.ReadWindow(target.WindowId);
        // A target window that has vanished aborts the start and refreshes the target list, so the
        // stale entry goes away.
        if (!initial.Exists) { _ctx.Shell.SetStatus("เป้าหมายหายไป — หยุด (" + target.DisplayName + ")"); await ReloadTargetsAsync("target_gone"); return; }

        // A supported BROWSER tab can be translated WITHOUT any native screenshot/region/OCR:
        // direct active_tab DOM capture. Falls through to the native pipeline whenever the
        // extension refuses it.
        if (target.IsBrowser)
        {
            var bridge = _ctx.Get<IBrowserBridge>();
            if (bridge != null && target.Window is { } webBrowser)
            {
                _ctx.Shell.SetStatus("กำลังส่งหน้าเว็บให้ Extension แปล...");
                // CancellationToken.None means this start cannot be aborted from here. The call
                // returns only when the bridge either takes the tab or refuses it.
                if (await bridge.TryTranslateTabAsync(webBrowser, CancellationToken.None))
                {
                    Log($"[mac-capture] BrowserStartRouter: route=extension_dom window={target.WindowId}");
                    _ctx.Shell.SetStatus("Extension กำลังแปลหน้าเว็บ (DOM) — กดหยุดเพื่อหยุดแปล");
                    UpdateButtons();
                    return;
                }
                // A false result has two meanings: the extension refused, or the user cancelled
                // its prompt. Only a refusal may fall through to OCR. A cancelled start returns
                // here so the user's choice to stop is honoured.
                if (bridge.LastStartCancelled)
                {
                    Log("[mac-capture] BrowserStartRouter: start cancelled (extension prompt ยกเลิก / DomOnly without a page) — no OCR fallback");
                    _ctx.Shell.SetStatus("ยกเลิกการเริ่มแปล");
                    return;
                }
                Log("[mac-capture] BrowserStartRouter: extension refused — falling back to OCR");
            }
        }

        var state = await BringOnScreenAsync(target, initial);
        // A window that cannot be brought on screen aborts the start, since the region and the
        // capture would have nothing to read.
        if (!state.OnScreen) { _ctx.Shell.SetStatus("หน้าต่างเป้าหมายยังไม่แสดงบนจอ — เปิดหน้าต่างนั้นก่อน แล้วกดเริ่มแปลอีกครั้ง"); return; }

        // A saved frame skips the selector only when the crop is pinned or a hotkey
        // retranslate asked to reuse it.
        Rect bounds;
        var frameSettings = _ctx.Host.Settings.FixedFrame;
        if ((_cropPinned || _reuseWindowRegionOnce) && !forceNewRegion && frameSettings is { IsEnabled: true, Width: > 0, Height: > 0 })
        {
            bounds = new Rect(frameSettings.X, frameSettings.Y, frameSettings.Width, frameSettings.Height);
            // The saved frame is reused only when the crop is pinned or a one-shot reuse is set,
            // forceNewRegion is false, and the frame is enabled with a positive width and height.
            // Otherwise the user must drag a new region.
            var skip = _cropPinned ? "crop_pinned" : "hotkey_retranslate";
            Log($"[mac-capture] RegionSelector: skipped reason={skip} rect=({frameSettings.X},{frameSettings.Y} {frameSettings.Width}x{frameSettings.Height})");
            _ctx.Shell.SetStatus(_cropPinned ? "เริ่มแปลจากโซนที่ครอปไว้" : "เริ่มแปลจากกรอบที่เลือก");
        }
        else
        {
            _ctx.Shell.SetStatus("ลากกรอบบริเวณที่ต้องการแปล");
            var picked = await SelectOnWindowAsync(target, state.Bounds);
            if (picked is not { } rect)
            {
                Log("[mac-capture] StartButton: selector cancelled (reason=" + RegionSelectorWindow.LastCancelReason + "); prior rect preserved — refusing to start");
                _ctx.Shell.SetStatus("ยกเลิกการเลือกกรอบ");
                // A cancelled selector never starts a run and leaves the prior saved rect
                // untouched. The main window is restored.
                _run.RestoreMainWindow("selection_cancelled");
                return;
            }
            bounds = rect;
            // A newly dragged region is committed before the run starts.
            CommitPickedRegion(bounds);
            _ctx.Shell.SetStatus("เริ่มแปลจากกรอบที่เลือก");
        }

        // The screen is chosen from the window's bounds, not from the picked region.
        var screen = MacScreens.ScreenFor(state.Bounds);
        var spec = new CaptureRunSpec(target, target.WindowId, bounds, null, screen, false, target.Pid, target.DisplayName);
        _run.Start(spec, RunSettings);
        var styleName = SelectedStyle?.Name ?? "-";
        _ctx.Shell.SetStatus($"Starting • {target.DisplayName} • {styleName} • OCR: Apple Vision");
        Log($"[mac-capture] Start • window='{target.DisplayName}' (pid={target.Pid}, id={target.WindowId}) • style='{styleName}' • ocr=vision " +
            $"• region=({bounds.X:0},{bounds.Y:0} {bounds.Width:0}x{bounds.Height:0})");
    }
}
