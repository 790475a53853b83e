/*
 * Models the JSON reply to a client version check, binding each camelCase wire name to a
 * positional property, and adds read-only views that combine or default those fields for callers.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record VersionCheckResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("currentVersion")] string CurrentVersion,
    [property: JsonPropertyName("latestVersion")] string LatestVersion,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("updateAvailable")] bool UpdateAvailable,
    [property: JsonPropertyName("forceUpdate")] bool ForceUpdate,
    [property: JsonPropertyName("canContinue")] bool CanContinue,
    [property: JsonPropertyName("downloadUrl")] string? DownloadUrl,
    [property: JsonPropertyName("installerFileName")] string? InstallerFileName,
    [property: JsonPropertyName("installerSha256")] string? InstallerSha256,
    [property: JsonPropertyName("installerSizeBytes")] long? InstallerSizeBytes,
    [property: JsonPropertyName("releaseNotes")] List<string>? ReleaseNotes,
    [property: JsonPropertyName("message")] string? Message)
{
    /// <summary>
    /// Current and Sha256 only alias CurrentVersion and InstallerSha256; as public getters without
    /// JSON attributes they are still written by System.Text.Json under their own names, and never
    /// read back.
    /// </summary>
    public string Current => CurrentVersion;
    /// <summary>
    /// Status is compared case-sensitively, so ForceUpdate false with Status "blocked" gives true,
    /// while "Blocked" gives false.
    /// </summary>
    public bool UpdateRequired => ForceUpdate || Status == "blocked" || Status == "force_update_required";
    public string? Sha256 => InstallerSha256;
    /// <summary>
    /// A null ReleaseNotes yields a fresh empty list on each read, so items added to it are lost.
    /// </summary>
    public List<string> Changelog => ReleaseNotes ?? [];
}
