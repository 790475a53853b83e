/*
 * Builds a minimal .docx package by hand. The block loop first renders the body XML and queues
 * image bytes. The zip is then written in this order: content types, package relationships,
 * document relationships, a styles part, the document part and the media entries. Image numbering
 * is the shared link: the n-th queued image becomes media/imageN, relationship rIdImgN and the
 * drawing that embeds rIdImgN, so the body pass must finish before the relationships are written.
 * Paragraph and cell text and the font name are passed through DocumentOutputWriter.sa before they
 * are placed in the XML.
 */
using System.IO.Compression;
using System.Text;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>เขียน .docx (OpenXML) จากก้อนเนื้อหา: ย่อหน้า → w:p, ตาราง → w:tbl, รูป → word/media + w:drawing</summary>
public static class DocxDocumentWriter
{
    /// <summary>
    /// 914,400 EMU per inch divided by 96 pixels per inch gives 9,525 EMU per pixel.
    /// </summary>
    private const long EmuPerPx = 9525;         // 96 dpi
    private const long MaxWidthEmu = 5_486_400; // 6 นิ้ว — ความกว้างหน้า A4 หักขอบ

    /// <summary>
    /// Overwrites path if it exists (FileMode.Create), and a blank or null fontFamily falls back to
    /// Leelawadee UI. Blocks are emitted in list order. Blocks of any other kind, and tables
    /// without rows, contribute only their Text.
    /// </summary>
    public static void Write(DocScanResult scan, string path, string? fontFamily)
    {
        var body = new StringBuilder();
        var images = new List<(string Name, byte[] Bytes)>();
        foreach (var block in scan.Blocks)
        {
            // An image block without bytes falls through to the last branch, so only its text is
            // written.
            if (block.Kind == DocBlockKind.Image && block.ImageBytes is not null)
            {
                var ext = Path.GetExtension(block.ImageName ?? string.Empty).ToLowerInvariant();
                // Any other extension, or none, is named .png so that one of the Default content
                // types declared below matches the media entry.
                if (ext is not (".png" or ".jpg" or ".jpeg" or ".gif")) ext = ".png";
                // The name is queued before Drawing is called, so images.Count is the 1-based
                // index used for rIdImgN; the third image, for example, becomes image3.jpg with
                // relationship rIdImg3.
                images.Add(($"image{images.Count + 1}{ext}", block.ImageBytes));
                body.Append(Drawing(images.Count, block.ImageBytes));
                // Text attached to an image block follows the picture as ordinary paragraphs.
                AppendParagraphs(body, block.Text);
            }
            else if (block.Kind == DocBlockKind.Table && block.TableRows is { Count: > 0 } rows)
            {
                // This is an auto-width grid table with thin grey borders on all sides and between
                // cells. Each cell holds a single paragraph, so line breaks inside a cell are not
                // split into separate paragraphs.
                body.Append("<w:tbl><w:tblPr><w:tblStyle w:val=\"TableGrid\"/><w:tblW w:w=\"0\" w:type=\"auto\"/>")
                    .Append("<w:tblBorders>").Append(string.Concat(new[] { "top", "left", "bottom", "right", "insideH", "insideV" }
                        .Select(side => $"<w:{side} w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"999999\"/>")))
                    .Append("</w:tblBorders></w:tblPr>");
                foreach (var row in rows)
                    body.Append("<w:tr>").Append(string.Concat(row.Select(cell => "<w:tc>" + Paragraph(cell) + "</w:tc>"))).Append("</w:tr>");
                body.Append("</w:tbl>");
            }
            else AppendParagraphs(body, block.Text);
        }

        // The zip is disposed before the file stream at method end, which writes the zip directory
        // before the file closes.
        using var fs = new FileStream(path, FileMode.Create);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);
        Add(zip, "[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpg\" ContentType=\"image/jpeg\"/>" +
            "<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/><Default Extension=\"gif\" ContentType=\"image/gif\"/>" +
            "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
            "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/></Types>");
        Add(zip, "_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        // Document-level relationships hold the styles part plus one image relationship per queued
        // image, in queue order.
        var rels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rIdStyles\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
        for (var i = 0; i < images.Count; i++)
            rels.Append($"<Relationship Id=\"rIdImg{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/{images[i].Name}\"/>");
        Add(zip, "word/_rels/document.xml.rels", rels.Append("</Relationships>").ToString());
        var font = DocumentOutputWriter.sa(string.IsNullOrWhiteSpace(fontFamily) ? "Leelawadee UI" : fontFamily);
        // The default size of 28 half-points is 14 pt, and Thai is set as both the Latin and the
        // complex-script language.
        Add(zip, "word/styles.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<w:styles xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">" +
            $"<w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:ascii=\"{font}\" w:hAnsi=\"{font}\" w:eastAsia=\"{font}\" w:cs=\"{font}\"/>" +
            "<w:sz w:val=\"28\"/><w:szCs w:val=\"28\"/><w:lang w:val=\"th-TH\" w:bidi=\"th-TH\"/></w:rPr></w:rPrDefault></w:docDefaults></w:styles>");
        // The namespaces declared here cover the w, wp, a, pic and r prefixes that Drawing emits,
        // and the body string is inserted as built.
        Add(zip, "word/document.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<w:document " +
            "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
            "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" " +
            "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
            "xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
            $"<w:body>{body}<w:sectPr/></w:body></w:document>");
        // Media entries go last; they match their relationships by file name, not by position in
        // the zip.
        foreach (var (name, bytes) in images)
        {
            using var es = zip.CreateEntry("word/media/" + name).Open();
            es.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Blank or whitespace-only text adds nothing. Otherwise outer whitespace is trimmed, CR is
    /// dropped and every remaining line becomes its own paragraph, so an empty line in the middle
    /// yields an empty paragraph.
    /// </summary>
    private static void AppendParagraphs(StringBuilder body, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        foreach (var line in text.Trim().Replace("\r", string.Empty).Split('\n'))
            body.Append(Paragraph(line));
    }

    /// <summary>
    /// One paragraph with a single run; xml:space="preserve" keeps leading and trailing spaces
    /// inside w:t.
    /// </summary>
    private static string Paragraph(string text)
        => "<w:p><w:r><w:t xml:space=\"preserve\">" + DocumentOutputWriter.sa(text) + "</w:t></w:r></w:p>";

    /// <summary>
    /// index links wp:docPr, pic:cNvPr and the r:embed id rIdImg{index}; the size comes from the
    /// image header.
    /// </summary>
    private static string Drawing(int index, byte[] bytes)
    {
        var (w, h) = PixelSize(bytes);
        // For a 1200×800 px picture, cx = 11,430,000 and cy = 7,620,000. Because cx is over the
        // limit, cy becomes 7,620,000 × 5,486,400 / 11,430,000 = 3,657,600 and cx becomes
        // 5,486,400, which is 6 × 4 inches.
        long cx = w * EmuPerPx, cy = h * EmuPerPx;
        // Wide pictures are scaled down to the text width, keeping their aspect.
        if (cx > MaxWidthEmu) { cy = cy * MaxWidthEmu / cx; cx = MaxWidthEmu; }
        return "<w:p><w:r><w:drawing><wp:inline>" +
               $"<wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"{index}\" name=\"Picture {index}\"/>" +
               "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>" +
               $"<pic:nvPicPr><pic:cNvPr id=\"{index}\" name=\"Picture {index}\"/><pic:cNvPicPr/></pic:nvPicPr>" +
               $"<pic:blipFill><a:blip r:embed=\"rIdImg{index}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
               $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>" +
               "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>";
    }

    /// <summary>ขนาดรูปจากหัวไฟล์ PNG / JPEG / GIF — อ่านไม่ได้ใช้ 400×300</summary>
    private static (long W, long H) PixelSize(byte[] b)
    {
        // In a PNG the IHDR chunk directly follows the 8-byte signature, so the width is
        // big-endian in bytes 16–19 and the height in bytes 20–23.
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
        // In a GIF the logical screen width and height are little-endian 16-bit values at bytes
        // 6–9.
        if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            return (b[6] | (b[7] << 8), b[8] | (b[9] << 8));
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            // Walk the JPEG segments to the first start-of-frame marker (C0..CF, less C4/C8/CC).
            for (var i = 2; i + 9 < b.Length && b[i] == 0xFF;)
            {
                var marker = b[i + 1];
                // A start-of-frame segment holds a 2-byte length and a 1-byte precision, then the
                // height (i+5..6) and the width (i+7..8); the pair is returned as (width, height).
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
                // Otherwise the loop skips the marker and its segment, whose big-endian length
                // counts its own two bytes. The loop ends when the next byte is not 0xFF or fewer
                // than ten bytes remain.
                i += 2 + ((b[i + 2] << 8) | b[i + 3]);
            }
        }
        // An unrecognised or truncated header gets 400×300 px, which Drawing turns into 3,810,000
        // × 2,857,500 EMU.
        return (400, 300);
    }

    private static void Add(ZipArchive zip, string name, string content)
    {
        using var es = zip.CreateEntry(name).Open();
        // Encodes as UTF-8 without a byte-order mark, matching the encoding named in the XML
        // declarations.
        var bytes = new UTF8Encoding(false).GetBytes(content);
        es.Write(bytes, 0, bytes.Length);
    }
}
