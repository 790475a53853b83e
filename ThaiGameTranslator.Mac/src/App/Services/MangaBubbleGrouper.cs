/*
 * Splits OCR text regions into vertical clusters that approximate speech bubbles. Regions are
 * sorted by Y, then X. A new cluster starts when a region's top lies more than median row height
 * times gapMultiplier below the lowest bottom edge seen so far. Each cluster becomes a BubbleGroup
 * holding its rows and their union bounding box. X affects only the ordering, never the split.
 */
using ThaiGameTranslator.Ocr.Models;

namespace ThaiGameTranslator.App.Services;

public static class MangaBubbleGrouper
{
    public const double GapMultiplier = 1.5;

    public readonly record struct BubbleGroup(
        IReadOnlyList<OcrTextRegion> Rows,
        int UnionMinX,
        int UnionMinY,
        int UnionMaxX,
        int UnionMaxY)
    {
        /// <summary>
        /// Clamped to zero so an inverted box never reports a negative size.
        /// </summary>
        public int UnionWidth => Math.Max(0, UnionMaxX - UnionMinX);
        public int UnionHeight => Math.Max(0, UnionMaxY - UnionMinY);
    }

    public static IReadOnlyList<BubbleGroup> Group(
        IReadOnlyList<OcrTextRegion> regions,
        double gapMultiplier = GapMultiplier)
    {
        if (regions is null || regions.Count == 0)
            return Array.Empty<BubbleGroup>();

        var sorted = regions
            .Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Text))
            .OrderBy(r => r.Y)
            .ThenBy(r => r.X)
            .ToList();

        if (sorted.Count == 0)
            return Array.Empty<BubbleGroup>();

        // Clamping heights to at least 1 keeps the threshold above zero. Index Count/2 takes the
        // upper median. Example: heights 10, 12, 14, 20 give 14, so the default multiplier allows
        // 21 px.
        var heights = sorted.Select(r => Math.Max(1, r.Height)).OrderBy(h => h).ToList();
        double medianHeight = heights[heights.Count / 2];
        double maxGapPx = medianHeight * gapMultiplier;

        var clusters = new List<List<OcrTextRegion>>();
        var current = new List<OcrTextRegion> { sorted[0] };
        // This tracks the lowest bottom edge of the whole cluster, so overlapping rows produce
        // negative gaps and stay together.
        int currentBottom = sorted[0].Y + sorted[0].Height;

        for (int i = 1; i < sorted.Count; i++)
        {
            var r = sorted[i];
            int gap = r.Y - currentBottom;
            // Example: the bottom edge is 100, the next Y is 125, and the threshold is 21. The gap
            // of 25 starts a new cluster.
            if (gap > maxGapPx)
            {
                clusters.Add(current);
                current = new List<OcrTextRegion>();
            }
            current.Add(r);
            currentBottom = Math.Max(currentBottom, r.Y + r.Height);
        }
        if (current.Count > 0)
            clusters.Add(current);

        var groups = new List<BubbleGroup>(clusters.Count);
        foreach (var cluster in clusters)
        {
            int minX = cluster.Min(r => r.X);
            int minY = cluster.Min(r => r.Y);
            int maxX = cluster.Max(r => r.X + r.Width);
            int maxY = cluster.Max(r => r.Y + r.Height);
            groups.Add(new BubbleGroup(cluster, minX, minY, maxX, maxY));
        }
        return groups;
    }
}
