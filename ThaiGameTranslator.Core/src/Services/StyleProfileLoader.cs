using System.Text.Json;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>Reads translation style profiles, one JSON file each, from a folder.</summary>
public sealed class StyleProfileLoader
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The styles the app offers, in the order it lists them.</summary>
    public static IReadOnlyList<string> CanonicalStyleIds { get; } = ["general", "wuxia", "historical", "thai_period", "ai_adaptive"];

    /// <summary>Every readable profile with an id, canonical styles first; a missing folder gives none.</summary>
    public IReadOnlyList<StyleProfile> LoadFromDirectory(string directory)
    {
        if (!Directory.Exists(directory)) return [];
        var profiles = new List<StyleProfile>();
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<StyleProfile>(File.ReadAllText(file), Json) is { Id.Length: > 0 } profile)
                    profiles.Add(profile);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return profiles
            .OrderBy(p => CanonicalStyleIds.Contains(p.Id) ? CanonicalStyleIds.ToList().IndexOf(p.Id) : int.MaxValue)
            .ThenBy(p => p.Id, StringComparer.Ordinal)
            .ToList();
    }
}
