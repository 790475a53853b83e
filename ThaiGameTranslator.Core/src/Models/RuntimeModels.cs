using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>Who is creating the subtitle runtime settings row.</summary>
public enum RuntimeCaptureMode
{
    /// <summary>
    /// No values are set explicitly, so BrowserDom is 0.
    /// </summary>
    BrowserDom,
    BrowserOcrBox,
    GameAppOcrRegion,
    HookText,
}

/// <summary>How the gameplay mascot is displayed.</summary>
public enum GameplayMascotMode
{
    /// <summary>
    /// Compact is 0, the display mode when none is set.
    /// </summary>
    Compact = 0,
    Full,
    Hidden,
}

/// <summary>How long the gameplay mascot stays visible.</summary>
public enum GameplayMascotBehavior
{
    /// <summary>
    /// Transient is 0, the behavior when none is set.
    /// </summary>
    Transient = 0,
    Persistent,
    Hidden,
}
