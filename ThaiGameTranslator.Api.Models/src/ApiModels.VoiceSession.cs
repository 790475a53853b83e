/*
 * Records modelling JSON bodies of voice-session calls, with System.Text.Json binding each
 * positional property to the key in its JsonPropertyName attribute. Speech-detected and stop
 * replies wrap their payload in a success/data envelope, while the tick reply is flat.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record VoiceSpeechDetectedResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] VoiceSpeechDetectedData Data);

public sealed record VoiceSpeechDetectedData(
    [property: JsonPropertyName("billingStarted")] bool BillingStarted,
    [property: JsonPropertyName("creditsCharged")] int CreditsCharged,
    [property: JsonPropertyName("currentUnitIndex")] int CurrentUnitIndex,
    [property: JsonPropertyName("currentUnitEndsAt")] string CurrentUnitEndsAt,
    [property: JsonPropertyName("usableCredits")] double UsableCredits);

/// <summary>
/// Unlike the other responses, this has no success flag or data wrapper, so its fields bind at the
/// JSON top level.
/// </summary>
public sealed record VoiceTickResponse(
    [property: JsonPropertyName("creditsCharged")] int CreditsCharged,
    [property: JsonPropertyName("currentUnitIndex")] int CurrentUnitIndex,
    [property: JsonPropertyName("currentUnitEndsAt")] string CurrentUnitEndsAt,
    [property: JsonPropertyName("usableCredits")] double UsableCredits);

public sealed record VoiceSessionStopResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] VoiceSessionStopData Data);

public sealed record VoiceSessionStopData(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("speechDetected")] bool SpeechDetected,
    [property: JsonPropertyName("billingStarted")] bool BillingStarted,
    [property: JsonPropertyName("durationAfterSpeechSeconds")] int DurationAfterSpeechSeconds,
    [property: JsonPropertyName("billingUnitSeconds")] int BillingUnitSeconds,
    [property: JsonPropertyName("creditsCharged")] int CreditsCharged,
    [property: JsonPropertyName("usableCredits")] double UsableCredits,
    [property: JsonPropertyName("transcriptFilePath")] string? TranscriptFilePath);

/// <summary>
/// Has no JsonPropertyName attributes, so its JSON names follow the property names and whatever
/// serializer options are in use.
/// </summary>
public sealed record VoiceBillingRecommendedPack(
    string RecommendedPackId,
    int RecommendedPackCredits,
    int RecommendedPackPriceThb);
