/*
 * Scans raw PDF bytes for image objects by text search. Each "N G obj" header is followed to its
 * stream, and the dictionary text between them is checked for /Subtype /Image and a large enough
 * /Width and /Height. The stream bytes are then cut out. JPEG and JPEG 2000 data are returned
 * unchanged. Flate-compressed 8-bit RGB or gray samples are inflated and re-encoded as PNG through
 * EncodePng, Chunk and Crc32.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>ดึงรูปที่ฝังใน PDF (XObject /Subtype /Image): JPEG (DCTDecode) และ JPEG 2000 ตามไบต์เดิม,
/// รูป Flate 8 บิต RGB/Gray แปลงเป็น PNG; รูปที่ด้านใดด้านหนึ่งเล็กกว่า minSide (ไอคอน/เส้น) ข้าม</summary>
public static class PdfEmbeddedImageExtractor
{
    public sealed record ExtractedImage(byte[] Bytes, string Extension, int Width, int Height);

    private static readonly Regex ObjectStart = new(@"\d+\s+\d+\s+obj\b", RegexOptions.CultureInvariant);
    private static readonly Regex ImageSubtype = new(@"/Subtype\s*/Image\b", RegexOptions.CultureInvariant);

    public static List<ExtractedImage> Extract(byte[] pdf, int minSide)
    {
        var images = new List<ExtractedImage>();
        // Latin-1 maps each byte to one char, so string indices equal byte offsets and can slice
        // pdf directly.
        var view = Encoding.Latin1.GetString(pdf);
        foreach (Match m in ObjectStart.Matches(view))
        {
            // The object is skipped when no stream keyword follows, or when its endobj comes first
            // because the object has no stream.
            var streamAt = view.IndexOf("stream", m.Index + m.Length, StringComparison.Ordinal);
            var endObj = view.IndexOf("endobj", m.Index + m.Length, StringComparison.Ordinal);
            if (streamAt < 0 || (endObj >= 0 && endObj < streamAt)) continue;
            var dict = view[(m.Index + m.Length)..streamAt];
            if (!ImageSubtype.IsMatch(dict)) continue;
            var width = Number(dict, "Width");
            var height = Number(dict, "Height");
            // A missing size reads as 0, so such objects are skipped whenever minSide is positive.
            if (width < minSide || height < minSide) continue;

            var dataStart = streamAt + "stream".Length;
            // The end-of-line after the stream keyword is either CRLF or LF and is not part of the
            // data.
            if (dataStart < view.Length && view[dataStart] == '\r') dataStart++;
            if (dataStart < view.Length && view[dataStart] == '\n') dataStart++;
            var dataEnd = view.IndexOf("endstream", dataStart, StringComparison.Ordinal);
            if (dataEnd < 0) continue;
            // Trailing CR and LF bytes before endstream are trimmed.
            var data = pdf.AsSpan(dataStart, dataEnd - dataStart).TrimEnd("\r\n"u8).ToArray();

            // The filter name decides the output; any other filter, or none, yields no image.
            var image = dict.Contains("/DCTDecode") ? new ExtractedImage(data, ".jpg", width, height)
                : dict.Contains("/JPXDecode") ? new ExtractedImage(data, ".jp2", width, height)
                : dict.Contains("/FlateDecode") ? FlateToPng(data, dict, width, height)
                : null;
            if (image is not null) images.Add(image);
        }
        return images;
    }

    private static ExtractedImage? FlateToPng(byte[] data, string dict, int width, int height)
    {
        // Only plain 8-bit RGB / gray samples without predictors or masks are converted.
        if (Number(dict, "BitsPerComponent") != 8 || dict.Contains("/DecodeParms")) return null;
        // The colour space is found by substring, so a dictionary naming neither DeviceRGB nor
        // DeviceGray is not converted.
        var channels = dict.Contains("/DeviceRGB") ? 3 : dict.Contains("/DeviceGray") ? 1 : 0;
        if (channels == 0) return null;
        byte[] raw;
        try
        {
            // FlateDecode data is a zlib stream, so ZLibStream inflates it; corrupt data returns
            // null.
            using var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            using var ms = new MemoryStream();
            z.CopyTo(ms);
            raw = ms.ToArray();
        }
        catch (InvalidDataException) { return null; }
        // A 100×50 RGB image has a stride of 300 and needs at least 15,000 inflated bytes. Shorter
        // data is rejected, and extra bytes are ignored.
        var stride = width * channels;
        if (raw.Length < stride * height) return null;
        return new ExtractedImage(EncodePng(raw, width, height, channels), ".png", width, height);
    }

    private static int Number(string dict, string key)
    {
        // Takes the digits after /key; returns 0 when there is no match.
        var m = Regex.Match(dict, $@"/{key}\s+(\d+)(?!\s+\d+\s+R)", RegexOptions.CultureInvariant);
        return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
    }

    private static byte[] EncodePng(byte[] raw, int width, int height, int channels)
    {
        // Each scanline gets a leading filter byte of 0 followed by its raw samples, all in one
        // zlib stream for the IDAT chunk.
        var stride = width * channels;
        using var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            for (var y = 0; y < height; y++)
            {
                z.WriteByte(0);   // filter: none
                z.Write(raw, y * stride, stride);
            }
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        // IHDR holds the big-endian width and height, a bit depth of 8 and colour type 2 (RGB) or
        // 0 (gray). The last three bytes stay 0 for deflate compression, standard filtering and no
        // interlace.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = (byte)(channels == 3 ? 2 : 0);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// Chunk layout is length, type, body, then a CRC over type and body, with the integers
    /// big-endian.
    /// </summary>
    private static void Chunk(Stream png, string type, byte[] body)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, body.Length);
        png.Write(word);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        png.Write(typeBytes);
        png.Write(body);
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc32(typeBytes, body));
        png.Write(word);
    }

    /// <summary>
    /// Bitwise CRC-32 with the reflected polynomial 0xEDB88320, starting from all ones and inverted
    /// at the end, as PNG uses.
    /// </summary>
    private static uint Crc32(byte[] type, byte[] body)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in type.Concat(body))
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
