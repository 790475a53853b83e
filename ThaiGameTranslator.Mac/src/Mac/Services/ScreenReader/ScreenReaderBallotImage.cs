using System.Runtime.InteropServices;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac.Services.ScreenReader;

/// <summary>
/// Applies the ballot variant decided by <see cref="ScreenReaderNameVote"/> to an image file:
/// optional downscale and luma grayscale.
/// </summary>
internal static class ScreenReaderBallotImage
{
    // CGBitmapContextGetData / BytesPerRow — stride-aware pixel access (rows may carry trailing padding).
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGBitmapContextGetData")]
    private static extern nint CGBitmapContextGetData(nint context);

    /// <summary>
    /// The row stride can exceed width × 4, so every row offset must use this value rather than the
    /// pixel width.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGBitmapContextGetBytesPerRow")]
    private static extern nuint CGBitmapContextGetBytesPerRow(nint context);

    /// <summary>Convert the image in place. Returns (width, height, scale) of the new image.</summary>
    public static (int Width, int Height, double Scale) Apply(
        string path, ScreenReaderNameVote.BallotVariant variant, int width, int height)
    {
        // A scale within 0.001 of 1.0 counts as no downscale, which avoids re-encoding for
        // rounding noise.
        var scale = ScreenReaderNameVote.EffectiveScale(variant, width, height);
        var needsDownscale = Math.Abs(scale - 1.0) > 0.001;
        // Nothing to do: the file is left untouched and its size is reported as given.
        if (!variant.Grayscale && !needsDownscale)
            return (width, height, 1.0);
        // The redraw happens only when grayscale or a real downscale is needed; the file is then
        // overwritten as PNG.
        using var bitmap = MacImageIO.Redraw(File.ReadAllBytes(path), overWhite: true,
            scale: needsDownscale ? scale : 1.0);
        if (variant.Grayscale) ToGray(bitmap);
        File.WriteAllBytes(path, bitmap.EncodePng());
        // The size comes from the redrawn bitmap, not from the passed width and height, because
        // the downscale changes it.
        return (bitmap.Width, bitmap.Height, scale);
    }

    /// <summary>
    /// Pure channel filter: BT.601 luma written to the three color channels; alpha is untouched.
    /// </summary>
    private static void ToGray(CgBitmap bitmap)
    {
        var ctx = CGBitmapContextGetData(bitmap.Context);
        // With no pixel buffer the image stays in colour without any error.
        if (ctx == IntPtr.Zero) return;
        var stride = (int)CGBitmapContextGetBytesPerRow(bitmap.Context);
        var row = new byte[stride];
        for (var y = 0; y < bitmap.Height; y++)
        {
            var rowPtr = ctx + y * stride;
            // Whole rows are copied out and back, padding included, so the padding bytes are
            // written back unchanged.
            Marshal.Copy(rowPtr, row, 0, stride);
            for (var x = 0; x < bitmap.Width; x++)
            {
                var p = x * 4; // 4 bytes per pixel; stride padding on the right edge is never visited
                // Example: pure red (255,0,0) gives 0.299 × 255 ≈ 76. The weights add to 1.0, so
                // the clamp only guards against rounding.
                var y601 = (byte)Math.Clamp(Math.Round(
                    0.299 * row[p] + 0.587 * row[p + 1] + 0.114 * row[p + 2]), 0, 255);
                row[p] = row[p + 1] = row[p + 2] = y601;
            }
            Marshal.Copy(row, 0, rowPtr, stride);
        }
    }
}
