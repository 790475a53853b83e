/*
 * LockedTermMatcher works on the StyleProfile's LockedTerms, split by their Match value: "exact"
 * entries are compared against the whole normalized text, while "term" entries are searched for or
 * replaced inside it. Every comparison ignores case ordinally. ApplyTermReplacements sends each
 * term through ReplaceCaseInsensitive, which reports whether anything changed, so the matched list
 * holds only terms that actually occurred.
 */
using System.Text;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Detects and replaces locked terms in text.
/// </summary>
public sealed class LockedTermMatcher
{
    /// <summary>
    /// Check if text must be protected as exact match in style profile.
    /// </summary>
    public bool TryMatchExact(string normalizedSource, StyleProfile style, out LockedTerm? match)
    {
        match = null;
        if (string.IsNullOrEmpty(normalizedSource) || style == null)
            return false;

        foreach (var term in style.LockedTerms)
        {
            // The first "exact" entry whose Source equals the entire text wins, and any later
            // duplicate Source is ignored.
            if (string.Equals(term.Match, "exact", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(term.Source) &&
                string.Equals(term.Source, normalizedSource, StringComparison.OrdinalIgnoreCase))
            {
                match = term;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Apply locked term replacements in source text (case-insensitive).
    /// Returns text with locked terms replaced by their target values.
    /// </summary>
    public string ApplyTermReplacements(string source, StyleProfile style, out IReadOnlyList<LockedTerm> matched)
    {
        var matchedList = new List<LockedTerm>();

        // A null source comes back as an empty string and an empty source comes back unchanged,
        // each with an empty matched list.
        if (style == null || string.IsNullOrEmpty(source))
        {
            matched = matchedList;
            return source ?? string.Empty;
        }

        string result = source;
        foreach (var term in style.LockedTerms)
        {
            // Each term is searched in the output of earlier replacements, so profile order
            // matters: a Target inserted earlier can itself be matched by a later term's Source.
            if (string.Equals(term.Match, "term", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(term.Source))
            {
                // A null Target becomes an empty replacement, so occurrences of that Source are
                // deleted.
                string replaced = ReplaceCaseInsensitive(result, term.Source, term.Target ?? string.Empty, out bool didReplace);
                if (didReplace)
                {
                    result = replaced;
                    matchedList.Add(term);
                }
            }
        }

        matched = matchedList;
        return result;
    }

    /// <summary>
    /// Find Source substrings already present in the text that correspond to a term glossary match.
    /// </summary>
    public IReadOnlyList<LockedTerm> FindMatchingTerms(string source, StyleProfile style)
    {
        var matched = new List<LockedTerm>();
        if (style == null || string.IsNullOrEmpty(source))
            return matched;

        foreach (var term in style.LockedTerms)
        {
            if (string.Equals(term.Match, "term", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(term.Source) &&
                source.IndexOf(term.Source, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                matched.Add(term);
            }
        }
        return matched;
    }

    private static string ReplaceCaseInsensitive(string input, string search, string replacement, out bool didReplace)
    {
        didReplace = false;
        if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(search))
            return input;

        var result = new StringBuilder(input.Length);
        int pos = 0;
        while (pos < input.Length)
        {
            // The search resumes after each replaced occurrence, so matches never overlap and
            // inserted text is never rescanned: replacing "aa" with "a" in "aaaa" yields "aa", not
            // "a".
            int idx = input.IndexOf(search, pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                result.Append(input, pos, input.Length - pos);
                break;
            }
            result.Append(input, pos, idx - pos);
            result.Append(replacement);
            pos = idx + search.Length;
            didReplace = true;
        }
        return result.ToString();
    }
}
