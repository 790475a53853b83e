
namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>
/// Majority vote over repeated name reads.
/// </summary>
/// <remarks>
/// <para>One read of a name plate can be confidently wrong. Reading the same
/// plate a few times under different capture settings and keeping only a
/// consensus gives a steadier roster: <see cref="MinVotes"/> matching reads
/// are enough to decide.</para>
/// <para>Cast is pure so the policy that decides what a player sees is
/// unit-testable without an engine and without the desktop.</para>
/// </remarks>
public static class ScreenReaderNameVote
{
    /// <summary>Matching reads needed to roster a name.</summary>
    public const int MinVotes = 2;

    /// <summary>Similarity at which candidates count as the same name.</summary>
    public const double MergeSimilarity = 0.7;

    /// <summary>Maximum edit distance for reads to count as the same name.</summary>
    public const int MaxMergeEdits = 2;

    /// <summary>
    /// Pixels per ballot capture.
    /// </summary>
    /// <remarks>
    /// A ballot whose scaled capture would exceed this is read at its own
    /// scale instead.
    /// </remarks>
    public const long MaxBallotPixels = 1600000L;

    /// <summary>Frames the vote reads per probe: one per ballot variant.</summary>
    public static int Frames => Variants.Count;

    /// <summary>
    /// Whether two reads name the same character.
    /// </summary>
    /// <remarks>
    /// Exact match after normalisation, or a small edit distance together with
    /// a high similarity.
    /// </remarks>
    public static bool SameName(string? a, string? b)
    {
        string left = ScreenReaderDuplicateGuard.NormalizeForCompare(a);
        string right = ScreenReaderDuplicateGuard.NormalizeForCompare(b);
        // A name that is empty after normalisation never matches, not even another empty name.
        if (left.Length == 0 || right.Length == 0)
        {
            return false;
        }

        if (left == right)
        {
            return true;
        }

        // Both tests must pass. Two edits within a 3-letter name still fail the similarity check,
        // so short names are not merged too readily.
        return OcrTextSimilarityFilter.LevenshteinDistance(left, right) <= MaxMergeEdits
            && ScreenReaderDuplicateGuard.Similarity(a, b) >= MergeSimilarity;
    }

    /// <summary>
    /// The ballots to read, cut to what a seed allows.
    /// </summary>
    /// <remarks>
    /// With a seed name already known, only the first <see cref="MinVotes"/>
    /// variants are read.
    /// </remarks>
    public static System.Collections.Generic.IReadOnlyList<BallotVariant> VariantsFor(string? seedName)
        => string.IsNullOrWhiteSpace(seedName) ? Variants : Variants.Take(MinVotes).ToList();

    /// <summary>
    /// The scale a ballot may actually use for this picture.
    /// </summary>
    /// <remarks>
    /// The variant's scale when the scaled capture stays within
    /// <see cref="MaxBallotPixels"/>, otherwise 1.
    /// </remarks>
    public static double EffectiveScale(BallotVariant v, int width, int height)
    {
        // Without a usable size the variant's scale is kept unchecked.
        if (width <= 0 || height <= 0)
        {
            return v.Scale;
        }

        // The products are taken as long so large captures cannot overflow. For example, 1000x900
        // at scale 2 gives 2000*1800 = 3,600,000 pixels, which is over the 1,600,000 cap, so the
        // ballot is read at scale 1.
        return (long)Math.Round(width * v.Scale) * (long)Math.Round(height * v.Scale) <= MaxBallotPixels
            ? v.Scale
            : 1.0;
    }

    /// <summary>
    /// Counts ballots and decides.
    /// </summary>
    /// <param name="candidates">
    /// One entry per ballot cast. Empty and unusable entries are dropped here, so
    /// a caller can pass whatever a failed read gave it.
    /// </param>
    public static Result Cast(IEnumerable<string?> candidates)
    {
        // Ballots counts every entry passed in, including failed reads, while votes come only from
        // the usable entries.
        List<string?> all = candidates != null ? candidates.ToList() : new List<string?>();
        List<string> usable = all
            .Select(ScreenReaderSpeakerName.Normalize)
            .Where(n => n.Length > 0)
            .ToList();

        if (usable.Count == 0)
        {
            return new Result(Winner: null, Votes: 0, Ballots: all.Count, Reason: "no_name_seen");
        }

        // Group by sameness, not equality, or every misspelling becomes a
        // candidate of its own and no name ever reaches two votes.
        var groups = new List<List<string>>();
        foreach (string n in usable)
        {
            // A read joins the first group whose first member it matches. Grouping is therefore
            // order-dependent and not transitive: a read close to a later member but not to the
            // first starts a new group.
            List<string>? group = groups.FirstOrDefault(g => SameName(g[0], n));
            if (group == null)
            {
                groups.Add(new List<string> { n });
            }
            else
            {
                group.Add(n);
            }
        }

        // On a tie in group size, the group formed earliest wins, because OrderByDescending is a
        // stable sort.
        List<string> best = groups.OrderByDescending(g => g.Count).First();
        // With the three variants, one good read plus two failed reads gives "single_sighting",
        // and three different names give "split".
        if (best.Count < MinVotes)
        {
            return new Result(
                Winner: null,
                Votes: best.Count,
                Ballots: all.Count,
                Reason: groups.Count > 1 ? "split" : "single_sighting");
        }

        // Prefer the most common reading of the winning group, then the
        // longest one.
        string winner = best.GroupBy(x => x, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key.Length)
            .First().Key;

        // Votes is the size of the whole group, so near-spellings count toward the winner even
        // when it is written as its most common exact form.
        return new Result(winner, best.Count, all.Count, "majority");
    }

    /// <summary>
    /// The capture settings of each ballot, in reading order.
    /// </summary>
    /// <remarks>
    /// The first ballot is the plate as read; the others read it padded, once
    /// doubled in grey and once at its own scale in colour.
    /// </remarks>
    public static IReadOnlyList<BallotVariant> Variants { get; } = new[]
    {
        new BallotVariant(Id: "as_read", Scale: 1.0, Grayscale: false, Pad: 0.0),
        new BallotVariant(Id: "gray_pad", Scale: 2.0, Grayscale: true, Pad: 0.04),
        new BallotVariant(Id: "colour_pad", Scale: 1.0, Grayscale: false, Pad: 0.04),
    };

    /// <summary>
    /// The decision and the audit trail it came from.
    /// </summary>
    /// <param name="Winner">The agreed name, or <c>null</c> when fewer than <see cref="MinVotes"/> ballots agreed.</param>
    /// <param name="Votes">Ballots that agreed on the winner.</param>
    /// <param name="Ballots">Ballots requested, whatever they returned.</param>
    /// <param name="Reason">Why this decision, for the log.</param>
    public sealed record Result(string? Winner, int Votes, int Ballots, string Reason)
    {
        /// <summary>Whether a name may be rostered.</summary>
        public bool Decided => Winner != null;
    }

    /// <summary>
    /// How one ballot capture is prepared, held as data.
    /// </summary>
    /// <param name="Id">Logged with each ballot's reading, so a split vote is inspectable.</param>
    /// <param name="Scale">Capture scale relative to the first ballot's window.</param>
    /// <param name="Grayscale">Whether the capture is converted to greyscale.</param>
    /// <param name="Pad">Extra margin around the plate, as a fraction.</param>
    public sealed record BallotVariant(string Id, double Scale, bool Grayscale, double Pad);
}
