using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Browser viewer identity carried in <see cref="HotspotTarget"/> when the host window is
/// a browser. Used by the writer to focus the right browser window before issuing OS clicks,
/// and by editor setup to remember which browser profile a saved hotspot file belongs to.
///
/// All fields are optional — a viewer's MediaAdapter sets only what it knows about itself
/// (e.g. Nutaku sets ProcessName + WindowTitle. A native-JUCE viewer like 98Meow
/// sets Browser = "native-juce" + ProcessName/WindowTitle and leaves the URL field empty).
/// The writer fills in whatever is missing by reading the game record's known fields.
/// </summary>
public sealed record BrowserTargetHint
{
    /// <summary>Browser family: "chrome", "edge", "firefox", "brave".</summary>
    [JsonPropertyName("browser")]   public string? Browser { get; init; }
    /// <summary>Window title at the time the hint was captured — used to re-find the window after relaunch.</summary>
    [JsonPropertyName("window_title")] public string? WindowTitle { get; init; }
    /// <summary>Process executable name (no path, no .exe extension). E.g. "chrome", "msedge".</summary>
    [JsonPropertyName("process_name")] public string? ProcessName { get; init; }
    /// <summary>Native window handle as a hex string, captured at editor time. Note: HWNDs are
    /// per-CL-session and usually do NOT survive a browser restart — prefer ProcessName+WindowTitle
    /// for the persistent match and use Hwnd only as an in-session hint.</summary>
    [JsonPropertyName("hwnd")]      public string? Hwnd { get; init; }
}
