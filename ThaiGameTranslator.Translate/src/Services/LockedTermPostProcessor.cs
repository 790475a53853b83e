using System.Text;
using ThaiGameTranslator.Core;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Post-processes AI translation results by enforcing locked term replacements.
/// Ensures brand names, character names, and key terms match the style profile.
/// </summary>
public sealed class LockedTermPostProcessor
{
    /// <summary>
    /// Enforce locked terms in AI translation output.
    /// Replaces known source terms with their target language equivalents.
    /// Applies first: runtime glossary terms (highest priority), then style profile terms.
    /// </summary>
    /// <param name="aiOutput">Thai text from AI translator</param>
    /// <param name="originalSource">Original Japanese/English text before translation</param>
    /// <param name="style">Style profile containing locked term definitions</param>
    /// <param name="glossary">Runtime style-glossary terms (from live analysis, highest priority)</param>
    /// <returns>Post-processed Thai text with locked terms enforced</returns>
    public string Enforce(
        string aiOutput,
        string originalSource,
        StyleProfile style,
        IReadOnlyList<LockedTerm> glossary)
    {
        // A null or empty output is returned unchanged, and the glossary is not touched.
        if (string.IsNullOrEmpty(aiOutput) || style == null)
            return aiOutput;

        string result = aiOutput;

        // 1. Runtime glossary (highest priority: live game-derived glossary overrides styleglossary)
        foreach (var term in glossary)
        {
            // Entries with an empty Target are skipped, so the glossary can never delete text.
            if (string.IsNullOrEmpty(term.Source) || string.IsNullOrEmpty(term.Target))
                continue;

            // Case-insensitive replacement
            result = ReplaceCaseInsensitive(result, term.Source, term.Target);
        }

        // 2. Style profile locked terms (medium priority)
        foreach (var term in style.LockedTerms)
        {
            // Only "term" entries are enforced on the output. "exact" entries apply to
            // whole-source matches and are ignored here.
            if (!string.Equals(term.Match, "term", StringComparison.OrdinalIgnoreCase))
                continue;
            // This pass runs after the glossary pass on its output. A glossary Target that
            // contains a style Source will therefore be rewritten again.
            if (string.IsNullOrEmpty(term.Source) || string.IsNullOrEmpty(term.Target))
                continue;

            result = ReplaceCaseInsensitive(result, term.Source, term.Target);
        }

        return result;
    }

    /// <summary>
    /// This duplicates the matcher's replace logic but does not report whether any replacement
    /// happened.
    /// </summary>
    private static string ReplaceCaseInsensitive(string input, string search, string replacement)
    {
        if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(search))
            return input;

        var result = new StringBuilder(input.Length);
        int pos = 0;

        while (pos < input.Length)
        {
            // The ordinal ignore-case search means case folds only for cased scripts. Thai output
            // with no cased letters needs an exact match.
            int idx = input.IndexOf(search, pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                result.Append(input, pos, input.Length - pos);
                break;
            }

            result.Append(input, pos, idx - pos);
            result.Append(replacement);
            pos = idx + search.Length;
        }

        return result.ToString();
    }
}
