using System.Globalization;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>อ่าน .srt — หนึ่งท่อนต่อก้อนข้อความ พร้อมเวลา</summary>
public static class SrtDocumentReader
{
    public static DocScanResult Read(string path, DocReadOptions options) => SubtitleCueReader.Read(path, "srt");
}

/// <summary>อ่าน .vtt (WebVTT) — ข้ามหัวไฟล์, NOTE และ STYLE</summary>
public static class VttDocumentReader
{
    public static DocScanResult Read(string path, DocReadOptions options) => SubtitleCueReader.Read(path, "vtt");
}

/// <summary>อ่าน .sbv (YouTube) — บรรทัดเวลา "h:mm:ss.fff,h:mm:ss.fff"</summary>
public static class SbvDocumentReader
{
    public static DocScanResult Read(string path, DocReadOptions options) => SubtitleCueReader.Read(path, "sbv");
}

internal static class SubtitleCueReader
{
    // srt "00:00:01,500 --> 00:00:03,000", vtt "00:01.500 --> 00:03.000 align:start", sbv "0:00:01.500,0:00:03.000"
    private static readonly Regex Timing = new(
        @"^\s*(?<a>(\d+:)?\d{1,2}:\d{2}[.,]\d{1,3})\s*(-->|,)\s*(?<b>(\d+:)?\d{1,2}:\d{2}[.,]\d{1,3})",
        RegexOptions.CultureInvariant);

    public static DocScanResult Read(string path, string format)
    {
        var result = new DocScanResult { SourceFile = path, Format = format, PageCount = 1 };
        var lines = File.ReadAllText(path).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var timing = Timing.Match(lines[i]);
            if (!timing.Success) continue;
            var text = new List<string>();
            // The cue text runs to the next blank line.
            for (i++; i < lines.Length && lines[i].Trim().Length > 0; i++) text.Add(lines[i].Trim());
            if (text.Count == 0) continue;
            result.Blocks.Add(new DocBlock
            {
                Kind = DocBlockKind.Text,
                Text = string.Join("\n", text),
                StartSec = Seconds(timing.Groups["a"].Value),
                EndSec = Seconds(timing.Groups["b"].Value),
            });
        }
        return result;
    }

    private static double Seconds(string stamp)
    {
        var parts = stamp.Replace(',', '.').Split(':');
        var seconds = double.Parse(parts[^1], CultureInfo.InvariantCulture);
        var minutes = int.Parse(parts[^2], CultureInfo.InvariantCulture);
        var hours = parts.Length > 2 ? int.Parse(parts[0], CultureInfo.InvariantCulture) : 0;
        return hours * 3600 + minutes * 60 + seconds;
    }
}
