/*
 * Records and one mutable class define the JSON shapes exchanged for game patch analysis, purchase
 * and upgrade. Each property pins its camelCase wire name with JsonPropertyName, so renaming a C#
 * member leaves the payload unchanged. The analyze response nests other DTOs, and the purchase
 * response can embed the asset bundle.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Pricing, Quote and Scan are optional positional parameters that default to null, so a response
/// built without them carries those members as null.
/// </summary>
public sealed record GamePatchAnalyzeResponseDto(
    [property: JsonPropertyName("gameFingerprintId")] string GameFingerprintId,
    [property: JsonPropertyName("detected")] GamePatchDetectedDto Detected,
    [property: JsonPropertyName("patchAvailability")] GamePatchAvailabilityDto PatchAvailability,
    [property: JsonPropertyName("credits")] GamePatchCreditsDto Credits,
    [property: JsonPropertyName("cache")] GamePatchCacheDto Cache,
    [property: JsonPropertyName("pricing")] GamePatchPricingDto? Pricing = null,
    [property: JsonPropertyName("quote")] GamePatchQuoteDto? Quote = null,
    [property: JsonPropertyName("scan")] GamePatchScanSummaryDto? Scan = null);

/// <summary>
/// Every property is nullable and settable, so deserializing a payload that lacks a member leaves
/// it null rather than failing. exeNames and executableNames bind to two separate lists and are not
/// merged.
/// </summary>
public sealed class GamePatchBackendAssetBundleDto
{
    [JsonPropertyName("schemaVersion")]
    public int? SchemaVersion { get; set; }

    [JsonPropertyName("assetManifestId")]
    public string? AssetManifestId { get; set; }

    [JsonPropertyName("assetVersion")]
    public int? AssetVersion { get; set; }

    [JsonPropertyName("assetSetSha256")]
    public string? AssetSetSha256 { get; set; }

    [JsonPropertyName("engine")]
    public string? Engine { get; set; }

    [JsonPropertyName("runtime")]
    public string? Runtime { get; set; }

    [JsonPropertyName("gameKey")]
    public string? GameKey { get; set; }

    [JsonPropertyName("matchedExeName")]
    public string? MatchedExeName { get; set; }

    [JsonPropertyName("exeNames")]
    public List<string>? ExeNames { get; set; }

    [JsonPropertyName("executableNames")]
    public List<string>? ExecutableNames { get; set; }

    [JsonPropertyName("sourceCharCount")]
    public int? SourceCharCount { get; set; }

    /// <summary>
    /// Held as a raw JsonElement, so whatever JSON structure arrives is kept as is without binding
    /// to a typed model.
    /// </summary>
    [JsonPropertyName("sourceFingerprint")]
    public JsonElement? SourceFingerprint { get; set; }

    [JsonPropertyName("entries")]
    public List<GamePatchBackendAssetEntryDto>? Entries { get; set; }
}

/// <summary>
/// PatchVersion is nullable, so a request may leave the version out.
/// </summary>
public sealed record GamePatchPurchaseRequest(
    [property: JsonPropertyName("patchManifestId")] string PatchManifestId,
    [property: JsonPropertyName("patchVersion")] int? PatchVersion);

/// <summary>
/// Assets defaults to null, so a purchase response can be built without an asset bundle.
/// </summary>
public sealed record GamePatchPurchaseResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("patchManifestId")] string PatchManifestId,
    [property: JsonPropertyName("patchKey")] string PatchKey,
    [property: JsonPropertyName("chargedCredits")] int ChargedCredits,
    [property: JsonPropertyName("entitlementType")] string EntitlementType,
    [property: JsonPropertyName("downloadToken")] string DownloadToken,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
    [property: JsonPropertyName("assets")] GamePatchBackendAssetBundleDto? Assets = null);

/// <summary>
/// Both the old and the new manifest ids are required strings.
/// </summary>
public sealed record GamePatchUpgradeRequest(
    [property: JsonPropertyName("oldPatchManifestId")] string OldPatchManifestId,
    [property: JsonPropertyName("newPatchManifestId")] string NewPatchManifestId);
