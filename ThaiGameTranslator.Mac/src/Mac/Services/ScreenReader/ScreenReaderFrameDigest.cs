using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac.Services.ScreenReader;

/// <summary>
/// 32-bit content identity for a captured frame. The frame is drawn into an 8×8 bitmap over white
/// before hashing, so differently sized copies of the same image digest to the same value. It is
/// NOT a perceptual hash. Any decode failure fails soft (null digest).
/// </summary>
internal static class ScreenReaderFrameDigest
{
    /// <summary>
    /// An 8×8 RGBA grid hashes 256 bytes.
    /// </summary>
    private const int Side = 8;

    public static string? TryCompute(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var image = MacImageIO.Decode(File.ReadAllBytes(path));
            if (image == IntPtr.Zero) return null;
            try
            {
                // Frames smaller than 8 pixels on either side get no digest.
                if (DocNative.CGImageGetWidth(image) < Side || DocNative.CGImageGetHeight(image) < Side) return null;
                return Compute(image);
            }
            finally
            {
                // Released on every path, including when Compute throws, before the outer catch
                // turns the failure into null.
                DocNative.CGImageRelease(image);
            }
        }
        catch
        {
            return null; // unreadable frame — no digest
        }
    }

    public static string Compute(IntPtr image)
    {
        using var bitmap = CgBitmap.Create(Side, Side, opaque: false);
        // Flatten transparency over white before drawing.
        bitmap.FillAll(1, 1, 1);
        // Drawing into the fixed 8×8 rect scales any source size down to the same grid.
        bitmap.DrawImage(image, 0, 0, null, null);
        var (pixels, stride) = bitmap.CopyPixels();
        unchecked
        {
            // Unchecked wrap-around is part of the value. Changing the seed, the multiplier or the
            // byte order changes every digest.
            var hash = 17;
            for (var row = 0; row < Side; row++)
                for (var i = 0; i < Side * 4; i++) // bytes per row of this bitmap (32)
                    hash = hash * 31 + pixels[row * stride + i];
            // The "d8:" prefix marks this digest scheme; x8 pads to 8 hex digits, so negative
            // hashes format as their two's-complement bits.
            return "d8:" + hash.ToString("x8");
        }
    }
}
