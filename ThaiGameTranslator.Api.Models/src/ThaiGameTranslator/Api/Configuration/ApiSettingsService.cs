using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Configuration;

/// <summary>
/// Reads the API settings file (api_settings.json): <c>{"baseUrl": "..."}</c>. A missing or
/// unreadable file leaves <see cref="BaseUrl"/> null.
/// </summary>
public sealed class ApiSettingsService
{
    public ApiSettingsService(string path)
    {
        Path = path;
        try
        {
            if (File.Exists(path))
                BaseUrl = JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path))?.BaseUrl;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public string Path { get; }

    public string? BaseUrl { get; }

    private sealed class SettingsFile
    {
        [JsonPropertyName("baseUrl")] public string? BaseUrl { get; set; }
    }
}
