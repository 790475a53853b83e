using System.Collections.Generic;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Words grouped by length, so a nearest-word search only visits words whose length can still fall
/// within its edit-distance threshold. Words come back shortest first, each length in the order
/// added.
/// </summary>
public sealed class LengthBucketWordIndex
{
    private readonly SortedDictionary<int, List<string>> _buckets = new();

    public void Add(string word)
    {
        if (string.IsNullOrEmpty(word)) return;
        if (!_buckets.TryGetValue(word.Length, out var bucket))
            _buckets[word.Length] = bucket = new List<string>();
        bucket.Add(word);
    }

    public IEnumerable<string> WordsInLengthRange(int minLength, int maxLength)
    {
        for (int len = minLength; len <= maxLength; len++)
        {
            if (!_buckets.TryGetValue(len, out var bucket)) continue;
            foreach (var w in bucket) yield return w;
        }
    }
}
