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
}

/// <summary>ตัวเลือกการอ่านเอกสาร</summary>
public sealed class DocReadOptions
{
    /// <summary>ตัด header/footer ทิ้ง (ไม่ตัด = รวมเข้าเนื้อเอกสาร)</summary>
    public bool TrimHeaderFooter { get; set; } = true;
}
