/*
 * Keeps the server's translation-memory packs current on this device. SyncIfNeededAsync reads the
 * server manifest and picks every pack whose version differs from the one PacksStateService
 * recorded. For each such pack it downloads the zip, turns it into rows with ReadRows, and
 * bulk-imports them into memory. It records the new version only after that import succeeds. Packs
 * are handled one after another, so one pack's failure is counted and logged while the remaining
 * packs still run.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Translate.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>What one pack sync did.</summary>
public sealed record PackSyncResult(bool Skipped, bool Cancelled, int PacksImported, int RowsImported, int Failed, string? Error);

/// <summary>The version of each translation-memory pack already imported (a small JSON file).</summary>
public sealed class PacksStateService(string path)
{
    /// <summary>
    /// Loaded lazily from the file on first use by Versions(), then kept in memory and rewritten
    /// whole on each MarkInstalled.
    /// </summary>
    private Dictionary<string, string>? _versions;

    /// <summary>
    /// A pack never installed yields null, which never equals a manifest version, so it counts as
    /// due.
    /// </summary>
    public string? InstalledVersion(string packId) => Versions().GetValueOrDefault(packId);

    public void MarkInstalled(string packId, string version)
    {
        Versions()[packId] = version;
        // Creates the parent folder of the state file first, so the first write succeeds on a
        // fresh install.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(_versions));
    }

    private Dictionary<string, string> Versions()
    {
        if (_versions != null) return _versions;
        // Unreadable JSON is swallowed and a JSON null literal deserializes to null; both fall
        // through to an empty dictionary below, so every pack looks uninstalled.
        try { _versions = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : null; }
        catch (JsonException) { }
        return _versions ??= new Dictionary<string, string>(StringComparer.Ordinal);
    }
}

/// <summary>
/// Imports the server's translation-memory packs whose version changed. A pack is a zip holding
/// manifest.json (<see cref="PackInnerManifest"/>) and its payload: JSON lines of rows
/// ({"style_id","source_text","translated_text","source_type"}), gzipped when the encoding ends in ".gz".
/// Archive and payload are checked against their SHA-256 before anything is imported.
/// </summary>
public sealed class PackSyncService(ThaiTranslatorApiClient api, ITranslationMemoryService memory,
    PacksStateService state, LicenseService license, AppLogger? logger)
{
    /// <summary>
    /// Returns Skipped only when the manifest was read and nothing was due. A manifest failure
    /// returns an error with zero counts, and cancellation returns Cancelled with the counts
    /// reached so far.
    /// </summary>
    public async Task<PackSyncResult> SyncIfNeededAsync(IProgress<string>? progress, CancellationToken ct = default)
    {
        PacksManifest manifest;
        try { manifest = await api.GetPacksManifestAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return new(false, true, 0, 0, 0, null); }
        catch (Exception ex) { return new(false, false, 0, 0, 0, "manifest: " + ex.Message); }

        // Packs in the saved state but absent from the manifest are simply left untouched.
        var due = manifest.Packs.Where(p => state.InstalledVersion(p.PackId) != p.Version).ToList();
        if (due.Count == 0) return new(true, false, 0, 0, 0, null);
        // Only the first eight characters of the device id are logged; Math.Min keeps the slice
        // valid for shorter ids.
        logger?.Info($"[packs] {due.Count} pack(s) to import for device {license.DeviceId[..Math.Min(8, license.DeviceId.Length)]}…");
        int packs = 0, rows = 0, failed = 0;
        string? error = null;
        foreach (PackEntry pack in due)
        {
            // Cancellation is checked between packs; packs already imported stay marked installed
            // and are counted in the result.
            if (ct.IsCancellationRequested) return new(false, true, packs, rows, failed, error);
            progress?.Report($"กำลังอัปเดตคลังคำแปล {pack.PackId}…");
            try
            {
                byte[] archive = await api.FetchRawBytesAsync(pack.Url, ct).ConfigureAwait(false);
                // ReadRows builds the full list before BulkImport, so a checksum failure or a
                // malformed JSON line throws before any row of this pack reaches memory.
                rows += memory.BulkImport(ReadRows(archive, pack));
                // Marked only after the import, so a failed pack keeps its old version and is
                // tried again on the next sync.
                state.MarkInstalled(pack.PackId, pack.Version);
                packs++;
            }
            catch (OperationCanceledException) { return new(false, true, packs, rows, failed, error); }
            catch (Exception ex)
            {
                failed++;
                // Holds only the most recent failure; earlier messages survive only in the log.
                error = $"{pack.PackId}: {ex.Message}";
                logger?.Warn("[packs] " + error);
            }
        }
        return new(false, false, packs, rows, failed, error);
    }

    /// <summary>
    /// Throws InvalidDataException on a checksum mismatch, a missing manifest.json or a missing
    /// payload entry; the caller counts the exception as one failed pack.
    /// </summary>
    private static List<PackImportRow> ReadRows(byte[] archive, PackEntry pack)
    {
        string expected = pack.EffectiveArchiveSha256;
        // When the manifest gives no archive hash, the length test skips the check.
        if (expected.Length > 0 && !Sha256Is(archive, expected)) throw new InvalidDataException("archive checksum mismatch");
        using var zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read);
        PackInnerManifest inner = Read<PackInnerManifest>(zip, "manifest.json")
            ?? throw new InvalidDataException("pack has no manifest.json");
        using var payload = new MemoryStream();
        // The payload is copied out whole so its hash can be taken over the stored bytes, before
        // any gzip decompression.
        using (Stream entry = (zip.GetEntry(inner.PayloadFilename) ?? throw new InvalidDataException("payload missing")).Open())
            entry.CopyTo(payload);
        if (inner.Sha256.Length > 0 && !Sha256Is(payload.ToArray(), inner.Sha256)) throw new InvalidDataException("payload checksum mismatch");
        // Rewinds after the copy; otherwise the reader would start at the end and yield no rows.
        payload.Position = 0;
        // For example, an encoding of "jsonl.gz" is decompressed, while "jsonl" is read as plain
        // text.
        Stream text = inner.Encoding.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
            ? new GZipStream(payload, CompressionMode.Decompress) : payload;
        var rows = new List<PackImportRow>();
        using var reader = new StreamReader(text);
        // Blank lines and lines that deserialize to JSON null are skipped. Missing fields become
        // empty strings, and a missing source type becomes "Pack".
        while (reader.ReadLine() is { } line)
            if (line.Length > 0 && JsonSerializer.Deserialize<PackRow>(line) is { } r)
                rows.Add(new PackImportRow(r.StyleId ?? "", r.SourceText ?? "", r.TranslatedText ?? "", r.SourceType ?? "Pack"));
        return rows;
    }

    private static T? Read<T>(ZipArchive zip, string name)
    {
        // A missing entry yields default, which is null for the manifest type, so the caller
        // throws.
        if (zip.GetEntry(name) is not { } entry) return default;
        using Stream s = entry.Open();
        return JsonSerializer.Deserialize<T>(s);
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, so the case-insensitive compare also accepts a
    /// lowercase hash from the manifest.
    /// </summary>
    private static bool Sha256Is(byte[] data, string hex) =>
        string.Equals(Convert.ToHexString(SHA256.HashData(data)), hex, StringComparison.OrdinalIgnoreCase);

    private sealed record PackRow(
        [property: JsonPropertyName("style_id")] string? StyleId,
        [property: JsonPropertyName("source_text")] string? SourceText,
        [property: JsonPropertyName("translated_text")] string? TranslatedText,
        [property: JsonPropertyName("source_type")] string? SourceType);
}
