using System.Collections.Concurrent;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// The decided OCR source language per source key (browser tab + page, window, ...). Each Set
/// bumps the key's version; <see cref="Current"/> is the state set or touched last.
/// </summary>
public sealed class ActiveSourceLanguageStore(Action<string>? log = null)
{
    private readonly ConcurrentDictionary<string, ActiveSourceLanguageState> _byKey = new(StringComparer.Ordinal);

    public ActiveSourceLanguageState? Current { get; private set; }

    public ActiveSourceLanguageState? GetForSource(string sourceKey)
        => _byKey.TryGetValue(sourceKey, out var state) ? state : null;

    public ActiveSourceLanguageState Set(ActiveSourceLanguageState state)
    {
        var previous = GetForSource(state.SourceKey);
        var stored = state with { Version = (previous?.Version ?? 0) + 1, LastUsedAt = DateTimeOffset.UtcNow };
        _byKey[state.SourceKey] = stored;
        Current = stored;
        return stored;
    }

    /// <summary>Marks the key's state as used now; null when the key has none.</summary>
    public ActiveSourceLanguageState? Touch(string sourceKey)
    {
        if (GetForSource(sourceKey) is not { } state) return null;
        var touched = state with { LastUsedAt = DateTimeOffset.UtcNow };
        _byKey[sourceKey] = touched;
        Current = touched;
        return touched;
    }

    public void ClearForSource(string sourceKey, string reason)
    {
        if (!_byKey.TryRemove(sourceKey, out var removed)) return;
        if (Current?.SourceKey == sourceKey) Current = null;
        log?.Invoke($"[source-language] cleared sourceKey={sourceKey} reason={reason} lang={removed.EffectiveLang} ver={removed.Version}");
    }
}

/// <summary>Builds the keys that <see cref="ActiveSourceLanguageStore"/> files states under.</summary>
public static class OcrSourceKeyBuilder
{
    /// <summary>How long a browser tab's decided language is reused without a new decision.</summary>
    public static readonly TimeSpan BrowserTabTtl = TimeSpan.FromMinutes(10);

    /// <summary>Key for one page in one browser tab: scheme, query and fragment are ignored.</summary>
    public static string ForBrowserTab(string? windowHandle, int? tabId, string? url)
    {
        var tab = tabId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? windowHandle ?? "none";
        var page = Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri.Host.ToLowerInvariant() + uri.AbsolutePath.TrimEnd('/')
            : (url ?? string.Empty).Trim();
        return $"browser_tab:{tab}:{page}";
    }
}

/// <summary>Decides whether a source key's stored language can be reused for a request.</summary>
public static class OcrSourceLanguageDecider
{
    public enum DecisionKind
    {
        /// <summary>No language has been decided for this key (nor for another one).</summary>
        NoState,
        /// <summary>The last decision was for another source key.</summary>
        SourceChanged,
        /// <summary>The key's decision is older than the TTL.</summary>
        TtlExpired,
        CacheHit,
    }

    public static OcrSourceLanguageDecision EvaluateForRequest(
        ActiveSourceLanguageStore store, string sourceKey, TimeSpan ttl, DateTimeOffset? now)
    {
        var at = now ?? DateTimeOffset.UtcNow;
        var previousKey = store.Current?.SourceKey ?? string.Empty;
        var state = store.GetForSource(sourceKey);
        var kind = state is null
            ? (previousKey.Length > 0 && previousKey != sourceKey ? DecisionKind.SourceChanged : DecisionKind.NoState)
            : at - state.LastUsedAt > ttl ? DecisionKind.TtlExpired : DecisionKind.CacheHit;
        return new OcrSourceLanguageDecision(kind, sourceKey, previousKey, state!);
    }
}
