using Avalonia.Media;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>
/// Font choices for an overlay's text. A null <see cref="Bold"/> keeps the overlay style's own weight.
/// </summary>
public sealed record OverlayFontSettings(string? Family = null, double Size = 24, bool? Bold = null)
{
    /// <summary>
    /// Maps the tri-state Bold to a weight, so callers only pass the style's default and never
    /// branch on null themselves.
    /// </summary>
    public FontWeight WeightOr(FontWeight styleDefault) => Bold switch
    {
        true => FontWeight.Bold,
        false => FontWeight.Normal,
        null => styleDefault,
    };
}
