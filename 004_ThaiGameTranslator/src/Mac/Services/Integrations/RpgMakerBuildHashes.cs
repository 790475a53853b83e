using System.Security.Cryptography;
using System.Text;
using ThaiGameTranslator.Core.Services.GamePatch;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Build identity of an RPG Maker MZ game for the patch quote: a content hash over data/*.json and
/// js/plugins.js (the files a patch rewrites), a hash of their relative paths and sizes, and a
/// fingerprint id joining both. A changed data file changes all three.
/// </summary>
public static class RpgMakerBuildHashes
{
    public sealed record BuildHashes(string GameFingerprintId, string AppAsarHash, string FileListHash);

    public static BuildHashes Compute(RpgMakerMzLayout layout)
    {
        var files = Directory.Exists(layout.DataDir)
            ? Directory.EnumerateFiles(layout.DataDir, "*.json").ToList()
            : new List<string>();
        if (File.Exists(layout.PluginsFile)) files.Add(layout.PluginsFile);
        var ordered = files
            .Select(f => (Path: f, Rel: Path.GetRelativePath(layout.GameRoot, f).Replace('\\', '/')))
            .OrderBy(f => f.Rel, StringComparer.Ordinal)
            .ToList();

        using var content = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var list = new StringBuilder();
        foreach (var (path, rel) in ordered)
        {
            var bytes = File.ReadAllBytes(path);
            content.AppendData(Encoding.UTF8.GetBytes(rel + "\n"));
            content.AppendData(bytes);
            list.Append(rel).Append('|').Append(bytes.Length).Append('\n');
        }
        var contentHash = Convert.ToHexString(content.GetHashAndReset()).ToLowerInvariant();
        var fileListHash = Hex(list.ToString());
        return new BuildHashes("rpgmz_" + Hex(contentHash + ":" + fileListHash)[..32], contentHash, fileListHash);
    }

    private static string Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
