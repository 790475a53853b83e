namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// A translation style: prompt guidance plus the locked terms enforced on its output.
/// </summary>
public sealed class StyleProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Tone { get; set; }
    public List<string> Rules { get; set; } = new();
    public List<StyleExample> Examples { get; set; } = new();
    public List<LockedTerm> LockedTerms { get; set; } = new();
}

/// <summary>A few-shot example of the style: source text and its Thai rendering.</summary>
public sealed class StyleExample
{
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
}

/// <summary>
/// A term whose Target is fixed. Match "exact" applies to a whole source; "term" to substrings.
/// </summary>
public sealed class LockedTerm
{
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Match { get; set; } = "term";
}
