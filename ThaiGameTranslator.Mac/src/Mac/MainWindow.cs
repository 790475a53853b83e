using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Translate;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Interactivity;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Services.Shell;

namespace ThaiGameTranslator.Mac;

public sealed partial class MainWindow : Window, IShell, IShellNotifier
{
    private void Shell_KeyDown(object? sender, KeyEventArgs e)
    {
        // Either Cmd or Ctrl opens the palette, but only with no other modifier held. The key is
        // handled even while the modal blocks the palette, so it does not reach anything
        // underneath.
        if (e.Key == Key.K && (e.KeyModifiers == KeyModifiers.Meta || e.KeyModifiers == KeyModifiers.Control))
        {
            // No palette while the hint modal covers the window.
            if (!HintModalHost.IsVisible) OpenPalette();
            e.Handled = true;
            return;
        }
        // ⌘, opens the mode drawer.
        if (e.Key == Key.OemComma && e.KeyModifiers == KeyModifiers.Meta && !HintModalHost.IsVisible)
        {
            // The palette is closed first so the drawer does not open underneath it.
            ClosePalette();
            OpenModeDrawer();
            e.Handled = true;
            return;
        }
        // Arrow and Enter keys are claimed only while the palette is open. Any other key falls
        // through to the Escape handling below.
        if (ShellPaletteHost.IsVisible && !HintModalHost.IsVisible)
        {
            switch (e.Key)
            {
                case Key.Up: MovePaletteSelection(-1); e.Handled = true; return;
                case Key.Down: MovePaletteSelection(1); e.Handled = true; return;
                // Not awaited; the handler must return at once so the key counts as handled.
                case Key.Enter: RunSelectedPaletteCommandAsync(); e.Handled = true; return;
            }
        }
        if (e.Key != Key.Escape) return;
        // Escape closes only the topmost layer, in order modal, then palette, then drawer. Closing
        // the modal this way does not count as dismissing the hint.
        if (HintModalHost.IsVisible) { CloseHintModal(false); e.Handled = true; }
        else if (ShellPaletteHost.IsVisible) { ClosePalette(); e.Handled = true; }
        else if (ShellDrawerHost.IsVisible) { CloseDrawer(); e.Handled = true; }
    }

    /// The rail header is the brand mark: clicking it switches the dock between its expanded
    /// and collapsed states.
    private void ShellLogo_Click(object? sender, RoutedEventArgs e)
        => SetRailExpanded(!_railExpanded);

    /// Applies the rail width for the expanded or collapsed state — expanded shows the
    /// titled header and the action labels, collapsed shows icons only.
    private void SetRailExpanded(bool expanded)
    {
        _railExpanded = expanded;
        ShellRail.Width = expanded ? RailExpandedWidth : RailCollapsedWidth;
        ShellRailChevron.Data = Geometry.Parse(expanded ? RailChevronLeft : RailChevronRight);

        // The expanded header and the expanded actions (a glyph with its label to the right)
        // are the expanded presentation only.
        ShellRailTitle.IsVisible = expanded;
        ShellRailSearchText.IsVisible = expanded;
        ShellRailPanelText.IsVisible = expanded;
        ShellRailDrawerText.IsVisible = expanded;
        ShellRailCreditText.IsVisible = expanded;
        foreach (var label in ModeList.GetLogicalDescendants().OfType<TextBlock>()
                     .Where(t => t.Classes.Contains("railLabel")))
            label.IsVisible = expanded;
        foreach (var action in new[] { ShellSearchButton, ShellPanelRailButton, ShellDrawerButton, ShellAccountButton })
        {
            action.HorizontalContentAlignment = expanded ? HorizontalAlignment.Left : HorizontalAlignment.Center;
            action.Padding = expanded ? new Thickness(11, 0, 0, 0) : new Thickness(0);
        }
        RefreshAccountTooltip();
    }

    /// Fills the account button's head circle with the signed-in user's initial (first
    /// character of the email, uppercased) — or `?` while signed out — and refreshes the
    /// connection footer and the popup card.
    private void RefreshAccount()
    {
        var email = _host.Session.CurrentUser?.Email;
        // A first character that is not a letter or digit also shows "?", so the avatar never
        // shows punctuation.
        ShellAvatarText.Text = !string.IsNullOrWhiteSpace(email) && char.IsLetterOrDigit(email[0])
            ? char.ToUpperInvariant(email[0]).ToString() : "?";
        RefreshConnection();
        AccountPopupView.Refresh();
    }

    /// Credit text lands per refresh; an unreadable balance while signed in reads as a
    /// connection problem in the footer.
    private void OnCreditsChanged(string? text)
    {
        // A null balance counts as a failure only while signed in. When signed out, a missing
        // balance is expected and clears the flag.
        _creditsFailed = text == null && _host.Session.IsAuthenticated;
        RefreshConnection();
    }

    /// The popup card's credit line changed: the tooltip and the rail both want the fresh text.
    private void OnCreditLineChanged(string line) => RefreshAccountTooltip();

    /// A sign-in/sign-out replaced the identity: repaint the head avatar immediately.
    private void OnAccountChanged()
    {
        var email = _host.Session.CurrentUser?.Email;
        // Unlike RefreshAccount, this also checks IsAuthenticated, so a cached user left behind
        // after sign-out shows "?".
        ShellAvatarText.Text = _host.Session.IsAuthenticated && !string.IsNullOrWhiteSpace(email)
            && char.IsLetterOrDigit(email[0]) ? char.ToUpperInvariant(email[0]).ToString() : "?";
        RefreshConnection();
    }

    /// Repaints the three-state connection footer — a green/amber/gray dot, the matching
    /// label, and the error as tooltip when the license fetch or credit read has failed.
    /// The error is derived, never cached, to avoid a stale diagnostic.
    private void RefreshConnection()
    {
        var signedIn = _host.Session.IsAuthenticated && _host.Session.CurrentUser != null;
        var error = _host.License.LastFetchError;
        // A licence error takes priority over the credit-read message, so only one cause shows in
        // the tooltip.
        if (string.IsNullOrEmpty(error) && _creditsFailed) error = "อ่านยอดเครดิตไม่สำเร็จ — เชื่อมต่อเซิร์ฟเวอร์ไม่ได้";
        // The offline state needs a signed-in user; an error while signed out leaves the footer
        // gray.
        var offline = signedIn && !string.IsNullOrEmpty(error);
        string color, label;
        if (!signedIn) { color = "#8A9AB0"; label = "ยังไม่เข้าสู่ระบบ"; }
        else if (!offline) { color = "#10B981"; label = "เชื่อมต่อแล้ว"; }
        else { color = "#F5B74E"; label = "ออฟไลน์"; }
        ShellConnDot.Fill = Brush.Parse(color);
        ShellConnText.Text = label;
        // The tooltip is set to null when online, so an earlier error does not linger on hover.
        ToolTip.SetTip(ShellConnText, offline ? error : null);
        ToolTip.SetTip(ShellConnDot, offline ? error : null);
        if (!signedIn) ShellAvatarText.Text = "?";
        RefreshAccountTooltip();
    }

    /// The account button hover card: who is signed in and their credit balance, mirrored
    /// into the rail's credit label.
    private void RefreshAccountTooltip()
    {
        var email = _host.Session.CurrentUser?.Email;
        var line = AccountPopupView.CreditLine;
        var signedIn = _host.Session.IsAuthenticated && !string.IsNullOrWhiteSpace(email);
        // The popup card's signed-out text can show up briefly after sign-in, before credits load;
        // a dash is shown in its place.
        if (signedIn && line == "ยังไม่เข้าสู่ระบบ") line = "เครดิตคงเหลือ: —";
        ToolTip.SetTip(ShellAccountButton, signedIn ? $"{email}\n{line}" : "ยังไม่ได้เข้าสู่ระบบ");
        ShellRailCreditText.Text = signedIn ? line : "ยังไม่เข้าสู่ระบบ";
    }

    /// A top-up/purchase flow just converted: pull fresh credits so the account card shows
    /// the purchased balance without a manual refresh.
    public Task RefreshCreditsAsync()
        => Dispatcher.UIThread.CheckAccess()
            ? AccountPopupView.RefreshCreditsAsync()
            : Dispatcher.UIThread.InvokeAsync(AccountPopupView.RefreshCreditsAsync);

    /// The cloud translator reported the quota exceeded: the status line, the error panel
    /// and an alert say that translation is paused.
    private void OnTranslatorQuotaExceeded(object? sender, string message)
    {
        SetStatus("⚠ Cloud quota: " + message);
        AppendPanel(ShellPanelTab.Error, "การแปลผ่านคลาวด์ถูกพักไว้: ใช้งานเกินโควตา (" + message + ") — เปิดแอปใหม่ภายหลังเพื่อแปลต่อ");
        // A fixed alert key, so a repeated quota report can reuse the same alert rather than
        // stacking a new one.
        _alerts.Show("translate.fair_use", ShellAlertCenter.Severity.Warning,
            "ใช้งานเกินโควตาชั่วคราว",
            "การแปลผ่านคลาวด์ถูกพักไว้ (" + message + ") — เปิดแอปใหม่ภายหลังเพื่อแปลต่อ");
    }

    /// The cloud translator rejected the saved license: refresh the license status and
    /// repaint the account state.
    private void OnTranslatorLicenseLapsed(object? sender, string code)
    {
        SetStatus("⚠ License: " + code + " — refreshing...");
        // The HttpClient completion thread is no place for UI work — hop to the UI thread first.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await _host.License.RefreshStatusAsync();
                RefreshAccount();
            }
            catch (Exception e)
            {
                _host.Logger.Warn("[mac-shell] license refresh after lapse failed: " + e.Message);
            }
        });
    }

    /// The cloud translator asked this client to slow down: the alert counts down the
    /// advertised retry delay.
    private void OnTranslatorRateLimited(object? sender, string retryAfter)
    {
        SetStatus("Rate limited (retry in " + retryAfter + ")");
        _alerts.Show("translate.rate_limited", ShellAlertCenter.Severity.Warning,
            "ส่งคำขอถี่เกินไป",
            "เซิร์ฟเวอร์ขอให้รอสักครู่ก่อนแปลต่อ",
            ShellAlertCenter.ParseRetryAfter(retryAfter));
    }

    /// Classifies a translator failure line and raises the matching alert: top-up/upgrade
    /// actions for credit and plan gates, a 30-second cooldown, or a provider outage.
    private void RaiseCreditGateAlert(string line)
    {
        // Lines that do not match a credit gate raise no alert.
        if (ShellAlertCenter.Classify(line) is not { } gate) return;
        var account = _context.Get<IAccountUi>();
        var actions = new List<ShellAlertCenter.AlertAction>();
        switch (gate)
        {
            case ShellAlertCenter.CreditGate.TopUp:
                // Only offer the move the user can actually make.
                if (account != null || HasCommand("account.topup"))
                    actions.Add(new("เติมเครดิต", () => RunAccountAsync(a => a.ShowTopUpAsync(), "account.topup"), Primary: true));
                if (account != null || HasCommand("account.upgrade"))
                    actions.Add(new("อัปเกรดแพ็กเกจ", () => RunAccountAsync(a => a.ShowUpgradeAsync(), "account.upgrade")));
                _alerts.Show("credits.empty", ShellAlertCenter.Severity.Warning,
                    "เครดิตไม่พอ", "เครดิตไม่เพียงพอ กรุณาเติมเครดิตหรืออัปเกรดแพ็กเกจ", actions: actions);
                break;
            case ShellAlertCenter.CreditGate.Upgrade:
                if (account != null || HasCommand("account.upgrade"))
                    actions.Add(new("อัปเกรดแพ็กเกจ", () => RunAccountAsync(a => a.ShowUpgradeAsync(), "account.upgrade"), Primary: true));
                _alerts.Show("credits.plan_required", ShellAlertCenter.Severity.Warning,
                    "ต้องอัปเกรดแพ็กเกจ", "ฟีเจอร์นี้ต้องสมัครสมาชิกแบบเสียเงิน — โปรดอัปเกรดเพื่อเข้าใช้งาน", actions: actions);
                break;
            case ShellAlertCenter.CreditGate.Cooldown:
                _alerts.Show("translate.cooldown", ShellAlertCenter.Severity.Warning,
                    "ส่งคำขอถี่เกินไป", "เซิร์ฟเวอร์ขอให้รอสักครู่ก่อนแปลต่อ", remainingSeconds: 30);
                break;
            case ShellAlertCenter.CreditGate.ProviderDown:
                _alerts.Show("translate.provider_down", ShellAlertCenter.Severity.Error,
                    "ผู้ให้บริการแปลขัดข้องชั่วคราว", "เกิดข้อผิดพลาด กรุณาลองใหม่อีกครั้ง");
                break;
        }
    }

    // ---------------- IShell ----------------

    public string ActiveModeTag => _activeTag;

    internal IModeView? ActiveView => _activeView;

    internal IReadOnlyList<IModeView> Views => _views;

    internal ShellContext Context => _context;

    internal bool ProbeMode { get; set; }

    internal MacMascotService Mascot => _mascot;

    internal ShellAlertCenter Alerts => _alerts;

    public event Action<string>? ModeChanged;

    public event Action? PermissionsChanged;

    public event Action? HotkeysChanged;

    public event Action<ShellPanelTab>? PanelChanged;

    /// Select a mode programmatically. Marshals the selection change to the UI thread,
    /// reusing the same SelectionChanged path as sidebar clicks.
    public void SelectMode(string modeTag)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-enters on the UI thread, so the lookup and the selection change never touch the
            // list off-thread.
            Dispatcher.UIThread.Post(() => SelectMode(modeTag));
            return;
        }
        var item = ModeList.Items.OfType<ListBoxItem>()
            .FirstOrDefault(x => string.Equals(x.Tag as string, modeTag, StringComparison.Ordinal));
        // An unknown tag is ignored, and so is a call made before the list is filled; the current
        // mode stays.
        if (item != null) ModeList.SelectedItem = item;
    }

    private void ModeList_SelectionChanged(object? sender, SelectionChangedEventArgs e) => ApplySelectedMode();

    /// Activates the currently selected rail mode: hides the other views, shows the selected
    /// one, resets the footer state and announces the change.
    private void ApplySelectedMode()
    {
        // With no selected item, the capture mode is used. A tag that is not registered leaves the
        // current view active.
        var tag = (ModeList.SelectedItem as ListBoxItem)?.Tag?.ToString() ?? CaptureModeTag;
        if (!_viewByTag.TryGetValue(tag, out var view)) return;
        // Deactivation runs only on a real switch, so selecting the active mode again does not
        // call OnDeactivated just before OnActivated.
        if (!ReferenceEquals(_activeView, view)) _activeView?.OnDeactivated();
        _activeTag = tag;
        _activeView = view;
        // The mode is saved as soon as it is selected, and SaveWindowPlacement writes it again at
        // close.
        _host.Settings.SourceMode = tag;
        foreach (var v in _views.Where(v => !ReferenceEquals(v, view)).Cast<Control>())
        {
            v.IsVisible = false;
            v.Opacity = 0;
        }
        var next = (Control)view;
        next.IsVisible = true;
        // Pop only the arriving body — opacity alone stepped visibly next to the fading sidebar.
        Dispatcher.UIThread.Post(
            () => ShellTransitions.StartEntrance(ModeContentSlot));
        StatusModeText.Text = view.TitleFor(tag);
        ResetStatusSegments();       // the previous mode's counts must not bleed into this one
        SetProgress(null);           // nor its still-filling bar, nor a stale speed/ETA
        RenderFileTabs();
        view.OnActivated(tag);
        // The arriving mode owns the footer's left — a lingering "Copied." or a sibling's
        // warning would read as this screen's own state.
        ShowStatusText(view.IdleStatusFor(tag));
        AppendPanel(ShellPanelTab.Log, _statusFull);
        // Reopening the drawer while it is visible makes it render against the new active view.
        if (ShellDrawerHost.IsVisible) OpenModeDrawer(); // drawer re-renders for the new scope
        ModeChanged?.Invoke(tag);
    }

    private string ModeTitle(string tag)
    {
        var item = ModeList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == tag);
        // The item's tooltip is used as the title. Without an item or a string tooltip, the raw
        // tag is returned.
        return item is null ? tag : ToolTip.GetTip(item) as string ?? tag;
    }

    /// <summary>
    /// Moves the window to the saved top-left — but only where that point still sits on a
    /// live screen; an unplugged monitor falls back to plain CenterScreen rather than parking
    /// the window off every display. Then applies the persisted size, clamped to the screen.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        var settings = _host.Settings;
        MacScreenInfo? screen = null;
        if (_windowState is { X: { } x, Y: { } y })
        {
            // Probes a point slightly inside the saved top-left corner, so a window whose corner
            // sits exactly on a screen edge still matches a screen.
            screen = MacScreens.ScreenAt(new Point(x + 40, y + 20));
            if (screen is not null)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = MacScreens.ToAvaloniaPosition(new Point(x, y));
            }
        }
        // CenterScreen also covers a first launch, when no position has been saved yet.
        if (screen is null) WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // A zero or negative saved size means nothing was stored, so the window keeps its default
        // size.
        if (settings.MainWindowWidth > 0 && settings.MainWindowHeight > 0)
        {
            // The size is clamped against the screen that holds the window, or else the primary
            // screen. If no screen can be read, a 1440×900 frame is used.
            var visible = (screen ?? MacScreens.Primary())?.VisibleFrame ?? new Rect(0, 0, 1440, 900);
            var (w, h) = ShellWindowState.ClampSize(
                settings.MainWindowWidth, settings.MainWindowHeight,
                MinWidth, MinHeight, visible.Width, visible.Height);
            Width = w;
            Height = h;
        }
    }

    /// <summary>
    /// Persists window placement and the last mode once, at close: the maximized flag always,
    /// size and position only in the normal window state, then the active mode and the panel
    /// height. A failed save is logged.
    /// </summary>
    private void SaveWindowPlacement()
    {
        // Guards against saving twice when more than one closing path calls in, so only the first
        // call writes.
        if (_placementSaved) return;
        _placementSaved = true;
        try
        {
            var settings = _host.Settings;
            // The maximized flag is always saved, but size and position only in the Normal state.
            // This keeps the maximized or minimized frame from overwriting the normal size.
            settings.MainWindowMaximized = WindowState == WindowState.Maximized;
            if (WindowState == WindowState.Normal)
            {
                settings.MainWindowWidth = Math.Round(Width);
                settings.MainWindowHeight = Math.Round(Height);
                var position = MacScreens.FromAvaloniaPosition(Position);
                // The position is kept in the window-state file rather than in settings, and is
                // converted back from Avalonia coordinates, which mirrors the conversion in
                // RestoreWindowPlacement.
                _windowState = _windowState with { X = Math.Round(position.X), Y = Math.Round(position.Y) };
            }
            settings.SourceMode = _activeTag;
            _windowState = _windowState with { PanelHeight = _panelHeight };
            _windowState.Save(_host.DataDirectory, _host.Logger.Info);
            _host.SaveSettings();
            _host.Logger.Info($"[mac-shell] window placement saved size={settings.MainWindowWidth}x{settings.MainWindowHeight} "
                + $"maximized={settings.MainWindowMaximized} pos={_windowState.X},{_windowState.Y} mode={settings.SourceMode} panel={_panelHeight:0}");
        }
        catch (Exception e) { _host.Logger.Warn("[mac-shell] window placement not saved: " + e.Message); }
    }

    /// <summary>
    /// Re-evaluates the banner from the live permission statuses. Shown exactly when a
    /// required permission is missing; the title counts the missing permissions and the
    /// summary names them.
    /// </summary>
    private void RefreshPermissionBanner()
    {
        var required = MacPermissions.ReadRequired();
        var missing = required.Where(p => !p.Granted).ToList();
        PermissionBanner.IsVisible = missing.Count > 0;
        if (missing.Count == 0) return;
        PermissionBannerTitle.Text = $"สิทธิ์ macOS ที่จำเป็นยังไม่ครบ {missing.Count} จาก {required.Count} ข้อ — โหมดที่ต้องใช้สิทธิ์เหล่านี้จะยังทำงานไม่ได้";
        CapabilitySummary.Text = "ยังขาด: " + string.Join(" · ", missing.Select(p => p.Title));
    }

    internal MainWindow.StartupPermissionDecision? LastStartupPermissionDecision { get; private set; }

    /// <summary>
    /// Start-up auto-open rule. Opens the permission window when a required permission is
    /// missing AND the window has never been opened for it. Once the window has been opened
    /// for a missing required permission, later launches stay closed even if that permission
    /// is still not granted: the banner is the standing reminder.
    /// </summary>
    internal async Task RunStartupPermissionCheckAsync(Func<IReadOnlyList<MacPermissionStatus>>? readPermissions = null)
    {
        try
        {
            // Tests inject a reader. The default reads every permission, optional ones included,
            // so the decision can name the optional gaps in its log line.
            var read = readPermissions ?? MacPermissions.ReadAll;
            var decision = DecideStartupPermissionPrompt(read(), _windowState.PermissionsPromptedFor);
            LastStartupPermissionDecision = decision;
            _host.Logger.Info($"[mac-shell] start-up permission check: {decision.Why}");
            // Reference comparison on purpose: the decision returns the same list instance when
            // nothing changed, and a fresh list or null otherwise.
            if (!ReferenceEquals(decision.Remember, _windowState.PermissionsPromptedFor))
            {
                // Persist before opening: if the "already seen" mark were only saved at
                // window-close, a crash between open and close would make the next launch open
                // a fresh window for the same set.
                _windowState = _windowState with { PermissionsPromptedFor = decision.Remember };
                // An injected reader skips the disk write.
                if (readPermissions is null)
                    _windowState.Save(_host.DataDirectory, _host.Logger.Info);
            }
            if (decision.Open)
                await ShowPermissionsAsync(autoRequest: true);
            else
                PermissionsChanged?.Invoke();
        }
        catch (Exception e) { _host.Logger.Warn($"[mac-shell] start-up permission check failed: {e.Message}"); }
    }

    /// <summary>
    /// The pure start-up permission decision. Every required permission granted opens nothing
    /// and clears the remembered set; a required permission missing that the window was
    /// already opened for opens nothing either; a required permission missing outside that
    /// set opens the window and remembers the union. Optional permissions never open it.
    /// </summary>
    internal static StartupPermissionDecision DecideStartupPermissionPrompt(
        IReadOnlyList<MacPermissionStatus> permissions, IReadOnlyList<string>? promptedFor)
    {
        // Sorted by ordinal id so the log text and the remembered set come out in the same order
        // on every launch, whatever order the permission reader returns.
        var missingRequired = permissions
            .Where(p => !p.Optional && !p.Granted).Select(p => p.Id).OrderBy(id => id, StringComparer.Ordinal).ToList();
        var missingOptional = permissions.Where(p => p.Optional && !p.Granted).Select(p => p.Id).ToList();
        var optionalNote = missingOptional.Count == 0 ? ""
            : " · optional not granted (never prompted at start-up): " + string.Join(",", missingOptional);
        // All required permissions granted returns a null Remember, which clears the remembered
        // set. A permission revoked later then counts as new and opens the window again.
        if (missingRequired.Count == 0)
            return new StartupPermissionDecision(
                Open: false, Remember: null, $"every required permission granted{optionalNote}");
        // A null remembered set counts as "never opened for anything", so the first launch with a
        // required permission missing always opens the window.
        var already = promptedFor ?? [];
        // Only ids outside the remembered set can reopen the window. Example: remembered [a,b] and
        // missing [b] gives no new id, so the window stays closed; missing [b,c] gives new [c], so
        // it opens.
        var newMissing = missingRequired.Where(id => !already.Contains(id, StringComparer.Ordinal)).ToList();
        if (newMissing.Count == 0)
            return new StartupPermissionDecision(
                Open: false, Remember: promptedFor,
                $"required missing [{string.Join(",", missingRequired)}] but the window already opened for them — banner only, not re-opened{optionalNote}");
        // Remembers the union, not just the current gap. Example: remembered [a] and missing [b]
        // stores [a,b], so a later launch missing a again does not reopen the window.
        return new StartupPermissionDecision(
            Open: true,
            Remember: already.Union(missingRequired, StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList(),
            $"required missing [{string.Join(",", missingRequired)}] (new: {string.Join(",", newMissing)}) — opening the permission window{optionalNote}");
    }
}
