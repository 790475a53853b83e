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

    /// <summary>PDF ที่ฝังอยู่ในไฟล์ต้นฉบับ (เช่น .pages) ที่ต้องสแกนแทน</summary>
    public string? EmbeddedPdfPath { get; set; }

    /// <summary>จุดที่ OCR ไม่แน่ใจ (แนะนำสแกนละเอียด)</summary>
    public int UncertainSpots { get; set; }

    /// <summary>จำนวนครั้งที่ใช้ OCR บนคลาวด์ (1 เครดิตต่อครั้ง)</summary>
    public int CloudOcrScans { get; set; }

    /// <summary>หน้า PDF ที่เป็นรูปและผ่าน OCR</summary>
    public int ImagePagesOcred { get; set; }

    /// <summary>ขนาดหน้าต้นฉบับต่อเลขหน้า (หน่วยของหน้า PDF)</summary>
    public Dictionary<int, (double W, double H)> PageSizes { get; } = [];

    /// <summary>ตัวอักษรทั้งหมดในก้อนข้อความ รูป (ข้อความที่อ่านได้) และเซลล์ตาราง</summary>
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

    /// <summary>เวลาของท่อนซับ (เอกสารซับไตเติล)</summary>
    public double? StartSec { get; set; }
    public double? EndSec { get; set; }

    /// <summary>หน้าที่ก้อนนี้อยู่ (เริ่มที่ 0)</summary>
    public int PageIndex { get; set; }

    /// <summary>ข้อความได้มาจาก OCR ของรูป/หน้า</summary>
    public bool FromOcr { get; set; }

    /// <summary>กรอบข้อความบนรูปที่ OCR อ่านได้ (null = ไม่มีกรอบ ข้อความวางเป็นย่อหน้า)</summary>
    public List<DocOcrRegion>? OcrRegions { get; set; }

    /// <summary>รูปเดิมก่อนวาดคำแปลทับ</summary>
    public byte[]? BaseImageBytes { get; set; }

    /// <summary>ตำแหน่งและขนาดตัวอักษรของย่อหน้าบนหน้า PDF ต้นฉบับ</summary>
    public DocRect? Bounds { get; set; }
    public double FontPt { get; set; }
}

/// <summary>ตัวเลือกการอ่านเอกสาร</summary>
public sealed class DocReadOptions
{
    /// <summary>ตัด header/footer ทิ้ง (ไม่ตัด = รวมเข้าเนื้อเอกสาร)</summary>
    public bool TrimHeaderFooter { get; set; } = true;
}
