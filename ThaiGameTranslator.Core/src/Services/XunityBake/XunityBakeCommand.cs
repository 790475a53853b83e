namespace ThaiGameTranslator.Core.Services.XunityBake;

/// <summary>
/// CLI-only baked XUnity automation.
/// </summary>
public enum XunityBakeCommand
{
    Scan,
    Translate,
    Config,
    Pack,
    LiveQa
}
