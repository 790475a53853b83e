/*
 * Finds and removes running headers and footers. Detect counts the normalized forms of the first
 * and last two lines of each page and keeps those that recur on enough pages. Strip then deletes
 * matching lines from the same edge positions of each page's mutable line list. Detect must run
 * before Strip, and both use Key so that their forms line up.
 */
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>หา header/footer ของเอกสารหลายหน้า: บรรทัดที่ 2 บรรทัดบนสุด/ล่างสุดของหน้าซ้ำกัน (ตัวเลขเช่นเลขหน้าถือว่าเท่ากัน)
/// อย่างน้อยครึ่งหนึ่งของหน้า และไม่น้อยกว่า 3 หน้า</summary>
public static class HeaderFooterDetector
{
    private const int EdgeLines = 2;
    private static readonly Regex Digits = new(@"\d+", RegexOptions.CultureInvariant);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>Normalized forms of the repeating edge lines; empty for fewer than 3 pages.</summary>
    public static HashSet<string> Detect(List<IReadOnlyList<string>> pages)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        if (pages.Count < 3) return found;
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Distinct stops a line that repeats within one page from counting twice, and lines that
        // normalize to empty are ignored.
        foreach (var page in pages)
            foreach (var key in Edges(page).Select(Key).Where(k => k.Length > 0).Distinct())
                counts[key] = counts.GetValueOrDefault(key) + 1;
        // A key must appear on at least three pages and on at least half of them, rounded up: 5
        // pages need 3, 10 need 5 and 11 need 6.
        var needed = Math.Max(3, (pages.Count + 1) / 2);
        foreach (var (key, count) in counts)
            if (count >= needed) found.Add(key);
        return found;
    }

    /// <summary>Removes the detected lines from the page edges in place; returns each removed line once.</summary>
    public static List<string> Strip(List<List<string>> pageLines, HashSet<string> detected)
    {
        var removed = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (detected.Count == 0) return removed;
        foreach (var page in pageLines)
        {
            // Collects the indices of the first and last two lines; the set merges overlaps, so a
            // 3-line page gives {0, 1, 2}.
            var edge = new HashSet<int>(Enumerable.Range(0, Math.Min(EdgeLines, page.Count))
                .Concat(Enumerable.Range(Math.Max(0, page.Count - EdgeLines), Math.Min(EdgeLines, page.Count))));
            // Removing from the highest index down keeps the lower indices valid.
            foreach (var i in edge.OrderByDescending(i => i))
            {
                var key = Key(page[i]);
                if (!detected.Contains(key)) continue;
                if (seen.Add(key)) removed.Add(page[i].Trim());
                page.RemoveAt(i);
            }
        }
        return removed;
    }

    private static IEnumerable<string> Edges(IReadOnlyList<string> page) =>
        page.Take(EdgeLines).Concat(page.Skip(Math.Max(EdgeLines, page.Count - EdgeLines)));

    /// <summary>
    /// Each digit run becomes # and each whitespace run becomes one space, so "Page 12  of 40"
    /// becomes "Page # of #" and page numbers compare equal.
    /// </summary>
    private static string Key(string line) => Spaces.Replace(Digits.Replace(line.Trim(), "#"), " ");
}
