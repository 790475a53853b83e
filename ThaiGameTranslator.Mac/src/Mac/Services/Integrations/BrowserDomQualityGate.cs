namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Decides whether a full-page DOM extract is worth translating as text: enough characters, in
/// paragraphs rather than menu crumbs, covering a fair share of what the page shows. Pages the
/// probe calls articles or chapters pass with less text.
/// </summary>
public static class BrowserDomQualityGate
{
    public sealed record Verdict(bool Accept, string Reason);

    public static Verdict Evaluate(int totalChars, int blockCount, int avgBlockChars, int visibleTextChars,
        string? pageKind, bool extractOk)
    {
        if (!extractOk) return new Verdict(false, "extract_failed");
        var prose = pageKind is "article" or "novel" or "chapter" or "reader";
        if (blockCount == 0 || totalChars < (prose ? 80 : 200)) return new Verdict(false, "too_little_text");
        if (avgBlockChars < (prose ? 12 : 25)) return new Verdict(false, "fragmented_blocks");
        // A page whose visible text is mostly elsewhere (images, canvas, iframes) reads poorly as DOM.
        if (visibleTextChars > 0 && totalChars * 5 < visibleTextChars) return new Verdict(false, "low_coverage");
        return new Verdict(true, prose ? "prose_page" : "ok");
    }
}
