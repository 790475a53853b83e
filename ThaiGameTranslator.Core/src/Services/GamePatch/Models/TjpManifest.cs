using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Services.GamePatch.Models;

/// <summary>
/// manifest.json ของ .tjp — รูปแบบ/เวอร์ชัน, ชื่อแพตช์, ข้อมูลเกม, การแปล และขนาดแพตช์
/// </summary>
public sealed class TjpManifest
{
    /// <summary>
    /// JSON names are snake_case through the attributes. The string and section defaults keep
    /// missing fields non-null after deserializing.
    /// </summary>
    [JsonPropertyName("format")]         public string Format          { get; set; } = string.Empty;
    [JsonPropertyName("format_version")] public int FormatVersion      { get; set; }
    [JsonPropertyName("patch_key")]      public string PatchKey        { get; set; } = string.Empty;
    [JsonPropertyName("filename")]       public string Filename        { get; set; } = string.Empty;
    [JsonPropertyName("game")]           public TjpGame Game           { get; set; } = new();
    [JsonPropertyName("translation")]    public TjpTranslation Translation { get; set; } = new();
    [JsonPropertyName("patch")]          public TjpPatchInfo Patch     { get; set; } = new();
}

/// <summary>Section [patch] ของ manifest.json</summary>
public sealed class TjpPatchInfo
{
    [JsonPropertyName("version")]        public int Version            { get; set; }
    [JsonPropertyName("segment_count")]  public int SegmentCount       { get; set; }
}

/// <summary>
/// ฟอนต์ไทยที่แพตช์ติดตั้งให้เกม (targeted font patch)
/// </summary>
public sealed class TjpFontPatch
{
    /// <summary>
    /// False when the field is absent from the manifest.
    /// </summary>
    [JsonPropertyName("enabled")]        public bool Enabled           { get; set; }
    [JsonPropertyName("font_family")]    public string FontFamily      { get; set; } = string.Empty;
    [JsonPropertyName("mode")]           public string Mode            { get; set; } = string.Empty;
    /// <summary>0 = ขนาดเดิมของเกม</summary>
    [JsonPropertyName("font_size")]      public int FontSize           { get; set; }
}

/// <summary>
/// ความเข้ากันได้ที่ผู้สร้างแพตช์ประกาศไว้ (0–100) ใช้เมื่อแฮช app.asar ไม่ตรงเป๊ะ
/// </summary>
public sealed class TjpCompatibility
{
    /// <summary>
    /// The 0–100 range is not enforced here; any int deserializes.
    /// </summary>
    [JsonPropertyName("score")]          public int Score              { get; set; }
}

/// <summary>
/// operation ทั้งหมดของไฟล์หนึ่งไฟล์ใน patches.json
/// </summary>
public sealed class TjpFileOps
{
    [JsonPropertyName("path")]               public string Path             { get; set; } = string.Empty;
    [JsonPropertyName("original_file_hash")] public string OriginalFileHash { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so a file entry without "operations" yields no ops instead of
    /// null.
    /// </summary>
    [JsonPropertyName("operations")]         public List<TjpReplaceSegmentOp> Operations { get; set; } = new();
}
