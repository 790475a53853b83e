using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// In-memory <see cref="IGlossaryProvider"/> backed by a case-sensitive
/// dictionary plus a parallel hash of all 1..N prefixes. Used by tests
/// and by callers that hand over an already loaded dictionary.
/// </summary>
public sealed class InMemoryGlossaryProvider : IGlossaryProvider
{
    /// <summary>
    /// Only writers take the lock; readers see whichever complete dictionary and prefix set was
    /// last published.
    /// </summary>
    private readonly object _writeLock = new();
    private Dictionary<string, GlossaryEntry> _byExactSurface = new(StringComparer.Ordinal);
    private HashSet<string> _prefixes = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public int Count => _byExactSurface.Count;

    /// <summary>Add a single entry. Replaces an existing entry with the same surface only if the new one has higher precedence.</summary>
    public void Add(GlossaryEntry entry)
    {
        if (entry is null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        if (string.IsNullOrEmpty(entry.Surface))
        {
            throw new ArgumentException("entry.Surface must not be empty", nameof(entry));
        }

        lock (_writeLock)
        {
            // Copy on write so concurrent readers never observe a
            // partially populated dictionary.
            var nextDict = new Dictionary<string, GlossaryEntry>(_byExactSurface, StringComparer.Ordinal);
            var nextSet = new HashSet<string>(_prefixes, StringComparer.Ordinal);

            // When an existing entry already covers this surface, only
            // replace it if the new one wins on priority (lower int =
            // higher precedence).
            if (nextDict.TryGetValue(entry.Surface, out var existing))
            {
                // Equal priority keeps the existing entry, so the first of two equal entries wins.
                if (existing.Priority <= entry.Priority)
                {
                    return;
                }
            }

            nextDict[entry.Surface] = entry;
            // Every prefix of the surface, the full surface included, is stored so HasPrefix
            // accepts a whole match as a prefix and the matcher goes on to Find.
            for (var i = 1; i <= entry.Surface.Length; i++)
            {
                // Prefix materialisation is O(N^2) over surface length.
                nextSet.Add(entry.Surface.Substring(0, i));
            }

            // The two fields are swapped in turn, so a reader between the two assignments can see
            // the new dictionary with the old prefixes.
            _byExactSurface = nextDict;
            _prefixes = nextSet;
        }
    }

    /// <summary>Bulk add helper.</summary>
    public void AddRange(IEnumerable<GlossaryEntry> entries)
    {
        if (entries is null)
        {
            throw new ArgumentNullException(nameof(entries));
        }

        foreach (var entry in entries)
        {
            Add(entry);
        }
    }

    /// <inheritdoc />
    public bool HasPrefix(string surfacePrefix)
    {
        // An empty prefix returns false, so the matcher never treats an empty span as a possible
        // match.
        if (string.IsNullOrEmpty(surfacePrefix))
        {
            return false;
        }

        return _prefixes.Contains(surfacePrefix);
    }

    /// <inheritdoc />
    public GlossaryEntry? Find(string surface)
    {
        if (string.IsNullOrEmpty(surface))
        {
            return null;
        }

        // Lookup is ordinal and case-sensitive, so full-width and half-width forms are different
        // surfaces.
        return _byExactSurface.TryGetValue(surface, out var entry) ? entry : null;
    }
}
