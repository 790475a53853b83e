using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThaiGameTranslator.Core;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// Capture Text mode — the port of Windows <c>Views/Modes/CaptureModeView.xaml</c> +
/// <c>ModePages.cs</c>. Everything here is real, not a shell: live window capture of the
/// selected target, native Apple OCR, the local translation cache, the translate/practice
/// provider chain, history export. The one simplification (called out in
/// <c>docs/MAC_VERSION.md</c> and in code) is a <b>Live</b> overlay window instead of
/// Windows' always-on-top transparent one — a plain Avalonia window is not reliably
/// always-on-top relative to a frontmost fullscreen Space on macOS.
/// </summary>
public sealed partial class CaptureModeView : UserControl, IModeView, IDisposable, IModeRunState
{
    /// <summary>
    /// Command-palette entries — the current mode's primary actions. Mirrors the
    /// Windows palette's sub-page-driven entries for this mode.
    /// </summary>
    public IEnumerable<PaletteCommand> PaletteCommands =>
    [
        new PaletteCommand("เริ่มแปล", Title, () => StartAsync()),
        new PaletteCommand("หยุด", Title, () => StopAllAsync("palette")),
        new PaletteCommand("Crop เฉพาะโซน", "ลากกรอบบนหน้าต่างเป้าหมาย แล้วใช้กับเริ่มแปล", CropAsync),
        new PaletteCommand("ล้างกรอบ", "กลับไปลากกรอบทุกครั้งที่เริ่มแปล", () => { ClearFrame(); return Task.CompletedTask; }),
        new PaletteCommand("Refresh รายการหน้าต่าง", "หน้าต่างเกม / แอปที่ต้องการแปล", () => ReloadTargetsAsync("palette")),
        new PaletteCommand("อ่าน Clipboard", "วางข้อความจาก Clipboard ลงช่อง Preview คำแปล", ReadClipboardAsync),
        new PaletteCommand("ล้างประวัติ", "OCR + Translation History",
            () => { ClearHistory(); return Task.CompletedTask; }),
        new PaletteCommand(
            _prefs.TranslateCopiedText ? "ปิด: แปลข้อความที่คัดลอกระหว่างแปล" : "เปิด: แปลข้อความที่คัดลอกระหว่างแปล",
            "Clipboard — เฉพาะข้อความที่คัดลอกจากแอปเป้าหมายขณะกำลังแปล", () => { ToggleCopiedText(); return Task.CompletedTask; }),
        new PaletteCommand(
            _prefs.ReadAppText ? "ปิด: อ่านข้อความของแอป Mac (Accessibility)" : "เปิด: อ่านข้อความของแอป Mac (Accessibility)",
            "ใช้ข้อความจริงของหน้าต่างแก้คำที่ OCR อ่านผิด", () => { ToggleAppText(); return Task.CompletedTask; }),
        .. DebugCaptureAllowed
            ? new[] { new PaletteCommand("Debug Capture", "จับภาพ + OCR + แปล แล้วบันทึกไฟล์ดีบัก (เฉพาะ CEO)", DebugCaptureAsync) }
            : Array.Empty<PaletteCommand>(),
    ];

    /// <summary>
    /// Debug Capture is gated to the CEO / developer role (the palette only
    /// reuses the same gate). A <see cref="TestShowDebugCapture"/>
    /// hook lets a test show it without that role.
    /// </summary>
    internal bool DebugCaptureAllowed =>
        string.Equals(_ctx?.Host.Session.CurrentUser?.Role, "ceo", StringComparison.OrdinalIgnoreCase)
        || TestShowDebugCapture;

    /// <summary>
    /// Palette entry — toggle "แปลข้อความที่คัดลอกระหว่างแปล" and
    /// persist it. Takes effect at the next capture start (it's read right before the per-round
    /// reader is created).
    /// </summary>
    private void ToggleCopiedText()
    {
        // Only the preference changes here; a capture already running keeps the setting it started
        // with.
        _prefs.TranslateCopiedText = !_prefs.TranslateCopiedText;
        _ctx.Shell.SetStatus(_prefs.TranslateCopiedText
            ? "เปิดแล้ว: ข้อความที่คัดลอกจากแอปเป้าหมายระหว่างแปลจะถูกแปล (มีผลกับการแปลครั้งถัดไป)"
            : "ปิดแล้ว: ไม่ใช้ข้อความที่คัดลอกระหว่างแปล (มีผลกับการแปลครั้งถัดไป)");
        Log($"[mac-capture] text-source pref translate_copied_text={_prefs.TranslateCopiedText}");
    }

    /// <summary>
    /// Palette entry — toggle "อ่านข้อความของแอป Mac (Accessibility)".
    /// When on, the capture reader layers the app's own rendered text (via
    /// <c>IAppTextReader</c> over the AX-first <c>IFrontWindowQuery</c>) over the OCR to fix
    /// misreads against a known dictionary. Takes effect at the next capture start (read right
    /// before the per-round reader is built), like the copied-text toggle above.
    /// </summary>
    private void ToggleAppText()
    {
        _prefs.ReadAppText = !_prefs.ReadAppText;
        _ctx.Shell.SetStatus(_prefs.ReadAppText
            ? "เปิดแล้ว: ใช้ข้อความของแอป Mac (Accessibility) แก้คำที่ OCR อ่านผิด"
            : "ปิดแล้ว: ไม่อ่านข้อความของแอป Mac (Accessibility) — ใช้ OCR อย่างเดียว");
        Log($"[mac-capture] text-source pref read_app_text={_prefs.ReadAppText}");
    }

    /// <summary>Live text-source toggle state — the Capture debug panel polls it.</summary>
    internal (bool CopiedText, bool AppText) TextSourcePrefs => (_prefs.TranslateCopiedText, _prefs.ReadAppText);

    /// <summary>
    /// Mode-scoped global keyboard shortcuts, registered into the
    /// shared <c>IShellCommands</c> dispatcher and bound by the app. This mode's one global
    /// binding is also the always-present "restart hotkeys" recovery action; the other commands
    /// just give the palette (and future per-mode bindable hotkeys) a stable id to dispatch to.
    /// </summary>
    private void RegisterCommands()
    {
        _ctx.Shell.RegisterCommand("capture.start", "เริ่มแปล", () => StartAsync());
        _ctx.Shell.RegisterCommand("capture.stop", "หยุด", () => StopAllAsync("command"));
        _ctx.Shell.RegisterCommand("capture.crop", "Crop เฉพาะโซน", CropAsync);
        _ctx.Shell.RegisterCommand("capture.clear-frame", "ล้างกรอบ", () => { ClearFrame(); return Task.CompletedTask; });
        _ctx.Shell.RegisterCommand("capture.refresh", "Refresh รายการหน้าต่าง", () => ReloadTargetsAsync("command"));
        _ctx.Shell.RegisterCommand("capture.read-clipboard", "อ่าน Clipboard", ReadClipboardAsync);
        _ctx.Shell.RegisterCommand("capture.debug-capture", "Debug Capture", DebugCaptureAsync);
        _ctx.Shell.RegisterCommand("capture.toggle-copied-text", "แปลข้อความที่คัดลอกระหว่างแปล (เปิด/ปิด)", () => { ToggleCopiedText(); return Task.CompletedTask; });
        _ctx.Shell.RegisterCommand("capture.toggle-app-text", "อ่านข้อความของแอป Mac (เปิด/ปิด)", () => { ToggleAppText(); return Task.CompletedTask; });
        // Start when idle, otherwise stop, so a single hotkey serves both directions.
        _ctx.Shell.RegisterCommand("capture.toggle-start-stop", "เริ่ม/หยุดแปล",
            () => !_run.IsRunning ? StartAsync() : StopAllAsync("hotkey_toggle_start_stop"));
        _ctx.Shell.RegisterCommand("capture.toggle-overlay", "ซ่อน/แสดงคำแปล", () => { _run.ToggleOverlay(); return Task.CompletedTask; });
        _ctx.Shell.RegisterCommand("capture.set-region", "ตั้งกรอบซับไตเติลเกม", OnHotkeySetRegionAsync);
        _ctx.Shell.RegisterCommand("capture.restart-hotkeys", "เริ่มคีย์ลัดใหม่", () =>
        {
            _ctx.Shell.RestartHotkeys();
            // State is read right after the restart; a non-running state usually means
            // Accessibility permission is still missing.
            _ctx.Shell.SetStatus(_ctx.Hotkeys.State == MacHotkeyState.Running
                ? "คีย์ลัดทั่วระบบเริ่มทำงานแล้ว"
                : "คีย์ลัดทั่วระบบยังเริ่มไม่ได้ — อนุญาต Accessibility ใน “สิทธิ์ macOS” แล้วลองใหม่");
            return Task.CompletedTask;
        });
        _ctx.Shell.RegisterCommand("capture.toggle-mascot", "แสดง/ซ่อน Mascot ขณะทำงาน",
            () => { _ctx.Mascot.SetEnabled(!_ctx.Mascot.Enabled); _ctx.Shell.SetStatus(_ctx.Mascot.Enabled ? "เปิด Mascot แล้ว" : "ปิด Mascot แล้ว"); return Task.CompletedTask; });
    }

    private void ModeHint_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => _ctx.Shell.ShowHint(Title, HintBodyFor(ModeTag));

    // ------------------------------------------------------------------
    // Game targets — extracted from the old TargetPicker.cs.
    // ------------------------------------------------------------------

    private CaptureTarget? SelectedTarget => TargetCombo.SelectedItem as CaptureTarget;

    private async Task ReloadTargetsAsync(string reason)
    {
        // Reentry guard: a second refresh (button, show-all toggle, palette, command) while one is
        // loading returns at once instead of interleaving edits to _targets.
        if (_loadingTargets) return;
        _loadingTargets = true;
        try
        {
            // Keep the user's current pick whenever it's still there.
            var previousKey = SelectedTarget?.Key ?? _lastPickedKey;
            IReadOnlyList<CaptureTarget> discovered;
            try
            {
                // A failed load leaves the existing rows untouched; only an empty list gets the
                // fallback AutoScreen row.
                discovered = await MacCaptureTargets.LoadAsync(ShowAllWindowsCheckBox.IsChecked == true, Log);
            }
            catch (Exception ex)
            {
                _ctx!.Shell.SetStatus("Refresh ล้มเหลว: " + ex.Message);
                Log($"[mac-capture] Refresh failed ({reason}): {ex.GetType().Name}: {ex.Message}");
                // Nothing to pick from yet — offer the automatic screen target so capture still works.
                if (_targets.Count == 0)
                {
                    _targets.Add(new CaptureTarget
                    {
                        Kind = CaptureTargetKind.AutoScreen,
                        DisplayName = "[อัตโนมัติ] หน้าจอที่กำลังใช้งาน",
                        Tooltip = "เหมาะสำหรับเกม Fullscreen หรือแอปที่ไม่ขึ้นในรายการ ระบบจะเลือกหน้าจอที่คุณกำลังใช้งาน แล้วให้ลากกรอบข้อความที่ต้องการแปล",
                        Icon = MacCaptureTargets.AppLogo(),
                        IconText = "▣",
                        Category = WindowCategory.ScreenCapture,
                    });
                    TargetCombo.SelectedIndex = 0;
                }
                // Returning here skips the status and icon work below, but the finally still
                // releases the guard and refreshes the buttons.
                return;
            }
            _targets.Clear();
            foreach (var t in discovered) _targets.Add(t);
            // A target the user browsed for is not in the discovered list — keep it selectable.
            if (_browsedTarget is not null) _targets.Add(_browsedTarget);

            var index = previousKey is null ? -1 : IndexOf(t => t.Key == previousKey);
            var lastProcess = _ctx!.Host.Settings.LastProcessName;
            // Otherwise (first launch on this Mac, or the remembered app is gone) reselect the
            // window the user picked last time — by its title and app name first, then by the
            // app's name alone, since its window id changes per launch.
            if (index < 0 && previousKey is null)
            {
                var lastTitle = _ctx.Host.Settings.LastWindowTitle;
                if (!string.IsNullOrEmpty(lastTitle))
                    index = IndexOf(t => t.Kind == CaptureTargetKind.Window
                                         && string.Equals(t.Title, lastTitle, StringComparison.OrdinalIgnoreCase)
                                         && string.Equals(t.AppName, lastProcess, StringComparison.OrdinalIgnoreCase));
            }
            // Falls back to app name alone, e.g. a game whose window title changes between
            // launches.
            if (index < 0 && previousKey is null && !string.IsNullOrEmpty(lastProcess))
            {
                index = IndexOf(t => t.Kind == CaptureTargetKind.Window
                                     && string.Equals(t.AppName, lastProcess, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    Log($"[mac-capture] Last target window not found (process=\"{lastProcess}\") — default selection");
                }
            }
            // Default to the first game window, then the first other window.
            if (index < 0) index = IndexOf(t => t.Category == WindowCategory.Game);
            if (index < 0) index = IndexOf(t => t.Category == WindowCategory.Other);
            // Index 0 keeps something selected whenever the list is not empty; with an empty list
            // the combo receives 0 with no item behind it.
            if (index < 0) index = 0;
            TargetCombo.SelectedIndex = index;

            // Window gone after a refresh — the pin referred to that window.
            var afterReload = SelectedTarget;
            // Compared with the key recorded before the reload; a mismatch means the reload
            // selected a different window than the last pick, so the pin and game-mode state must
            // follow it.
            if (afterReload is not null && !string.Equals(afterReload.Key, _lastPickedKey, StringComparison.Ordinal))
            {
                // A null _lastPickedKey means nothing was picked before (first load), so there is
                // no pin tied to an older window to drop.
                var pickedNow = _lastPickedKey is not null;
                _lastPickedKey = afterReload.Key;
                if (pickedNow && _cropPinned)
                {
                    _cropPinned = false;
                    _pinnedScreenRegion = null;
                    Log("[mac-capture] Crop: pin cleared reason=target_changed_on_reload");
                }

                // Target-change housekeeping runs here because the selection handler skips it
                // while _loadingTargets is set.
                OnGameTargetChanged(afterReload);
            }

            var windowCount = discovered.Count(r => r.Kind == CaptureTargetKind.Window);
            _ctx.Shell.SetStatus(ShowAllWindowsCheckBox.IsChecked == true
                ? $"Loaded {_targets.Count} windows (showing all)"
                : $"Loaded {_targets.Count} target windows");
            Log($"[mac-capture] targets reloaded reason={reason} rows={_targets.Count} windows={windowCount} " +
                $"selected=\"{SelectedTarget?.DisplayName}\"");

            // Icons fill in lazily on the live rows — the picker does not wait for them.
            MacCaptureTargets.LoadIconsAsync(discovered, null);
        }
        finally { _loadingTargets = false; UpdateButtons(); }
    }

    private int IndexOf(Func<CaptureTarget, bool> match)
    {
        for (var i = 0; i < _targets.Count; i++) if (match(_targets[i])) return i;
        return -1;
    }

    private void TargetCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var target = SelectedTarget;
        TargetWindowText.Text = target?.DisplayName ?? string.Empty;
        _targetInfo?.RaiseChanged();
        // During a reload the handler only refreshes the text and browse info; ReloadTargetsAsync
        // does the key, pin and game-target work itself after choosing the index, so doing it here
        // would run it twice.
        if (target is null || _loadingTargets) { UpdateBrowseInfo(); return; }

        // Ordinal comparison on the key: reselecting the same row does not restart inspection or
        // end a running hook.
        var targetChanged = !string.Equals(_lastPickedKey, target.Key, StringComparison.Ordinal);
        _lastPickedKey = target.Key;
        if (targetChanged) OnGameTargetChanged(target);

        // The pin referred to the window that just lost the combo selection.
        if (_cropPinned && e.RemovedItems.Count > 0)
        {
            _cropPinned = false;
            _pinnedScreenRegion = null;
            Log("[mac-capture] Crop: pin cleared reason=target_changed");
        }

        if (target.Kind == CaptureTargetKind.Window)
        {
            // Only real windows are remembered; AutoScreen and browsed rows have no app name or
            // title to match on a later launch.
            _ctx!.Host.Settings.LastProcessName = target.AppName;
            _ctx.Host.Settings.LastWindowTitle = target.Title;
            // Saving waits until initialization so the selection made while the view is being
            // built does not overwrite the stored pick.
            if (_initialized) _ctx.Host.SaveSettings();
        }
        Log($"[mac-capture] TargetSelected: kind={target.Kind} category={target.Category} name=\"{target.DisplayName}\" id={target.WindowId} pid={target.Pid}");
        if (target.Kind == CaptureTargetKind.AutoScreen && _initialized)
            _ctx!.Shell.SetStatus("โหมดอัตโนมัติ: เลือกหน้าจอที่กำลังใช้งาน แล้วเปิดกรอบเลือกข้อความ");
        UpdateBrowseInfo();
        UpdateButtons();
    }

    private void Refresh_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ReloadTargetsAsync("refresh");
    private void ShowAll_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (_initialized) ReloadTargetsAsync("show_all"); }

    private void Browse_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        FlyoutBase.ShowAttachedFlyout(BrowseGameButton);

    private async void BrowseGameFile_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var storage = ((TopLevel)_ctx!.Owner).StorageProvider;
        var pick = new FilePickerOpenOptions { Title = "เลือกไฟล์เกม", AllowMultiple = false };
        pick.FileTypeFilter = new[]
        {
            new FilePickerFileType("เกม / แอป") { Patterns = new[] { "*.app", "*.exe", "*.gba", "*.iso", "*.pck", "*.pak", "*.uproject" } },
            FilePickerFileTypes.All,
        };
        var file = (await storage.OpenFilePickerAsync(pick)).FirstOrDefault();
        var path = file?.TryGetLocalPath();
        // A cancelled picker or a non-local item yields null, and nothing changes.
        if (path is not null) await SelectBrowsedGamePathAsync(path);
    }

    private async void BrowseGameFolder_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var storage = ((TopLevel)_ctx!.Owner).StorageProvider;
        var pick = new FolderPickerOpenOptions { Title = "เลือกโฟลเดอร์เกม", AllowMultiple = false };
        var folder = (await storage.OpenFolderPickerAsync(pick)).FirstOrDefault();
        var path = folder?.TryGetLocalPath();
        if (path is not null) await SelectBrowsedGamePathAsync(path);
    }

    private async Task SelectBrowsedGamePathAsync(string path)
    {
        // Folder pickers can return a trailing slash, which would make GetFileName return an empty
        // name; trimming keeps the display name.
        path = path.TrimEnd('/');
        var name = System.IO.Path.GetFileName(path);
        // Synthetic target: not a real window — it routes the Mac capture pipeline into
        // game mode.
        var target = new CaptureTarget
        {
            Kind = CaptureTargetKind.BrowsedGame,
            DisplayName = "[Game] " + name + " (Browse)",
            Tooltip = path,
            IconText = "🎮",
            Category = WindowCategory.Game,
            CategoryReason = "browse",
            BrowsedPath = path,
        };
        // At most one browsed row exists; a new browse replaces the old one instead of adding to
        // the list.
        if (_browsedTarget is not null) _targets.Remove(_browsedTarget);
        _browsedTarget = target;
        _targets.Add(target);

        // Select the new row without OnGameTargetChanged starting its own inspection —
        // this method inspects the target itself below.
        _browsingGame = true;
        try { TargetCombo.SelectedItem = target; }
        finally { _browsingGame = false; }

        _ctx.Shell.SetStatus($"เลือกเกม: {name} — กำลังตรวจสอบ...");
        Log($"[mac-capture] Browse: path=\"{path}\"");

        var inspector = await InspectBrowsedGameAsync(target, "browse");
        var description = target.BrowsedDescription;
        Log($"[mac-capture] Browse: described inspector={inspector?.GetType().Name ?? "none"} \"{description}\" " +
            $"hookText={target.GameModes?.HookText ?? false} filePatch={target.GameModes?.FilePatch ?? false}");
        // The mode recommendation is shown only if the user has not switched away during the
        // await; otherwise the plain name and description are shown.
        _ctx.Shell.SetStatus(SelectedTarget == target && _lastModeRecommendation is { } rec
            ? rec
            : $"เลือกเกม: {name}{(description is null ? string.Empty : " — " + description)}");
    }

    /// <summary>Test-only entry point for the build-verified recommendation tests.</summary>
    internal Task BrowseForTestAsync(string path) => SelectBrowsedGamePathAsync(path);

    /// <summary>Test-only: the current (unfiltered) target list.</summary>
    internal IReadOnlyList<CaptureTarget> TargetsForTest => _targets;

    /// <summary>Test-only: the run controller, for seeding requests and reading its state.</summary>
    internal CaptureRunController RunForTest => _run;

    /// <summary>Test-only: the live translate/cache runner, to point it at a fake endpoint.</summary>
    internal MacCaptureTranslation TranslationForTest => _translation;

    /// <summary>Test-only: select a target row.</summary>
    internal void SelectTargetForTest(CaptureTarget target) => TargetCombo.SelectedItem = target;

    /// <summary>Test-only: whether Stop is clickable — it mirrors <c>IsCapturing</c> only, not <see cref="CaptureRunController.IsRunning"/>.</summary>
    internal bool StopEnabledForTest => StopButton.IsEnabled;

    /// <summary>Test-only: when set, <see cref="StopAllAsync"/> reports its cause here instead of doing the real stop — so a test can assert WHICH path called it without the Live-overlay teardown the real call spawns.</summary>
    internal Action<string>? StopRunOverrideForTest { get; set; }

    /// <summary>Test-only: the tooltip prose on a mode's combo item — regression check that the product-facing explanation text is reachable.</summary>
    internal string? ModeTooltipForTest(TranslationMode mode)
    {
        var item = ModeCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag is TranslationMode m && m == mode);
        return item is null ? null : ToolTip.GetTip(item) as string;
    }

    /// <summary>Test-only — empty in the Idle state (cleared by <see cref="ClearFrame"/>), so it distinguishes "not drawn anything" from a text that merely contains the word.</summary>
    internal string FrameStatusForTest => FrameStatusText.Text ?? string.Empty;

    /// <summary>
    /// Test-only entry point for <see cref="CropViaExtensionAsync"/> — lets the
    /// build-verified cross-app-crop test drive it with a fake bridge and a
    /// synthetic browser window without a live capture or a real frontmost browser.
    /// </summary>
    internal Task CropViaExtensionForTestAsync(
        CaptureTarget target, ThaiGameTranslator.Mac.Services.Native.NativeWindow window, IBrowserBridge bridge)
        => CropViaExtensionAsync(target, window, bridge);

    /// <summary>
    /// Test-only seam for the build-verified vanished-selection test — invokes exactly the
    /// reload-time cleanup a normal reload performs when the previously selected window is
    /// gone, without needing real windows to disappear.
    /// </summary>
    internal void SimulateSelectedTargetVanishedForTest(string vanishedKey)
    {
        // Makes the reload guard visible to the selection handler, as a real reload would, so
        // clearing the selection skips the pick and pin bookkeeping.
        _lastPickedKey = vanishedKey;
        _loadingTargets = true;
        try { TargetCombo.SelectedIndex = -1; }
        finally { _loadingTargets = false; }
    }

    /// <summary>Test-only entry to a normal refresh reload.</summary>
    internal Task ReloadTargetsForTestAsync() => ReloadTargetsAsync("refresh");

    /// <summary>Test-only — the key of the last picked target (the vanished-selection test's first leg).</summary>
    internal string? LastPickedKeyForTest => _lastPickedKey;

    /// <summary>Test-only — the current selection, for the vanished-selection test's second leg.</summary>
    internal CaptureTarget? SelectedTargetForTest => SelectedTarget;

    /// <summary>
    /// Inspect the chosen directory (or file) with the game-target inspector, if one is
    /// available, and record its modes and description on the target. Inspector failures
    /// are logged and fall back to a local description of the path.
    /// </summary>
    private async Task<IGameTargetInspector?> InspectBrowsedGameAsync(CaptureTarget target, string reason)
    {
        var path = target.BrowsedPath ?? string.Empty;
        GameTargetModes? modes = null;
        string? description = null;
        var inspector = _ctx!.Get<IGameTargetInspector>();
        if (inspector is not null)
        {
            try
            {
                modes = await inspector.InspectModesAsync(path, CancellationToken.None);
                // A description carried on the modes takes priority; DescribeAsync is a second
                // inspector call made only when the modes have none.
                description = modes?.Description
                    ?? await inspector.DescribeAsync(path, CancellationToken.None);
            }
            catch (Exception ex) { Log($"[mac-capture] Browse: inspector failed {ex.Message}"); }
        }
        // Runs on the thread pool because describing a path may touch the file system; it also
        // covers a missing inspector or a thrown exception.
        description ??= await Task.Run(() => MacCaptureTargets.DescribeBrowsedGame(path));
        target.BrowsedDescription = description;
        target.GameModes = modes;
        // Set even when inspection failed, so later target changes reuse the stored result instead
        // of treating the target as new.
        target.GameInspected = true;
        UpdateBrowseInfo();

        // Apply the modes only if it is still the selected target.
        if (SelectedTarget == target) ApplyGameModes(target, reason);
        return inspector;
    }

    /// <summary>
    /// Target-change housekeeping: keep or end a running text
    /// hook depending on whether the newly picked window belongs to the hooked game, then
    /// inspect and apply the game modes for the new target.
    /// </summary>
    private void OnGameTargetChanged(CaptureTarget target)
    {
        // Only real windows have a process whose app path and bundle id can be matched; other
        // kinds use default values.
        var newPicked = target.Kind == CaptureTargetKind.Window
            ? MacCaptureNative.AppPaths(target.Pid)
            : default;

        // Already-running hook: overlapping gameDir/bundleId
        // → the picked window IS the hooked game, so the hook stays; otherwise end it.
        if (_initialized)
        {
            var hook = _ctx!.Get<IHookTextSession>();
            if (hook is { IsRunning: true })
            {
                // A hook for the same game survives switching between that game's windows; any
                // other pick ends it.
                if (BelongsToGame(newPicked.Item1, newPicked.Item2, hook.HookedGamePath))
                    Log($"[mac-capture] [game-mode] hook kept: picked window belongs to the hooked game \"{hook.HookedGamePath}\"");
                else
                    hook.End("target_change");
            }
        }

        if (target.Kind == CaptureTargetKind.BrowsedGame)
        {
            // Returning early avoids a second, concurrent inspection of the same browsed target.
            if (_browsingGame) return; // SelectBrowsedGamePathAsync inspects it itself
            // Cached modes are applied at once so the UI reflects them while the re-inspection
            // runs unawaited.
            if (target.GameInspected) ApplyGameModes(target, "target_change");
            InspectBrowsedGameAsync(target, "target_change");
            return;
        }
        if (target.Kind == CaptureTargetKind.Window)
        {
            var picked = newPicked;
            var bundle = GameBundleFor(target, picked);
            if (bundle is not null)
            {
                // Cached modes count only if the window was already identified as a game;
                // otherwise the modes are cleared until InspectWindowGameAsync finishes.
                if (target.GameInspected) ApplyGameModes(IsGameTarget(target) ? target : null, "target_change");
                else ApplyGameModes(null, "target_change");
                InspectWindowGameAsync(target, bundle);
                return;
            }
        }
        // Non-game target: reset the inspector's description and clear the game modes.
        _ = _ctx!.Get<IGameTargetInspector>()?.DescribeAsync(string.Empty, CancellationToken.None);
        ApplyGameModes(null, "target_change");
    }
}
