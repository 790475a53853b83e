using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Mac.Views.Account;

/// <summary>
/// PromptPay (QR) checkout:
/// <list type="bullet">
/// <item><description>Download the QR PNG (one attempt).</description></item>
/// <item><description>Render it via <see cref="Bitmap"/>.</description></item>
/// <item><description>Poll <c>BillingService.GetOrderAsync</c> every 3
///   seconds for up to 10 minutes.</description></item>
/// <item><description>User can close the window mid-checkout. The
///   window exposes <see cref="PaidSuccessfully"/>,
///   <see cref="PaidPlanId"/>, and <see cref="FailureMessage"/> for
///   the caller.</description></item>
/// </list>
/// </summary>
public sealed partial class PromptPayCheckoutWindow : Window
{
    private const int PollIntervalMs = 3000;
    /// <summary>
    /// After this many 3-second poll ticks (≈15 s), reconcile the order
    /// against the payment provider.
    /// </summary>
    private const int ReconcileEveryTicks = 5;
    private const int PollTimeoutMs = 10 * 60 * 1000;

    private readonly BillingService _billing;
    private readonly MacAccountService _account;
    private readonly AppLogger? _logger;
    private readonly string _orderId = string.Empty;
    private readonly string _chargeId;
    private readonly bool _testMode;
    private readonly bool _isAdminOrCeo;

    private CancellationTokenSource? _pollCts;
    private CancellationTokenSource? _qrCts;
    private int _pollTick;
    private Bitmap? _qrBitmap;
    private bool _closed;

    public bool PaidSuccessfully { get; private set; }
    public string? PaidPlanId { get; private set; }
    public string? FailureMessage { get; private set; }
    public long CreditsGrantedFromSimulate { get; private set; }

    public PromptPayCheckoutWindow()
    {
        InitializeComponent();
    }

    public PromptPayCheckoutWindow(MacAccountService account, CheckoutResponse checkout, string label) : this()
    {
        _account = account;
        _billing = account.Billing;
        _logger = account.Host.Logger;
        _orderId = checkout.OrderId;
        _chargeId = checkout.PaymentId;
        _testMode = checkout.TestMode ?? false;
        _isAdminOrCeo = account.IsAdminOrCeo;
        PackageNameText.Text = label;
        // The amount arrives in satang.
        AmountText.Text = $"฿{checkout.Amount / 100m:N2}";
        ConfigureTestModeUi();
        Opened += async (_, _) =>
        {
            _ = LoadQrAsync();
            await StartPollingAsync();
        };
        Closed += (_, _) =>
        {
            _closed = true;
            _pollCts?.Cancel();
            _qrCts?.Cancel();
            _qrBitmap?.Dispose();
        };
    }

    private void ConfigureTestModeUi()
    {
        if (!_testMode)
        {
            TestModePanel.IsVisible = false;
            return;
        }

        TestModePanel.IsVisible = true;
        ChargeIdText.Text = string.IsNullOrEmpty(_chargeId)
            ? "Charge ID: —"
            : "Charge ID: " + _chargeId;
        // Copy and dashboard actions need a charge ID. With none, they stay visible but disabled.
        var hasCharge = !string.IsNullOrEmpty(_chargeId);
        CopyChargeIdButton.IsEnabled = hasCharge;
        OpenDashboardButton.IsEnabled = hasCharge;
        // The simulate button shows only for admin/CEO users, and its handler checks the same flag
        // again.
        SimulatePaidButton.IsVisible = _isAdminOrCeo;
    }

    private async Task LoadQrAsync()
    {
        // Page state — surface "loading" UX before we even start the GET.
        // Cancel any prior in-flight attempt (Retry button reuses this path).
        QrPlaceholder.Text = "กำลังโหลด QR...";
        QrPlaceholder.IsVisible = true;
        ErrorText.IsVisible = false;
        RetryQrButton.IsVisible = false;
        QrImage.Source = null;

        // Cancelling the previous attempt makes its await throw OperationCanceledException, which
        // returns silently. A stale download therefore cannot overwrite the UI of a newer retry.
        _qrCts?.Cancel();
        // The 20-second limit applies to the download only. A timeout shows the error text and the
        // retry button.
        _qrCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var ct = _qrCts.Token;

        // Download — one attempt only.
        byte[] bytes;
        string? contentType;
        try
        {
            (bytes, contentType) = await _billing.GetOrderQrBytesAsync(_orderId, ct);
            _logger?.Info($"[mac-account] qr download success orderId={_orderId} " +
                          $"bytes={bytes.Length} contentType={contentType ?? "(unknown)"}");
        }
        catch (ApiException ex)
        {
            // 404 and 410 get specific wording. Every other status falls back to the generic retry
            // message.
            QrPlaceholder.Text = ex.StatusCode switch
            {
                404 =>   "ยังไม่พบ QR สำหรับออเดอร์นี้ กรุณาลองใหม่",
                410 =>   "ออเดอร์หมดอายุแล้ว กรุณาเริ่มใหม่",
                _ =>    "ไม่สามารถโหลด QR ได้ กรุณาลองใหม่อีกครั้ง",
            };
            ErrorText.Text = $"โหลด QR ผิดพลาด (HTTP {ex.StatusCode}): {ex.Code}";
            ErrorText.IsVisible = true;
            RetryQrButton.IsVisible = true;
            _logger?.Warn($"[mac-account] qr download failed orderId={_orderId} " +
                          $"status={ex.StatusCode} code={ex.Code}");
            return;
        }
        catch (OperationCanceledException)
        {
            // A newer attempt replaced this one; leave the UI to it.
            if (_closed || ct != _qrCts?.Token) return;
            QrPlaceholder.Text = "ไม่สามารถโหลด QR ได้ กรุณาลองใหม่อีกครั้ง";
            ErrorText.Text = "โหลด QR ผิดพลาด: หมดเวลา";
            ErrorText.IsVisible = true;
            RetryQrButton.IsVisible = true;
            _logger?.Warn($"[mac-account] qr download timed out orderId={_orderId}");
            return;
        }
        catch (Exception ex)
        {
            QrPlaceholder.Text = "ไม่สามารถโหลด QR ได้ กรุณาลองใหม่อีกครั้ง";
            ErrorText.Text = $"โหลด QR ผิดพลาด: {ex.Message}";
            ErrorText.IsVisible = true;
            RetryQrButton.IsVisible = true;
            _logger?.Warn($"[mac-account] qr download failed orderId={_orderId} " +
                          $"message={ex.Message}");
            return;
        }

        // Decode. Any failure here = the bytes the server returned aren't a
        // valid image. Surface a clear error rather than a silent
        // broken-image icon.
        try
        {
            // A Bitmap cannot be built from zero bytes. Throwing here routes the empty case into
            // the same render-error UI.
            if (bytes.Length == 0) throw new InvalidOperationException("empty image bytes");
            using var ms = new MemoryStream(bytes, writable: false);
            var bmp = new Bitmap(ms);
            // The old bitmap is disposed only after the new one decodes, so a failed decode never
            // leaves the image bound to a disposed bitmap.
            _qrBitmap?.Dispose();
            _qrBitmap = bmp;
            QrImage.Source = bmp;
            QrPlaceholder.IsVisible = false;
            _logger?.Info($"[mac-account] qr render success orderId={_orderId} " +
                          $"px={bmp.PixelSize.Width}x{bmp.PixelSize.Height}");
        }
        catch (Exception ex)
        {
            QrPlaceholder.Text = "ไม่สามารถโหลด QR ได้ กรุณาลองใหม่อีกครั้ง";
            ErrorText.Text = $"โหลด QR ผิดพลาด: {ex.Message}";
            ErrorText.IsVisible = true;
            RetryQrButton.IsVisible = true;
            _logger?.Warn($"[mac-account] qr render failed orderId={_orderId} " +
                          $"bytes={bytes.Length} contentType={contentType ?? "(unknown)"} " +
                          $"sig=0x{(bytes.Length > 0 ? bytes[0].ToString("X2") : "??")} " +
                          $"message={ex.Message}");
        }
    }

    /// <summary>
    /// Manual retry — same logic as the initial load, just bound to a
    /// failed/blank QR state. Avoids forcing the user to re-open the
    /// whole payment window when the network has a transient hiccup.
    /// </summary>
    private async void RetryQrButton_Click(object? sender, RoutedEventArgs e)
    {
        await LoadQrAsync();
    }

    private async Task StartPollingAsync()
    {
        _pollCts?.Cancel();
        // The timeout lives on the token itself, so every awaited call and delay in the loop stops
        // at the same deadline. At 3000 ms per tick that is at most about 200 polls in 10 minutes,
        // fewer because each request takes time too.
        _pollCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(PollTimeoutMs));
        var ct = _pollCts.Token;

        _pollTick = 0;
        while (!ct.IsCancellationRequested)
        {
            BillingOrderStatus status;
            try
            {
                status = await _billing.GetOrderAsync(_orderId, ct);
            }
            catch (ApiException ex) when (ex.StatusCode == 404 || ex.StatusCode == 410)
            {
                // Order gone or expired remotely. Stop polling and bail.
                StatusText.Text = $"ออเดอร์หมดอายุ ({ex.Code})";
                FailureMessage = ex.Code;
                _logger?.Info($"[mac-account] promptpay order terminal orderId={_orderId} status={ex.StatusCode} code={ex.Code}");
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger?.Warn($"[mac-account] promptpay poll error orderId={_orderId}: {ex.Message}");
                StatusText.Text = "ตรวจสอบสถานะไม่สำเร็จ — กำลังลองอีกครั้ง";
                // A transient poll error does not bump _pollTick, so reconcile timing counts only
                // successful status reads.
                await DelayAsync(PollIntervalMs, ct);
                continue;
            }

            switch (status.Status)
            {
                // "paid" and "fulfilled" are both treated as success. Any status string not listed
                // keeps the loop polling.
                case "paid":
                case "fulfilled":
                    StatusText.Text = "ชำระเงินสำเร็จ";
                    await RefreshLicenseAndCloseAsync(ct);
                    return;
                case "failed":
                    StatusText.Text = "ชำระเงินไม่สำเร็จ";
                    FailureMessage = "charge_failed";
                    return;
                case "expired":
                    StatusText.Text = "ออเดอร์หมดอายุ";
                    FailureMessage = "expired";
                    return;
            }

            // Periodically reconcile the order against the payment
            // provider so a late payment is picked up while the window
            // is still open.
            _pollTick++;
            // With ReconcileEveryTicks = 5, reconcile runs on ticks 5, 10, 15 and so on.
            // Non-terminal statuses such as pending fall through the switch to here.
            if (_pollTick % ReconcileEveryTicks == 0)
            {
                try { await _billing.RefreshOrderAsync(_orderId, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger?.Warn($"[mac-account] promptpay reconcile failed orderId={_orderId}: {ex.Message}");
                }
            }

            await DelayAsync(PollIntervalMs, ct);
        }

        // The loop ends either by an early return for a terminal status or by the token
        // cancelling, which happens when the 10-minute timeout elapses or a newer polling run
        // cancels this one. Only the cancelled path reaches here, so PaidSuccessfully being false
        // marks it as a client-side timeout.
        if (ct.IsCancellationRequested && !PaidSuccessfully)
        {
            StatusText.Text = "หมดเวลา รอการชำระเงิน";
            FailureMessage = "client_timeout";
        }
    }

    private async Task RefreshLicenseAndCloseAsync(CancellationToken ct)
    {
        try
        {
            var status = await _account.Host.License.RefreshStatusAsync("payment_paid", ct);
            PaidPlanId = status?.License?.Plan;
        }
        catch (Exception ex)
        {
            _logger?.Warn("[mac-account] license refresh after paid failed: " + ex.Message);
        }

        // This is set even when the licence refresh failed, because the payment itself is
        // confirmed. PaidPlanId may then stay null.
        PaidSuccessfully = true;

        // Linger 800 ms so the user sees the success copy before
        // the window closes.
        try { await Task.Delay(800, ct); } catch (OperationCanceledException) { }

        // The result is true only on this path. CancelButton closes with false.
        Close(true);
    }

    private static async Task DelayAsync(int ms, CancellationToken ct)
    {
        // Cancellation is swallowed so the loop's own condition decides whether to exit, instead
        // of an exception escaping the loop.
        try { await Task.Delay(ms, ct); }
        catch (OperationCanceledException) { /* swallow — caller checks ct */ }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        // An earlier terminal reason such as expired or charge_failed is preserved. Only an open
        // checkout is recorded as user_cancelled.
        if (!PaidSuccessfully && string.IsNullOrEmpty(FailureMessage))
        {
            FailureMessage = "user_cancelled";
        }
        _logger?.Info($"[mac-account] promptpay window closed by user orderId={_orderId}");
        Close(false);
    }

    private async void CopyChargeIdButton_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_chargeId)) return;
        try
        {
            var clipboard = Clipboard;
            // A null clipboard is skipped, but the "copied" status is still shown.
            if (clipboard != null) await clipboard.SetTextAsync(_chargeId);
            StatusText.Text = "คัดลอก Charge ID แล้ว";
        }
        catch (Exception ex)
        {
            _logger?.Warn("[mac-account] copy chargeId failed: " + ex.Message);
        }
    }

    private async void OpenDashboardButton_Click(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_chargeId)) return;
        // The dashboard URL is the same regardless of the order; the
        // user finds the specific charge by searching the ID we copied.
        var ok = await MacSystemInfo.OpenAsync(
            "https://dashboard.omise.co/", _logger == null ? null : new Action<string>(_logger.Info));
        if (!ok)
        {
            StatusText.Text = "เปิดหน้า Dashboard ไม่ได้";
        }
    }

    private async void SimulatePaidButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!_isAdminOrCeo) return;
        // The button is disabled during the request to prevent a double simulate. It is re-enabled
        // only on failure, since success closes the window.
        SimulatePaidButton.IsEnabled = false;
        try
        {
            StatusText.Text = "กำลังจำลองการชำระเงิน...";
            var res = await _billing.DevSimulatePaidAsync(_orderId);
            _logger?.Info($"[mac-account] qr testmode simulatePaid " +
                          $"orderId={_orderId} status={res.Status} " +
                          $"creditsGranted={res.CreditsGranted}");
            // Capture the server-reported credit count so the caller
            // can apply it to the host's cached status.
            CreditsGrantedFromSimulate = res.CreditsGranted;

            // CancellationToken.None keeps the 800 ms linger independent of the polling timeout.
            await RefreshLicenseAndCloseAsync(CancellationToken.None);
        }
        catch (ApiException ex)
        {
            StatusText.Text = ex.StatusCode switch
            {
                403 => "ฟีเจอร์นี้ใช้ได้เฉพาะใน Test Mode เท่านั้น",
                404 => "ไม่พบออเดอร์",
                _ => $"จำลองชำระเงินไม่สำเร็จ: {ex.Code}",
            };
            SimulatePaidButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"จำลองชำระเงินไม่สำเร็จ: {ex.Message}";
            SimulatePaidButton.IsEnabled = true;
        }
    }
}
