using System.Text.Json;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.App.Services;

public sealed class SessionService
{
    private readonly ThaiTranslatorApiClient _api;
    private readonly ITokenStore _tokens;
    private readonly AppLogger? _logger;

    public AuthUser? CurrentUser { get; private set; }
    public bool IsAuthenticated => CurrentUser is not null;

    public AuthGateState GateState { get; private set; }
    public string? PendingVerificationEmail { get; private set; }
    public string? PendingMaskedEmail { get; private set; }

    public event EventHandler? SessionChanged;

    /// <summary>Fires BEFORE network-level login/register/verify/logout so any background work keyed
    /// to the previous account (e.g. global-API suggestion telemetry) can drop its queue, stop new
    /// work, and release token-bound HTTP/socket objects instead of uploading under a credential
    /// that is about to be replaced.</summary>
    public event EventHandler<AccountStateInvalidatingEventArgs>? AccountStateInvalidating;

    /// <summary>
    /// Listener exceptions are swallowed so the login, register, verify or logout call still
    /// proceeds.
    /// </summary>
    private void RaiseAccountStateInvalidating(string reason)
    {
        try { AccountStateInvalidating?.Invoke(this, new AccountStateInvalidatingEventArgs(reason)); }
        catch { /* a broken listener must never poison the auth flow */ }
    }

    public SessionService(
        ThaiTranslatorApiClient api,
        ITokenStore tokens,
        AppLogger? logger = null)
    {
        _api = api;
        _tokens = tokens;
        _logger = logger;
    }

    /// <summary>Called on app start. Returns true if /auth/me succeeded after a forced refresh.</summary>
    public async Task<bool> TryRestoreAsync(CancellationToken ct = default)
    {
        try
        {
            var refresh = await _tokens.GetRefreshTokenAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(refresh))
            {
                _logger?.Info("Session restore: no refresh token on disk");
                return false;
            }

            // A refresh token that is present but rejected is cleared so the next start does not
            // retry it.
            var refreshed = await _api.TryRefreshNowAsync(ct).ConfigureAwait(false);
            if (!refreshed)
            {
                _logger?.Info("Session restore: refresh token rejected — wiping store");
                await _tokens.ClearAsync(ct).ConfigureAwait(false);
                return false;
            }

            var user = await _api.GetMeAsync(ct).ConfigureAwait(false);
            CurrentUser = user;
            GateState = AuthGateState.Authenticated;
            RaiseChanged();
            _logger?.Info("Session restored for " + user.Email);
            return true;
        }
        catch (ApiException ex)
        {
            _logger?.Warn("Session restore failed: " + ex.Code + " — " + ex.Message);
            CurrentUser = null;
            return false;
        }
        catch (Exception ex)
        {
            _logger?.Warn("Session restore failed (transport): " + ex.Message);
            CurrentUser = null;
            return false;
        }
    }

    public async Task<AuthResponse> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // Raised before the network call, so listeners drop old-account work even if login then
        // fails.
        RaiseAccountStateInvalidating("login");
        var resp = await _api.LoginAsync(email, password, ct).ConfigureAwait(false);
        CurrentUser = resp.User;
        GateState = AuthGateState.Authenticated;
        ClearPendingVerification();
        RaiseChanged();
        _logger?.Info("Login OK: " + (resp.User?.Email ?? email));
        return resp;
    }

    /// <summary>Register a new account. The server returns {requiresEmailVerification:true, email,
    /// maskedEmail, ...} and DOES NOT mint session tokens — the caller must follow up with
    /// <see cref="VerifyEmailAsync"/>. We surface a structured RegisterResult so the UI can switch
    /// panels without re-extracting the same fields from the wire DTO.</summary>
    public async Task<RegisterResult> RegisterAsync(string email, string password, CancellationToken ct = default)
    {
        // The invalidating event is raised only after this call succeeds, so a failed register
        // leaves current state alone.
        var resp = await _api.RegisterAsync(email, password, ct).ConfigureAwait(false);
        var resolvedEmail = resp.Email ?? email;
        var masked = resp.MaskedEmail;
        var result = new RegisterResult
        {
            RequiresEmailVerification = resp.RequiresEmailVerification ?? true,
            Email = resolvedEmail,
            MaskedEmail = string.IsNullOrWhiteSpace(masked) ? FallbackMaskEmail(resolvedEmail) : masked!,
            VerificationExpiresInSeconds = resp.VerificationExpiresInSeconds ?? 600,
            ResendCooldownSeconds = resp.ResendCooldownSeconds ?? 60,
            Message = resp.Message ?? "ส่งรหัสยืนยันไปที่อีเมลแล้ว",
        };
        RaiseAccountStateInvalidating("register_pending_verification");
        if (result.RequiresEmailVerification)
        {
            PendingVerificationEmail = result.Email;
            PendingMaskedEmail = result.MaskedEmail;
            GateState = AuthGateState.PendingEmailVerification;
            _logger?.Info("Register OK (pending verification) for " + result.MaskedEmail +
                          "; otp expires in " + result.VerificationExpiresInSeconds + "s");
        }
        else
        {
            // Defensive: server responded 201 but didn't request verification. This shouldn't
            // happen with the current Worker, but if it ever does we'd rather show the verify
            // panel than silently treat the user as logged in with no tokens.
            _logger?.Warn("Register OK but requiresEmailVerification=false for " + result.MaskedEmail +
                          " — treating as pending until /verify-email succeeds");
            PendingVerificationEmail = result.Email;
            PendingMaskedEmail = result.MaskedEmail;
            GateState = AuthGateState.PendingEmailVerification;
        }
        return result;
    }

    /// <summary>Submit the 6-digit OTP. Backend's contract (handleVerifyEmail) returns
    /// {accessToken, refreshToken, expiresIn, user} on success — same shape as /auth/login — so we
    /// reuse <see cref="AuthResponse"/> here. After save, SessionService flips to Authenticated and
    /// raises SessionChanged; AccountBar / overlay / settings panel pick that up generically.</summary>
    public async Task<AuthResponse> VerifyEmailAsync(string email, string code, CancellationToken ct = default)
    {
        RaiseAccountStateInvalidating("verify_email");
        var resp = await _api.VerifyEmailAsync(email, code, ct).ConfigureAwait(false);
        // Checked before any state change so a partial response never yields Authenticated.
        if (resp is null || resp.User is null ||
            string.IsNullOrWhiteSpace(resp.AccessToken) || string.IsNullOrWhiteSpace(resp.RefreshToken))
        {
            // Should never happen with the live worker, but if it does we refuse to transition the
            // gate — better to keep the user in the verify panel than to put them in a half-state.
            _logger?.Warn("VerifyEmail returned 200 but tokens or user are missing — refusing to flip Authenticated");
            // Reuses the INVALID_OTP code so the UI handles it like a wrong code.
            throw new ApiException(
                code: "INVALID_OTP",
                message: "ระบบยืนยันรหัสไม่สำเร็จ กรุณาลองอีกครั้ง",
                httpStatus: 200);
        }

        CurrentUser = resp.User;
        GateState = AuthGateState.Authenticated;
        ClearPendingVerification();
        RaiseChanged();
        _logger?.Info("Email verified — session active for " + resp.User.Email);
        return resp;
    }

    /// <summary>Resend the verification OTP. Caller surface should disable the button for
    /// cooldownSeconds (from latest response) before allowing another attempt; the API itself
    /// also responds 429 with RESEND_COOLDOWN if you spam it.</summary>
    public async Task<ResendOtpResponse> ResendOtpAsync(string email, CancellationToken ct = default)
    {
        var resp = await _api.ResendOtpAsync(email, ct).ConfigureAwait(false);
        // The email is masked before logging.
        _logger?.Info("Resend OTP requested for " + FallbackMaskEmail(email));
        return resp;
    }

    /// <summary>Used by the login flow when the backend rejects login with
    /// <c>EMAIL_VERIFICATION_REQUIRED</c>. The UI catches that error from
    /// <see cref="LoginAsync"/> and calls this to flip the gate to PendingEmailVerification
    /// using the email the user just typed (since the backend's 403 response doesn't echo it back).</summary>
    public void MarkLoginPendingEmailVerification(string email, string? maskedEmail)
    {
        RaiseAccountStateInvalidating("login_pending_verification");
        PendingVerificationEmail = email;
        PendingMaskedEmail = string.IsNullOrWhiteSpace(maskedEmail) ? FallbackMaskEmail(email) : maskedEmail;
        GateState = AuthGateState.PendingEmailVerification;
        _logger?.Info("Login routed to email verification for " + PendingMaskedEmail);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        var who = CurrentUser?.Email ?? "(none)";
        RaiseAccountStateInvalidating("logout");
        // Any failure of the server call is ignored; local state is cleared regardless.
        try { await _api.LogoutAsync(ct).ConfigureAwait(false); }
        catch { /* offline — still clear local state */ }
        CurrentUser = null;
        GateState = AuthGateState.Anonymous;
        ClearPendingVerification();
        RaiseChanged();
        _logger?.Info("Logout: cleared session for " + who);
    }

    private void ClearPendingVerification()
    {
        PendingVerificationEmail = null;
        PendingMaskedEmail = null;
    }

    /// <summary>Mirrors the mask the Worker does on the server side so the UI can show a
    /// human-readable email even in the unlikely event of a server response without one.
    /// Pure formatting; never used for any peer match or privacy decision.</summary>
    private static string FallbackMaskEmail(string email)
    {
        if (string.IsNullOrEmpty(email)) return string.Empty;
        var at = email.IndexOf('@');
        // An address with no character before or after '@' is returned unmasked.
        if (at < 1 || at >= email.Length - 1) return email;
        return email[0] + "***@" + email[(at + 1)..];
    }

    private void RaiseChanged() => SessionChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Result of <see cref="SessionService.RegisterAsync"/>. Carries everything the UI needs
/// to switch the panel into "check your email" mode without re-fishing fields off the wire DTO.</summary>
public sealed class RegisterResult
{
    public bool RequiresEmailVerification { get; init; }
    public string Email { get; init; } = string.Empty;
    public string MaskedEmail { get; set; } = string.Empty;
    public int VerificationExpiresInSeconds { get; init; } = 600;
    public int ResendCooldownSeconds { get; init; } = 60;
    public string Message { get; init; } = string.Empty;
}
