using System;
using System.Collections.Generic;
using System.Linq;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Voice segment aggregator — pure-logic module for the sentence-level
/// commit logic. Without it, subtitles would pop per ASR segment,
/// producing 2-3 transient chunks per sentence.
///
/// Why this exists:
///   ASR splits speech at natural pauses, NOT sentence boundaries.
///   User says:  "สวัสดีครับ กำลังลอง subtitle อยู่นะครับ ไม่รู้ว่าเป็นไง"
///   Result without aggregator:
///       segment 1: "สวัสดีครับ"
///       segment 2: "กำลังลอง subtitle อยู่นะครับ"
///       segment 3: "ไม่รู้ว่าเป็นไง"   (ASR maybe separates)
///
/// Algorithm:
///   1. Each segment is appended to a BUFFER (not committed).
///   2. Commit fires when ANY of:
///        - PunctuationCommit enabled and ends with sentence ender (.?!)
///        - buffer.Length ≥ MaxCombinedChars (runaway safety)
///        - word count ≥ MinWordsToCommit
///        - char count ≥ MinCharsToCommit
///        - Thai char count ≥ MinThaiCharsToCommit (CJK fallback)
///   3. Time-driven fallbacks via OnTick:
///        - nowMs - lastSegmentAtMs ≥ SilenceCommitMs → commit silent pause
///        - nowMs - bufferStartedAtMs ≥ MaxBufferWaitMs → commit on staleness
///
/// Plus noise reduction:
///   - Very short fillers ("อืม", "เอ่อ", "uh", "um") are dropped when
///     nothing is buffered; otherwise they fold into the current buffer.
///
/// Sync, no I/O, no UI, no audio.
/// </summary>
public static class VoiceSegmentAggregator
{
    /// <summary>
    /// Tunable thresholds. All timing fields are in milliseconds.
    /// Defaults calibrated for casual conversational Thai at the
    /// subtitle layer: short enough that the user sees the answer
    /// quickly, long enough that 1-2 word ASR bursts get folded in.
    /// </summary>
    public sealed record Config(
        int MinWordsToCommit = 3,
        int MinCharsToCommit = 12,
        int MinThaiCharsToCommit = 8,
        int MaxBufferWaitMs = 2500,
        int SilenceCommitMs = 1200,
        bool PunctuationCommit = true,
        int MaxCombinedChars = 180,
        bool IgnoreVeryShortFillers = true);

    /// <summary>
    /// Snapshot of the aggregator's mutable state. Immutable — caller
    /// passes the old one in and gets a new one out via <see cref="Decision.NewState"/>.
    /// </summary>
    public sealed record State(
        string Previous = "",
        string CurrentStable = "",
        string PendingAppend = "",
        long LastSegmentAtMs = 0,
        long BufferStartedAtMs = 0,
        long LastCommittedAtMs = 0,
        // Original-language counterparts. Mirrors Previous/CurrentStable/
        // PendingAppend but holds the source-language text that triggered
        // each translation. They stay empty when no original text is fed in.
        string PreviousOriginal = "",
        string CurrentStableOriginal = "",
        string PendingOriginal = "");

    /// <summary>
    /// Reset state used at session start. Equivalent to
    /// <c>new VoiceSegmentAggregator.State()</c> but reads as intent.
    /// </summary>
    public static readonly State Empty = new();

    /// <summary>
    /// Default config used when callers don't supply one. Same instance
    /// is reused across calls (records are immutable), but exposed as a
    /// readonly static so consumers can compare cheaply if needed.
    /// </summary>
    public static readonly Config Default = new();

    /// <summary>
    /// Outcome of a single ingest call. The caller switches on
    /// <see cref="Action"/> to decide whether to swap visible text.
    /// </summary>
    public sealed record Decision(
        State NewState,
        Action Action,
        string? CommittedText,
        // Source-language sentence that was committed this tick (when
        // Action is Committed), so callers can show it without reaching
        // into NewState.
        string? CommittedOriginalText = null)
    {
        /// <summary>
        /// Buffered counts as a change, so callers that act only on Changed also react to every
        /// buffered fragment, not just to commits.
        /// </summary>
        public bool Changed => Action != Action.Ignored;
    }

    public enum Action
    {
        /// <summary>Segment dropped by short-filler / empty filter — caller does nothing.</summary>
        Ignored,
        /// <summary>Buffered but not committed — caller may optionally surface buffer as Previous.</summary>
        Buffered,
        /// <summary>Buffer committed — caller should swap CommittedText into the visible panel.</summary>
        Committed,
    }

    // ── Public API ──

    /// <summary>
    /// Ingest a single ASR segment. Returns a Decision — the caller is
    /// responsible for persisting NewState back into whatever store it
    /// keeps. Pure function over (segmentText, nowMs, oldState, cfg).
    /// </summary>
    public static Decision OnSegment(
        string segmentText,
        long nowMs,
        State state,
        Config? config = null)
    {
        var cfg = config ?? Default;
        string incoming = (segmentText ?? string.Empty).Trim();
        if (incoming.Length == 0)
        {
            return new Decision(state, Action.Ignored, CommittedText: null);
        }

        // Drop tiny fillers — but only when nothing's buffered. Buffered
        // fillers stay so common utterances like "uh, hmm ... hello" don't
        // get split into 3 commits.
        if (cfg.IgnoreVeryShortFillers
            && string.IsNullOrEmpty(state.PendingAppend)
            && IsFiller(incoming))
        {
            return new Decision(state, Action.Ignored, CommittedText: null);
        }

        // First fragment of a new buffer marks the start time. Used for
        // the MaxBufferWaitMs staleness fallback.
        string combined = ComposeAppended(state.PendingAppend, incoming);
        // Keyed on the pending buffer being empty, not on BufferStartedAtMs, because a commit
        // resets that field to 0 and 0 is also a valid clock value.
        long bufferStartedAt = string.IsNullOrEmpty(state.PendingAppend)
            ? nowMs
            : state.BufferStartedAtMs;

        // A commit triggered here goes through CommitBuffer, which sets BufferStartedAtMs back to
        // 0. The bufferStartedAt computed above only feeds the staleness check in OnTick while the
        // text stays buffered.
        if (ShouldCommit(combined, nowMs, bufferStartedAt, cfg))
        {
            // Commits whatever original text has been collected so far. Original text that arrives
            // after this segment is attributed to the next sentence.
            return CommitBuffer(combined, state.PendingOriginal, nowMs, state);
        }

        return new Decision(
            state with
            {
                PendingAppend = combined,
                LastSegmentAtMs = nowMs,
                BufferStartedAtMs = bufferStartedAt,
            },
            Action.Buffered,
            CommittedText: null);
    }

    /// <summary>
    /// Ingest the source-language text behind a segment. It is only
    /// appended to the pending original buffer; commits are driven by
    /// <see cref="OnSegment"/> and <see cref="OnTick"/>.
    /// </summary>
    public static Decision OnOriginalSegment(
        string originalText,
        long nowMs,
        State state,
        Config? _config = null)
    {
        // The filler filter is not applied here, so a filler's source text can still be buffered
        // even when its translated segment was ignored.
        string incoming = (originalText ?? string.Empty).Trim();
        if (incoming.Length == 0)
        {
            return new Decision(state, Action.Ignored, CommittedText: null);
        }

        string combined = ComposeAppended(state.PendingOriginal, incoming);
        // Returns Buffered even though only the original-text buffer changed. Because Changed is
        // true, callers that redraw on Changed will redraw here too.
        return new Decision(
            state with { PendingOriginal = combined },
            Action.Buffered,
            CommittedText: null);
    }

    /// <summary>
    /// Periodic tick that only fires time-driven commits. NO current
    /// behaviour appends text — the caller separately decides whether
    /// to discard the buffer when audio target stops.
    /// </summary>
    public static Decision OnTick(
        long nowMs,
        State state,
        Config? config = null)
    {
        var cfg = config ?? Default;
        if (string.IsNullOrEmpty(state.PendingAppend))
        {
            return new Decision(state, Action.Ignored, CommittedText: null);
        }

        // Both ages assume the same monotonic millisecond clock that OnSegment used. A clock that
        // goes backwards gives negative ages, and then neither timeout fires.
        long silentMs = nowMs - state.LastSegmentAtMs;
        long bufferAgeMs = nowMs - state.BufferStartedAtMs;

        // Silence measures the gap since the last fragment, while buffer age measures the time
        // since the first one. With the defaults, steady 1-second bursts never reach the 1200 ms
        // silence limit but are still committed once the buffer is 2500 ms old.
        if (silentMs >= cfg.SilenceCommitMs || bufferAgeMs >= cfg.MaxBufferWaitMs)
        {
            // Only a non-empty PendingAppend gets here. If the buffer held only original text,
            // OnTick returns Ignored and that text waits for the next translated segment.
            return CommitBuffer(state.PendingAppend, state.PendingOriginal, nowMs, state);
        }

        return new Decision(state, Action.Ignored, CommittedText: null);
    }

    // ── Helpers ──

    /// <summary>
    /// Words and pure-noise tokens that are dropped when they arrive on
    /// their own with nothing buffered. ASR of normal speech often
    /// produces these as their own segments.
    /// </summary>
    public static readonly IReadOnlySet<string> Fillers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Thai
        "อืม", "เอ่อ", "อ่า", "ใช่", "ครับ", "ค่ะ", "ฮะ", "หืม", "ว่าไง",
        // English
        "uh", "um", "hmm", "yes", "yeah", "okay", "ok", "hey",
    };

    /// <summary>End-of-sentence markers across Latin + CJK punctuation.</summary>
    public static readonly IReadOnlySet<char> SentenceEnders = new HashSet<char>
    {
        '.', '?', '!',
        '。', '？', '！',
        '…',
    };

    public static bool IsFiller(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string trimmed = text.Trim();
        // Drop common trailing punctuation before the dictionary lookup
        // so "อืม?" still matches "อืม".
        if (trimmed.Length > 1
            && SentenceEnders.Contains(trimmed[^1]))
        {
            trimmed = trimmed[..^1];
        }
        return Fillers.Contains(trimmed);
    }

    public static bool ShouldCommit(
        string buffer,
        long nowMs,
        long bufferStartedAtMs,
        Config cfg)
    {
        // Order matters only for readability, since every rule returns true. The cheaper
        // punctuation and length checks run before the counting passes.
        if (string.IsNullOrWhiteSpace(buffer)) return false;

        // Punctuation: “こんにちは。” /  “สวัสดี。” still fires a commit
        // even with one tiny word — punctuation is itself a sentence signal.
        if (cfg.PunctuationCommit && EndsWithSentenceEnder(buffer))
        {
            return true;
        }

        // Safety valve for runaway long buffers (e.g. ASR garbage
        // streaming for tens of seconds without a pause).
        if (buffer.Length >= cfg.MaxCombinedChars)
        {
            return true;
        }

        // Because a Thai run with no spaces counts as a single word, this rule mostly fires on
        // spaced Latin text. Thai text is caught by the Thai-character rule below.
        if (CountWords(buffer) >= cfg.MinWordsToCommit)
        {
            return true;
        }

        var (thaiChars, totalChars) = CountChars(buffer);
        // Example with the defaults: "สวัสดีครับ" has 10 Thai code units, 10 ≥ 8, so it commits on
        // its own even though it counts as one word. Combining vowel and tone marks count as
        // characters too.
        if (thaiChars >= cfg.MinThaiCharsToCommit)
        {
            return true;
        }
        // The total excludes whitespace. "hi there bob" has 10 non-space characters, so it commits
        // through the word rule (3 words), not this one.
        if (totalChars >= cfg.MinCharsToCommit)
        {
            return true;
        }

        return false;
    }

    /// <summary>Whitespace-separated word count. Empty / whitespace = 0.</summary>
    public static int CountWords(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        int count = 0;
        bool inWord = false;
        // Thai has no spaces between words, so a Thai run counts as one word.
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c)) inWord = false;
            else if (!inWord) { inWord = true; count++; }
        }
        return count;
    }

    /// <summary>Counts Thai characters + total non-whitespace characters.</summary>
    public static (int ThaiChars, int TotalChars) CountChars(string? text)
    {
        int thai = 0, total = 0;
        foreach (char c in text ?? string.Empty)
        {
            if (char.IsWhiteSpace(c)) continue;
            total++;
            // The Thai Unicode block covers U+0E00 to U+0E7F. Other CJK scripts are counted only
            // in total, so they rely on MinCharsToCommit.
            if (c >= '\u0E00' && c <= '\u0E7F') thai++;
        }
        return (thai, total);
    }

    public static bool EndsWithSentenceEnder(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string trimmed = text.TrimEnd();
        return trimmed.Length > 0 && SentenceEnders.Contains(trimmed[^1]);
    }

    public static string ComposeAppended(string? buffer, string? fragment)
    {
        // Returns fragment as given, which may be null. Both callers pass a trimmed, non-empty
        // fragment.
        if (string.IsNullOrEmpty(buffer)) return fragment!;
        if (string.IsNullOrEmpty(fragment)) return buffer;
        // Single space join. Buffer end + fragment.
        return buffer + " " + fragment;
    }

    /// <summary>
    /// Shared commit step: the buffer becomes Current; the old Current
    /// becomes Previous; the stability transition starts ticking from
    /// now (LastCommittedAtMs).
    /// Pairs the translation buffer with its original-language counterpart.
    /// </summary>
    private static Decision CommitBuffer(string translationBuffer, string? originalBuffer, long nowMs, State state)
    {
        string translationTrimmed = translationBuffer.Trim();
        string originalTrimmed = (originalBuffer ?? string.Empty).Trim();
        // Previous and CurrentStable shift together, so the display always shows the last two
        // committed sentences. The original-text fields shift in step with them, even when they
        // are empty.
        var next = state with
        {
            Previous = state.CurrentStable,
            CurrentStable = translationTrimmed,
            PendingAppend = string.Empty,
            PreviousOriginal = state.CurrentStableOriginal,
            CurrentStableOriginal = originalTrimmed,
            PendingOriginal = string.Empty,
            LastSegmentAtMs = nowMs,
            BufferStartedAtMs = 0,
            LastCommittedAtMs = nowMs,
        };
        return new Decision(next, Action.Committed, translationTrimmed, originalTrimmed);
    }
}
