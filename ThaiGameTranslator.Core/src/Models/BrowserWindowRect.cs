using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Full outer rectangle of the browser OS window — title bar, frame, toolbar and
/// in-page header all included. This is what <c>GetWindowRect</c> returns and
/// what the writer's <see cref="WindowBounds"/> tracks. Coordinates are in
/// virtual-screen pixels (DPI-aware).
/// </summary>
public sealed record BrowserWindowRect(int X, int Y, int Width, int Height) : IBrowserRect
{
    /// <summary>
    /// Width or height of zero or less marks an unusable rect, for example a minimized window.
    /// </summary>
    [JsonIgnore] public BrowserRectSpace Space => BrowserRectSpace.BrowserWindow;
    public bool IsValid => Width > 0 && Height > 0;
    public override string ToString() => BrowserRectFormatting.Format(this);
}
