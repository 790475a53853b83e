using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac;

/// <summary>
/// One screen, all of macOS's consent windows, in order.
/// </summary>
/// <remarks>
/// Each row shows one permission with a status badge, an explanation line and its actions. A busy flag holds the
/// request and reset buttons while a request is in flight.
/// </remarks>
public sealed partial class PermissionGuideWindow : Window
{
    private readonly AppLogger? _logger;
    private readonly Dictionary<string, Row> _rows = new();
    private bool _busy;

    public PermissionGuideWindow() : this(null, false) { }

    public PermissionGuideWindow(AppLogger? logger, bool autoRequest)
    {
        _logger = logger;

        InitializeComponent();
        BuildRows();
        RefreshBadges();

        // The user comes back to this window after visiting System Settings; their badges are stale until then.
        Activated += (_, _) =>
        {
            // Skipped while busy: request-all and reset repaint the badges themselves, and a
            // consent dialog stealing and returning focus would otherwise repaint in the middle of
            // a request.
            if (!_busy) RefreshBadges();
        };

        // Only callers that ask for it start the whole consent flow when the window opens.
        if (!autoRequest) return;

        // Kick the consent prompts off once the window is actually on screen, on the UI thread's next pass.
        Opened += (_, _) => Dispatcher.UIThread.Post(() => _ = RequestAllAsync(), DispatcherPriority.Background);
    }

    /// <summary>Whether every required permission is granted. Optional ones do not count.</summary>
    public bool AllGranted
        => MacPermissions.ReadRequired().All(x => x.Granted);

    // ---- construction ------------------------------------------------------

    private void BuildRows()
    {
        var number = 1;
        foreach (var status in MacPermissions.ReadAll())
        {
            var badgeText = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold };
            var badge = new Border { CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 2), BorderThickness = new Thickness(1), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Child = badgeText };

            var detail = new ThaiTextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#CBD5E1") };

            // A permission without a prompt can only be added to the list, and its button says so.
            var request = new Button { Content = status.PromptsUser ? "ขออนุญาต" : "เพิ่มลงรายการ", Tag = status.Id };
            request.Click += Request_Click;

            var settings = new Button { Content = "เปิดหน้าตั้งค่า", Tag = status.Id };
            settings.Click += OpenSettings_Click;

            // The app's bundle can be shown in Finder so the user can drag it onto an empty list — but only
            // for a permission that has no prompt of its own.
            var extra = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            extra.Children.Add(request);
            extra.Children.Add(settings);
            // The Finder reveal is offered only for permissions without a prompt, because those
            // are the ones the user may have to add by hand.
            if (!status.PromptsUser)
            {
                var reveal = new Button { Content = "เปิดตำแหน่งแอป" };
                reveal.Click += Reveal_Click;
                extra.Children.Add(reveal);
            }

            var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,7,Auto") };
            var heading = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 9 };
            // Numbering follows the order ReadAll returns, and the status text points at "item 2"
            // for Accessibility, so that order must hold.
            heading.Children.Add(new TextBlock { Text = $"{number++}. {status.Title}", FontWeight = FontWeight.SemiBold, FontSize = 16, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            heading.Children.Add(badge);
            if (status.Optional)
            {
                // Optional permissions carry a second, muted badge with their own optional text.
                heading.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 2), BorderThickness = new Thickness(1),
                    BorderBrush = Brush.Parse("#64748B"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Child = new TextBlock { Text = status.OptionalBadge, FontSize = 11, Foreground = Brush.Parse("#94A3B8") },
                });
            }

            actions.Children.Add(heading);
            Grid.SetColumn(extra, 1);
            actions.Children.Add(extra);
            Grid.SetRow(detail, 2);
            Grid.SetColumnSpan(detail, 2);
            actions.Children.Add(detail);

            // Every card shares the same muted style; what needs attention is in the badge and the detail line.
            var border = new Border { Child = actions };
            border.Classes.Add("card");
            PermissionList.Children.Add(border);

            // The row is keyed by Id; a duplicate Id would overwrite the earlier entry, leaving
            // its card on screen but never repainted.
            _rows[status.Id] = new Row(badge, badgeText, detail, request, settings, status.PromptsUser, status.Optional);
        }
    }

    // ---- actions -----------------------------------------------------------

    /// <summary>Asks for one permission from its Request button. Ignored while another request is in flight.</summary>
    private async void Request_Click(object? sender, RoutedEventArgs e)
    {
        // The busy check only blocks a single request while request-all or reset is running; it
        // does not set busy itself, so two single requests can overlap.
        if (sender is not Button { Tag: string id } || _busy) return;
        await RequestOneAsync(id, openSettingsOnFailure: true);
        RefreshBadges();
    }

    private async void RequestAll_Click(object? sender, RoutedEventArgs e)
        => await RequestAllAsync();

    private async Task RequestAllAsync()
    {
        if (_busy) return;
        _busy = true;
        RequestAllButton.IsEnabled = false;
        _logger?.Info("[permissions] request-all started");

        try
        {
            // Required permissions only, so a user who skips or declines an optional one does not keep being
            // asked for it on the next open of this window.
            foreach (var status in MacPermissions.ReadRequired())
            {
                // Granted permissions and those that cannot be requested are skipped, so a rerun
                // only asks for what is still missing.
                if (status.Granted || !status.CanRequest) continue;
                await RequestOneAsync(status.Id, openSettingsOnFailure: false);
                // Badges are repainted after each request so the user sees progress while the next
                // prompt is pending.
                RefreshBadges();
            }
        }
        finally
        {
            // Reset in finally so an exception from a request does not leave the window stuck busy
            // with the button disabled.
            _busy = false;
            RequestAllButton.IsEnabled = true;
        }

        // Read once for both the sentence and the "and that one as well" hint.
        var missing = MacPermissions.ReadRequired().Where(x => !x.Granted).ToList();
        GuideStatus.Text = missing.Count == 0
            ? "อนุญาตสิทธิ์ที่จำเป็นครบแล้ว ✓ — คีย์ลัดทั่วระบบใช้ได้เลย · ไมโครโฟน แอปจะขอเองตอนใช้โหมดที่ต้องใช้ครั้งแรก"
            : "ยังไม่ครบ: " + string.Join(", ", missing.Select(x => x.Title))
              + " — ถ้าไม่มี prompt ขึ้น แปลว่าเคยกดปฏิเสธไว้ ต้องกด “เปิดหน้าตั้งค่า” แล้วติ๊กเอง"
              + (missing.Any(x => !x.PromptsUser)
                    ? " · Input Monitoring ไม่มี prompt และไม่ต้องกดแยก — ติ๊ก Accessibility ให้ผ่าน แล้วข้อนี้จะเปลี่ยนเป็นอนุญาตแล้วเองทันที ไม่ต้องเปิดแอปใหม่"
                    : string.Empty);
    }

    // ---- permissions -------------------------------------------------------

    /// <summary>Requests one permission, falling back to System Settings when macOS can't ask.</summary>
    /// <remarks>
    /// <para>A consent prompt takes however long the user takes to answer it, so this just awaits it, for at most
    /// two minutes. The after-read re-queries the permission rather than reusing the before-read — reusing it
    /// would still say "not granted" for a permission the user has just allowed in the dialog that appeared.</para>
    ///
    /// <para>A permission without a prompt of its own takes the register-and-open-Settings path instead.
    /// The logged states make that visible.</para>
    /// </remarks>
    private async Task RequestOneAsync(string id, bool openSettingsOnFailure)
    {
        var before = MacPermissions.Read(id);

        if (!before.PromptsUser)
        {
            await RegisterWithoutPromptAsync(id, before, openSettingsOnFailure);
            return;
        }

        // For a prompting permission already denied, macOS does not ask again, so the Settings
        // page is opened even on the request-all path where openSettingsOnFailure is false.
        if (before.State == MacPermissionState.Denied)
        {
            // Asking again returns immediately, so the Request button must still surface the Settings page.
            await MacPermissions.OpenSettingsAsync(id);
            GuideStatus.Text = before.Title + ": เคยกดปฏิเสธไว้ macOS จึงไม่ถามซ้ำ — เปิดหน้าตั้งค่าให้แล้ว ติ๊ก CyvoVik ในรายการ";
            _logger?.Info($"[permissions] {id} already denied -> opened settings");
            return;
        }

        GuideStatus.Text = $"กำลังขอ {before.Title} — ถ้ามีหน้าต่างของ macOS เด้งขึ้นมา ให้กดอนุญาต";

        // The token bounds the wait on an unanswered prompt at two minutes; disposing it when the
        // method returns releases its timer.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var granted = await MacPermissions.RequestAsync(id, timeout.Token);
        // Read again after the request instead of reusing before: before still says "not granted"
        // for a permission the user has just allowed in the dialog.
        var after = MacPermissions.Read(id);

        _logger?.Info($"[permissions] {id}: request -> {granted}, state {before.State} -> {after.State}");

        if (after.Granted)
        {
            GuideStatus.Text = $"{after.Title}: อนุญาตแล้ว ✓";
            return;
        }

        if (openSettingsOnFailure) await MacPermissions.OpenSettingsAsync(id);
        // Only these three ids get the "turn the switch on in Settings" wording; any other id that
        // stays ungranted just reports that permission was not given.
        GuideStatus.Text = id is "screen-recording" or "accessibility" or "input-monitoring"
            ? $"{after.Title}: macOS ขอให้เปิดสวิตช์ในหน้าตั้งค่า — ติ๊ก CyvoVik แล้วกด “ตรวจสถานะอีกครั้ง”"
            : $"{after.Title}: ยังไม่ได้รับสิทธิ์";
    }

    /// <summary>The Request path for permissions macOS gives no consent window.</summary>
    /// <remarks>
    /// No prompt can be asked for, so registering the app and opening Settings is the whole job — described
    /// honestly rather than with the prompting wording the other permissions use. An app already denied is not
    /// touched: calling the request again would only re-register it for no reason.
    /// </remarks>
    private async Task RegisterWithoutPromptAsync(string id, MacPermissionStatus before, bool openSettings)
    {
        // Denied here means the app is already in the list with its switch off, so the request is
        // not repeated; only Settings is offered.
        if (before.State == MacPermissionState.Denied)
        {
            _logger?.Info($"[permissions] {id}: already registered, not requesting again");
            if (openSettings) await MacPermissions.OpenSettingsAsync(id);
            GuideStatus.Text = $"{before.Title}: ชื่อ CyvoVik อยู่ในรายการแล้ว เหลือติ๊กสวิตช์ในหน้าตั้งค่า — หรือติ๊ก Accessibility ข้อ 2 ก็ผ่านเหมือนกัน";
            return;
        }

        var registered = await MacPermissions.RequestAsync(id);
        var after = MacPermissions.Read(id);
        _logger?.Info($"[permissions] {id}: register -> {registered}, state {before.State} -> {after.State}");

        if (after.Granted)
        {
            GuideStatus.Text = $"{after.Title}: อนุญาตแล้ว ✓";
            return;
        }

        if (openSettings) await MacPermissions.OpenSettingsAsync(id);

        GuideStatus.Text = openSettings
            ? $"{after.Title}: macOS ไม่มีหน้าต่างขออนุญาตสำหรับสิทธิ์นี้ — เพิ่มชื่อ CyvoVik เข้าไปในรายการให้แล้ว ให้ติ๊กสวิตช์ในหน้าที่เพิ่งเปิดขึ้น ถ้าไม่เห็นชื่อ กด + แล้วเลือกแอปจากปุ่ม “เปิดตำแหน่งแอป”"
            : $"{after.Title}: เพิ่มชื่อเข้าไปในรายการแล้ว — ต้องติ๊กสวิตช์เองในหน้าตั้งค่า";
    }

    /// <summary>Opens Finder at the running bundle so it can be dragged onto an empty permission list.</summary>
    private async void Reveal_Click(object? sender, RoutedEventArgs e)
    {
        var found = await MacPermissions.RevealInFinderAsync();
        GuideStatus.Text = found
            ? "เปิด Finder ที่ตำแหน่งแอปแล้ว — ในหน้าตั้งค่า กด + แล้วลาก CyvoVik ลงไป"
            : "หาตำแหน่งแอปไม่เจอ (กำลังรันแบบไม่ได้อยู่ใน .app)";
    }

    /// <summary>Opens the Settings page for one row.</summary>
    private async void OpenSettings_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        var status = MacPermissions.Read(id);
        await MacPermissions.OpenSettingsAsync(id);
        GuideStatus.Text = $"เปิดหน้า {status.Title} แล้ว — ติ๊ก CyvoVik ในรายการ แล้วกลับมากด “ตรวจสถานะอีกครั้ง”";
    }

    /// <summary>
    /// Removes every grant and denial against this bundle and relaunches the app.
    /// </summary>
    /// <remarks>
    /// The relaunch is what makes it actually work: starting the process again from a clean record is how the
    /// user sees the consent dialogs again. When the relaunch fails, the user is told to reopen the app themselves.
    /// </remarks>
    private async void Reset_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        ResetButton.IsEnabled = false;

        try
        {
            // ResetAllAsync reports both success and a message; the message is shown whether or
            // not the reset worked.
            var (ok, detail) = await MacPermissions.ResetAllAsync();
            _logger?.Info($"[permissions] reset all -> {ok}: {detail}");

            if (!ok)
            {
                // On failure the user gets the equivalent tccutil command for this bundle to run
                // by hand.
                GuideStatus.Text = $"{detail} — ลองสั่งเองใน Terminal: tccutil reset All {MacPermissions.BundleIdentifier}";
                RefreshBadges();
                return;
            }

            // The running process has already read the stale state, so the next step is a new process.
            GuideStatus.Text = $"{detail} กำลังเปิดแอปใหม่เพื่อขอสิทธิ์ตั้งแต่ต้น…";
            // Close only after a successful relaunch; on failure the window stays open and tells
            // the user to reopen the app.
            if (await MacPermissions.RelaunchForPermissionsAsync())
            {
                Close();
                return;
            }

            GuideStatus.Text = $"{detail} — เปิดแอปใหม่เองแล้วกด “ขออนุญาตที่จำเป็น”";
            RefreshBadges();
        }
        finally
        {
            // Released in finally so any exit path, including the early return on failure,
            // re-enables the reset button.
            _busy = false;
            ResetButton.IsEnabled = true;
        }
    }

    private void Refresh_Click(object? sender, RoutedEventArgs e)
    {
        RefreshBadges();
        // Only required permissions are counted, so an ungranted optional one still gives the "all
        // granted" message.
        var missing = MacPermissions.ReadRequired().Count(x => !x.Granted);
        GuideStatus.Text = missing == 0
            ? "อนุญาตสิทธิ์ที่จำเป็นครบแล้ว ✓"
            : $"ตรวจสถานะสิทธิ์ใหม่แล้ว — สิทธิ์ที่จำเป็นยังเหลือ {missing} รายการ";
    }

    // ---- display -----------------------------------------------------------

    /// <summary>
    /// The introductory sentence for the row set being shown.
    /// </summary>
    /// <remarks>
    /// When Accessibility or Input Monitoring is among the required rows, the introduction says that Accessibility
    /// is needed too; otherwise only screen recording is required.
    /// <para>
    /// Pure, and taking the rows rather than reading them, so the decision is computed from the same snapshot
    /// it then describes.
    /// </para>
    /// </remarks>
    internal static string IntroFor(IReadOnlyList<MacPermissionStatus> rows)
    {
        // The operator precedence is (Id is "accessibility" or "input-monitoring") && !Optional:
        // an optional Accessibility row does not switch the introduction.
        var needsAccessibility = rows.Any(r => r.Id is "accessibility" or "input-monitoring" && !r.Optional);
        return needsAccessibility ? IntroTapFallback : IntroCarbonOnly;
    }

    // The two introductions IntroFor chooses between.
    public const string IntroCarbonOnly =
        "กด “ขออนุญาตที่จำเป็น” แล้ว macOS จะเด้งคำขอให้กดอนุญาต — สิทธิ์จะไม่ถูกเปิดแทนคุณ · ที่จำเป็นคือบันทึกหน้าจอ "
        + "ส่วนคีย์ลัดทั่วระบบใช้ได้ทันทีโดยไม่ต้องขอสิทธิ์ · "
        + "ข้ออื่นไม่บังคับ: macOS จะถามไมโครโฟนเองตอนเริ่มล่ามสด / บันทึกการประชุมครั้งแรก";

    internal const string IntroTapFallback =
        "กด “ขออนุญาตที่จำเป็น” แล้ว macOS จะเด้งคำขอให้กดอนุญาต — สิทธิ์จะไม่ถูกเปิดแทนคุณ · ที่จำเป็นคือ"
        + "บันทึกหน้าจอ และตอนนี้ต้องใช้ Accessibility ด้วย เพราะคีย์ลัดบางปุ่มต้องใช้ทางสำรองที่ต้องขอสิทธิ์ "
        + "(แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน) (คีย์ลัดอื่นใช้ได้ทันทีโดยไม่ต้องขอสิทธิ์) · "
        + "ข้ออื่นไม่บังคับ: macOS จะถามไมโครโฟนเองตอนเริ่มล่ามสด / บันทึกการประชุมครั้งแรก";

    /// <summary>The introduction's current text — exposed for tests.</summary>
    internal string IntroForTest => IntroText.Text ?? string.Empty;

    /// <summary>Re-reads every permission and paints its row's badge, detail line and button states.</summary>
    private void RefreshBadges()
    {
        var rows = MacPermissions.ReadAll();

        IntroText.Text = IntroFor(rows);

        foreach (var status in rows)
        {
            // Rows are built once; a permission that ReadAll returns now but did not return at
            // construction has no row and is skipped rather than added.
            if (!_rows.TryGetValue(status.Id, out var row)) continue;

            // Arm order matters: Granted and Denied are tested before the optional arm, so an
            // optional permission that was granted or denied still shows its real state, and only
            // its remaining states read "not asked yet".
            var (label, colour) = status.State switch
            {
                MacPermissionState.Granted => ("อนุญาตแล้ว", "#4ADE80"),
                MacPermissionState.Denied when status.PromptsUser => ("เคยปฏิเสธ", "#F87171"),
                MacPermissionState.Denied => ("ยังไม่ติ๊กในตั้งค่า", "#F0B429"),
                MacPermissionState.Restricted => ("ใช้ไม่ได้", "#94A3B8"),
                _ when status.Optional => ("ยังไม่ได้ขอ", "#94A3B8"),
                _ => ("ยังไม่อนุญาต", "#F0B429"),
            };

            row.BadgeText.Text = label;
            row.BadgeText.Foreground = Brush.Parse(colour);
            row.Badge.BorderBrush = Brush.Parse(colour);
            // colour is "#RRGGBB"; dropping the '#' and prefixing "#33" gives an ARGB brush with
            // alpha 0x33, so "#4ADE80" becomes "#334ADE80", a faint tint of the badge's border
            // colour. Every colour in the switch must stay six-digit hex for this to parse.
            row.Badge.Background = Brush.Parse("#33" + colour[1..]);
            row.Detail.Text = status.Detail;
            row.Request.IsEnabled = status.CanRequest;
            row.Settings.IsEnabled = status.State is not MacPermissionState.Restricted;
        }

        // This reads the permissions a second time, so the logged states can differ from the ones
        // just painted if a grant lands in between.
        _logger?.Info("[permissions] state " + string.Join(" ", MacPermissions.ReadAll().Select(x => $"{x.Id}={x.State}"))
            + " | " + MacPermissions.InputMonitoringDiagnostics());
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>One permission row: its card and the few controls that change as its state does.</summary>
    private sealed record Row(
        Border Badge,
        TextBlock BadgeText,
        TextBlock Detail,
        Button Request,
        Button Settings,
        bool PromptsUser,
        bool Optional);
}
