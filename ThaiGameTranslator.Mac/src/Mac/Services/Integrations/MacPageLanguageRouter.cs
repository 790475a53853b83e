using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Picks the source language of a browser page from its signals, strongest first: a manual
/// choice, the declared page language, the script of the page text, of the title and of an earlier
/// OCR read, a language hint in the URL, then the browser's locale. Unknown when none speaks.
/// </summary>
public static class MacPageLanguageRouter
{
    private const string DetModel = "ppocrv5_mobile_det";
    private const string RecModel = "ppocrv5_mobile_rec";

    public static MacPageLanguageRoute Route(string? forcedLang, string? htmlLang, string? browserLocale,
        string? title, string? url, string? surroundingText, string? ocrText)
    {
        if (Normalize(forcedLang) is { } forced) return Make(forced, "manual_override");
        if (Normalize(htmlLang) is { } declared) return Make(declared, "html_lang");
        if (DocTexts.DetectLang(surroundingText ?? string.Empty) is { } dom) return Make(dom, "surrounding_dom_script");
        if (DocTexts.DetectLang(title ?? string.Empty) is { } fromTitle) return Make(fromTitle, "title_script");
        if (DocTexts.DetectLang(ocrText ?? string.Empty) is { } fromOcr) return Make(fromOcr, "previous_ocr_script");
        if (UrlHint(url) is { } hinted) return Make(hinted, "url_hint");
        if (Normalize(browserLocale) is { } locale) return Make(locale, "browser_locale");
        return new MacPageLanguageRoute("unknown", "unknown", DetModel, RecModel, "unknown");
    }

    /// <summary>"en-US" → "en", "zh_TW" → "zh"; null for blank, "auto" or a language the app does not read.</summary>
    private static string? Normalize(string? lang)
    {
        if (string.IsNullOrWhiteSpace(lang)) return null;
        var code = lang.Trim().Split('-', '_')[0].ToLowerInvariant();
        return code is "th" or "en" or "ja" or "zh" or "ko" ? code : null;
    }

    private static string? UrlHint(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var host = uri.Host.ToLowerInvariant();
        if (host.EndsWith(".jp", StringComparison.Ordinal)) return "ja";
        if (host.EndsWith(".kr", StringComparison.Ordinal)) return "ko";
        if (host.EndsWith(".cn", StringComparison.Ordinal) || host.EndsWith(".tw", StringComparison.Ordinal)) return "zh";
        if (host.EndsWith(".th", StringComparison.Ordinal)) return "th";
        var first = uri.AbsolutePath.Trim('/').Split('/')[0];
        return Normalize(first.Length is 2 or 5 ? first : null);
    }

    private static MacPageLanguageRoute Make(string lang, string reason) => new(lang, lang switch
    {
        "th" => "Thai",
        "ja" => "Japanese",
        "zh" => "Han",
        "ko" => "Hangul",
        _ => "Latin",
    }, DetModel, RecModel, reason);
}
