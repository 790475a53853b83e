/*
 * Holds one asset entry of a backend bundle, read and written with the camelCase keys fixed by
 * JsonPropertyName, so the wire names don't depend on the serializer's naming options.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// One downloadable asset of a backend asset bundle; every member is nullable like the bundle's.
/// </summary>
public sealed class GamePatchBackendAssetEntryDto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("engine")]
    public string? Engine { get; set; }

    [JsonPropertyName("installMode")]
    public string? InstallMode { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("relativePath")]
    public string? RelativePath { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("archive")]
    public string? Archive { get; set; }

    [JsonPropertyName("entry")]
    public string? Entry { get; set; }

    [JsonPropertyName("exeName")]
    public string? ExeName { get; set; }

    /// <summary>
    /// Null when the JSON leaves the size out or sends null; a long holds sizes above 2,147,483,647
    /// bytes.
    /// </summary>
    [JsonPropertyName("bytes")]
    public long? Bytes { get; set; }

    /// <summary>
    /// Kept as the string the server sends; nothing here checks its format or length.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
}
