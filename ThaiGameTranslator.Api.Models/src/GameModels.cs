/*
 * Immutable records carry game patch analysis data to and from JSON. Each positional property is
 * bound to a fixed camelCase field name through JsonPropertyName, so renaming a C# property leaves
 * the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Request body describing a scanned game, with one entry per scenario file. DetectedTitle and
/// TargetLang are its only nullable members.
/// </summary>
public sealed record GamePatchAnalyzeRequestDto(
    [property: JsonPropertyName("engine")] string Engine,
    [property: JsonPropertyName("runtime")] string Runtime,
    [property: JsonPropertyName("appAsarHash")] string AppAsarHash,
    [property: JsonPropertyName("fileListHash")] string FileListHash,
    [property: JsonPropertyName("parserVersion")] string ParserVersion,
    [property: JsonPropertyName("gameKey")] string GameKey,
    [property: JsonPropertyName("detectedTitle")] string? DetectedTitle,
    [property: JsonPropertyName("scenarioFiles")] List<GamePatchAnalyzeScenarioFileDto> ScenarioFiles,
    [property: JsonPropertyName("targetLang")] string? TargetLang,
    [property: JsonPropertyName("styleId")] string StyleId);

/// <summary>
/// The three counts are plain ints, so they are written as 0 rather than null when nothing is
/// counted.
/// </summary>
public sealed record GamePatchDetectedDto(
    [property: JsonPropertyName("engine")] string Engine,
    [property: JsonPropertyName("runtime")] string Runtime,
    [property: JsonPropertyName("scenarioFileCount")] int ScenarioFileCount,
    [property: JsonPropertyName("segmentCount")] int SegmentCount,
    [property: JsonPropertyName("totalChars")] int TotalChars);

/// <summary>
/// Both version numbers and PatchManifestId are nullable and may be sent as null, while
/// Compatibility is always a number.
/// </summary>
public sealed record GamePatchAvailabilityDto(
    [property: JsonPropertyName("exists")] bool Exists,
    [property: JsonPropertyName("owned")] bool Owned,
    [property: JsonPropertyName("latestPatchVersion")] int? LatestPatchVersion,
    [property: JsonPropertyName("ownedPatchVersion")] int? OwnedPatchVersion,
    [property: JsonPropertyName("compatibility")] int Compatibility,
    [property: JsonPropertyName("patchManifestId")] string? PatchManifestId);

/// <summary>
/// The last three members default to null, so the record can be built from the five integer costs
/// alone.
/// </summary>
public sealed record GamePatchCreditsDto(
    [property: JsonPropertyName("scanCost")] int ScanCost,
    [property: JsonPropertyName("existingPatchPurchaseCost")] int ExistingPatchPurchaseCost,
    [property: JsonPropertyName("ownedDownloadCost")] int OwnedDownloadCost,
    [property: JsonPropertyName("newTranslationCost")] int NewTranslationCost,
    [property: JsonPropertyName("upgradeCost")] int UpgradeCost,
    [property: JsonPropertyName("pricingMultiplier")] double? PricingMultiplier = null,
    [property: JsonPropertyName("gptModel")] string? GptModel = null,
    [property: JsonPropertyName("creditValueUsd")] double? CreditValueUsd = null);
