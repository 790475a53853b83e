/*
 * Holds the Thai UI strings and the pure helpers behind the document translate mode. Extension
 * checks decide which picked files are accepted, and language detection maps a script analysis of
 * sampled text to a language code. The format picker's rows carry short tags that FormatFromTag
 * turns into DocOutputFormat values. The report, summary and excerpt builders turn a DocScanResult
 * into display text, and ScanSignature builds a string key from the scan settings plus cheap
 * per-file stats. None of the methods keep state between calls.
 */
using System.Text;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.Mac.Services.Document
{
    /// <summary>UI texts + pure helpers for the Document (.docs) translate mode.</summary>
    public static class DocTexts
    {
        public const int PdfPageTextThreshold = 40;

        /// <summary>
        /// Entries are lowercase with a leading dot because the checks below compare them against
        /// the lowercased result of Path.GetExtension, so "Report.DOCX" matches ".docx".
        /// </summary>
        public static readonly string[] SupportedExtensions = { ".docx", ".pdf", ".epub", ".txt",
            ".xlsx", ".srt", ".vtt", ".sbv", ".rtf", ".odt", ".md", ".pages" };

        public static readonly string[] SubtitleExtensions = { ".srt", ".vtt", ".sbv" };

        public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };

        /// <summary>
        /// A path with no extension yields an empty string, which never matches, so it is not
        /// treated as an image.
        /// </summary>
        public static bool IsImage(string path) =>
            ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

        public static bool IsSubtitle(string path) =>
            SubtitleExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

        /// <summary>
        /// Image extensions are accepted here even though SupportedExtensions does not list them.
        /// </summary>
        public static bool IsSupported(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return SupportedExtensions.Contains(ext) || ImageExtensions.Contains(ext);
        }

        /// <summary>
        /// Built on every read from the two arrays, so the message follows whatever extensions they
        /// hold.
        /// </summary>
        public static string UnsupportedBody =>
            "รองรับ " + string.Join(" ", SupportedExtensions) + " และรูปภาพ " + string.Join(" ", ImageExtensions);

        /// <summary>
        /// This is fixed text, not built from SupportedExtensions, so adding an extension there
        /// does not change this message.
        /// </summary>
        public const string ModeInfoBody =
            "รองรับ .docx .pdf .xlsx .epub .txt .srt .rtf .odt .md .pages\n" +
            "• แปลงไฟล์อย่างเดียว (ไม่แปลภาษา) = ฟรี\n" +
            "• แปลเป็นไทย = สแกนก่อนแล้วแจ้งราคา เหมือนโหมดแปลไฟล์เกม\n" +
            "• โหมดสแกนละเอียด = 1 เครดิตต่อการสแกนรูป 1 ครั้ง";

        public const string IdleStatus =
            "โหมดแปลเอกสาร — เลือกไฟล์ (.docx .pdf .epub .txt) แล้วกดสแกนเอกสาร " +
            "• แปลงไฟล์ฟรี • แปลเป็นไทยแจ้งราคาก่อนเหมือนโหมดแปลไฟล์เกม";

        public const string PreviewPlaceholder = "เลือกไฟล์เพื่อดูตัวอย่าง — แถบทึบด้านบน/ล่างคือส่วนที่จะถูกครอบตัด";

        /// <summary>
        /// These codes are the same ones LangNameThai understands and that DocumentOutput uses as
        /// the output suffix (_th, _en and so on).
        /// </summary>
        public static readonly (string Code, string Name)[] TargetLangs =
        {
            ("th", "ไทย"), ("en", "อังกฤษ"), ("zh", "จีน"), ("ja", "ญี่ปุ่น"), ("ko", "เกาหลี"),
        };

        public static readonly (string Id, string Name)[] Styles =
        {
            ("general", "ทั่วไป"), ("wuxia", "จอมยุทธ"), ("historical", "ย้อนยุค"),
            ("thai_period", "ไทยย้อนยุค"), ("ai_adaptive", "ตามใจ AI"),
        };

        /// <summary>
        /// An unknown code is returned unchanged, so the UI shows the raw code instead of failing.
        /// </summary>
        public static string LangNameThai(string lang) => lang switch
        {
            "th" => "ไทย", "en" => "อังกฤษ", "zh" => "จีน",
            "ja" => "ญี่ปุ่น", "ko" => "เกาหลี",
            _ => lang,
        };

        /// <summary>
        /// Any dominant script other than the five listed gives null, meaning no language was
        /// detected.
        /// </summary>
        public static string? LangFromScript(ScriptAnalysis analysis) => analysis.DominantScript switch
        {
            ScriptKind.Thai => "th",
            ScriptKind.JapaneseKana => "ja",
            ScriptKind.CjkUnified => "zh",
            ScriptKind.Korean => "ko",
            ScriptKind.Latin => "en",
            _ => null,
        };

        public static string? DetectLang(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Only the first 4000 characters are analysed, which bounds the cost. A
            // 10,000-character text is judged by its opening 4000.
            var sample = text.Length > 4000 ? text[..4000] : text;
            return LangFromScript(TextScriptDetector.Analyze(sample));
        }

        /// <summary>(label, formatTag) pairs.</summary>
        public static List<(string Label, string Tag)> FormatRows(bool subtitle, bool merge)
        {
            // Row order is the order shown in the picker. Each tag must be one that FormatFromTag
            // recognises, or it falls back to Auto.
            var list = new List<(string, string)>();
            if (subtitle)
            {
                list.Add(("อัตโนมัติ (ฟอร์แมตเดิม)", "auto"));
                list.Add(("SubRip (.srt)", "srt"));
                list.Add(("WebVTT (.vtt)", "vtt"));
                list.Add(("YouTube (.sbv)", "sbv"));
                list.Add(("Text (.txt)", "txt"));
                list.Add(("Word (.docx)", "docx"));
            }
            else
            {
                // When merging, the non-subtitle list drops the "auto" row. The subtitle list
                // keeps its auto row whatever merge is.
                if (!merge)
                    list.Add(("อัตโนมัติ (ซับไตเติล→เดิม, Excel→Word, อื่นๆ→Text)", "auto"));
                list.Add(("Text (.txt)", "txt"));
                list.Add(("Word (.docx) — ขยายกระดาษ/แนวนอนอัตโนมัติ", "docx"));
                list.Add(("Markdown (.md)", "md"));
                list.Add(("Rich Text (.rtf)", "rtf"));
                list.Add(("PDF (.pdf) — หน้ากระดาษพร้อมอ่าน", "pdf"));
                list.Add(("EPUB (.epub) — หนังสืออิเล็กทรอนิกส์", "epub"));
                list.Add(("รูปภาพ (.jpg) — หนึ่งไฟล์ต่อหน้า/รูป", "jpg"));
                list.Add(("SVG (.svg) — เวกเตอร์ 1 ไฟล์ต่อหน้า สำหรับ Illustrator", "svg"));
            }
            return list;
        }

        /// <summary>
        /// Any unrecognised tag, including "auto", maps to DocOutputFormat.Auto.
        /// </summary>
        public static DocOutputFormat FormatFromTag(string tag) => tag switch
        {
            "txt" => DocOutputFormat.Txt,
            "docx" => DocOutputFormat.Docx,
            "srt" => DocOutputFormat.Srt,
            "vtt" => DocOutputFormat.Vtt,
            "sbv" => DocOutputFormat.Sbv,
            "md" => DocOutputFormat.Md,
            "rtf" => DocOutputFormat.Rtf,
            "pdf" => DocOutputFormat.Pdf,
            "epub" => DocOutputFormat.Epub,
            "jpg" => DocOutputFormat.Jpg,
            "svg" => DocOutputFormat.Svg,
            _ => DocOutputFormat.Auto,
        };

        public static string ReadingModeLabel(DocReadingMode mode) => mode switch
        {
            DocReadingMode.MangaRtl => "มังงะ (อ่านขวา→ซ้าย)",
            DocReadingMode.WebtoonTtb => "เว็บตูน (อ่านบน→ล่าง)",
            DocReadingMode.ComicLtr => "คอมิก (อ่านซ้าย→ขวา)",
            _ => "เอกสารทั่วไป",
        };

        public static string ExcerptOf(DocScanResult scan)
        {
            var sb = new StringBuilder();
            foreach (var b in scan.Blocks)
            {
                // A table contributes at most its first 15 rows, with cells joined by " | ".
                // Blocks that are not tables contribute only when their text is not blank.
                if (b.Kind == DocBlockKind.Table && b.TableRows is { } rows)
                {
                    foreach (var row in rows.Take(15))
                        sb.AppendLine(string.Join(" | ", row));
                }
                else if (!string.IsNullOrWhiteSpace(b.Text)) sb.AppendLine(b.Text);
                // The length check runs only after a whole block has been appended, so the excerpt
                // can exceed 1500 characters by the size of the last block.
                if (sb.Length > 1500) break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Packs lines greedily into chunks joined by '\n'. The +1 counts the newline that would be
        /// added. With maxChars 10 and the lines "abcd", "efgh", "ij", the chunks are "abcd\nefgh"
        /// (9 characters, since 9+2+1=12&gt;10) and then "ij". A line longer than maxChars is
        /// yielded alone and is not split. An empty list yields nothing.
        /// </summary>
        public static IEnumerable<string> ChunkLines(List<string> lines, int maxChars)
        {
            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                if (sb.Length > 0 && sb.Length + line.Length + 1 > maxChars)
                {
                    yield return sb.ToString();
                    sb.Clear();
                }
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(line);
            }
            if (sb.Length > 0) yield return sb.ToString();
        }

        public static string ScanReport(DocScanResult scan, string? effectiveLang, int uncertainTargets)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ผลสแกน: {Path.GetFileName(scan.SourceFile)}");
            sb.AppendLine($"ข้อความ {scan.TextChars:N0} ตัวอักษร • รูปทั้งหมด {PictureCount(scan):N0} รูป" +
                (scan.UncertainSpots > 0 ? $" • จุดไม่แน่ใจ {scan.UncertainSpots:N0} จุด" : ""));
            // The page count line appears only when the scan's format is "pdf".
            if (scan.Format == "pdf") sb.AppendLine($"จำนวนหน้า: {scan.PageCount}");
            if (effectiveLang != null) sb.AppendLine($"ตรวจพบภาษา: {LangNameThai(effectiveLang)}");
            if (scan.CloudOcrScans > 0)
                sb.AppendLine($"สแกนละเอียดที่ใช้ไป: {scan.CloudOcrScans} รายการ = {scan.CloudOcrScans} เครดิต");
            // Shows at most three removed header/footer strings and adds an ellipsis when there
            // are more.
            if (scan.RemovedHeaderFooter.Count > 0)
                sb.AppendLine("ตัด header/footer อัตโนมัติ: " + string.Join(" · ", scan.RemovedHeaderFooter.Take(3))
                    + (scan.RemovedHeaderFooter.Count > 3 ? " …" : ""));
            if (scan.UncertainSpots > 0)
                sb.AppendLine("แนะนำ: ใช้โหมดสแกนเอกสารอย่างละเอียดอีกครั้งเพื่อเก็บจุดที่ไม่แน่ใจ " +
                    $"(มีค่าบริการทั้งหมด {uncertainTargets} เครดิต)");
            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Counts pictures as embedded images plus OCR'd image pages that have no OCR image block
        /// of their own, with the extra part clamped at zero. For example, ImageCount 3,
        /// ImagePagesOcred 5 and 2 region blocks give 3+3=6. With 7 region blocks the result is 3.
        /// </summary>
        public static int PictureCount(DocScanResult scan)
        {
            int regionBlocks = scan.Blocks.Count(b => b.Kind == DocBlockKind.Image && b.FromOcr);
            return scan.ImageCount + Math.Max(0, scan.ImagePagesOcred - regionBlocks);
        }

        public enum RowKind { Plain, Green, Red }
        public sealed record SummaryRow(string Label, string Value, RowKind Kind);

        public static List<SummaryRow> SummaryRows(DocScanResult scan, decimal credits, string? targetLang, decimal? balanceAfter)
        {
            // Here the picture row counts every Image block directly rather than using
            // PictureCount, so the two figures can differ.
            int imgBlocks = scan.Blocks.Count(b => b.Kind == DocBlockKind.Image);
            var rows = new List<SummaryRow>
            {
                new("ข้อความทั้งหมด", $"{scan.TextChars:N0} ตัวอักษร", RowKind.Plain),
                new("รูปภาพ", imgBlocks == 0 ? "ไม่มี" : $"{imgBlocks} รูป", RowKind.Plain),
            };
            // The page row is added only when PageCount is positive.
            if (scan.PageCount > 0) rows.Add(new("จำนวนหน้า", $"{scan.PageCount:N0} หน้า", RowKind.Plain));
            rows.Add(new("จุดที่ไม่แน่ใจ",
                scan.UncertainSpots == 0 ? "ไม่มี" : $"{scan.UncertainSpots} จุด — แนะนำโหมดสแกนละเอียด",
                scan.UncertainSpots == 0 ? RowKind.Green : RowKind.Red));
            if (targetLang != null) rows.Add(new("แปลเป็นภาษา", LangNameThai(targetLang), RowKind.Plain));
            // Zero credits shows as free in green, and any cost shows in red.
            rows.Add(new("ค่าใช้จ่าย", credits == 0 ? "ฟรี" : $"{credits:N0} เครดิต", credits == 0 ? RowKind.Green : RowKind.Red));
            if (balanceAfter != null) rows.Add(new("เครดิตคงเหลือหลังหัก", $"{balanceAfter:N0} เครดิต", RowKind.Plain));
            return rows;
        }

        /// <summary>
        /// Two scans produce equal signatures only when every listed setting matches and each file,
        /// in the same order, has the same path and stats. Any change to these gives a different
        /// string.
        /// </summary>
        public static string ScanSignature(IEnumerable<string> files, DocScanSettings s)
        {
            var sb = new StringBuilder();
            sb.Append($"cloud={s.UseCloudOcr};skip={s.SkipOcr}");
            sb.Append($";trim={s.TrimHeaderFooter}");
            sb.Append($";top={s.TopPct};bot={s.BottomPct}");
            sb.Append($";kind={s.ReadingMode}");
            foreach (var f in files)
            {
                // Cheap stat only — never read the whole file here; size+mtime is enough.
                try
                {
                    // A Pages package is handled by MacPagesPackage.Fingerprint, and its inner
                    // value and mtime stand in for a single file's size and write time.
                    if (MacPagesPackage.IsPackage(f))
                    {
                        var (inner, mtime) = MacPagesPackage.Fingerprint(f);
                        sb.Append($"|{f}|{inner}|{mtime}");
                        continue;
                    }
                    // If a file cannot be stat'ed, it is still recorded by path with "?"
                    // placeholders, so the signature keeps one entry per file.
                    var fi = new FileInfo(f);
                    sb.Append($"|{f}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}");
                }
                catch (Exception) { sb.Append($"|{f}|?|?"); }
            }
            return sb.ToString();
        }
    }
}
