/*
 * Defines the request and response records for starting a voice session, plus the source enum and
 * a helper mapping it to snake_case wire text. The request carries Source as a plain string, so
 * ToWire is the shown way to turn an enum value into it, and the constants supply the feature keys
 * and target language.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public enum VoiceSessionSource
{
    SystemAudio,
    Microphone
}

/// <summary>
/// Public wire-value list for VoiceSessionSource.
/// </summary>
public static class VoiceSessionSourceJson
{
    /// <summary>
    /// Any value outside the two named members, such as (VoiceSessionSource)7, falls back to
    /// "system_audio" instead of throwing.
    /// </summary>
    public static string ToWire(VoiceSessionSource source) => source switch
    {
        VoiceSessionSource.SystemAudio => "system_audio",
        VoiceSessionSource.Microphone => "microphone",
        _ => "system_audio"
    };
}

public sealed record VoiceSessionStartRequest(
    [property: JsonPropertyName("featureKey")] string FeatureKey,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("sourceAppName")] string SourceAppName,
    [property: JsonPropertyName("sourceLang")] string SourceLang,
    [property: JsonPropertyName("targetLang")] string TargetLang)
{
    /// <summary>The default voice feature key. Kept here as a constant
    /// so callers do not scatter the literal across the codebase.</summary>
    public const string DefaultFeatureKey = "voice_realtime_translate";

    /// <summary>
    /// System-audio Live Interpreter feature key.
    /// </summary>
    public const string LiveInterpreterFeatureKey = "voice_live_interpreter";
    /// <summary>
    /// The record applies no default itself; a caller must pass this value as TargetLang.
    /// </summary>
    public const string DefaultTargetLang = "th";
}

/// <summary>
/// The last two parameters have defaults, so the JSON may omit them; CurrentUnitEndsAt stays an
/// unparsed string, and UsableCredits is fractional while CreditsCharged is whole.
/// </summary>
public sealed record VoiceSessionStartResponse(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("billingStarted")] bool BillingStarted,
    [property: JsonPropertyName("speechDetected")] bool SpeechDetected,
    [property: JsonPropertyName("creditsCharged")] int CreditsCharged,
    [property: JsonPropertyName("billingUnitSeconds")] int BillingUnitSeconds,
    [property: JsonPropertyName("usableCredits")] double UsableCredits,
    [property: JsonPropertyName("currentUnitIndex")] int CurrentUnitIndex = 0,
    [property: JsonPropertyName("currentUnitEndsAt")] string? CurrentUnitEndsAt = null);
