/*
 * Models for syncing downloadable packs. A top-level manifest lists pack entries, and each entry
 * carries a URL, a version and several optional hash fields. Each pack also has its own inner
 * manifest describing its payload. Every JSON name is pinned with JsonPropertyName, so the
 * snake_case wire format is matched regardless of the serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// The positional parameters hold the core entry fields. The three alternative hash fields are
/// init-only properties outside the constructor, so any of them can be missing from the JSON and
/// stays null.
/// </summary>
public sealed record PackEntry(
    [property: JsonPropertyName("pack_id")] string PackId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("pack_type")] string PackType,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("item_count")] int ItemCount)
{
    /// <summary>
    /// Prefers archiveSha256 first, then snake_case archive_sha256 JSON,
    /// then sha256, then checksum fallback.
    /// </summary>
    [JsonPropertyName("archiveSha256")]
    public string? ArchiveSha256Camel { get; init; }

    [JsonPropertyName("archive_sha256")]
    public string? ArchiveSha256Snake { get; init; }

    [JsonPropertyName("checksum")]
    public string? Checksum { get; init; }

    /// <summary>
    /// Each candidate is tested with IsNullOrWhiteSpace, which also covers a null Sha256 despite
    /// its non-nullable type. The first usable value is returned trimmed: with camel null and snake
    /// " abc ", the result is "abc" even when sha256 is set. If all four are blank, the result is
    /// an empty string, not null.
    /// </summary>
    public string EffectiveArchiveSha256 =>
        !string.IsNullOrWhiteSpace(ArchiveSha256Camel)
            ? ArchiveSha256Camel.Trim()
            : !string.IsNullOrWhiteSpace(ArchiveSha256Snake)
                ? ArchiveSha256Snake.Trim()
                : !string.IsNullOrWhiteSpace(Sha256)
                    ? Sha256.Trim()
                    : !string.IsNullOrWhiteSpace(Checksum)
                        ? Checksum.Trim()
                        : string.Empty;
}

/// <summary>
/// Packs has no default value, so code reading it should allow for null when the JSON omits the
/// packs field.
/// </summary>
public sealed record PacksManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("packs")] List<PackEntry> Packs);

/// <summary>
/// Inner manifest of a pack.
/// </summary>
public sealed record PackInnerManifest(
    [property: JsonPropertyName("pack_id")] string PackId,
    [property: JsonPropertyName("pack_type")] string PackType,
    [property: JsonPropertyName("target_date")] string TargetDate,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("item_count")] int ItemCount,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("encoding")] string Encoding,
    [property: JsonPropertyName("payload_filename")] string PayloadFilename,
    [property: JsonPropertyName("uncompressed_size_bytes")] long? UncompressedSizeBytes = null,
    [property: JsonPropertyName("compressed_size_bytes")] long? CompressedSizeBytes = null,
    [property: JsonPropertyName("created_at")] DateTime? CreatedAt = null);
