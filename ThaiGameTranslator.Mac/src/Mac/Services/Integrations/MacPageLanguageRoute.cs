namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>The language route chosen for a page: language hint, script, detection and
/// recognition models, and the reason for the choice.</summary>
public sealed record MacPageLanguageRoute(
    string LanguageHint,
    string Script,
    string DetModel,
    string RecModel,
    string Reason);
