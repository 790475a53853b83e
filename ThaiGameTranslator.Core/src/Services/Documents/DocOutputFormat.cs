namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>
/// Output formats for translated documents.
/// </summary>
public enum DocOutputFormat
{
    /// <summary>
    /// Auto is 0, the output format when none is set.
    /// </summary>
    Auto = 0,
    Txt,
    Docx,
    Srt,
    Vtt,
    Sbv,
    Md,
    Rtf,
    Pdf,
    Epub,
    Jpg,
    Svg,
}
