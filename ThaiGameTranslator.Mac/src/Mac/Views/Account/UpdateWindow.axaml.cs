using Avalonia.Controls;
using Avalonia.Interactivity;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Shell;

namespace ThaiGameTranslator.Mac.Views.Account;

/// <summary>
/// Force/soft update dialog. Changelog list, latest version, and an update path:
/// download the installer, verify SHA-256, launch it, then close.
/// </summary>
public sealed partial class UpdateWindow : Window
{
    private readonly VersionCheckResponse _resp;
    private readonly bool _forced;
    private readonly MacUpdateInstaller _installer;
    private readonly AppLogger _logger;
    private readonly MacDownloadManager _downloads;
    private CancellationTokenSource? _cts;
    private bool _busy;

    /// <summary>True when the user picked a download action (Install/Download).</summary>
    public bool UserChoseDownload { get; private set; }

    /// <summary>True when the user closed a forced update without downloading.</summary>
    public bool UserChoseExit { get; private set; }

    /// <summary>True once the verified installer was launched.</summary>
    public bool InstallerLaunched { get; private set; }

    /// <summary>True when the installer already downloaded + hash-verified the file before closing.</summary>
    public bool VerifiedInDialog { get; private set; }

    /// <summary>
    /// Soft update only: the user chose "ดาวน์โหลด" and the download was handed to the
    /// app-wide background queue, after which this dialog closed itself. Never set when
    /// the download ran inside the dialog.
    /// </summary>
    public bool HandedToBackground { get; private set; }


    public UpdateWindow()
    {
        // Avalonia XAML loader requires the parameterless ctor for previewer / <Window> tags.
        InitializeComponent();
    }

    public UpdateWindow(VersionCheckResponse resp, MacUpdateInstaller installer, AppLogger logger,
                        MacDownloadManager? downloads = null)
    {
        InitializeComponent();
        _resp = resp;
        // A missing CanContinue flag forces the update too, so the dialog is forced whenever the
        // user may not keep using the current version.
        _forced = resp.UpdateRequired || !resp.CanContinue;
        _installer = installer;
        _logger = logger;
        _downloads = downloads;

        VersionText.Text = $"เวอร์ชันปัจจุบัน: {resp.Current}  →  เวอร์ชันใหม่: {resp.LatestVersion ?? "-"}";
        // A null changelog becomes an empty list, so the list shows no items instead of holding a
        // null source.
        ChangelogList.ItemsSource = resp.Changelog ?? new List<string>();
        DownloadUrlText.Text = string.IsNullOrWhiteSpace(resp.DownloadUrl)
            ? "(ไม่มี URL ดาวน์โหลด)"
            : resp.DownloadUrl;
        Sha256Text.Text = string.IsNullOrEmpty(resp.Sha256) ? string.Empty : $"SHA-256: {resp.Sha256}";

        if (_forced)
        {
            Title = "ต้องอัปเดต — elritec";
            TitleText.Text = "ต้องอัปเดตก่อนใช้งานต่อ";
            ForceText.IsVisible = true;
            LaterButton.IsVisible = false;
            DownloadButton.IsVisible = false; // auto-starts; RETRY covers failures
            // The technical details are hidden in forced mode, so the URL link is not reachable
            // there.
            TechDetailsPanel.IsVisible = false; // keep the forced dialog calm
            // Exit is shown now but disabled. ShowFailure or the no-URL path enables it later.
            ExitButton.IsVisible = true; // shown now (disabled) so cleanup leaves a consistent state
            ExitButton.IsEnabled = false; // during the auto-download; enabled on failure
            ProgressPanel.IsVisible = true;

            // Auto-start download when the window opens so the user is not asked to click
            // before the app updates itself.
            Opened += async (_, _) => await StartDownloadAsync(autoInstall: true);
        }
        else if (string.IsNullOrWhiteSpace(resp.DownloadUrl))
        {
            // No URL means no install/download path. Keep the dialog usable for reading
            // the changelog.
            DownloadButton.IsEnabled = false;
        }

        if (installer is not null)
            Opened += async (_, _) =>
            {
                // Failing to build the install note only logs a warning. The exception would
                // otherwise escape an async void event handler.
                try
                {
                    (string installNote, string forcedHeadline) = await Task.Run(() =>
                        (installer.InstallExplanation(null, null, null, _forced),
                         installer.ForcedUpdateHeadline(null, null)));
                    MacInstallNoteText.Text = installNote;
                    MacInstallNoteText.IsVisible = true;
                    // The forced headline replaces ForceText only in forced mode. In soft mode
                    // ForceText is hidden anyway.
                    if (_forced)
                        ForceText.Text = forcedHeadline;
                }
                catch (Exception ex)
                {
                    _logger?.Warn($"[mac-account] update: install note failed: {ex.Message}");
                }
            };

        // Best-effort cancel on close (covers window X). Must NOT mutate _busy here:
        // StartDownloadAsync's finally is the sole completion path and handles cleanup.
        Closing += (_, _) =>
        {
            // Forced-update user intent is recorded while the window is still open,
            // synchronously, before Close() proceeds.
            if (_forced && !UserChoseDownload)
                UserChoseExit = true;

            // Cancelling is best-effort. Any exception here is swallowed so closing always goes
            // ahead.
            try { _cts?.Cancel(); }
            catch { /* ignore */ }
        };
    }

    /// <summary>
    /// Shows this window modally over a visible owner; without one, shows it topmost
    /// and completes when it closes.
    /// </summary>
    public async Task ShowAsync(Window? owner)
    {
        // The dialog is shown modally only over an owner that is visible. A hidden or null owner
        // falls back to a topmost window.
        if (owner is { IsVisible: true })
        {
            await ShowDialog(owner);
            return;
        }

        Topmost = true;
        var closed = new TaskCompletionSource();
        // Subscribes before Show() so the task completes whenever the window closes.
        Closed += (_, _) => closed.TrySetResult();
        Show();
        Activate();
        await closed.Task;
    }

    private async Task StartDownloadAsync(bool autoInstall)
    {
        // Guards against re-entry from Retry, Download and the auto-start handler. _busy is
        // cleared only in the finally below, so a second call while one is running returns at
        // once.
        if (_busy) return;
        _busy = true;

        ErrorText.IsVisible = false;
        RetryButton.IsVisible = false;
        ProgressPanel.IsVisible = true;
        // Forced update: while the download is in progress the user gets no way to
        // exit before the new version is ready. ExitButton stays disabled until the
        // download fails (then re-enabled alongside RETRY).
        if (_forced)
            ExitButton.IsEnabled = false;
        DownloadButton.IsEnabled = false;

        try
        {
            // With no installer or no URL there is nothing to download. Exit is enabled here so a
            // forced dialog never leaves the user stuck without any enabled button.
            if (_installer is null || string.IsNullOrWhiteSpace(_resp.DownloadUrl))
            {
                ProgressStatusText.Text = "ไม่มี URL ดาวน์โหลด — กรุณาติดต่อผู้ดูแล";
                DownloadProgressBar.IsIndeterminate = false;
                DownloadProgressBar.Value = 0;
                ExitButton.IsEnabled = true;
                return;
            }

            // Each attempt gets a fresh token source. A retry disposes the one left by the
            // previous failed or cancelled run before replacing it.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;

            // "latest" stands in for the version when the response has none.
            string target = _installer.GetTargetPath(_resp.DownloadUrl, _resp.LatestVersion ?? "latest");
            var progress = new Progress<(long read, long? total)>(t =>
            {
                // A missing or zero total would make the ratio meaningless, so the bar switches to
                // indeterminate and shows only the bytes read.
                if (t.total.HasValue && t.total.Value > 0)
                {
                    DownloadProgressBar.IsIndeterminate = false;
                    // Converts bytes to a percentage for the 0–100 bar. For example, 5 MB read of
                    // 20 MB gives 25.
                    DownloadProgressBar.Value = (double)t.read / t.total.Value * 100.0;
                    ProgressByteText.Text = $"{FormatBytes(t.read)} / {FormatBytes(t.total.Value)}";
                }
                else
                {
                    DownloadProgressBar.IsIndeterminate = true;
                    ProgressByteText.Text = $"ดาวน์โหลดแล้ว {FormatBytes(t.read)}";
                }
            });

            ProgressStatusText.Text = "กำลังดาวน์โหลดอัปเดต...";
            DownloadProgressBar.IsIndeterminate = true;
            _logger?.Info($"[mac-account] update download start url={_resp.DownloadUrl} target={MacLogPrivacy.Scrub(target)}");

            // Run the download off the UI thread, then come back to update the bar.
            await Task.Run(() => _installer.DownloadAsync(_resp.DownloadUrl, target, progress, ct), ct);

            ProgressStatusText.Text = "กำลังตรวจสอบไฟล์...";
            // Verification runs after the download finishes and before any launch, so an installer
            // that fails the hash check is never opened.
            bool verified = await _installer.VerifyAsync(target, _resp.Sha256, ct);
            if (!verified)
            {
                // Hash mismatch — delete the tampered file before surfacing the error.
                try { File.Delete(target); } catch { }
                throw new InvalidOperationException("SHA-256 ไม่ตรง — ไฟล์อาจเสียหายหรือถูกแก้ไข");
            }

            DownloadProgressBar.IsIndeterminate = false;
            DownloadProgressBar.Value = 100;

            // These flags are set before any Close() below. The Closing handler then sees
            // UserChoseDownload and does not mark a forced dialog as an exit.
            UserChoseDownload = true;
            VerifiedInDialog = true;

            if (autoInstall)
            {
                // Forced startup update: no second popup. Launch the verified installer and close.
                ProgressStatusText.Text = "เริ่มติดตั้ง — แอปจะปิดเองและตัวติดตั้งจะเปิดขึ้นมา";
                bool opened = await _installer.LaunchAsync(target);
                if (!opened)
                    throw new InvalidOperationException(
                        $"เปิดตัวติดตั้งไม่สำเร็จ — กรุณาเปิดไฟล์ด้วยตัวเองที่ {target}");

                InstallerLaunched = true;
                // Close() raises Closing, which cancels _cts. The download has already finished,
                // so that cancel has no effect on this run.
                Close();
                return;
            }

            // Soft update: ask what to do with the now-verified installer.
            string installNote = await Task.Run(() => _installer.InstallExplanation(null, null, null, false));
            bool install = await MacModalDialog.ConfirmAsync(
                this,
                "พร้อมติดตั้งอัปเดต",
                $"ดาวน์โหลด CyvoVik {_resp.LatestVersion} เสร็จและตรวจสอบไฟล์แล้ว\n\n" +
                $"พร้อมติดตั้ง — ปิดแอปเพื่อติดตั้งตอนนี้?\n\n{installNote}",
                confirmText: "ติดตั้งเลย (แอปจะปิด)",
                cancelText: "ภายหลัง");

            // Declining keeps the verified file on disk and only closes the dialog.
            // InstallerLaunched stays false.
            if (!install)
            {
                // Defer: keep the verified file.
                _logger?.Info($"[mac-account] update ready, install later path={MacLogPrivacy.Scrub(target)}");
                Close();
                return;
            }

            ProgressStatusText.Text = "เริ่มติดตั้ง — แอปจะปิดเองและตัวติดตั้งจะเปิดขึ้นมา";
            bool launched = await _installer.LaunchAsync(target);
            if (!launched)
                throw new InvalidOperationException(
                    $"เปิดตัวติดตั้งไม่สำเร็จ — กรุณาเปิดไฟล์ด้วยตัวเองที่ {target}");

            InstallerLaunched = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // Closing the window during a download cancels _cts, so a closed dialog also ends up
            // here.
            ProgressStatusText.Text = "ยกเลิกการดาวน์โหลด";
            ShowFailure(null);
        }
        catch (Exception ex)
        {
            _logger?.Warn($"[mac-account] update download failed: {ex.Message}");
            ProgressStatusText.Text = "ดาวน์โหลดไม่สำเร็จ";
            ShowFailure(ex.Message);
        }
        finally
        {
            // This is the only place _busy is reset. It runs on success, failure and cancellation
            // alike.
            _busy = false;
        }
    }

    private void ShowFailure(string? error)
    {
        DownloadProgressBar.IsIndeterminate = false;
        if (!string.IsNullOrEmpty(error))
        {
            ErrorText.Text = error;
            ErrorText.IsVisible = true;
        }

        // Show the "ลองใหม่" retry button, restore the install button,
        // and make sure the exit option stays available.
        RetryButton.IsVisible = true;
        ExitButton.IsEnabled = true;
        // In a forced update, Download stays hidden and disabled, so Retry is the only way to
        // restart.
        DownloadButton.IsEnabled = !_forced;
    }

    /// <summary>
    /// A forced retry still auto-installs. A soft retry asks again once the file is verified.
    /// </summary>
    private async void RetryButton_Click(object? sender, RoutedEventArgs e)
        => await StartDownloadAsync(autoInstall: _forced);

    private async void DownloadButton_Click(object? sender, RoutedEventArgs e)
    {
        // Soft update + background manager available: hand the download off to the
        // app-wide background queue and close immediately. Every other path (forced
        // update, or no manager) keeps the in-dialog download.
        if (!_forced && _downloads is not null && !string.IsNullOrWhiteSpace(_resp.DownloadUrl))
        {
            // The same "latest" fallback is used here when the version is missing.
            _downloads.StartUpdate(_resp.DownloadUrl, _resp.LatestVersion ?? "latest",
                _resp.Sha256, _resp.InstallerSizeBytes);
            _logger?.Info($"[mac-account] update download handed to the background manager latest={_resp.LatestVersion}");
            UserChoseDownload = true;
            // UserChoseDownload is also set, so callers checking only that flag treat the hand-off
            // as a download choice.
            HandedToBackground = true;
            Close();
            return;
        }

        await StartDownloadAsync(autoInstall: false);
    }

    private void LaterButton_Click(object? sender, RoutedEventArgs e) => Close();

    private void ExitButton_Click(object? sender, RoutedEventArgs e)
    {
        UserChoseExit = true;
        Close();
    }

    private async void DownloadUrlText_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_resp.DownloadUrl))
            await MacSystemInfo.OpenAsync(_resp.DownloadUrl, _logger is null ? null : _logger.Info);
    }

    private static string FormatBytes(long bytes)
    {
        const double mb = 1024.0 * 1024.0;
        const double gb = mb * 1024.0;
        // Uses binary units. For example, 1536 bytes gives "1.5 KB" and 3 221 225 472 bytes gives
        // "3.00 GB".
        if (bytes >= gb) return $"{bytes / gb:0.00} GB";
        if (bytes >= mb) return $"{bytes / mb:0.0} MB";
        if (bytes >= 1024.0) return $"{bytes / 1024.0:0.0} KB";
        // Values under 1024 are shown as whole bytes with no decimals.
        return $"{bytes} B";
    }
}
