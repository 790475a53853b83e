/*
 * Immutable records for API response bodies covering credit-code redemption, retro patch uploads
 * and Soniox language, voice and default options, serialized with System.Text.Json. The attributes
 * fix each JSON key, so renaming a C# property leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record RedeemResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("data")] RedeemResponseData Data);

public sealed record RedeemResponseData(
    [property: JsonPropertyName("creditsAdded")] double CreditsAdded,
    [property: JsonPropertyName("codeName")] string CodeName,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("creditStatus")] RedeemCreditStatus CreditStatus)
{
    /// <summary>
    /// This sits outside the positional constructor, so it is set through an initializer and may be
    /// null.
    /// </summary>
    [JsonPropertyName("featureUnlocked")]
    public string? FeatureUnlocked { get; init; }
}

/// <summary>
/// With no JsonPropertyName attributes, these keys come from the property names and whatever naming
/// policy the serializer options apply.
/// </summary>
public sealed record RetroPatchUploadResponse(
    string StorageKey,
    string Platform,
    string Game,
    string BaseRomSha256,
    string PatchedRomSha256,
    string PatchSha256,
    long PatchBytes,
    string Format,
    string CreatedAt);

public sealed record SonioxLanguageOptionDto(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("thaiName")] string ThaiName);

public sealed record SonioxVoiceOptionDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("gender")] string Gender,
    [property: JsonPropertyName("description")] string Description);

public sealed record SonioxDefaultsDto(
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("voice_gender")] string VoiceGender);
