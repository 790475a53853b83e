/*
 * Defines two immutable JSON response records. One holds the result of an upgrade call: manifest
 * id, charged credits and entitlement type. The other holds the result of a download call: an
 * entitled flag and a requires string. Both carry a download token and URL.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// ChargedCredits is a plain int with no range check, so any sign or size sent in the JSON is
/// accepted as is.
/// </summary>
public sealed record GamePatchUpgradeResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("patchManifestId")] string PatchManifestId,
    [property: JsonPropertyName("chargedCredits")] int ChargedCredits,
    [property: JsonPropertyName("entitlementType")] string EntitlementType,
    [property: JsonPropertyName("downloadToken")] string DownloadToken,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
    [property: JsonPropertyName("assets")] GamePatchBackendAssetBundleDto? Assets = null);

/// <summary>
/// Assets is optional in both records and becomes null when the JSON omits it, so readers must
/// check it first.
/// </summary>
public sealed record GamePatchDownloadResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("entitled")] bool Entitled,
    [property: JsonPropertyName("downloadToken")] string DownloadToken,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
    [property: JsonPropertyName("requires")] string Requires,
    [property: JsonPropertyName("assets")] GamePatchBackendAssetBundleDto? Assets = null);
