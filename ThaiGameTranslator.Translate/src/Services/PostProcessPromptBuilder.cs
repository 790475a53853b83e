/*
 * Builds the system and user messages for the Stage-2 polish call from one PostProcessRequest.
 * Build and BuildStricter produce the same user message and differ only in a retry preamble at the
 * top of the system message. The system message is assembled in a fixed order: optional retry
 * lines, fixed editor rules, one style fragment chosen from the first block, glossary lines, the
 * JSON output schema, then optional preserve rules. The user message lists every block with
 * labelled fields, so the model sees the same block IDs that the schema asks it to echo back.
 */
using System.Text;
using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Encapsulates the post-process LLM prompt assembly so it is testable
/// without spinning up the full TranslateService. Produces (system, user) pair
/// suitable for both Anthropic's Messages API and OpenAI-compatible /chat/completions.
/// </summary>
public static class PostProcessPromptBuilder
{
    /// <summary>
    /// Build the (system, user) prompt for a request.
    /// </summary>
    public static PostProcessPrompt Build(PostProcessRequest request)
    {
        // The user message depends only on the blocks, so a first attempt and a retry send
        // identical block content.
        return new PostProcessPrompt(
            SystemMessage: BuildSystemMessage(request, stricter: false),
            UserMessage: BuildUserMessage(request));
    }

    /// <summary>Stricter system message — used on retry when first response failed schema validation.</summary>
    public static PostProcessPrompt BuildStricter(PostProcessRequest request)
    {
        // Only the system message changes here, gaining the RETRY lines before everything else.
        return new PostProcessPrompt(
            SystemMessage: BuildSystemMessage(request, stricter: true),
            UserMessage: BuildUserMessage(request));
    }

    private static string BuildSystemMessage(PostProcessRequest request, bool stricter)
    {
        var sb = new StringBuilder();

        // The retry preamble goes first so it is the opening text of the system message on the
        // second attempt.
        if (stricter)
        {
            sb.AppendLine("RETRY: Your previous response could not be parsed.");
            sb.AppendLine("Return ONLY a single JSON object. No prose. No markdown. No code fences.");
            sb.AppendLine("Match every block_id exactly. Output Thai text only.");
            sb.AppendLine();
        }

        sb.AppendLine("You are a professional Thai localization editor.");
        sb.AppendLine("You receive source text and draft Thai translation.");
        sb.AppendLine("Improve only the Thai translation.");
        sb.AppendLine("Preserve meaning.");
        sb.AppendLine("Preserve placeholders, tags, variables, line breaks, block IDs, and formatting.");
        sb.AppendLine("Do not add explanations.");
        sb.AppendLine("Return valid JSON only.");

        // Style-mode fragment — first-block style is the dominant one for the batch.
        var styleMode = request.Blocks.Count > 0 ? request.Blocks[0].StyleMode : "general";
        sb.AppendLine();
        // Lowercasing makes the style match case-insensitive, so "Wuxia" and "WUXIA" both pick the
        // wuxia fragment.
        AppendStyleFragment(sb, styleMode.ToLowerInvariant());

        // An empty glossary adds no heading at all, not even the blank separator line.
        if (request.Glossary.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Glossary (use these EXACT Thai targets when the source appears):");
            foreach (var g in request.Glossary)
            {
                // Entries with a null or empty side are skipped; for example Source "Sect" and
                // Target "สำนัก" becomes the line "  Sect = สำนัก".
                if (!string.IsNullOrEmpty(g.Source) && !string.IsNullOrEmpty(g.Target))
                    sb.Append("  ").Append(g.Source).Append(" = ").AppendLine(g.Target);
            }
        }

        // The schema is written out literally so the reply can be checked against the block_id and
        // polished_thai_text fields it names.
        sb.AppendLine();
        sb.AppendLine("Output JSON schema (return EXACTLY this shape):");
        sb.AppendLine("{");
        sb.AppendLine("  \"blocks\": [");
        sb.AppendLine("    { \"block_id\": \"...\", \"polished_thai_text\": \"...\" }");
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        sb.AppendLine("Every block_id from input must appear EXACTLY ONCE in the output.");
        sb.AppendLine("polished_thai_text is Thai only. No English fallback. No markdown.");

        // These two flags only add instructions; the draft text itself is passed through unchanged
        // in the user message.
        if (request.PreservePlaceholders)
            sb.AppendLine("Preserve any {placeholders}, <tags>, %variables%, ${...}.");
        if (request.PreserveLineBreaks)
            sb.AppendLine("Preserve newlines exactly as in draft_thai_text.");

        return sb.ToString();
    }

    /// <summary>
    /// Only three style names have their own fragment; every other value, including
    /// "historical_neutral", "thai_period" or "general", gets the general fragment.
    /// </summary>
    private static void AppendStyleFragment(StringBuilder sb, string style)
    {
        switch (style)
        {
            case "wuxia":
                sb.AppendLine("Style: wuxia");
                sb.AppendLine("- Make Thai sound like martial world / cultivation fiction.");
                sb.AppendLine("- Use sharp, elegant, weighty wording.");
                sb.AppendLine("- Enforce glossary strictly (e.g. Sect=สำนัก, Qi=ลมปราณ, FanLou=ฟ่านโหลว).");
                sb.AppendLine("- Keep dialogue natural — don't over-archaize speech.");
                break;
            case "historical":
                sb.AppendLine("Style: historical");
                sb.AppendLine("- Make Thai elegant and period-flavored.");
                sb.AppendLine("- Avoid modern slang.");
                sb.AppendLine("- Do not make every sentence overly archaic.");
                break;
            case "comedy":
                sb.AppendLine("Style: comedy");
                sb.AppendLine("- Make Thai funny and natural where appropriate.");
                sb.AppendLine("- Preserve the original joke/intent.");
                sb.AppendLine("- Improve comedic rhythm without inventing unrelated content.");
                sb.AppendLine("- Avoid excessive profanity unless source clearly requires it.");
                break;
            // The default branch also covers a request with no blocks, where the style falls back
            // to "general".
            default:
                sb.AppendLine("Style: general");
                sb.AppendLine("- Make Thai natural, clean, polite.");
                sb.AppendLine("- No profanity.");
                sb.AppendLine("- Do not over-stylize.");
                break;
        }
    }

    /// <summary>
    /// Blocks are written in request order, each opened by a "--- Block id ---" marker line.
    /// </summary>
    private static string BuildUserMessage(PostProcessRequest request)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Polish the Thai translation of the following blocks.");
        sb.AppendLine("Keep block_id exactly. Edit only the Thai. Output the JSON object only.");
        sb.AppendLine();

        foreach (var b in request.Blocks)
        {
            sb.Append("--- Block ").Append(b.BlockId).AppendLine(" ---");
            // Optional context lines are left out when empty, so a block with no context has only
            // its marker, source and draft lines.
            if (!string.IsNullOrEmpty(b.ContentType))
                sb.Append("[content_type]: ").AppendLine(b.ContentType);
            if (!string.IsNullOrEmpty(b.PageUrl))
                sb.Append("[page_url]: ").AppendLine(b.PageUrl);
            if (!string.IsNullOrEmpty(b.ContextBefore))
                sb.Append("[before]: ").AppendLine(b.ContextBefore);
            // Source and draft are always written, even when empty, so each block has both labels.
            sb.Append("[source]: ").AppendLine(b.SourceText);
            sb.Append("[draft_thai]: ").AppendLine(b.DraftThaiText);
            if (!string.IsNullOrEmpty(b.ContextAfter))
                sb.Append("[after]: ").AppendLine(b.ContextAfter);
            // The blank line separates blocks so one block's draft is not read as part of the next
            // marker.
            sb.AppendLine();
        }

        return sb.ToString();
    }
}

/// <summary>Plain pair-record for the (system, user) prompt.</summary>
public sealed record PostProcessPrompt(
    string SystemMessage,
    string UserMessage);
