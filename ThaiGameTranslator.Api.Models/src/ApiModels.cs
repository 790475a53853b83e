/*
 * Immutable records for the JSON bodies of the OTP resend, plan listing and checkout calls. Each
 * JsonPropertyName pins the wire key, so the snake_case plan and checkout keys and the camelCase
 * OTP keys hold under any naming policy.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record ResendOtpRequest([property: JsonPropertyName("email")] string Email);

/// <summary>
/// The last two parameters default to null, so a response can be built from Ok and Message alone.
/// </summary>
public sealed record ResendOtpResponse(
    [property: JsonPropertyName("ok")] bool? Ok,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("maskedEmail")] string? MaskedEmail = null,
    [property: JsonPropertyName("retryAfterSeconds")] int? RetryAfterSeconds = null);


/// <summary>
/// Price, the counts and Active are non-nullable, so a missing JSON key deserializes as zero or
/// false rather than null.
/// </summary>
public sealed record Plan(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("price")] decimal Price,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("duration_days")] int DurationDays,
    [property: JsonPropertyName("cloud_quota")] int CloudQuota,
    [property: JsonPropertyName("device_limit")] int DeviceLimit,
    [property: JsonPropertyName("active")] bool Active);

public sealed record PlansResponse(
    [property: JsonPropertyName("plans")] List<Plan>? Plans);

public sealed record CheckoutRequest(
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("billing_cycle")] string? BillingCycle,
    [property: JsonPropertyName("payment_method")] string? PaymentMethod,
    [property: JsonPropertyName("return_url")] string? ReturnUrl)
{
    /// <summary>
    /// A constant is not serialized, so ReturnUrl stays null unless a caller passes this value.
    /// </summary>
    public const string DefaultReturnUrl = "thaigametranslator://billing/return";
}
