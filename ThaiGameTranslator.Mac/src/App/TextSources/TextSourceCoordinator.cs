namespace ThaiGameTranslator.App.TextSources;

/// <summary>
/// Orchestrates one round of "ask all text sources, rank
/// candidates, decide what to translate next". The router asks the
/// registered sources, the ranker scores what they returned, and the
/// outcome is packaged as a <see cref="TextSourceCycleResult"/>.
/// </summary>
public sealed class TextSourceCoordinator
{
    private readonly TextSourceRouter _router;
    private readonly CandidateTextRanker _ranker;
    private readonly Action<string>? _logger;

    public TextSourceCoordinator(TextSourceRouter router,
                                 CandidateTextRanker ranker,
                                 Action<string>? logger = null)
    {
        _router = router ?? throw new ArgumentNullException(nameof(router));
        _ranker = ranker ?? throw new ArgumentNullException(nameof(ranker));
        _logger = logger;
    }

    /// <summary>
    /// Asks sources in priority order, collects every returned candidate,
    /// ranks them, and packages the result. <c>AutoPick</c> on the
    /// returned object is non-null only when the top candidate scored
    /// above the auto-select threshold AND is not in the veto list.
    /// </summary>
    public async Task<TextSourceCycleResult> RunOnceAsync(TextSourceContext context, CancellationToken ct)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        var route = await _router.RouteAsync(context, ct).ConfigureAwait(false);

        // A direct replacement short-circuits ranking: no Rank is set, so AutoPick stays null and
        // callers must check ReplacedDirectly first.
        if (route.ReplacedDirectly)
        {
            _logger?.Invoke($"TextSourceCoordinator: source={route.SelectedSource} replaced-directly (no translation needed)");
            return new TextSourceCycleResult
            {
                SelectedSource = route.SelectedSource,
                ReplacedDirectly = true,
            };
        }

        // Returns the shared Empty sentinel, which also drops SelectedSource, so IsEmpty is true
        // even if a source was chosen but gave nothing.
        if (route.IsEmpty || route.Results.Count == 0)
        {
            return TextSourceCycleResult.Empty;
        }

        // Rank records the auto-selected text in the ranker's repeat history, so calling it twice
        // on the same input damps the second result by 0.30.
        var ranked = _ranker.Rank(route.Results);
        if (ranked.AutoSelect && ranked.Best is not null)
        {
            _logger?.Invoke($"TextSourceCoordinator: source={route.SelectedSource} pick={ranked.Best.Source.SourceType} " +
                            $"score={ranked.Best.Score:F2} text=\"{Truncate(ranked.Best.NormalizedText, 60)}\"");
        }
        else if (ranked.Best is not null)
        {
            _logger?.Invoke($"TextSourceCoordinator: source={route.SelectedSource} bestScore={ranked.Best.Score:F2} " +
                            $"hasVeto={ranked.Best.HasVeto} below threshold (no auto-select)");
        }

        return new TextSourceCycleResult
        {
            SelectedSource = route.SelectedSource,
            ReplacedDirectly = false,
            Rank = ranked,
        };
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair at the cut can be split; for example 70 chars
    /// with max 60 yields 60 chars plus an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}

/// <summary>Outcome of <see cref="TextSourceCoordinator.RunOnceAsync"/>.</summary>
public sealed class TextSourceCycleResult
{
    /// <summary>Type of the source that won priority. <see langword="null"/> when no source returned anything.</summary>
    public TextSourceType? SelectedSource { get; init; }

    /// <summary>True when the selected source already replaced the screen output.</summary>
    public bool ReplacedDirectly { get; init; }

    /// <summary>Ranking outcome. Null when no candidates were collected.</summary>
    public RankResult? Rank { get; init; }

    /// <summary>Convenience: top-ranked candidate gated by AutoSelect.</summary>
    public RankedCandidate? AutoPick => Rank is { AutoSelect: true } r ? r.Best : null;

    /// <summary>True when nothing was produced and nothing was replaced.</summary>
    public bool IsEmpty => SelectedSource is null && !ReplacedDirectly && Rank is null;

    /// <summary>Sentinel for "no sources contributed text this cycle".</summary>
    public static TextSourceCycleResult Empty { get; } = new();
}
