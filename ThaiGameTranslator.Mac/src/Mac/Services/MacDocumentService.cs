/*
 * Finds documents for batch translation and prepares them for display and merging. Enumerate walks
 * a folder through every level of subfolders. It collects supported files, plus document packages
 * that MacPagesPackage recognises, each as a single entry, and never descends into any package. It
 * returns them sorted case-insensitively as MacDocumentJob records with lower-case extensions.
 * BuildTree walks the folders in the same way to produce indented folder and file rows, limited in
 * depth and skipping dot-folders. Merge, Append and RenumberImages combine the scan results of
 * several parts into one DocScanResult whose image names run img001 onward across all parts.
 */
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// ค้นหาเอกสารสำหรับ batch + รวมไฟล์ที่แตกเป็นหลาย part กลับเป็นก้อนเดียว
/// </summary>
public static class MacDocumentService
{
    public static IReadOnlyList<string> SupportedExtensions => DocTexts.SupportedExtensions;

    public static IReadOnlyList<string> ImageExtensions => DocTexts.ImageExtensions;

    public static bool IsImage(string path) => DocTexts.IsImage(path);

    public static bool IsSupported(string path) => DocTexts.IsSupported(path);

    public static bool IsSubtitle(string path) => DocTexts.IsSubtitle(path);

    /// <summary>เก็บ recurse ทุกระดับ (.x มักอยู่โฟลเดอร์ย่อย เช่น e_english/Part01_…/file.x)</summary>
    public static List<MacDocumentJob> Enumerate(string folder)
    {
        List<string> found = [];
        void Walk(DirectoryInfo dir)
        {
            // An unreadable directory is skipped without error, and files already added from it
            // stay in the list.
            try
            {
                found.AddRange(dir.GetFiles().Select(f => f.FullName).Where(IsSupported));
                foreach (DirectoryInfo d in dir.GetDirectories())
                {
                    // package เอกสาร (เช่น .pages) ทั้งก้อน = เอกสารเดียว; package อื่นไม่เดินเข้าไป
                    if (MacPagesPackage.IsPackage(d.FullName))
                    {
                        found.Add(d.FullName);
                    }
                    else if (!MacPagesPackage.IsAnyPackage(d))
                    {
                        Walk(d);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        Walk(new DirectoryInfo(Normalize(folder)));
        // Case-insensitive ordinal sorting puts parts in name order, for example Part01 before
        // Part02, whatever their letter case.
        return found.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Select(x => new MacDocumentJob(x, Path.GetExtension(x).ToLowerInvariant())).ToList();
    }

    /// <summary>เส้นทางเปรียบเทียบ: path เต็ม + ตัด slash ท้าย ให้เทียบด้วย == ได้ชัวร์</summary>
    public static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// แผนผังแนวตั้ง สไตล์ Windows Explorer: 📁 โฟลเดอร์ที่มีไฟล์รองรับ
    /// + 📄/🖼️ ไฟล์ ย่อหน้าตามความลึก (ลึกสุด 6 ชั้น ข้ามโฟลเดอร์ที่ขึ้นต้นด้วยจุด)
    /// </summary>
    public static List<MacDocumentRow> BuildTree(string root)
    {
        List<MacDocumentRow> rows = [];
        void Walk(DirectoryInfo dir, int depth, string relPrefix)
        {
            // The root is depth 0, so folders down to depth 6 are shown and anything deeper is
            // not.
            if (depth > 6)
            {
                return;
            }

            List<FileSystemInfo> files;
            DirectoryInfo[] subs;
            try
            {
                subs = dir.GetDirectories();
                // Document packages are merged into the file list and sorted by name together with
                // the ordinary files.
                files = dir.GetFiles().Where(f => IsSupported(f.FullName)).Cast<FileSystemInfo>()
                    .Concat(subs.Where(d => MacPagesPackage.IsPackage(d.FullName))).OrderBy(f => f.Name,
                        StringComparer.OrdinalIgnoreCase).ToList();
                subs = subs.Where(d => !MacPagesPackage.IsAnyPackage(d)).OrderBy(d => d.Name,
                    StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }

            // A folder gets a row only if it holds supported files, but its subfolders are still
            // walked. Indent is 3 spaces per level, so a depth-2 folder gets 6 spaces and its
            // files get 9. The label is the path relative to the root, or the root's own name at
            // depth 0.
            if (files.Count > 0)
            {
                rows.Add(new MacDocumentRow(new string(' ', depth * 3) + "📁 " + (relPrefix.Length == 0 ? dir.Name : relPrefix),
                    Normalize(dir.FullName), true, depth));
                foreach (FileSystemInfo f in files)
                {
                    rows.Add(new MacDocumentRow(new string(' ', depth * 3 + 3) + (IsImage(f.FullName) ? "🖼️ " : "📄 ") + f.Name,
                        f.FullName, false, depth));
                }
            }

            foreach (DirectoryInfo sub in subs)
            {
                if (!sub.Name.StartsWith('.'))
                {
                    Walk(sub, depth + 1, relPrefix.Length == 0 ? sub.Name : relPrefix + "/" + sub.Name);
                }
            }
        }

        Walk(new DirectoryInfo(Normalize(root)), 0, "");
        return rows;
    }

    public sealed record MacDocumentRow(string Label, string FullPath, bool IsFolder, int Depth);

    // ---------------- พหุ-part ----------------

    /// <summary>ไฟล์รวมอยู่ใน root ชื่อ &lt;ชื่อโฟลเดอร์&gt;_merged.x</summary>
    public static string MergedSourcePath(string root)
    {
        string normalized = Normalize(root);
        // Example: root /a/Game/ is normalized to /a/Game and gives /a/Game/Game_merged.x.
        return Path.Combine(normalized, new DirectoryInfo(normalized).Name + "_merged.x");
    }

    /// <summary>รวม scan result ของทุก part ตามลำดับ — ใช้เป็นไฟล์เดียว downstream</summary>
    public static DocScanResult Merge(IReadOnlyList<DocScanResult> parts, string sourceFile)
    {
        DocScanResult merged = new()
        {
            SourceFile = sourceFile,
            Format = "merged",
        };
        foreach (DocScanResult scan in parts)
        {
            // Parts are appended in list order, so block order and the detected language both
            // follow the order of the parts.
            Append(merged, scan);
        }

        RenumberImages(merged);
        return merged;
    }

    public static void Append(DocScanResult merged, DocScanResult scan)
    {
        // A caller using Append directly must call RenumberImages afterwards, as Merge does, to
        // replace the image names that came from each part.
        merged.Blocks.AddRange(scan.Blocks);
        merged.PageCount += scan.PageCount;
        merged.CloudOcrScans += scan.CloudOcrScans;
        merged.UncertainSpots += scan.UncertainSpots;
        merged.ImagePagesOcred += scan.ImagePagesOcred;
        merged.RemovedHeaderFooter.AddRange(scan.RemovedHeaderFooter);
        // The first non-null detected language wins, and later parts cannot replace it.
        merged.DetectedLang ??= scan.DetectedLang;
    }

    /// <summary>ตั้งชื่อรูปใหม่เป็นเลขลำดับทั้งก้อน (img001, img002, …)</summary>
    public static void RenumberImages(DocScanResult merged)
    {
        int n = 0;
        foreach (DocBlock img in merged.Blocks.Where(b => b.Kind == DocBlockKind.Image))
        {
            // Keeps the old extension, or .png when the name is null. Example: a third image named
            // photo.jpg becomes img003.jpg, and a thousandth becomes img1000.
            img.ImageName = $"img{++n:000}{Path.GetExtension(img.ImageName ?? ".png")}";
        }
    }
}
