using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Values are set explicitly so stored numbers stay stable; ScreenCapture is -1, and 0 falls on
/// Game rather than Other.
/// </summary>
public enum WindowCategory
{
    // Negative = synthetic "not a real classified window" pseudo-entry.
    ScreenCapture = -1,

    Game = 0,

    Browser = 1,

    Other = 2,

    Dev = 3,

    Terminal = 4,

    SteamClient = 5,

    FileExplorer = 6,

    // Not classified yet.
    Unknown = 7,
}
