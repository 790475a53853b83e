/*
 * Defines the contract that every text source implements: it reports its kind, a priority and
 * whether it is available, says whether it can serve a given context, and returns a list of
 * results for that context asynchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.App.TextSources;

public interface ITextSource
{
    TextSourceType Type { get; }

    int Priority { get; }

    bool IsAvailable { get; }

    bool CanProvide(TextSourceContext context);

    Task<IReadOnlyList<TextSourceResult>> ProvideAsync(TextSourceContext context, CancellationToken ct);
}

public enum TextSourceType
{
    WholeGamePatch = 0,
    Clipboard = 5,
    Hook = 10,
    UiAutomation = 20,
    AiOcrRegion = 30,
    Speech = 40
}
