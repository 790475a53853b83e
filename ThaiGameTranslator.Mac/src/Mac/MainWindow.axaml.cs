/*
 * Connects the main window to global hotkeys, registered commands, the settings drawer, the
 * command palette and the hotkey and Mascot dialogs. Hotkey actions arrive on the watcher thread.
 * They go to the active mode view first, then to a fixed owner view. Commands live in one list
 * guarded by `_commandsGate`, keyed by ordinal id, and run on the UI thread. Their failures are
 * logged and shown in the Error panel rather than thrown. The drawer is rebuilt from current state
 * each time it opens. Saved hotkey chords are written to settings before the watcher is rebound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac;

public sealed partial class MainWindow : Window, IShell, IShellNotifier
{
    /// <summary>
    /// Returns true only when some view consumed the action; otherwise the action is logged and
    /// false is returned.
    /// </summary>
    private bool RouteHotkey(HotkeyAction action)
    {
        // Runs on the hotkey watcher thread.
        Dispatcher.UIThread.Post(() => _activityGuard?.Evaluate($"hotkey {action}"),
            DispatcherPriority.Background);
        try
        {
            // With no active view the null-conditional yields null, which is not `true`, so
            // routing falls through to the owner view.
            if (_activeView?.HandleHotkey(action) == true) return true;

            // Screen-read actions reach the screen-read view, everything else
            // reaches capture mode, even when another view is the one shown.
            IModeView srOwner = action is HotkeyAction.ScreenReadRegion or HotkeyAction.ScreenReadHideFrame
                ? _screenReaderView
                : _captureView;
            // The reference check stops the owner from being asked twice once it has already
            // declined as the active view. For example, ScreenReadRegion while capture mode is
            // shown: capture declines, then the screen-read view is asked.
            if (!ReferenceEquals(srOwner, _activeView) && srOwner.HandleHotkey(action)) return true;

            // Reached only when neither view took the action.
            _host.Logger.Info($"[mac-shell] hotkey {action} not handled in mode {_activeTag}");
        }
        catch (Exception ex)
        {
            // A throwing view is logged and reported in the Error panel, and the action counts as
            // unhandled.
            _host.Logger.Info($"[mac-shell] hotkey {action} failed: {ex.Message}");
            AppendPanel(ShellPanelTab.Error, $"คีย์ลัดทำงานไม่สำเร็จ: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// Start the global-hotkey watcher straight away — it reports the real
    /// outcome.
    /// </summary>
    private void StartHotkeys()
    {
        // Listeners are notified after Start, so they read the watcher's outcome rather than a
        // pending state.
        _hotkeys.Start();
        HotkeysChanged?.Invoke();
    }

    /// <summary>Re-register the global hotkeys after a hotkey change.</summary>
    public void RestartHotkeys()
    {
        // Calls from other threads re-enter this method on the UI thread and return at once,
        // without waiting for the restart.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RestartHotkeys);
            return;
        }

        // Restart comes before the notification, so subscribers see the new watcher state.
        _hotkeys.Restart();
        HotkeysChanged?.Invoke();
        // The drawer snapshot is onscreen: refresh it so the terminal state
        // names the active shortcuts instead of a hand-off that is over.
        if (ShellDrawerHost.IsVisible) OpenModeDrawer();
    }

    /// <summary>
    /// Register (or replace) a command for the palette and drawer. A later
    /// registration under the same id wins; the seeded list keeps its order.
    /// </summary>
    public void RegisterCommand(string id, string title, Func<Task> run)
    {
        // Ids must be non-blank; a blank title falls back to the id.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(run);
        var entry = (id, string.IsNullOrWhiteSpace(title) ? id : title, run);
        lock (_commandsGate)
        {
            // Ordinal match. Replacing in place keeps position: registering "a", "b", then "a"
            // again leaves order a, b with the new delegate for "a".
            int index = _commands.FindIndex(c => string.Equals(c.Id, id, StringComparison.Ordinal));
            if (index >= 0) _commands[index] = entry;
            else _commands.Add(entry);
        }
    }

    /// <summary>
    /// Registered command ids in registration order, with their titles.
    /// </summary>
    public IReadOnlyList<(string Id, string Title)> Commands
    {
        get
        {
            lock (_commandsGate)
            {
                // Returns a copied list built inside the lock, so callers can enumerate it while
                // other threads register commands.
                return _commands.Select(c => (c.Id, c.Title)).ToList();
            }
        }
    }

    private bool HasCommand(string id)
    {
        lock (_commandsGate)
        {
            return _commands.Any(c => string.Equals(c.Id, id, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Run a registered command by id. Returns false when nothing is
    /// registered under the id. Exceptions are shown through the panel
    /// rather than escaping the UI event loop.
    /// </summary>
    public Task<bool> RunCommandAsync(string id) =>
        Dispatcher.UIThread.CheckAccess()
            ? RunCommandOnUiAsync(id)
            : Dispatcher.UIThread.InvokeAsync(() => RunCommandOnUiAsync(id));

    private async Task<bool> RunCommandOnUiAsync(string id)
    {
        Func<Task>? run;
        lock (_commandsGate)
        {
            // The list holds value tuples, so a missing id yields the default tuple and `Run` is
            // null.
            run = _commands.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal)).Run;
        }
        if (run is null)
        {
            _host.Logger.Info($"[mac-shell] command {id} not registered");
            return false;
        }
        try
        {
            // A synchronous throw from `run()` also lands in the catch below. The guard is
            // evaluated after the synchronous part starts and again in `finally` once the task
            // ends.
            Task task = run();
            _activityGuard?.Evaluate($"command {id}");
            await task;
            return true;
        }
        catch (Exception ex)
        {
            // The full exception goes to the log and only its message goes to the panel. A failed
            // command reports false, the same as an unregistered one.
            _host.Logger.Warn($"[mac-shell] command {id} failed: {ex}");
            AppendPanel(ShellPanelTab.Error, $"คำสั่งทำงานไม่สำเร็จ: {ex.Message}");
            return false;
        }
        finally
        {
            // Runs on success and failure alike. An unregistered id returns before the try, so no
            // evaluation happens for it.
            _activityGuard?.Evaluate($"command {id}");
        }
    }

    // Commands the shell itself owns, registered under stable ids.
    private void RegisterShellCommands()
    {
        // The palette and drawer themselves, reachable like any other
        // command the drawer lists.
        RegisterCommand("shell.palette", "ค้นหาคำสั่ง", () =>
        {
            OpenPalette();
            return Task.CompletedTask;
        });

        RegisterCommand("shell.drawer", "ตั้งค่าเพิ่มเติม", () =>
        {
            OpenModeDrawer();
            return Task.CompletedTask;
        });

        RegisterCommand("shell.panel", "เปิด/ปิด แผงงานด้านล่าง", () =>
        {
            TogglePanel();
            return Task.CompletedTask;
        });

        // These methods already return `Task`, so they are registered directly without a wrapper.
        RegisterCommand("shell.hotkeys", "ตั้งคีย์ลัด", OpenHotkeyDialogAsync);

        RegisterCommand("shell.mascot", "Mascot", OpenMascotSettingsAsync);

        RegisterCommand("shell.permissions", "สิทธิ์ macOS", ShowPermissionsAsync);

        RegisterCommand("shell.status", "สถานะ", () =>
        {
            ShowStatusHint();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Show a real account UI when it is published, otherwise run the
    /// command registered under <paramref name="commandId"/>.
    /// </summary>
    private async Task RunAccountAsync(Func<IAccountUi, Task> show, string commandId)
    {
        // A published account UI takes precedence over the fallback command.
        var account = _context.Get<IAccountUi>();
        if (account is not null)
        {
            await show(account);
        }
        else if (!await RunCommandAsync(commandId))
        {
            // RunCommandAsync returns false both for an unregistered id and for a command that
            // threw, so either case shows this message and skips the credit refresh.
            await ShowMessageAsync("ยังเปิดไม่ได้", "หน้าจอบัญชีนี้ยังไม่พร้อมใน build นี้");
            return;
        }
        // The screens may have changed identity (credits, plan).
        await RefreshCreditsAsync();
    }

    /// <summary>
    /// Checks the same two sources RunAccountAsync tries, so the drawer disables a button exactly
    /// when both are absent.
    /// </summary>
    private bool AccountAvailable(string commandId) =>
        _context.Get<IAccountUi>() is not null || HasCommand(commandId);

    // ----- mode drawer / command palette ------------------------------------

    private void ShellDrawerButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => OpenModeDrawer();

    /// <summary>
    /// Tapping outside the drawer only hides it; its contents stay until the next open rebuilds
    /// them.
    /// </summary>
    private void ShellDrawerScrim_PointerPressed(object? sender, PointerPressedEventArgs e) => CloseDrawer();

    private void ShellDrawerClose_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CloseDrawer();

    private void CloseDrawer() => ShellDrawerHost.IsVisible = false;

    /// <summary>
    /// The body is cleared before `build` runs, so each open starts from an empty panel.
    /// </summary>
    private void OpenDrawer(string title, Action<StackPanel> build)
    {
        ShellDrawerTitle.Text = title;
        ShellDrawerBody.Children.Clear();
        build(ShellDrawerBody);
        ShellDrawerHost.IsVisible = true;
    }

    /// <summary>The three-dots drawer: current mode, hotkeys, command shortcuts.</summary>
    internal void OpenModeDrawer()
    {
        // Every row reflects state at the moment of opening: active mode, registered commands,
        // account availability and hotkey state. RestartHotkeys reopens it to refresh these.
        OpenDrawer("ตั้งค่าเพิ่มเติม", body =>
        {
                body.Children.Add(DrawerHeading("โหมดที่ใช้อยู่"));
                body.Children.Add(DrawerNote(ModeTitle(_activeTag)));
                // The export section appears only in video mode and only once "video.export" is
                // registered.
                if (_activeTag == VideoTag && HasCommand("video.export"))
                {
                    body.Children.Add(DrawerHeading("ส่งออกและไฟล์ซับ"));
                    body.Children.Add(DrawerButton("เปิดเมนูส่งออกทั้งหมด…", async () =>
                    {
                        CloseDrawer();
                        await RunCommandAsync("video.export");
                    }));
                }
                body.Children.Add(DrawerHeading("ตั้งค่าแอป"));
                body.Children.Add(DrawerButton("ตั้งคีย์ลัด", async () =>
                {
                    CloseDrawer();
                    await OpenHotkeyDialogAsync();
                }));
                // A disabled button gets its tooltip only when `disabledTip` is given; see
                // DrawerButton.
                body.Children.Add(DrawerButton("คูปอง / Redeem", async () =>
                {
                    CloseDrawer();
                    await RunAccountAsync(a => a.ShowRedeemAsync(), "account.redeem");
                }, enabled: AccountAvailable("account.redeem"),
                    disabledTip: "หน้าจอคูปองมาจากส่วนบัญชี — ยังไม่มีใน build นี้"));
                body.Children.Add(DrawerButton("Mascot", async () =>
                {
                    CloseDrawer();
                    await OpenMascotSettingsAsync();
                }));
                body.Children.Add(DrawerButton("อัปเกรดแพ็กเกจ", async () =>
                {
                    CloseDrawer();
                    await RunAccountAsync(a => a.ShowUpgradeAsync(), "account.upgrade");
                }, enabled: AccountAvailable("account.upgrade"),
                    disabledTip: "หน้าจออัปเกรดมาจากส่วนบัญชี — ยังไม่มีใน build นี้"));
                body.Children.Add(DrawerButton("สิทธิ์ macOS", async () =>
                {
                    CloseDrawer();
                    await ShowPermissionsAsync();
                }));
                body.Children.Add(DrawerHeading("คีย์ลัด"));
                body.Children.Add(DrawerNote("⌘ + K   ค้นหาคำสั่งทั้งแอป"));
                body.Children.Add(DrawerNote("Esc   ปิดแถบคำสั่ง / ลิ้นชักนี้"));
                body.Children.Add(DrawerHeading("คีย์ลัดทั่วระบบ"));
                body.Children.Add(DrawerNote(HotkeyStateLine()));
                // One note per chord currently stored in settings, not per live watcher binding.
                foreach (var spec in MacGlobalHotkeys.SpecsFrom(_host.Settings.Hotkeys))
                {
                    body.Children.Add(DrawerNote($"{spec.Display}   {spec.Label}"));
                }
                // The restart button is offered for every state other than Running.
                if (_hotkeys.State != MacHotkeyState.Running)
                {
                    body.Children.Add(DrawerButton("เริ่มคีย์ลัดใหม่", () =>
                    {
                        RestartHotkeys();
                        return Task.CompletedTask;
                    }));
                }
        });
    }

    /// <summary>Palette subtitle from the EFFECTIVE setup rows (friendly names,
    /// no English probe detail).</summary>
    internal static string PermissionsPaletteSubtitle(IEnumerable<MacPermissionStatus> rows) =>
        string.Join(" · ", rows.Select(r => r.Id switch
        {
            "screen-recording" => "Screen Recording",
            "accessibility" => "Accessibility",
            "microphone" => "ไมโครโฟน",
            "input-monitoring" => "Input Monitoring",
            _ => r.Title.IndexOf('(') is var i && i >= 0 && r.Title.EndsWith(')')
                ? r.Title[(i + 1)..^1] : r.Title,
        }));

    /// <summary>Plain state of the global hotkeys, naming what is active and why
    /// when not. Overload takes the tap fallback already phrased for display
    /// (used by tests); production maps watcher ids to their chords first.</summary>
    private string HotkeyStateLine()
    {
        // Maps watcher binding ids to display chords. Fallback ids with no binding show the raw id
        // instead.
        var byId = _hotkeys.Bindings.ToDictionary(b => b.Id, b => b.Display, StringComparer.Ordinal);
        var labels = _hotkeys.TapFallbackIds
            .Select(id => byId.TryGetValue(id, out var d) ? d : id).ToList();
        return HotkeyStateLineFor(_hotkeys.State, _hotkeys.Error,
            _hotkeys.CarbonRegisteredCount, labels);
    }

    /// <summary>Pure state line; label overload (tests). labels = friendly keys.</summary>
    internal static string HotkeyStateLineFor(MacHotkeyState state, string? error,
        int carbonCount, IReadOnlyList<string> tapFallback)
    {
        // Set only when some shortcuts registered while others fell back.
        bool partial = carbonCount > 0 && tapFallback.Count > 0;
        // Empty when nothing fell back; the partial branches below are then never chosen.
        string fallbackLabels = string.Join(", ", tapFallback);
        // The `when partial` arms must stay above their plain forms, because a switch expression
        // takes the first match. For example, Failed with carbonCount 2 and fallback ["⌥ A"]
        // selects the partial Failed line. Running ignores partial, and any other state hits the
        // default line.
        return state switch
        {
            MacHotkeyState.Running => "ทำงานอยู่ — กดได้จากทุกแอป รวมถึงเกมเต็มจอ",
            MacHotkeyState.PermissionMissing when partial =>
                $"ทำงานอยู่ ยกเว้น {fallbackLabels} ที่ต้องใช้ทางสำรอง (แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน) — ต้องอนุญาต Accessibility ให้ CyvoVik (กด สิทธิ์ macOS) หรือเปลี่ยนคีย์ลัด",
            MacHotkeyState.PermissionMissing =>
                "ยังไม่ทำงาน — ต้องอนุญาต Accessibility ให้ CyvoVik (กด สิทธิ์ macOS)",
            MacHotkeyState.Failed when partial =>
                $"ทำงานอยู่ ยกเว้น {fallbackLabels} — {error ?? "เริ่มคีย์ลัดไม่สำเร็จ"}",
            MacHotkeyState.Failed => $"ยังไม่ทำงาน — {error ?? "เริ่มคีย์ลัดไม่สำเร็จ"}",
            _ => "ยังไม่เริ่มทำงาน",
        };
    }

    /// <summary>
    /// Section heading style shared by all drawer groups.
    /// </summary>
    private static TextBlock DrawerHeading(string text) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 14, 0, 6),
        Foreground = Brush.Parse("#22D3EE"),
    };

    /// <summary>
    /// Notes use ThaiTextBlock with wrapping so long lines stay inside the drawer width.
    /// </summary>
    private static TextBlock DrawerNote(string text) => new ThaiTextBlock
    {
        Text = text,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4),
        Foreground = Brush.Parse("#94A3B8"),
    };

    /// <summary>
    /// Every drawer action goes through this handler. `primary` adds a style class, and the tooltip
    /// applies only to disabled buttons.
    /// </summary>
    private Button DrawerButton(string text, Func<Task> run, bool primary = false, bool enabled = true,
        string? disabledTip = null)
    {
        var b = new Button { Content = text, IsEnabled = enabled };
        b.Classes.Add("drawerBtn");
        if (primary) b.Classes.Add("primary");
        if (!enabled && disabledTip is not null) ToolTip.SetTip(b, disabledTip);
        // The handler is async void, so the try/catch keeps a failing action from escaping the
        // event loop; the failure is logged and shown in the Error panel.
        b.Click += async (_, _) =>
        {
            try { await run(); }
            catch (Exception ex)
            {
                _host.Logger.Warn($"[mac-shell] drawer \"{text}\" failed: {ex}");
                AppendPanel(ShellPanelTab.Error, $"เรียกคำสั่ง “{text}” ไม่สำเร็จ: {ex.Message}");
            }
        };
        return b;
    }

    /// <summary>Text of the drawer rows, in row order (test seam).</summary>
    internal IReadOnlyList<string> DrawerRows =>
        ShellDrawerBody.Children
            .Select(c => c is Button b
                ? $"[{(b.IsEnabled ? "" : "disabled ")}button] {b.Content}"
                : c is TextBlock t ? t.Text ?? string.Empty : c.GetType().Name)
            .ToList();

    // ----- global hotkeys dialog (settings JSON only) ------------------------

    internal async Task OpenHotkeyDialogAsync()
    {
        // The dialog is seeded from the chords in settings.
        var dialog = new HotkeyConfigWindow(MacGlobalHotkeys.SpecsFrom(_host.Settings.Hotkeys));
        var saved = await dialog.ShowDialog<bool>(this);
        // Nothing changes on cancel or when the dialog produced no result.
        if (saved && dialog.Result is { } result)
        {
            ApplyHotkeyResult(result);
        }
    }

    /// <summary>Persist a saved hotkey chord set and rebind the watcher.</summary>
    internal void ApplyHotkeyResult(IReadOnlyDictionary<MacHotkeyAction, string> result)
    {
        // Creates and stores a HotkeySettings object when settings have none, so the writes below
        // always land in settings.
        var hotkeys = _host.Settings.Hotkeys ?? (_host.Settings.Hotkeys = new HotkeySettings());
        // The dictionary indexer throws if an action is missing, so `result` must hold all seven
        // actions. SelectForeground is stored as PickForeground.
        hotkeys.SelectRegion = result[MacHotkeyAction.SelectRegion];
        hotkeys.Retranslate = result[MacHotkeyAction.Retranslate];
        hotkeys.Stop = result[MacHotkeyAction.Stop];
        hotkeys.ToggleOverlay = result[MacHotkeyAction.ToggleOverlay];
        hotkeys.PickForeground = result[MacHotkeyAction.SelectForeground];
        hotkeys.ScreenReadRegion = result[MacHotkeyAction.ScreenReadRegion];
        hotkeys.ScreenReadHideFrame = result[MacHotkeyAction.ScreenReadHideFrame];
        // Settings are saved before rebinding, so the watcher reads the new chords.
        _host.SaveSettings();
        RebindHotkeys();
        // The status line lists the saved chords joined by " / ".
        SetStatus("บันทึกคีย์ลัดใหม่แล้ว: "
            + string.Join(" / ", MacGlobalHotkeys.SpecsFrom(hotkeys).Select(s => s.Display)));
    }

    // ----- Mascot settings dialog (Win WindowMascot menu parity) -------------

    internal async Task OpenMascotSettingsAsync()
    {
        // The dialog opens with the Mascot's current enabled flag and scale.
        var dialog = new MascotSettingsWindow(_mascot.Enabled, _mascot.FrameScale);
        var saved = await dialog.ShowDialog<bool>(this);
        if (saved)
        {
            ApplyMascotSettings(dialog.ResultEnabled, dialog.ResultScale, dialog.ResultResetPosition);
        }
    }

    /// <summary>Apply + persist Mascot settings (Win mascot menu parity).</summary>
    internal void ApplyMascotSettings(bool enabled, double scale, bool resetPosition)
    {
        // Scale and optional position reset are applied before the enabled flag. Passing null
        // clears the user-chosen position.
        _mascot.SetFrameScale(scale);
        if (resetPosition)
        {
            _mascot.SetUserPosition(null);
        }
        _mascot.SetEnabled(enabled);
        // Scale is shown as a whole percent; for example, 1.25 becomes "125%".
        SetStatus(enabled
            ? $"บันทึกตั้งค่า Mascot แล้ว (ขนาด {scale * 100:0}%)"
            : "ปิดการแสดง Mascot แล้ว");
    }

    // ----- command palette ----------------------------------------------------

    private void ShellSearch_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => OpenPalette();

    private void ShellPaletteScrim_PointerPressed(object? sender, PointerPressedEventArgs e) => ClosePalette();

    internal void OpenPalette()
    {
        // Each open clears the query and lists every command.
        ShellPaletteHost.IsVisible = true;
        ShellPaletteBox.Text = string.Empty;
        FillPalette(string.Empty);
        // Focus is posted at Input priority rather than set here, so it runs after this handler
        // returns and the newly visible host has been processed.
        Dispatcher.UIThread.Post(() => ShellPaletteBox.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Closing only hides the host; the query and list are reset on the next open.
    /// </summary>
    internal void ClosePalette() => ShellPaletteHost.IsVisible = false;
}
