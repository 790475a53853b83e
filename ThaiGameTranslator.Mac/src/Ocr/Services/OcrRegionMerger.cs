using System;
using System.Collections.Generic;
using ThaiGameTranslator.Ocr.Models;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Merges nearby horizontal text fragments returned by OCR into
/// single line-scoped regions.
///
/// OCR may emit a separate <see cref="OcrTextRegion"/> per text fragment, so a
/// phrase split into multiple pieces becomes several small regions. This merger
/// joins fragments that live on the same visual line and have a small horizontal
/// gap, producing a larger region whose text corresponds to the whole phrase.
///
/// The algorithm is intentionally simple and deterministic:
///   1. Drop fragments without text or with an empty box, then sort by vertical center.
///   2. Walk the sorted list; a fragment joins the first line whose first member's
///      vertical center is within <c>max(2, yBandFactor * smallerHeight)</c>,
///      otherwise it starts a new line.
///   3. Within a line, sort by X and merge fragments whose horizontal gap
///      (next.X - prev.Right) is at most <c>xGapFactor * largerHeight</c>.
///
/// Confidence of a merged region is the minimum confidence of its members.
/// </summary>
public sealed class OcrRegionMerger
{
    private readonly double _yBandFactor;
    private readonly double _xGapFactor;

    public OcrRegionMerger(double yBandFactor = 0.6, double xGapFactor = 0.6)
    {
        _yBandFactor = yBandFactor;
        _xGapFactor = xGapFactor;
    }

    public IReadOnlyList<OcrTextRegion> MergeIntoLines(IReadOnlyList<OcrTextRegion> regions)
    {
        // A single region cannot be merged, so it is returned as is without the text or size
        // filtering.
        if (regions is null || regions.Count <= 1)
        {
            return regions ?? Array.Empty<OcrTextRegion>();
        }

        var working = new List<OcrTextRegion>(regions.Count);
        foreach (var r in regions)
        {
            if (r is null || string.IsNullOrEmpty(r.Text)) continue;
            if (r.Width <= 0 || r.Height <= 0) continue;
            working.Add(r);
        }

        // A single survivor cannot merge with anything, so sorting and grouping are skipped.
        if (working.Count <= 1) return working;

        // Sort by vertical center.
        working.Sort((a, b) =>
        {
            var ay = a.Y + a.Height / 2.0;
            var by = b.Y + b.Height / 2.0;
            return ay.CompareTo(by);
        });

        var lines = new List<List<OcrTextRegion>>();
        foreach (var f in working)
        {
            var centerY = f.Y + f.Height / 2.0;
            var placed = false;
            // Lines are scanned in creation order and the first match wins, so a fragment near two
            // lines joins the upper one.
            foreach (var line in lines)
            {
                // Compare against the first member of the existing line.
                var anchor = line[0];
                var anchorY = anchor.Y + anchor.Height / 2.0;
                // The smaller height sets the band. For heights 20 and 40 with factor 0.6 the band
                // is 12; the 2-pixel floor keeps tiny boxes joinable.
                var avgH = Math.Min(anchor.Height, f.Height);
                var bandTolerance = Math.Max(2.0, _yBandFactor * avgH);
                if (Math.Abs(centerY - anchorY) <= bandTolerance)
                {
                    line.Add(f);
                    placed = true;
                    break;
                }
            }
            if (!placed) lines.Add(new List<OcrTextRegion> { f });
        }

        var merged = new List<OcrTextRegion>(working.Count);
        foreach (var line in lines)
        {
            line.Sort((a, b) => a.X.CompareTo(b.X));

            OcrTextRegion? group = null;
            foreach (var f in line)
            {
                if (group is null)
                {
                    group = f;
                    continue;
                }

                // The group's right edge grows as fragments merge, so each gap is measured from
                // the merged box, not the previous fragment.
                var prevRight = group.X + group.Width;
                var gap = f.X - prevRight;
                var avgH = Math.Max(group.Height, f.Height);
                // The larger height sets the gap. For heights 20 and 30 with factor 0.6 the
                // tolerance is 18 pixels; a negative gap from overlap always merges.
                var gapTolerance = (int)Math.Round(_xGapFactor * avgH);
                if (gap <= gapTolerance)
                {
                    group = MergeTwo(group, f);
                }
                else
                {
                    merged.Add(group);
                    group = f;
                }
            }
            if (group is not null) merged.Add(group);
        }

        return merged;
    }

    /// <summary>
    /// The result is the bounding box of both inputs, and the texts are joined with one space.
    /// </summary>
    private static OcrTextRegion MergeTwo(OcrTextRegion a, OcrTextRegion b)
    {
        var minX = Math.Min(a.X, b.X);
        var minY = Math.Min(a.Y, b.Y);
        var maxX = Math.Max(a.X + a.Width, b.X + b.Width);
        var maxY = Math.Max(a.Y + a.Height, b.Y + b.Height);
        return new OcrTextRegion
        {
            // Concatenate in left-to-right order.
            Text = string.IsNullOrEmpty(a.Text) ? b.Text : (string.IsNullOrEmpty(b.Text) ? a.Text : a.Text + " " + b.Text),
            X = minX,
            Y = minY,
            Width = maxX - minX,
            Height = maxY - minY,
            // The line is only as confident as its weakest fragment.
            Confidence = Math.Min(a.Confidence > 0 ? a.Confidence : 1.0, b.Confidence > 0 ? b.Confidence : 1.0),
        };
    }
}
