/*
 * Turns a PNG crop into OCR-ready variants. Profiles and FastProfiles pick named Options sets by
 * mode or page hint. Render passes the raw bytes through when there are no options. Otherwise
 * RenderGray pads and scales the crop onto a filled bitmap and reduces it to one luma byte per
 * pixel, ApplyByteEnhancements edits those bytes in place, and EncodeGray writes them back out as
 * PNG. Any exception during rendering makes Render return null instead of a candidate.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Image variants of a browser OCR crop: each profile pads and scales the crop into grayscale, then
/// optionally inverts light-on-dark text, stretches contrast, thresholds, or clears a dark panel
/// frame. Decoding and PNG encoding go through CoreGraphics (<see cref="CgBitmap"/>).
/// </summary>
public static class MacBrowserOcrPreprocessor
{
    /// <summary>
    /// PaddingPx is counted in source pixels per side and is scaled along with the crop. A null
    /// Threshold means no binarization. DarkPadding fills the margin black instead of white.
    /// </summary>
    public sealed record Options(int PaddingPx, double ScaleFactor, bool Invert = false, byte? Threshold = null,
        bool Stretch = false, bool DarkPadding = false, bool ClearDarkFrame = false);

    public sealed record Candidate(byte[] Png, int Width, int Height);

    /// <summary>
    /// Passing Raw to Render as options still decodes and re-renders to grayscale; only a null
    /// Options returns the crop's own bytes.
    /// </summary>
    public static readonly Options Raw = new(0, 1);
    public static readonly Options WebTextLight = new(8, 2, Stretch: true);
    public static readonly Options WebTextDark = new(8, 2, Invert: true, Stretch: true);
    public static readonly Options JapaneseNovel = new(12, 2, Stretch: true);
    public static readonly Options SmallText = new(6, 3, Stretch: true);
    public static readonly Options Upscale3xLight = new(6, 3);
    public static readonly Options ThresholdLight = new(0, 2, Threshold: 160);
    public static readonly Options ThresholdDark = new(0, 2, Invert: true, Threshold: 160);
    public static readonly Options WhiteTextBlackBg = new(8, 2, Invert: true, Threshold: 128);
    public static readonly Options MangaBubble = new(10, 2, Stretch: true);
    /// <summary>
    /// The crop is inverted before the threshold of 96. A pixel of original luma 200 becomes 55 and
    /// turns black, while one of 100 becomes 155 and turns white. Bright subtitle text (luma 160 or
    /// more) therefore ends up black on white.
    /// </summary>
    public static readonly Options Subtitle = new(8, 2, Invert: true, Threshold: 96);
    /// <summary>
    /// Black padding joins the panel's dark frame, so the edge flood fill in ClearDarkFrame clears
    /// both together.
    /// </summary>
    public static readonly Options MangaEnglishPanel = new(10, 2, DarkPadding: true, ClearDarkFrame: true);

    /// <summary>
    /// Auto yields these entries in this order. The other modes match at most one entry, and a mode
    /// missing from this table (other than None and Raw) yields no profile.
    /// </summary>
    private static readonly (string Name, BrowserOcrPreprocessMode Mode, Options Options)[] All =
    [
        ("web_text_light", BrowserOcrPreprocessMode.WebTextLight, WebTextLight),
        ("web_text_dark", BrowserOcrPreprocessMode.WebTextDark, WebTextDark),
        ("japanese_novel", BrowserOcrPreprocessMode.JapaneseNovel, JapaneseNovel),
        ("small_text", BrowserOcrPreprocessMode.SmallText, SmallText),
        ("upscale3x_light", BrowserOcrPreprocessMode.Upscale3xLight, Upscale3xLight),
        ("threshold_light", BrowserOcrPreprocessMode.ThresholdLight, ThresholdLight),
        ("threshold_dark", BrowserOcrPreprocessMode.ThresholdDark, ThresholdDark),
        ("white_text_black_bg", BrowserOcrPreprocessMode.WhiteTextBlackBg, WhiteTextBlackBg),
        ("manga_bubble", BrowserOcrPreprocessMode.MangaBubble, MangaBubble),
        ("subtitle", BrowserOcrPreprocessMode.Subtitle, Subtitle),
        ("manga_english_panel", BrowserOcrPreprocessMode.MangaEnglishPanel, MangaEnglishPanel),
    ];

    /// <summary>Auto: every enhanced profile; None/Raw: the crop as it came; otherwise that mode's profile.</summary>
    public static IEnumerable<(string, Options)> Profiles(BrowserOcrPreprocessMode mode) => mode switch
    {
        BrowserOcrPreprocessMode.Auto => All.Select(p => (p.Name, p.Options)),
        BrowserOcrPreprocessMode.None or BrowserOcrPreprocessMode.Raw => [("raw", Raw)],
        _ => All.Where(p => p.Mode == mode).Select(p => (p.Name, p.Options)),
    };

    /// <summary>The short list tried right after the raw crop on the fast path, by kind of page.</summary>
    public static IEnumerable<(string, Options)> FastProfiles(BrowserOcrPageHint hint) => (hint switch
    {
        BrowserOcrPageHint.Manga => new[] { BrowserOcrPreprocessMode.MangaBubble, BrowserOcrPreprocessMode.MangaEnglishPanel },
        BrowserOcrPageHint.Subtitle => new[] { BrowserOcrPreprocessMode.Subtitle },
        _ => new[] { BrowserOcrPreprocessMode.WebTextLight, BrowserOcrPreprocessMode.WebTextDark },
    }).SelectMany(Profiles);

    /// <summary>Width and height from a PNG header, without decoding.</summary>
    public static bool TryReadSize(byte[] png, out int width, out int height)
    {
        width = height = 0;
        // Checks the 8-byte PNG signature. The IHDR chunk follows it (4-byte length, 4-byte type),
        // so width sits at offset 16 and height at 20, which needs at least 24 bytes.
        if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return false;
        width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        // The fields are read as signed integers, so a value with the top bit set comes out
        // negative and is rejected.
        return width > 0 && height > 0;
    }

    /// <summary>One candidate as PNG; the raw crop (no options) passes through. Null when the crop
    /// cannot be decoded.</summary>
    public static Candidate? Render(string name, byte[] png, Options? options)
    {
        try
        {
            // Without options the crop is never decoded. The size comes only from the header, so
            // input that is not a PNG yields null.
            if (options is null)
                return TryReadSize(png, out var w, out var h) ? new Candidate(png, w, h) : null;
            var gray = RenderGray(png, options, out var width, out var height);
            ApplyByteEnhancements(gray, width, height, options);
            return new Candidate(EncodeGray(gray, width, height), width, height);
        }
        catch (Exception) { return null; }
    }

    /// <summary>The crop padded on every side and scaled, as 8-bit luma rows of <paramref name="width"/> bytes.</summary>
    public static byte[] RenderGray(byte[] png, Options options, out int width, out int height)
    {
        var size = MacImageIO.PixelSize(png) ?? throw new InvalidDataException("อ่านรูปไม่ได้");
        // Worked example: a 100×40 crop with padding 8 and scale 2 gives (100+16)×2 = 232 by
        // (40+16)×2 = 112.
        width = (int)Math.Round((size.W + 2d * options.PaddingPx) * options.ScaleFactor);
        height = (int)Math.Round((size.H + 2d * options.PaddingPx) * options.ScaleFactor);
        using var bitmap = CgBitmap.Create(width, height, opaque: true);
        // The fill comes first, so whatever the drawn image does not cover shows as padding: 1
        // gives white, 0 gives black.
        var pad = options.DarkPadding ? 0d : 1d;
        bitmap.FillAll(pad, pad, pad);
        var image = MacImageIO.Decode(png);
        try
        {
            // The inset is scaled too, so the output margin is PaddingPx × ScaleFactor, which is
            // 16 pixels in the example above.
            var inset = options.PaddingPx * options.ScaleFactor;
            bitmap.DrawImage(image, inset, inset, size.W * options.ScaleFactor, size.H * options.ScaleFactor);
        }
        finally { DocNative.CGImageRelease(image); }
        var (rgba, stride) = bitmap.CopyPixels();
        var gray = new byte[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Rows are addressed by the bitmap's stride, which can be wider than width × 4.
                var i = y * stride + x * 4;
                // The weights sum to 1000, so a pure white pixel stays at 255. Integer division
                // truncates.
                gray[y * width + x] = (byte)((rgba[i] * 299 + rgba[i + 1] * 587 + rgba[i + 2] * 114) / 1000);
            }
        return gray;
    }

    /// <summary>In place, in this order: clear a dark frame touching the edges, invert, stretch
    /// contrast, threshold.</summary>
    public static void ApplyByteEnhancements(byte[] gray, int width, int height, Options options)
    {
        // The frame is cleared while dark pixels still read as dark; after an inversion the same
        // pixels would be light and the fill would miss them.
        if (options.ClearDarkFrame) ClearDarkFrame(gray, width, height);
        if (options.Invert)
            for (var i = 0; i < gray.Length; i++) gray[i] = (byte)(255 - gray[i]);
        if (options.Stretch && gray.Length > 0)
        {
            // Worked example: with lo 40 and hi 200, a pixel of 120 maps to (80 × 255) / 160 =
            // 127. A flat image (hi equal to lo) is left unchanged to avoid dividing by zero.
            byte lo = gray.Min(), hi = gray.Max();
            if (hi > lo)
                for (var i = 0; i < gray.Length; i++) gray[i] = (byte)((gray[i] - lo) * 255 / (hi - lo));
        }
        if (options.Threshold is { } t)
            for (var i = 0; i < gray.Length; i++) gray[i] = gray[i] >= t ? (byte)255 : (byte)0;
    }

    /// <summary>Turns the dark area connected to the image edge (a comic panel's frame or the dark
    /// padding) white, leaving dark text inside the panel as it is.</summary>
    private static void ClearDarkFrame(byte[] gray, int width, int height)
    {
        // Pixels below 96 count as part of the frame.
        const byte Dark = 96;
        var stack = new Stack<int>();
        void Seed(int x, int y)
        {
            var i = y * width + x;
            // A pixel turns white as soon as it is pushed, which lifts it above Dark, so no pixel
            // is pushed twice. An explicit stack rather than recursion keeps large images from
            // overflowing the call stack.
            if (gray[i] < Dark) { gray[i] = 255; stack.Push(i); }
        }
        // Seeding runs along all four edges. Dark text that no dark path connects to an edge is
        // left as it is.
        for (var x = 0; x < width; x++) { Seed(x, 0); Seed(x, height - 1); }
        for (var y = 0; y < height; y++) { Seed(0, y); Seed(width - 1, y); }
        while (stack.Count > 0)
        {
            var i = stack.Pop();
            int x = i % width, y = i / width;
            if (x > 0) Seed(x - 1, y);
            if (x < width - 1) Seed(x + 1, y);
            if (y > 0) Seed(x, y - 1);
            if (y < height - 1) Seed(x, y + 1);
        }
    }

    private static byte[] EncodeGray(byte[] gray, int width, int height)
    {
        using var bitmap = CgBitmap.Create(width, height, opaque: true);
        // The buffer uses the context's own row stride, so the copy below lines up with the
        // bitmap's memory.
        var stride = (int)DocNative.CGBitmapContextGetBytesPerRow(bitmap.Context);
        var rgba = new byte[stride * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = y * stride + x * 4;
                rgba[i] = rgba[i + 1] = rgba[i + 2] = gray[y * width + x];
                rgba[i + 3] = 255;
            }
        // Copies the whole buffer, row padding included, straight into the bitmap's backing memory
        // before encoding.
        Marshal.Copy(rgba, 0, DocNative.CGBitmapContextGetData(bitmap.Context), rgba.Length);
        return bitmap.EncodePng();
    }
}
