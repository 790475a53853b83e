/*
 * Walks the registered text sources from lowest to highest priority and returns the first
 * non-empty result list, or the shared Empty result if no source yields text. A source is skipped
 * when it is unavailable, when CanProvide is false, or when it throws anything other than
 * cancellation; cancellation is rethrown to the caller. The returned result records which source
 * won and whether any of its results claimed direct replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.App.TextSources;

/// <summary>
/// Routes text-extraction jobs through the registered text sources.
/// </summary>
public sealed class TextSourceRouter
{
    private readonly IReadOnlyList<ITextSource> _sources;
    private readonly AppLogger? _logger;

    public TextSourceRouter(IEnumerable<ITextSource> sources, AppLogger? logger = null)
    {
        // Sorted once here; LINQ OrderBy is stable, so sources with equal Priority keep their
        // registration order. A null sequence throws.
        _sources = sources?.OrderBy(s => s.Priority).ToList()
            ?? throw new ArgumentNullException(nameof(sources));
        _logger = logger;
    }

    public IReadOnlyList<ITextSource> Sources => _sources;

    public async Task<TextSourceRouteResult> RouteAsync(
        TextSourceContext context,
        CancellationToken ct)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));

        foreach (var source in _sources)
        {
            // Checked before each source, so a cancel between sources stops the walk before later
            // sources are consulted.
            ct.ThrowIfCancellationRequested();

            if (!source.IsAvailable || !source.CanProvide(context))
                continue;

            IReadOnlyList<TextSourceResult> results;
            try
            {
                results = await source
                    .ProvideAsync(context, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Caller asked us to stop — must propagate so the
                // orchestrator can unwind cleanly.
                throw;
            }
            catch (Exception ex)
            {
                // A misbehaving source MUST NOT prevent lower-priority
                // sources from getting their turn. Log + fall through.
                _logger?.Warn(
                    $"TextSourceRouter: {source.Type} threw {ex.GetType().Name}: {ex.Message} — falling through");
                continue;
            }

            // A null or empty list falls through to the next source, just like a thrown exception.
            if (results is null || results.Count == 0)
                continue;

            // One flagged item is enough. For example, three results with one marked
            // CanReplaceDirectly give ReplacedDirectly=true for the whole route.
            var selectedDirectReplacer = results.Any(r => r.CanReplaceDirectly);
            if (selectedDirectReplacer)
            {
                _logger?.Info(
                    $"TextSourceRouter: {source.Type} claimed CanReplaceDirectly — stopping fall-through");
                return new TextSourceRouteResult(
                    selectedSource: source.Type,
                    results: results,
                    replacedDirectly: true);
            }

            return new TextSourceRouteResult(
                selectedSource: source.Type,
                results: results,
                replacedDirectly: false);
        }

        return TextSourceRouteResult.Empty;
    }
}

public sealed class TextSourceRouteResult
{
    public TextSourceType? SelectedSource { get; }
    public IReadOnlyList<TextSourceResult> Results { get; }
    public bool ReplacedDirectly { get; }

    public TextSourceRouteResult(
        TextSourceType selectedSource,
        IReadOnlyList<TextSourceResult> results,
        bool replacedDirectly)
    {
        SelectedSource = selectedSource;
        // Null results are turned into an empty array, so Results is never null.
        Results = results ?? Array.Empty<TextSourceResult>();
        ReplacedDirectly = replacedDirectly;
    }

    private TextSourceRouteResult()
    {
        SelectedSource = null;
        Results = Array.Empty<TextSourceResult>();
        ReplacedDirectly = false;
    }

    /// <summary>
    /// Only the private constructor leaves SelectedSource null. A public-constructed result with
    /// zero results still counts as non-empty.
    /// </summary>
    public bool IsEmpty => SelectedSource is null;

    public static TextSourceRouteResult Empty { get; } = new TextSourceRouteResult();
}
