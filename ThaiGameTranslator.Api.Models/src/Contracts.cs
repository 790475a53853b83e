/*
 * Defines the JSON shapes for matching a running game and for describing its install: a request
 * record with seven game-identifying strings, plus response and manifest types. Each property
 * carries an explicit snake_case name through System.Text.Json attributes, so the C# names do not
 * affect the wire format. GamePackInfo, InstallBundleDto and GameInstallLayout are shared between
 * GameMatchResponse and GamePackManifestResponse, so changing one changes both payloads.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Positional record, so System.Text.Json fills it through the constructor; a field missing from
/// the JSON arrives as null even though each parameter is declared non-nullable.
/// </summary>
public sealed record GameMatchRequest(
    [property: JsonPropertyName("process_name")] string ProcessName,
    [property: JsonPropertyName("exe_name")] string ExeName,
    [property: JsonPropertyName("window_title")] string WindowTitle,
    [property: JsonPropertyName("steam_app_id")] string SteamAppId,
    [property: JsonPropertyName("game_folder_name")] string GameFolderName,
    [property: JsonPropertyName("game_folder_path_hash")] string GameFolderPathHash,
    [property: JsonPropertyName("engine")] string Engine
);

/// <summary>
/// Mutable class filled through setters; any property absent from the JSON keeps its default, so
/// every nested object may be null.
/// </summary>
public sealed class GameMatchResponse
{
    [JsonPropertyName("matched")] public bool Matched { get; set; }
    [JsonPropertyName("priority_mode")] public string? PriorityMode { get; set; }
    [JsonPropertyName("game")] public GameMatchGameDto? Game { get; set; }
    [JsonPropertyName("install_bundle")] public InstallBundleDto? InstallBundle { get; set; }
    [JsonPropertyName("install_layout")] public GameInstallLayout? InstallLayout { get; set; }
    [JsonPropertyName("translation_pack")] public GamePackInfo? TranslationPack { get; set; }
    /// <summary>
    /// No initializer, so Warnings stays null when the payload omits "warnings"; check it before
    /// iterating.
    /// </summary>
    [JsonPropertyName("warnings")] public List<string> Warnings { get; set; }
}

public sealed class GameMatchGameDto
{
    [JsonPropertyName("game_id")] public string? GameId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("steam_app_id")] public string? SteamAppId { get; set; }
    [JsonPropertyName("engine")] public string? Engine { get; set; }
    [JsonPropertyName("integration")] public string? Integration { get; set; }
}

/// <summary>
/// Uses GamePackInfo for the plugin, the fonts and each entry of packs, so all three share one
/// field set.
/// </summary>
public sealed record GamePackManifestResponse(
    [property: JsonPropertyName("game_id")] string GameId,
    [property: JsonPropertyName("integration")] string? Integration,
    [property: JsonPropertyName("priority_mode")] string? PriorityMode,
    [property: JsonPropertyName("install_layout")] GameInstallLayout? InstallLayout,
    [property: JsonPropertyName("plugin")] GamePackInfo? Plugin,
    [property: JsonPropertyName("fonts")] GamePackInfo? Fonts,
    [property: JsonPropertyName("install_bundle")] InstallBundleDto? InstallBundle,
    [property: JsonPropertyName("packs")] IReadOnlyList<GamePackInfo> Packs,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings
);

/// <summary>
/// PackId is the only field declared non-nullable; SizeBytes is a long, so sizes past the int range
/// still fit.
/// </summary>
public sealed record GamePackInfo(
    [property: JsonPropertyName("pack_id")] string PackId,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("download_url")] string? DownloadUrl,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("size_bytes")] long? SizeBytes
);

public sealed class InstallBundleDto
{
    [JsonPropertyName("pack_id")] public string? PackId { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("pack_type")] public string? PackType { get; set; }
    [JsonPropertyName("plugin_id")] public string? PluginId { get; set; }
    [JsonPropertyName("main_dll")] public string? MainDll { get; set; }
    [JsonPropertyName("install_subdir")] public string? InstallSubdir { get; set; }
    [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    /// <summary>
    /// Not nullable, so an omitted "item_count" reads as 0 and cannot be told apart from an
    /// explicit zero.
    /// </summary>
    [JsonPropertyName("item_count")] public int ItemCount { get; set; }
    [JsonPropertyName("size_bytes")] public long? SizeBytes { get; set; }
}

/// <summary>
/// All three directories are optional strings, and any of them may be null.
/// </summary>
public sealed class GameInstallLayout
{
    [JsonPropertyName("plugin_dir")] public string? PluginDir { get; set; }
    [JsonPropertyName("translations_dir")] public string? TranslationsDir { get; set; }
    [JsonPropertyName("fonts_dir")] public string? FontsDir { get; set; }
}
