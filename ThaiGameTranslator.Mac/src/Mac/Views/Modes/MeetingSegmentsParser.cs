using System.Globalization;
using System.Text.Json;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>The cloud transcript's segments (JSON) and the source subtitle track built from them.</summary>
internal static class MeetingSegmentsParser
{
    /// <summary>Reads <c>{"segments":[{index,start,end,text,thai}]}</c> or a bare array; blank segments are dropped.</summary>
    public static List<MeetingSegment> Parse(string json)
    {
        var list = new List<MeetingSegment>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var items = root.ValueKind == JsonValueKind.Array ? root
            : root.TryGetProperty("segments", out var s) && s.ValueKind == JsonValueKind.Array ? s : default;
        if (items.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in items.EnumerateArray())
        {
            var text = Str(item, "text")?.Trim() ?? string.Empty;
            if (text.Length == 0) continue;
            double start = Num(item, "start"), end = Num(item, "end");
            list.Add(new MeetingSegment(list.Count, start, end > start ? end : start + 1, text, Str(item, "thai")));
        }
        return list;
    }

    /// <summary>
    /// Cues from the segments' words: word timings where the transcript has them, spread over the
    /// segment otherwise. <paramref name="useThai"/> builds from the Thai text instead.
    /// </summary>
    public static SubtitleTrack ToSourceTrack(IReadOnlyList<MeetingSegment> segments, string languageCode,
        string displayName, bool useThai, CueBuildOptions options)
    {
        var words = new List<SubtitleWord>();
        foreach (var seg in segments)
        {
            var text = (useThai ? seg.ThaiText : seg.OriginalText)?.Trim() ?? string.Empty;
            if (text.Length == 0) continue;
            if (!useThai && seg.Tokens.Count > 0)
                words.AddRange(seg.Tokens.Select(t => new SubtitleWord(t.Text, t.StartSec, t.EndSec)));
            else
                words.AddRange(SubtitleCueBuilder.DistributeWordTimings(text, seg.StartSec, seg.EndSec));
            // A space after the segment keeps it from running into the next one.
            if (words.Count > 0 && !words[^1].Text.EndsWith(' '))
                words[^1] = words[^1] with { Text = words[^1].Text + " " };
        }
        return new SubtitleTrack
        {
            LanguageCode = languageCode,
            DisplayName = displayName,
            IsSource = true,
            Cues = SubtitleCueBuilder.Build(words, options),
        };
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double Num(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        return double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }
}
