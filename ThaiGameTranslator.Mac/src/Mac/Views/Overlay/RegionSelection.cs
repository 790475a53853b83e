/*
 * Immutable record holding one selected region's rectangles, its screen, and an optional image
 * path.
 */
using Avalonia;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>
/// Equality compares all six values, so records with equal fields compare equal.
/// </summary>
public sealed record RegionSelection(
    Rect GlobalRect,
    MacScreenInfo Screen,
    Rect ScreenRect,
    PixelRect PixelRect,
    Rect? AreaRect,
    string? FrozenImagePath);
