/*
 * Holds the facts used to pick a translation route: languages, where the text came from, the kind
 * of content, size figures, dialogue, novel and game hints, OCR quality and glossary presence. The
 * record type has init-only properties, so instances compare by value and are changed by copying
 * with a with-expression.
 */
namespace ThaiGameTranslator.Translate.Models;

public enum TranslationSourceKind
{
    BrowserDom,
    Ocr,
    CloudVisionOcr,
    HookText,
    Manual
}

public enum TranslationContentType
{
    Novel,
    WebArticle,
    GameUi,
    GameDialogue,
    MangaDialogue,
    General,
    Technical
}

public enum TranslationCaptureMethod
{
    Dom,
    LocalOcr,
    CloudVision,
    Hook
}

public enum TranslationTaskKind
{
    ShortGeneral,
    DomNovel,
    OcrShort,
    OcrNoisy,
    GameWuxia
}

public sealed record TranslationRoutingContext
{
    public string SourceText { get; init; } = string.Empty;
    public string SourceLang { get; init; } = "auto";
    public string TargetLang { get; init; } = "th";

    /// <summary>
    /// If left unset, these take their first members: BrowserDom, Novel and Dom.
    /// </summary>
    public TranslationSourceKind SourceKind { get; init; }
    public TranslationContentType ContentType { get; init; }
    public TranslationCaptureMethod CaptureMethod { get; init; }

    public string StyleMode { get; init; } = "general";
    public string QualityMode { get; init; } = "balanced";

    public int BlockCount { get; init; }
    public int TotalChars { get; init; }
    public int AvgBlockChars { get; init; }

    public bool HasDialogue { get; init; }
    public bool HasNovelUrl { get; init; }
    public bool HasGameContext { get; init; }

    /// <summary>
    /// The score defaults to 1 and IsNoisyOcr defaults to false, so a context built without OCR
    /// data reads as clean text.
    /// </summary>
    public double OcrQualityScore { get; init; } = 1;
    public bool IsNoisyOcr { get; init; }

    public bool HasGlossaryTerms { get; init; }

    public string? ProviderHint { get; init; }
}
