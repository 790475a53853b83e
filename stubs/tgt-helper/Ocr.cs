using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace TgtHelper;

/// <summary>Text recognition with tesseract-ocr; languages go by the ids the app asks for (e.g. th-TH).</summary>
internal static class Ocr
{
    private static readonly Dictionary<string, string> Ids = new()
    {
        ["eng"] = "en-US", ["tha"] = "th-TH", ["jpn"] = "ja-JP", ["kor"] = "ko-KR", ["chi_sim"] = "zh-Hans", ["chi_tra"] = "zh-Hant",
        ["vie"] = "vi-VT", ["fra"] = "fr-FR", ["deu"] = "de-DE", ["spa"] = "es-ES", ["ita"] = "it-IT", ["rus"] = "ru-RU",
    };

    public static IEnumerable<string> Languages() => Installed().Where(Ids.ContainsKey).Select(c => Ids[c]);

    /// <summary>Lines (words of one tesseract line joined) with their boxes in image pixels, in reading order.</summary>
    public static JsonObject Read(string path, JsonObject req)
    {
        if (!File.Exists(path)) throw new HelperError("ocr-failed", "no image at " + path);
        var sw = Stopwatch.StartNew();
        HashSet<string> installed = Installed();
        List<string> wanted = (req["langs"] as JsonArray)?.Select(n => (string)n!).Distinct().ToList() ?? ["en-US"];
        var codes = wanted.ToDictionary(id => id, id => Code(id, installed));
        List<string> langs = wanted.Where(id => codes[id] != null).ToList();
        if (langs.Count == 0) throw new HelperError("ocr-failed", "no tesseract language installed for " + string.Join(", ", wanted));
        string tsv = Tools.Run("ocr-failed", "tesseract", path, "stdout", "-l", string.Join('+', langs.Select(id => codes[id])), "tsv");

        int imageW = 0, imageH = 0;
        var lines = new List<(string Key, List<string[]> Words)>();
        foreach (string[] f in tsv.Split('\n').Skip(1).Select(row => row.Split('\t')).Where(f => f.Length >= 12))
        {
            if (f[0] == "1") (imageW, imageH) = (int.Parse(f[8]), int.Parse(f[9]));
            if (f[0] != "5" || f[11].Trim().Length == 0) continue;
            string key = $"{f[2]}.{f[3]}.{f[4]}";
            if (lines.Count == 0 || lines[^1].Key != key) lines.Add((key, []));
            lines[^1].Words.Add(f);
        }

        double minConfidence = (double?)req["minConfidence"] ?? 0, minHeight = ((double?)req["minTextHeight"] ?? 0) * imageH;
        var regions = new JsonArray();
        foreach (var (_, words) in lines)
        {
            int x = words.Min(w => int.Parse(w[6])), y = words.Min(w => int.Parse(w[7]));
            int r = words.Max(w => int.Parse(w[6]) + int.Parse(w[8])), b = words.Max(w => int.Parse(w[7]) + int.Parse(w[9]));
            double confidence = words.Average(w => double.Parse(w[10], CultureInfo.InvariantCulture)) / 100;
            if (confidence < minConfidence || b - y < minHeight) continue;
            regions.Add(new JsonObject
            {
                ["text"] = string.Join(' ', words.Select(w => w[11].Trim())), ["confidence"] = confidence,
                ["x"] = x, ["y"] = y, ["w"] = r - x, ["h"] = b - y, ["line"] = regions.Count,
            });
        }
        return new JsonObject
        {
            ["regions"] = regions, ["ocrMs"] = sw.Elapsed.TotalMilliseconds, ["level"] = (string?)req["level"] ?? "fast",
            ["langs"] = new JsonArray([.. langs.Select(l => (JsonNode)l)]),
            ["droppedLangs"] = new JsonArray([.. wanted.Except(langs).Select(l => (JsonNode)l)]),
            ["imageWidth"] = imageW, ["imageHeight"] = imageH,
        };
    }

    private static string? Code(string id, HashSet<string> installed) => Ids.Where(p => installed.Contains(p.Key))
        .FirstOrDefault(p => p.Value.Equals(id, StringComparison.OrdinalIgnoreCase)
            || (!id.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                && p.Value.Split('-')[0].Equals(id.Split('-')[0], StringComparison.OrdinalIgnoreCase))).Key;

    private static HashSet<string> Installed() =>
        Tools.Run("ocr-failed", "tesseract", "--list-langs").Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0).ToHashSet();
}
