/*
 * Turns raw PDF bytes into per-page text, optionally with paragraph boxes, by reading the file as
 * a Latin-1 string so every character index equals a byte offset. Extract indexes top-level
 * objects, inflates object streams into extra dictionary views, and merges every ToUnicode CMap it
 * finds into one code-to-text map. It then locates page dictionaries by regex and decodes their
 * content streams twice: once with a regex scan that only gathers strings, and once with
 * ContentRunParser, which tracks matrices and font widths to place each glyph. GroupParagraphs
 * turns the placed glyphs into lines and paragraphs; when it yields any, that text and the
 * renderer's uncertainty flag replace the regex results. ObjectStore resolves indirect references
 * and packed objects for font loading, and its construction and every geometric step are wrapped
 * so a failure there only loses geometry.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>
/// Dependency-free PDF text extraction: object indexing, stream decoding, objects packed in object
/// streams, ToUnicode CMaps and font widths, a content-stream text renderer, and geometric
/// paragraph grouping for wrapping and layout-preserving overlay.
///
/// Text strings that resolve to no Unicode at all mark the page as uncertain instead of being
/// silently dropped.
/// </summary>
public static class PdfTextExtractor
{
    /// <summary>
    /// Returns one PageText per page-dictionary match across all views, in the order the matches
    /// are found in each view, not in page-tree order. Empty input finds no objects and no pages
    /// and gives TotalChars 0.
    /// </summary>
    public static ExtractResult Extract(byte[] pdf)
    {
        // Latin-1 maps each byte 0–255 to the char of the same value, so offsets found in this
        // string can be used directly to slice the byte array, as ExtractStreamData does.
        var latin = Encoding.Latin1.GetString(pdf);
        var objects = IndexObjects(latin);

        // Collect every dictionary text view: the file itself plus every decodable object stream.
        var dictSources = new List<string> { latin };
        // Only the first 400 characters of each object are checked for /ObjStm, which is where the
        // stream dictionary sits. Decoded object streams become extra views, so page and font
        // dictionaries packed inside them are found by the same regexes.
        foreach (var span in objects.Values.ToList())
        {
            var head = latin.Substring(span.start, Math.Min(span.end, span.start + 400) - span.start);
            if (!head.Contains("/ObjStm", StringComparison.Ordinal))
            {
                continue;
            }
            var data = ExtractStreamData(latin, pdf, span);
            if (data != null)
            {
                dictSources.Add(Encoding.Latin1.GetString(data));
            }
        }

        // One map is shared by every page and font, so codes from different fonts share keys. It
        // serves the regex pass, and it serves any glyph whose font has no map of its own.
        var toUnicode = BuildToUnicodeMap(dictSources, latin, pdf, objects);

        ObjectStore? store = null;
        // ObjectStore also scans object streams. If that throws, fonts stay empty and the renderer
        // falls back to estimated glyph widths.
        try { store = new ObjectStore(latin, pdf, objects); } catch { /* fall back to regex views */ }

        var pages = new List<PageText>();
        foreach (var source in dictSources)
        {
            // The negative lookahead keeps /Type /Pages tree nodes from matching; each remaining
            // match becomes one page.
            foreach (Match m in Regex.Matches(source, @"/Type\s*/Page(?![a-zA-Z])"))
            {
                // The page dictionary is approximated as a window from the nearest preceding "<<"
                // to 1500 characters past /Type, and later lookups see whatever text falls inside
                // that window. With no "<<" before the match, the window starts up to 400
                // characters earlier.
                var dictStart = source.LastIndexOf("<<", m.Index, StringComparison.Ordinal);
                if (dictStart < 0)
                {
                    dictStart = Math.Max(0, m.Index - 400);
                }
                var dictEnd = Math.Min(source.Length, m.Index + 1500);
                var pageDict = source.Substring(dictStart, dictEnd - dictStart);

                var sb = new StringBuilder();
                var uncertain = false;
                // When the page window has no MediaBox, the rest of the same view is searched.
                var (pageW, pageH) = MediaBox(pageDict, source);
                var runs = new List<TextRun>();
                var fonts = new Dictionary<string, FontInfo>();
                if (store != null)
                {
                    try { fonts = LoadPageFonts(pageDict, store); } catch { /* keep empty */ }
                }
                var rendererUncertain = false;
                // Each content stream is decoded on its own. A reference to an unindexed object,
                // or a stream whose filter cannot be decoded, is skipped without marking the page
                // uncertain.
                foreach (var refNum in ContentRefs(pageDict))
                {
                    if (!objects.TryGetValue(refNum, out var span))
                    {
                        continue;
                    }
                    var content = ExtractStreamData(latin, pdf, span);
                    if (content == null)
                    {
                        continue;
                    }
                    // The regex pass always runs and uses only the merged map, so it supplies the
                    // text whenever geometry yields no paragraphs.
                    var (text, sawUnknown) = ParseContentText(content, toUnicode);
                    sb.Append(text);
                    uncertain |= sawUnknown;
                    try
                    {
                        // A fresh parser per content stream means matrices, font and size do not
                        // carry from one stream of the page into the next, and run ids restart at
                        // zero for each stream.
                        var parser = new ContentRunParser(toUnicode, fonts);
                        runs.AddRange(parser.Parse(content));
                        rendererUncertain |= parser.Uncertain;
                    }
                    catch
                    {
                        // geometry recovery is best-effort; text already captured above
                    }
                }

                // MediaBox never returns a height of 1 or less, so in practice only a page with no
                // placed runs skips grouping.
                var paragraphs = runs.Count > 0 && pageH > 0 ? GroupParagraphs(runs, pageW, pageH) : null;
                if (paragraphs is { Count: > 0 })
                {
                    // Once paragraphs exist, the regex pass's flag is discarded in favour of the
                    // renderer's, which is set only when a glyph resolves to no text at all (see
                    // Glyph).
                    uncertain = rendererUncertain;
                }
                // Paragraphs are joined by newlines; otherwise the regex text is
                // whitespace-normalised.
                var text2 = paragraphs is { Count: > 0 }
                    ? string.Join("\n", paragraphs.Select(p => p.Text))
                    : NormalizePageText(sb.ToString());
                pages.Add(new PageText(text2, uncertain, pageW, pageH, paragraphs));
            }
        }

        // TotalChars counts the UTF-16 characters of the final page texts, including the newlines
        // between paragraphs.
        return new ExtractResult(pages, pages.Sum(p => p.Text.Length));
    }

    /// <summary>
    /// Object table over a latin-1 view. Header, terminator, and offset are all latin-1 bytes, so the
    /// returned span is directly byte-sliceable.
    /// </summary>
    private static Dictionary<int, (int start, int end)> IndexObjects(string view)
    {
        var result = new Dictionary<int, (int, int)>();
        // An object header must begin the string or follow a CR, LF or '>' (optionally after
        // whitespace); the generation number is ignored. The span starts at the match position, so
        // it can include that leading whitespace.
        foreach (Match m in Regex.Matches(view, @"(?<=^|[\r\n>])\s*(\d+)\s+\d+\s+obj\b"))
        {
            var id = int.Parse(m.Groups[1].Value);
            // The span ends at the next "endobj" after the header; an object without one extends
            // to the end of the file.
            var end = view.IndexOf("endobj", m.Index, StringComparison.Ordinal);
            if (end < 0)
            {
                end = view.Length;
            }
            // When an object number appears more than once, the last span in file order is kept.
            result[id] = (m.Index, end);
        }
        return result;
    }

    /// <summary>
    /// A single indirect /Contents reference takes precedence; otherwise every reference inside a
    /// /Contents array is yielded in order. Example: "/Contents [4 0 R 9 0 R]" yields 4 then 9, and
    /// a page with neither form yields nothing.
    /// </summary>
    private static IEnumerable<int> ContentRefs(string pageDict)
    {
        var single = Regex.Match(pageDict, @"/Contents\s+(\d+)\s+\d+\s+R");
        if (single.Success)
        {
            yield return int.Parse(single.Groups[1].Value);
            yield break;
        }
        var array = Regex.Match(pageDict, @"/Contents\s*\[(?<refs>[^\]]*)\]");
        if (!array.Success)
        {
            yield break;
        }
        foreach (Match r in Regex.Matches(array.Groups["refs"].Value, @"(\d+)\s+\d+\s+R"))
        {
            yield return int.Parse(r.Groups[1].Value);
        }
    }

    /// <summary>
    /// Finds the data between the "stream" and "endstream" keywords by text search, without reading
    /// /Length. Returns null when there is no stream in the span, the data is empty, inflating
    /// fails, or the only filter is something other than FlateDecode.
    /// </summary>
    private static byte[]? ExtractStreamData(string view, byte[] pdf, (int start, int end) span)
    {
        var keyword = view.IndexOf("stream", span.start, StringComparison.Ordinal);
        if (keyword < 0 || keyword > span.end)
        {
            return null;
        }
        var dict = view[span.start..keyword];

        // After the keyword, an optional CR and then an optional LF are skipped, so "stream\r\n",
        // "stream\n" and "stream\r" all start the data on the next byte.
        var dataStart = keyword + "stream".Length;
        if (dataStart < view.Length && view[dataStart] == '\r')
        {
            dataStart++;
        }
        if (dataStart < view.Length && view[dataStart] == '\n')
        {
            dataStart++;
        }

        var dataEnd = view.IndexOf("endstream", dataStart, StringComparison.Ordinal);
        if (dataEnd < 0)
        {
            return null;
        }
        var length = dataEnd - dataStart;
        // The end-of-line bytes that precede "endstream" are trimmed so they are not taken as
        // data.
        while (length > 0 && (view[dataStart + length - 1] == '\n' || view[dataStart + length - 1] == '\r'))
        {
            length--;
        }
        if (length <= 0)
        {
            return null;
        }

        var raw = new byte[length];
        // Copying from the original bytes works because view offsets equal byte offsets under
        // Latin-1.
        Buffer.BlockCopy(pdf, dataStart, raw, 0, length);

        // This test runs before the generic /Filter test, so any dictionary mentioning
        // /FlateDecode is inflated.
        if (dict.Contains("/FlateDecode", StringComparison.Ordinal))
        {
            try
            {
                // DeflateStream reads raw deflate data, so a leading zlib header (first byte 0x78)
                // is skipped and the trailing checksum is not checked.
                var skip = raw.Length > 2 && raw[0] == 0x78 ? 2 : 0; // zlib header
                using var input = new MemoryStream(raw, skip, raw.Length - skip);
                using var deflate = new DeflateStream(input, CompressionMode.Decompress);
                using var output = new MemoryStream();
                deflate.CopyTo(output);
                return output.ToArray();
            }
            catch
            {
                return null;
            }
        }
        if (Regex.IsMatch(dict, @"/Filter\s*(/|\[)"))
        {
            return null; // unsupported filter chain: leave this stream's text out rather than fake it
        }
        // A stream dictionary with no /Filter key returns its bytes unchanged.
        return raw;
    }

    /// <summary>
    /// Scans every view for /ToUnicode references and parses each referenced CMap once, since the
    /// HashSet skips repeated ids. All of them are folded into one map, and only objects present in
    /// the top-level index can be read.
    /// </summary>
    private static Dictionary<int, string> BuildToUnicodeMap(List<string> dictSources, string view, byte[] pdf, Dictionary<int, (int start, int end)> objects)
    {
        var map = new Dictionary<int, string>();
        var cmapIds = new HashSet<int>();
        foreach (var source in dictSources)
        {
            foreach (Match m in Regex.Matches(source, @"/ToUnicode\s+(\d+)\s+\d+\s+R"))
            {
                var id = int.Parse(m.Groups[1].Value);
                if (!cmapIds.Add(id) || !objects.TryGetValue(id, out var span))
                {
                    continue;
                }
                var data = ExtractStreamData(view, pdf, span);
                if (data == null)
                {
                    continue;
                }
                ParseCmap(Encoding.Latin1.GetString(data), map);
            }
        }
        return map;
    }

    /// <summary>
    /// Fills the map from bfchar and bfrange blocks only; codespace ranges are not read, so the
    /// byte length of codes is not recorded.
    /// </summary>
    private static void ParseCmap(string cmap, Dictionary<int, string> map)
    {
        foreach (Match block in Regex.Matches(cmap, @"beginbfchar(?<body>[\s\S]*?)endbfchar"))
        {
            foreach (Match pair in Regex.Matches(block.Groups["body"].Value, @"<(?<src>[0-9A-Fa-f]+)>\s*<(?<dst>[0-9A-Fa-f]+)>"))
            {
                var src = Convert.ToInt32(pair.Groups["src"].Value, 16);
                // Single-code entries overwrite, so a later CMap's bfchar replaces an earlier
                // value for the same code.
                map[src] = HexToUtf16(pair.Groups["dst"].Value);
            }
        }
        foreach (Match block in Regex.Matches(cmap, @"beginbfrange(?<body>[\s\S]*?)endbfrange"))
        {
            // Only the <lo> <hi> <dst> range form is read; for each code, the last UTF-16 unit of
            // dst is raised by the code's offset from lo. Example: <0020> <0022> <0E01> maps 0x20
            // to U+0E01, 0x21 to U+0E02 and 0x22 to U+0E03.
            foreach (Match range in Regex.Matches(block.Groups["body"].Value, @"<(?<lo>[0-9A-Fa-f]+)>\s*<(?<hi>[0-9A-Fa-f]+)>\s*<(?<dst>[0-9A-Fa-f]+)>"))
            {
                var lo = Convert.ToInt32(range.Groups["lo"].Value, 16);
                var hi = Convert.ToInt32(range.Groups["hi"].Value, 16);
                // Padding makes a destination of one to three digits read as one code unit, so
                // <41> and <041> both give "A", and it keeps dst non-empty for the dst[^1]
                // indexing below.
                var dst = HexToUtf16(range.Groups["dst"].Value.PadLeft(4, '0'));
                // The 0x10000 cap bounds the loop for huge ranges, and an inverted range (hi below
                // lo) adds nothing. TryAdd keeps any existing entry, including bfchar entries
                // parsed above and entries from CMaps parsed earlier.
                for (var code = lo; code <= hi && code - lo < 0x10000; code++)
                {
                    map.TryAdd(code, dst[..^1] + (char)(dst[^1] + (code - lo)));
                }
            }
        }
    }

    /// <summary>
    /// Reads each four-digit group as one UTF-16 code unit, so "00410042" gives "AB" and an
    /// eight-digit surrogate pair stays a pair; leftover digits past a multiple of four are
    /// dropped. A value of two or three digits gives one char from its first two digits, and fewer
    /// than two gives an empty string.
    /// </summary>
    private static string HexToUtf16(string hex)
    {
        var sb = new StringBuilder();
        for (var i = 0; i + 4 <= hex.Length; i += 4)
        {
            sb.Append((char)Convert.ToInt32(hex.Substring(i, 4), 16));
        }
        if (sb.Length == 0 && hex.Length >= 2)
        {
            sb.Append((char)Convert.ToInt32(hex[..2], 16));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Regex-only pass: it captures strings shown by Tj, ' and " and arrays shown by TJ, ignoring
    /// positions, fonts and all other operators. Literal strings are decoded byte-for-char without
    /// any CMap, while hex strings go through the merged map, so only hex strings can set
    /// sawUnknown.
    /// </summary>
    private static (string text, bool sawUnknown) ParseContentText(byte[] content, Dictionary<int, string> toUnicode)
    {
        var data = Encoding.Latin1.GetString(content);
        var sb = new StringBuilder();
        var sawUnknown = false;
        // The literal alternatives accept escaped characters but not nested unescaped parentheses,
        // unlike the renderer's ReadLiteral.
        var opRegex = new Regex(@"(?<lit>\((?:[^()\\]|\\.)*\))\s*(Tj|'|"")|(?<hex><[0-9A-Fa-f\s]+>)\s*(Tj|'|"")|\[(?<arr>(?:[^\[\]\\]|\\.)*)\]\s*TJ");
        foreach (Match m in opRegex.Matches(data))
        {
            if (m.Groups["lit"].Success)
            {
                sb.Append(DecodeLiteral(m.Groups["lit"].Value));
            }
            else if (m.Groups["hex"].Success)
            {
                var (text, unknown) = DecodeHex(m.Groups["hex"].Value, toUnicode);
                sb.Append(text);
                sawUnknown |= unknown;
            }
            else if (m.Groups["arr"].Success)
            {
                foreach (Match a in Regex.Matches(m.Groups["arr"].Value, @"(?<lit>\((?:[^()\\]|\\.)*\))|(?<hex><[0-9A-Fa-f\s]+>)|(?<kern>-?\d+(\.\d+)?)"))
                {
                    if (a.Groups["lit"].Success)
                    {
                        sb.Append(DecodeLiteral(a.Groups["lit"].Value));
                    }
                    else if (a.Groups["hex"].Success)
                    {
                        var (text, unknown) = DecodeHex(a.Groups["hex"].Value, toUnicode);
                        sb.Append(text);
                        sawUnknown |= unknown;
                    }
                    else if (a.Groups["kern"].Success && double.TryParse(a.Groups["kern"].Value, out var kern) && kern < -120)
                    {
                        sb.Append(' '); // large TJ kerning marks a word gap
                    }
                }
            }
            sb.Append(' '); // every text operator ends a run; keep runs from merging
        }
        return (sb.ToString(), sawUnknown);
    }

    /// <summary>
    /// Expects the surrounding parentheses. It handles the standard escapes, drops \b and \f, and
    /// reads up to three octal digits. Example: "(A\101\))" gives "AA)". Any other escaped
    /// character, including a line break after a backslash, is kept as that character, and a
    /// trailing lone backslash is dropped.
    /// </summary>
    private static string DecodeLiteral(string lit)
    {
        var inner = lit[1..^1];
        var sb = new StringBuilder(inner.Length);
        for (var i = 0; i < inner.Length; i++)
        {
            var ch = inner[i];
            if (ch != '\\')
            {
                sb.Append(ch);
                continue;
            }
            if (++i >= inner.Length)
            {
                break;
            }
            var esc = inner[i];
            switch (esc)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': break;
                case 'f': break;
                case '(': sb.Append(esc); break;
                case ')': sb.Append(esc); break;
                case '\\': sb.Append(esc); break;
                default:
                    if (esc is >= '0' and <= '7')
                    {
                        var digits = esc.ToString();
                        while (digits.Length < 3 && i + 1 < inner.Length && inner[i + 1] is >= '0' and <= '7')
                        {
                            digits += inner[++i];
                        }
                        // Octal values above 255, such as \777, produce a char above U+00FF; Codes
                        // masks such a char back to one byte.
                        sb.Append((char)Convert.ToInt32(digits, 8));
                    }
                    else
                    {
                        sb.Append(esc);
                    }
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// An odd digit count gets a trailing 0, so &lt;414&gt; reads as 41 40. With a map, each
    /// position first tries a four-digit code and then a two-digit one; a two-digit miss emits
    /// nothing and sets unknown. Example: with only 0x0E01 mapped, &lt;0E01&gt; gives its text,
    /// while &lt;41&gt; sets unknown.
    /// </summary>
    private static (string text, bool sawUnknown) DecodeHex(string hex, Dictionary<int, string> toUnicode)
    {
        var digits = Regex.Replace(hex[1..^1], @"\s+", "");
        if (digits.Length % 2 == 1)
        {
            digits += '0';
        }
        var sb = new StringBuilder();
        var unknown = false;
        if (toUnicode.Count > 0)
        {
            for (var i = 0; i + 2 <= digits.Length;)
            {
                if (digits.Length - i >= 4)
                {
                    var four = Convert.ToInt32(digits.Substring(i, 4), 16);
                    if (toUnicode.TryGetValue(four, out var mapped4))
                    {
                        sb.Append(mapped4);
                        i += 4;
                        continue;
                    }
                }
                var code = Convert.ToInt32(digits.Substring(i, 2), 16);
                if (toUnicode.TryGetValue(code, out var mapped))
                {
                    sb.Append(mapped);
                }
                else
                {
                    unknown = true;
                }
                i += 2;
            }
        }
        else
        {
            unknown = digits.Length > 0; // strings present but the font exposes no Unicode mapping
        }
        return (sb.ToString(), unknown);
    }

    /// <summary>
    /// Collapses runs of spaces and tabs to one space, folds any whitespace around a newline into
    /// that single newline, then trims. Example: "a  b \n\n c" becomes "a b\nc".
    /// </summary>
    private static string NormalizePageText(string raw)
    {
        return Regex.Replace(Regex.Replace(raw, @"[ \t]+", " "), @"\s*\n\s*", "\n").Trim();
    }

    /// <summary>PDF user-space size of the page's MediaBox (defaults to US Letter).</summary>
    private static (double width, double height) MediaBox(string pageDict, string source)
    {
        // The page window is tried first, then the whole view, where the first MediaBox found may
        // belong to a parent Pages node or to another page.
        foreach (var sources in new[] { pageDict, source })
        {
            var m = Regex.Match(sources, @"/MediaBox\s*\[\s*(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s*\]");
            if (!m.Success)
            {
                continue;
            }
            var x0 = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            var y0 = double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            var x1 = double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            var y1 = double.Parse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
            var w = Math.Abs(x1 - x0);
            var h = Math.Abs(y1 - y0);
            // A box with a side of 1 unit or less is skipped, so the next source or the default is
            // used.
            if (w > 1 && h > 1)
            {
                return (w, h);
            }
        }
        return (612, 792);
    }

    // ---------------------------------------------------------------------
    // Per-glyph geometry, fonts and paragraph grouping
    // ---------------------------------------------------------------------

    /// <summary>
    /// Resources → Font dicts for a page, resolving each font's ToUnicode and its /Widths (or
    /// /W CID widths) so glyph advances can be accumulated without rendering.
    /// </summary>
    private static Dictionary<string, FontInfo> LoadPageFonts(string pageDict, ObjectStore store)
    {
        // Keys are the resource names that Tf operands refer to, compared ordinally.
        var result = new Dictionary<string, FontInfo>(StringComparer.Ordinal);

        string? resources = null;
        string? d = pageDict;
        // Resources can be inherited, so up to four dictionaries are tried: the page window and
        // three Parent ancestors. Value resolves each Parent reference to that object's body.
        for (var level = 0; level < 4 && d != null; d = store.Value(d, "Parent"), level++)
        {
            resources = store.Value(d, "Resources");
            if (resources != null)
            {
                break;
            }
        }
        if (resources == null)
        {
            return result;
        }
        var fontDict = store.Value(resources, "Font");
        if (fontDict == null)
        {
            return result;
        }
        // Only fonts given as indirect references are loaded, each name mapping to its font
        // object's body. A font whose parsing throws is left out, so Tf on it sets no font, and
        // glyph codes and widths use the no-font fallbacks.
        foreach (Match m in Regex.Matches(fontDict, @"/([^\s/\[\]<>]+)\s+(\d+)\s+\d+\s+R"))
        {
            var body = store.Body(int.Parse(m.Groups[2].Value));
            if (body == null)
            {
                continue;
            }
            try
            {
                result[m.Groups[1].Value] = ParseFont(body, store);
            }
            catch
            {
                // an unparseable font keeps the standard-font advances
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a FontInfo from a font body: its own ToUnicode, then either Type0 CID widths
    /// (two-byte codes, default width 1000) or simple-font /FirstChar and /Widths, with
    /// /MissingWidth as the default.
    /// </summary>
    private static FontInfo ParseFont(string body, ObjectStore store)
    {
        var font = new FontInfo();
        _ = store.Value(body, "Subtype");

        var tu = Regex.Match(body, @"/ToUnicode\s+(\d+)\s+\d+\s+R");
        if (tu.Success)
        {
            // store.Stream reads only objects in the top-level index. A missing, undecodable or
            // empty CMap leaves ToUnicode null, so Glyph uses the merged map.
            var data = store.Stream(int.Parse(tu.Groups[1].Value));
            if (data != null)
            {
                var cmap = new Dictionary<int, string>();
                ParseCmap(Encoding.Latin1.GetString(data), cmap);
                if (cmap.Count > 0)
                {
                    font.ToUnicode = cmap;
                }
            }
        }

        // A Type0 subtype or any /DescendantFonts key marks the font as composite. Codes are then
        // read two bytes at a time, and 1000 is the default width unless /DW overrides it.
        if (Regex.IsMatch(body, @"/Subtype\s*/Type0(?![A-Za-z0-9])") || body.Contains("/DescendantFonts", StringComparison.Ordinal))
        {
            font.TwoByte = true;
            font.DefaultWidth = 1000;
            var descendants = store.Value(body, "DescendantFonts");
            string? desc = null;
            if (descendants != null)
            {
                // When DescendantFonts holds an inline dictionary, the array text itself is
                // searched for /DW and /W.
                if (Regex.Match(descendants, @"^\[\s*<<").Success)
                {
                    desc = descendants;
                }
                else
                {
                    var d = Regex.Match(descendants, @"(\d+)\s+\d+\s+R");
                    // With no reference in the array, the raw value is searched instead.
                    desc = d.Success ? store.Body(int.Parse(d.Groups[1].Value)) : descendants;
                }
            }
            if (desc != null)
            {
                var dw = store.Value(desc, "DW");
                if (dw != null && double.TryParse(dw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dwv))
                {
                    font.DefaultWidth = dwv;
                }
                var widths = store.Value(desc, "W");
                if (widths != null)
                {
                    ParseCidWidths(widths, font.Widths);
                }
            }
            return font;
        }

        var first = store.Value(body, "FirstChar");
        var widthArr = store.Value(body, "Widths");
        // Widths may be inline or indirect, and an indirect value arrives as the whole body with
        // its "N G obj" header, so only the text between the first '[' and the last ']' is read.
        // Example: FirstChar 32 with [250 333] gives code 32 → 250 and code 33 → 333.
        if (first != null && widthArr != null && int.TryParse(first, out var firstChar))
        {
            var open = widthArr.IndexOf('[');
            var close = widthArr.LastIndexOf(']');
            var inner = open >= 0 && close > open ? widthArr[(open + 1)..close] : widthArr;
            var i = 0;
            foreach (Match n in Regex.Matches(inner, @"-?\d+(?:\.\d+)?"))
            {
                font.Widths[firstChar + i++] = double.Parse(n.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // MissingWidth only sets DefaultWidth; AdvanceEm uses it for a simple font only when that
        // font also has /Widths entries.
        var fd = store.Value(body, "FontDescriptor");
        var missing = fd != null ? store.Value(fd, "MissingWidth") : null;
        if (missing != null && double.TryParse(missing, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mw))
        {
            font.DefaultWidth = mw;
        }
        return font;
    }

    /// <summary>
    /// Parses a /W array, which mixes two forms: "c [w1 w2 …]" gives widths to consecutive codes
    /// from c, and "c1 c2 w" gives every code from c1 to c2 the same width. Example: [1 [500 600]
    /// 10 12 300] sets 1 → 500, 2 → 600, and 10, 11 and 12 → 300.
    /// </summary>
    private static void ParseCidWidths(string w, Dictionary<int, double> into)
    {
        var open = w.IndexOf('[');
        var close = w.LastIndexOf(']');
        if (open < 0 || close <= open)
        {
            return;
        }
        // Only brackets and numbers become tokens; stray brackets are stepped over by the first
        // check in the loop.
        var tokens = Regex.Matches(w[(open + 1)..close], @"\[|\]|-?\d+(?:\.\d+)?").Select(m => m.Value).ToList();
        double Num(string t) => double.Parse(t, System.Globalization.CultureInfo.InvariantCulture);
        var k = 0;
        while (k < tokens.Count)
        {
            if (tokens[k] == "[" || tokens[k] == "]")
            {
                k++;
                continue;
            }
            var first = (int)Num(tokens[k++]);
            if (k < tokens.Count && tokens[k] == "[")
            {
                k++;
                var code = first;
                while (k < tokens.Count && tokens[k] != "]")
                {
                    into[code++] = Num(tokens[k++]);
                }
                k++;
            }
            else if (k + 1 < tokens.Count)
            {
                var last = (int)Num(tokens[k++]);
                var width = Num(tokens[k++]);
                // Each range is capped at 0x10000 codes, and an inverted range sets nothing.
                for (var code = first; code <= last && code - first < 0x10000; code++)
                {
                    into[code] = width;
                }
            }
        }
    }

    /// <summary>
    /// Clusters glyph runs into lines, merges lines across a small vertical gap into one paragraph,
    /// and emits boxes measured from the top of the page. The per-paragraph line height is captured
    /// here, where the geometry is still known, since the drawn text loses it.
    /// </summary>
    private static List<TextBox> GroupParagraphs(List<TextRun> runs, double pageW, double pageH)
    {
        // Runs with a size of zero or less are dropped. Sorting by descending Y puts the top of
        // the page first, because PDF y grows upward.
        var ordered = runs
            .Where(r => r.FontSize > 0)
            .OrderByDescending(r => r.Y)
            .ThenBy(r => r.X)
            .ToList();

        // Cluster into lines: same baseline within a fraction of the run height.
        var lines = new List<(List<TextRun> runs, double y, double height)>();
        foreach (var r in ordered)
        {
            if (lines.Count > 0)
            {
                var last = lines[^1];
                // A line's y and height come from its first run and are not updated as more runs
                // join. Example: for a line at y 700 with height 12, a run at 695 joins (5 ≤ 5.4),
                // while a run at 694 starts a new line.
                if (Math.Abs(r.Y - last.y) <= 0.45 * Math.Max(last.height, r.FontSize))
                {
                    last.runs.Add(r);
                    continue;
                }
            }
            lines.Add((new List<TextRun> { r }, r.Y, r.FontSize));
        }

        // Inside a line: join runs that are superimposed or that continue at the same x (kerned or
        // tracked-out draws), and open a gap only across a genuine space.
        var lineBoxes = new List<(string text, double x0, double x1, double y, double height)>();
        foreach (var (lineRuns, lineY, _) in lines)
        {
            // Order draw runs by where each one starts, keeping every run's own glyph order.
            var runStart = lineRuns.GroupBy(r => r.Run).ToDictionary(g => g.Key, g => g.Min(r => r.X));
            var ordered2 = lineRuns.OrderBy(r => runStart[r.Run]).ThenBy(r => r.Run).ThenBy(r => r.Seq).ToList();
            var sb = new StringBuilder();
            double lastRight = double.MinValue;
            double lastFont = 0;
            double lastSeamBase = double.NaN; // right edge of the last non-combining glyph
            foreach (var r in ordered2)
            {
                var combining = IsCombining(r.Text[0]);
                // A space goes before a non-combining glyph that starts more than 0.2 of the font
                // size past the right edge of the last non-combining glyph, unless a space is
                // already there or the glyph is itself a space. Example: edge at 100, size 10,
                // glyph at 103: 3 > 2, so a space is added.
                if (!combining && !double.IsNaN(lastSeamBase) && sb.Length > 0 && r.Text != " " &&
                    r.X - lastSeamBase > 0.20 * Math.Max(lastFont, r.FontSize)
                    && sb[^1] != ' ')
                {
                    sb.Append(' ');
                }
                sb.Append(r.Text);
                // Combining marks do not move the seam, so gaps are measured from the base letter
                // rather than from a mark placed elsewhere.
                if (!combining)
                {
                    lastSeamBase = r.X + Math.Max(r.Width, 0);
                }
                lastRight = Math.Max(lastRight, r.X + Math.Max(r.Width, 0));
                lastFont = Math.Max(lastFont, r.FontSize);
            }
            // Whitespace is collapsed and trimmed, and lines left empty are dropped. The box
            // starts at the x of the first glyph in this order, and its height is the largest run
            // size in the line.
            var text = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            if (text.Length > 0)
            {
                lineBoxes.Add((text, ordered2[0].X, lastRight, lineY, lastFont));
            }
        }

        // Merge consecutive lines into paragraphs: tight vertical gap, similar height, and an
        // aligned left or right edge.
        var result = new List<TextBox>();
        var para = new List<(string text, double x0, double x1, double baseline, double height)>();
        // Turns the collected lines into one TextBox: the largest line height; left and right
        // edges clamped to the page; a top 0.85 height above the first baseline and a bottom 0.30
        // height below the last; Y converted to top-down. Example: page height 792, baselines 700
        // and 686, height 12 give top 710.2, bottom 682.4, Y 81.8 and box height 27.8.
        void Flush()
        {
            if (para.Count == 0)
            {
                return;
            }
            var lineH = para.Max(l => l.height);
            var x = Math.Max(0, para.Min(l => l.x0));
            var right = Math.Min(pageW, para.Max(l => l.x1));
            var ascent = para[0].baseline + lineH * 0.85; // baseline → top of the first line
            var descent = para[^1].baseline - lineH * 0.30;
            var text = new StringBuilder();
            foreach (var l in para)
            {
                // Lines join with a space unless both the end of the text so far and the start of
                // the new line are Thai or CJK, scripts written without spaces between words, so a
                // wrapped Thai sentence stays unbroken.
                if (text.Length > 0 && (!IsThaiOrCjk(text[^1]) || !IsThaiOrCjk(l.text[0])))
                {
                    text.Append(' ');
                }
                text.Append(l.text);
            }
            // Width and height are at least one line height, so even a single narrow glyph gets a
            // box of some size.
            result.Add(new TextBox(text.ToString(), x, pageH - ascent, Math.Max(right - x, lineH), Math.Max(ascent - descent, lineH), lineH));
            para.Clear();
        }

        foreach (var line in lineBoxes)
        {
            if (para.Count > 0)
            {
                var prev = para[^1];
                // gap is positive when the new line is lower. Lines merge when gap ≤ 1.9 × the
                // larger height, the heights differ by at most 25%, and the left or right edges
                // align within two line heights. Example: baselines 700 then 686 at height 12 give
                // gap 14 ≤ 22.8, so they merge; a line at 670 (gap 30) starts a new paragraph.
                var gap = prev.baseline - line.y;
                var similarHeight = Math.Abs(prev.height - line.height) <= 0.25 * Math.Max(prev.height, line.height);
                var sameColumn = Math.Abs(prev.x0 - line.x0) <= 2 * line.height || Math.Abs(prev.x1 - line.x1) <= 2 * line.height;
                if (!(gap > 0 && gap <= 1.9 * Math.Max(prev.height, line.height) && similarHeight && sameColumn))
                {
                    Flush();
                }
            }
            para.Add(line);
        }
        // The last paragraph is still pending when the loop ends.
        Flush();
        return result;
    }

    /// <summary>
    /// Covers the Thai block, CJK radicals through unified ideographs, Hangul syllables, and
    /// half-width and full-width forms.
    /// </summary>
    private static bool IsThaiOrCjk(char c) =>
        c is >= '\u0E00' and <= '\u0E7F' or >= '\u2E80' and <= '\u9FFF'
            or >= '\uAC00' and <= '\uD7AF' or >= '\uFF00' and <= '\uFFEF';

    /// <summary>
    /// A paragraph box in PDF user-space units, with Y measured down from the page top; FontSize
    /// holds the paragraph's line height.
    /// </summary>
    public sealed record TextBox(string Text, double X, double Y, double Width, double Height, double FontSize);

    /// <summary>
    /// <paramref name="Uncertain"/> means at least one text string could not be mapped to text, so this
    /// page's text may be incomplete and a lower-fidelity fallback could still recover it.
    /// </summary>
    public sealed record PageText(string Text, bool Uncertain, double Width = 0, double Height = 0, List<TextBox>? Paragraphs = null);

    /// <summary>
    /// TotalChars is the sum of page text lengths, and UncertainPages counts pages flagged
    /// Uncertain.
    /// </summary>
    public sealed record ExtractResult(List<PageText> Pages, int TotalChars)
    {
        public int UncertainPages => Pages.Count(p => p.Uncertain);
    }
    // ---------------------------------------------------------------------
    // Content-stream text renderer with geometry. Walks the stream keeping a
    // graphics-state matrix (cm/q/Q), a text matrix (Tm/Td/TJ displacement,
    // Tc/Tw/Tz spacing) and per-glyph advances, so every drawn chunk gets a PDF
    // user-space position plus its font size.
    // ---------------------------------------------------------------------
    private readonly struct Mat
    {
        /// <summary>
        /// The six entries of the affine matrix [A B 0; C D 0; E F 1]; E and F are the translation.
        /// </summary>
        public readonly double A, B, C, D, E, F;

        public Mat(double a, double b, double c, double d, double e, double f)
        {
            A = a; B = b; C = c; D = d; E = e; F = f;
        }

        public static readonly Mat Identity = new(1, 0, 0, 1, 0, 0);

        // row-vector convention (PDF spec): combined = this × other
        public Mat Then(Mat m) => new(
            A * m.A + B * m.C, A * m.B + B * m.D,
            C * m.A + D * m.C, C * m.B + D * m.D,
            E * m.A + F * m.C + m.E, E * m.B + F * m.D + m.F);

        public static Mat Translate(double tx, double ty) => new(1, 0, 0, 1, tx, ty);

        /// <summary>
        /// Maps a point by the row-vector rule [x y 1] × M.
        /// </summary>
        public (double x, double y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

        /// <summary>
        /// ScaleX is the length of the transformed x unit vector, used to scale glyph widths;
        /// ScaleY scales the font size. Under rotation or shear these are vector lengths, not
        /// axis-aligned extents.
        /// </summary>
        public double ScaleX => Math.Sqrt(A * A + B * B);
        public double ScaleY => Math.Sqrt(C * C + D * D);
    }

    /// <summary>
    /// TwoByte switches Codes to two-byte units. DefaultWidth stays NaN for a simple font without
    /// /MissingWidth, meaning it has no default.
    /// </summary>
    private sealed class FontInfo
    {
        public bool TwoByte;
        public Dictionary<int, string>? ToUnicode;
        public readonly Dictionary<int, double> Widths = new(); // 1/1000 text space
        public double DefaultWidth = double.NaN;                // 1/1000 text space
    }

    /// <summary>
    /// Gives text access to object bodies, whether top-level or packed in object streams, and
    /// resolves dictionary values, following a reference by one Body lookup.
    /// </summary>
    private sealed class ObjectStore
    {
        private readonly string _view;
        private readonly byte[] _pdf;
        private readonly Dictionary<int, (int start, int end)> _spans;
        private readonly Dictionary<int, string> _packed = new();

        public ObjectStore(string view, byte[] pdf, Dictionary<int, (int start, int end)> spans)
        {
            _view = view;
            _pdf = pdf;
            _spans = spans;

            // Objects packed inside object streams, located by the offsets in the stream header.
            foreach (var span in spans.Values.ToList())
            {
                var head = view.Substring(span.start, Math.Min(span.end, span.start + 400) - span.start);
                if (!head.Contains("/ObjStm", StringComparison.Ordinal))
                {
                    continue;
                }
                var data = ExtractStreamData(view, pdf, span);
                if (data == null)
                {
                    continue;
                }
                // /N and /First must appear in the first 400 characters. The stream text before
                // /First holds pairs of object number and offset relative to /First.
                var count = Regex.Match(head, @"/N\s+(\d+)");
                var first = Regex.Match(head, @"/First\s+(\d+)");
                if (!count.Success || !first.Success)
                {
                    continue;
                }
                var text = Encoding.Latin1.GetString(data);
                var firstOffset = int.Parse(first.Groups[1].Value);
                if (firstOffset > text.Length)
                {
                    continue;
                }
                // Each packed object runs from its offset to the next entry's offset, or to the
                // end of the stream, so entries are taken to be listed by increasing offset.
                // Example: First 20 with pairs "5 0 6 40" gives object 5 text[20..60] and object 6
                // text[60..].
                var entries = Regex.Matches(text[..firstOffset], @"(\d+)\s+(\d+)")
                    .Select(m => (id: int.Parse(m.Groups[1].Value), offset: int.Parse(m.Groups[2].Value)))
                    .ToList();
                for (var k = 0; k < entries.Count; k++)
                {
                    var start = firstOffset + entries[k].offset;
                    var end = k + 1 < entries.Count ? firstOffset + entries[k + 1].offset : text.Length;
                    if (start >= 0 && start <= text.Length && end >= start)
                    {
                        // TryAdd keeps the first body seen for an object number across all object
                        // streams.
                        _packed.TryAdd(entries[k].id, text[start..Math.Min(end, text.Length)]);
                    }
                }
            }
        }

        /// <summary>
        /// Top-level objects win over packed ones. A top-level body includes its "N G obj" header
        /// and ends just before "endobj".
        /// </summary>
        public string? Body(int id)
        {
            if (_spans.TryGetValue(id, out var s))
            {
                return _view[s.start..s.end];
            }
            return _packed.TryGetValue(id, out var b) ? b : null;
        }

        /// <summary>
        /// Only objects in the top-level index can be read as streams.
        /// </summary>
        public byte[]? Stream(int id) => _spans.TryGetValue(id, out var s) ? ExtractStreamData(_view, _pdf, s) : null;

        /// <summary>Reads a dictionary value token; follows one level of indirect reference and returns the referenced body.</summary>
        public string? Value(string dictText, string key, int depth = 0)
        {
            // Finds the first occurrence of the key anywhere in dictText, including inside nested
            // dictionaries; the lookahead keeps /W from matching /Widths.
            var m = Regex.Match(dictText, "/" + Regex.Escape(key) + @"(?![A-Za-z0-9_])\s*");
            if (!m.Success)
            {
                return null;
            }
            var i = m.Index + m.Length;
            if (i >= dictText.Length)
            {
                return null;
            }
            // Dictionaries and arrays return their full bracketed text, and an indirect reference
            // returns the referenced body. Otherwise a single name or number token is returned.
            // Example: "/Subtype /Type0" gives "/Type0", and "/FirstChar 32" gives "32".
            if (dictText[i] == '<' && i + 1 < dictText.Length && dictText[i + 1] == '<')
            {
                return Balanced(dictText, i, "<<", ">>");
            }
            if (dictText[i] == '[')
            {
                return Balanced(dictText, i, "[", "]");
            }
            var r = Regex.Match(dictText[i..], @"^(\d+)\s+\d+\s+R");
            if (r.Success)
            {
                // depth is only compared here and never increased, so a reference is resolved by
                // exactly one Body lookup.
                return depth > 4 ? null : Body(int.Parse(r.Groups[1].Value));
            }
            var my = Regex.Match(dictText[i..], @"^[^\s/\[\]<>]+|^/[^\s/\[\]<>]+");
            return my.Success ? my.Value : null;
        }

        /// <summary>
        /// Returns the text from start through the matching close token, counting nesting;
        /// unbalanced input returns null.
        /// </summary>
        private static string? Balanced(string s, int start, string open, string close)
        {
            var depth = 0;
            for (var i = start; i < s.Length; i++)
            {
                if (string.CompareOrdinal(s, i, open, 0, open.Length) == 0)
                {
                    depth++;
                    i += open.Length - 1;
                }
                else if (string.CompareOrdinal(s, i, close, 0, close.Length) == 0)
                {
                    depth--;
                    i += close.Length - 1;
                    if (depth == 0)
                    {
                        return s[start..(i + 1)];
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// One drawn glyph: its origin in user space, effective font size, advance width in user space,
    /// its draw run id, and its show order within the parser.
    /// </summary>
    private sealed record TextRun(string Text, double X, double Y, double FontSize, double Width, int Run = 0, int Seq = 0);

    /// <summary>
    /// Tokenizes a content stream and executes its matrix and text operators, collecting one
    /// TextRun for each glyph that resolves to text. Operands pile up in a list until an operator
    /// keyword arrives, and the list is cleared after that operator runs.
    /// </summary>
    private sealed class ContentRunParser(Dictionary<int, string> mergedToUnicode, Dictionary<string, FontInfo> fonts)
    {
        private sealed record Str(string Raw);
        private sealed record Name(string Value);

        public bool Uncertain { get; private set; }
        private readonly List<TextRun> _runs = new();
        /// <summary>
        /// q and Q save and restore only the CTM; text state such as font and spacing is not
        /// restored.
        /// </summary>
        private readonly Stack<Mat> _stack = new();
        private Mat _ctm = Mat.Identity, _tm = Mat.Identity, _tlm = Mat.Identity;
        /// <summary>
        /// _tl is leading, _tc character spacing, _tw word spacing, and _th horizontal scaling as a
        /// fraction, so Tz 100 gives 1.
        /// </summary>
        private double _fs, _tl, _tc, _tw, _th = 1;
        private FontInfo? _font;
        private int _runId; // advances at each Tm/Td/TD/T*, so a drawn run never spans repositioning
        /// <summary>
        /// _seq only grows, giving every run a show order that is unique within this parser.
        /// </summary>
        private int _seq;

        public List<TextRun> Parse(byte[] content)
        {
            var s = Encoding.Latin1.GetString(content);
            var ops = new List<object>();
            var i = 0;
            while (i < s.Length)
            {
                var ch = s[i];
                if (char.IsWhiteSpace(ch))
                {
                    i++;
                    continue;
                }
                if (ch == '%')
                {
                    while (i < s.Length && s[i] != '\n' && s[i] != '\r')
                    {
                        i++;
                    }
                    continue;
                }
                if (ch == '(')
                {
                    ops.Add(new Str(ReadLiteral(s, ref i)));
                    continue;
                }
                if (ch == '<')
                {
                    if (i + 1 < s.Length && s[i + 1] == '<')
                    {
                        // A "<<" dictionary operand, such as marked-content properties, is
                        // skipped, and the operands gathered before it are cleared.
                        SkipDict(s, ref i);
                        ops.Clear();
                    }
                    else
                    {
                        ops.Add(new Str(ReadHex(s, ref i)));
                    }
                    continue;
                }
                if (ch == '[')
                {
                    ops.Add(ReadArray(s, ref i));
                    continue;
                }
                // Stray closing delimiters and braces are ignored.
                if (ch is ']' or '>' or ')' or '{' or '}')
                {
                    i++;
                    continue;
                }
                if (ch == '/')
                {
                    var j = i + 1;
                    while (j < s.Length && !IsDelim(s[j]))
                    {
                        j++;
                    }
                    ops.Add(new Name(s[(i + 1)..j]));
                    i = j;
                    continue;
                }
                // Numbers may include signs and dots; a token that fails to parse becomes 0.
                if (ch is '+' or '-' or '.' || char.IsDigit(ch))
                {
                    var j = i + 1;
                    while (j < s.Length && (char.IsDigit(s[j]) || s[j] is '.' or '-' or '+'))
                    {
                        j++;
                    }
                    ops.Add(double.TryParse(s[i..j], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var num) ? num : 0.0);
                    i = j;
                    continue;
                }
                // operator keyword
                var k = i;
                while (k < s.Length && !IsDelim(s[k]) && !char.IsWhiteSpace(s[k]))
                {
                    k++;
                }
                // A character that cannot start any token is skipped so the scan always moves
                // forward.
                if (k == i)
                {
                    i++;
                    continue;
                }
                // Any other bare word is run as an operator with the operands gathered since the
                // previous one; Apply ignores words it does not know, including true, false and
                // null.
                Apply(s[i..k], ops);
                ops.Clear();
                i = k;
            }
            return _runs;
        }

        private static bool IsDelim(char c) => c is '%' or '(' or ')' or '/' or '<' or '>' or '[' or ']' or '{' or '}' || char.IsWhiteSpace(c);

        /// <summary>
        /// Returns the literal with its parentheses, balancing nested unescaped parentheses and
        /// stepping over the character after each backslash. An unterminated literal runs to the
        /// end of the stream.
        /// </summary>
        private static string ReadLiteral(string s, ref int i)
        {
            var start = i;
            var depth = 0;
            while (i < s.Length)
            {
                var c = s[i];
                if (c == '\\') { i++; }
                else if (c == '(') { depth++; }
                else if (c == ')') { if (--depth == 0) { i++; break; } }
                i++;
            }
            return s[start..i];
        }

        /// <summary>
        /// Returns the text through the next '&gt;'; with none, it returns through the last
        /// character.
        /// </summary>
        private static string ReadHex(string s, ref int i)
        {
            var end = s.IndexOf('>', i);
            if (end < 0) { end = s.Length - 1; }
            var raw = s[i..(end + 1)];
            i = end + 1;
            return raw;
        }

        /// <summary>
        /// Leaves i just past the matching "&gt;&gt;", or at the end of the text when none is
        /// found.
        /// </summary>
        private static void SkipDict(string s, ref int i)
        {
            var depth = 0;
            while (i < s.Length)
            {
                if (s[i] == '<' && i + 1 < s.Length && s[i + 1] == '<') { depth++; i += 2; }
                else if (s[i] == '>' && i + 1 < s.Length && s[i + 1] == '>') { depth--; i += 2; if (depth == 0) { return; } }
                else { i++; }
            }
        }

        /// <summary>
        /// Keeps only strings and numbers; any other character is stepped over, and the first ']'
        /// ends the array.
        /// </summary>
        private List<object> ReadArray(string s, ref int i)
        {
            var arr = new List<object>();
            i++; // [
            while (i < s.Length && s[i] != ']')
            {
                var ch = s[i];
                if (char.IsWhiteSpace(ch)) { i++; continue; }
                if (ch == '(') { arr.Add(new Str(ReadLiteral(s, ref i))); continue; }
                if (ch == '<') { arr.Add(new Str(ReadHex(s, ref i))); continue; }
                if (ch is '+' or '-' or '.' || char.IsDigit(ch))
                {
                    var j = i + 1;
                    while (j < s.Length && (char.IsDigit(s[j]) || s[j] is '.' or '-' or '+')) { j++; }
                    arr.Add(double.TryParse(s[i..j], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var num) ? num : 0.0);
                    i = j;
                    continue;
                }
                i++;
            }
            i++; // ]
            return arr;
        }

        /// <summary>
        /// A missing or non-numeric operand reads as 0.
        /// </summary>
        private static double Num(List<object> ops, int idx) => idx >= 0 && idx < ops.Count && ops[idx] is double d ? d : 0;

        private void Apply(string op, List<object> ops)
        {
            switch (op)
            {
                case "q": _stack.Push(_ctm); break;
                case "Q": if (_stack.Count > 0) { _ctm = _stack.Pop(); } break;
                case "cm":
                    if (ops.Count >= 6)
                    {
                        // cm premultiplies, so the new matrix applies before the current CTM (CTM'
                        // = M × CTM).
                        _ctm = new Mat(Num(ops, 0), Num(ops, 1), Num(ops, 2), Num(ops, 3), Num(ops, 4), Num(ops, 5)).Then(_ctm);
                    }
                    break;
                case "BT":
                    // BT resets both text matrices but keeps font, size and spacing from earlier
                    // text objects.
                    _tlm = _tm = Mat.Identity;
                    _runId++;
                    break;
                case "Tf":
                    // Tf takes the size from the last operand and the font from the name just
                    // before it. An unknown name leaves no font, so codes and advances use the
                    // no-font fallbacks.
                    _fs = Num(ops, ops.Count - 1);
                    _font = ops.Count >= 2 && ops[^2] is Name fn && fonts.TryGetValue(fn.Value, out var fi) ? fi : null;
                    break;
                case "TL": _tl = Num(ops, 0); break;
                case "Tc": _tc = Num(ops, 0); break;
                case "Tw": _tw = Num(ops, 0); break;
                // Tz of 0 or below is treated as 100%.
                case "Tz": _th = Num(ops, 0) / 100.0; if (_th <= 0) { _th = 1; } break;
                case "Td":
                    _tlm = Mat.Translate(Num(ops, 0), Num(ops, 1)).Then(_tlm); _tm = _tlm;
                    _runId++;
                    break;
                case "TD":
                    // TD sets leading to minus its ty before moving, so a later T* steps down by
                    // the same amount.
                    _tl = -Num(ops, 1);
                    _tlm = Mat.Translate(Num(ops, 0), Num(ops, 1)).Then(_tlm); _tm = _tlm;
                    _runId++;
                    break;
                case "T*": NextLine(); break;
                case "Tm":
                    if (ops.Count >= 6)
                    {
                        _tlm = _tm = new Mat(Num(ops, 0), Num(ops, 1), Num(ops, 2), Num(ops, 3), Num(ops, 4), Num(ops, 5));
                    }
                    _runId++;
                    break;
                case "Tj":
                    if (ops.Count > 0 && ops[^1] is Str t1) { Show(t1); }
                    break;
                case "'":
                    NextLine();
                    if (ops.Count > 0 && ops[^1] is Str t2) { Show(t2); }
                    break;
                case "\"":
                    // The " operator sets word spacing and then character spacing from its first
                    // two operands before moving to the next line.
                    _tw = Num(ops, 0); _tc = Num(ops, 1); NextLine();
                    if (ops.Count > 0 && ops[^1] is Str t3) { Show(t3); }
                    break;
                case "TJ":
                    if (ops.Count > 0 && ops[^1] is List<object> arr)
                    {
                        // TJ numbers move the text matrix by -n/1000 × size × scaling in text
                        // space. Example: -250 at size 12 and 100% scaling moves 3 units right.
                        foreach (var item in arr)
                        {
                            if (item is Str ts) { Show(ts); }
                            else if (item is double kern) { _tm = Mat.Translate(-kern / 1000.0 * _fs * _th, 0).Then(_tm); }
                        }
                    }
                    break;
            }
        }

        private void NextLine()
        {
            // Moves down by the leading from the line start and begins a new draw run.
            _tlm = Mat.Translate(0, -_tl).Then(_tlm); _tm = _tlm;
            _runId++;
        }

        /// <summary>
        /// Splits a string into character codes. Hex strings are cut by font width, two or four
        /// digits; with no font, four digits are taken only when the merged map knows that code.
        /// Literal strings are cut by decoded byte, paired big-endian for two-byte fonts, with a
        /// trailing odd byte dropped. Example: a two-byte literal "\001\002" gives 0x0102.
        /// </summary>
        private List<int> Codes(Str str)
        {
            var codes = new List<int>();
            var two = _font?.TwoByte == true;
            if (str.Raw.StartsWith('<'))
            {
                var hex = Regex.Replace(str.Raw[1..^1], @"\s+", "");
                if (hex.Length % 2 == 1)
                {
                    hex += '0';
                }
                if (_font == null)
                {
                    // no font resolvable: byte units, with 4-unit consumption where the CMap has a
                    // four-hex entry
                    for (var i = 0; i + 2 <= hex.Length;)
                    {
                        if (hex.Length - i >= 4 && mergedToUnicode.ContainsKey(Convert.ToInt32(hex.Substring(i, 4), 16)))
                        {
                            codes.Add(Convert.ToInt32(hex.Substring(i, 4), 16));
                            i += 4;
                        }
                        else
                        {
                            codes.Add(Convert.ToInt32(hex.Substring(i, 2), 16));
                            i += 2;
                        }
                    }
                }
                else
                {
                    var unit = two ? 4 : 2;
                    for (var i = 0; i + unit <= hex.Length; i += unit)
                    {
                        codes.Add(Convert.ToInt32(hex.Substring(i, unit), 16));
                    }
                }
            }
            else
            {
                var lit = DecodeLiteral(str.Raw);
                if (two)
                {
                    for (var i = 0; i + 1 < lit.Length; i += 2)
                    {
                        codes.Add(((lit[i] & 0xFF) << 8) | (lit[i + 1] & 0xFF));
                    }
                }
                else
                {
                    foreach (var ch in lit) { codes.Add(ch & 0xFF); }
                }
            }
            return codes;
        }

        /// <summary>
        /// Tries the font's own map, or the merged map when the font has none, and then the merged
        /// map as a second chance. An unmapped code of a simple font, or a code below 256 with no
        /// font, is shown as the char of the same value. Only unmapped two-byte codes, and codes of
        /// 256 or more with no font, set Uncertain and return null.
        /// </summary>
        private string? Glyph(int code)
        {
            if ((_font?.ToUnicode ?? mergedToUnicode).TryGetValue(code, out var mapped))
            {
                return mapped;
            }
            if (_font?.ToUnicode != null && mergedToUnicode.TryGetValue(code, out var merged))
            {
                return merged; // rare fonts whose ToUnicode lacks the glyph but another map has it
            }
            if (_font is not { TwoByte: true } && _font != null || _font == null && code < 256)
            {
                return ((char)code).ToString(); // no Unicode map for this code (symbol or simple font)
            }
            Uncertain = true;
            return null;
        }

        /// <summary>Glyph advance as a fraction of the em, from the font /Widths when available.</summary>
        private double AdvanceEm(int code, string? text)
        {
            // Width order: the font's explicit width; then its default width, when the font is
            // composite or has a /Widths table; then the estimate from the decoded text; or 0.5 em
            // when the code has no text.
            if (_font is { } f)
            {
                if (f.Widths.TryGetValue(code, out var w))
                {
                    return w / 1000.0;
                }
                if (!double.IsNaN(f.DefaultWidth) && (f.Widths.Count > 0 || f.TwoByte))
                {
                    return f.DefaultWidth / 1000.0;
                }
            }
            return text is { Length: > 0 } ? GlyphAdvance(text[0]) : 0.5;
        }

        /// <summary>
        /// Places each glyph at the current advance along the text rendering matrix (text matrix,
        /// then CTM), adding up advances in text space. A glyph's advance is (w0 × size + Tc + Tw
        /// when the glyph is a space) × scaling. Example: width 500, size 12, Tc 0.5 and scaling 1
        /// give 6.5. A glyph with no text adds no run but still advances.
        /// </summary>
        private void Show(Str str)
        {
            if (_fs <= 0)
            {
                // A zero or negative size is treated as 10, so glyphs still get a position and a
                // height.
                _fs = 10;
            }
            var tr = _tm.Then(_ctm);
            // The font size is multiplied by the rendering matrix's vertical scale to give the
            // size on the page.
            var effective = _fs * tr.ScaleY;
            double advance = 0;
            foreach (var code in Codes(str))
            {
                var glyph = Glyph(code);
                var width = AdvanceEm(code, glyph) * _fs * _th + _tc * _th + (glyph == " " ? _tw * _th : 0);
                var (x, y) = tr.Apply(advance, 0);
                if (glyph is { Length: > 0 })
                {
                    _runs.Add(new TextRun(glyph, x, y, effective, width * tr.ScaleX, _runId, _seq++));
                }
                advance += width;
            }
            // The text matrix then moves by the total advance, so the next string continues where
            // this one ended.
            _tm = Mat.Translate(advance, 0).Then(_tm);
        }

        /// <summary>Fallback advance for widths missing from the font:
        /// combining marks advance nothing, CJK, Hangul and full-width forms a full em.</summary>
        private static double GlyphAdvance(char ch)
        {
            if (ch == ' ')
            {
                return 0.3;
            }
            if (IsCombining(ch))
            {
                return 0;
            }
            // Everything outside those ranges, including Thai base letters, is estimated at 0.55
            // em, and a space at 0.3 em.
            return ch is >= '\u2E80' and <= '\u9FFF' or >= '\uAC00' and <= '\uD7AF' or >= '\uFF00' and <= '\uFFEF' ? 1.0 : 0.55;
        }
    }

    /// <summary>
    /// Thai above and below vowels, tone marks and other signs (U+0E31, U+0E34–0E3A, U+0E47–0E4E),
    /// plus the combining diacritics block U+0300–036F. GroupParagraphs keeps these from moving the
    /// seam, and GlyphAdvance gives them no width.
    /// </summary>
    private static bool IsCombining(char ch) =>
        ch is '\u0E31' or >= '\u0E34' and <= '\u0E3A' or >= '\u0E47' and <= '\u0E4E' or >= '\u0300' and <= '\u036F';
}
