/*
 * Decodes KiriKiri scenario bytes by checking for a BOM, then trying strict UTF-8, then Shift-JIS,
 * and remembers which encoding won so Encode can write patched text back the same way. Parse
 * splits the decoded text into lines with their start positions and walks them in order. Boolean
 * flags carried across lines drop iscript and macro blocks, and the last 【speaker】 seen carries
 * over to later narration. Each emitted segment gets an id built from the file name, line number
 * and a per-text occurrence count. It also holds SHA-256 hashes of its text, its raw line and up
 * to 64 characters on either side, plus the prefix and suffix kept outside the translatable text.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch
{
    /// <summary>
    /// Line-based parser for KiriKiri KAG/TJS scenario (.ks) text.
    /// Skips script, macro, comment, label and tag-only lines and yields
    /// narration lines and 【speaker】 names as segments.
    /// </summary>
    public static class KiriKiriKagLineParser
    {
        public const string ParserVersion = "kirikiri-kag-v1";
        /// <summary>
        /// AnchorContext uses this as a character count on the decoded string, not a byte count.
        /// Sha256Hex uses it as the builder capacity, which equals the 64-character hex length of a
        /// SHA-256 digest.
        /// </summary>
        private const int AnchorContextBytes = 64;

        /// <summary>
        /// The whole trimmed line must be one bracketed name, so "【Taro】" matches, but
        /// "【Taro】hello" does not and is handled as narration.
        /// </summary>
        private static readonly Regex SpeakerBracketRegex =
            new("^\\s*【(?<name>[^】]+)】\\s*$", RegexOptions.Compiled);

        /// <summary>Matches one [tag ...] occurrence.</summary>
        private static readonly Regex InlineTagRegex =
            new("\\[[^\\]]*\\]", RegexOptions.Compiled);

        /// <summary>
        /// Matches a line made of exactly one tag, such as "[wait time=200]". "[l][r]" fails
        /// because text follows the first ']', and such lines are dropped later when
        /// SplitTrailingInlineTags leaves no visible text.
        /// </summary>
        internal static readonly Regex TagOpenRegex =
            new("^\\[(?<name>[A-Za-z_][\\w-]*)(?<rest>[^\\]]*)\\]\\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Decode never returns Unknown; Encode writes it as BOM-less UTF-8.
        /// </summary>
        public enum SourceEncoding
        {
            Utf8,
            Utf8Bom,
            Utf16LeBom,
            Utf16BeBom,
            ShiftJis,
            Unknown
        }

        public sealed record ParseOptions(bool TranslateSpeakerNames = true)
        {
            public static ParseOptions Default { get; } = new ParseOptions(true);
        }

        public sealed record DecodedSource(string Text, SourceEncoding Encoding);

        /// <summary>
        /// ByteOffset is the character index where the line starts in the decoded string, after any
        /// BOM was stripped, not a byte position in the file.
        /// </summary>
        internal sealed record DecodedLine(
            int LineNumber,
            int ByteOffset,
            string Text);

        /// <summary>
        /// Null or empty input gives empty text tagged Utf8. BOMs are checked first and removed
        /// from the returned text, so Encode must add them back.
        /// </summary>
        public static DecodedSource Decode(byte[] fileBytes)
        {
            if (fileBytes is null || fileBytes.Length == 0)
                return new DecodedSource(string.Empty, SourceEncoding.Utf8);

            if (fileBytes.Length >= 2 && fileBytes[0] == 0xFF && fileBytes[1] == 0xFE)
            {
                return new DecodedSource(
                    Encoding.Unicode.GetString(fileBytes, 2, fileBytes.Length - 2),
                    SourceEncoding.Utf16LeBom);
            }
            if (fileBytes.Length >= 2 && fileBytes[0] == 0xFE && fileBytes[1] == 0xFF)
            {
                return new DecodedSource(
                    Encoding.BigEndianUnicode.GetString(fileBytes, 2, fileBytes.Length - 2),
                    SourceEncoding.Utf16BeBom);
            }
            if (fileBytes.Length >= 3 &&
                fileBytes[0] == 0xEF && fileBytes[1] == 0xBB && fileBytes[2] == 0xBF)
            {
                return new DecodedSource(
                    Encoding.UTF8.GetString(fileBytes, 3, fileBytes.Length - 3),
                    SourceEncoding.Utf8Bom);
            }

            try
            {
                // The strict decoder throws on any invalid sequence, which sends the file to the
                // Shift-JIS attempt. A file that is pure ASCII decodes here and is tagged Utf8.
                var strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
                return new DecodedSource(strictUtf8.GetString(fileBytes), SourceEncoding.Utf8);
            }
            catch (DecoderFallbackException)
            {
                // Legacy KiriKiri games often use Shift-JIS. Code page 932 may be
                // unavailable on the host; then fall back to a lossy UTF-8 decode.
                try
                {
                    return new DecodedSource(Encoding.GetEncoding(932).GetString(fileBytes), SourceEncoding.ShiftJis);
                }
                catch (Exception e) when (e is ArgumentException or NotSupportedException)
                {
                    // This lossy decode replaces invalid bytes instead of throwing. Because it is
                    // tagged Utf8, Encode later writes these files back as UTF-8.
                    return new DecodedSource(Encoding.UTF8.GetString(fileBytes), SourceEncoding.Utf8);
                }
            }
        }

        /// <summary>Round-trip encode text in the same encoding the file was decoded as.</summary>
        public static byte[] Encode(string text, SourceEncoding encoding)
        {
            // With null or empty text, the BOM branches still return just the BOM bytes.
            if (text is null) text = string.Empty;
            switch (encoding)
            {
                // Each BOM branch puts back the marker that Decode stripped, so a round trip keeps
                // the file's leading bytes.
                case SourceEncoding.Utf8Bom:
                    {
                        var raw = Encoding.UTF8.GetBytes(text);
                        var bom = new byte[] { 0xEF, 0xBB, 0xBF };
                        var outb = new byte[bom.Length + raw.Length];
                        System.Buffer.BlockCopy(bom, 0, outb, 0, bom.Length);
                        System.Buffer.BlockCopy(raw, 0, outb, bom.Length, raw.Length);
                        return outb;
                    }
                case SourceEncoding.Utf16LeBom:
                    {
                        var raw = Encoding.Unicode.GetBytes(text);
                        var bom = new byte[] { 0xFF, 0xFE };
                        var outb = new byte[bom.Length + raw.Length];
                        System.Buffer.BlockCopy(bom, 0, outb, 0, bom.Length);
                        System.Buffer.BlockCopy(raw, 0, outb, bom.Length, raw.Length);
                        return outb;
                    }
                case SourceEncoding.Utf16BeBom:
                    {
                        var raw = Encoding.BigEndianUnicode.GetBytes(text);
                        var bom = new byte[] { 0xFE, 0xFF };
                        var outb = new byte[bom.Length + raw.Length];
                        System.Buffer.BlockCopy(bom, 0, outb, 0, bom.Length);
                        System.Buffer.BlockCopy(raw, 0, outb, bom.Length, raw.Length);
                        return outb;
                    }
                case SourceEncoding.ShiftJis:
                    {
                        // Falls back to UTF-8 when code page 932 is unavailable.
                        try
                        {
                            // Characters with no code page 932 mapping go through the encoding's
                            // replacement fallback rather than raising an exception.
                            return Encoding.GetEncoding(932).GetBytes(text);
                        }
                        catch (Exception e) when (e is ArgumentException or NotSupportedException)
                        {
                            return Encoding.UTF8.GetBytes(text);
                        }
                    }
                case SourceEncoding.Utf8:
                default:
                    return Encoding.UTF8.GetBytes(text);
            }
        }

        /// <summary>Parse with default options (speaker names included).</summary>
        public static IReadOnlyList<ScanSegment> Parse(string filePath, byte[] fileBytes)
            => Parse(filePath, fileBytes, ParseOptions.Default);

        /// <summary>Parse with explicit options — speaker-name gating preserved.</summary>
        public static IReadOnlyList<ScanSegment> Parse(
            string filePath, byte[] fileBytes, ParseOptions options)
        {
            // Null or empty bytes return an empty list before any decoding. A null options value
            // falls back to Default.
            if (fileBytes is null || fileBytes.Length == 0)
                return Array.Empty<ScanSegment>();
            options ??= ParseOptions.Default;

            var decoded = Decode(fileBytes);
            var lines = SplitLinesKeepingOffsets(decoded.Text);

            var segments = new List<ScanSegment>();
            var inscript = false;
            var inmacro = false;
            // This stays set until the next speaker line, across blank, comment and tag lines, and
            // is attached to every narration line in between.
            string? lastSpeakerName = null;

            // Track per-text occurrence numbering (1-based per file).
            var contentOccurrence = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var entry in lines)
            {
                var originalLine = entry.Text;
                // The ideographic space U+3000 counts as indentation here. The removed prefix
                // becomes the narration segment's Prefix.
                var trimmed = originalLine.TrimStart(new[] { ' ', '\t', '\u3000' });
                var leading = originalLine[..(originalLine.Length - trimmed.Length)];
                // Trailing whitespace is dropped from both the segment text and its suffix and
                // survives only in OriginalLineText.
                var trimmedEnd = trimmed.TrimEnd();

                // iscript/endscript tracking — TJS embedded script
                if (StartsWithTagName(trimmedEnd, "iscript"))
                {
                    inscript = true;
                    continue;
                }
                if (StartsWithTagName(trimmedEnd, "endscript"))
                {
                    inscript = false;
                    continue;
                }

                // macro/endmacro tracking — control flow/no text
                if (StartsWithTagName(trimmedEnd, "macro"))
                {
                    inmacro = true;
                    continue;
                }
                if (StartsWithTagName(trimmedEnd, "endmacro"))
                {
                    inmacro = false;
                    continue;
                }

                // Lines inside a block are skipped entirely, so a speaker line there does not
                // update lastSpeakerName.
                if (inscript || inmacro)
                    continue;

                // Empty line, comment, label, or tag-only line — skip.
                if (trimmedEnd.Length == 0 || trimmedEnd[0] == ';' || trimmedEnd[0] == '*' ||
                    trimmedEnd[0] == '@')
                    continue;
                if (trimmedEnd[0] == '[' && TagOpenRegex.IsMatch(trimmedEnd))
                    continue;

                // Speaker bracket: 【Name】
                var speakerMatch = SpeakerBracketRegex.Match(trimmedEnd);
                if (speakerMatch.Success)
                {
                    // The regex allows a name made only of spaces. Trimming turns it into an empty
                    // name, which still replaces lastSpeakerName but produces no segment. The name
                    // is also recorded when TranslateSpeakerNames is false.
                    var name = speakerMatch.Groups["name"].Value.Trim();
                    lastSpeakerName = name;
                    if (!options.TranslateSpeakerNames || name.Length == 0)
                        continue;

                    // Speaker names share the counter with narration text, so a name equal to a
                    // narration line continues that line's numbering.
                    int sOccurrence = NextOccurrence(contentOccurrence, name);
                    segments.Add(BuildSegment(
                        filePath, entry.LineNumber, name,
                        SegmentType.SpeakerName,
                        SegmentReplaceMode.SpeakerLineAfterHash,
                        "【", "】",
                        originalLine, null, sOccurrence,
                        fileBytes, entry.ByteOffset, decoded));
                    continue;
                }

                // Strip trailing inline tags off this line — keep them out of the segment.
                var (visibleText, trailingTags) = SplitTrailingInlineTags(trimmedEnd);

                if (visibleText.Length == 0)
                    continue; // pure tag line

                int occ = NextOccurrence(contentOccurrence, visibleText);
                segments.Add(BuildSegment(
                    filePath, entry.LineNumber, visibleText,
                    SegmentType.Narration,
                    SegmentReplaceMode.LineTextPreserveInlineTags,
                    leading,
                    trailingTags,
                    originalLine, lastSpeakerName, occ,
                    fileBytes, entry.ByteOffset, decoded));
            }

            return segments;
        }

        // -------- helpers --------

        internal static IReadOnlyList<DecodedLine> SplitLinesKeepingOffsets(string text)
        {
            // '\r', '\n' and "\r\n" each end a line, and CRLF counts once. "a\r\nb" gives (1, 0,
            // "a") and (2, 3, "b"). Text ending in a newline yields a final empty line, so "a\n"
            // gives (1, 0, "a") and (2, 2, "").
            var outList = new List<DecodedLine>();
            if (text.Length == 0) return outList;

            int lineStartByte = 0;
            int lineNo = 1;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\r' || c == '\n')
                {
                    outList.Add(new DecodedLine(lineNo, lineStartByte, text.Substring(lineStartByte, i - lineStartByte)));
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    lineStartByte = i + 1;
                    lineNo++;
                }
            }

            if (lineStartByte <= text.Length)
                outList.Add(new DecodedLine(lineNo, lineStartByte, text.Substring(lineStartByte)));
            return outList;
        }

        internal static bool StartsWithTagName(string trimmed, string tagName)
        {
            // [tag ...], [tag], @tag ... or @tag - require the next char to be whitespace or ']'
            // (or, for @tag, the line end) so [macro_extra ...] doesn't match [macro.
            if (trimmed.Length < tagName.Length + 1) return false;
            if (trimmed[0] != '[' && trimmed[0] != '@') return false;
            for (int i = 0; i < tagName.Length; i++)
            {
                char a = char.ToLowerInvariant(trimmed[1 + i]);
                char b = char.ToLowerInvariant(tagName[i]);
                if (a != b) return false;
            }
            if (trimmed.Length == tagName.Length + 1) return trimmed[0] == '@';
            char next = trimmed[1 + tagName.Length];
            return next == ']' || next == ' ' || next == '\t';
        }

        internal static (string visible, string trailing) SplitTrailingInlineTags(string line)
        {
            // Only a line ending in ']' can carry trailing tags.
            if (line.Length == 0 || line[^1] != ']') return (line, string.Empty);

            int cursor = line.Length;
            // Walks back one tag at a time by finding the '[' before each closing ']'. For
            // "Hi[l][r]" the cursor goes 8, then 5, then 2, and stops at 'i', giving ("Hi",
            // "[l][r]").
            while (cursor > 0 && line[cursor - 1] == ']')
            {
                // The loop stops on a ']' with no matching '['. A line made only of tags walks
                // back to 0 and returns empty visible text.
                if (cursor < 2) break;
                int openIdx = line.LastIndexOf('[', cursor - 2);
                if (openIdx < 0) break;
                cursor = openIdx;
            }

            if (cursor == line.Length) return (line, string.Empty);

            // Whitespace between the text and the tags is trimmed away and lands in neither part,
            // so "Hi [l]" splits into "Hi" and "[l]".
            string visible = line[..cursor].TrimEnd();
            string tags = line[cursor..];
            return (visible, tags);
        }

        /// <summary>
        /// Keys compare ordinally; the first call for a key returns 1 and each later call adds one.
        /// </summary>
        internal static int NextOccurrence(Dictionary<string, int> dict, string key)
        {
            if (dict.TryGetValue(key, out int n))
            {
                dict[key] = n + 1;
                return n + 1;
            }
            dict[key] = 1;
            return 1;
        }

        internal static ScanSegment BuildSegment(
            string filePath,
            int lineNumber,
            string sourceText,
            SegmentType type,
            SegmentReplaceMode replaceMode,
            string prefix,
            string suffix,
            string originalLine,
            string? speaker,
            int occurrence,
            byte[] fileBytes,
            int byteOffset,
            DecodedSource decoded)
        {
            // GetFileNameWithoutExtension returns null only for a null path; in that case the id
            // uses "scenario".
            string baseName = System.IO.Path.GetFileNameWithoutExtension(filePath) ?? "scenario";
            string segmentId = $"{baseName}:{lineNumber:D6}#{occurrence}";

            // The line hash ignores trailing whitespace, so whitespace-only edits at the end of a
            // line keep it unchanged.
            string sourceHash = Sha256Hex(sourceText);
            string lineHash = Sha256Hex(originalLine.TrimEnd());

            var (anchorBefore, anchorAfter) = AnchorContext(decoded.Text, byteOffset, originalLine.Length);

            return new ScanSegment(
                SegmentId: segmentId,
                FilePath: filePath,
                LineNumber: lineNumber,
                SourceText: sourceText,
                SourceHash: sourceHash,
                CharCount: sourceText.Length,
                Context: new ScanSegmentContext(
                    Speaker: speaker ?? string.Empty,
                    File: filePath,
                    Line: lineNumber),
                ReplaceMode: replaceMode,
                AnchorBeforeHash: anchorBefore,
                AnchorAfterHash: anchorAfter,
                OriginalLineText: originalLine,
                Type: type,
                OccurrenceIndex: occurrence,
                RawLineHash: lineHash,
                Prefix: prefix ?? string.Empty,
                Suffix: suffix ?? string.Empty);
        }

        /// <summary>
        /// "before" is up to 64 characters ending at the line start, which usually includes the
        /// previous line's terminator. "after" starts right after the line text, at its terminator.
        /// With offset 10, line length 5 and text length 100, before is text[0..10) and after is
        /// text[15..79). At the edges of the file, the empty side is still hashed.
        /// </summary>
        private static (string anchorBefore, string anchorAfter) AnchorContext(
            string text, int charOffset, int lineLength)
        {
            int beforeStart = Math.Max(0, charOffset - AnchorContextBytes);
            int beforeLen = charOffset - beforeStart;
            int afterStart = Math.Min(text.Length, charOffset + lineLength);
            int afterLen = Math.Min(AnchorContextBytes, text.Length - afterStart);

            string before = beforeLen > 0 ? text.Substring(beforeStart, beforeLen) : string.Empty;
            string after = afterLen > 0 ? text.Substring(afterStart, afterLen) : string.Empty;
            return (Sha256Hex(before), Sha256Hex(after));
        }

        /// <summary>
        /// Produces the 64-character lowercase hex of the SHA-256 of the string's UTF-8 bytes; null
        /// hashes like the empty string.
        /// </summary>
        internal static string Sha256Hex(string s)
        {
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty));
            var sb = new StringBuilder(AnchorContextBytes);
            for (int i = 0; i < bytes.Length; i++)
                sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
