using System.Text;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Builds the AI prompt with strict JSON output constraints.
/// Style profile, glossary, and placeholder rules are embedded in the system prompt so the AI
/// can use them as constraints rather than ad-hoc tweaks.
///
/// Modular language guidance: <see cref="BuildSystemPrompt(StyleProfile, IReadOnlyList{LockedTerm},
/// string, string)"/> emits a per-language hint block when the caller supplies a source
/// language code. The hints intentionally only ADD constraints; they don't restrict the
/// model's other behaviour.
/// </summary>
public sealed class AiPromptBuilder
{
    /// <summary>
    /// Overload without language information; the target language defaults to Thai.
    /// </summary>
    public string BuildSystemPrompt(StyleProfile? style, IReadOnlyList<LockedTerm> glossary) =>
        BuildSystemPrompt(style, glossary, sourceLang: null, targetLang: "th");

    /// <summary>
    /// The system prompt is always assembled in this order: header, ROLE, language guidance, STYLE,
    /// GLOSSARY, EXAMPLES, PLACEHOLDERS, DO NOT, OUTPUT FORMAT. A null style skips both STYLE and
    /// EXAMPLES, and an empty glossary skips GLOSSARY.
    /// </summary>
    public string BuildSystemPrompt(
        StyleProfile? style,
        IReadOnlyList<LockedTerm> glossary,
        string? sourceLang,
        string? targetLang)
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are a professional Thai game-localization translator.");
        // The label "(Thai)" is hard-coded, so a targetLang other than "th" produces a
        // contradictory header. A null targetLang appends nothing before it.
        sb.Append("Target language: ").Append(targetLang).Append(" (Thai). Source language: ");
        // A null or empty source language tells the model to auto-detect. Otherwise the code is
        // echoed as given, without the trimming and lowercasing applied in the guidance block.
        sb.AppendLine(string.IsNullOrEmpty(sourceLang) ? "auto-detect from text." : sourceLang + ".");
        sb.AppendLine("Translate INTO THAI ONLY. Never output English, Chinese, Japanese, Korean, "
                       + "or any other language as the result.");
        sb.AppendLine();

        // ROLE block — keep the model framed as a translator (rejects "commentary about translation").
        sb.AppendLine("ROLE:");
        sb.AppendLine("- Produce natural, fluent Thai that fits in-game UI and dialogue.");
        sb.AppendLine("- Do NOT translate word-by-word. Match the source's tone (casual / " +
                       "heroic / mystical / etc.).");
        sb.AppendLine("- Keep proper nouns and brand names unless the glossary says otherwise.");
        // This pairs with the "skipped" status in the output schema, so already-Thai or noise
        // input comes back as a status rather than as text.
        sb.AppendLine("- If the source is already Thai or pure noise, return status=\"skipped\".");
        sb.AppendLine();

        // Modular language guidance — chosen per source language.
        AppendLanguageGuidance(sb, sourceLang);

        // Both the STYLE block and the examples below depend on style, so the examples never
        // appear without the style header.
        if (style is not null)
        {
            sb.Append("STYLE: ").Append(style.Name).Append(" (").Append(style.Id).Append(")").AppendLine();
            if (!string.IsNullOrWhiteSpace(style.Description))
            {
                sb.Append("Description: ").AppendLine(style.Description);
            }
            if (!string.IsNullOrWhiteSpace(style.Tone))
            {
                sb.Append("Tone: ").AppendLine(style.Tone);
            }
            // A null or empty Rules list omits the "Rules:" heading entirely.
            if (style.Rules is { Count: > 0 })
            {
                sb.AppendLine("Rules:");
                foreach (var rule in style.Rules)
                {
                    sb.Append("- ").AppendLine(rule);
                }
            }
            sb.AppendLine();
        }

        // GLOSSARY block — established industry section so the model treats it as hard constraints.
        if (glossary.Count > 0)
        {
            // Each term is written as "source" → "target". Terms are emitted in list order and are
            // not de-duplicated, so a repeated source term appears twice with whatever targets it
            // carries.
            sb.AppendLine("GLOSSARY (use these EXACT Thai targets when the source term appears — " +
                           "case-insensitive match):");
            foreach (var t in glossary)
            {
                sb.Append("- \"").Append(t.Source).Append("\" → \"").Append(t.Target).AppendLine("\"");
            }
            sb.AppendLine();
        }

        // EXAMPLES block — few-shot for the chosen style.
        if (style?.Examples is { Count: > 0 })
        {
            sb.AppendLine("EXAMPLES:");
            foreach (var ex in style.Examples)
            {
                sb.Append("SOURCE: ").AppendLine(ex.Source);
                sb.Append("THAI:   ").AppendLine(ex.Target);
                sb.AppendLine();
            }
        }

        // PLACEHOLDERS — broad categories covered. Engine-specific markup is the most common
        // crash trigger when a model "helpfully" rewrites {0} → something Thai-shaped.
        sb.AppendLine("PLACEHOLDERS — preserve EXACTLY (same characters, same order, no edits inside):");
        // These literal samples teach the model the placeholder shapes. They mirror the categories
        // matched by PlaceholderRx in AiTranslationPostProcessor, which later checks that every
        // source placeholder survived.
        sb.AppendLine("  {PlayerName}, {0}, {0:N2}, %s, %d, %1$s, \\n, \\t, " +
                       "<color=#fff>, </color>, [item:123]");
        sb.AppendLine("Do NOT translate, rename, remove, reorder, or add placeholders.");
        sb.AppendLine();

        // DO NOT block — common hallucination boundaries.
        sb.AppendLine("DO NOT:");
        sb.AppendLine("- Add quotes, code fences, or markdown around the translation.");
        sb.AppendLine("- Add explanations, notes, or commentary.");
        sb.AppendLine("- Translate code, identifiers, file paths, URLs, JSON / XML fragments, " +
                       "or debug strings.");
        sb.AppendLine("- Hallucinate text that is not in the source.");
        sb.AppendLine();

        // OUTPUT FORMAT — strict JSON schema, so the parser can deserialize safely.
        sb.AppendLine("OUTPUT FORMAT (strict JSON object, no markdown, no extra keys):");
        sb.AppendLine("{");
        sb.AppendLine("  \"translated_text\": \"<thai translation with placeholders intact>\",");
        // The three status values are the only ones the prompt offers.
        sb.AppendLine("  \"status\": \"translated\" | \"skipped\" | \"error\",");
        // The model is asked to omit reason when status is translated, so a parser reading this
        // field must allow it to be absent.
        sb.AppendLine("  \"reason\": \"<short reason when status != translated, omit otherwise>\"");
        sb.AppendLine("}");

        return sb.ToString();
    }

    public string BuildUserPrompt(string sourceText) =>
        BuildUserPrompt(sourceText, sourceLang: null, styleId: null);

    /// <summary>
    /// Null or empty arguments fall back to "auto" and "general". A null sourceText becomes an
    /// empty SOURCE section instead of throwing.
    /// </summary>
    public string BuildUserPrompt(string sourceText, string? sourceLang, string? styleId)
    {
        var sb = new StringBuilder();
        // Example header: source_lang=ja  style=general, followed by a blank line and then
        // SOURCE:.
        sb.Append("source_lang=").Append(string.IsNullOrEmpty(sourceLang) ? "auto" : sourceLang);
        sb.Append("  style=").AppendLine(string.IsNullOrEmpty(styleId) ? "general" : styleId);
        sb.AppendLine();
        sb.AppendLine("SOURCE:");
        sb.Append(sourceText ?? string.Empty);
        return sb.ToString();
    }

    /// <summary>
    /// Append source-language-specific guidance to the system prompt. Keep the strings short
    /// and additive — never contradict the universal rules above.
    /// </summary>
    private static void AppendLanguageGuidance(StringBuilder sb, string? sourceLang)
    {
        // The code is trimmed and lowercased, so " EN " selects the English branch. Region forms
        // such as "zh-cn" do not match and fall through to the default branch.
        var norm = (sourceLang ?? string.Empty).Trim().ToLowerInvariant();
        sb.AppendLine("LANGUAGE-SPECIFIC GUIDANCE:");
        switch (norm)
        {
            case "en":
                sb.AppendLine("- Source is English. Use natural Thai sentence flow; do NOT " +
                              "preserve English word order.");
                sb.AppendLine("- Keep proper nouns and brand names unless the glossary lists them.");
                sb.AppendLine("- Convert idioms into idiomatic Thai equivalents.");
                break;
            case "zh":
                sb.AppendLine("- Source is Chinese. Avoid stiff transliteration; produce flowing " +
                              "Thai prose.");
                sb.AppendLine("- For wuxia / historical style, use Thai wuxia vocabulary " +
                              "(ปราณ, ยุทธจักร, อัสนี, จอมยุทธ์) where it fits the source register.");
                sb.AppendLine("- Transliterate or preserve Chinese names per the glossary; " +
                              "do not invent new readings.");
                break;
            case "ja":
                sb.AppendLine("- Source is Japanese. Convert honorific nuance into natural Thai " +
                              "politeness.");
                sb.AppendLine("- Drop -san / -sama / -chan / -kun unless they carry story-relevant meaning.");
                sb.AppendLine("- Preserve speaker tone (sober, casual, heroic, etc.) in the Thai output.");
                break;
            case "ko":
                sb.AppendLine("- Source is Korean. Korean often drops the subject — restore it " +
                              "naturally in Thai when needed for clarity.");
                sb.AppendLine("- Avoid Korean sentence-ending artifacts; produce native Thai cadence.");
                sb.AppendLine("- Convert Korean honorific levels (해요체 / 합니다체) into appropriate " +
                              "Thai politeness.");
                break;
            case "th":
                sb.AppendLine("- Source is already Thai. Return status=\"skipped\" with " +
                              "reason=\"already_thai\".");
                break;
            // "und" and a missing code share the unknown-language branch. That branch asks for the
            // reason "non_translatable", just as the "th" branch asks for "already_thai".
            case "und":
            case "":
                sb.AppendLine("- Source language is unknown. Detect from text.");
                sb.AppendLine("- If the source is non-language noise (numbers, symbols, OCR " +
                              "garbage), return status=\"skipped\" with reason=\"non_translatable\".");
                break;
            default:
                // Any unlisted code is echoed back in its normalized form, and only the general
                // rules apply.
                sb.Append("- Source language code is \"").Append(norm).AppendLine(
                    "\". Translate into natural Thai using the general rules above.");
                break;
        }
        sb.AppendLine();
    }
}
