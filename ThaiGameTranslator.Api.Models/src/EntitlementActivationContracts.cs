/*
 * Immutable records that define the JSON bodies for reporting a failed install, resolving an
 * entitlement, issuing a hook token and regenerating a patch. Each positional property carries a
 * JsonPropertyName, so the wire names stay fixed even if a C# property is renamed.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// All six members default to null, so an empty JSON object still binds to a valid request.
/// </summary>
public sealed record ReportInstallFailedRequest(
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("message")] string? Message = null,
    [property: JsonPropertyName("manifestId")] string? ManifestId = null,
    [property: JsonPropertyName("fileSha256")] string? FileSha256 = null,
    [property: JsonPropertyName("expectedHash")] string? ExpectedHash = null,
    [property: JsonPropertyName("actualHash")] string? ActualHash = null);

/// <summary>
/// Only LocalInstallStatus is optional; Ok, JobId and Status have to be supplied whenever this
/// response is built.
/// </summary>
public sealed record ReportInstallFailedResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("localInstallStatus")] string? LocalInstallStatus = null);

/// <summary>
/// PatchKey and Status are non-nullable here, while the manifest id and version may be null.
/// </summary>
public sealed record ResolveEntitlementResponse(
    [property: JsonPropertyName("owned")] bool Owned,
    [property: JsonPropertyName("latestValidManifestId")] string? LatestValidManifestId,
    [property: JsonPropertyName("patchVersion")] int? PatchVersion,
    [property: JsonPropertyName("patchKey")] string PatchKey,
    [property: JsonPropertyName("status")] string Status);

/// <summary>
/// token_type and expires_in use snake_case wire names, unlike the camelCase names elsewhere in
/// this file.
/// </summary>
public sealed record HookEntitlementTokenResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("token_type")] string? TokenType,
    [property: JsonPropertyName("expires_in")] int? ExpiresIn,
    [property: JsonPropertyName("entitlementId")] string? EntitlementId,
    [property: JsonPropertyName("gameKey")] string? GameKey,
    [property: JsonPropertyName("styleId")] string? StyleId,
    [property: JsonPropertyName("targetLang")] string? TargetLang);

public sealed record RegeneratePatchResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("oldManifestId")] string? OldManifestId,
    [property: JsonPropertyName("newManifestId")] string? NewManifestId,
    [property: JsonPropertyName("fileSha256")] string? FileSha256 = null,
    [property: JsonPropertyName("payloadSha256")] string? PayloadSha256 = null,
    [property: JsonPropertyName("manifestSha256")] string? ManifestSha256 = null);
