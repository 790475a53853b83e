/*
 * Records the pre-OCR state of a DocScanResult and later writes it back, counting each change.
 * Capture copies the block list and, for each block, its scalar values, its array and region-list
 * references, the translated text of each region and a copy of each table row. Restore first puts
 * the original block order back, then resets each captured block's fields, region translations and
 * table cells.
 */
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>
/// Pre-OCR state of a <see cref="DocScanResult"/>: blocks, pictures, OCR region translations and
/// per-cell table text. Running OCR again can restore from this snapshot first. Restoring is
/// idempotent.
/// </summary>
public sealed class DocScanSnapshot
{
    private readonly List<DocBlock> _blocks;
    private readonly BlockState[] _states;

    private DocScanSnapshot(List<DocBlock> blocks, BlockState[] states)
    {
        _blocks = blocks;
        _states = states;
    }

    /// <summary>Captures the snapshot from a scan result.</summary>
    /// <param name="scan">The document scan result.</param>
    public static DocScanSnapshot Capture(DocScanResult scan)
    {
        // A separate list, so clearing scan.Blocks in Restore leaves the snapshot intact.
        var blocks = scan.Blocks.ToList();
        var states = blocks
            .Select(b => new BlockState(
                b, b.Text, b.ImageBytes, b.BaseImageBytes,
                b.OcrRegions,
                b.OcrRegions?.Select(r => new RegionState(r, r.TranslatedText)).ToArray()
                ?? Array.Empty<RegionState>(),
                b.TableRows?.Select(row => row.ToArray()).ToArray(),
                b.FromOcr))
            .ToArray();
        return new DocScanSnapshot(blocks, states);
    }

    /// <summary>Restores the scan result from the snapshot and returns the number of changes made.</summary>
    /// <param name="scan">The document scan result.</param>
    public int Restore(DocScanResult scan)
    {
        var restored = 0;
        // Uses the blocks' default equality; any difference in order or count replaces the whole
        // list and counts as one change.
        if (!scan.Blocks.SequenceEqual(_blocks))
        {
            scan.Blocks.Clear();
            scan.Blocks.AddRange(_blocks);
            restored++;
        }
        foreach (var (b, text, img, baseImg, regions, saved, cells, fromOcr) in _states)
        {
            if (!string.Equals(b.Text, text, StringComparison.Ordinal))
            {
                b.Text = text;
                restored++;
            }
            // Arrays are compared by reference, so equal bytes in a new array still count as a
            // change.
            if (b.ImageBytes != img)
            {
                b.ImageBytes = img;
                restored++;
            }
            if (b.BaseImageBytes != baseImg)
            {
                b.BaseImageBytes = baseImg;
                restored++;
            }
            if (!ReferenceEquals(b.OcrRegions, regions))
            {
                b.OcrRegions = regions;
                restored++;
            }
            if (b.FromOcr != fromOcr)
            {
                b.FromOcr = fromOcr;
                restored++;
            }
            // Translations go back onto the captured region objects, even when the block's region
            // list was replaced above.
            foreach (var (r, tr) in saved)
            {
                if (!string.Equals(r.TranslatedText, tr, StringComparison.Ordinal))
                {
                    r.TranslatedText = tr;
                    restored++;
                }
            }
            if (cells is { } rows && b.TableRows is { } tableRows)
            {
                // Only rows present both now and at capture are reset; extra rows remain and
                // missing ones aren't added.
                for (var ri = 0; ri < tableRows.Count && ri < rows.Length; ri++)
                {
                    var cellList = tableRows[ri];
                    var expected = rows[ri];
                    if (cellList.Count == expected.Length && cellList.SequenceEqual(expected, StringComparer.Ordinal))
                        continue;
                    cellList.Clear();
                    cellList.AddRange(expected);
                    restored++;
                }
            }
        }
        // For example, a block with changed text and one changed region translation returns 2; a
        // second call returns 0.
        return restored;
    }

    private sealed record RegionState(DocOcrRegion Region, string TranslatedText);

    private sealed record BlockState(
        DocBlock Block, string Text, byte[]? ImageBytes, byte[]? BaseImageBytes,
        List<DocOcrRegion>? OcrRegions, RegionState[] Regions, string[][]? Cells,
        bool FromOcr);
}
