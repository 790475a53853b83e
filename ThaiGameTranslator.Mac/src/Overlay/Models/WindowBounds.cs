namespace ThaiGameTranslator.Overlay.Models;

/// <summary>Screen rectangle of the window an overlay covers, in pixels.</summary>
public readonly record struct WindowBounds(int X, int Y, int Width, int Height);
