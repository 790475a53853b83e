using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;

/// <summary>
/// Identifies one build of an RPG Maker MZ game for the patch backend: a hash of its data files'
/// contents, a hash of its file list (data/ and js/), and a fingerprint id from title and file list.
/// </summary>
public static class RpgMakerBuildHashes
{
    public sealed record BuildHashes(string GameFingerprintId, string AppAsarHash, string FileListHash);

    public static BuildHashes Compute(RpgMakerMzLayout layout)
    {
        var root = layout.GameRoot;
        string Rel(string p) => Path.GetRelativePath(root, p).Replace('\\', '/');
        var dataFiles = Directory.EnumerateFiles(layout.DataDir, "*.json", SearchOption.AllDirectories)
            .OrderBy(Rel, StringComparer.Ordinal).ToList();
        var listed = dataFiles.Concat(Directory.EnumerateFiles(layout.JsDir, "*", SearchOption.AllDirectories))
            .Select(Rel).Distinct(StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal);

        var content = new StringBuilder();
        foreach (var f in dataFiles)
            content.Append(Rel(f)).Append(':').Append(Sha256(File.ReadAllBytes(f))).Append('\n');
        var fileListHash = Sha256(Encoding.UTF8.GetBytes(string.Join("\n", listed)));
        var fingerprint = "rpgmz-" + Sha256(Encoding.UTF8.GetBytes(Title(layout) + "|" + fileListHash))[..16];
        return new BuildHashes(fingerprint, Sha256(Encoding.UTF8.GetBytes(content.ToString())), fileListHash);
    }

    /// <summary>gameTitle of data/System.json, or "" when unreadable.</summary>
    private static string Title(RpgMakerMzLayout layout)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(layout.DataDir, "System.json")));
            return doc.RootElement.TryGetProperty("gameTitle", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "";
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return string.Empty; }
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
