/*
 * Defines the JSON shapes a payments API returns to mobile clients: a checkout result, an
 * order-status poll result and a billing health snapshot. Each record is immutable.
 * System.Text.Json writes each property under the snake_case key given by its JsonPropertyName
 * attribute. The property: target on positional parameters puts that attribute on the generated
 * property rather than on the constructor parameter. Fields outside the constructor are init-only,
 * so callers set them in an object initializer after construction.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Create checkout response for mobile payment clients.
/// </summary>
public sealed record CheckoutResponse(
    [property: JsonPropertyName("checkout_id")] string CheckoutId,
    [property: JsonPropertyName("order_id")] string OrderId,
    [property: JsonPropertyName("payment_id")] string PaymentId,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("amount")] long Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("authorize_uri")] string? AuthorizeUri,
    [property: JsonPropertyName("qr_code_uri")] string? QrCodeUri,
    [property: JsonPropertyName("expires_at")] string ExpiresAt)
{
    /// <summary>
    /// Nullable, so an unset value stays distinct from false; unless an initializer sets it, it is
    /// null.
    /// </summary>
    [JsonPropertyName("livemode")]
    public bool? Livemode { get; init; }

    [JsonPropertyName("test_mode")]
    public bool? TestMode { get; init; }

    [JsonPropertyName("dashboard_hint")]
    public string? DashboardHint { get; init; }
}

/// <summary>
/// Order status polling response for mobile payment clients.
/// </summary>
public sealed record BillingOrderStatus(
    [property: JsonPropertyName("order_id")] string OrderId,
    [property: JsonPropertyName("payment_id")] string PaymentId,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("amount")] long Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("paid")] bool Paid,
    [property: JsonPropertyName("message")] string? Message)
{
    [JsonPropertyName("payment_method")]
    public string? PaymentMethod { get; init; }

    /// <summary>
    /// Unlike the nullable flags in these records, this is a plain bool, so when no initializer
    /// sets it the value is false rather than null.
    /// </summary>
    [JsonPropertyName("qr_available")]
    public bool QrAvailable { get; init; }

    [JsonPropertyName("livemode")]
    public bool? Livemode { get; init; }

    [JsonPropertyName("test_mode")]
    public bool? TestMode { get; init; }

    /// <summary>
    /// Optional free text that is null unless an initializer sets it.
    /// </summary>
    [JsonPropertyName("dashboard_hint")]
    public string? DashboardHint { get; init; }
}

/// <summary>
/// Billing health response (admin or optional operator surface).
/// </summary>
public sealed record BillingHealthDto(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("omise_livemode")] bool OmiseLivemode,
    [property: JsonPropertyName("webhook_url_configured")] bool WebhookUrlConfigured,
    [property: JsonPropertyName("promptpay_enabled")] bool PromptpayEnabled,
    [property: JsonPropertyName("card_enabled")] bool CardEnabled,
    [property: JsonPropertyName("truemoney_enabled")] bool TruemoneyEnabled,
    [property: JsonPropertyName("dev_simulate_paid_enabled")] bool DevSimulatePaidEnabled);
