using System.Text.RegularExpressions;
using ThaiGameTranslator.Core.Services.GamePatch.Models;
using Kag = ThaiGameTranslator.Core.Services.GamePatch.KiriKiriKagLineParser;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Applies a .tjp file's replace_segment operations to one TyranoScript scenario (.ks) in memory.
/// Each op is found by the line in its SegmentId ("stem:000042#1") and confirmed by its source
/// hash; when that line no longer matches, the first line whose text hashes the same is used.
/// Only the visible text changes: indentation, "#" / ":face" and trailing [tags] stay as they were.
/// </summary>
public sealed class TyranoPatchApplier(Action<string>? logger = null)
{
    private static readonly Regex SegmentIdRegex = new("^[^:]+:(?<line>\\d+)(?:#\\d+)?$", RegexOptions.Compiled);
    private static readonly Regex LineBreak = new("\r\n|\n|\r", RegexOptions.Compiled);

    public sealed record ApplyOpResult(string SegmentId, bool Success, string Reason);

    public sealed record ApplyFileResult(
        string Path,
        bool Success,
        byte[]? PatchedBytes,
        int OpsApplied,
        int OpsFailed,
        IReadOnlyList<ApplyOpResult> OpResults,
        string? SafetyFailureReason);

    public ApplyFileResult ApplyToFile(byte[] originalBytes, TjpFileOps file)
    {
        var decoded = Kag.Decode(originalBytes);
        // Lines and their terminators are kept apart so untouched lines round-trip byte for byte.
        var breaks = LineBreak.Matches(decoded.Text).Select(m => m.Value).ToList();
        var lines = LineBreak.Split(decoded.Text);
        var done = new bool[lines.Length];
        var results = new List<ApplyOpResult>(file.Operations.Count);

        foreach (var op in file.Operations)
        {
            var reason = TryApply(op, lines, done);
            results.Add(new ApplyOpResult(op.SegmentId, reason.StartsWith("ok", StringComparison.Ordinal), reason));
        }

        int applied = results.Count(r => r.Success), failed = results.Count - applied;
        logger?.Invoke($"[tyrano-apply] file={file.Path} applied={applied} failed={failed}");
        if (applied == 0)
            return new ApplyFileResult(file.Path, false, null, 0, failed, results, "no_operation_matched");

        var text = new System.Text.StringBuilder(decoded.Text.Length + 256);
        for (int i = 0; i < lines.Length; i++)
        {
            text.Append(lines[i]);
            if (i < breaks.Count) text.Append(breaks[i]);
        }
        return new ApplyFileResult(file.Path, true, Kag.Encode(text.ToString(), decoded.Encoding),
            applied, failed, results, null);
    }

    private static string TryApply(TjpReplaceSegmentOp op, string[] lines, bool[] done)
    {
        var match = SegmentIdRegex.Match(op.SegmentId ?? string.Empty);
        if (match.Success && int.TryParse(match.Groups["line"].Value, out var lineNo)
            && lineNo >= 1 && lineNo <= lines.Length && !done[lineNo - 1]
            && TryReplace(op, lines, lineNo - 1))
        {
            done[lineNo - 1] = true;
            return "ok";
        }
        for (int i = 0; i < lines.Length; i++)
        {
            if (done[i] || !TryReplace(op, lines, i)) continue;
            done[i] = true;
            return "ok_via_hash_fallback";
        }
        return match.Success ? "source_hash_not_found" : "bad_segment_id";
    }

    private static bool TryReplace(TjpReplaceSegmentOp op, string[] lines, int idx)
    {
        var line = lines[idx];
        var trimmed = line.TrimStart(' ', '\t', '\u3000');
        var leading = line[..(line.Length - trimmed.Length)];
        trimmed = trimmed.TrimEnd();
        var translated = KagText(op.TranslatedText);

        if (op.ReplaceMode == "speaker_line_after_hash")
        {
            if (!trimmed.StartsWith('#')) return false;
            var body = trimmed[1..];
            var colon = body.IndexOf(':');
            var name = (colon >= 0 ? body[..colon] : body).Trim();
            if (!HashMatches(name, op.SourceHash)) return false;
            lines[idx] = leading + "#" + translated + (colon >= 0 ? body[colon..] : string.Empty);
            return true;
        }

        if (trimmed.Length == 0 || trimmed[0] is '#' or ';' or '*' or '@') return false;
        var (visible, trailing) = Kag.SplitTrailingInlineTags(trimmed);
        if (visible.Length == 0 || !HashMatches(visible, op.SourceHash)) return false;
        lines[idx] = leading + translated + trailing;
        return true;
    }

    private static bool HashMatches(string text, string expected)
        => string.Equals(Kag.Sha256Hex(text), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>A translation as KAG text: '[' is escaped as "[[" and a line break becomes [r].</summary>
    private static string KagText(string? text)
        => LineBreak.Replace((text ?? string.Empty).Trim().Replace("[", "[["), "[r]");
}
