/*
 * Holds JSON-bound stability tuning values under snake_case keys; System.Text.Json leaves each
 * property at its initializer default when its key is absent.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Settings for image-based text stability detection.
/// </summary>
public sealed class ImageStabilitySettings
{
    [JsonPropertyName("threshold")]
    public double Threshold { get; set; } = 0.95;

    [JsonPropertyName("required_stable_frames")]
    public int RequiredStableFrames { get; set; } = 3;

    [JsonPropertyName("max_wait_ms")]
    public int MaxWaitMs { get; set; } = 1500;
}
