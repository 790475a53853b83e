namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>ข้อความหนึ่งกรอบที่ OCR อ่านได้บนรูป (พิกเซลของรูป มุมซ้ายบน) และคำแปลที่จะวางทับ</summary>
public sealed class DocOcrRegion
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string SourceText { get; set; } = string.Empty;
    public string? TranslatedText { get; set; }
}

/// <summary>ตำแหน่งของย่อหน้าบนหน้า PDF ต้นฉบับ (หน่วยของหน้า)</summary>
public sealed record DocRect(double X, double Y, double Width, double Height);
