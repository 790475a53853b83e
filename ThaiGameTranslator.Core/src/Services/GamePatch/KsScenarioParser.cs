using ThaiGameTranslator.Core.Services.GamePatch.Models;
using Kag = ThaiGameTranslator.Core.Services.GamePatch.KiriKiriKagLineParser;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Line-based parser for TyranoScript scenario (.ks) files. Same KAG shape as KiriKiri, but the
/// speaker is a "#name" (or "#name:face") line, and /* */ blocks and [html] blocks hold no text.
/// Yields narration lines (trailing [p]/[l]/[r] tags kept out of the text) and speaker names.
/// </summary>
public static class KsScenarioParser
{
    public sealed record ParseOptions(bool TranslateSpeakerNames = true)
    {
        public static ParseOptions Default { get; } = new(true);
    }

    public static IReadOnlyList<ScanSegment> Parse(string filePath, byte[] fileBytes, ParseOptions? options = null)
    {
        // Empty input returns the shared empty array without decoding, so callers always get a
        // non-null list.
        if (fileBytes is null || fileBytes.Length == 0) return Array.Empty<ScanSegment>();
        options ??= ParseOptions.Default;
        var decoded = Kag.Decode(fileBytes);
        var segments = new List<ScanSegment>();
        // One ordinal count per exact text, shared by speaker names and body lines, so a name and
        // an identical body line draw from the same occurrence sequence.
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        string? skipUntil = null;
        bool inComment = false;
        string? speaker = null;

        foreach (var entry in Kag.SplitLinesKeepingOffsets(decoded.Text))
        {
            var line = entry.Text;
            var trimmed = line.TrimStart(' ', '\t', '\u3000');
            // Leading spaces, tabs and ideographic spaces (U+3000) become the prefix so the
            // rewritten line keeps its indentation. Trailing whitespace is dropped only from the
            // text being matched.
            var leading = line[..(line.Length - trimmed.Length)];
            trimmed = trimmed.TrimEnd();

            if (inComment)
            {
                if (trimmed.Contains("*/", StringComparison.Ordinal)) inComment = false;
                continue;
            }
            if (trimmed.StartsWith("/*", StringComparison.Ordinal))
            {
                inComment = !trimmed.Contains("*/", StringComparison.Ordinal);
                continue;
            }
            if (skipUntil is not null)
            {
                // The line holding the closing tag is itself skipped.
                if (Kag.StartsWithTagName(trimmed, skipUntil)) skipUntil = null;
                continue;
            }
            if (Kag.StartsWithTagName(trimmed, "iscript")) { skipUntil = "endscript"; continue; }
            if (Kag.StartsWithTagName(trimmed, "macro")) { skipUntil = "endmacro"; continue; }
            if (Kag.StartsWithTagName(trimmed, "html")) { skipUntil = "endhtml"; continue; }

            // Blank lines, ';' comment lines, '*' labels and '@' command lines hold no
            // translatable text.
            if (trimmed.Length == 0 || trimmed[0] is ';' or '*' or '@') continue;
            // A line opening with '[' is skipped only when TagOpenRegex matches it. Otherwise it
            // falls through and is treated as text.
            if (trimmed[0] == '[' && Kag.TagOpenRegex.IsMatch(trimmed)) continue;

            if (trimmed[0] == '#')
            {
                // "#name:face" — the face id after ':' stays untouched as the suffix.
                var body = trimmed[1..];
                var colon = body.IndexOf(':');
                var name = (colon >= 0 ? body[..colon] : body).Trim();
                // The speaker lasts until the next '#' line. A bare "#" or "#:face" clears it, so
                // the lines after it become Narration again.
                speaker = name.Length > 0 ? name : null;
                // The speaker is tracked even when names are not translated, so body lines still
                // come out as Dialogue.
                if (!options.TranslateSpeakerNames || name.Length == 0) continue;
                segments.Add(Kag.BuildSegment(filePath, entry.LineNumber, name,
                    SegmentType.SpeakerName, SegmentReplaceMode.SpeakerLineAfterHash,
                    leading + "#", colon >= 0 ? body[colon..] : string.Empty,
                    line, null, Kag.NextOccurrence(occurrences, name),
                    fileBytes, entry.ByteOffset, decoded));
                continue;
            }

            // A line made only of tags leaves empty visible text and yields no segment.
            var (visible, trailing) = Kag.SplitTrailingInlineTags(trimmed);
            if (visible.Length == 0) continue;
            segments.Add(Kag.BuildSegment(filePath, entry.LineNumber, visible,
                speaker is null ? SegmentType.Narration : SegmentType.Dialogue,
                SegmentReplaceMode.LineTextPreserveInlineTags,
                leading, trailing, line, speaker, Kag.NextOccurrence(occurrences, visible),
                fileBytes, entry.ByteOffset, decoded));
        }
        return segments;
    }
}
