using System.Globalization;
using System.Numerics;

namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>
/// A perceptual hash of a picture, small enough to keep one per watched region.
/// </summary>
/// <remarks>
/// <para>Difference hash: the picture is reduced to a 9x8 grid of brightness
/// samples and each bit records whether a sample is brighter than its
/// right-hand neighbour. Two copies of the same screen show matching bits;
/// a screen that changed shows them differing wherever the picture changed,
/// while small noise flips only a few bits.</para>
/// <para>This lets the watch skip a frame that is the same as the one just
/// read.</para>
/// </remarks>
public static class ScreenReaderImageHash
{
    /// <summary>Grid width: one wider than the bit width, for the neighbour test.</summary>
    public const int HashWidth = 9;

    /// <summary>Grid height and bit height.</summary>
    public const int HashHeight = 8;

    /// <summary>How many bits the hash holds.</summary>
    public const int HashBits = HashWidth * HashHeight - HashHeight;

    /// <summary>Hamming distance at or below which two frames count as the same screen.</summary>
    public const int SameImageMaxDistance = 8;

    /// <summary>
    /// Builds a hash from a grid of greyscale samples, one byte per cell.
    /// </summary>
    /// <param name="grid">Exactly <see cref="HashWidth"/> x <see cref="HashHeight"/> samples, row-major.</param>
    public static string FromLuminanceGrid(byte[] grid)
    {
        // A longer grid is accepted and only the first 72 samples are read. A shorter or null grid
        // is rejected.
        if (grid == null || grid.Length < HashWidth * HashHeight)
        {
            throw new ArgumentException(
                $"grid must hold {HashWidth}x{HashHeight} samples", nameof(grid));
        }

        ulong value = 0UL;
        int bit = 0;
        for (int y = 0; y < HashHeight; y++)
        {
            // x runs 0 to 7, so x + 1 stays within the 9-sample row. This gives 8 comparisons per
            // row and 64 bits in all.
            for (int x = 0; x < HashHeight; x++)
            {
                byte left = grid[y * HashWidth + x];
                byte right = grid[y * HashWidth + x + 1];
                if (left > right)
                {
                    // Bit order is row-major from the least significant bit: the cell at row y,
                    // column x sets bit y*8+x.
                    value |= 1UL << bit;
                }

                bit++;
            }
        }

        // The hash is written as 16 lower-case hex digits, zero-padded, which is the only length
        // TryParse accepts.
        return value.ToString("x16");
    }

    /// <summary>
    /// How many bits two hashes disagree on.
    /// </summary>
    /// <remarks>
    /// A hash that cannot be read counts as a full mismatch, so a corrupt
    /// stored hash costs one redundant read instead of freezing the reader on
    /// an old line.
    /// </remarks>
    public static int Hamming(string? a, string? b)
    {
        if (!TryParse(a, out ulong left) || !TryParse(b, out ulong right))
        {
            // 64 is the largest possible distance, so an unreadable hash never counts as the same
            // image at any maxDistance below 64.
            return HashBits;
        }

        ulong diff = left ^ right;
        int count = 0;
        while (diff != 0UL)
        {
            // This counts the set bits one at a time. Equal hashes give 0, and fully inverted
            // hashes give 64.
            count += (int)(diff & 1UL);
            diff >>= 1;
        }

        return count;
    }

    /// <summary>
    /// Whether two hashes are close enough to be the same picture.
    /// </summary>
    /// <param name="maxDistance">
    /// How many bits may differ and still count as unchanged. Raise it to skip
    /// more re-reads on a scene that animates behind the text; lower it for a
    /// screen where small changes matter.
    /// </param>
    public static bool IsSameImage(string? a, string? b, int maxDistance = SameImageMaxDistance)
        => Hamming(a, b) <= maxDistance;

    /// <summary>
    /// Decodes a stored hash, refusing anything that is not the format this
    /// type writes.
    /// </summary>
    private static bool TryParse(string? hex, out ulong value)
    {
        value = 0UL;
        // A hash must be exactly 16 characters long. Any other length is refused here.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length != HashHeight * 2)
        {
            return false;
        }

        return ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
    }
}
