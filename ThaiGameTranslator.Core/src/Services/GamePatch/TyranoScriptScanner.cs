/*
 * Checks whether an asar archive holds TyranoScript content, fingerprints its file list, reads a
 * title from package.json, and turns each scenario .ks file into a ScannedScenarioFile. Every
 * method works only through the AsarInspector it is given and keeps no state. ScanScenarios reads
 * each scenario's bytes once and uses them for a hash, a parse and a decoded text length.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>Recognises a TyranoScript game inside app.asar and reads its scenario files.</summary>
public sealed class TyranoScriptScanner
{
    /// <summary>Scenario .ks files plus the tyrano/ engine folder.</summary>
    public bool LooksLikeTyranoScript(AsarInspector inspector)
    {
        // Paths are normalised once and kept in a list, so both checks below reuse the same list.
        var paths = inspector.ListFiles().Select(e => AsarPathNormalizer.Normalize(e.Path)).ToList();
        // Both conditions must hold: at least one scenario .ks file, and a path containing a
        // tyrano folder. Prepending "/" lets a top-level "tyrano/..." path match the same
        // "/tyrano/" test as a nested one.
        return paths.Any(AsarPathNormalizer.IsTyranoScenarioKs)
            && paths.Any(p => ("/" + p).Contains("/tyrano/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>SHA-256 of the sorted, de-duplicated file paths joined by "\n".</summary>
    public string ComputeFileListHash(AsarInspector inspector)
    {
        // Empty paths are dropped, duplicates are removed and the rest are sorted ordinally, so
        // entry order in the archive does not change the hash. For example, ["b","a","a"] joins to
        // "a\nb".
        var joined = string.Join("\n", inspector.ListFiles()
            .Select(e => AsarPathNormalizer.Normalize(e.Path))
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.Ordinal));
        // Lowercase hex of the 32-byte digest, 64 characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined))).ToLowerInvariant();
    }

    /// <summary>The "name" of package.json, or null when it has none.</summary>
    public string? DetectTitle(AsarInspector inspector)
    {
        // Without package.json there is no title. Malformed JSON is caught below and also gives
        // null, as does a "name" that is not a string.
        if (!inspector.HasFile("package.json")) return null;
        try
        {
            using var doc = JsonDocument.Parse(inspector.ReadFile("package.json"));
            return doc.RootElement.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String
                ? name.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    public IReadOnlyList<ScannedScenarioFile> ScanScenarios(AsarInspector inspector, KsScenarioParser.ParseOptions options)
    {
        var files = new List<ScannedScenarioFile>();
        // Entries are sorted case-insensitively by raw path, so the returned list has a stable
        // order.
        foreach (var entry in inspector.ListFiles()
                     .Where(e => AsarPathNormalizer.IsTyranoScenarioKs(e.Path))
                     .OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
        {
            var bytes = inspector.ReadFile(entry);
            var path = AsarPathNormalizer.Normalize(entry.Path);
            // Each record holds the normalised path, the lowercase SHA-256 of the raw bytes, the
            // parsed scenario, and the character count of the decoded text.
            files.Add(new ScannedScenarioFile(
                path,
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                KsScenarioParser.Parse(path, bytes, options),
                KiriKiriKagLineParser.Decode(bytes).Text.Length));
        }
        return files;
    }
}
