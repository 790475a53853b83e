using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Account;

namespace ThaiGameTranslator.Mac.Views.Shell
{
    /// <summary>
    /// Account header shown in a compact flyout under the credit chip: the signed-in email,
    /// the plan badge and plan info, and the credit card, all rendered through the shared
    /// <see cref="CreditDisplay"/>. The `account.*` commands are registered on the shell.
    /// </summary>
    public sealed partial class AccountPopup : UserControl
    {
        private static readonly IBrush CreditAccent = Brush.Parse("#4CC8E9");
        private static readonly IBrush CreditLow = Brush.Parse("#FACC15");
        private static readonly IBrush CreditMuted = Brush.Parse("#64748B");

        private ShellContext? _ctx;
        private MacAccountService? _account;
        private MacAccountUi? _ui;
        /// <summary>
        /// Holds whether the last credit read failed while signed in, so a repeated failure does
        /// not log again.
        /// </summary>
        private bool _creditReadFailed;

        /// <summary>The full credit line for the shell (chip title / subscription card).</summary>
        public string CreditLine { get; private set; } = "ยังไม่เข้าสู่ระบบ";

        /// <summary>Raised with the short credit value when it changes.</summary>
        public event Action<string>? CreditsChanged;
        /// <summary>Raised with the full credit line when it changes.</summary>
        public event Action<string>? CreditLineChanged;
        /// <summary>Raised after logout or when the account falls back to the signed-out state.</summary>
        public event Action? SignedOut;
        /// <summary>The shell closes this flyout — account actions open their own window.</summary>
        public event Action? CloseRequested;
        /// <summary>Raised on every repaint so the shell can refresh its account-dependent views.</summary>
        public event Action? AccountChanged;

        public AccountPopup()
        {
            InitializeComponent();
            // The flyout presenter is only an ancestor once the control is in the visual tree, so
            // styling it in the constructor would find nothing.
            AttachedToVisualTree += (_, _) => StyleFlyoutPresenter();
        }

        public void Attach(ShellContext context)
        {
            _ctx = context;
            _account = MacAccountService.For(context.Host);
            _ui = new MacAccountUi(context, _account);

            context.Register<IAccountUi>(_ui);
            context.Register<ILicenseInfo>(_account);

            context.Shell.RegisterCommand("account.upgrade", "อัปเกรดแพ็กเกจ", _ui.ShowUpgradeAsync);
            context.Shell.RegisterCommand("account.topup", "เติมเครดิต", _ui.ShowTopUpAsync);
            context.Shell.RegisterCommand("account.redeem", "คูปอง / Redeem", _ui.ShowRedeemAsync);
            context.Shell.RegisterCommand("account.buy-video-license", "ไลเซนส์จัดการวีดีโอ", _ui.BuyVideoLicenseAsync);
            // Same handler as account.buy-video-license, but it passes false.
            context.Shell.RegisterCommand("account.buy-video-license-direct", "ซื้อไลเซนส์จัดการวีดีโอ", () => _ui.BuyVideoLicenseAsync(false));
            context.Shell.RegisterCommand("account.refresh", "รีเฟรชบัญชีและเครดิต", () => _account.RefreshAllAsync("command"));

            // Subscribed before the timers start, so the first change they report already repaints
            // the panel.
            _account.Changed += Repaint;
            _account.EnsureProtectedTimersStarted("mainwindow_attach");
            // The protected timers are stopped when the owner window closes, which ties their
            // lifetime to that window.
            context.Owner.Closed += (_, _) => _account.StopProtectedTimers("mainwindow_closed");
            context.Host.Logger.Info("[mac-account] account popup attached: IAccountUi + ILicenseInfo registered, commands account.upgrade/topup/redeem/buy-video-license(-direct)/refresh");
            // The first paint runs after every registration, so the panel shows the current state
            // without waiting for a Changed event.
            Repaint();
        }

        /// <summary>Called when the account button is clicked (shell decides the popup owner).</summary>
        public void Refresh()
        {
            Repaint();
            _ = RefreshCreditsAsync();
        }

        /// <summary>Refreshes the credit balance; a failed read keeps the last number and logs
        /// one status line until a read succeeds again.</summary>
        public async Task RefreshCreditsAsync()
        {
            if (_account == null) return;
            var credits = await _account.RefreshCreditsAsync("shell_refresh");
            // A null read only counts as a failure while signed in; a signed-out null is expected
            // and must not log.
            bool failed = credits == null && _account.IsAuthenticated;
            // Logs only on the change from succeeding to failing, so repeated failed reads add one
            // log line rather than one per refresh.
            if (failed && !_creditReadFailed)
                _ctx?.Shell.AppendPanel(ShellPanelTab.Log, "อ่านยอดเครดิตไม่สำเร็จ — แสดงเป็น — ไว้ก่อน");
            _creditReadFailed = failed;
            Repaint();
        }

        /// <summary>
        /// Starts as "\0", which no real rail value equals, so the first Repaint always raises
        /// CreditsChanged even when the first value is empty.
        /// </summary>
        private string _lastCreditsText = "\0";

        private void Repaint()
        {
            if (_account == null) return;
            bool authed = _account.IsAuthenticated;
            string? email = _account.User?.Email;
            EmailText.Text = authed && !string.IsNullOrWhiteSpace(email) ? email : "(ไม่ได้เข้าสู่ระบบ)";
            LogoutButton.IsEnabled = authed;
            UpgradeButton.Content = authed ? "อัปเกรดแพ็กเกจ" : "เข้าสู่ระบบ";
            ToolTip.SetTip(UpgradeButton, authed ? "ดูแพ็กเกจและอัปเกรด" : "เข้าสู่ระบบเพื่อใช้บัญชีและเครดิต");

            var badge = authed ? _account.Badge : null;
            // With no badge, or when signed out, the neutral grey is used, the same colour the
            // markup sets for the initial badge.
            var accent = Color.Parse(badge?.AccentHex ?? "#94A3B8");
            // The badge fill is the accent colour at alpha 0x33, about 20% opacity, so the border
            // and text stay the solid accent over a faint tint.
            PlanBadge.Background = new SolidColorBrush(Color.FromArgb(0x33, accent.R, accent.G, accent.B));
            PlanBadge.BorderBrush = new SolidColorBrush(accent);
            PlanBadgeText.Foreground = new SolidColorBrush(accent);
            PlanBadgeText.Text = badge?.Label ?? "—";
            PlanInfoText.Text = _account.LicenseInfoLine;

            var credits = _account.Credits;
            var latest = credits.LatestSnapshot;
            bool latestFailed = credits.LastRefreshFailed || !string.IsNullOrEmpty(_account.Host.License.LastFetchError);
            var d = CreditDisplay.Compute(authed, credits.CurrentBalance, latestFailed, latest?.LifetimeGranted ?? 0, latest?.LifetimeSpent ?? 0);
            // A default tone means normal and gets the accent brush; Low gets yellow and every
            // other tone gets the muted brush.
            SetCredit(d.Label, d.Value, d.Tone == default ? CreditAccent : (d.Tone == CreditTone.Low ? CreditLow : CreditMuted), d.Tip);

            // Notify the shell only when the values change.
            string railValue = d.RailValue;
            string line = authed ? d.Line : "ยังไม่เข้าสู่ระบบ";
            // The change is worked out before CreditLine is overwritten, so the comparison is
            // against the previous line.
            bool lineChanged = line != CreditLine;
            CreditLine = line;
            if (railValue != _lastCreditsText)
            {
                _lastCreditsText = railValue;
                CreditsChanged?.Invoke(railValue);
            }
            if (lineChanged) CreditLineChanged?.Invoke(line);
            // This is raised on every repaint, even when no credit value changed.
            AccountChanged?.Invoke();
        }

        /// <summary>Sets the credit label, value, value colour and the shared hover tooltip.</summary>
        private void SetCredit(string label, string value, IBrush valueBrush, string tip)
        {
            CreditLabelText.Text = label;
            CreditsText.Text = value;
            CreditsText.Foreground = valueBrush;
            ToolTip.SetTip(CreditsText, tip);
            ToolTip.SetTip(CreditLabelText, tip);
        }

        /// <summary>Theme the hosting flyout presenter:
        /// dark bg · border · 8 radius · tight padding instead of the default flyout chrome.</summary>
        private void StyleFlyoutPresenter()
        {
            // Does nothing when the control is hosted outside a flyout.
            if (this.FindAncestorOfType<FlyoutPresenter>() is not { } presenter) return;
            presenter.Background = Brush.Parse("#181C22");
            presenter.BorderBrush = Brush.Parse("#2A3140");
            presenter.BorderThickness = new Thickness(1);
            presenter.CornerRadius = new CornerRadius(8);
            presenter.Padding = new Thickness(14, 12);
        }

        private async void Upgrade_Click(object? sender, RoutedEventArgs e)
        {
            if (_ctx == null || _ui == null || _account == null) return;
            // The flyout closes first, because the upgrade and sign-in flows open their own
            // windows.
            CloseRequested?.Invoke();
            if (_account.IsAuthenticated)
                await _ui.ShowUpgradeAsync();
            else
                await SignInInPlaceAsync();
        }

        /// <summary>Confirm → logout → login window on top. A cancelled login closes the app;
        /// a successful one goes through the post-sign-in checks.</summary>
        private async void Logout_Click(object? sender, RoutedEventArgs e)
        {
            if (_ctx == null || _account == null) return;
            CloseRequested?.Invoke();
            string email = _account.User?.Email is { Length: > 0 } e2 ? e2 : "บัญชีนี้";
            if (!await _ctx.Shell.ConfirmAsync("ออกจากระบบ",
                    $"ต้องการออกจากระบบ {email} ใช่ไหม?\n" +
                    "• งานแปลที่กำลังทำอยู่จะถูกหยุด\n" +
                    "• ต้องเข้าสู่ระบบใหม่ก่อนใช้งานครั้งถัดไป", "ออกจากระบบ", "ยกเลิก", danger: true)) return;
            _ctx.Shell.SetStatus("กำลังออกจากระบบ...");
            // Repaint runs after the awaited logout so the panel shows the signed-out state before
            // the login dialog appears.
            await _account.LogoutAsync();
            Repaint();
            SignedOut?.Invoke();
            bool success = await new LoginWindow(_ctx.Host).ShowDialog<bool>(_ctx.Owner);
            // A cancelled re-login closes the owner window, which shuts the app instead of leaving
            // it signed out.
            if (!success)
            {
                _ctx.Host.Logger.Info("[mac-account] re-login cancelled — closing the app (Windows parity)");
                _ctx.Owner.Close();
                return;
            }
            if (!await FinishSignInAsync()) return;
            _ctx.Shell.SetStatus("เข้าสู่ระบบใหม่เรียบร้อย");
            _ctx.Host.Logger.Info("[mac-account] re-login done user=" + MacLogPrivacy.User(_account.User?.Email));
        }

        /// <summary>Sign-in from the signed-out state: try restoring the stored session first;
        /// on a dead session or network error offer the login window; when nothing was restored
        /// show the login window directly.</summary>
        private async Task SignInInPlaceAsync()
        {
            if (_ctx == null || _account == null) return;
            // Disposed at the end of the method, so the interactive sign-in scope also ends on
            // every early return.
            using var interactive = _account.BeginInteractiveSignIn();
            var outcome = await MacSessionRestore.RunAsync(
                _ctx.Host, MacStartupCoordinator.SessionRestoreTimeout,
                msg => _ctx.Host.Logger.Info(msg));
            // API errors and timeouts share one prompt; choosing another account falls
            // through to the login window below.
            if (outcome is SessionRestoreOutcome.ApiError or SessionRestoreOutcome.ApiTimeout)
            {
                bool switchAccount = await _ctx.Shell.ConfirmAsync(
                    "เชื่อมต่อเซิร์ฟเวอร์ไม่ได้", "ไม่สามารถเชื่อมต่อเซิร์ฟเวอร์ได้ในขณะนี้\n\nลองใหม่ภายหลัง หรือเข้าสู่ระบบด้วยบัญชีอื่น",
                    "เข้าสู่ระบบด้วยบัญชีอื่น", "ปิด");
                _ctx.Host.Logger.Info($"[mac-account] sign-in in place: restore={outcome} → {(switchAccount ? "login window" : "closed")}");
                if (!switchAccount) return;
                // Treated as not restored so the login-window branch below runs.
                outcome = SessionRestoreOutcome.NotRestored;
            }
            if (outcome == SessionRestoreOutcome.NotRestored)
            {
                bool success = await new LoginWindow(_ctx.Host).ShowDialog<bool>(_ctx.Owner);
                if (!success) return;
            }
            // Also runs after a successful restore that skipped the login window.
            bool accepted = await FinishSignInAsync();
            // This is cleared whenever a session exists afterwards, even when the post-sign-in
            // checks rejected it.
            if (_account.IsAuthenticated) _account.StartedOffline = false;
            if (!accepted) return;
            _ctx.Shell.SetStatus("เข้าสู่ระบบเรียบร้อย");
        }

        /// <summary>Post-sign-in checks: accepted → repaint and refresh credits; still signed in
        /// but rejected → the app closes; signed out → show the login window again.
        /// Returns true when sign-in was accepted.</summary>
        private async Task<bool> FinishSignInAsync()
        {
            if (_ctx == null || _account == null) return false;
            if (!await _account.AfterReloginAsync(_ctx.Owner))
            {
                // Rejected while still signed in means the device limit was hit, and the app
                // closes instead of offering another login.
                if (_account.IsAuthenticated)
                {
                    _ctx.Host.Logger.Info("[mac-account] device limit after sign-in: ปิดแอป — closing the app");
                    _ctx.Owner.Close();
                    return false;
                }
                Repaint();
                SignedOut?.Invoke();
                _ctx.Shell.SetStatus("ออกจากระบบแล้ว — เข้าสู่ระบบด้วยบัญชีอื่น");
                if (!await new LoginWindow(_ctx.Host).ShowDialog<bool>(_ctx.Owner)) return false;
                // Recurses once for each further login. Cancelling the login window ends the loop
                // with false.
                return await FinishSignInAsync();
            }
            Repaint();
            // Not awaited, so sign-in completes without waiting for the balance read.
            _ = RefreshCreditsAsync();
            return true;
        }
    }
}
