using System;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Owns the last-OCR-descriptor baseline for the
/// per-event image-consistency gate and exposes a single
/// <see cref="Evaluate(byte[], double)"/> entry that compares an
/// incoming grayscale descriptor against the recorded baseline.
///
/// <para><b>Why a stateful wrapper, not a free function</b>:
/// <list type="bullet">
///   <item><see cref="ImageStabilityDetector.ComputeSimilarity"/> is the
///         reusable pure math primitive — descriptor pair
///         in, similarity out, no state.</item>
///   <item>The orchestrator's event pipeline needs MEMORY across
///         consecutive OCR triggers: "did this trigger paint a
///         descriptor that is ≥ threshold-similar to the last one we
///         actually OCR'd?" That memory must live somewhere mutable,
///         and stuffing it into the detector class would conflate
///         stability + consistency lifecycles. This class is that
///         memory.</item>
/// </list>
///
/// <para><b>Why baseline is recorded EXTERNALLY (separate from Evaluate)</b>:
/// The decision matrix dictates that Evaluate is the pre-OCR check
/// and recording happens post-OCR. If Evaluate auto-recorded on a
/// "below-threshold" decision the baseline would shift forward with
/// every running scene — the orchestrator would always compare next
/// trigger to the immediately previous trigger instead of "last image
/// OCR sent," collapsing the consistency signal into a near-stability
/// signal. Caller decides when to record via
/// <see cref="RecordOcr(byte[])"/>.
///
/// <para><b>Decision matrix</b> (plan-of-record):
/// <code>
///   ┌─────────────────────┬─────────────────────────────────┬──────────────────────┐
///   │                     │ below threshold                 │ ≥ threshold          │
///   ├─────────────────────┼─────────────────────────────────┼──────────────────────┤
///   │ no baseline (first  │ OCR + record                    │ OCR + record         │
///   │ stable scene)       │ ("no_baseline")                 │ ("no_baseline")      │
///   ├─────────────────────┼─────────────────────────────────┼──────────────────────┤
///   │ baseline present    │ OCR + record                    │ SKIP — no log, no    │
///   │                     │ ("below_consistency_threshold") │ record — just return │
///   └─────────────────────┴─────────────────────────────────┴──────────────────────┘
/// </code>
///
/// <para><b>Descriptor parity contract (HARD)</b>: the Gray128 (16×8)
/// descriptor format MUST match what
/// <c>VideoCaptureService.ComputeGrayscaleDescriptor</c> hands to
/// <c>ImageStabilityDetector.ComputeSimilarity</c> on the periodic
/// tick path (Core/VideoCaptureService.cs L5234). If any downstream
/// component changes the descriptor layout (e.g. switches to Gray32
/// for the stability check), every gate call must move with it in
/// lockstep or the similarity comparison silently returns
/// "mismatch" → fail-open OCR.
/// </summary>
public sealed class LastOcrImageComparator
{
    /// <summary>
    /// A null value means there is no baseline. Only RecordOcr and Reset write this field; Evaluate
    /// never does, so the skip decision always compares against the last frame actually sent to
    /// OCR.
    /// </summary>
    private byte[]? _lastOcrDescriptor;

    /// <summary>
    /// True iff at least one OCR has occurred and a baseline is
    /// available for comparison. False on a fresh instance or after
    /// <see cref="Reset"/>. A null/empty
    /// <see cref="RecordOcr(byte[])"/> call leaves it unchanged
    /// (defensive — never clobber a valid baseline with an invalid input).
    /// </summary>
    public bool HasBaseline => _lastOcrDescriptor is not null;

    /// <summary>
    /// Evaluate whether the current descriptor is similar enough to
    /// the recorded OCR baseline to skip a new OCR pass.
    ///
    /// <para>Does NOT auto-record. The caller MUST follow up with
    /// <see cref="RecordOcr(byte[])"/> after the OCR pass fires.
    /// </para>
    ///
    /// <para>Pure-ish: reads <c>_lastOcrDescriptor</c> but never
    /// writes to it. Calling Evaluate twice in immediate sequence
    /// returns identical results (unless a RecordOcr happens in
    /// between).
    /// </para>
    /// </summary>
    /// <param name="currentDescriptor">Gray128 descriptor
    /// (16 cols x 8 rows row-major) of the CURRENT trigger frame.
    /// Null / empty → returns <c>empty_input</c> (no skip).</param>
    /// <param name="threshold">Cosine-similarity cutoff [0, 1].
    /// Out-of-range values throw <see cref="ArgumentOutOfRangeException"/>
    /// to surface a caller-side config bug rather than silently
    /// clamp.</param>
    public LastOcrImageComparisonResult Evaluate(byte[]? currentDescriptor, double threshold)
    {
        // The threshold is validated before the input checks, so an out-of-range threshold throws
        // even when the descriptor is empty or no baseline exists.
        if (threshold < 0.0 || threshold > 1.0)
            throw new ArgumentOutOfRangeException(nameof(threshold), threshold,
                "ImageConsistencyThreshold must be in [0, 1]");

        // Empty input never skips, so a failed capture degrades to running OCR rather than
        // silently suppressing it.
        if (currentDescriptor is null || currentDescriptor.Length == 0)
            return new LastOcrImageComparisonResult(0.0, false, "empty_input");

        // The first frame after construction or Reset always reports "no_baseline" with similarity
        // 0.0, which tells the caller to OCR it and then record it.
        if (_lastOcrDescriptor is null)
            return new LastOcrImageComparisonResult(0.0, false, "no_baseline");

        // The stored baseline array is compared by reference; RecordOcr keeps the caller's array,
        // not a copy. If the caller mutates that array after recording, the baseline changes with
        // it.
        double sim = ImageStabilityDetector.ComputeSimilarity(_lastOcrDescriptor, currentDescriptor);
        // The inclusive comparison means that with threshold 1.0 only a similarity of exactly 1.0
        // skips. With threshold 0.0, any computed similarity of zero or more skips.
        bool skip = sim >= threshold;
        string reason = skip ? "above_consistency_threshold" : "below_consistency_threshold";
        return new LastOcrImageComparisonResult(sim, skip, reason);
    }

    /// <summary>
    /// Convenience overload that computes the Gray128 descriptor from
    /// a raw grayscale buffer and runs the standard <see cref="Evaluate(byte[], double)"/>
    /// path. Same input contract as
    /// <see cref="ImageStabilityDetector.ComputeDescriptor(ReadOnlySpan{byte}, int, int)"/>
    /// — width/height must be &gt; 0 and <c>grayscale.Length</c> must
    /// be at least <c>width * height</c>; otherwise returns empty_input.
    /// </summary>
    public LastOcrImageComparisonResult Evaluate(ReadOnlySpan<byte> grayscale, int width, int height, double threshold)
    {
        if (threshold < 0.0 || threshold > 1.0)
            throw new ArgumentOutOfRangeException(nameof(threshold), threshold,
                "ImageConsistencyThreshold must be in [0, 1]");

        // These are the same shape checks as RecordOcr's span overload. They must stay in step, so
        // a frame that cannot be evaluated also cannot become a baseline. Example: width 16,
        // height 8 needs at least 128 bytes.
        if (grayscale.IsEmpty || width <= 0 || height <= 0
            || grayscale.Length < width * height)
            return new LastOcrImageComparisonResult(0.0, false, "empty_input");

        // The descriptor is built here from the raw frame. The byte[] overload is then reused so
        // threshold and baseline handling live in one place; the threshold is checked twice as a
        // result.
        byte[] descriptor = ImageStabilityDetector.ComputeDescriptor(grayscale, width, height);
        return Evaluate(descriptor, threshold);
    }

    /// <summary>
    /// Record the descriptor of the frame used in a successful OCR
    /// pass. Next call to <see cref="Evaluate(byte[], double)"/>
    /// compares against this reference.
    ///
    /// <para>Null / empty input is silently ignored — never clobber a
    /// valid baseline with a malformed one. Callers that want to
    /// reset deliberately use <see cref="Reset"/>.</para>
    /// </summary>
    public void RecordOcr(byte[]? descriptor)
    {
        // The invalid-input check returns before the assignment, so a bad input leaves the prior
        // baseline intact. Clearing the baseline is deliberately only possible through Reset.
        if (descriptor is null || descriptor.Length == 0)
            return;
        _lastOcrDescriptor = descriptor;
    }

    /// <summary>
    /// Convenience overload that computes the Gray128 descriptor from
    /// a raw grayscale buffer and records it. Inputs that fail
    /// descriptor-shape validation are silently ignored (no
    /// baseline mutation).
    /// </summary>
    public void RecordOcr(ReadOnlySpan<byte> grayscale, int width, int height)
    {
        // A malformed span returns before anything is computed, so the existing baseline survives,
        // matching the byte[] overload.
        if (grayscale.IsEmpty || width <= 0 || height <= 0
            || grayscale.Length < width * height)
            return;

        _lastOcrDescriptor = ImageStabilityDetector.ComputeDescriptor(grayscale, width, height);
    }

    /// <summary>
    /// Wipe the recorded baseline. Used by callers at session
    /// boundary (e.g. user toggles the gate OFF then ON again, or
    /// orchestrator restart) so the first frame after the boundary
    /// always OCRs cleanly. Not needed on normal scene-change
    /// continuity — the "no_baseline" branch handles that.
    /// </summary>
    public void Reset()
    {
        // After this runs, HasBaseline is false and the next Evaluate returns "no_baseline".
        _lastOcrDescriptor = null;
    }

    /// <summary>
    /// Format a comparison result as a single-line log message for
    /// the orchestrator. Always emits; callers gate output on
    /// <c>DebugLogging</c> (mirror of <c>ImageStabilityDetector.
    /// FormatStabilityLog</c> pattern).
    /// </summary>
    public static string FormatComparisonLog(LastOcrImageComparisonResult result)
    {
        // The result is a reference type here, so null is rejected up front rather than failing
        // mid-format.
        if (result is null)
            throw new ArgumentNullException(nameof(result));
        // Similarity is printed with three decimals, e.g. 0.97345 becomes "0.973". The skip flag
        // is spelled out in lowercase so log parsers see "true"/"false" rather than .NET's "True".
        return
            $"[ocr-consistency] similarity={result.Similarity:F3} " +
            $"skipOcr={(result.ShouldSkipOcr ? "true" : "false")} " +
            $"reason={result.Reason}";
    }
}
