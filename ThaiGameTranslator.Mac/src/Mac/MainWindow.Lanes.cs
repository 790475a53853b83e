/*
 * Handles the main window's lifecycle events and builds the settings drawer, plus small factories
 * for native menu items and chip buttons. Closing saves the window placement unless ProbeMode is
 * set, and Closed then releases services. Each activation refreshes the connection, retries
 * credits after an earlier failure and retries a stale license. The drawer shows the active mode,
 * a video export entry, app settings buttons, shortcut notes and the global hotkey list.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac;

public sealed partial class MainWindow : Window, IShell, IShellNotifier
{
    /// <summary>Which mode controllers expose busy state: each maps a lane tag to the controller
    /// field name plus an optional status property.</summary>
    internal static readonly (string Lane, string Member, string? Property)[] BusyProbes =
    {
        ("screen-reader", "_controller", "IsWatching"),
        ("document", "_docBusy", null),
        ("video", "_videoBusy", null),
    };

    /// <summary>
    /// The five lane tags treated as modes; this list includes the three lanes named in BusyProbes.
    /// </summary>
    private static readonly string[] ModeLanes = { "capture", "voice", "screen-reader", "document", "video" };

    /// <summary>
    /// The ordinal comparer makes lookups exact and case-sensitive, so only these spellings match.
    /// </summary>
    private static readonly HashSet<string> GlobalLaneCommands = new(StringComparer.Ordinal)
    {
        "capture.restart-hotkeys",
        "capture.toggle-mascot",
    };

    private void OnAccountMenuClosed() => ShellAccountButton.Flyout?.Hide();

    /// <summary>
    /// Avalonia raises Closed after Closing, so the window placement is saved before services are
    /// released.
    /// </summary>
    private void OnShellClosed(object? sender, EventArgs e) => ReleaseServices();

    private void OnShellClosing(object? sender, WindowClosingEventArgs e)
    {
        // Probe runs never overwrite the user's saved window geometry.
        if (!ProbeMode) SaveWindowPlacement();
    }

    private void OnShellActivated(object? sender, EventArgs e)
    {
        RefreshConnection();
        // Credits are fetched again only after an earlier failure and only for a signed-in
        // session. The discard lets activation return without waiting for the fetch.
        if (_creditsFailed && _host.Session.IsAuthenticated)
            _ = RefreshCreditsAsync();
        RetryLicenseIfStale();
    }

    private void OnShellOpened(object? sender, EventArgs e) => OnWindowOpened();

    private void OnPanelSplitterDragCompleted(object? sender, VectorEventArgs e) => RememberPanelHeight();

    private void BuildDrawerBody(StackPanel body)
    {
        body.Children.Add(DrawerHeading("โหมดที่ใช้อยู่"));
        body.Children.Add(DrawerNote(ModeTitle(_activeTag)));
        // The export section needs both the video lane to be active and a registered
        // "video.export" command; otherwise it is left out.
        if (_activeTag == VideoTag && HasCommand("video.export"))
        {
            body.Children.Add(DrawerHeading("ส่งออกและไฟล์ซับ"));
            body.Children.Add(DrawerButton("เปิดเมนูส่งออกทั้งหมด…", async () =>
            {
                // Every drawer action closes the drawer before awaiting its work, so the dialog or
                // command it opens does not appear behind the drawer.
                CloseDrawer();
                await RunCommandAsync("video.export");
            }, false, true, null));
        }

        body.Children.Add(DrawerHeading("ตั้งค่าแอป"));
        body.Children.Add(DrawerButton("ตั้งคีย์ลัด", async () =>
        {
            CloseDrawer();
            await OpenHotkeyDialogAsync();
        }, false, true, null));
        body.Children.Add(DrawerButton("คูปอง / Redeem", async () =>
        {
            CloseDrawer();
            await RunAccountAsync(a => a.ShowRedeemAsync(), "account.redeem");
        }, false, AccountAvailable("account.redeem"), "หน้าจอคูปองมาจากส่วนบัญชี — ยังไม่มีใน build นี้"));
        body.Children.Add(DrawerButton("Mascot", async () =>
        {
            CloseDrawer();
            await OpenMascotSettingsAsync();
        }, false, true, null));
        body.Children.Add(DrawerButton("อัปเกรดแพ็กเกจ", async () =>
        {
            CloseDrawer();
            await RunAccountAsync(a => a.ShowUpgradeAsync(), "account.upgrade");
        }, false, AccountAvailable("account.upgrade"), "หน้าจออัปเกรดมาจากส่วนบัญชี — ยังไม่มีใน build นี้"));
        body.Children.Add(DrawerButton("สิทธิ์ macOS", async () =>
        {
            CloseDrawer();
            await ShowPermissionsAsync();
        }, false, true, null));

        body.Children.Add(DrawerHeading("คีย์ลัด"));
        body.Children.Add(DrawerNote("⌘ + K   ค้นหาคำสั่งทั้งแอป"));
        body.Children.Add(DrawerNote("Esc   ปิดแถบคำสั่ง / ลิ้นชักนี้"));

        body.Children.Add(DrawerHeading("คีย์ลัดทั่วระบบ"));
        body.Children.Add(DrawerNote(HotkeyStateLine()));
        // Adds one line per hotkey spec from the current settings, with the key display, three
        // spaces, then the label.
        foreach (MacHotkeySpec spec in MacGlobalHotkeys.SpecsFrom(_host.Settings.Hotkeys))
            body.Children.Add(DrawerNote(spec.Display + "   " + spec.Label));
        // The restart button appears only when the hotkey service is not Running. RestartHotkeys
        // is synchronous, so the lambda returns a completed task to fit the async delegate.
        if (_hotkeys.State != MacHotkeyState.Running)
        {
            body.Children.Add(DrawerButton("เริ่มคีย์ลัดใหม่", () =>
            {
                RestartHotkeys();
                return Task.CompletedTask;
            }, false, true, null));
        }
    }

    private void FocusPaletteBox() => ShellPaletteBox.Focus();

    internal static NativeMenuItem Item(string header, string? gesture, Action run)
    {
        var item = new NativeMenuItem(header);
        // KeyGesture.Parse throws on a malformed gesture string. A null gesture leaves the item
        // without a shortcut.
        if (gesture is not null) item.Gesture = KeyGesture.Parse(gesture);
        item.Click += (_, _) => run();
        return item;
    }

    internal static Button ChipButton(string text, Action run)
    {
        var b = new Button { Content = text, Padding = new(8, 3), Margin = new(4, 0, 0, 0), FontSize = 12 };
        // The "chip" class lets styles target these buttons apart from ordinary ones.
        b.Classes.Add("chip");
        b.Click += (_, _) => run();
        return b;
    }
}
