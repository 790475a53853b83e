using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>The translation style profiles shipped beside the app (data/styles/*.json), read once
/// per process and looked up by id.</summary>
public static class MacStyleProfiles
{
    private static readonly Lazy<IReadOnlyList<StyleProfile>> All = new(() =>
        new StyleProfileLoader().LoadFromDirectory(Path.Combine(AppContext.BaseDirectory, "data", "styles")));

    /// <summary>The profile with this id (case-insensitive); null for a blank id or an unknown one.</summary>
    public static StyleProfile? Load(string? styleId) => string.IsNullOrWhiteSpace(styleId)
        ? null
        : All.Value.FirstOrDefault(s => string.Equals(s.Id, styleId.Trim(), StringComparison.OrdinalIgnoreCase));
}
