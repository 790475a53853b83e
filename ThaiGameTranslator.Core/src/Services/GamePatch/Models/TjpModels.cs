/*
 * Defines the data shapes for a .tjp v1 patch. ScanSegment and its context describe one scanned
 * piece of script text: its location, hashes, anchors and optional prefix, suffix, tag and
 * attribute. TjpGame and TjpTranslation are manifest sections. TjpReplaceSegmentOp entries are
 * grouped per file under TjpPatchesDocument. TjpSignatureDocument carries two hashes and an
 * optional signature. TjpReadResult bundles a status and message with whichever of these documents
 * were read, and derives IsOk from the status alone.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Services.GamePatch.Models;

// ===========================================================================
// .tjp v1 — TyranoScript Thai Patch
// ===========================================================================

/// <summary>
/// บริบทของสคริปต์ 1 บรรทัด (ผู้พูด / ไฟล์ / บรรทัด)
/// </summary>
public sealed record ScanSegmentContext(string Speaker, string File, int Line);

/// <summary>
/// ข้อมูล "ข้อความก้อน" 1 ก้อนที่สแกนได้ ทำเป็น record แบบ immutable
/// </summary>
public sealed record ScanSegment(
    string          SegmentId,
    string          FilePath,
    int             LineNumber,
    string          SourceText,
    string          SourceHash,
    int             CharCount,
    ScanSegmentContext Context,
    SegmentReplaceMode ReplaceMode,
    string?         AnchorBeforeHash,
    string?         AnchorAfterHash,
    string?         OriginalLineText    = null,
    SegmentType     Type                = SegmentType.Narration,
    int             OccurrenceIndex     = 1,
    string?         RawLineHash         = null,
    string?         Prefix              = null,
    string?         Suffix              = null,
    string?         TagName             = null,
    string?         Attribute           = null);

/// <summary>
/// Section [game] ของ manifest.json — ข้อมูลตัวเกม + สถานะ targeted font patch
/// </summary>
public sealed class TjpGame
{
    /// <summary>
    /// System.Text.Json keeps an initializer's value when a key is missing, so a manifest without
    /// "engine" or "runtime" still reads as "TyranoScript" and "Electron".
    /// </summary>
    [JsonPropertyName("engine")]           public string Engine            { get; set; } = "TyranoScript";
    [JsonPropertyName("runtime")]          public string Runtime           { get; set; } = "Electron";
    /// <summary>
    /// Both hash strings default to empty rather than null when the key is absent.
    /// </summary>
    [JsonPropertyName("source_app_asar_hash")] public string SourceAppAsarHash { get; set; } = string.Empty;
    [JsonPropertyName("file_list_hash")]   public string FileListHash      { get; set; } = string.Empty;
    /// <summary>
    /// FontPatch has no initializer and stays null when absent, while Compatibility starts as a new
    /// instance, so a manifest lacking that key still yields an object.
    /// </summary>
    [JsonPropertyName("font_patch")]       public TjpFontPatch? FontPatch  { get; set; }
    [JsonPropertyName("compatibility")]    public TjpCompatibility Compatibility { get; set; } = new();
}

/// <summary>
/// Section [translation] ของ manifest.json
/// </summary>
public sealed class TjpTranslation
{
    /// <summary>
    /// All four translation fields default to empty strings, and nothing in this type checks that
    /// they are set.
    /// </summary>
    [JsonPropertyName("source_lang")]        public string SourceLang        { get; set; } = string.Empty;
    [JsonPropertyName("target_lang")]        public string TargetLang        { get; set; } = string.Empty;
    [JsonPropertyName("style_id")]           public string StyleId           { get; set; } = string.Empty;
    [JsonPropertyName("prompt_version")]     public string PromptVersion     { get; set; } = string.Empty;
}

/// <summary>
/// Operation แทนที่ข้อความของ segment หนึ่งก้อน (type = replace_segment)
/// </summary>
public sealed class TjpReplaceSegmentOp
{
    /// <summary>
    /// The "replace_segment" default means a newly built op serializes with its type key without
    /// the caller setting it.
    /// </summary>
    [JsonPropertyName("type")]               public string Type              { get; set; } = "replace_segment";
    [JsonPropertyName("segment_id")]         public string SegmentId         { get; set; } = string.Empty;
    /// <summary>
    /// Replace mode travels as a nullable string here, not the SegmentReplaceMode enum used by
    /// ScanSegment, so any string in the JSON deserializes unchecked.
    /// </summary>
    [JsonPropertyName("replace_mode")]       public string? ReplaceMode      { get; set; }
    /// <summary>
    /// Unlike the nullable anchor hashes on ScanSegment, these hashes default to empty strings.
    /// </summary>
    [JsonPropertyName("source_hash")]        public string SourceHash        { get; set; } = string.Empty;
    [JsonPropertyName("anchor_before_hash")] public string AnchorBeforeHash  { get; set; } = string.Empty;
    [JsonPropertyName("anchor_after_hash")]  public string AnchorAfterHash   { get; set; } = string.Empty;
    [JsonPropertyName("translated_text")]    public string TranslatedText    { get; set; } = string.Empty;

    // Fields for Strict Surgical Patching
    [JsonPropertyName("prefix")]             public string? Prefix           { get; set; }
    /// <summary>
    /// These mirror ScanSegment's Suffix, TagName, Attribute and RawLineHash, and are null when
    /// omitted from the JSON.
    /// </summary>
    [JsonPropertyName("suffix")]             public string? Suffix           { get; set; }
    [JsonPropertyName("tag_name")]           public string? TagName          { get; set; }
    [JsonPropertyName("attribute")]          public string? Attribute        { get; set; }
    [JsonPropertyName("raw_line_hash")]      public string? RawLineHash      { get; set; }
    /// <summary>
    /// JsonPath, SourceText and Kind have no matching member on ScanSegment.
    /// </summary>
    [JsonPropertyName("json_path")]          public string? JsonPath         { get; set; }
    [JsonPropertyName("source_text")]        public string? SourceText       { get; set; }
    [JsonPropertyName("kind")]               public string? Kind             { get; set; }
    /// <summary>
    /// Context is kept as a raw JsonElement, so whatever JSON shape it holds is carried through
    /// without a fixed type.
    /// </summary>
    [JsonPropertyName("context")]            public JsonElement? Context     { get; set; }
}

/// <summary>
/// ส่วนหัว patches.json — รายการ operation แยกตามไฟล์
/// </summary>
public sealed class TjpPatchesDocument
{
    /// <summary>
    /// Files starts as an empty list, so a document without a "files" key iterates as zero entries
    /// instead of null.
    /// </summary>
    [JsonPropertyName("files")]              public List<TjpFileOps> Files   { get; set; } = new();
}

/// <summary>
/// ส่วนหัว signature.json
/// </summary>
public sealed class TjpSignatureDocument
{
    [JsonPropertyName("manifest_hash")]      public string ManifestHash      { get; set; } = string.Empty;
    [JsonPropertyName("patch_hash")]         public string PatchHash         { get; set; } = string.Empty;
    /// <summary>
    /// ServerSignature is the only nullable member, so a signature document can carry both hashes
    /// with no signature.
    /// </summary>
    [JsonPropertyName("server_signature")]   public string? ServerSignature  { get; set; }
}

/// <summary>
/// ผลลัพธ์การอ่าน/ตรวจ .tjp — สถานะ ข้อความ และเอกสารที่อ่านได้
/// </summary>
public sealed class TjpReadResult
{
    /// <summary>
    /// All members are init-only, so a result cannot change after construction. Message defaults to
    /// empty, and Detail and the three documents default to null.
    /// </summary>
    public TjpReadStatus   Status      { get; init; }
    public string          Message     { get; init; } = string.Empty;
    public string?         Detail      { get; init; }
    public TjpManifest?    Manifest    { get; init; }
    public TjpPatchesDocument? Patches { get; init; }
    public TjpSignatureDocument? Signature { get; init; }

    /// <summary>
    /// IsOk checks Status only, so Manifest, Patches or Signature may still be null when it is
    /// true.
    /// </summary>
    public bool IsOk => Status == TjpReadStatus.Ok;
}
