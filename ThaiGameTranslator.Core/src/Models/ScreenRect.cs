/*
 * Screen-space rect that tags itself as Screen for formatting and offers positive-size validity
 * plus right and bottom edges.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>Virtual-screen rectangle (top-left origin, pixel coordinates, DPI-aware).</summary>
public sealed record ScreenRect(int X, int Y, int Width, int Height) : IBrowserRect
{
    [JsonIgnore] public BrowserRectSpace Space => BrowserRectSpace.Screen;
    public bool IsValid => Width > 0 && Height > 0;
    /// <summary>
    /// Edges are X+Width and Y+Height, so X=10, Width=5 gives Right=15.
    /// </summary>
    public int  Right   => X + Width;
    public int  Bottom  => Y + Height;
    public override string ToString() => BrowserRectFormatting.Format(this);
}
