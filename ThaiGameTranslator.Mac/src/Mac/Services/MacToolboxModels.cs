using System.Linq;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// Per-call translate options. Style and target language default to "general" and "th";
/// every other field defaults to null.
/// </summary>
public sealed record MacTranslationOptions
{
    public string StyleId { get; init; } = "general";
    public string TargetLang { get; init; } = "th";
    public string? Mode { get; init; }
    public string? SourceLang { get; init; }
    public string? TextSource { get; init; }
    public string? ContextHint { get; init; }
    public string? SourceKind { get; init; }
    public string? CaptureMethod { get; init; }
    public string? Origin { get; init; }
    public string? ProviderHint { get; init; }
    public string? ProviderMode { get; init; }
    /// <summary>
    /// Read only alongside a racing provider mode; the LivePreview preset pairs it with
    /// "preview_race".
    /// </summary>
    public IReadOnlyList<string>? RaceProviders { get; init; }
    /// <summary>
    /// Nullable flags keep three states: null means the caller expressed no preference, which is
    /// different from an explicit false.
    /// </summary>
    public bool? IsPreview { get; init; }
    public bool? SaveMemory { get; init; }
    public bool? AllowThaiPolish { get; init; }
    public bool? AllowHeavyFallback { get; init; }
    public TimeSpan? Timeout { get; init; }

    /// <summary>Options for a fast live preview that races providers and saves nothing to memory.</summary>
    public static MacTranslationOptions LivePreview(TranslationMode mode, string styleId = "general", string targetLang = "th") => new()
    {
        StyleId = styleId,
        TargetLang = targetLang,
        Mode = MacAppHost.BackendModeFor(mode),
        SourceKind = "LivePreview",
        CaptureMethod = "ManualInput",
        Origin = "desktop_preview",
        ProviderMode = "preview_race",
        RaceProviders = ["opentyphoon", "openai"],
        IsPreview = true,
        SaveMemory = false,
        AllowThaiPolish = false,
        AllowHeavyFallback = false
    };

    /// <summary>
    /// Preset for a manual per-line request. Mode is set to null explicitly, and every other
    /// optional field is left at null, so nothing here forces preview racing or disables memory
    /// saving.
    /// </summary>
    public static MacTranslationOptions PerCharacter(string targetLang = "th", string styleId = "general") => new()
    {
        StyleId = styleId,
        TargetLang = targetLang,
        Mode = null,
        TextSource = "macos_manual"
    };
}

/// <summary>A translate failure carrying an error code.</summary>
public sealed class MacTranslationException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Carries the code separately from the message so callers can branch on it without parsing
    /// text.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// One OCR text line with its bounds and confidence.
/// </summary>
public sealed record MacOcrLine(string Text, double X, double Y, double Width, double Height, double Confidence = 1d);

/// <summary>Result of an OCR pass over an image.</summary>
public sealed record MacOcrResult(bool Ok, string Text, string Detail, int LineCount = 0, IReadOnlyList<MacOcrLine>? Lines = null)
{
    /// <summary>Mean confidence across returned lines, or 0 when no lines were returned.</summary>
    public double AverageConfidence => Lines is { Count: > 0 } lines ? lines.Average(l => l.Confidence) : 0;
}
