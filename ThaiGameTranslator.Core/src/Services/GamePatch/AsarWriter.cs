using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Minimal ASAR v1 packer. The whole archive is built in memory.
///
/// Format reference
/// ----------------
/// File layout (little-endian):
///   bytes [0..3]   = uint32 4
///   bytes [4..7]   = uint32 total = 8 + jsonLength + jsonPadding
///   bytes [8..11]  = uint32 total - 4 (the header pickle's payload size)
///   bytes [12..15] = uint32 json length
///   bytes [16..]   = json containing the file tree, zero-padded to 4 bytes
///   bytes [..]     = file blobs concatenated at their declared offsets
/// </summary>
public static class AsarWriter
{
    public sealed record FileToPack(string Path, byte[] Bytes);

    /// <summary>
    /// Packs the given files into an ASAR archive at outputPath, replacing any existing file there
    /// only after the new archive is fully written.
    /// </summary>
    public static void WriteToFile(
        IReadOnlyList<FileToPack> files,
        string outputPath)
    {
        if (files is null) throw new ArgumentNullException(nameof(files));
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new ArgumentException("output path required", nameof(outputPath));

        var buf = BuildBuffer(files);
        // Write to a temp sibling then atomically rename. This stops a
        // process crash mid-write from leaving a half-built app.asar.
        string tmp = outputPath + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(tmp, buf);
        File.Move(tmp, outputPath, overwrite: true);
    }

    public static byte[] BuildBuffer(IReadOnlyList<FileToPack> files)
    {
        if (files is null) throw new ArgumentNullException(nameof(files));

        // Ordinal comparison keeps names that differ only in case as separate entries, matching
        // case-sensitive archive paths.
        var tree = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Offsets are relative to the start of the blob area, not the file. Example: files of 10
        // and 20 bytes get offsets 0 and 10.
        long offset = 0;
        foreach (var f in files)
        {
            string p = NormalisePath(f.Path);
            // A null Bytes is treated as an empty file, so it still appears in the tree with size
            // 0 and takes no blob space.
            InsertIntoTree(tree, p, f.Bytes?.Length ?? 0, offset);
            offset += f.Bytes?.Length ?? 0;
        }

        var root = new Dictionary<string, object?> { ["files"] = tree };
        byte[] json = Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(root));
        // Pads the JSON to a multiple of 4. Example: 37 bytes of JSON gives (4 - 1) % 4 = 3 bytes
        // of padding; 40 bytes gives 0.
        int padding = (4 - (json.Length % 4)) % 4;
        // The second header field counts everything after the first 8 bytes up to the blobs. The
        // uint cast in the header assumes this fits in 32 bits.
        long total = 8L + json.Length + padding;

        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            bw.Write((uint)4);
            bw.Write((uint)total);
            bw.Write((uint)(total - 4));
            bw.Write((uint)json.Length);
            bw.Write(json);
            for (int i = 0; i < padding; i++) bw.Write((byte)0);
        }

        // Blobs must be written in the same order as the offsets were assigned above, or every
        // declared offset points at the wrong bytes.
        foreach (var f in files)
        {
            if (f.Bytes is { Length: > 0 })
                ms.Write(f.Bytes, 0, f.Bytes.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Leading and trailing slashes are trimmed so the first and last path parts are never empty.
    /// </summary>
    private static string NormalisePath(string p)
    {
        if (string.IsNullOrEmpty(p))
            throw new InvalidDataException("asar: empty path");
        // Backslashes are converted so the tree is split on '/' only.
        return p.Replace('\\', '/').Trim('/');
    }

    private static void InsertIntoTree(
        Dictionary<string, object?> tree,
        string path,
        int size,
        long offset)
    {
        // Every part but the last is a directory. The last part becomes the file entry, so a later
        // file with the same path replaces the earlier entry.
        string[] parts = path.Split('/');
        var node = tree;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            // An existing file entry at a directory name has no "files" key, so it is replaced by
            // a new directory rather than cast.
            if (!node.TryGetValue(parts[i], out var child) ||
                child is not Dictionary<string, object?> dir)
            {
                var nested = new Dictionary<string, object?>(StringComparer.Ordinal);
                node[parts[i]] = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["files"] = nested,
                };
                node = nested;
            }
            else
            {
                node = (Dictionary<string, object?>)dir["files"]!;
            }
        }
        node[parts[^1]] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["size"] = size,
            ["offset"] = offset.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }
}
