namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>ผลการอ่านเอกสารหนึ่งไฟล์: ก้อนเนื้อหาตามลำดับ (ข้อความ รูป ตาราง)</summary>
public sealed class DocScanResult
{
    public string SourceFile { get; set; } = string.Empty;

    /// <summary>ชนิดต้นฉบับ เช่น "docx", "pdf", "srt", "image"</summary>
    public string Format { get; set; } = string.Empty;

    public int PageCount { get; set; }
    public List<DocBlock> Blocks { get; set; } = [];

    /// <summary>header/footer ที่ตัดทิ้ง (เก็บไว้แสดงพรีวิว)</summary>
    public List<string> RemovedHeaderFooter { get; set; } = [];

    /// <summary>ภาษาที่ตรวจได้ (null = ยังไม่ทราบ)</summary>
    public string? DetectedLang { get; set; }

    /// <summary>PDF ที่ฝังอยู่ในไฟล์ (เช่น .pages) — สแกน PDF นั้นแทน</summary>
    public string? EmbeddedPdfPath { get; set; }

    /// <summary>ขนาดหน้าเดิมของแต่ละหน้า (ตามดัชนีหน้า)</summary>
    public Dictionary<int, (double Width, double Height)> PageSizes { get; set; } = [];

    /// <summary>หน้ารูปที่ผ่าน OCR แล้ว / ที่สแกนละเอียดบนคลาวด์ (คิดเครดิต)</summary>
    public int ImagePagesOcred { get; set; }
    public int CloudOcrScans { get; set; }

    /// <summary>จุดที่ OCR ไม่แน่ใจ (แนะนำสแกนละเอียด)</summary>
    public int UncertainSpots { get; set; }

    /// <summary>จำนวนตัวอักษรของข้อความทั้งหมด (รวมข้อความจากรูปและในตาราง)</summary>
    public int TextChars => Blocks.Sum(b => (b.Text?.Length ?? 0) + (b.TableRows?.Sum(r => r.Sum(c => c.Length)) ?? 0));

    public int TextBlockCount => Blocks.Count(b => b.Kind == DocBlockKind.Text);
    public int ImageCount => Blocks.Count(b => b.Kind == DocBlockKind.Image);
    public int TableCount => Blocks.Count(b => b.Kind == DocBlockKind.Table);
}

/// <summary>ก้อนเนื้อหาหนึ่งก้อนของเอกสาร</summary>
public sealed class DocBlock
{
    public DocBlockKind Kind { get; set; }
    public string? Text { get; set; }
    public byte[]? ImageBytes { get; set; }
    public string? ImageName { get; set; }

    /// <summary>แถวของตาราง (<see cref="DocBlockKind.Table"/>)</summary>
    public List<List<string>>? TableRows { get; set; }

    /// <summary>หน้าที่ก้อนนี้อยู่ (เริ่ม 0)</summary>
    public int PageIndex { get; set; }

    /// <summary>ตำแหน่งบนหน้า (ข้อความจาก PDF) — null = ไหลตามลำดับ</summary>
    public DocRect? Bounds { get; set; }

    /// <summary>ขนาดฟอนต์เดิม (pt) — 0 = ไม่ทราบ</summary>
    public double FontPt { get; set; }

    /// <summary>ข้อความของรูปนี้มาจาก OCR และกรอบข้อความแต่ละกรอบ</summary>
    public bool FromOcr { get; set; }
    public List<DocOcrRegion>? OcrRegions { get; set; }

    /// <summary>รูปต้นฉบับก่อนวาดคำแปลทับ (null = ImageBytes คือต้นฉบับ)</summary>
    public byte[]? BaseImageBytes { get; set; }

    /// <summary>เวลาของท่อนซับ (เอกสารซับไตเติล)</summary>
    public double? StartSec { get; set; }
    public double? EndSec { get; set; }
}

/// <summary>ตำแหน่งบนหน้า (หน่วยของหน้านั้น)</summary>
public sealed record DocRect(double X, double Y, double Width, double Height);

/// <summary>กรอบข้อความหนึ่งกรอบที่ OCR อ่านได้จากรูป (พิกเซลของรูป) พร้อมคำแปล</summary>
public sealed class DocOcrRegion
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string SourceText { get; set; } = string.Empty;
    public string? TranslatedText { get; set; }
}

/// <summary>ตัวเลือกการอ่านเอกสาร</summary>
public sealed class DocReadOptions
{
    /// <summary>ตัด header/footer ทิ้ง (ไม่ตัด = รวมเข้าเนื้อเอกสาร)</summary>
    public bool TrimHeaderFooter { get; set; } = true;
}
