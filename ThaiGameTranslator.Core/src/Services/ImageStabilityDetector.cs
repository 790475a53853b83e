using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Per-frame stability tracker. Caller hands in raw
/// grayscale pixels; the detector computes a 16x16 region-average
/// descriptor, compares it against the previous frame's descriptor,
/// and emits an <see cref="ImageStabilityResult"/>.
/// </summary>
/// <remarks>
/// <para>
/// Thread-safety. The detector is unguarded internally; callers must
/// serialise access per capture source. <see cref="Reset"/> + <see cref="Update"/> are simple
/// state ops — no I/O, no allocation hot path beyond the 256-byte
/// descriptor.
/// </para>
/// <para>
/// The similarity arithmetic + settings gating are deterministic given a
/// grayscale frame, so every branch can be unit-tested directly.
/// </para>
/// </remarks>
public sealed class ImageStabilityDetector
{
    /// <summary>
    /// 16 by 16 cells give the 256-byte descriptor; ComputeDescriptor and the similarity mean both
    /// depend on this size.
    /// </summary>
    private const int Grid = 16;

    private readonly ImageStabilitySettings _settings;

    private byte[] _lastDescriptor;
    private int _stableFrameCount;
    /// <summary>
    /// Set on the first valid frame after construction or Reset and never moved by later frames, so
    /// MaxWaitMs counts from the start of the wait.
    /// </summary>
    private long? _waitStartMs;

    /// <summary>Construct a detector with the given settings (or defaults).</summary>
    /// <param name="settings">Calibration record. Defaults to a
    /// default settings instance.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">If settings
    /// carries a negative or out-of-range field.</exception>
    public ImageStabilityDetector(ImageStabilitySettings settings = null)
    {
        _settings = settings ?? new ImageStabilitySettings();
        // Threshold is compared with a similarity in [0,1], so a value outside that range would
        // make every frame stable or none.
        if (_settings.Threshold < 0.0 || _settings.Threshold > 1.0)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(settings),
                _settings.Threshold,
                "Threshold must be in [0, 1]");
        }

        if (_settings.RequiredStableFrames < 0)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(settings),
                _settings.RequiredStableFrames,
                "RequiredStableFrames must be ≥ 0");
        }

        if (_settings.MaxWaitMs < 0)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(settings),
                _settings.MaxWaitMs,
                "MaxWaitMs must be ≥ 0");
        }
    }

    /// <summary>Gets the number of consecutive stable frames observed since the last <see cref="Reset" />.</summary>
    public int CurrentStableFrameCount => _stableFrameCount;

    /// <summary>
    /// Process one frame. <paramref name="grayscale"/> is the row-major
    /// 8-bit grayscale pixel block (length ≥ width * height);
    /// <paramref name="nowMs"/> is monotonic wall-clock ms used for the
    /// timeout window.
    /// </summary>
    public ImageStabilityResult Update(System.ReadOnlySpan<byte> grayscale, int width, int height, long nowMs)
    {
        // Bad input leaves the baseline and the wait start untouched, so a malformed frame neither
        // resets nor advances the wait.
        if (grayscale.IsEmpty || width <= 0 || height <= 0 || grayscale.Length < width * height)
        {
            return new ImageStabilityResult(
                Similarity: 0.0,
                IsStable: false,
                StableFrameCount: _stableFrameCount,
                Reason: "empty_input");
        }

        // The clock starts before the descriptor work, so an early failure cannot delay the
        // timeout.
        if (_waitStartMs is null)
        {
            _waitStartMs = nowMs;
        }

        var descriptor = ComputeDescriptor(grayscale, width, height);

        if (_lastDescriptor is null)
        {
            // First frame seeds the baseline. A detector with
            // RequiredStableFrames=0 is "stable" from frame 1; otherwise
            // wait for the second frame to start counting.
            _lastDescriptor = descriptor;
            // With RequiredStableFrames at 0 the first frame already meets the requirement, and
            // the count is reported as 1.
            if (_settings.RequiredStableFrames == 0)
            {
                _stableFrameCount = 1;
                return new ImageStabilityResult(
                    Similarity: 1.0,
                    IsStable: true,
                    StableFrameCount: _stableFrameCount,
                    Reason: "stable_required_met");
            }

            // This can only fire here when MaxWaitMs is 0 or less, but IsMaxWaitReached returns
            // false in that case, so in practice the first frame reports as seeded.
            if (IsMaxWaitReached(nowMs))
            {
                return new ImageStabilityResult(
                    Similarity: 0.0,
                    IsStable: true,
                    StableFrameCount: _stableFrameCount,
                    Reason: "max_wait_reached");
            }

            return new ImageStabilityResult(
                Similarity: 0.0,
                IsStable: false,
                StableFrameCount: 0,
                Reason: "first_frame_seeded");
        }

        var similarity = ComputeSimilarity(_lastDescriptor, descriptor);
        // The baseline moves to every new frame, so similarity is measured between consecutive
        // frames and not against the first one.
        _lastDescriptor = descriptor;

        var aboveThreshold = similarity >= _settings.Threshold;
        if (aboveThreshold)
        {
            _stableFrameCount++;
        }
        else
        {
            // Any frame below the threshold restarts the run; stability needs RequiredStableFrames
            // frames in a row.
            _stableFrameCount = 0;
        }

        if (_stableFrameCount >= _settings.RequiredStableFrames)
        {
            return new ImageStabilityResult(
                Similarity: similarity,
                IsStable: true,
                StableFrameCount: _stableFrameCount,
                Reason: "stable_required_met");
        }

        // Timeout is checked only after the frame-count rule fails, so a frame that is really
        // stable always reports that reason.
        if (IsMaxWaitReached(nowMs))
        {
            return new ImageStabilityResult(
                Similarity: similarity,
                IsStable: true,
                StableFrameCount: _stableFrameCount,
                Reason: "max_wait_reached");
        }

        return new ImageStabilityResult(
            Similarity: similarity,
            IsStable: false,
            StableFrameCount: _stableFrameCount,
            Reason: aboveThreshold ? "similarity_above_threshold" : "similarity_below_threshold");
    }

    /// <summary>Clear all internal state.</summary>
    /// <remarks>
    /// Call between consecutive source switches so the next update
    /// starts fresh: clears the baseline descriptor, the stable
    /// frame count and the wait-start timestamp.
    /// </remarks>
    public void Reset()
    {
        _lastDescriptor = null;
        _stableFrameCount = 0;
        _waitStartMs = null;
    }

    /// <summary>
    /// Format an <see cref="ImageStabilityResult"/> as a structured
    /// <c>[ocr-stability]</c> log line. Format pinned for log-grep
    /// tests; tweaking it breaks log consumers.
    /// </summary>
    public static string FormatStabilityLog(ImageStabilityResult result)
    {
        if (result is null)
        {
            throw new System.ArgumentNullException(nameof(result));
        }

        // Similarity is printed with three decimals, so 0.99951 appears as 1.000.
        return $"[ocr-stability] similarity={result.Similarity:F3} " +
               $"stable={(result.IsStable ? "true" : "false")} " +
               $"stableFrames={result.StableFrameCount} " +
               $"reason={result.Reason}";
    }

    /// <summary>
    /// Compute the 16x16 region-average descriptor for a row-major
    /// grayscale frame.
    /// </summary>
    /// <returns>
    /// A 256-byte descriptor. Each byte is the truncated integer average
    /// of the source pixels in the matching grid cell.
    /// </returns>
    public static byte[] ComputeDescriptor(System.ReadOnlySpan<byte> grayscale, int width, int height)
    {
        if (grayscale.IsEmpty || width <= 0 || height <= 0)
        {
            return new byte[Grid * Grid];
        }

        var descriptor = new byte[Grid * Grid];
        for (var by = 0; by < Grid; by++)
        {
            // Integer division spreads rows over cells. For height 100, cell 0 covers rows 0 to 5
            // and cell 15 covers rows 93 to 99.
            var yStart = (by * height) / Grid;
            var yEnd = ((by + 1) * height) / Grid;
            // When the frame is under 16 pixels tall some cells would be empty, so each cell takes
            // at least one row. For height 4, cells 0 to 3 all read row 0.
            if (yEnd == yStart)
            {
                yEnd = yStart + 1;
            }

            for (var bx = 0; bx < Grid; bx++)
            {
                var xStart = (bx * width) / Grid;
                var xEnd = ((bx + 1) * width) / Grid;
                if (xEnd == xStart)
                {
                    xEnd = xStart + 1;
                }

                long sum = 0;
                var count = 0;
                // The height and width bounds keep a widened last cell from reading past the
                // frame.
                for (var y = yStart; y < yEnd && y < height; y++)
                {
                    var rowOffset = y * width;
                    for (var x = xStart; x < xEnd && x < width; x++)
                    {
                        var px = rowOffset + x;
                        if (px >= 0 && px < grayscale.Length)
                        {
                            sum += grayscale[px];
                            count++;
                        }
                    }
                }

                // The average is truncated; pixels 1 and 2 average to 1.
                descriptor[(by * Grid) + bx] = count > 0 ? (byte)(sum / count) : (byte)0;
            }
        }

        return descriptor;
    }

    /// <summary>
    /// Compute the mean-absolute-difference similarity between two
    /// descriptors. Public so tests can pin the formula directly.
    /// </summary>
    /// <remarks>
    /// Formula: <c>1.0 - (average |a[i] - b[i]|) / 255</c>. Layman
    /// invariants:
    /// <list type="bullet">
    /// <item>Identical descriptors → 1.0.</item>
    /// <item>Worst-case (every cell flipped between two extremes) → 0.0.</item>
    /// <item>Mismatched lengths, empty or null input → 0.0 (treat as "different").</item>
    /// </list>
    /// </remarks>
    public static double ComputeSimilarity(byte[] a, byte[] b)
    {
        if (a is null || b is null)
        {
            return 0.0;
        }

        if (a.Length == 0 || b.Length == 0)
        {
            return 0.0;
        }

        if (a.Length != b.Length)
        {
            return 0.0;
        }

        long totalDiff = 0;
        for (var i = 0; i < a.Length; i++)
        {
            // The byte values widen to int before subtraction, so the difference can be negative
            // and Abs handles it without wrapping.
            totalDiff += System.Math.Abs(a[i] - b[i]);
        }

        var meanDiff = (double)totalDiff / a.Length;
        // Example: a mean difference of 25.5 gives 1 - 0.1 = 0.9.
        return 1.0 - (meanDiff / 255.0);
    }

    private bool IsMaxWaitReached(long nowMs)
    {
        // Zero turns the timeout off, and stability then depends only on the frame count.
        if (_settings.MaxWaitMs <= 0)
        {
            return false;
        }

        return _waitStartMs is { } start && nowMs - start >= _settings.MaxWaitMs;
    }
}
