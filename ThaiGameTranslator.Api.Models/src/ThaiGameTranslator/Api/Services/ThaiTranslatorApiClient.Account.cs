/*
 * Wraps the account, licence, device, version, plan, billing and redeem routes, each as one call
 * into the shared send helpers in the client's main part. Most calls go through GetAsync or
 * PostAsync, which serialise the body as JSON and deserialise the answer. Calls that ignore the
 * answer or read raw bytes call SendAsync directly and dispose its response. Routes sent with
 * auth: false carry no bearer token, so they work before sign-in; the rest need a stored token.
 * LoginAsync and VerifyEmailAsync write tokens into the token store and LogoutAsync empties it,
 * which changes what every later signed-in call sends.
 */
using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.Api.Services;

/// <summary>Sign-in, licence, devices, version check, plans, billing and redeem.</summary>
public sealed partial class ThaiTranslatorApiClient
{
    /// <summary>POST auth/login; the tokens of a success are saved in the token store.</summary>
    public async Task<AuthResponse> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // Sent without a token, since none exists yet; a refused login throws ApiException from
        // the send path, so nothing reaches the store.
        var resp = await PostAsync<AuthResponse>("auth/login", new { email, password }, ct, auth: false).ConfigureAwait(false);
        // The tokens are stored before returning, so calls made after this one are signed in.
        await TokenStore.SetTokensAsync(resp.AccessToken, resp.RefreshToken, ct).ConfigureAwait(false);
        return resp;
    }

    /// <summary>POST auth/register; mints no tokens (the email is verified first).</summary>
    public Task<RegisterResponse> RegisterAsync(string email, string password, CancellationToken ct = default)
        => PostAsync<RegisterResponse>("auth/register", new { email, password }, ct, auth: false);

    /// <summary>POST auth/verify-email; answers like login, and its tokens are saved.</summary>
    public async Task<AuthResponse> VerifyEmailAsync(string email, string code, CancellationToken ct = default)
    {
        var resp = await PostAsync<AuthResponse>("auth/verify-email", new VerifyEmailRequest(email, code), ct, auth: false).ConfigureAwait(false);
        // Tokens are saved only when both are non-empty, so an answer without them, or an empty
        // body that reads as null, leaves the store unchanged.
        if (!string.IsNullOrEmpty(resp?.AccessToken) && !string.IsNullOrEmpty(resp.RefreshToken))
            await TokenStore.SetTokensAsync(resp.AccessToken, resp.RefreshToken, ct).ConfigureAwait(false);
        return resp!;
    }

    /// <summary>
    /// Asks the server to send the verification code again; goes out unsigned, like register.
    /// </summary>
    public Task<ResendOtpResponse> ResendOtpAsync(string email, CancellationToken ct = default)
        => PostAsync<ResendOtpResponse>("auth/resend-otp", new ResendOtpRequest(email), ct, auth: false);

    /// <summary>POST auth/logout with the refresh token; the store is cleared whatever the answer.</summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The finally block clears the store even when the request throws, so a failed or offline
        // logout still signs the client out locally.
        try
        {
            var refresh = await TokenStore.GetRefreshTokenAsync(ct).ConfigureAwait(false);
            // Sent with the default auth: true, so the access token goes along with the refresh
            // token in the body; a missing refresh token is serialised as JSON null.
            using var _ = await SendAsync(HttpMethod.Post, "auth/logout",
                () => JsonBody(new Dictionary<string, string?> { ["refresh_token"] = refresh }), ct).ConfigureAwait(false);
        }
        finally
        {
            await TokenStore.ClearAsync(ct).ConfigureAwait(false);
        }
    }

    public Task<AuthUser> GetMeAsync(CancellationToken ct = default)
        => GetAsync<AuthUser>("auth/me", ct);

    public Task<LicenseStatus> GetLicenseStatusAsync(CancellationToken ct = default)
        => GetAsync<LicenseStatus>("license/status", ct);

    /// <summary>
    /// Adds the platform and app version from ApiOptions to the caller's device id and name; an
    /// unset AppVersion is sent as JSON null.
    /// </summary>
    public Task<DeviceRecord> ActivateDeviceAsync(string deviceId, string deviceName, CancellationToken ct = default)
        => PostAsync<DeviceRecord>("device/activate",
            new { deviceId, deviceName, platform = Options.Platform, appVersion = Options.AppVersion }, ct);

    public Task<HeartbeatResponse> HeartbeatAsync(string deviceId, CancellationToken ct = default)
        => PostAsync<HeartbeatResponse>("device/heartbeat", new { deviceId }, ct);

    public async Task DeactivateDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        // The answer body is never read; only a failure status matters, and it surfaces as
        // ApiException.
        using var _ = await SendAsync(HttpMethod.Post, "device/deactivate", () => JsonBody(new { deviceId }), ct).ConfigureAwait(false);
    }

    /// <summary>GET version/check for this platform and channel; needs no sign-in.</summary>
    public Task<VersionCheckResponse> CheckVersionAsync(string version, string arch, int buildNumber, CancellationToken ct = default)
        => GetAsync<VersionCheckResponse>(
            $"version/check?platform={Esc(Options.Platform)}&channel={Esc(Options.Channel)}&version={Esc(version)}&arch={Esc(arch)}&build={buildNumber}",
            ct, auth: false);

    public Task<PlanCatalogResponseDto> GetPlanCatalogAsync(CancellationToken ct = default)
        => GetAsync<PlanCatalogResponseDto>("plans", ct, auth: false);

    public Task<UsageMeResponseDto> GetUsageMeAsync(CancellationToken ct = default)
        => GetAsync<UsageMeResponseDto>("usage/me", ct);

    /// <summary>
    /// A null returnUrl falls back to CheckoutRequest.DefaultReturnUrl; billingCycle and
    /// paymentMethod pass through as given, null included.
    /// </summary>
    public Task<CheckoutResponse> CreateCheckoutAsync(string type, string id, string? billingCycle, string? paymentMethod,
        string? returnUrl, CancellationToken ct = default)
        => PostAsync<CheckoutResponse>("billing/checkout",
            new CheckoutRequest(type, id, billingCycle, paymentMethod, returnUrl ?? CheckoutRequest.DefaultReturnUrl), ct);

    /// <summary>
    /// The order id is escaped as one path segment, so a slash in it can't change the route.
    /// </summary>
    public Task<BillingOrderStatus> GetBillingOrderAsync(string orderId, CancellationToken ct = default)
        => GetAsync<BillingOrderStatus>($"billing/orders/{Esc(orderId)}", ct);

    /// <summary>POST billing/orders/{id}/refresh: the server asks the payment provider again.</summary>
    public Task<BillingOrderStatus> RefreshBillingOrderAsync(string orderId, CancellationToken ct = default)
        => PostAsync<BillingOrderStatus>($"billing/orders/{Esc(orderId)}/refresh", new { }, ct);

    /// <summary>GET billing/orders/{id}/qr: the PNG bytes and their media type.</summary>
    public async Task<(byte[] Bytes, string MediaType)> GetBillingOrderQrAsync(string orderId, CancellationToken ct = default)
    {
        // Calls SendAsync directly so the body is taken as bytes rather than parsed as JSON; a
        // failure status throws before any bytes are read.
        using var resp = await SendAsync(HttpMethod.Get, $"billing/orders/{Esc(orderId)}/qr", null, ct).ConfigureAwait(false);
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // Falls back to image/png when the answer carries no Content-Type.
        return (bytes, resp.Content.Headers.ContentType?.MediaType ?? "image/png");
    }

    public Task<PaymentMethodsResponseDto> GetPaymentMethodsAsync(CancellationToken ct = default)
        => GetAsync<PaymentMethodsResponseDto>("billing/payment-methods", ct);

    public Task<BillingHealthDto> GetBillingHealthAsync(CancellationToken ct = default)
        => GetAsync<BillingHealthDto>("billing/health", ct);

    /// <summary>POST billing/orders/{id}/simulate-paid: the payment provider's test mode only.</summary>
    public Task<SimulatePaidResponseDto> DevSimulatePaidAsync(string orderId, CancellationToken ct = default)
        => PostAsync<SimulatePaidResponseDto>($"billing/orders/{Esc(orderId)}/simulate-paid", new { }, ct);

    /// <summary>
    /// Sends the code in a RedeemRequest body; needs a signed-in user.
    /// </summary>
    public Task<RedeemResponse> RedeemCodeAsync(string code, CancellationToken ct = default)
        => PostAsync<RedeemResponse>("redeem", new RedeemRequest(code), ct);
}
