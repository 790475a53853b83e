using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Greedy longest-match scanner that resolves token windows against an
/// <see cref="IGlossaryProvider"/>. Pure function — no state, no
/// allocation beyond the result list.
/// </summary>
public static class GlossaryMatcher
{
    /// <summary>Default max token-window length when callers don't supply one.</summary>
    /// <remarks>
    /// Raising it costs O(N × L) per match where L = windowSize.
    /// </remarks>
    public const int DefaultMaxWindow = 8;

    /// <summary>
    /// Scan <paramref name="tokens"/> for substrings present in
    /// <paramref name="provider"/>. On overlap, higher
    /// <see cref="GlossaryEntry.Priority"/> wins (lower int = higher
    /// priority); ties broken by longer match. Returns matches sorted
    /// ascending by token position.
    /// </summary>
    /// <param name="tokens">Tokens produced by a tokenizer for <paramref name="sourceText"/>.</param>
    /// <param name="sourceText">Original JP text (used to compute the
    /// substring window that <see cref="IGlossaryProvider.Find"/> looks
    /// up).</param>
    /// <param name="provider">Glossary to consult. May be empty or null
    /// — both return an empty result without invoking provider lookups.</param>
    /// <param name="maxWindow">Maximum tokens to span in a single
    /// candidate. Smaller windows are still considered: the greedy loop
    /// favours the longest match for each anchor token.</param>
    public static IReadOnlyList<GlossaryMatch> Match(
        IReadOnlyList<AnalyzedToken> tokens,
        string sourceText,
        IGlossaryProvider provider,
        int maxWindow = DefaultMaxWindow)
    {
        // Null or empty token lists return the shared empty array, so callers must not mutate or
        // cast the result expecting a List.
        if (tokens is null || tokens.Count == 0)
        {
            return System.Array.Empty<GlossaryMatch>();
        }

        if (provider is null)
        {
            return System.Array.Empty<GlossaryMatch>();
        }

        if (provider.Count == 0)
        {
            // Short-circuit: no point walking tokens if the glossary is empty.
            return System.Array.Empty<GlossaryMatch>();
        }

        if (sourceText is null)
        {
            return System.Array.Empty<GlossaryMatch>();
        }

        // A zero or negative window is clamped to 1 so every token is still tried on its own
        // rather than yielding nothing.
        if (maxWindow < 1)
        {
            maxWindow = 1;
        }

        // Pass 1: collect every candidate window. Bounded by
        // tokens.Count * maxWindow and cut short on prefix-miss.
        var candidates = new List<Candidate>(tokens.Count);
        for (var start = 0; start < tokens.Count; start++)
        {
            for (var len = 1; len <= maxWindow && start + len <= tokens.Count; len++)
            {
                var charStart = tokens[start].Start;
                var charEnd = tokens[start + len - 1].End;
                // Stop extending this anchor once the span leaves the source text or goes
                // zero-width; longer windows from the same start would only be worse.
                if (charStart < 0 || charEnd > sourceText.Length || charEnd <= charStart)
                {
                    break;
                }

                var sub = sourceText.Substring(charStart, charEnd - charStart);
                // If no glossary surface starts with this span, no longer span from the same
                // anchor can match either, so the inner loop ends early.
                if (!provider.HasPrefix(sub))
                {
                    break;
                }

                // Every exact hit is kept, not only the longest, so a shorter but higher-priority
                // entry can still beat a longer one in pass 3.
                var entry = provider.Find(sub);
                if (entry is not null)
                {
                    candidates.Add(new Candidate(start, start + len, charStart, charEnd, entry));
                }
            }
        }

        if (candidates.Count == 0)
        {
            return System.Array.Empty<GlossaryMatch>();
        }

        // Pass 2: rank by (priority asc, length desc, start asc) so the
        // pass-3 accepted set is built high-priority-first.
        candidates.Sort((a, b) =>
        {
            // Lower Priority values sort first, so priority 1 entries claim their tokens before
            // any priority 2 entry is looked at.
            var p = a.Entry.Priority.CompareTo(b.Entry.Priority);
            if (p != 0)
            {
                return p;
            }

            var lenA = a.TokenEnd - a.TokenStart;
            var lenB = b.TokenEnd - b.TokenStart;
            // Arguments are reversed here on purpose so longer spans sort first among equal
            // priorities.
            var l = lenB.CompareTo(lenA);
            if (l != 0)
            {
                return l;
            }

            return a.TokenStart.CompareTo(b.TokenStart);
        });

        // Pass 3: greedy accept. Track accepted ranges; drop any
        // subsequent candidate that overlaps an accepted range.
        var accepted = new List<Candidate>(candidates.Count);
        foreach (var c in candidates)
        {
            var overlaps = false;
            foreach (var a in accepted)
            {
                // Half-open overlap test: touching ranges such as [0,2) and [2,3) do not overlap
                // and are both accepted.
                if (c.TokenStart < a.TokenEnd && c.TokenEnd > a.TokenStart)
                {
                    overlaps = true;
                    break;
                }
            }

            if (!overlaps)
            {
                accepted.Add(c);
            }
        }

        // Pass 4: re-sort by token start so caller-render order is
        // left-to-right regardless of priority sort.
        accepted.Sort((a, b) => a.TokenStart.CompareTo(b.TokenStart));

        // The list is built with the exact accepted count so no regrowth happens while the matches
        // are copied out.
        var result = new List<GlossaryMatch>(accepted.Count);
        foreach (var c in accepted)
        {
            result.Add(new GlossaryMatch(
                    Surface: c.Entry.Surface,
                    ForcedTranslation: c.Entry.ForcedTranslation,
                    Start: c.CharStart,
                    End: c.CharEnd,
                    Source: c.Entry.Source,
                    Confidence: ConfidenceForPriority(c.Entry.Priority)));
        }

        return result;
    }

    /// <summary>
    /// Map <see cref="GlossaryEntry.Priority"/> to a confidence score in
    /// [0,1]. Character entries are 1.0 (canonical), title 0.95,
    /// alias 0.85, organization 0.75, anything else 0.5.
    /// </summary>
    /// <param name="priority">GlossaryEntry.Priority value.</param>
    /// <returns>Confidence in [0,1].</returns>
    private static double ConfidenceForPriority(int priority) => priority switch
    {
        1 => 1.00, // character (rid/name)
        2 => 0.95, // title (role/aka)
        3 => 0.85, // alias (nickname/reading)
        4 => 0.75, // organization
        _ => 0.50, // provider / unknown
    };

    /// <summary>Internal candidate carrier — range + entry.</summary>
    /// <param name="TokenStart">Inclusive token index.</param>
    /// <param name="TokenEnd">Exclusive token index.</param>
    /// <param name="CharStart">Inclusive character offset.</param>
    /// <param name="CharEnd">Exclusive character offset.</param>
    /// <param name="Entry">Resolved glossary entry.</param>
    private readonly record struct Candidate(
        int TokenStart,
        int TokenEnd,
        int CharStart,
        int CharEnd,
        GlossaryEntry Entry);
}
