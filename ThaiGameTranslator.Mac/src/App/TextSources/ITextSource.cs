using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.App.TextSources;

/// <summary>
/// Abstraction over a text-extraction / injection backend.
///
/// **Routing contract** (see <see cref="TextSourceRouter"/>):
///   - The router iterates sources in ascending <see cref="Priority"/> order.
///   - A source is asked for text only when <see cref="IsAvailable"/> and
///     <see cref="CanProvide"/> both return true.
///   - The first source that returns a non-empty result list is selected
///     for this frame; a source that throws or returns nothing lets the
///     next-priority source have its turn.
///   - Once a source has been selected, every result it returns is
///     trusted. There is no « best guess across sources » scoring.
/// </summary>
public interface ITextSource
{
    /// <summary>
    /// Identifies the backend in logs / diagnostics.
    /// </summary>
    TextSourceType Type { get; }

    /// <summary>
    /// Routing order; lower values are consulted first.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Whether this source's runtime dependencies are currently
    /// satisfied. Called from the routing hot path on every frame.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Whether this source has a reasonable chance of producing text
    /// for the given frame. Cheap pre-filter before full extraction,
    /// callable from the routing hot path.
    /// </summary>
    bool CanProvide(TextSourceContext context);

    /// <summary>
    /// Produce zero or more text candidates for the frame.
    /// </summary>
    Task<IReadOnlyList<TextSourceResult>> ProvideAsync(
        TextSourceContext context,
        CancellationToken ct);
}
