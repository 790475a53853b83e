using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Hotkey configuration settings.
/// </summary>
public sealed class HotkeySettings
{
    /// <summary>
    /// Each value is a single key name combined with the Alt modifier chain.
    /// </summary>
    [JsonPropertyName("select_region")]
    public string SelectRegion { get; set; } = "T";

    [JsonPropertyName("retranslate")]
    public string Retranslate { get; set; } = "R";

    [JsonPropertyName("stop")]
    public string Stop { get; set; } = "S";

    /// <summary>
    /// ToggleOverlay and ScreenReadHideFrame both default to "H", so the same key is bound to two
    /// actions out of the box.
    /// </summary>
    [JsonPropertyName("toggle_overlay")]
    public string ToggleOverlay { get; set; } = "H";

    /// <summary>
    /// Captures the current foreground window for Screen Read without Setup.
    /// Uses Alt + this key (same modifier chain as other hotkeys).
    /// </summary>
    [JsonPropertyName("pick_foreground")]
    public string PickForeground { get; set; } = "F";

    /// <summary>
    /// Toggle Screen Read mode (Alt + this key). Starts from show only when Mode is Screen Read on Game.
    /// </summary>
    [JsonPropertyName("screen_read_region")]
    public string ScreenReadRegion { get; set; } = "Q";

    /// <summary>Toggle Screen Read hide frame (Alt + this key); press again to show and resume restore loop.</summary>
    [JsonPropertyName("screen_read_hide_frame")]
    public string ScreenReadHideFrame { get; set; } = "H";
}
