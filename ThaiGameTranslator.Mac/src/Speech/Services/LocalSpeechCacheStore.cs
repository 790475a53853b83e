using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ThaiGameTranslator.Speech.Models;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// On-disk store for server-cached Thai subtitles.
///
/// Layout:
/// <code>
/// &lt;root&gt;/&lt;cacheId&gt;/
///     manifest.json
///     subtitles.th.json
///     fingerprints.json   (optional)
///     metadata.json       (optional)
///     checksum.sha256
/// </code>
///
/// Installation is atomic: the package is unpacked into
/// <c>&lt;root&gt;/&lt;cacheId&gt;.staging-&lt;rand&gt;/</c>, the
/// subtitles are re-hashed and compared to <c>checksum</c>, and then the
/// staging directory is renamed to the final <c>&lt;root&gt;/&lt;cacheId&gt;</c>.
/// Renames are atomic on the same filesystem so a crash mid-install
/// cannot leave half-written caches that would mask a later download.
/// </summary>
public sealed class LocalSpeechCacheStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _root;

    public LocalSpeechCacheStore(string root)
    {
        _root = root;
        try { Directory.CreateDirectory(_root); }
        catch { /* will be retried on each write */ }
    }

    public string Root => _root;

    public string GetCacheDirectory(string cacheId)
        => Path.Combine(_root, SanitizeCacheId(cacheId));

    public bool IsLocallyAvailable(string cacheId)
    {
        var dir = GetCacheDirectory(cacheId);
        return File.Exists(Path.Combine(dir, "manifest.json"))
            && File.Exists(Path.Combine(dir, "subtitles.th.json"));
    }

    public SpeechCacheManifest? LoadManifest(string cacheId)
    {
        var path = Path.Combine(GetCacheDirectory(cacheId), "manifest.json");
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<SpeechCacheManifest>(File.ReadAllText(path), JsonOpts);
        }
        catch { return null; }
    }

    public IReadOnlyList<CachedSubtitleEntry> LoadSubtitles(string cacheId)
    {
        var path = Path.Combine(GetCacheDirectory(cacheId), "subtitles.th.json");
        if (!File.Exists(path)) return Array.Empty<CachedSubtitleEntry>();
        try
        {
            return JsonSerializer.Deserialize<List<CachedSubtitleEntry>>(File.ReadAllText(path), JsonOpts)
                   ?? new List<CachedSubtitleEntry>();
        }
        catch { return Array.Empty<CachedSubtitleEntry>(); }
    }

    /// <summary>
    /// Atomically install a freshly-downloaded cache package. The ZIP must
    /// contain at minimum <c>manifest.json</c> and <c>subtitles.th.json</c>.
    ///
    /// On success returns the parsed manifest. On any integrity failure
    /// the staging directory is removed and the exception is propagated
    /// — the existing cache (if any) is left untouched.
    /// </summary>
    public SpeechCacheManifest Install(string cacheId, ReadOnlySpan<byte> packageBytes)
    {
        // Sanitising the id here too means staging and final paths always stay directly under the
        // root.
        var safeId = SanitizeCacheId(cacheId);
        // The random suffix keeps concurrent installs of the same id from sharing a staging
        // directory, and ListInstalled skips names containing it.
        var staging = Path.Combine(_root, safeId + ".staging-" + Guid.NewGuid().ToString("N"));
        var final = Path.Combine(_root, safeId);

        Directory.CreateDirectory(staging);
        try
        {
            // Unpack the ZIP into the staging directory.
            using (var ms = new MemoryStream(packageBytes.ToArray()))
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                ExtractEntry(zip, "manifest.json", staging, required: true);
                ExtractEntry(zip, "subtitles.th.json", staging, required: true);
                ExtractEntry(zip, "fingerprints.json", staging, required: false);
                ExtractEntry(zip, "metadata.json", staging, required: false);
                // checksum.sha256 is only extracted; verification compares against the Checksum
                // value in the manifest.
                ExtractEntry(zip, "checksum.sha256", staging, required: false);
            }

            var manifestPath = Path.Combine(staging, "manifest.json");
            var subtitlesPath = Path.Combine(staging, "subtitles.th.json");
            var manifest = JsonSerializer.Deserialize<SpeechCacheManifest>(File.ReadAllText(manifestPath), JsonOpts)
                ?? throw new InvalidDataException("manifest.json could not be parsed");

            // Only the subtitles file is hashed; other entries are not covered by the checksum.
            var computedChecksum = Sha256Hex(File.ReadAllBytes(subtitlesPath));
            // Case-insensitive, so an upper-case hex checksum in the manifest still matches the
            // lower-case local hash.
            if (!string.Equals(computedChecksum, manifest.Checksum, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"subtitles checksum mismatch: expected {manifest.Checksum}, got {computedChecksum}");

            // Compared against the raw requested id, not the sanitised one, so an id that
            // sanitising would change never installs.
            if (!string.Equals(manifest.CacheId, cacheId, StringComparison.Ordinal))
                throw new InvalidDataException(
                    $"manifest.cache_id ({manifest.CacheId}) does not match requested cacheId ({cacheId})");

            // Atomic swap. If an older cache for the same id exists, remove
            // it first so the rename succeeds (rename won't overwrite a
            // non-empty directory on POSIX).
            if (Directory.Exists(final))
                Directory.Delete(final, recursive: true);
            // Between the delete and the move, no cache exists for this id; a failure there leaves
            // it missing, not half-written.
            Directory.Move(staging, final);

            return manifest;
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { }
            throw;
        }
    }

    public bool Delete(string cacheId)
    {
        var dir = GetCacheDirectory(cacheId);
        if (!Directory.Exists(dir)) return false;
        try
        {
            Directory.Delete(dir, recursive: true);
            return true;
        }
        catch { return false; }
    }

    public IReadOnlyList<string> ListInstalled()
    {
        try
        {
            // Returns directory names, which are sanitised ids and may differ from the ids callers
            // passed in.
            return Directory.EnumerateDirectories(_root)
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrEmpty(name) && !name!.Contains(".staging-"))
                .Select(name => name!)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    private static void ExtractEntry(ZipArchive zip, string entryName, string destDir, bool required)
    {
        var entry = zip.GetEntry(entryName);
        if (entry == null)
        {
            if (required)
                throw new InvalidDataException($"missing entry in package: {entryName}");
            return;
        }

        // entryName is always one of the fixed names above, so the path cannot leave destDir.
        var destPath = Path.Combine(destDir, entryName);
        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        using var src = entry.Open();
        using var dst = File.Create(destPath);
        src.CopyTo(dst);
    }

    /// <summary>
    /// Drops every character outside letters, digits, '_' and '-': "../a b" becomes "ab". Two ids
    /// differing only in dropped characters share one directory.
    /// </summary>
    private static string SanitizeCacheId(string cacheId)
    {
        // Defence against a cache_id that contains characters that escape the
        // root directory after Path.Combine.
        var safe = new System.Text.StringBuilder(cacheId.Length);
        foreach (var ch in cacheId)
        {
            if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-')
                safe.Append(ch);
        }
        var result = safe.ToString();
        // An id made only of dropped characters would otherwise resolve to the root itself.
        if (result.Length == 0)
            throw new ArgumentException("invalid cacheId", nameof(cacheId));
        return result;
    }

    private static string Sha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(bytes);
        var sb = new System.Text.StringBuilder(hash.Length * 2);
        // Lower-case hex, 64 characters for a 32-byte hash.
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
