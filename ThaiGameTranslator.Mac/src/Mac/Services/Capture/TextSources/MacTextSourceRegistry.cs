/*
 * Keeps a priority-sorted list of text sources, allowing one per Type, behind a lock, and seeds it
 * with two default sources at construction. Each registration swaps in a new list, so a list
 * already returned by Sources never changes.
 */
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Services.Capture.TextSources;

/// <summary>
/// Mac 端 TextSource 註冊表。
/// 預設註冊 WholeGamePatchSource + SpeechTextSource。
/// </summary>
public sealed class MacTextSourceRegistry : ITextSourceRegistry
{
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    private IReadOnlyList<ITextSource> _sources = Array.Empty<ITextSource>();

    public MacTextSourceRegistry(Action<string>? log = null)
    {
        _log = log;

        Register(new WholeGamePatchSource());
        Register(new SpeechTextSource());
    }

    public IReadOnlyList<ITextSource> Sources
    {
        get
        {
            lock (_gate)
                return _sources;
        }
    }

    public void Register(ITextSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        string typesText;
        lock (_gate)
        {
            // Filtering out the same Type before appending makes registering replace an existing
            // source of that Type. OrderBy is stable, so sources with equal Priority keep the
            // order they were added in.
            _sources = _sources
                .Where(s => s.Type != source.Type)
                .Append(source)
                .OrderBy(s => s.Priority)
                .ToList();
            // The text is built inside the lock so it matches the list this call produced. The log
            // call then runs after the lock is released.
            typesText = string.Join(",",
                _sources.Select(s => $"{s.Type}({s.Priority})"));
        }
        _log?.Invoke($"[mac-capture] TextSourceRegistry: registered {source.Type} ({source.GetType().Name}) sources=[{typesText}]");
    }
}
