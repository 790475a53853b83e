using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Fixed rectangular frame settings for deterministic capture region.
/// All coordinates are in physical screen pixels.
/// </summary>
public sealed class FixedFrameSettings
{
    /// <summary>
    /// X and Y are the top-left corner in physical pixels, so on a scaled display they do not match
    /// logical UI coordinates.
    /// </summary>
    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }

    /// <summary>
    /// Disabled by default, and a zero-size frame results if enabled before Width and Height are
    /// set.
    /// </summary>
    [JsonPropertyName("is_enabled")]
    public bool IsEnabled { get; set; }
}
