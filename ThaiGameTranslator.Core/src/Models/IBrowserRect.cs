namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Common shape for browser-rect types. Every rect carries an X/Y/Width/Height in some coordinate
/// space; the Space discriminator lets a consumer verify margins/offsets
/// in the right space before applying them. Implementations are records so they get
/// structural equality + with-expressions for free.
/// </summary>
public partial interface IBrowserRect
{
    bool IsValid { get; }
}

internal static class BrowserRectFormatting
{
    /// <summary>
    /// Example: a Viewport rect at 10,20 sized 800x600 prints "viewport=(10,20 800x600)".
    /// </summary>
    public static string Format(IBrowserRect r) =>
        $"{r.Space.ToString().ToLowerInvariant()}=({r.X},{r.Y} {r.Width}x{r.Height})";
}
