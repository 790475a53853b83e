/*
 * Scans a game folder's executables and DLLs by parsing their PE headers and import tables
 * directly, to learn whether any binary imports a GDI text-drawing function and, separately, a
 * glyph-outline function. ProbeGameFolder walks .exe files and then .dll files, passes each one to
 * TryReadImports, and stops at the first binary that imports a text-drawing function. Glyph
 * imports found along the way are only remembered. A file that fails to parse is counted as
 * unreadable and the scan goes on. Any exception during the folder walk gives an Unknown verdict
 * with zero counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ThaiGameTranslator.Core.Services.GamePatch;

public static class GdiTextOutImportProbe
{
    public enum Verdict
    {
        Unknown,
        HasTextOutImports,
        NoTextOutImports,
    }

    public sealed record Result(
        Verdict Verdict,
        int BinariesScanned,
        int BinariesUnreadable,
        string? MatchFile,
        string? MatchApi,
        bool GlyphRenderConfirmed = false,
        string? GlyphMatchApi = null);

    public static readonly IReadOnlyList<string> TextOutApiNames = new[]
    {
        "TextOutW", "TextOutA",
        "ExtTextOutW", "ExtTextOutA",
        "DrawTextW", "DrawTextA", "DrawTextExW", "DrawTextExA",
    };

    public static readonly IReadOnlyList<string> GlyphRenderApiNames = new[]
    {
        "GetGlyphOutlineW", "GetGlyphOutlineA",
    };

    /// <summary>
    /// binariesChecked is incremented before this comparison, so exactly 160 files are read and the
    /// loop breaks on the 161st.
    /// </summary>
    public const int MaxBinariesPerProbe = 160;

    /// <summary>
    /// BinariesScanned counts only files that parsed as PE, up to and including the matching one.
    /// GlyphRenderConfirmed is filled in only on the NoTextOutImports path; a text-drawing match
    /// returns false for it even if an earlier file imported a glyph function.
    /// </summary>
    public static Result ProbeGameFolder(string gameFolder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(gameFolder) || !Directory.Exists(gameFolder))
                return new Result(Verdict.Unknown, 0, 0, null, null);

            var unreadable = 0;
            var sawPe = 0;
            var binariesChecked = 0;
            string? firstGlyphApi = null;

            foreach (var binary in EnumerateBinaries(gameFolder))
            {
                if (++binariesChecked > MaxBinariesPerProbe)
                    break;

                bool ok;
                string? textOutMatch = null;
                string? glyphMatch = null;
                // Any parse failure or throw lands in the unreadable count instead of ending the
                // scan.
                try { ok = TryReadImports(binary, out textOutMatch, out glyphMatch); }
                catch { ok = false; }

                if (!ok) { unreadable++; continue; }
                sawPe++;

                if (textOutMatch is not null)
                    return new Result(Verdict.HasTextOutImports, sawPe, unreadable, binary, textOutMatch, false, null);

                if (glyphMatch is not null && firstGlyphApi is null)
                    firstGlyphApi = glyphMatch;
            }

            // Unknown means every file failed to parse, or none was found.
            if (sawPe == 0)
                return new Result(Verdict.Unknown, 0, unreadable, null, null);
            return new Result(
                Verdict.NoTextOutImports,
                sawPe,
                unreadable,
                null,
                null,
                GlyphRenderConfirmed: firstGlyphApi is not null,
                GlyphMatchApi: firstGlyphApi);
        }
        catch
        {
            return new Result(Verdict.Unknown, 0, 0, null, null);
        }
    }

    private static IEnumerable<string> EnumerateBinaries(string folder)
    {
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MaxRecursionDepth = 4,
        };

        // Executables are yielded before DLLs, so a match in an .exe is reported ahead of one in a
        // DLL.
        foreach (var exe in Directory.EnumerateFiles(folder, "*.exe", opts))
            yield return exe;
        foreach (var dll in Directory.EnumerateFiles(folder, "*.dll", opts))
            yield return dll;
    }

    public static bool TryReadTextOutImport(string filePath, out string? matchedApi)
    {
        return TryReadImports(filePath, out matchedApi, out _);
    }

    /// <summary>
    /// Returns false only for a non-PE file, malformed headers or an exception. True means the file
    /// parsed, even when it has no import directory. An out value stays null when nothing matched.
    /// </summary>
    public static bool TryReadImports(string filePath, out string? matchedApi, out string? glyphApi)
    {
        matchedApi = null;
        glyphApi = null;
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var r = new BinaryReader(fs);

            // The DOS header is 64 bytes and holds e_lfanew at 0x3C.
            if (fs.Length < 64) return false;

            if (r.ReadUInt16() != 0x5A4D) return false;

            fs.Position = 0x3C;
            var e_lfanew = r.ReadUInt32();
            // The +0x18 check keeps the 4-byte signature and the 20-byte file header inside the
            // file.
            if (e_lfanew == 0 || e_lfanew + 0x18 >= fs.Length) return false;

            fs.Position = e_lfanew;
            if (r.ReadUInt32() != 0x00004550) return false;

            // Skips Machine, reads NumberOfSections, skips the three 4-byte fields to reach
            // SizeOfOptionalHeader, then skips Characteristics to land on the optional header.
            fs.Position += 2;
            var numSections = r.ReadUInt16();
            fs.Position += 12;
            var optSize = r.ReadUInt16();
            fs.Position += 2;
            var optOffset = fs.Position;

            if (optSize < 0x60 || numSections == 0 || numSections > 96) return false;

            var magic = r.ReadUInt16();
            // 0x20B marks PE32+ and 0x10B marks PE32. Their data-directory fields sit 16 bytes
            // apart.
            var is64 = magic == 0x20B;
            if (!is64 && magic != 0x10B) return false;

            var importDirCountOffset = optOffset + (is64 ? 0x6C : 0x5C);
            var importDirOffset = optOffset + (is64 ? 0x70 : 0x60);

            fs.Position = importDirCountOffset;
            // The import directory is data-directory entry 1, so fewer than two entries means
            // there are no imports. That counts as readable with no match.
            if (r.ReadUInt32() < 2) return true;

            fs.Position = importDirOffset + 8;
            var importRva = r.ReadUInt32();
            var importSize = r.ReadUInt32();
            if (importRva == 0 || importSize == 0) return true;

            var sectionHdrBase = optOffset + optSize;
            var sections = new (uint virtStart, uint rawStart, uint rawSize, uint virtSize)[numSections];
            for (var i = 0; i < numSections; i++)
            {
                // Each section header is 40 bytes. From offset 8 it holds VirtualSize,
                // VirtualAddress, SizeOfRawData and PointerToRawData, read in that order.
                fs.Position = sectionHdrBase + i * 40L + 8;
                var virtSize = r.ReadUInt32();
                var virtAddr = r.ReadUInt32();
                var rawSize = r.ReadUInt32();
                var rawPtr = r.ReadUInt32();
                sections[i] = (virtAddr, rawPtr, rawSize, virtSize);
            }

            // Maps an RVA through the section whose span (the larger of raw and virtual size)
            // contains it. For example, with virtStart 0x1000 and rawStart 0x400, RVA 0x1234 maps
            // to 0x634. If no section contains the RVA, it is used as a file offset when it is
            // below the file length; otherwise the result is -1.
            long RvaToOffset(uint rva)
            {
                foreach (var s in sections)
                {
                    var span = Math.Max(s.rawSize, s.virtSize);
                    if (rva >= s.virtStart && rva < s.virtStart + span)
                        return s.rawStart + (rva - s.virtStart);
                }
                return rva < fs.Length ? rva : -1L;
            }

            var importOffset = RvaToOffset(importRva);
            if (importOffset < 0) return true;

            const int Desc = 20;
            // Import descriptors are 20 bytes, with OriginalFirstThunk at 0 and FirstThunk at 16.
            // An all-zero pair ends the list, and the cap bounds the loop on corrupt files.
            for (var i = 0; i < 4096; i++)
            {
                var descOffset = importOffset + i * (long)Desc;
                if (descOffset + Desc > fs.Length) break;

                fs.Position = descOffset;
                var originalFirstThunk = r.ReadUInt32();
                fs.Position += 12;
                var firstThunk = r.ReadUInt32();
                // Uses the lookup table when present and falls back to the address table.
                var thunkRva = originalFirstThunk != 0 ? originalFirstThunk : firstThunk;

                if (originalFirstThunk == 0 && firstThunk == 0) break;
                if (thunkRva == 0) continue;

                var thunkOffset = RvaToOffset(thunkRva);
                if (thunkOffset < 0) continue;

                var stride = is64 ? 8 : 4;
                for (var t = 0; t < 65536; t++)
                {
                    var tOffset = thunkOffset + t * (long)stride;
                    if (tOffset + stride > fs.Length) break;

                    fs.Position = tOffset;
                    ulong raw;
                    if (is64)
                        raw = r.ReadUInt64();
                    else
                        raw = r.ReadUInt32();

                    // A zero entry ends this DLL's thunk list.
                    if (raw == 0) break;

                    // When the top bit is set the import is by ordinal and has no name to compare.
                    var isOrdinal = is64 ? (raw & 0x8000000000000000UL) != 0 : (raw & 0x80000000UL) != 0;
                    if (isOrdinal) continue;

                    // The low 31 bits give the hint/name entry. Its first two bytes are the hint,
                    // so the name starts at +2.
                    var hintNameRva = (uint)(raw & 0x7FFFFFFFUL);
                    var hintNameOffset = RvaToOffset(hintNameRva);
                    if (hintNameOffset < 0 || hintNameOffset + 2 >= fs.Length) continue;

                    fs.Position = hintNameOffset + 2;
                    var name = ReadAsciiZ(r, 128);

                    // Only the first matching name is kept for each category.
                    if (matchedApi is null)
                    {
                        foreach (var api in TextOutApiNames)
                        {
                            if (string.Equals(name, api, StringComparison.Ordinal))
                            {
                                matchedApi = api;
                                break;
                            }
                        }
                    }

                    if (glyphApi is null)
                    {
                        foreach (var api in GlyphRenderApiNames)
                        {
                            if (string.Equals(name, api, StringComparison.Ordinal))
                            {
                                glyphApi = api;
                                break;
                            }
                        }
                    }

                    // Stops early once both categories have matched.
                    if (matchedApi is not null && glyphApi is not null) return true;
                }
            }

            return true;
        }
        catch
        {
            // Clears partial matches so that a file that throws partway through reports nothing.
            matchedApi = null;
            glyphApi = null;
            return false;
        }
    }

    /// <summary>
    /// Reads until a zero byte, the end of the stream (ReadByte returns -1) or maxLen bytes. Each
    /// byte is cast straight to a char, so bytes above 0x7F become the matching Latin-1 characters.
    /// </summary>
    private static string ReadAsciiZ(BinaryReader r, int maxLen)
    {
        var sb = new StringBuilder(32);
        for (var i = 0; i < maxLen; i++)
        {
            var b = r.BaseStream.ReadByte();
            if (b <= 0) break;
            sb.Append((char)b);
        }
        return sb.ToString();
    }
}
