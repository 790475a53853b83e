using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>
/// A flat .pages file is a ZIP; a .pages package is a folder. `PagesDocumentReader`
/// reads ZIPs, so for a package the reader works on a temporary ZIP built from
/// the entries it needs. The package itself is never mutated. The temp zip
/// stores those entries at NoCompression and is deleted after the read.
/// </summary>
public static class MacPagesPackage
{
    /// <summary>Folder suffixes macOS treats as packages.</summary>
    private static readonly string[] PackageExtensions =
        [".pages", ".numbers", ".key", ".rtfd", ".app", ".bundle", ".framework",
         ".photoslibrary", ".xcodeproj", ".playground"];

    /// <summary>
    /// Only a .pages folder counts here; a .pages file of the same name is read as a ZIP.
    /// </summary>
    public static bool IsPackage(string path) =>
        string.Equals(Path.GetExtension(Path.TrimEndingDirectorySeparator(path)), ".pages",
            StringComparison.OrdinalIgnoreCase) && Directory.Exists(Path.TrimEndingDirectorySeparator(path));

    /// <summary>
    /// Any of the listed bundle suffixes matches, in any letter case; whether the folder exists is
    /// not checked.
    /// </summary>
    public static bool IsAnyPackage(DirectoryInfo dir) =>
        PackageExtensions.Contains(dir.Extension.ToLowerInvariant());

    /// <summary>Scan either form: a flat .pages ZIP, or a .pages package folder.</summary>
    public static DocScanResult Read(string path, DocReadOptions options)
    {
        if (!IsPackage(path))
            return PagesDocumentReader.Read(path, options);

        var package = Path.TrimEndingDirectorySeparator(path);
        var tempZip = ToTempZip(package);
        try
        {
            // The reader gets the temp zip but with the caller's options unchanged.
            var scan = PagesDocumentReader.Read(tempZip, options);
            // The result names the package, not the temp zip, as its source.
            var result = new DocScanResult
            {
                SourceFile = package,
                Format = scan.Format,
                PageCount = scan.PageCount,
                EmbeddedPdfPath = scan.EmbeddedPdfPath,
                DetectedLang = scan.DetectedLang,
                UncertainSpots = scan.UncertainSpots
            };
            result.Blocks.AddRange(scan.Blocks);
            return result;
        }
        finally
        {
            // Deletion failures are ignored so that they never hide the scan result or the
            // exception from the read.
            try { File.Delete(tempZip); } catch (Exception) { /* temp noise */ }
        }
    }

    /// <summary>
    /// The reader only ever looks at the index, the preview images and
    /// Preview.pdf, so only those entries are copied into the temp zip.
    /// </summary>
    private static readonly Regex ReaderEntry = new(
        @"(^|/)(index\.xml|[^/]*Preview\.pdf|preview(-\w+)?\.(jpg|jpeg|png))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string ToTempZip(string package)
    {
        // A fresh GUID name keeps parallel reads from sharing a temp file; the .pages suffix
        // matches what the reader expects.
        var temp = Path.Combine(Path.GetTempPath(), $"tgt-pages-{Guid.NewGuid():N}.pages");
        using var archive = ZipFile.Open(temp, ZipArchiveMode.Create);
        foreach (var file in Directory.EnumerateFiles(package, "*", SearchOption.AllDirectories))
        {
            var entryName = Path.GetRelativePath(package, file)
                .Replace(Path.DirectorySeparatorChar, '/');
            if (!ReaderEntry.IsMatch(entryName)) continue;
            archive.CreateEntryFromFile(file, entryName, CompressionLevel.NoCompression);
        }

        return temp;
    }

    /// <summary>
    /// A cheap fingerprint of everything inside the package, for the baseline
    /// cache: the total size of its files and the latest write time.
    /// </summary>
    public static (long Length, long Modified) Fingerprint(string package)
    {
        long length = 0;
        // The folder's own write time is included, so deleting a file, which changes no remaining
        // file's time, can still change the fingerprint.
        var modified = Directory.GetLastWriteTimeUtc(package).Ticks;
        foreach (var file in new DirectoryInfo(package).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            length += file.Length;
            modified = Math.Max(modified, file.LastWriteTimeUtc.Ticks);
        }
        return (length, modified);
    }

    /// <summary>Recursive copy: the package is itself a directory tree, and the whole thing is the document.</summary>
    public static void Copy(string package, string destination)
    {
        // An existing destination is removed first, so files absent from the package do not
        // survive the copy.
        if (Directory.Exists(destination))
            Directory.Delete(destination, true);
        foreach (var dir in Directory.EnumerateDirectories(package, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(package, dir)));
        // The root is created explicitly because a package with no subfolders creates no
        // directories in the loop above.
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(package, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(package, file)), true);
    }
}
