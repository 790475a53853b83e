using System.Text;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>
/// Pure editing operations over a list of <see cref="SubtitleCue"/>: shift
/// one cue, shift everything, delete, merge with the next, split at a point,
/// and keep the list in timeline order. Everything here is framework-free
/// (no UI, no threading) so it is fully unit-testable.
///
/// Split cuts on recorded word boundaries and keeps each
/// <see cref="SubtitleWord"/>'s timing intact instead of flattening the cue
/// into an even per-character spread.
/// </summary>
public static class SubtitleEditor
{
    // ===================================================================
    // Timeline shifts
    // ===================================================================

    /// <summary>Move every cue by <paramref name="deltaSec"/> (negative moves
    /// back). Ends are kept at least 50ms after their start; starts are
    /// clamped to the timeline origin. Word timings are re-spread across
    /// each cue's new interval.</summary>
    public static void ShiftAll(IList<SubtitleCue> cues, double deltaSec)
    {
        foreach (var cue in cues)
        {
            // Starts are clamped to zero first, so a cue pushed before the origin keeps an end at
            // least 50ms past its clamped start. For example start 0.2, end 0.3 and delta -0.5
            // gives start 0 and end 0.05.
            var s = Math.Max(0, cue.StartSec + deltaSec);
            var e = Math.Max(s + 0.05, cue.EndSec + deltaSec);
            SetTiming(cue, s, e);
        }
    }

    // ===================================================================
    // Ordering
    // ===================================================================

    /// <summary>Insert a cue keeping the list sorted by start time.
    /// Ties keep insertion order. Returns the index used.</summary>
    public static int InsertInOrder(List<SubtitleCue> cues, SubtitleCue cue)
    {
        // The first cue that starts strictly later is the insertion point, so a new cue goes after
        // every cue with an equal start. When no cue starts later, FindIndex returns -1 and the
        // cue is appended.
        var i = cues.FindIndex(c => c.StartSec > cue.StartSec);
        if (i < 0)
            i = cues.Count;
        cues.Insert(i, cue);
        return i;
    }

    // ===================================================================
    // Timing + text edits
    // ===================================================================

    /// <summary>Set a cue's interval, keeping at least 50ms on screen and
    /// re-spreading word timings across the new interval.</summary>
    public static void SetTiming(SubtitleCue cue, double startSec, double endSec)
    {
        // An inverted or zero-length interval is widened to 50ms past the start rather than
        // rejected.
        if (endSec <= startSec)
            endSec = startSec + 0.05;
        cue.StartSec = startSec;
        cue.EndSec = endSec;
        cue.Words = SubtitleCueBuilder.DistributeWordTimings(cue.Text, startSec, endSec);
    }

    /// <summary>Hard line-break limit: a cue is ≤ <see cref="MaxManualLines"/>
    /// lines regardless of width.</summary>
    public const int MaxManualLines = 4;

    /// <summary>Set the text from manual line breaks: one line per '\n' —
    /// UNWRAPPED, so an hand-broken 2-line cue stays exactly 2 lines and the
    /// wrapper never adds a 3rd. Anything past the 4-line limit folds the
    /// overflow into the last line (as a space), then word timings are
    /// re-spread.</summary>
    public static void SetText(SubtitleCue cue, string text)
    {
        var lines = (text ?? string.Empty).Replace("\r", string.Empty)
            .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count > MaxManualLines)
            lines = lines.Take(MaxManualLines - 1).Append(string.Join(" ", lines.Skip(MaxManualLines - 1))).ToList();
        cue.Text = string.Join("\n", lines);
        cue.Words = SubtitleCueBuilder.DistributeWordTimings(cue.Text, cue.StartSec, cue.EndSec);
    }

    /// <summary>Rebalance a cue into <paramref name="n"/> lines (1..4),
    /// evenly, via the line wrapper. '\n' line breaks are FLATTENED first
    /// (see <see cref="JoinManualLines"/>) because wrapping works off the
    /// per-word timings, which ignore manual breaks.</summary>
    public static void SplitIntoLines(SubtitleCue cue, int n)
    {
        n = Math.Clamp(n, 1, MaxManualLines);
        var flat = JoinManualLines(cue.Text);
        if (n == 1)
        {
            SetText(cue, flat);
            return;
        }
        var timed = new SubtitleCue
        {
            Text = flat,
            StartSec = cue.StartSec,
            EndSec = cue.EndSec,
            Words = SubtitleCueBuilder.DistributeWordTimings(flat, cue.StartSec, cue.EndSec),
        };
        var visual = SubtitleCueBuilder.VisualLength(flat);
        // The width is the visual length divided by n, rounded up, and never below 1. For example
        // visual 25 with n = 3 gives width 9. The wrapper can still return fewer lines than n.
        var wrapped = SubtitleLineWrapper.Wrap(timed, Math.Max(1, (int)Math.Ceiling(visual / (double)n)), n);
        // Each wrapped line is rebuilt from its word texts and trimmed, so a leading boundary
        // space on a word does not survive at the start of a line.
        SetText(cue, string.Join("\n", wrapped.Select(l => string.Concat(l.Select(w => w.Text)).Trim())));
    }

    /// <summary>Join manually authored lines: a line's end CONTINUES the next
    /// line (no separator) when both sides of the boundary are Thai, since
    /// Thai is written without inter-word spaces. Other joins keep one
    /// space.</summary>
    public static string JoinManualLines(string text)
    {
        var lines = (text ?? string.Empty).Replace("\r", string.Empty)
            .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // Only the Thai block U+0E00..U+0E7F counts here. CJK boundaries still get a space in this
        // join, unlike JoinTexts.
        bool IsThai(char ch) => ch >= 0x0E00 && ch <= 0x0E7F;
        if (lines.Count == 0)
            return string.Empty;
        var sb = new System.Text.StringBuilder(lines[0]);
        for (var i = 1; i < lines.Count; i++)
        {
            // Blank lines were dropped and the rest trimmed, so sb[^1] and lines[i][0] always
            // exist.
            if (!(IsThai(sb[^1]) && IsThai(lines[i][0])))
                sb.Append(' ');
            sb.Append(lines[i]);
        }
        return sb.ToString();
    }

    // ===================================================================
    // Structural edits
    // ===================================================================

    /// <summary>Split the cue at <paramref name="index"/> at an absolute second.
    /// The cue's word timings are realigned first (<see cref="RealignWords"/>),
    /// then the cut snaps to the word boundary whose recorded start is nearest;
    /// the word is handed over WHOLE and both halves are rebuilt from the kept
    /// words (<see cref="SubtitleCueBuilder.JoinWords"/> supplies the boundary
    /// space) with their timings intact. False and unchanged when the cut is
    /// out of range, or the cue has fewer than two words.</summary>
    public static bool Split(IList<SubtitleCue> cues, int index, double atSec)
    {
        if (index < 0 || index >= cues.Count)
            return false;
        var cue = cues[index];
        if (atSec <= cue.StartSec || atSec >= cue.EndSec)
            return false;

        // Heal the cue first when its timings drifted off its text; otherwise
        // the snap below picks a boundary that breaks the text in half.
        var old = RealignWords(cue);

        // A single word has no inner boundary to cut at.
        if (old.Count < 2)
            return false;
        // Cut at the recorded word boundary nearest the split point, so each
        // half's end/start coincide exactly with the word it takes.
        var cutAt = 1;
        var best = double.MaxValue;
        // The search starts at word 1, so the left half always keeps at least one word. Only a
        // strictly smaller distance moves the cut, so on a tie the earlier boundary wins.
        for (var i = 1; i < old.Count; i++)
        {
            var d = Math.Abs(old[i].StartSec - atSec);
            if (d < best) { best = d; cutAt = i; }
        }
        var left = old.Take(cutAt).ToList();
        var right = old.Skip(cutAt).ToList();
        if (left.Count == 0 || right.Count == 0)
            return false;
        // Rebuild the TEXT from the same words so effects reading cue.Text and
        // effects reading the word timings show the same syllables.
        var first = new SubtitleCue
        {
            StartSec = cue.StartSec,
            EndSec = right[0].StartSec,
            Text = SubtitleCueBuilder.JoinWords(left),
            Words = left,
            Speaker = cue.Speaker,
            FxPresetId = cue.FxPresetId,
            FxAnimation = cue.FxAnimation,
        };
        var second = new SubtitleCue
        {
            StartSec = right[0].StartSec,
            EndSec = cue.EndSec,
            Text = SubtitleCueBuilder.JoinWords(right),
            Words = right,
            Speaker = cue.Speaker,
            FxPresetId = cue.FxPresetId,
            FxAnimation = cue.FxAnimation,
        };
        cues[index] = first;
        cues.Insert(index + 1, second);
        return true;
    }

    /// <summary>Merge the cue at <paramref name="index"/> with the one after it
    /// into one covering both spans. The recorded word timings of both are kept;
    /// only when neither has any are timings spread evenly over the merged
    /// text. False when that is the last cue.</summary>
    public static bool Merge(IList<SubtitleCue> cues, int index)
    {
        if (index < 0 || index + 1 >= cues.Count)
            return false;
        var a = cues[index];
        var b = cues[index + 1];
        // Word lists are joined in list order. When b starts before a, the merged words are out of
        // time order while the interval runs from the earlier start.
        var mergedWords = a.Words.Concat(b.Words).ToList();
        var merged = new SubtitleCue
        {
            StartSec = Math.Min(a.StartSec, b.StartSec),
            EndSec = Math.Max(a.EndSec, b.EndSec),
            Speaker = a.Speaker,
            FxPresetId = a.FxPresetId,
            FxAnimation = a.FxAnimation,
        };
        // FX preset and animation come from the first cue only, and b's settings are dropped.
        merged.Text = JoinTexts(a.Text, b.Text);
        // Keep the per-word timings the source supplied: they are what the
        // karaoke / word-highlight effects follow.
        merged.Words = mergedWords.Count > 0
            ? mergedWords
            : SubtitleCueBuilder.DistributeWordTimings(merged.Text, merged.StartSec, merged.EndSec);
        cues[index] = merged;
        cues.RemoveAt(index + 1);
        return true;
    }

    /// <summary>Merge the whole contiguous run <paramref name="first"/>..
    /// <paramref name="last"/> into one cue by repeatedly merging the cue at
    /// <paramref name="first"/> with its successor.
    /// False when the range is out of bounds or a single cue.</summary>
    public static bool MergeRange(IList<SubtitleCue> cues, int first, int last)
    {
        if (first < 0 || last >= cues.Count || last <= first)
            return false;
        // Each pass merges the cue at first with its successor, so the run shrinks by one per
        // pass. last - first passes consume exactly the range.
        for (var i = last; i > first; i--)
            if (!Merge(cues, first))
                return false; // can't happen for an in-range i, but never loop blind
        return true;
    }

    // ===================================================================
    // Word-timing recovery
    // ===================================================================

    /// <summary>Recompute a cue's word timings from its text and its recorded
    /// word timings. The recorded words are concatenated and the cue text is
    /// located inside them; each text token then takes its start and end by
    /// interpolating inside the recorded words that hold its first and last
    /// non-space characters. Callers persist the result.
    ///
    /// With no recorded words, or when the text is not found in them, timings
    /// are spread evenly across the cue. When the word breaker is unavailable
    /// or the text is empty, the recorded words are returned unchanged.</summary>
    public static List<SubtitleWord> RealignWords(SubtitleCue cue)
    {
        var old = cue.Words;
        if (old.Count == 0)
            return SubtitleCueBuilder.DistributeWordTimings(cue.Text, cue.StartSec, cue.EndSec);
        // Without the word breaker the tokens rarely line up with the recorded
        // words, so the recorded timings are kept as they are.
        if (!WordBreaker.IsAvailable || string.IsNullOrEmpty(cue.Text))
            return old;
        var tokens = old.Select(w => w.Text).ToArray();
        var spoken = string.Concat(tokens);
        // Interpolate inside recorded word `at`, clamped to its own interval.
        double Lerp(int at, double frac) => old[at].StartSec + Math.Clamp(frac, 0, 1) * (old[at].EndSec - old[at].StartSec);

        // Matching is ordinal and uses the first occurrence only. A text repeated inside the
        // recorded words is aligned to its earliest copy.
        var match = spoken.IndexOf(cue.Text, StringComparison.Ordinal);
        if (match < 0)
            return SubtitleCueBuilder.DistributeWordTimings(cue.Text, cue.StartSec, cue.EndSec);

        // Character k of the concatenation belongs to token[charToken[k]]
        // (-1 for whitespace) and is its charOrd[k]-th non-space character.
        var charToken = new int[spoken.Length];
        var charOrd = new int[spoken.Length];
        var ord = new int[tokens.Length];
        for (int i = 0, c = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            for (var j = 0; j < token.Length; j++)
            {
                var ch = token[j];
                // Whitespace is marked -1 so it never supplies a time. charOrd still records the
                // count so far, but it is read only for non-space characters.
                charToken[c] = char.IsWhiteSpace(ch) ? -1 : i;
                charOrd[c] = ord[i];
                if (!char.IsWhiteSpace(ch))
                    ord[i]++;
                c++;
            }
        }

        var keep = new List<SubtitleWord>();
        var at = 0;
        var prevEnd = old[0].StartSec;
        // The tokens are assumed to concatenate back to cue.Text, so `at` advances to the token's
        // offset inside the matched span.
        foreach (var token in SubtitleCueBuilder.Tokenize(cue.Text))
        {
            var tokStart = match + at;
            var tokEnd = match + at + token.Length;
            at += token.Length;
            // The first and last characters with a recorded word give the
            // token's start and end; a token with none starts where the
            // previous one ended and takes no time.
            var s = -1;
            var e = -1;
            // The k < spoken.Length bound guards against tokens that run past the concatenation.
            for (var k = tokStart; k < tokEnd && k < spoken.Length; k++)
                if (charToken[k] >= 0)
                {
                    if (s < 0) s = k;
                    e = k;
                }
            // The fraction is ord-position over the word's non-space count. For example the 3rd of
            // 4 characters in a word spanning 1.0–2.0s starts at 1.5 and ends at 1.75.
            var s0 = s >= 0 ? Lerp(charToken[s], (double)charOrd[s] / ord[charToken[s]]) : prevEnd;
            var e0 = e >= 0 ? Lerp(charToken[e], (double)(charOrd[e] + 1) / ord[charToken[e]]) : s0;
            // A token that starts in a later recorded word than it ends cannot occur, but a token
            // with no timed characters collapses to zero length at prevEnd.
            if (e0 < s0)
                e0 = s0;
            keep.Add(new SubtitleWord(token, s0, e0));
            prevEnd = e0;
        }
        return keep.Count > 0 ? keep : old;
    }

    /// <summary>Split one oversized cue into up to <paramref name="n"/> cues
    /// (2..4), evenly by visual length, via the line wrapper: each new cue's
    /// words keep their realigned timing. Rebuilt cues carry the speaker and
    /// chosen FX. Returns the number of cues now in place of the original:
    /// 0 when the index is out of range, 1 when there is nothing to split
    /// into 2+.</summary>
    public static int SplitIntoCues(IList<SubtitleCue> cues, int index, int n)
    {
        if (index < 0 || index >= cues.Count)
            return 0;
        n = Math.Clamp(n, 2, MaxManualLines);
        var cue = cues[index];
        var timed = RealignWords(cue);
        // A trailing '\n' on a word becomes an INTER-WORD SPACE on the next
        // word, not an empty entry.
        var flat = new List<SubtitleWord>();
        for (var wi = 0; wi < timed.Count; wi++)
        {
            var w = timed[wi];
            // A break costs one space unless it separates two CJK (or Thai)
            // characters, which read as one run.
            var hadBreak = w.Text.EndsWith('\n');
            // TrimEnd drops ALL trailing '\n', so no break char is left on the
            // emitted word.
            var t = hadBreak ? w.Text.TrimEnd('\n') : w.Text;
            // A space is added only when the next word doesn't already begin with one and at least
            // one side of the break is outside the no-space scripts. Thai-to-Thai or CJK-to-CJK
            // breaks join directly.
            if (hadBreak && wi + 1 < timed.Count && t.Length > 0 && timed[wi + 1].Text.Length > 0 && timed[wi + 1].Text[0] != ' '
                && (!NoSpaceScript(t[^1]) || !NoSpaceScript(timed[wi + 1].Text[0])))
            {
                var nw = timed[wi + 1];
                timed[wi + 1] = new SubtitleWord(" " + nw.Text, nw.StartSec, nw.EndSec);
            }
            if (t.Length > 0) // never an empty entry
                flat.Add(new SubtitleWord(t, w.StartSec, w.EndSec));
        }
        if (flat.Count < 2)
            return 1;
        var spanCue = new SubtitleCue
        {
            Text = SubtitleCueBuilder.JoinWords(flat),
            StartSec = cue.StartSec,
            EndSec = cue.EndSec,
            Words = flat,
        };
        var visual = SubtitleCueBuilder.VisualLength(spanCue.Text);
        var wrapped = SubtitleLineWrapper.Wrap(spanCue, Math.Max(1, (int)Math.Ceiling(visual / (double)n)), n);
        if (wrapped.Count < 2)
            return 1;
        var rebuilt = new List<SubtitleCue>();
        for (var i = 0; i < wrapped.Count; i++)
        {
            var line = wrapped[i];
            var c = new SubtitleCue
            {
                Text = SubtitleCueBuilder.JoinWords(line),
                Words = line,
                Speaker = cue.Speaker,
                FxPresetId = cue.FxPresetId,
                FxAnimation = cue.FxAnimation,
                StartSec = i == 0 ? cue.StartSec : line[0].StartSec,
                EndSec = i == wrapped.Count - 1 ? cue.EndSec : wrapped[i + 1][0].StartSec,
            };
            // Words with equal starts can give a zero-length piece. It is widened to 50ms, which
            // may then overlap the next piece.
            if (c.EndSec <= c.StartSec)
                c.EndSec = c.StartSec + 0.05;
            rebuilt.Add(c);
        }
        // The original cue is replaced in place, and the pieces keep their order at
        // index..index+count-1.
        cues.RemoveAt(index);
        for (var i = 0; i < rebuilt.Count; i++)
            cues.Insert(index + i, rebuilt[i]);
        return rebuilt.Count;
    }

    // ===================================================================
    // Validation
    // ===================================================================

    /// <summary>True when <paramref name="ch"/> belongs to a script written
    /// without inter-word spaces (Thai, kana/CJK ideographs, Hangul
    /// syllables) — the boundary between two such characters joins
    /// WITHOUT a space.</summary>
    private static bool NoSpaceScript(char ch) =>
        (ch >= '\u0E00' && ch <= '\u0E7F')
        || (ch >= '\u3040' && ch <= '\u9FFF')
        || (ch >= '\uAC00' && ch <= '\uD7A3');

    /// <summary>Join two cue texts, keeping a space unless both sides of the
    /// boundary are in a no-space script (CJK/Thai), which are written
    /// adjacent.</summary>
    private static string JoinTexts(string a, string b)
    {
        a = a?.Trim() ?? string.Empty;
        b = b?.Trim() ?? string.Empty;
        if (a.Length == 0) return b;
        if (b.Length == 0) return a;
        var runScript = NoSpaceScript(a[^1]) && NoSpaceScript(b[0]);
        return a + (runScript ? string.Empty : " ") + b;
    }

    /// <summary>Indices where a cue ends past the next one's start — after a
    /// manual ShiftAll or a hand fix the deck can have two cues on screen at
    /// once. Empty when the timeline is clean.</summary>
    public static List<int> Overlaps(IReadOnlyList<SubtitleCue> cues)
    {
        var overlapping = new List<int>();
        for (var i = 0; i + 1 < cues.Count; i++)
            if (cues[i].EndSec > cues[i + 1].StartSec + 1e-6)
                overlapping.Add(i);
        return overlapping;
    }
}
