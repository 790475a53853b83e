/*
 * Pairs a document's full path with its extension for one batch job, and exposes the file name.
 */
namespace ThaiGameTranslator.Mac.Services;

/// <summary>เอกสารหนึ่งไฟล์ในงาน batch (นามสกุลเป็นตัวเล็ก)</summary>
public sealed record MacDocumentJob(string Path, string Extension)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}
