using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>Fuses OCR line boxes of one speech bubble / paragraph into one region and puts the
/// regions in reading order for the page kind.</summary>
public static class DocOcrRegionClusterer
{
    /// <summary>Lines join when their x-ranges overlap and the vertical gap between them is at most
    /// <paramref name="gapFactor"/> × the smaller line height; joined text reads top to bottom.</summary>
    public static List<DocOcrRegion> Cluster(List<DocOcrRegion> lines, double gapFactor)
    {
        var parent = Enumerable.Range(0, lines.Count).ToArray();
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        for (var i = 0; i < lines.Count; i++)
            for (var j = i + 1; j < lines.Count; j++)
                if (Joins(lines[i], lines[j], gapFactor)) parent[Find(i)] = Find(j);

        return lines
            .Select((line, i) => (line, root: Find(i)))
            .GroupBy(x => x.root)
            .Select(g =>
            {
                var members = g.Select(x => x.line).OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
                int x0 = members.Min(l => l.X), y0 = members.Min(l => l.Y);
                int x1 = members.Max(l => l.X + l.Width), y1 = members.Max(l => l.Y + l.Height);
                return new DocOcrRegion
                {
                    X = x0, Y = y0, Width = x1 - x0, Height = y1 - y0,
                    SourceText = string.Join(" ", members.Select(l => l.SourceText.Trim())),
                };
            })
            .ToList();
    }

    /// <summary>Rows top to bottom (a region starting above the middle of the row's first region
    /// joins that row); within a row right to left for manga, left to right otherwise. A webtoon
    /// reads strictly top to bottom.</summary>
    public static List<DocOcrRegion> OrderForReading(List<DocOcrRegion> regions, DocReadingMode mode)
    {
        var byTop = regions.OrderBy(r => r.Y).ThenBy(r => r.X).ToList();
        if (mode == DocReadingMode.WebtoonTtb) return byTop;
        var ordered = new List<DocOcrRegion>(byTop.Count);
        var row = new List<DocOcrRegion>();
        void Flush()
        {
            ordered.AddRange(mode == DocReadingMode.MangaRtl
                ? row.OrderByDescending(r => r.X + r.Width)
                : row.OrderBy(r => r.X));
            row.Clear();
        }
        foreach (var region in byTop)
        {
            if (row.Count > 0 && region.Y >= row[0].Y + row[0].Height / 2.0) Flush();
            row.Add(region);
        }
        Flush();
        return ordered;
    }

    private static bool Joins(DocOcrRegion a, DocOcrRegion b, double gapFactor)
    {
        var overlapX = Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X);
        if (overlapX <= 0) return false;
        var gap = Math.Max(a.Y, b.Y) - Math.Min(a.Y + a.Height, b.Y + b.Height);
        return gap <= gapFactor * Math.Min(a.Height, b.Height);
    }
}
