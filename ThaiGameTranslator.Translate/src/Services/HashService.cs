using System.Security.Cryptography;
using System.Text;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Memory keys: SHA-256 of the cache-normalized text, so inputs differing only in whitespace or
/// invisible characters share one key.
/// </summary>
public sealed class HashService
{
    public string ComputeKey(string? text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(CacheKeyNormalizer.Normalize(text))));
}
