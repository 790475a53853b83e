/*
 * Writes timed text blocks back out as SRT, WebVTT or SBV, with Time and SbvTime formatting the
 * cue times for each style. Formats lists the three kinds, compared case-insensitively.
 */
using System.Globalization;
using System.Text;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>เอกสารซับไตเติล (.srt / .vtt / .sbv): แต่ละท่อนเป็นก้อนข้อความพร้อมเวลา</summary>
public static class SubtitleDocuments
{
    public static readonly IReadOnlySet<string> Formats = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "srt", "vtt", "sbv" };

    /// <summary>เขียนท่อนที่มีเวลาเป็นไฟล์ <paramref name="kind"/> (srt, vtt หรือ sbv)</summary>
    public static void Write(DocScanResult scan, string path, string kind)
    {
        var sb = new StringBuilder();
        // Only vtt gets a file header, and any kind other than srt or vtt is written with SBV
        // timing lines.
        if (kind == "vtt") sb.Append("WEBVTT\n\n");
        int index = 1;
        foreach (var block in scan.Blocks)
        {
            // Blocks that lack either time or have blank text are skipped, so SRT numbers stay
            // consecutive over the cues that are written.
            if (block.StartSec is not { } start || block.EndSec is not { } end || string.IsNullOrWhiteSpace(block.Text))
                continue;
            var text = block.Text.Trim().Replace("\r", string.Empty);
            switch (kind)
            {
                case "srt":
                    sb.Append(index++).Append('\n').Append(Time(start, ',')).Append(" --> ").Append(Time(end, ',')).Append('\n');
                    break;
                case "vtt":
                    sb.Append(Time(start, '.')).Append(" --> ").Append(Time(end, '.')).Append('\n');
                    break;
                default:
                    sb.Append(SbvTime(start)).Append(',').Append(SbvTime(end)).Append('\n');
                    break;
            }
            // A blank line ends each cue, and internal line breaks are kept after CR is removed.
            sb.Append(text).Append("\n\n");
        }
        // Overwrites path, writing UTF-8 without a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Hours come from TotalHours, so they can exceed 23. For example, 3725.5 s gives 01:02:05,500
    /// with ','. Negative times clamp to zero.
    /// </summary>
    private static string Time(double seconds, char decimalMark)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return string.Create(CultureInfo.InvariantCulture,
            $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}{decimalMark}{t.Milliseconds:000}");
    }

    private static string SbvTime(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Same fields but with unpadded hours, so 3725.5 s becomes 1:02:05.500.
        return string.Create(CultureInfo.InvariantCulture, $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds:000}");
    }
}
