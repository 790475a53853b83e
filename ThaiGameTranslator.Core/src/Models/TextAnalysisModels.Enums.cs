namespace ThaiGameTranslator.Core.Models;

/// <summary>What kind of text analyzer backs an analysis.</summary>
public enum AnalyzerCapability
{
    /// <summary>
    /// BuiltInLightweight is 0, the capability when none is set.
    /// </summary>
    BuiltInLightweight = 0,
    OptionalDictionary,
    ExternalSidecar,
}

/// <summary>Quality label reported by a text analyzer.</summary>
public static class AnalyzerQuality
{
    /// <summary>
    /// These strings are the label values an analyzer reports in Quality.
    /// </summary>
    public const string Fallback = "fallback";
    public const string Heuristic = "heuristic";
    public const string Dictionary = "dictionary";
    public const string External = "external";
}

/// <summary>How much text analysis may be spent on a request.</summary>
public enum TextAnalysisBudget
{
    /// <summary>
    /// None is 0, so an unset budget runs no analysis.
    /// </summary>
    None = 0,
    Minimal,
    Full,
}
