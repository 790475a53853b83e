namespace ThaiGameTranslator.Core.Services.GamePatch;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using global::ThaiGameTranslator.Core.Services.GamePatch.Models;

/// <summary>
/// Wraps a single .asar file for read access. Parses the header on construction
/// (single linear pass), then exposes O(1) lookup by path and byte-exact extraction
/// of any contained file.
///
/// Lifetime: holds an open <see cref="FileStream"/>. Always use with <c>using</c>.
/// Not thread-safe — build a separate inspector per worker thread.
///
/// ENDIANNESS NOTE: The ASAR on-disk format uses LITTLE-ENDIAN for its
/// pickle headers.
/// </summary>
public sealed class AsarInspector : IDisposable
{
    /// <summary>
    /// Absolute minimum size of a valid ASAR (size-header + flexible string-length + data-length
    /// = 4+4+4+4 = 16 bytes, before any JSON payload).
    /// </summary>
    public const int MinimumAsarSize = 16;

    private readonly FileStream _stream;
    private readonly Dictionary<string, AsarFileEntry> _filesByPath;
    private readonly long _contentStart;
    private readonly long _headerJsonSize;
    private bool _disposed;

    /// <summary>The path the inspector was constructed with (as passed).</summary>
    public string AsarPath { get; }

    /// <summary>
    /// Open the .asar and parse the header. Throws one of:
    /// <list type="bullet">
    ///   <item><description><see cref="AsarReadException"/> with Kind = file_not_found / not_a_file / wrong_extension / too_small / io_error</description></item>
    ///   <item><description><see cref="AsarReadException"/> with Kind = malformed_pickle / truncated_header / bad_header_json / implausible_json_size</description></item>
    /// </list>
    /// </summary>
    public AsarInspector(string asarPath)
    {
        AsarPath = asarPath ?? throw new ArgumentNullException(nameof(asarPath));
        // Path checks run before the file is opened, so a bad path fails with a specific Kind
        // rather than io_error.
        ValidateFile(asarPath);

        try
        {
            _stream = new FileStream(asarPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AsarReadException("io_error", "asar: cannot open file: " + ex.Message, asarPath, ex);
        }

        try
        {
            var (json, jsonSize, contentStart) = ReadHeader(_stream);
            _contentStart = contentStart;
            _headerJsonSize = jsonSize;
            _filesByPath = ParseHeader(json);
        }
        catch (AsarReadException) { _stream.Dispose(); throw; }
        catch (Exception ex)
        {
            _stream.Dispose();
            throw new AsarReadException("bad_header_json", "asar: header parse failed: " + ex.Message, asarPath, ex);
        }
    }

    /// <summary>
    /// Validate the path is an existing, non-empty .asar file.
    /// </summary>
    public static void ValidateFile(string asarPath)
    {
        if (string.IsNullOrEmpty(asarPath))
            throw new AsarReadException("file_not_found", "asar: path is empty");

        if (Directory.Exists(asarPath))
            throw new AsarReadException("not_a_file", "asar: path points to a directory, not a file", asarPath);

        if (!File.Exists(asarPath))
            throw new AsarReadException("file_not_found", "asar: file not found", asarPath);

        if (!asarPath.EndsWith(".asar", StringComparison.OrdinalIgnoreCase))
            throw new AsarReadException("wrong_extension", "asar: file does not have .asar extension", asarPath);

        long size;
        try
        {
            size = new FileInfo(asarPath).Length;
        }
        catch (Exception ex)
        {
            throw new AsarReadException("io_error", "asar: cannot stat file: " + ex.Message, asarPath, ex);
        }
        if (size < MinimumAsarSize)
            throw new AsarReadException("too_small", $"asar: file is {size} bytes (< {MinimumAsarSize} minimum)", asarPath);
    }

    /// <summary>All file entries indexed by normalised path, sorted by path.</summary>
    public IReadOnlyList<AsarFileEntry> ListFiles()
    {
        // Returns a fresh sorted copy on every call, so callers may modify it without affecting
        // the index.
        var all = new List<AsarFileEntry>(_filesByPath.Values);
        all.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
        return all;
    }

    /// <summary>True if a file with the given path exists in the archive.</summary>
    public bool HasFile(string path) => _filesByPath.ContainsKey(NormalisePath(path));

    /// <summary>
    /// Returns the byte-exact contents of the file at <paramref name="path"/>. Path is normalised
    /// (forward slashes, no leading slash).
    /// </summary>
    public byte[] ReadFile(string path)
    {
        string key = NormalisePath(path);
        if (!_filesByPath.TryGetValue(key, out var entry))
            throw new FileNotFoundException("asar: file not found: " + path);
        return ReadFile(entry);
    }

    /// <summary>Returns the byte-exact contents of the entry.</summary>
    public byte[] ReadFile(AsarFileEntry entry)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        if (entry.Size < 0) throw new InvalidDataException("asar: negative entry size");
        // Zero-length entries return before the offset checks, so they succeed whatever offset the
        // header gives them.
        if (entry.Size == 0) return Array.Empty<byte>();

        if (entry.Offset < 0) throw new InvalidDataException("asar: negative entry offset");
        // Checked first because new byte[Size] cannot hold more than Array.MaxLength elements.
        if (entry.Size > Array.MaxLength) throw new InvalidDataException("asar: entry size too large");

        // checked turns an offset sum past long.MaxValue into an OverflowException instead of a
        // wrapped negative position.
        long absOffset = checked(_contentStart + entry.Offset);
        // Written as a subtraction so the bounds test cannot itself overflow; absOffset + Size
        // could wrap for a large Size.
        if (absOffset > _stream.Length || entry.Size > _stream.Length - absOffset)
            throw new EndOfStreamException("asar: truncated file content");
        _stream.Seek(absOffset, SeekOrigin.Begin);

        byte[] buf = new byte[entry.Size];
        int total = 0;
        // Stream.Read may return fewer bytes than asked, so loop until the buffer is full; 0 means
        // EOF before the entry ended.
        while (total < buf.Length)
        {
            int got = _stream.Read(buf, total, buf.Length - total);
            if (got <= 0) throw new EndOfStreamException("asar: truncated file content");
            total += got;
        }
        return buf;
    }

    public void Dispose()
    {
        // Dispose is idempotent; a second call does nothing.
        if (_disposed) return;
        _disposed = true;
        try { _stream.Dispose(); } catch { /* best effort */ }
    }

    // ────────────────────────────────────────────────────────────────────
    // Header parsing
    // ────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Reads the 16-byte preamble + JSON header.
    /// Returns (json, jsonByteLength, contentStartOffset).
    /// </summary>
    /// <remarks>
    /// File layout:
    ///   bytes  0..3   = 4 (LE u32)
    ///   bytes  4..7   = N (LE u32 — total length of the rest of the JSON section,
    ///                      including the string-length prefix and padding)
    ///   bytes  8..11  = N - 4 (LE u32 — the header pickle's payload size: the string-length
    ///                      prefix, the JSON and its padding; 4 is accepted too)
    ///   bytes 12..15  = M (LE u32 — byte length of the JSON header string)
    ///   bytes 16..16+M-1 = the JSON header (M bytes, UTF-8)
    ///   bytes 8+N...  = file content blob (referenced by every entry's "offset")
    /// </remarks>
    private static (string Json, uint JsonSize, long ContentStart) ReadHeader(FileStream s)
    {
        Span<byte> head = stackalloc byte[16];
        // A single Read is trusted to fill all 16 bytes; a short read is reported as too_small.
        int filled = s.Read(head); // 16 bytes, fixed layout.
        if (filled < MinimumAsarSize)
            throw new AsarReadException("too_small", "asar: file too small for header", null);

        uint fmtVer = BitConverter.ToUInt32(head.Slice(0, 4));
        uint totalSize = BitConverter.ToUInt32(head.Slice(4, 4));
        uint sizeHeadLen = BitConverter.ToUInt32(head.Slice(8, 4));
        uint jsonLen = BitConverter.ToUInt32(head.Slice(12, 4));

        if (fmtVer != 4 || (sizeHeadLen != 4 && sizeHeadLen != totalSize - 4))
            throw new AsarReadException("malformed_pickle", "asar: malformed pickle size-of-size", null);

        // jsonLen is a fundamentally hostile input — check it before allocating.
        if (jsonLen == 0 || jsonLen > 64u * 1024u * 1024u)
            throw new AsarReadException("implausible_json_size", $"asar: implausible JSON header size {jsonLen}", null);

        // This allocation is bounded by the 64 MiB check above, so a corrupt length cannot request
        // gigabytes.
        byte[] json = new byte[jsonLen];
        int got = 0;
        while (got < json.Length)
        {
            int n = s.Read(json, got, json.Length - got);
            if (n <= 0) throw new AsarReadException("truncated_header", "asar: truncated JSON header", null);
            got += n;
        }

        // totalSize covers the rest of the JSON-section after the first 8 bytes
        // (the u32 header length, the JSON content and any padding). Use it
        // to locate the start of file content blob.
        long contentStart = 8L + totalSize;

        // Content starts 8 bytes past the start of the file plus N, which already counts padding.
        // For example, N = 1000 puts file data at byte 1008; offset 20 in an entry then reads from
        // byte 1028.
        string jsonStr = Encoding.UTF8.GetString(json);
        return (jsonStr, jsonLen, contentStart);
    }

    /// <summary>Walks the nested 'files' JSON and produces flat entries keyed by normalised path.</summary>
    private static Dictionary<string, AsarFileEntry> ParseHeader(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("files", out var filesEl))
            throw new InvalidDataException("asar: header missing 'files' object");

        // Ordinal comparison makes lookups case-sensitive, so "App.js" and "app.js" are different
        // entries.
        var result = new Dictionary<string, AsarFileEntry>(StringComparer.Ordinal);
        WalkDir(filesEl, string.Empty, result);
        return result;
    }

    private static void WalkDir(JsonElement filesEl, string prefix, Dictionary<string, AsarFileEntry> result)
    {
        // A non-object "files" value yields no entries instead of an error.
        if (filesEl.ValueKind != JsonValueKind.Object) return;

        foreach (var property in filesEl.EnumerateObject())
        {
            string name = property.Name;
            var entry = property.Value;
            // Keys are always joined with "/" and never start with one, which is the form
            // NormalisePath produces for lookups.
            string file = string.IsNullOrEmpty(prefix) ? name : prefix + "/" + name;

            // Only an object-valued "files" marks a directory; any other "files" value falls
            // through and is handled as a file entry.
            if (entry.TryGetProperty("files", out var nestedFiles)
                && nestedFiles.ValueKind == JsonValueKind.Object)
            {
                WalkDir(nestedFiles, file, result);
                continue;
            }

            // Symlinks and unpacked entries have no bytes in this archive, so they are left out of
            // the index; HasFile returns false for them.
            if (entry.TryGetProperty("link", out _)) continue;
            if (entry.TryGetProperty("unpacked", out _)) continue;

            // Entries missing size or offset are skipped silently rather than failing the whole
            // header.
            if (!entry.TryGetProperty("size", out var sizeEl) ||
                !entry.TryGetProperty("offset", out var offsetEl))
                continue;

            // GetInt64 throws if size is not an integer number; the constructor reports that as
            // bad_header_json.
            long size = sizeEl.GetInt64();
            long offset;
            // Offsets may be stored as strings or as numbers, and both forms are accepted.
            if (offsetEl.ValueKind == JsonValueKind.String)
            {
                if (!long.TryParse(offsetEl.GetString(), out offset))
                    throw new InvalidDataException("asar: bad offset for " + file);
            }
            else if (offsetEl.ValueKind == JsonValueKind.Number)
            {
                offset = offsetEl.GetInt64();
            }
            else throw new InvalidDataException("asar: offset for " + file + " is not a string or number");

            // If two entries produce the same path, the later one wins.
            result[file] = new AsarFileEntry(file, size, offset);
        }
    }

    private static string NormalisePath(string? p)
    {
        if (string.IsNullOrEmpty(p)) return string.Empty;
        // Example: "\\dir\\a.js/" becomes "dir/a.js". A null or empty path maps to "", which
        // matches no entry.
        return p.Replace('\\', '/').Trim('/');
    }
}
