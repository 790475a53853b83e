/*
 * Holds the one TTS reply sent back to the extension. The two factories decide which fields are
 * filled: Success fills the audio, billing and character fields and fixes the status at 200.
 * Failure fills only the error code, an optional message and a status chosen by the caller.
 * Everything it leaves unset stays at its default.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// ผลลัพธ์ TTS ที่ส่งกลับ Extension (ครั้งเดียว)
/// - สำเร็จ: ตั้ง Ok=true พร้อม audio_base64/mime/source/chars/credits_charged/balance_after
/// - ล้มเหลว: ตั้ง Ok=false พร้อม error (error_code) + message ขั้นสั้น + HttpStatus
/// HttpStatus ไม่ถูกส่งเป็น JSON (Success จะเป็น 200 เสมอ)
/// </summary>
public sealed record BrowserBridgeTtsResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("audio_base64")]
    public string? AudioBase64 { get; init; }

    [JsonPropertyName("mime")]
    public string? Mime { get; init; }

    [JsonPropertyName("source")]
    public string? Source { get; init; }

    [JsonPropertyName("chars")]
    public int Chars { get; init; }

    /// <summary>
    /// Credits and balance are doubles, so fractional charges and balances can be carried without
    /// rounding.
    /// </summary>
    [JsonPropertyName("credits_charged")]
    public double CreditsCharged { get; init; }

    [JsonPropertyName("balance_after")]
    public double BalanceAfter { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>
    /// A result built with a plain initializer or by deserialization also starts at 200. Failure
    /// replaces this, so Failure(500, code) yields Ok false with HttpStatus 500.
    /// </summary>
    [JsonIgnore]
    public int HttpStatus { get; init; } = 200;

    public static BrowserBridgeTtsResult Success(
        string? audioBase64, string? mime, string? source, int chars,
        double creditsCharged, double balanceAfter) => new()
        {
            Ok = true,
            AudioBase64 = audioBase64,
            Mime = mime,
            Source = source,
            Chars = chars,
            CreditsCharged = creditsCharged,
            BalanceAfter = balanceAfter,
            HttpStatus = 200,
        };

    /// <summary>
    /// Audio, mime, source, chars, credits and balance stay at null or zero here. A failed result
    /// therefore reports no charge and no balance alongside the error.
    /// </summary>
    public static BrowserBridgeTtsResult Failure(int httpStatus, string? error, string? message = null) => new()
    {
        Ok = false,
        Error = error,
        Message = message,
        HttpStatus = httpStatus,
    };
}
