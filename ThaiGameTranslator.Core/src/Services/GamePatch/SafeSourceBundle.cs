using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>Pure decision layer for the *safe source* pack flow (fetch html + html:en phrase source).
/// Distinct from the runtime kind:<c>html_translations</c>: these packs only *seed* the phrase
/// translation cache the in-game CefSharp engine reads — they never patch files or move content.
/// Everything here is a pure function so the download/apply/rollback flow is unit-testable.</summary>
public static class SafeSourceBundle
{
    /// <summary>Manifest + catalog kind value the server stamps on safe-source packs.</summary>
    public const string PackType = "safe_source_bundle";

    /// <summary>The pack manifest the contributor binary writes at the root of a safe-source pack.</summary>
    public const string ManifestName = "safe-source-manifest.json";

    /// <summary>
    /// Compared case-insensitively against the first path segment of each extracted file; the
    /// manifest at the root is the only file allowed outside these roots.
    /// </summary>
    private static readonly string[] AllowedRoots = { "translations", "fonts", "logos" };

    /// <summary>Substrings that mark extracted game content. A pack that contains any of these is NOT
    /// a safe source pack and must be refused (defence in depth — the CI sandbox scan enforces the
    /// same rule on the producing side).</summary>
    private static readonly string[] ForbiddenMarkers = { ".gml", ".meta.toml", "atlas" };

    /// <summary>Pick the safe-source pack out of a verified catalog's pack list. Pure so the install
    /// orchestration is testable without disk/network. Returns null when the list is not a safe-source
    /// kind or carries no pack id — the caller treats that as "not installed, nothing fetched".</summary>
    public static InstallCandidate? SelectFrom(string? bundlePackType, string? packId, string? version,
        string? sha256, long? sizeBytes)
    {
        // The catalog kind is compared without regard to case, but VerifyExtracted later requires
        // the manifest kind to match exactly.
        if (!string.Equals(bundlePackType, PackType, StringComparison.OrdinalIgnoreCase)) return null;
        if (string.IsNullOrWhiteSpace(packId)) return null;
        return new InstallCandidate(packId, version ?? "", sha256 ?? "", sizeBytes ?? 0);
    }

    /// <summary>Hex sha256 of a file using the BCL digest only.</summary>
    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>Verify a downloaded zip BEFORE it is extracted. Refuses a missing, empty, or
    /// tampered artifact instead of silently feeding a bad archive to the seeder.</summary>
    public static Verdict VerifyDownload(string zipPath, string? expectedSha256)
    {
        if (!File.Exists(zipPath)) return Verdict.Fail("ดาวน์โหลดไม่สำเร็จ: ไม่พบไฟล์แพ็ก");
        if (new FileInfo(zipPath).Length == 0) return Verdict.Fail("ไฟล์แพ็กว่างเปล่า — ดาวน์โหลดไม่สมบูรณ์");
        // With no expected hash, only existence and non-zero length are checked.
        if (string.IsNullOrWhiteSpace(expectedSha256)) return Verdict.Pass();
        var actual = Sha256File(zipPath);
        // The expected hash is trimmed and lower-cased to match the lower-case hex that Sha256File
        // produces.
        if (!string.Equals(actual, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            return Verdict.Fail("ไฟล์แพ็กไม่ตรงกับลายเซ็นของเซิร์ฟเวอร์ (sha256) — ยกเลิกการติดตั้งเพื่อความปลอดภัย");
        return Verdict.Pass();
    }

    /// <summary>Verify an extracted safe-source pack: manifest kind, containsGameContent must be
    /// false, the translation file must exist, allowed roots only, no forbidden markers.</summary>
    public static Verdict VerifyExtracted(string dir)
    {
        var manifestPath = Path.Combine(dir, ManifestName);
        if (!File.Exists(manifestPath)) return Verdict.Fail("แพ็กไม่ถูกต้อง: ไม่พบ safe-source-manifest.json");
        JsonElement root;
        try { root = JsonDocument.Parse(File.ReadAllText(manifestPath)).RootElement; }
        catch (JsonException) { return Verdict.Fail("แพ็กไม่ถูกต้อง: อ่าน manifest ไม่ได้"); }

        var kind = root.TryGetProperty("kind", out var k) ? k.GetString() : null;
        if (!string.Equals(kind, PackType, StringComparison.Ordinal))
            return Verdict.Fail($"แพ็กไม่ใช่ชนิด {PackType} (พบ: {kind ?? "ไม่ระบุ"})");

        // Only a literal JSON true refuses the pack; if the field is missing, false, or a string
        // "true", the pack is allowed through.
        if (root.TryGetProperty("containsGameContent", out var cgc) &&
            cgc.ValueKind == JsonValueKind.True)
            return Verdict.Fail("แพ็กนี้ประกาศว่ามีเนื้อหาของเกมอยู่ด้วย — ไม่ติดตั้ง");

        if (!File.Exists(Path.Combine(dir, "translations", "thai.json")))
            return Verdict.Fail("แพ็กไม่ครบ: ขาด translations/thai.json");

        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            // Separators are normalised to '/' so that both the root split and the marker matching
            // work the same on Windows paths.
            var rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
            // Only the root-level manifest is skipped; a copy of it inside a subfolder still has
            // to pass the root check.
            if (rel == ManifestName) continue;
            var first = rel.Split('/')[0];
            if (!AllowedRoots.Contains(first, StringComparer.OrdinalIgnoreCase))
                return Verdict.Fail($"แพ็กมีไฟล์นอกขอบเขตที่อนุญาต: {rel}");
            foreach (var marker in ForbiddenMarkers)
            {
                if (rel.Contains(marker, StringComparison.OrdinalIgnoreCase))
                    return Verdict.Fail($"พบไฟล์ของเกมในแพ็ก ({rel}) — ไม่ติดตั้งเพื่อเลี่ยงการกระจายเนื้อหาเกม");
            }
        }
        return Verdict.Pass();
    }

    /// <summary>Read the extracted manifest's translatedKeys count (0 when absent/unreadable) so a
    /// success screen can say how many phrases will now show in Thai.</summary>
    public static int ReadTranslatedKeys(string dir)
    {
        try
        {
            var root = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, ManifestName))).RootElement;
            // A value that is not a number, or does not fit in an int, reads as 0, the same as a
            // missing field.
            return root.TryGetProperty("translatedKeys", out var v) && v.TryGetInt32(out var n) ? n : 0;
        }
        catch { return 0; }
    }

    /// <param name="Ok">true = pass.</param>
    /// <param name="ReasonThai">Thai reason shown to the user on failure (empty on pass).</param>
    public sealed record Verdict(bool Ok, string ReasonThai)
    {
        public static Verdict Pass() => new(true, "");
        public static Verdict Fail(string reason) => new(false, reason);
    }

    /// <param name="PackId">Pack id to download (e.g. `RagnarokLabyrinthTH-ro-source`).</param>
    /// <param name="Version">Pack version; "" when the catalog omits it.</param>
    /// <param name="Sha256">Expected hex sha256 of the zip; "" when the catalog omits it (still verified
    /// for non-emptiness downstream).</param>
    /// <param name="SizeBytes">Expected compressed size in bytes; 0 when unknown.</param>
    public sealed record InstallCandidate(string PackId, string Version, string Sha256, long SizeBytes);
}
