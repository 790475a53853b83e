/*
 * Request body reporting an installed translation pack, with its identity, version, SHA-256 hash,
 * install location, plugin and client version, each as a non-nullable snake_case string.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record ReportPackInstalledRequest(
    [property: JsonPropertyName("pack_id")] string PackId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("install_subdir")] string InstallSubdir,
    [property: JsonPropertyName("game_folder")] string GameFolder,
    [property: JsonPropertyName("plugin_id")] string PluginId,
    [property: JsonPropertyName("client_version")] string ClientVersion);
