using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Screen-client mapping of the page <c>document.documentElement</c>
/// (<c>clientWidth</c> / <c>clientHeight</c>). This type serves as a sanity check
/// — a screenshot's <see cref="ViewportRect"/> should closely track the page DOM
/// client area on pages whose content fits without scrolling.
/// </summary>
public sealed record DomClientRect(int X, int Y, int Width, int Height) : IBrowserRect
{
    /// <summary>
    /// Space is derived from the type and excluded from JSON, so equality and serialization depend
    /// only on X, Y, Width, Height.
    /// </summary>
    [JsonIgnore] public BrowserRectSpace Space => BrowserRectSpace.DomClient;
    public bool IsValid => Width > 0 && Height > 0;
    public override string ToString() => BrowserRectFormatting.Format(this);
}

/// <summary>
/// Page document rect in browser-harness convention: <c>x,y = page X/Y offset
/// screen-client pixel</c>, <c>width,height = document.documentElement</c>
/// <c>clientWidth / clientHeight</c>. See <see cref="BrowserRectSpace.Document"/>
/// for the exact formula.
/// </summary>
public sealed record DocumentRect(int X, int Y, int Width, int Height) : IBrowserRect
{
    /// <summary>
    /// Document shares the DomClient size but uses page offsets for X and Y; keep the two distinct
    /// when comparing.
    /// </summary>
    [JsonIgnore] public BrowserRectSpace Space => BrowserRectSpace.Document;
    public bool IsValid => Width > 0 && Height > 0;
    public override string ToString() => BrowserRectFormatting.Format(this);
}
