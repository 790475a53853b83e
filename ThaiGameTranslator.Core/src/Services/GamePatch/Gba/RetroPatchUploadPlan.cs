using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services.GamePatch.Gba;

/// <summary>
/// Upload preparation for a retro patch: patch file, platform, game, format and ROM hashes.
/// Pure data + detection.
/// </summary>
public sealed record RetroPatchUploadPlan(
    string PatchFilePath,
    string Platform,
    string Game,
    string Format,
    string? BaseRomSha256,
    string? PatchedRomSha256)
{
    /// <summary>
    /// Build a plan from a text-pack build output folder (the directory that contains
    /// gba-patch-manifest.json + the patch file). Returns null when nothing publishable is found.
    /// </summary>
    public static RetroPatchUploadPlan? FromGbaPackOutput(string outDir)
    {
        // Returns null rather than throwing when the folder is missing, so callers can treat that
        // as nothing to publish.
        if (string.IsNullOrWhiteSpace(outDir) || !Directory.Exists(outDir))
            return null;

        string? sourceRom = null, patchedRom = null, ips = null;
        string manifestPath = Path.Combine(outDir, "gba-patch-manifest.json");
        if (File.Exists(manifestPath))
        {
            try
            {
                // Only malformed JSON is caught. Read errors on the manifest still reach the
                // caller.
                using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
                sourceRom = GetString(doc.RootElement, "sourceRom");
                patchedRom = GetString(doc.RootElement, "patchedRom");
                ips = GetString(doc.RootElement, "ips");
            }
            catch (JsonException)
            {
                // fall through to file-based detection
            }
        }

        // A manifest patch path that is missing or points to no file falls back to the first *.ips
        // found in the folder.
        if (ips == null || !File.Exists(ips))
            ips = Directory.EnumerateFiles(outDir, "*.ips").FirstOrDefault();
        if (ips == null || !File.Exists(ips))
            return null;

        // The game name comes from the source ROM file name when the manifest gives one, otherwise
        // from the patch file name.
        string game = Path.GetFileNameWithoutExtension(sourceRom != null ? Path.GetFileName(sourceRom) : Path.GetFileName(ips));
        return new RetroPatchUploadPlan(
            ips,
            "gba",
            game,
            DetectFormat(ips),
            TrySha256(sourceRom),
            TrySha256(patchedRom));
    }

    /// <summary>ips / bps / ips32 by the patch file header. Defaults to "ips" when unknown.</summary>
    public static string DetectFormat(string patchPath)
    {
        // Five bytes are enough to cover the longest signature checked, IPS32.
        Span<byte> head = stackalloc byte[5];
        using (var fs = File.OpenRead(patchPath))
        {
            int read = fs.Read(head);
            // Files shorter than four bytes can't carry any signature and are reported as ips.
            if (read < 4)
                return "ips";
        }

        if (head[0] == (byte)'B' && head[1] == (byte)'P' && head[2] == (byte)'S' && head[3] == (byte)'1')
            return "bps";
        // With exactly four bytes read, head[4] stays zero from the stackalloc and can't match
        // '2'.
        if (head[0] == (byte)'I' && head[1] == (byte)'P' && head[2] == (byte)'S' && head[3] == (byte)'3' && head[4] == (byte)'2')
            return "ips32";
        return "ips";
    }

    private static string? GetString(JsonElement root, string prop)
        => root.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string? TrySha256(string? filePath)
    {
        if (filePath == null || !File.Exists(filePath))
            return null;
        try
        {
            using var fs = File.OpenRead(filePath);
            // The file is hashed as a stream, so large ROMs are not loaded whole into memory.
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch (IOException)
        {
            return null;
        }
    }
}
