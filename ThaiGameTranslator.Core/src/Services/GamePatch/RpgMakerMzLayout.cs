namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Detected layout of an RPG Maker MZ game.
/// </summary>
public sealed record RpgMakerMzLayout(
    string GameRoot,
    string DataDir,
    string JsDir,
    string PluginsFile,
    string FontsDir,
    string DetectedFrom);
