/*
 * Turns JSON replies from a native helper into typed records, using lenient accessors that return
 * a fallback when a property is missing or has the wrong JSON kind instead of throwing. The
 * per-message builders (Display, Window, Frontmost, Capture, Ocr, Permissions, Hello, MicDevice)
 * pass these values positionally into record constructors. MacHelperException carries a string
 * code next to its message.
 */
using System.Text.Json;

namespace ThaiGameTranslator.Mac.Services.Native;

public sealed record NativeHello(string Version, int Pid, int ParentPid, int? ResponsiblePid, string? ResponsiblePath, string Os, string HelperPath);

public sealed record NativeMicDevice(int Id, string Uid, string Name, int Channels, double SampleRate, string Transport, bool IsDefault);

public sealed class MacHelperException : Exception
{
    /// <summary>
    /// Code is stored apart from the message and is the only state the exception adds to the base
    /// Exception.
    /// </summary>
    public string Code { get; }
    public MacHelperException(string code, string message, Exception? inner = null) : base(message, inner) => Code = code;
}

internal static class NativeJson
{
    public static double Num(this JsonElement e, string name, double fallback = 0) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;

    /// <summary>
    /// The number is read as a double and then truncated toward zero by the cast, so 3.9 becomes 3
    /// and -2.7 becomes -2.
    /// </summary>
    public static int Int(this JsonElement e, string name, int fallback = 0) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : fallback;

    public static long? LongOrNull(this JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (long)v.GetDouble() : null;

    public static int? IntOrNull(this JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : null;

    public static string? Str(this JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only a JSON true literal yields true; a missing property, false, the string "true" or the
    /// number 1 all yield false.
    /// </summary>
    public static bool Bool(this JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    public static NativeRect Rect(this JsonElement e) => new(e.Num("x"), e.Num("y"), e.Num("w"), e.Num("h"));

    public static NativeRect? RectArray(this JsonElement e, string name)
    {
        // The array must have exactly four elements, so a three-element array returns null, while
        // a non-numeric element makes GetDouble throw.
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 4) return null;
        return new NativeRect(v[0].GetDouble(), v[1].GetDouble(), v[2].GetDouble(), v[3].GetDouble());
    }

    public static IReadOnlyList<string> Strings(this JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        // Non-string entries are skipped silently, so ["en", 3, "th"] gives ["en", "th"], and a
        // missing or non-array property gives an empty list.
        return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList();
    }

    public static NativeDisplay Display(JsonElement e) => new(
        (uint)e.Num("id"), e.Rect(), e.RectArray("visible"), e.Num("scale", 1),
        e.Bool("main"), e.Str("name"), e.Int("pixelsW"), e.Int("pixelsH"));

    public static NativeWindow Window(JsonElement e) => new(
        (long)e.Num("id"), e.Int("pid"), e.Str("bundleId"), e.Str("appName") ?? "", e.Str("title") ?? "",
        e.Rect(), e.Int("layer"), e.Num("alpha", 1), e.Bool("onScreen"), e.Bool("isOwnApp"));

    public static NativeFrontmost Frontmost(JsonElement e) => new(
        e.Int("pid"), e.Str("bundleId"), e.Str("appName") ?? "", e.LongOrNull("windowId"),
        e.Str("title") ?? "", e.TryGetProperty("w", out _) ? e.Rect() : null, e.Str("source") ?? "");

    public static NativeCaptureResult Capture(JsonElement e) => new(
        e.Str("path")!, e.Int("width"), e.Int("height"), e.Num("scale", 1), e.Num("displayScale", 1),
        e.Rect(), e.Str("digest") ?? "", e.Str("phash") ?? "", e.Bool("clipped"),
        e.IntOrNull("displayId") is { } disp ? (uint)disp : null,
        e.LongOrNull("windowId"), e.Num("captureMs"), e.Num("encodeMs"), e.Num("ms"))
    {
        IsTemporary = e.Bool("temporary"),
    };

    public static NativeOcrResult Ocr(JsonElement e)
    {
        var regions = new List<NativeOcrRegion>();
        if (e.TryGetProperty("regions", out var r) && r.ValueKind == JsonValueKind.Array)
            foreach (var rr in r.EnumerateArray())
                regions.Add(new NativeOcrRegion(rr.Str("text") ?? "", rr.Num("confidence"), rr.Rect()) { Line = rr.Int("line") });
        // The OCR time prefers "ocrMs", then "ms", then 0: {"ms":12} gives 12, and
        // {"ocrMs":8,"ms":12} gives 8.
        return new NativeOcrResult(regions, e.Num("ocrMs", e.Num("ms")), e.Str("level") ?? "", e.Str("levelFallback"),
            e.Strings("langs"), e.Strings("droppedLangs"), e.Int("imageWidth"), e.Int("imageHeight"));
    }

    public static NativePermissions Permissions(JsonElement e) => new(
        e.Bool("screenRecording"), e.Bool("accessibility"), e.Str("microphone") ?? "unknown",
        e.Int("pid"), e.Int("parentPid"), e.IntOrNull("responsiblePid"), e.Str("responsiblePath"));

    public static NativeHello Hello(JsonElement e) => new(
        e.Str("version") ?? "", e.Int("pid"), e.Int("parentPid"), e.IntOrNull("responsiblePid"),
        e.Str("responsiblePath"), e.Str("os") ?? "", e.Str("helperPath") ?? "");

    public static NativeMicDevice MicDevice(JsonElement e) => new(
        e.Int("id"), e.Str("uid") ?? "", e.Str("name") ?? "",
        e.Int("channels"), e.Num("sampleRate"), e.Str("transport") ?? "", e.Bool("isDefault"));
}
