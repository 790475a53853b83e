using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Desktop adapter for hosted billing routes (Next.js API):
/// `POST /api/v1/billing/checkout`, `GET /api/v1/billing/orders/{id}`.
/// </summary>
public sealed class BillingService
{
    private readonly ThaiTranslatorApiClient _api;
    private readonly ThaiGameTranslator.Core.Services.AppLogger? _logger;

    public BillingService(
        ThaiTranslatorApiClient api,
        ThaiGameTranslator.Core.Services.AppLogger? logger = null)
    {
        _api = api;
        _logger = logger;
    }

    // ── Catalog ────────────────────────────────────────────────────────
    public async Task<PlanCatalogResponseDto> GetCatalogAsync(CancellationToken ct = default)
    {
        _logger?.Info("UpgradePlans: GET /plans start");
        var r = await _api.GetPlanCatalogAsync(ct).ConfigureAwait(false);
        _logger?.Info("UpgradePlans: GET /plans status=200");
        _logger?.Info($"UpgradePlans: loaded plans={(r?.Plans?.Count ?? 0)} creditPacks={(r?.CreditPacks?.Count ?? 0)}");
        // A null response becomes an empty catalog in THB, so callers never need a null check and
        // simply render no cards.
        return r ?? new PlanCatalogResponseDto(false, "THB", new List<string>(), new List<PlanDefinitionDto>(), new List<CreditPackDto>());
    }

    // ── Current plan advisory ──────────────────────────────────────────
    /// <summary>
    /// Best-effort lookup of the signed-in user's active plan id from
    /// `GET /api/v1/usage/me`. Returns <c>null</c> when the call fails
    /// (anonymous user, transient network error, or response without a plan)
    /// so the catalog can still render every card with the default CTA.
    ///
    /// This is purely a UX hint — the desktop UI uses it to relabel the
    /// current plan as "แพ็กเกจปัจจุบัน" and to switch the CTA verb when
    /// the user is on or above the card's rank. The backend is the
    /// authoritative authority for whether an in-place upgrade is allowed.
    /// </summary>
    public async Task<string?> GetCurrentPlanIdOrNullAsync(CancellationToken ct = default)
    {
        _logger?.Info("UpgradePlans: GET /usage/me start");
        try
        {
            var usage = await _api.GetUsageMeAsync(ct).ConfigureAwait(false);
            var planId = usage?.PlanId;
            _logger?.Info($"UpgradePlans: currentPlanId={planId ?? "(null)"}");
            // An empty plan id is folded into null so callers have a single "unknown" value to
            // test.
            return string.IsNullOrEmpty(planId) ? null : planId;
        }
        catch (ApiException apiEx)
            when (apiEx.StatusCode.GetValueOrDefault() == 401
                  || string.Equals(apiEx.Code, "unauthorized", StringComparison.OrdinalIgnoreCase))
        {
            _logger?.Info("UpgradePlans: current plan unavailable reason=unauthorized");
            return null;
        }
        catch (Exception ex)
        {
            _logger?.Warn($"UpgradePlans: current plan unavailable reason={ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    // ── Checkout ───────────────────────────────────────────────────────
    //
    // `billingCycle` semantics (must match
    // `thaigametranslator-backend/src/lib/billing-cycle.ts`):
    //  • `monthly` — every paid plan + every credit-pack add-on accepts this.
    //  • `yearly`  — only `standard`, `pro`, and `creator` plans accept
    //                  this. Starter, Business, and credit-pack add-ons
    //                  have no yearly tier and the backend rejects the
    //                  request with HTTP 400 / `yearly_not_available`.
    //
    // When the Upgrade Plans window opens with a card that has no yearly
    // tier, the UI must force `billingCycle` back to "monthly" in the
    // toggle's reset handler — otherwise the very next checkout call
    // would round-trip an avoidable 400 to the user.
    public async Task<CheckoutResponse> CreateCheckoutAsync(
        string type,
        string id,
        string billingCycle = "monthly",
        string paymentMethod = "promptpay",
        string? returnUrl = null,
        CancellationToken ct = default)
    {
        // Blank type or id fails fast here instead of being sent to the backend.
        if (string.IsNullOrWhiteSpace(type)) throw new ArgumentException("type is required", nameof(type));
        if (string.IsNullOrWhiteSpace(id))   throw new ArgumentException("id is required", nameof(id));

        // Credit-pack add-ons are one-time and have no monthly /
        // yearly cycle on the backend. Sending a non-null BillingCycle
        // here makes the backend reject the request with HTTP 400 /
        // `yearly_not_available` whenever the toggle is flipped to
        // `yearly`. Drop the cycle for the addon flow and let the backend
        // default it.
        var effectiveCycle = string.Equals(type, "addon", StringComparison.OrdinalIgnoreCase)
            ? null
            : (string.IsNullOrWhiteSpace(billingCycle) ? "monthly" : billingCycle);

        // The effective cycle is logged rather than the raw argument, so the log shows what was
        // actually sent.
        _logger?.Info(
            $"[billing] checkout request type={type} id={id} " +
            $"billing_cycle={effectiveCycle ?? "(null)"} payment_method={paymentMethod}");

        // Only ApiException is logged here before rethrowing; other exceptions propagate unlogged.
        try
        {
            var response = await _api
                .CreateCheckoutAsync(type, id, effectiveCycle, paymentMethod, returnUrl ?? "thaigametranslator://billing/return", ct)
                .ConfigureAwait(false);
            _logger?.Info(
                $"[billing] checkout response orderId={response.OrderId} paymentId={response.PaymentId ?? "(null)"} " +
                $"status={response.Status} authorize={(string.IsNullOrEmpty(response.AuthorizeUri) ? "(none)" : "yes")} " +
                $"qr={(string.IsNullOrEmpty(response.QrCodeUri) ? "(none)" : "yes")}");
            return response;
        }
        catch (ApiException ex)
        {
            _logger?.Warn($"[billing] checkout failed status={ex.StatusCode} code={ex.Code} message={ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// GetOrderAsync and RefreshOrderAsync pass straight through to the client and add no logging
    /// or error handling.
    /// </summary>
    public Task<BillingOrderStatus> GetOrderAsync(string orderId, CancellationToken ct = default)
        => _api.GetBillingOrderAsync(orderId, ct);

    public Task<BillingOrderStatus> RefreshOrderAsync(string orderId, CancellationToken ct = default)
        => _api.RefreshBillingOrderAsync(orderId, ct);

    /// <summary>
    /// GET <c>/billing/payment-methods</c> — which methods this
    /// deployment can accept right now. Used by the desktop UI to gray
    /// out unavailable tabs.
    /// </summary>
    public Task<PaymentMethodsResponseDto> GetPaymentMethodsAsync(CancellationToken ct = default)
        => _api.GetPaymentMethodsAsync(ct);

    /// <summary>
    /// GET <c>/billing/orders/{id}/qr</c> — short-lived PNG bytes for
    /// inline rendering inside the desktop upgrade window. Avoids
    /// leaking the Omise CDN URL (which requires the unguessable
    /// <c>flow_…</c> id) into a clickable browser tab.
    /// </summary>
    public Task<(byte[] Bytes, string MediaType)> GetOrderQrBytesAsync(
        string orderId,
        CancellationToken ct = default)
        => _api.GetBillingOrderQrAsync(orderId, ct);

    public Task<BillingHealthDto> GetBillingHealthAsync(CancellationToken ct = default)
        => _api.GetBillingHealthAsync(ct);

    public Task<SimulatePaidResponseDto> DevSimulatePaidAsync(string orderId, CancellationToken ct = default)
        => _api.DevSimulatePaidAsync(orderId, ct);
}
