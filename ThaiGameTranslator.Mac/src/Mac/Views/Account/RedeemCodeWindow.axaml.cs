/*
 * A modal-style Avalonia window lets a signed-in user type a coupon code and sends it to the
 * backend. Pressing Enter or the redeem button runs the same click handler. A busy flag blocks
 * repeat submissions while the request is in flight. A done flag turns the button into a close
 * button after a successful redeem. Success or failure is shown as a coloured status panel with a
 * title and body, and a success also starts a credit refresh and, when a feature was unlocked, a
 * license refresh.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Mac.Views.Account;

/// <summary>
/// Thai / English redeem window for code campaigns.
/// </summary>
public sealed partial class RedeemCodeWindow : Window
{
    /// <summary>
    /// Supplies the API client and logger through Host, plus the refresh calls used after a
    /// successful redeem.
    /// </summary>
    private readonly MacAccountService _account;
    /// <summary>
    /// True while a redeem request is in flight, so a second click or Enter press is ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only after a successful redeem; from then on the redeem button just closes the window.
    /// </summary>
    private bool _done;

    /// <summary>
    /// Exposed so the opener can check, after the window closes, whether a code was accepted.
    /// </summary>
    public bool Redeemed { get; private set; }

    public RedeemCodeWindow()
    {
        InitializeComponent();
    }

    public RedeemCodeWindow(MacAccountService account) : this()
    {
        _account = account;
        Opened += (_, _) => CodeInputBox.Focus();
    }

    private void CodeInputBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking the key handled stops the text box from processing Enter itself, and routing
            // through the click handler keeps the busy and done guards in one place.
            e.Handled = true;
            OnRedeemClick(sender!, new RoutedEventArgs());
        }
    }

    private async void OnRedeemClick(object sender, RoutedEventArgs e)
    {
        if (_done)
        {
            Close();
            return;
        }
        if (_busy)
        {
            return;
        }

        // Surrounding whitespace is trimmed, so a blank or whitespace-only entry is rejected here
        // without a network call.
        var code = (CodeInputBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(code))
        {
            ShowStatusError("รูปแบบคูปองไม่ถูกต้อง", "กรุณากรอกรหัสคูปอง");
            return;
        }

        SetBusy(true);
        ShowStatusInfo("กำลังตรวจสอบคูปอง...", "กรุณารอสักครู่");

        var logger = _account.Host.Logger;
        try
        {
            // After 15 seconds the token cancels the request, and the resulting
            // OperationCanceledException is caught below as a timeout message.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            var result = await _account.Host.ApiClient.RedeemCodeAsync(code, timeout.Token);
            // A null result, a false Success flag or missing Data all get the same generic error,
            // and the finally block re-enables input.
            if (result is null || !result.Success || result.Data is null)
            {
                ShowStatusError("ระบบขัดข้องชั่วคราว", "กรุณาลองใหม่อีกครั้ง");
                return;
            }

            var unlockedFeature = result.Data.FeatureUnlocked;
            // A non-blank FeatureUnlocked selects the unlock message; otherwise the credit message
            // formats CreditsAdded with "0.##", so 5 shows as "5", 2.5 as "2.5" and 1.234 as
            // "1.23".
            var unlocked = !string.IsNullOrWhiteSpace(unlockedFeature);

            if (unlocked)
            {
                ShowStatusSuccess(
                    "ปลดล็อกสำเร็จ",
                    string.IsNullOrWhiteSpace(result.Data.Message)
                        ? $"บัญชีนี้ใช้ฟีเจอร์ \"{unlockedFeature}\" ได้แล้ว"
                        : result.Data.Message!);
            }
            else
            {
                ShowStatusSuccess(
                    "รับเครดิตฟรีสำเร็จ",
                    $"คุณได้รับ {result.Data.CreditsAdded:0.##} เครดิต เครดิตถูกเพิ่มเข้าบัญชีแล้วและไม่มีวันหมดอายุ");
            }

            logger.Info($"[mac-account] redeem success added={result.Data.CreditsAdded} feature={unlockedFeature ?? "-"} balance={result.Data.CreditStatus?.CreditBalance}");

            // Clearing _busy here makes the finally block skip SetBusy(false), which would
            // otherwise restore the redeem label and re-enable the input that is disabled just
            // below.
            _busy = false;
            _done = true;
            Redeemed = true;

            RedeemButton.Content = "ตกลง";
            RedeemButton.IsEnabled = true;
            CodeInputBox.IsEnabled = false;

            // The refresh is discarded rather than awaited, so the success state is shown without
            // waiting for it.
            _ = RefreshAfterRedeemAsync(unlocked);
        }
        catch (OperationCanceledException)
        {
            ShowStatusError("ระบบขัดข้องชั่วคราว", "กรุณาลองใหม่อีกครั้ง (timeout)");
        }
        catch (ApiException ex)
        {
            var (title, body) = MapApiErrorToThai(ex.Code, ex.Message, ex.RetryAfterSeconds);
            ShowStatusError(title, body);
            logger.Info($"[mac-account] redeem failed code={ex.Code} status={ex.StatusCode}");
        }
        catch (Exception ex)
        {
            ShowStatusError("ระบบขัดข้องชั่วคราว", "กรุณาลองใหม่อีกครั้ง");
            logger.Info($"[mac-account] redeem threw {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Only the failure paths reach here with _busy still true, so only they get the button
            // and input back.
            if (_busy)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Credits are refreshed on every successful redeem; the license is refreshed afterwards, and
    /// only when a feature was unlocked.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshAfterRedeemAsync(bool featureUnlocked)
    {
        await _account.RefreshCreditsAsync("redeem_success");
        if (featureUnlocked)
        {
            await _account.RefreshLicenseAsync("redeem_feature");
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        RedeemButton.IsEnabled = !busy;
        CodeInputBox.IsEnabled = !busy;
        RedeemButton.Content = busy ? "กำลังตรวจสอบ..." : "ใช้คูปอง";
    }

    private void ShowStatusInfo(string title, string body)
    {
        SetStatus(title, body, Color.FromRgb(34, 211, 238));
    }

    private void ShowStatusSuccess(string title, string body)
    {
        SetStatus(title, body, Color.FromRgb(34, 197, 94));
    }

    private void ShowStatusError(string title, string body)
    {
        SetStatus(title, body, Color.FromRgb(251, 113, 133));
    }

    private void SetStatus(string title, string body, Color accent)
    {
        StatusPanel.IsVisible = true;
        // The accent colour is reused at alpha 20 for the panel fill and at alpha 85 for its
        // border, while the title uses the full colour.
        StatusPanel.Background = new SolidColorBrush(Color.FromArgb(20, accent.R, accent.G, accent.B));
        StatusPanel.BorderBrush = new SolidColorBrush(Color.FromArgb(85, accent.R, accent.G, accent.B));
        StatusTitle.Text = title;
        StatusTitle.Foreground = new SolidColorBrush(accent);
        StatusBody.Text = body;
    }

    /// <summary>
    /// Translates backend error codes to customer-facing Thai messages,
    /// with a fallback for unknown codes.
    /// </summary>
    internal static (string Title, string Body) MapApiErrorToThai(string code, string? fallback, int? retryAfterSeconds)
    {
        // A null code becomes an empty string and falls through to the default case.
        switch (code ?? "")
        {
            case "INVALID_REDEEM_CODE_FORMAT":
                return ("รูปแบบคูปองไม่ถูกต้อง", "กรุณาตรวจสอบรหัสและลองอีกครั้ง");
            case "REDEEM_CODE_NOT_FOUND":
                return ("ไม่พบคูปอง", "ไม่พบคูปองนี้ กรุณาตรวจสอบรหัสอีกครั้ง");
            case "REDEEM_CODE_ALREADY_USED":
                return ("ใช้คูปองแล้ว", "คุณใช้คูปองนี้ไปแล้ว");
            case "REDEEM_CODE_EXPIRED":
                return ("คูปองหมดอายุ", "คูปองนี้หมดอายุแล้ว");
            case "REDEEM_CODE_USAGE_LIMIT_REACHED":
                return ("คูปองเต็มแล้ว", "คูปองนี้ถูกใช้งานครบจำนวนแล้ว");
            case "REDEEM_CODE_DISABLED":
                return ("คูปองถูกปิดใช้งาน", "คูปองนี้ถูกปิดใช้งานชั่วคราว");
            case "REDEEM_CODE_PLAN_NOT_ALLOWED":
                return ("ใช้คูปองไม่ได้", "คูปองนี้ไม่สามารถใช้กับแพ็กเกจปัจจุบันได้");
            case "REDEEM_CODE_FEATURE_ALREADY_OWNED":
                return ("ปลดล็อกไว้แล้ว", "บัญชีนี้ใช้ฟีเจอร์นี้ได้อยู่แล้ว คูปองยังไม่ถูกใช้");
            case "REDEEM_RATE_LIMITED":
            {
                // With RetryAfterSeconds of 30, a suffix containing 30 is appended to the body;
                // without a value, nothing is added.
                var retry = retryAfterSeconds.HasValue ? $" (ลองอีก {retryAfterSeconds.Value} วินาที)" : "";
                return ("ลองถี่เกินไป", "คุณลองใช้คูปองถี่เกินไป กรุณาลองใหม่ภายหลัง" + retry);
            }
            default:
                // Unknown codes show the exception message as the body when it is non-empty,
                // otherwise a generic retry message.
                return ("ระบบขัดข้องชั่วคราว", string.IsNullOrEmpty(fallback) ? "กรุณาลองใหม่อีกครั้ง" : fallback!);
        }
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        CodeInputBox.Focus();
    }

    private void CodeInputBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var text = CodeInputBox.Text ?? string.Empty;
        var upper = text.ToUpperInvariant();
        if (text != upper)
        {
            // Replacing Text moves the caret, so its position is saved and restored. The
            // reassignment raises TextChanged again, but the text is then already uppercase and
            // nothing is rewritten.
            var caret = CodeInputBox.CaretIndex;
            CodeInputBox.Text = upper;
            CodeInputBox.CaretIndex = caret;
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the window whatever state the redeem is in.
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
