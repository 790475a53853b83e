using System;
using System.Threading;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Per-generation monotonic cycle guard for sidecar OCR requests. Issues
/// ordered <see cref="OcrRequestId"/> tokens and decides whether a particular
/// response id is stale (lower cycle than the last accepted cycle for the
/// current generation, or an entirely older generation) and should be
/// discarded before the overlay redraws.
///
/// Part of the sidecar / overlay execution model.
///
/// Why this lives in Core (not WPF):
///   The classic sidecar runner occasionally flushes an older OCR response
///   after a newer one has already been dispatched (the "後勝ち" pattern).
///   Without a shared cycle counter, the overlay would have to re-compare
///   text strings, which breaks down once the RecognitionCorrection
///   layer starts rewriting the text on-the-fly. Stamping each
///   request with a monotonic id and comparing ids is the simplest, most
///   deterministic approach.
///
/// Why the guard is mutated under a lock:
///   At least three different host paths can stamp requests / call
///   MarkAccepted concurrently (the OCR continuous timer, the manual trigger
///   handler, and the WPF dispatcher thread). Issuing, accepting and the
///   generation reset each span several fields, so they share one lock;
///   otherwise an id could pair one generation with another's cycle.
///
/// Why generations are wiped on StartNewGeneration:
///   When the focused process changes the sidecar restarts and the cycle
///   counter coming out of the new OCR instance resets to 1. If we kept the
///   old generation's monotonic high-water mark, every response from the
///   freshly restarted sidecar would look stale. Resetting the per-generation
///   counters at the same time we bump the generation id keeps the semantics
///   "newest of the current process window wins".
/// </summary>
public sealed class OcrCycleGuard
{
    private long _generationId;
    private long _lastIssuedCycleId;
    private long _lastAcceptedCycleId;
    private readonly object _gate = new();

    /// <summary>Current active generation id.</summary>
    public long GenerationId => Interlocked.Read(ref _generationId);

    /// <summary>Highest cycle id ever issued in the current generation.</summary>
    public long LastIssuedCycleId => Interlocked.Read(ref _lastIssuedCycleId);

    /// <summary>
    /// Highest cycle id ever marked as accepted in the current generation.
    /// </summary>
    public long LastAcceptedCycleId => Interlocked.Read(ref _lastAcceptedCycleId);

    /// <summary>
    /// Stamp the next cycle. Bumps the per-generation cycle counter atomically
    /// and returns the new id paired with the current generation. The id is
    /// what the host should attach to its outgoing request.
    /// </summary>
    public OcrRequestId IssueNext()
    {
        // The counter is bumped and the generation read under the same lock StartNewGeneration
        // takes, so a cycle is always paired with the generation it was counted in.
        lock (_gate)
        {
            var cycle = Interlocked.Increment(ref _lastIssuedCycleId);
            var gen = Interlocked.Read(ref _generationId);
            return new OcrRequestId(gen, cycle);
        }
    }

    /// <summary>
    /// Decide whether a response id is stale and should be discarded before
    /// reaching the overlay.
    ///
    /// Stale when EITHER:
    ///   • the response's GenerationId differs from the active generation
    ///     (e.g. response was issued before StartNewGeneration ran), or
    ///   • the response's CycleId is not strictly greater than
    ///     LastAcceptedCycleId for the current generation.
    /// </summary>
    public bool IsStale(OcrRequestId responseId)
    {
        var currentGen = Interlocked.Read(ref _generationId);
        // Any generation mismatch is stale, including a response that claims a newer generation
        // than the current one.
        if (responseId.GenerationId != currentGen)
        {
            return true;
        }

        var accepted = Interlocked.Read(ref _lastAcceptedCycleId);
        // Strictly greater is required, so accepting a cycle makes a second response with the same
        // id stale.
        return responseId.CycleId <= accepted;
    }

    /// <summary>
    /// Record <paramref name="acceptedId"/> as the new high-water mark for the
    /// current generation. Idempotent: a lower cycle for the same generation
    /// is silently ignored (the CAS loop keeps the max). A response from a
    /// non-current generation is ignored entirely (callers should have
    /// filtered it via <see cref="IsStale"/> first).
    /// </summary>
    public void MarkAccepted(OcrRequestId acceptedId)
    {
        // The generation check and the loop below run under the same lock StartNewGeneration
        // takes, so an old cycle cannot be written into a freshly reset accepted mark.
        lock (_gate)
        {
            var currentGen = Interlocked.Read(ref _generationId);
            if (acceptedId.GenerationId != currentGen)
            {
                return;
            }

            // CAS loop: only raise the high-water mark, never lower it. Under
            // contention we retry until either we win the swap or the value has
            // already advanced past our cycle (in which case we return without
            // writing).
            while (true)
            {
                var current = Interlocked.Read(ref _lastAcceptedCycleId);
                // Returning when the cycle is less than or equal to the current mark keeps the value
                // monotonic: accepting 5 and then 3 leaves 5.
                if (acceptedId.CycleId <= current)
                {
                    return;
                }

                // CompareExchange writes only when the value is still the one just read; any other
                // result means another thread moved it, and the loop tries again.
                if (Interlocked.CompareExchange(
                        ref _lastAcceptedCycleId,
                        acceptedId.CycleId,
                        current) == current)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Bump the generation and reset the cycle counter and accepted cycle to
    /// zero. Used when the focused process restarts so the next id issued
    /// onwards starts fresh under the new generation.
    /// </summary>
    public void StartNewGeneration()
    {
        // The generation is bumped before the counters are reset, so a response from the previous
        // generation fails the generation check in IsStale no matter what its cycle is.
        // The three steps run under the lock IssueNext and MarkAccepted take, so no id can pair
        // a new generation with an old-generation cycle number.
        lock (_gate)
        {
            _ = Interlocked.Increment(ref _generationId);
            _ = Interlocked.Exchange(ref _lastIssuedCycleId, 0);
            _ = Interlocked.Exchange(ref _lastAcceptedCycleId, 0);
        }
    }

    /// <summary>
    /// Reset the guard to its initial state (generation = 0, cycles = 0).
    /// Intended for tests and for sidecar full-restart fallbacks; production
    /// callers almost always want <see cref="StartNewGeneration"/> instead.
    /// </summary>
    public void Reset()
    {
        // Reset returns the generation to 0, so ids issued before the reset with generation 0 pass
        // the generation check again.
        lock (_gate)
        {
            _ = Interlocked.Exchange(ref _generationId, 0);
            _ = Interlocked.Exchange(ref _lastIssuedCycleId, 0);
            _ = Interlocked.Exchange(ref _lastAcceptedCycleId, 0);
        }
    }

    /// <summary>
    /// Format a sidecar timing into the project's
    /// <c>[sidecar-timing]</c> log line so both the classic runner and the
    /// persistent runner share an identical wire format. This is what
    /// <c>gameOCR\verify\verify-phase1-sidecar.ps1</c> parses to find the new
    /// per-phase timing markers.
    ///
    /// The caller is responsible for actually emitting the line (the Core
    /// assembly stays free of WPF + <c>System.Diagnostics.Trace</c>
    /// dependencies). Example:
    /// <code>
    /// var line = OcrCycleGuard.FormatTimingLog(id, timing, outcome: "fresh_fire");
    /// Trace.WriteLine(line);
    /// </code>
    /// </summary>
    /// <param name="id">The cycle id the request was stamped with.</param>
    /// <param name="timing">
    /// Timing returned by the sidecar. May carry the <c>-1</c> sentinel
    /// when the sidecar predates these timing fields (back-compat path).
    /// </param>
    /// <param name="outcome">
    /// One of <c>fresh_fire</c>, <c>trigger_fire</c>, <c>stale_dropped</c>,
    /// <c>superseded</c>. Free-form string but reserve the canonical
    /// vocabulary above for log-parser stability.
    /// </param>
    /// <returns>
    /// One log line (no trailing newline). Format:
    /// <c>[sidecar-timing] gen=N cycle=M queueMs=Q processMs=P totalMs=T outcome=S</c>.
    /// </returns>
    public static string FormatTimingLog(
        OcrRequestId id,
        SidecarRequestTiming timing,
        string outcome)
    {
        if (timing is null)
        {
            throw new ArgumentNullException(nameof(timing));
        }
        if (string.IsNullOrEmpty(outcome))
        {
            throw new ArgumentException("outcome must not be empty", nameof(outcome));
        }

        // The key order and names make up the parsed wire format; renaming or reordering them
        // changes what log parsers see.
        return $"[sidecar-timing] gen={id.GenerationId} cycle={id.CycleId} "
            + $"queueMs={timing.QueueMs} processMs={timing.ProcessMs} totalMs={timing.TotalMs} "
            + $"outcome={outcome}";
    }
}
