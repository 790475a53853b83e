/*
 * Round-trips documents through the Core document readers and DocumentOutputWriter: docx
 * paragraphs, tables and header parts, output file naming for txt and docx, PDF text-layer
 * extraction including a ToUnicode range, and subtitle, RTF and EPUB output read back by the
 * matching readers. Inputs are built by hand, with docx files as zip archives of WordprocessingML
 * parts and PDFs as text with a computed cross-reference table. Each test works in its own new
 * temp directory, so no files are shared.
 */
using System.IO.Compression;
using System.Text;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Tests.Core;

public class DocumentTests
{
    /// <summary>
    /// Every call creates a new uniquely named directory.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("tgt-doc-").FullName;

    /// <summary>
    /// The using disposes the entry stream before the next entry is made, since a ZipArchive in
    /// create mode writes one entry at a time.
    /// </summary>
    private static void AddEntry(ZipArchive zip, string name, string xml)
    {
        using var s = zip.CreateEntry(name).Open();
        s.Write(Encoding.UTF8.GetBytes(xml));
    }

    /// <summary>
    /// Declares the w prefix for the WordprocessingML namespace used in every part.
    /// </summary>
    private const string W = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";

    [Fact]
    public void Docx_reader_yields_paragraphs_and_table_rows_and_trims_the_header()
    {
        var path = Path.Combine(TempDir(), "story.docx");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // The first paragraph has two runs with a tab element between them, the table has one
            // row of two cells, and an empty paragraph comes last.
            AddEntry(zip, "word/document.xml",
                $"<w:document {W}><w:body><w:p><w:r><w:t>Hello</w:t></w:r><w:r><w:tab/><w:t>world</w:t></w:r></w:p>" +
                "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>A</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>B</w:t></w:r></w:p></w:tc></w:tr></w:tbl>" +
                "<w:p/></w:body></w:document>");
            // A separate header part, which the reader handles apart from the body.
            AddEntry(zip, "word/header1.xml", $"<w:hdr {W}><w:p><w:r><w:t>Chapter header</w:t></w:r></w:p></w:hdr>");
        }

        // With trimming, the tab becomes "\t", the cells are joined with " | ", the empty
        // paragraph yields no block, and the header text is reported in RemovedHeaderFooter
        // instead of in the blocks.
        var trimmed = DocxDocumentReader.Read(path, new DocReadOptions { TrimHeaderFooter = true });
        Assert.Equal(new[] { "Hello\tworld", "A | B" }, trimmed.Blocks.Select(b => b.Text));
        Assert.Equal(new[] { "Chapter header" }, trimmed.RemovedHeaderFooter);

        // Without trimming, the header text comes first among the blocks.
        var merged = DocxDocumentReader.Read(path, new DocReadOptions { TrimHeaderFooter = false });
        Assert.Equal("Chapter header", merged.Blocks[0].Text);
    }

    [Fact]
    public void Output_writer_never_overwrites_the_source_and_its_docx_reads_back()
    {
        var dir = TempDir();
        // book.txt is never created; the output path is derived from its directory and base name.
        var scan = new DocScanResult { SourceFile = Path.Combine(dir, "book.txt"), Format = "txt" };
        scan.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = "สวัสดี <โลก>" });
        scan.Blocks.Add(new DocBlock { Kind = DocBlockKind.Table, TableRows = [["a", "b"], ["c", "d"]] });

        var txt = DocumentOutputWriter.Write(scan, translated: true, 0m);
        Assert.Equal(Path.Combine(dir, "book_th.txt"), txt.TextFilePath);
        // The text block is followed by a blank line, each table row is joined with " | ", and the
        // angle brackets are written as they are.
        Assert.Equal("สวัสดี <โลก>\n\na | b\nc | d\n\n", File.ReadAllText(txt.TextFilePath).ReplaceLineEndings("\n"));

        // Untranslated output takes the "_converted" suffix; read back, the angle brackets survive
        // XML escaping and each table row becomes its own block.
        var docx = DocumentOutputWriter.Write(scan, translated: false, 0m, format: DocOutputFormat.Docx);
        Assert.Equal(Path.Combine(dir, "book_converted.docx"), docx.TextFilePath);
        var back = DocxDocumentReader.Read(docx.TextFilePath, new DocReadOptions());
        Assert.Equal(new[] { "สวัสดี <โลก>", "a | b", "c | d" }, back.Blocks.Select(b => b.Text));
    }

    [Fact]
    public void Pdf_extractor_reads_the_text_layer_of_a_small_pdf()
    {
        // One text object that selects font F1 at size 24, moves to 72, 700 and shows a single
        // string.
        var content = "BT /F1 24 Tf 72 700 Td (Hello PDF world) Tj ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Everything is ASCII written as Latin-1, so the character count at this point equals
            // the byte offset of the object.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The xref has one free entry for object 0 plus one per object, and each entry is 20
        // bytes: a 10-digit offset, a 5-digit generation, a type letter and a space plus newline.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        // startxref gives the byte position where the xref table begins.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        var result = PdfTextExtractor.Extract(Encoding.Latin1.GetBytes(pdf.ToString()));

        var page = Assert.Single(result.Pages);
        Assert.Contains("Hello PDF world", page.Text);
    }

    [Fact]
    public void Pdf_extractor_maps_a_tounicode_range_onto_a_surrogate_pair()
    {
        // This PDF has no xref table or trailer, yet one page is expected. Its bfrange maps codes
        // 0102 to 0103 starting at the UTF-16 pair D835 DC00, so code 0102 gives (0x35 × 0x400) +
        // 0x10000 = U+1D400.
        var pdf = "%PDF-1.4\n1 0 obj\n<< /Type /Page /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents 2 0 R >>\nendobj\n" +
                  "2 0 obj\n<< >>\nstream\nBT /F1 12 Tf 72 700 Td <0102> Tj ET\nendstream\nendobj\n" +
                  "3 0 obj\n<< /Type /Font /Subtype /Type0 /ToUnicode 4 0 R >>\nendobj\n" +
                  "4 0 obj\n<< >>\nstream\n1 beginbfrange\n<0102> <0103> <D835DC00>\nendbfrange\nendstream\nendobj\n";

        var page = Assert.Single(PdfTextExtractor.Extract(Encoding.Latin1.GetBytes(pdf)).Pages);
        Assert.Contains("\U0001D400", page.Text);
    }

    [Fact]
    public void Rtf_epub_and_subtitle_outputs_read_back_as_the_same_blocks()
    {
        var dir = TempDir();
        var scan = new DocScanResult { SourceFile = Path.Combine(dir, "talk.srt"), Format = "srt" };
        // Braces in the text and fractional times test escaping and exact timing in every format.
        scan.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = "สวัสดี {ครับ}", StartSec = 1, EndSec = 2.5 });
        scan.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = "line two", StartSec = 3, EndSec = 4 });

        // Each subtitle format is written and then read by its own reader, and text, start and end
        // must match exactly.
        foreach (var (format, read) in new (DocOutputFormat, Func<string, DocReadOptions, DocScanResult>)[]
                 { (DocOutputFormat.Srt, SrtDocumentReader.Read), (DocOutputFormat.Vtt, VttDocumentReader.Read), (DocOutputFormat.Sbv, SbvDocumentReader.Read) })
        {
            var written = DocumentOutputWriter.Write(scan, translated: true, 0m, format: format);
            var back = read(written.TextFilePath, new DocReadOptions());
            Assert.Equal(scan.Blocks.Select(b => (b.Text, b.StartSec, b.EndSec)), back.Blocks.Select(b => (b.Text, b.StartSec, b.EndSec)));
        }

        // RTF and EPUB are checked on text only; braces are RTF control characters, so the text
        // must survive escaping.
        var rtf = DocumentOutputWriter.Write(scan, translated: false, 0m, format: DocOutputFormat.Rtf);
        Assert.Equal(new[] { "สวัสดี {ครับ}", "line two" },
            RtfDocumentReader.Read(rtf.TextFilePath, new DocReadOptions()).Blocks.Select(b => b.Text));
        var epub = DocumentOutputWriter.Write(scan, translated: false, 0m, format: DocOutputFormat.Epub);
        Assert.Equal(new[] { "สวัสดี {ครับ}", "line two" },
            EpubDocumentReader.Read(epub.TextFilePath, new DocReadOptions()).Blocks.Select(b => b.Text));
    }
}
