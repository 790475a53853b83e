/*
 * Builds a watermark image with the logo scaled to 132 pixels tall and the brand text centered
 * below it, then saves it as a new PNG in the temp folder. Each call writes a new uniquely named
 * file, which is left for the caller to remove.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ThaiGameTranslator.Mac.Services.Video;

/// <summary>
/// Renders the logo with the site name under it to a temporary PNG and returns its path,
/// for ffmpeg to overlay.
/// </summary>
public static class VideoWatermark
{
    private const string EmblemAsset = "avares://ThaiGameTranslator.Mac/Assets/logo.png";
    private const string Brand = "cyvovik.example";

    public static string BuildPng()
    {
        using var stream = AssetLoader.Open(new Uri(EmblemAsset));
        using var emblem = new Bitmap(stream);

        var typeface = new Typeface("Helvetica Neue", FontStyle.Normal, FontWeight.DemiBold, FontStretch.Normal);
        var label = new FormattedText(Brand, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            typeface, 34, Brushes.White);
        var shadow = new FormattedText(Brand, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            typeface, 34, new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)));

        // Keeps the logo's aspect ratio at a height of 132: a 400×200 logo becomes 264 wide; a
        // zero-height logo falls back to 132.
        var emblemWidth = emblem.PixelSize.Height > 0 ? emblem.PixelSize.Width * (132.0 / emblem.PixelSize.Height) : 132;
        var width = Math.Max(emblemWidth, label.Width) + 8;
        // The text starts at y=142, ten pixels below the logo, with six pixels of room beneath it.
        var height = 142 + label.Height + 6;

        using var bitmap = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(width), (int)Math.Ceiling(height)),
            new Vector(96, 96));

        using (var ctx = bitmap.CreateDrawingContext())
        {
            // The logo is centered horizontally when the text is wider than it.
            ctx.DrawImage(emblem, new Rect((width - emblemWidth) / 2, 0, emblemWidth, 132));
            // A dark, slightly offset copy first, as a drop shadow under the white text.
            ctx.DrawText(shadow, new Point((width - label.Width) / 2 + 1.5, 143.5));
            ctx.DrawText(label, new Point((width - label.Width) / 2, 142));
        }

        // A GUID in the name keeps concurrent or repeated builds from overwriting each other's
        // file.
        var path = Path.Combine(Path.GetTempPath(), $"tgt-watermark-{Guid.NewGuid():N}.png");
        bitmap.Save(path);
        return path;
    }
}
