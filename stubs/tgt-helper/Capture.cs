/*
 * Take gets its area from windowId, rect or the root display and clips it to the screen. It crops
 * with import and reads the size from the PNG header at bytes 16 and 20. A 16-hex SHA-256 digest
 * lets WithOcr skip unchanged frames. Only the newest eight temporary captures are kept.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace TgtHelper;

/// <summary>Screen, window and rect captures of the X display to PNG with ImageMagick's import.</summary>
internal static class Capture
{
    private const int KeptTemp = 8;
    private static readonly string TempDir = Path.Combine(Path.GetTempPath(), $"tgt-helper-{Environment.ProcessId}");
    private static readonly Queue<string> Temps = new();
    private static int _count;

    public static JsonObject Take(JsonObject req)
    {
        var sw = Stopwatch.StartNew();
        XWindow root = X11.Root();
        long? windowId = (long?)req["windowId"];
        XRect wanted = windowId is { } w ? X11.Window(w).Rect
            : req["rect"] is JsonObject r ? new XRect(Px(r["x"]), Px(r["y"]), Px(r["w"]), Px(r["h"]))
            : req["displayId"] is { } d && (long)d != root.Id ? throw new HelperError("capture-failed", $"no display {d}")
            : root.Rect;
        XRect shot = wanted.Intersect(root.Rect) ?? throw new HelperError("capture-failed", "the area is off screen");
        string? outPath = (string?)req["out"];
        string path = outPath ?? NextTemp();
        if (outPath != null) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        var args = new List<string> { "-window", "root", "-crop", $"{shot.W}x{shot.H}+{shot.X}+{shot.Y}", "+repage" };
        if ((int?)req["maxLongSide"] is { } max) args.AddRange(["-resize", $"{max}x{max}>"]);
        args.AddRange(["-depth", "8", "-define", "png:exclude-chunks=date,time", path]);
        Tools.Run("capture-failed", "import", args);
        double captureMs = sw.Elapsed.TotalMilliseconds;
        byte[] png = File.ReadAllBytes(path);
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        return new JsonObject
        {
            ["path"] = path, ["width"] = width, ["height"] = height, ["scale"] = (double)width / shot.W, ["displayScale"] = 1,
            ["x"] = shot.X, ["y"] = shot.Y, ["w"] = shot.W, ["h"] = shot.H, ["clipped"] = shot != wanted,
            ["digest"] = Convert.ToHexStringLower(SHA256.HashData(png))[..16], ["displayId"] = root.Id, ["windowId"] = windowId,
            ["captureMs"] = captureMs, ["encodeMs"] = 0, ["ms"] = sw.Elapsed.TotalMilliseconds, ["temporary"] = outPath == null,
        };
    }

    /// <summary>Capture then OCR, unless the frame's digest is <c>skipIfDigest</c>.</summary>
    public static JsonObject WithOcr(JsonObject req)
    {
        var sw = Stopwatch.StartNew();
        JsonObject capture = Take(req);
        string digest = (string)capture["digest"]!;
        bool unchanged = digest == (string?)req["skipIfDigest"];
        var o = new JsonObject { ["unchanged"] = unchanged, ["digest"] = digest };
        if (!unchanged)
        {
            o["ocr"] = Ocr.Read((string)capture["path"]!, req);
            o["capture"] = capture;
        }
        o["totalMs"] = sw.Elapsed.TotalMilliseconds;
        return o;
    }

    /// <summary>No app icons here: a blank (transparent) square PNG.</summary>
    public static string BlankIcon(int size, string? outPath)
    {
        Directory.CreateDirectory(TempDir);
        string path = outPath ?? Path.Combine(TempDir, $"icon-{size}.png");
        Tools.Run("capture-failed", "convert", "-size", $"{size}x{size}", "xc:none", "PNG32:" + path);
        return path;
    }

    public static void DeleteTemp()
    {
        if (Directory.Exists(TempDir)) Directory.Delete(TempDir, true);
    }

    private static int Px(JsonNode? n) => (int)Math.Round((double)n!);

    private static string NextTemp()
    {
        Directory.CreateDirectory(TempDir);
        string path = Path.Combine(TempDir, $"capture-{++_count}.png");
        Temps.Enqueue(path);
        while (Temps.Count > KeptTemp) File.Delete(Temps.Dequeue());
        return path;
    }
}
