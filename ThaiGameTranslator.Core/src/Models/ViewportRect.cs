using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Visible browsing area, in virtual-screen pixel coordinates. For most browsers
/// this is the client rect of the Chromium content / Firefox document child HWND —
/// the rectangle that excludes OS chrome and in-page toolbars.
/// </summary>
public sealed record ViewportRect(int X, int Y, int Width, int Height) : IBrowserRect
{
    /// <summary>
    /// A viewport with zero width or height fails IsValid, so nothing can be mapped inside it.
    /// </summary>
    [JsonIgnore] public BrowserRectSpace Space => BrowserRectSpace.Viewport;
    public bool IsValid => Width > 0 && Height > 0;
    public override string ToString() => BrowserRectFormatting.Format(this);
}
