namespace ThaiGameTranslator.Core.Models;

/// <summary>The dialog region the user framed over the target window, in window pixels.</summary>
public sealed class SelectedFrameRect
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>A framed region counts only while the user keeps it switched on.</summary>
    public bool IsEnabled { get; set; }

    public bool IsValid => Width > 0 && Height > 0;
}
