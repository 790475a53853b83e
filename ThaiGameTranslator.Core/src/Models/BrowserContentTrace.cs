/*
 * Defines the JSON shapes for a page-language summary exchange, plus a small result record for OCR
 * text similarity. The request carries page metadata: URL, title, declared languages and locales,
 * a visible text sample, per-script character counts, a trigger and an optional forced language.
 * The response reports the effective and detected language, where the language came from, the
 * selected recognition model, a confidence and a version. Every request and response property uses
 * a snake_case JSON name through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Positional record whose properties come from its constructor parameters. It has no
/// JsonPropertyName attributes, so its JSON names follow whatever serializer options are used.
/// </summary>
public sealed record OcrTextSimilarityResult(
    double Similarity,
    bool IsDuplicate,
    string Reason
);

/// <summary>
/// Every property is nullable and init-only, so keys missing from the JSON deserialize as null
/// rather than failing.
/// </summary>
public sealed record PageLanguageSummaryRequest
{
    [JsonPropertyName("tab_id")]
    public int? TabId { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("html_lang")]
    public string? HtmlLang { get; init; }

    [JsonPropertyName("meta_language")]
    public string? MetaLanguage { get; init; }

    [JsonPropertyName("og_locale")]
    public string? OgLocale { get; init; }

    [JsonPropertyName("browser_locale")]
    public string? BrowserLocale { get; init; }

    [JsonPropertyName("visible_text_sample")]
    public string? VisibleTextSample { get; init; }

    [JsonPropertyName("dom_script_stats")]
    public DomScriptStats? DomScriptStats { get; init; }

    [JsonPropertyName("trigger")]
    public string? Trigger { get; init; }

    [JsonPropertyName("forced_lang")]
    public string? ForcedLang { get; init; }
}

/// <summary>
/// Counts of characters per script. A key missing from the JSON leaves its count at 0.
/// </summary>
public sealed record DomScriptStats
{
    [JsonPropertyName("latin")]
    public int Latin { get; init; }

    [JsonPropertyName("cjk")]
    public int Cjk { get; init; }

    [JsonPropertyName("hiragana")]
    public int Hiragana { get; init; }

    [JsonPropertyName("katakana")]
    public int Katakana { get; init; }

    [JsonPropertyName("hangul")]
    public int Hangul { get; init; }

    [JsonPropertyName("thai")]
    public int Thai { get; init; }
}

/// <summary>
/// A field absent from the JSON keeps the default shown: Ok false, both languages "auto",
/// LangSource "fallback", the mobile recognition model, confidence and version 0.
/// </summary>
public sealed record PageLanguageSummaryResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("source_key")]
    public string SourceKey { get; init; } = "";

    [JsonPropertyName("effective_lang")]
    public string EffectiveLang { get; init; } = "auto";

    [JsonPropertyName("detected_lang")]
    public string DetectedLang { get; init; } = "auto";

    [JsonPropertyName("lang_source")]
    public string LangSource { get; init; } = "fallback";

    [JsonPropertyName("selected_rec_model")]
    public string SelectedRecModel { get; init; } = "ppocrv5_mobile_rec";

    [JsonPropertyName("confidence")]
    public double Confidence { get; init; }

    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}
