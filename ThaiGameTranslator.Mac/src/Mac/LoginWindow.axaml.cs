using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Mac;

/// <summary>
/// Login / register window for the Mac app.
/// Shown at startup when no valid session exists; on success <see cref="Succeeded"/>
/// is true and the caller continues to the main window on the same session.
///
/// A third <see cref="Step.Verify"/> mode handles email verification: after an
/// EMAIL_NOT_VERIFIED response (login) or RequiresEmailVerification (register), the
/// window swaps the login/register forms away for an OTP input panel driven by the
/// <see cref="Views.Account.OtpInputBox"/> control + Resend cooldown timer.
/// </summary>
public sealed partial class LoginWindow : Window
{
    private static readonly IBrush Muted = Brush.Parse("#94A3B8");
    private static readonly IBrush Danger = Brush.Parse("#EF4444");
    private static readonly IBrush Accent = Brush.Parse("#22D3EE");

    private const string VerifyButtonIdleText = "ยืนยันรหัส";
    private const string VerifyButtonLoadingText = "กำลังยืนยัน...";
    private const string ResendButtonIdleText = "ส่งใหม่";
    private const string ResendButtonLoadingText = "กำลังส่ง...";

    private enum Step { Login, Register, Verify }

    private readonly MacAppHost _host;
    private readonly DispatcherTimer _resendTimer;
    private Step _step = Step.Login;
    private RegisterResult? _pendingVerify;
    private int _resendRemainingSec;
    private bool _submitInFlight;

    /// <summary>
    /// True once a session established or the user entered a valid verify
    /// code. Drives the caller's "continue to main window" decision.
    /// </summary>
    public bool Succeeded { get; private set; }

    public LoginWindow() : this(new MacAppHost()) { }

    public LoginWindow(MacAppHost host)
    {
        _host = host;
        InitializeComponent();

        _resendTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _resendTimer.Tick += OnResendTick;

        // The window just observes the events the OTP box raises.
        OtpInput.CodeChanged += (_, _) =>
        {
            if (_step == Step.Verify)
                SubmitButton.IsEnabled = OtpInput.IsComplete;
        };
        OtpInput.EnterPressed += (_, _) =>
        {
            if (OtpInput.IsComplete)
                Submit_Click(this, new RoutedEventArgs());
        };

        // Fade-in once shown (the card starts transparent in axaml).
        Opened += (_, _) =>
        {
            LoginCard.Opacity = 1;
            EmailBox.Focus();
            _host.Logger.Info("[mac-account] login window opened");
        };
        Closed += (_, _) => _resendTimer.Stop();
    }

    /// <summary>
    /// Show the window and wait until the user closes it. Returns true if
    /// login succeeded; false if the user cancelled.
    /// </summary>
    public Task<bool> ShowStandaloneAsync()
    {
        var closed = new TaskCompletionSource<bool>();
        // Closed can fire from Finish (Succeeded true), Cancel (false) or the window's own close
        // button (false). TrySetResult tolerates the handler running more than once.
        Closed += (_, _) => closed.TrySetResult(Succeeded);
        Show();
        Activate();
        return closed.Task;
    }

    /// <summary>
    /// Succeeded must be set before Close, because the Closed handler in ShowStandaloneAsync reads
    /// it synchronously during Close.
    /// </summary>
    private void Finish()
    {
        Succeeded = true;
        _resendTimer.Stop();
        Close(true);
    }

    // ---- Step switching (login <-> register) --------------------------------

    private void ShowLogin_Click(object sender, RoutedEventArgs e) => SetStep(Step.Login);
    private void ShowRegister_Click(object sender, RoutedEventArgs e) => SetStep(Step.Register);

    /// <summary>
    /// Once in Verify, this method can only re-enter Verify. Leaving verification is only possible
    /// through Finish or closing the window, never through the tabs.
    /// </summary>
    private void SetStep(Step step)
    {
        // Don't let the user pop sideways out of an in-progress verify.
        if (_step == Step.Verify && step != Step.Verify)
            return;

        _step = step;
        LoginForm.IsVisible = step == Step.Login;
        RegisterForm.IsVisible = step == Step.Register;
        VerifyForm.IsVisible = step == Step.Verify;

        // Tabs are disabled while verifying so the user can't accidentally
        // switch to a half-finished register/login attempt.
        LoginTab.IsEnabled = RegisterTab.IsEnabled = step != Step.Verify;
        LoginTab.Classes.Set("selected", step == Step.Login);
        RegisterTab.Classes.Set("selected", step == Step.Register);

        ResendButton.IsVisible = step == Step.Verify;
        CancelButton.IsVisible = step != Step.Verify;

        SubmitButton.Content = step switch
        {
            Step.Register => "ลงทะเบียน",
            Step.Verify => VerifyButtonIdleText,
            _ => "เข้าสู่ระบบ",
        };
        // In Verify, Submit stays disabled until all OTP digits are present. CodeChanged keeps it
        // in sync after that.
        SubmitButton.IsEnabled = step != Step.Verify || OtpInput.IsComplete;
        if (step != Step.Verify)
            SetStatus(string.Empty, false);

        if (step == Step.Login)
            EmailBox.Focus();
        else if (step == Step.Register)
            RegisterEmailBox.Focus();
    }

    /// <summary>
    /// Enter in any field funnels into the same submit path, so the in-flight guard in SubmitAsync
    /// also covers key repeats. Marking the event handled stops the key reaching the TextBox as
    /// well.
    /// </summary>
    private void Field_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            e.Handled = true;
            Submit_Click(sender!, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Test seam — let unit tests substitute a hook that records or simulates
    /// the verify network call without going through MacAccountService.
    /// </summary>
    internal Func<string, string, Task>? VerifyOverrideForTest { get; set; }

    /// <summary>Test seam — OTP box for synthesizing keystrokes.</summary>
    internal Views.Account.OtpInputBox OtpBoxForTest => OtpInput;

    /// <summary>Test seam — current status text, normalized to empty when unset.</summary>
    internal string OtpStatusForTest => OtpStatusText.Text ?? string.Empty;

    /// <summary>Diagnostics — number of submit invocations rejected by the re-entrance guard.</summary>
    internal int IgnoredSubmits { get; private set; }

    // ---- Submit handling ----------------------------------------------------

    private async void Submit_Click(object sender, RoutedEventArgs e) => await SubmitAsync();

    /// <summary>
    /// Re-entrance guard: a click, the Enter key and the OTP box's EnterPressed can all arrive
    /// while an await is pending. A second call is counted in IgnoredSubmits and dropped instead of
    /// queued. The flag is cleared in finally, so a thrown step does not lock the button.
    /// </summary>
    internal async Task SubmitAsync()
    {
        if (_submitInFlight)
        {
            IgnoredSubmits++;
            _host.Logger.Info($"[mac-account] submit ignored — step {_step} already in flight");
            return;
        }
        _submitInFlight = true;
        try
        {
            switch (_step)
            {
                case Step.Register:
                    await SubmitRegisterAsync();
                    break;
                case Step.Verify:
                    await SubmitVerifyAsync();
                    break;
                default:
                    await SubmitLoginAsync();
                    break;
            }
        }
        finally { _submitInFlight = false; }
    }

    private async Task SubmitLoginAsync()
    {
        var email = (EmailBox.Text ?? string.Empty).Trim();
        var password = PasswordBox.Text ?? string.Empty;
        if (!Validate(email, password, out var error)) { SetStatus(error, true); return; }

        SetBusy(true, "กำลังเข้าสู่ระบบ...");
        try
        {
            await _host.Session.LoginAsync(email, password);
            _host.Logger.Info("[mac-account] login ok");
            Finish();
        }
        catch (ApiException ex) when (string.Equals(ex.ErrorCode, "EMAIL_NOT_VERIFIED", StringComparison.Ordinal) || ex.RequiresEmailVerification == true)
        {
            // EMAIL_NOT_VERIFIED — send the user into the OTP input screen
            // with whatever the envelope carried, defaulting when the
            // backend omits a field.
            var envelopeEmail = ex.Email ?? email;
            // Any field the error envelope omits falls back to a default: the typed email, a
            // client-side mask, 600 s expiry and a 60 s resend cooldown. With these defaults the
            // Resend button starts locked for 60 seconds.
            var verify = new RegisterResult
            {
                RequiresEmailVerification = ex.RequiresEmailVerification ?? true,
                Email = envelopeEmail,
                MaskedEmail = string.IsNullOrWhiteSpace(ex.MaskedEmail)
                    ? FallbackMaskEmail(envelopeEmail)
                    : ex.MaskedEmail!,
                VerificationExpiresInSeconds = ex.VerificationExpiresInSeconds ?? 600,
                ResendCooldownSeconds = ex.ResendCooldownSeconds ?? 60,
                Message = "ส่งรหัสยืนยันไปที่อีเมลแล้ว กรุณากรอกรหัสเพื่อเข้าใช้งาน",
            };

            // Mark the session as pending verification before swapping
            // to the verify step.
            if (_host.Session.GateState != AuthGateState.PendingEmailVerification)
                _host.Session.MarkLoginPendingEmailVerification(verify.Email, verify.MaskedEmail);

            _host.Logger.Info("[mac-account] login → email verification required");
            EnterVerifyMode(verify);
        }
        catch (ApiException ex)
        {
            _host.Logger.Info($"[mac-account] login failed code={ex.Code} status={ex.StatusCode}");
            SetStatus(FriendlyMessage(ex), true);
        }
        catch (Exception ex)
        {
            SetStatus("เชื่อมต่อไม่ได้: " + ex.Message, true);
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    private async Task SubmitRegisterAsync()
    {
        var email = (RegisterEmailBox.Text ?? string.Empty).Trim();
        var password = RegisterPasswordBox.Text ?? string.Empty;
        var confirm = RegisterConfirmBox.Text ?? string.Empty;
        if (!Validate(email, password, out var error)) { SetStatus(error, true); return; }
        if (password != confirm) { SetStatus("รหัสผ่านยืนยันไม่ตรงกัน", true); return; }

        SetBusy(true, "กำลังลงทะเบียน...");
        try
        {
            // A register response without RequiresEmailVerification sends the user back to the
            // login tab. The email is prefilled there and focus moves to the password.
            var reg = await _host.Session.RegisterAsync(email, password);
            if (reg.RequiresEmailVerification)
            {
                EnterVerifyMode(reg);
            }
            else
            {
                SetStep(Step.Login);
                SetStatus(string.IsNullOrWhiteSpace(reg.Message)
                    ? "ลงทะเบียนสำเร็จ กรุณาเข้าสู่ระบบ"
                    : reg.Message, false);
                EmailBox.Text = reg.Email;
                PasswordBox.Focus();
            }
        }
        catch (ApiException ex)
        {
            SetStatus(FriendlyMessage(ex), true);
        }
        catch (Exception ex)
        {
            SetStatus("ลงทะเบียนไม่สำเร็จ: " + ex.Message, true);
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    // ---- Verify step --------------------------------------------------------

    private void EnterVerifyMode(RegisterResult result)
    {
        _pendingVerify = result;
        SetStep(Step.Verify);

        VerifyMaskedEmailText.Text = result.MaskedEmail;
        OtpInput.Clear();
        SetStatus(string.Empty, false);
        SetOtpStatus(string.IsNullOrWhiteSpace(result.Message)
            ? "ส่งรหัสยืนยันไปที่อีเมลแล้ว"
            : result.Message, Muted);

        StartResendCooldown(result.ResendCooldownSeconds);
    }

    /// <summary>
    /// Design preview helper. Drives the verify-mode UI without going
    /// through a real backend response.
    /// </summary>
    internal void PreviewVerifyMode(string maskedEmail)
    {
        EnterVerifyMode(new RegisterResult
        {
            RequiresEmailVerification = true,
            Email = "preview@example.com",
            MaskedEmail = maskedEmail,
            ResendCooldownSeconds = 60,
            Message = "ส่งรหัสยืนยันไปที่อีเมลแล้ว กรุณากรอกรหัสเพื่อเข้าใช้งาน",
        });
    }

    /// <summary>
    /// Negative or zero seconds leave Resend usable immediately with no timer. Otherwise the label
    /// counts down, for example "ส่งใหม่ (60)" and then "(59)" after one tick.
    /// </summary>
    private void StartResendCooldown(int seconds)
    {
        _resendRemainingSec = Math.Max(0, seconds);
        if (_resendRemainingSec == 0)
        {
            ResendButton.IsEnabled = true;
            ResendButton.Content = ResendButtonIdleText;
            _resendTimer.Stop();
            return;
        }

        ResendButton.IsEnabled = false;
        ResendButton.Content = $"{ResendButtonIdleText} ({_resendRemainingSec})";
        _resendTimer.Start();
    }

    private void OnResendTick(object? sender, EventArgs e)
    {
        // The tick clamps at zero and stops the timer. The button is re-enabled only on the tick
        // that reaches zero, never earlier.
        _resendRemainingSec--;
        if (_resendRemainingSec <= 0)
        {
            _resendRemainingSec = 0;
            _resendTimer.Stop();
            ResendButton.IsEnabled = true;
            ResendButton.Content = ResendButtonIdleText;
            return;
        }
        ResendButton.Content = $"{ResendButtonIdleText} ({_resendRemainingSec})";
    }

    private async Task SubmitVerifyAsync()
    {
        // This can only be hit if Verify was entered without EnterVerifyMode. Every normal path
        // sets _pendingVerify first.
        if (_pendingVerify is null)
        {
            SetOtpStatus("ไม่มีคำขอยืนยันรอดำเนินการ", Danger);
            return;
        }
        if (!OtpInput.IsComplete)
        {
            SetOtpStatus("กรุณากรอกรหัส 6 หลัก", Danger);
            return;
        }

        // The code is captured before the box is disabled, so edits made during the await cannot
        // change what is sent.
        var code = OtpInput.Code;
        SubmitButton.Content = VerifyButtonLoadingText;
        SubmitButton.IsEnabled = false;
        OtpInput.IsEnabled = false;
        SetOtpStatus(string.Empty, Muted);
        Cursor = new Cursor(StandardCursorType.Wait);

        try
        {
            if (VerifyOverrideForTest is { } hook)
            {
                await hook(_pendingVerify.Email, code);
            }
            else
            {
                await _host.Session.VerifyEmailAsync(_pendingVerify.Email, code);
            }

            // Reset the license binding, clear stale credit values, then
            // fetch plan + credits.
            var account = MacAccountService.For(_host);
            try { _host.License.Reset(); } catch { }
            try { account.Credits.Clear("verify_email"); } catch { }

            await account.RefreshLicenseAsync("verify_email");
            await account.RefreshCreditsAsync("verify_email");

            _host.Logger.Info(
                $"[mac-account] AccountState applied reason=verify_email " +
                $"plan={account.Plan.PlanId} " +
                $"credits={(account.Credits.CurrentBalance < 0 ? "(unset)" : ((long)account.Credits.CurrentBalance).ToString())} " +
                $"isPaid={account.Plan.IsPaid} isUsable={account.Plan.IsUsable} " +
                $"source={account.Plan.Source}");

            Finish();
        }
        catch (ApiException ex)
        {
            SetOtpStatus(FriendlyOtpMessage(ex), Danger);
            // The boxes are cleared only on API rejections such as a wrong or expired code. On
            // transport errors the digits stay, so the user can resubmit.
            OtpInput.Clear();
        }
        catch (Exception ex)
        {
            SetOtpStatus("ยืนยันไม่สำเร็จ: " + ex.Message, Danger);
        }
        finally
        {
            Cursor = null;
            OtpInput.IsEnabled = true;
            SubmitButton.Content = VerifyButtonIdleText;
            // Submit is re-enabled only if the box still holds a complete code. After a rejection
            // the box was just cleared, so Submit stays disabled.
            SubmitButton.IsEnabled = OtpInput.IsComplete;
        }
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingVerify is null) return;

        ResendButton.IsEnabled = false;
        ResendButton.Content = ResendButtonLoadingText;
        SetOtpStatus(string.Empty, Muted);

        try
        {
            var result = await _host.Session.ResendOtpAsync(_pendingVerify.Email);
            // An empty masked email from the resend response keeps the previous mask, so the label
            // never goes blank.
            _pendingVerify.MaskedEmail = result.MaskedEmail is { Length: > 0 }
                ? result.MaskedEmail
                : _pendingVerify.MaskedEmail;
            VerifyMaskedEmailText.Text = _pendingVerify.MaskedEmail;
            // A missing retry-after defaults to a 60 s cooldown. On ApiException the same default
            // applies, so a rate-limited resend still locks the button.
            StartResendCooldown((int?)result.RetryAfterSeconds ?? 60);
            SetOtpStatus("ส่งรหัสใหม่ไปที่อีเมลแล้ว", Muted);
        }
        catch (ApiException ex)
        {
            // Rate limiting is the realistic case here; the envelope's
            // retryAfterSeconds becomes the cooldown timer.
            var retryAfterSeconds = (int)(ex.RetryAfterSeconds ?? 60);
            StartResendCooldown(retryAfterSeconds);
            SetOtpStatus(FriendlyOtpMessage(ex), Danger);
        }
        catch (Exception ex)
        {
            // Non-API failures unlock Resend immediately with no cooldown.
            ResendButton.IsEnabled = true;
            ResendButton.Content = ResendButtonIdleText;
            SetOtpStatus("ส่งใหม่ไม่สำเร็จ: " + ex.Message, Danger);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _resendTimer.Stop();
        Close(false);
    }

    // ---- Validation & message mapping ---------------------------------------

    internal static bool Validate(string email, string password, out string error)
    {
        if (string.IsNullOrWhiteSpace(email)) { error = "กรุณากรอกอีเมล"; return false; }
        if (!email.Contains('@')) { error = "อีเมลไม่ถูกต้อง"; return false; }
        if (string.IsNullOrEmpty(password)) { error = "กรุณากรอกรหัสผ่าน"; return false; }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Map an <see cref="ApiException"/> to a Thai message. Codes are
    /// normalized to uppercase before matching.
    /// </summary>
    internal static string FriendlyMessage(ApiException ex) => NormalizeCode(ex.Code) switch
    {
        "AUTH_INVALID" or "UNAUTHORIZED" => "อีเมลหรือรหัสผ่านไม่ถูกต้อง",
        "FORBIDDEN"                      => "บัญชีถูกระงับ — ติดต่อผู้ดูแล",
        "EMAIL_NOT_VERIFIED"             => "บัญชีนี้ยังไม่ยืนยันอีเมล กรุณาตรวจสอบกล่องอีเมล",
        "RATE_LIMITED"                   => $"พยายามเกินกำหนด ลองใหม่ในอีก {ex.RetryAfterSeconds ?? 60} วินาที",
        "TOO_MANY_REQUESTS"              => $"พยายามเกินกำหนด ลองใหม่ในอีก {ex.RetryAfterSeconds ?? 60} วินาที",
        "CONFLICT"                       => "อีเมลนี้ถูกใช้แล้ว",
        "BAD_REQUEST"                    => "คำขอไม่ถูกต้อง: " + ex.Message,
        "NOT_FOUND"                      => "ไม่พบ endpoint บนเซิร์ฟเวอร์ (อาจยังไม่รองรับ register)",
        "BAD_GATEWAY"                    => "เซิร์ฟเวอร์ไม่พร้อมใช้งานชั่วคราว",
        "SERVICE_UNAVAILABLE"            => "เซิร์ฟเวอร์ไม่พร้อมใช้งานชั่วคราว",
        "NO_TOKEN"                       => "ยังไม่ได้เข้าสู่ระบบ",
        _ => ex.Code + ": " + ex.Message,
    };

    /// <summary>
    /// Null becomes empty, spaces become underscores, and the result is upper-cased. For example, "
    /// rate limited " becomes "RATE_LIMITED".
    /// </summary>
    private static string NormalizeCode(string? code) =>
        (code ?? string.Empty).Trim().ToUpperInvariant().Replace(' ', '_');

    /// <summary>
    /// Map a verify-specific <see cref="ApiException"/> to the Thai line the
    /// user sees in the inline status. Falls back to the shared
    /// <see cref="FriendlyMessage"/> map for other codes.
    /// </summary>
    internal static string FriendlyOtpMessage(ApiException ex) => NormalizeCode(ex.Code) switch
    {
        "INVALID_OTP"           => "รหัสยืนยันไม่ถูกต้อง",
        "OTP_EXPIRED"           => "รหัสยืนยันหมดอายุแล้ว กรุณาขอรหัสใหม่",
        "OTP_TOO_MANY_ATTEMPTS" => "พยายามเกินกำหนด กรุณาขอรหัสใหม่",
        "ALREADY_VERIFIED"      => "บัญชีนี้ยืนยันแล้ว",
        _ => FriendlyMessage(ex),
    };

    /// <summary>
    /// Client-side mask used when the envelope omits <c>maskedEmail</c>
    /// (first char + "***@" + domain) so the OTP screen never shows the
    /// full address.
    /// </summary>
    private static string FallbackMaskEmail(string email)
    {
        if (string.IsNullOrEmpty(email)) return string.Empty;
        var atIndex = email.IndexOf('@');
        // The address is returned unchanged when '@' is first, last or absent. For example, "a@b"
        // becomes "a***@b", while "@b" and "ab" come back as they are.
        if (atIndex < 1 || atIndex >= email.Length - 1) return email;
        return $"{email[0]}***@{email[(atIndex + 1)..]}";
    }

    private void SetBusy(bool busy, string? msg)
    {
        // Disabling the whole card blocks every input, tab and button during login or register.
        // The verify step instead disables only its own controls.
        LoginCard.IsEnabled = !busy;
        if (msg is not null) SetStatus(msg, false);
        Cursor = busy ? new Cursor(StandardCursorType.Wait) : null;
    }

    private void SetStatus(string text, bool isError)
    {
        StatusText.Text = text;
        StatusText.Foreground = isError ? Danger : Muted;
    }

    private void SetOtpStatus(string text, IBrush brush)
    {
        OtpStatusText.Text = text ?? string.Empty;
        OtpStatusText.Foreground = brush;
    }
}
