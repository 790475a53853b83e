using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// KiriKiri (non-XP3) overlay-file patch writer. Per design brief §S4-2.
///
/// This is the writer that actually mutates game `.ks` / `.tjs` scripts;
/// every caller (the Approved-to-Apply UI gate, the upcoming
/// server "Apply now" endpoint) ultimately routes through here.
///
/// Design principles:
///   1. SegmentId is the primary key for replacement. Line numbers
///      refresh on every export AND every apply validation pass —
///      either export-order/whitespace changes OR a prior patch run
///      shift them (see design §11.4). SourceHash is a SECONDARY
///      safety guard, never the primary lookup.
///   2. Output overlay path mirrors the relative path under
///      `<game>/patch/` (write-on-success): the game's own scripts
///      stay UNTOUCHED on disk until the operator explicitly deploys
///      the overlay. This keeps VFS-priority rollback trivial (the
///      design §3.2 "official reinstall = clean revert" promise).
///   3. NO Xp3 dependency. Operates on raw KAG bytes only, via the
///      existing <see cref="KiriKiriKagLineParser"/> codec helper —
///      no PackageOfflineTranslator (hard stop site per §3.4).
///   4. NO RPG Maker branch. This file MUST NEVER import or
///      reference the RPG Maker black-box service surface
///      (TranslationApplyService, RpgMakerScriptAnalyzer,
///      RpgMakerTranslationProtectedParser, etc.).
///
/// Per-line positive-list matching: after splitting the file into
/// numbered source lines (preserving each line's original terminator
/// — CRLF/LF/CR/final-empty — so encode-back is byte-for-byte
/// faithful when no op touches a given line), each operation is
/// applied by:
///
///   1. Look up the line at SegmentIdRegex.Match(SegmentId).Line
///      using the CURRENT (not the original export-time) file
///      content.
///   2. Compute the line's mode-appropriate visible-text hash —
///      LineTextPreserveInlineTags strips [tag] runs then hashes;
///      SpeakerLineAfterHash hashes the bare speaker name.
///   3. If the operation's SourceHash mismatches → reject. NEVER
///      apply by line number alone (§11.4 mitigation: prevents the
///      applier from mutating an unrelated line that lines.jsonl
///      merely *appears* to point at).
///   4. Replace ONLY the visible portion: the original prefix
///      (indentation + speaker brackets, when present) and the
///      trailing [tag] run are carried forward unchanged; ONLY the
///      middle text is swapped with op.ReplacementText.
///
/// Match failures are surfaced per-operation and rolled up into the
/// returned <see cref="ApplyFileResult"/>; if no segment matches
/// the overlay file is NOT written — the on-disk game folder stays
/// whatever it was before this call (write-on-success invariant).
/// </summary>
public sealed class KiriKiriPatchApplier
{
    public const string DefaultOverlayFolder = "patch";

    /// <summary>
    /// Form "stem:line" with an optional "#occ"; the stem may not contain ':'. Example:
    /// "scene01:12#2".
    /// </summary>
    private static readonly Regex SegmentIdRegex = new(
        "^(?<stem>[^:]+):(?<line>\\d+)(?:#(?<occ>\\d+))?$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches any bracketed run without nesting. "[a[b]" matches from the first '['.
    /// </summary>
    private static readonly Regex InlineTagRegex = new(
        @"\[[^\]]*\]",
        RegexOptions.Compiled);

    /// <summary>
    /// Only a whole line that is a single 【NAME】 matches. An empty name does not match.
    /// </summary>
    private static readonly Regex SpeakerBracketRegex = new(
        "^\\s*【(?<name>[^】]+)】\\s*$",
        RegexOptions.Compiled);

    private readonly Action<string>? _logger;
    private readonly string _overlayFolder;

    public KiriKiriPatchApplier(Action<string>? logger = null, string? overlayFolder = null)
    {
        _logger = logger;
        // Whitespace or null falls back to "patch". The folder name itself is not sanitized and is
        // joined under the game folder as given.
        _overlayFolder = string.IsNullOrWhiteSpace(overlayFolder)
            ? DefaultOverlayFolder
            : overlayFolder;
    }

    public sealed record ApplyOp(
        string SegmentId,
        string SourceHash,
        string ReplacementText,
        SegmentReplaceMode ReplaceMode);

    public sealed record ApplyOpResult(
        string SegmentId,
        bool Success,
        string Reason);

    /// <summary>
    /// One (file, source-encoding) batch. Caller groups a set of
    /// <see cref="ApplyOp"/> entries under a single game-relative
    /// path; the applier writes one overlay file per batch.
    /// </summary>
    public sealed record ApplyFileBatch(
        string RelativePath,
        KiriKiriKagLineParser.SourceEncoding Encoding,
        IReadOnlyList<ApplyOp> Operations);

    public sealed record ApplyFileResult(
        string RelativePath,
        bool Success,
        string OverlayPath,
        string? BackupPath,
        int OpsApplied,
        int OpsFailed,
        IReadOnlyList<ApplyOpResult> OpResults,
        string? SafetyFailureReason);

    public sealed record ApplyBatchResult(
        string GameFolder,
        string OverlayFolder,
        bool NoOperationsApplied,
        int FilesPatched,
        int FilesFailed,
        IReadOnlyList<ApplyFileResult> Files);

    /// <summary>
    /// Apply per-file batches of source-text replacements to the
    /// game's KAG/TJS scripts. Each batch writes one overlay file
    /// under <c>&lt;gameFolder&gt;/&lt;overlayFolder&gt;/&lt;relativePath&gt;</c>;
    /// the game's own JPN script is never touched. See
    /// <see cref="ApplyFileResult"/> for per-op match diagnostics.
    /// </summary>
    public ApplyBatchResult Apply(
        string gameFolder,
        IReadOnlyList<ApplyFileBatch> batches)
    {
        // These checks throw rather than return a result. Every per-file problem after this point
        // is reported inside ApplyBatchResult.
        if (string.IsNullOrWhiteSpace(gameFolder)) throw new ArgumentException("gameFolder is required", nameof(gameFolder));
        if (!Directory.Exists(gameFolder)) throw new DirectoryNotFoundException("game folder does not exist: " + gameFolder);
        if (batches is null) throw new ArgumentNullException(nameof(batches));

        var overlayRoot = Path.Combine(gameFolder, _overlayFolder);
        // Created even when every batch is later rejected or skipped, so an Apply call can leave
        // an empty overlay folder behind.
        Directory.CreateDirectory(overlayRoot);

        var fileResults = new List<ApplyFileResult>(batches.Count);
        var totalApplied = 0;
        var totalFailed = 0;

        foreach (var batch in batches)
        {
            // A null batch, null Operations or zero ops adds nothing to fileResults and is not
            // counted as failed.
            if (batch is null || batch.Operations is null || batch.Operations.Count == 0)
            {
                // Empty batches are silently skipped — callers
                // shouldn't construct them, but skipping cleanly
                // keeps the API forgiving.
                continue;
            }

            // Defensive containment
            // against a malformed export line with a traversal
            // `relative_path` (e.g. "../../../etc/passwd" or an
            // absolute path). `Path.Combine` does NOT collapse either
            // form — without this guard the server could write a
            // translated overlay file outside the per-export
            // workspace under its own credentials. Reject up-front so
            // no operation in the batch runs.
            var safeRelative = SanitizeRelativePath(batch.RelativePath);
            if (safeRelative is null)
            {
                // Every op in the batch is marked failed with the same reason, so per-op results
                // stay one-to-one with the input.
                fileResults.Add(new ApplyFileResult(
                    RelativePath: batch.RelativePath,
                    Success: false,
                    OverlayPath: string.Empty,
                    BackupPath: null,
                    OpsApplied: 0,
                    OpsFailed: batch.Operations.Count,
                    OpResults: batch.Operations
                        .Select(op => new ApplyOpResult(op.SegmentId, false, "unsafe_relative_path"))
                        .ToList(),
                    SafetyFailureReason: "unsafe_relative_path"));
                totalFailed += batch.Operations.Count;
                continue;
            }

            var overlayPath = Path.Combine(overlayRoot, safeRelative);
            var sourcePath = Path.Combine(gameFolder, safeRelative);

            // Resolve the source bytes. Prefer an existing overlay
            // (so re-applying with a refined op set layers cleanly on
            // top of prior work) and fall back to the original game
            // folder copy.
            byte[]? sourceBytes = null;
            // An existing overlay wins over the game copy. Ops must therefore carry hashes of the
            // overlay's current text, so lines translated in an earlier run no longer match their
            // original-language hash.
            if (File.Exists(overlayPath))
            {
                // A read failure here is swallowed and the game copy is tried instead.
                try { sourceBytes = File.ReadAllBytes(overlayPath); } catch { sourceBytes = null; }
            }
            if (sourceBytes is null && File.Exists(sourcePath))
            {
                try { sourceBytes = File.ReadAllBytes(sourcePath); } catch { sourceBytes = null; }
            }

            if (sourceBytes is null)
            {
                fileResults.Add(new ApplyFileResult(
                    RelativePath: batch.RelativePath,
                    Success: false,
                    OverlayPath: overlayPath,
                    BackupPath: null,
                    OpsApplied: 0,
                    OpsFailed: batch.Operations.Count,
                    OpResults: batch.Operations
                        .Select(op => new ApplyOpResult(op.SegmentId, false, "source_file_missing"))
                        .ToList(),
                    SafetyFailureReason: "source_file_missing"));
                totalFailed += batch.Operations.Count;
                continue;
            }

            var decoded = KiriKiriKagLineParser.Decode(sourceBytes);
            // Unknown means the encoding detected from the bytes is used. An explicit batch
            // encoding overrides detection, both for output and for Encode failures.
            var encoding = batch.Encoding == KiriKiriKagLineParser.SourceEncoding.Unknown
                ? decoded.Encoding
                : batch.Encoding;

            // Split into line records preserving terminators. We do
            // NOT use File.ReadAllLines due to its universal-newline
            // normalization (rationale: KAG scripts pre-2015 are
            // CRLF-heavy and we must round-trip them byte-for-byte
            // when no op touches a given line).
            var (contents, terminators) = SplitKeepEndings(decoded.Text);

            // Build a source-hash → candidate line-index map for the
            // SegmentId fallback path (§13.1 S4 follow-up note).
            // SegmentId stays the primary key — a lookup miss falls
            // back to this map; only an un-hit-by-either op gets
            // rejected. Two producers legitimately disagree on HOW
            // to number the same source text:
            //   • Our `kirikiri-upgrade` / `kirikiri-translate` /
            //     `kirikiri-batch-upgrade` commands walk lines in
            //     SOURCE ORDER and SKIP duplicate keys, so segment_
            //     ids collapse every distinct keyed string onto the
            //     line where that key was first seen. A repeated
            //     label template lands under lines[K] while the
            //     actual source line sits later in the file.
            //   • The Tyranor reference export emits one row per
            //     emitted line and gives repeats distinct numbers, so
            //     under that producer SegmentId is exact.
            // The fallback therefore validates by hash rather than
            // relying on SegmentId being clean — making the applier
            // robust against legitimate producer-side ID strategies
            // and against re-export whitespace shifts.
            var byVisibleHash = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            // Empty keys are skipped, so blank lines and tag-only lines are never candidates. Keys
            // are SHA-256 lowercase hex, the same form as Sha256Hex produces in TryReplaceLine.
            void Index(string key, int idx)
            {
                if (string.IsNullOrEmpty(key)) return;
                var h = Sha256Hex(key);
                if (!byVisibleHash.TryGetValue(h, out var bucket))
                {
                    bucket = new List<int>();
                    byVisibleHash[h] = bucket;
                }
                bucket.Add(idx);
            }
            for (var i = 0; i < contents.Length; i++)
            {
                // Both LineTextPreserveInlineTags and
                // SpeakerLineAfterHash key candidates are produced
                // identically — a lookup miss tries both shapes
                // without speculation about row mode:
                //   • the line's tag-stripped (or tag-absent)
                //     middle text — hash key for mode A
                //   • the line's speaker name verbatim, when the
                //     line matches 【NAME】 — hash key for mode B
                // The applier's per-op TryReplaceLine validates the
                // op's declared mode + key shape before applying,
                // so a wrong-key match here is rejected by re-check
                // rather than corrupting the wrong line.
                var trimmed = contents[i].TrimEnd().TrimStart(' ', '\t', '　');
                var split = SplitTrailingInlineTags(trimmed);
                // The mode A key: the text before the trailing tag run, with any remaining inline
                // tags removed.
                Index(StripInlineTags(split.Prefix), i);

                var speakerMatch = SpeakerBracketRegex.Match(trimmed);
                if (speakerMatch.Success)
                {
                    // The mode B key. A 【NAME】 line is indexed under both shapes, and the op's
                    // ReplaceMode decides which one can apply.
                    Index(speakerMatch.Groups["name"].Value.Trim(), i);
                }
            }

            int applied = 0;
            int failed = 0;
            var opResults = new List<ApplyOpResult>(batch.Operations.Count);
            int totalDelta = 0;

            foreach (var op in batch.Operations)
            {
                // Ops run in list order against the same mutable contents array. A later op sees
                // the text written by earlier ops in this batch.
                var (ok, reason, delta) = TryApplyOp(op, contents, byVisibleHash);
                if (ok)
                {
                    applied++;
                    totalDelta += delta;
                }
                else
                {
                    failed++;
                }
                opResults.Add(new ApplyOpResult(op.SegmentId, ok, reason));
            }

            // Zero successes means no overlay, no backup and no directory beyond overlayRoot are
            // written for this file.
            if (applied == 0)
            {
                // Nothing to write — return failure WITHOUT touching
                // overlayPath so the on-disk game folder is
                // byte-for-byte identical to before this call
                // (write-on-success invariant).
                fileResults.Add(new ApplyFileResult(
                    RelativePath: batch.RelativePath,
                    Success: false,
                    OverlayPath: overlayPath,
                    BackupPath: null,
                    OpsApplied: 0,
                    OpsFailed: failed,
                    OpResults: opResults,
                    SafetyFailureReason: "no_operations_applied"));
                totalFailed += failed;
                continue;
            }

            // Reassemble the modified content with line terminators
            // restored verbatim. contents.Length == terminators.Length
            // by construction (see SplitKeepEndings below).
            var sb = new StringBuilder(decoded.Text.Length);
            for (int i = 0; i < contents.Length; i++)
            {
                sb.Append(contents[i]);
                sb.Append(terminators[i]);
            }
            var patchedText = sb.ToString();

            // Line-count drift SAFETY check (design §S4-4): a
            // 【NAME】 → 【新NAME】-style replacement adds zero
            // newlines, so a drift here means the writer mis-
            // attributed a newline somewhere. Reject without writing.
            var originalLineCount = contents.Length;
            // contents.Length is always terminators plus one, and CountLines returns the same
            // figure for the joined text. The only way to differ is a replacement that contains CR
            // or LF. Example: a replacement "a\nb" raises the patched count by one.
            var patchedLineCount = CountLines(patchedText);
            if (patchedLineCount != originalLineCount)
            {
                fileResults.Add(new ApplyFileResult(
                    RelativePath: batch.RelativePath,
                    Success: false,
                    OverlayPath: overlayPath,
                    BackupPath: null,
                    OpsApplied: applied,
                    OpsFailed: failed,
                    OpResults: opResults,
                    SafetyFailureReason: $"line_count_drift original={originalLineCount} patched={patchedLineCount}"));
                totalFailed += applied;
                continue;
            }

            byte[] outputBytes;
            try
            {
                // Encoding failures, such as characters the target code page cannot represent, are
                // reported per file instead of aborting the whole Apply.
                outputBytes = KiriKiriKagLineParser.Encode(patchedText, encoding);
            }
            catch (Exception ex)
            {
                fileResults.Add(new ApplyFileResult(
                    RelativePath: batch.RelativePath,
                    Success: false,
                    OverlayPath: overlayPath,
                    BackupPath: null,
                    OpsApplied: applied,
                    OpsFailed: failed,
                    OpResults: opResults,
                    SafetyFailureReason: $"encode_failed err={ex.GetType().Name}"));
                totalFailed += applied;
                continue;
            }

            // Write the overlay. Back up an existing overlay to .bak
            // once (first apply run) so subsequent runs can diff.
            // Write-on-success invariant: this Write is the LAST
            // observable side effect; if anything above blew up we
            // never reach it, so the on-disk overlay (and the game
            // folder) is exactly as it was before this call.
            string? backupPath = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(overlayPath)!);
                // The backup exists only when an overlay was already present before this write. A
                // first apply that starts from the game copy leaves BackupPath null.
                if (File.Exists(overlayPath))
                {
                    var backup = overlayPath + ".bak";
                    // The .bak is never overwritten, so it always holds the overlay as it was
                    // before the first run that found one. Later runs only report its path.
                    if (!File.Exists(backup))
                    {
                        File.Copy(overlayPath, backup, overwrite: false);
                        backupPath = backup;
                    }
                    else
                    {
                        backupPath = backup;
                    }
                }
                // If WriteAllBytes fails after the copy, the .bak may already exist and is
                // reported in the result.
                File.WriteAllBytes(overlayPath, outputBytes);
            }
            catch (Exception ex)
            {
                fileResults.Add(new ApplyFileResult(
                    RelativePath: batch.RelativePath,
                    Success: false,
                    OverlayPath: overlayPath,
                    BackupPath: backupPath,
                    OpsApplied: applied,
                    OpsFailed: failed,
                    OpResults: opResults,
                    SafetyFailureReason: $"write_failed err={ex.GetType().Name}"));
                totalFailed += applied;
                continue;
            }

            _logger?.Invoke(
                $"[kirikiri-apply] file={safeRelative} encoding={encoding} " +
                $"operations={batch.Operations.Count} applied={applied} failed={failed} " +
                $"backup={backupPath ?? "(none)"}");

            fileResults.Add(new ApplyFileResult(
                RelativePath: batch.RelativePath,
                Success: true,
                OverlayPath: overlayPath,
                BackupPath: backupPath,
                OpsApplied: applied,
                OpsFailed: failed,
                OpResults: opResults,
                SafetyFailureReason: null));

            totalApplied += applied;
            totalFailed += failed;
        }

        // Skipped empty or null batches add no result, so FilesPatched plus FilesFailed can be
        // less than batches.Count, which is what the log reports as files.
        var filesPatched = fileResults.Count(r => r.Success);
        var filesFailed = fileResults.Count(r => !r.Success);
        // True when every file failed or was skipped, including an empty batch list.
        var noOps = totalApplied == 0;

        _logger?.Invoke(
            $"[kirikiri-apply] folder={gameFolder} overlay={_overlayFolder} " +
            $"files={batches.Count} filesPatched={filesPatched} filesFailed={filesFailed} " +
            $"totalApplied={totalApplied} totalFailed={totalFailed} noOps={noOps}");

        return new ApplyBatchResult(
            GameFolder: gameFolder,
            OverlayFolder: _overlayFolder,
            NoOperationsApplied: noOps,
            FilesPatched: filesPatched,
            FilesFailed: filesFailed,
            Files: fileResults);
    }

    /// <summary>
    /// Revert an overlay back to its first-apply backup if present.
    /// Used by the UI's `Revert last patch` button + by automated
    /// "the game fails to boot after patch apply" rollbacks. Returns
    /// true if a backup existed and was restored.
    /// </summary>
    public bool RestoreOverlayBackup(string gameFolder, string relativePath)
    {
        var safeRelative = SanitizeRelativePath(relativePath);
        if (safeRelative is null) return false;
        // Uses the same sanitized join as Apply, so restore addresses exactly the file Apply
        // wrote.
        var overlayPath = Path.Combine(gameFolder, _overlayFolder, safeRelative);
        var backupPath = overlayPath + ".bak";
        // The .bak is kept after a restore, so restoring again gives the same content. Copy
        // failures are reported only as false.
        if (!File.Exists(backupPath)) return false;
        try
        {
            File.Copy(backupPath, overlayPath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ---------------------------------------------------------------
    // Internals

    /// <summary>
    /// Apply a single op to <paramref name="lines"/>:
    /// 1. Match by SegmentId line number (primary key, §11.4) and
    ///    confirm SourceHash → replace.
    /// 2. If primary fails, search the <paramref name="byHash"/>
    ///    index for any line whose hashed text equals
    ///    op.SourceHash (SourceHash secondary safety guard) and
    ///    replace the first candidate line that re-validates.
    /// 3. Otherwise fail with the specific reason string.
    ///
    /// <para>The SegmentId fallback is load-bearing: producers
    /// disagree on how SegmentIds map to source line numbers.
    /// Our exporter walks in source order and skips duplicate keys,
    /// so segment_ids collapse onto the line where a key was first
    /// seen, and many export rows can share one SegmentId. Under
    /// such a producer, primary SegmentId lookup misses almost
    /// every row and only the hash fallback can apply the
    /// translation.</para>
    /// </summary>
    private static (bool Success, string Reason, int Delta) TryApplyOp(
        ApplyOp op,
        string[] lines,
        Dictionary<string, List<int>> byHash)
    {
        if (op is null) return (false, "null_op", 0);

        var segMatch = SegmentIdRegex.Match(op.SegmentId ?? string.Empty);
        if (!segMatch.Success)
        {
            return (false, "bad_segment_id", 0);
        }

        // The regex admits only digits here. Example: "scene01:12#2" gives line 12 and index 11.
        // The #occ group is matched but not used for lookup. A number too large for int makes
        // int.Parse throw out of Apply.
        var oneBased = int.Parse(segMatch.Groups["line"].Value);
        var idx = oneBased - 1;

        // Primary path: SegmentId → line at that number.
        if (idx >= 0 && idx < lines.Length)
        {
            if (TryReplaceLine(op, lines, idx, out var delta))
            {
                return (true, "ok", delta);
            }
        }

        // Fallback (brief §13.1): SourceHash → any line with that
        // visible-text hash. Candidates are subject to TryReplaceLine's
        // per-line re-validation, so a wrong-match here is rejected
        // rather than applied silently.
        if (!string.IsNullOrEmpty(op.SourceHash) && byHash.TryGetValue(op.SourceHash, out var candidates))
        {
            // Candidates are in ascending line order because the index is built top to bottom. The
            // index is built once, before any op runs. A line that was already replaced no longer
            // re-validates, because its hash has changed, so repeated identical source lines are
            // consumed one by one from the top.
            foreach (var candidateIdx in candidates)
            {
                if (candidateIdx < 0 || candidateIdx >= lines.Length) continue;
                if (TryReplaceLine(op, lines, candidateIdx, out var deltaF))
                {
                    return (true, "ok_via_hash_fallback", deltaF);
                }
            }
        }

        return (false, "source_hash_not_found", 0);
    }

    private static bool TryReplaceLine(
        ApplyOp op,
        string[] lines,
        int idx,
        out int delta)
    {
        delta = 0;
        var original = lines[idx].TrimEnd();
        var trimmed = original.TrimStart(' ', '\t', '　');
        // The prefix is the leading run of space, tab and full-width space cut off by TrimStart.
        // It is written back unchanged, so indentation survives a replacement. Trailing whitespace
        // does not survive, because the line is TrimEnd-ed first.
        var prefix = original[..^trimmed.Length];

        switch (op.ReplaceMode)
        {
            case SegmentReplaceMode.SpeakerLineAfterHash:
            {
                // Matched against the untrimmed line; the regex allows leading whitespace itself.
                // Only a line that is nothing but 【NAME】 qualifies, so a speaker bracket followed
                // by text on the same line is rejected here.
                var match = SpeakerBracketRegex.Match(original);
                if (!match.Success) return false;
                var bareName = match.Groups["name"].Value.Trim();
                // The hash covers the bare name with surrounding whitespace removed, which is the
                // same key the index in Apply builds. If the two were computed differently, the
                // hash fallback could never re-validate a candidate.
                if (!string.Equals(Sha256Hex(bareName), op.SourceHash, StringComparison.Ordinal))
                    return false;
                // Example: bare name "太郎" (2 chars) replaced by "Taro" (4 chars) gives delta 2.
                delta = (op.ReplacementText?.Length ?? 0) - bareName.Length;
                // <prefix_indent>【<replacement>】  — no trailing inline
                // tags on a speaker-line row by construction (the export
                // stage rejects 【NAME】 prefixed MID-LINE and we treat
                // a tag-suffixed line as a different shape).
                lines[idx] = prefix + "【" + (op.ReplacementText ?? string.Empty) + "】";
                return true;
            }

            case SegmentReplaceMode.LineTextPreserveInlineTags:
            {
                var split = SplitTrailingInlineTags(trimmed);
                var middle = split.Prefix;
                var tagsAndTail = split.Suffix;
                var middleStripped = StripInlineTags(middle);
                // The hash is taken over the middle with every [tag] stripped, including tags
                // inside the text. The trailing run is re-emitted verbatim, but inline tags inside
                // the middle are replaced along with the text.
                if (!string.Equals(Sha256Hex(middleStripped), op.SourceHash, StringComparison.Ordinal))
                    return false;
                // Example: middle "Hello" (5 chars) replaced by "สวัสดี" (6 chars) gives delta 1.
                delta = (op.ReplacementText?.Length ?? 0) - middleStripped.Length;
                lines[idx] = prefix + (op.ReplacementText ?? string.Empty) + tagsAndTail;
                return true;
            }

            // Any other mode never matches, so such an op falls through to source_hash_not_found.
            default:
                return false;
        }
    }

    /// <summary>
    /// Split a source line into (middle, trailing-tags) so callers
    /// can swap the middle and re-emit the tag run byte-for-byte.
    /// Brief §11.3: trailing inline tags must survive an
    /// apply run unchanged. The split is conservative — we look for
    /// the LAST contiguous run of `[anything]` segments at the END
    /// of the line, peel them off, and keep the rest as the
    /// replaceable middle. A line with no trailing tags yields
    /// suffix == "".
    /// </summary>
    private static (string Prefix, string Suffix) SplitTrailingInlineTags(string line)
    {
        if (line.Length == 0 || line[^1] != ']')
        {
            return (line, string.Empty);
        }

        // Walk backwards while we find closing brackets so multiple
        // trailing tags ride along as one opaque suffix.
        var end = line.Length;
        while (end > 0 && line[end - 1] == ']')
        {
            if (end < 2) break;
            // Searches back from just before the ']' so each step peels one whole tag. Example:
            // "Hello[l][r]" goes end 11 → 8 → 5 and stops at 'o', giving ("Hello", "[l][r]"). A
            // ']' with no '[' before it stops the walk.
            var open = line.LastIndexOf('[', end - 2);
            if (open < 0) break;
            end = open;
        }

        // No '[' was found for the final ']', for example "a]", so the whole line is kept as
        // middle text and nothing is treated as a tag.
        if (end == line.Length)
        {
            return (line, string.Empty);
        }

        // The middle is right-trimmed, so spaces between the text and the first trailing tag are
        // dropped when the line is rebuilt.
        var middle = line[..end].TrimEnd();
        var suffix = line[end..];
        return (middle, suffix);
    }

    private static string StripInlineTags(string s) =>
        InlineTagRegex.Replace(s ?? string.Empty, string.Empty);

    /// <summary>
    /// Split source text into per-line segments + their original
    /// terminators, with a trailing empty segment appended when the
    /// file ends in a terminator (so the round-trip back is
    /// byte-exact). Example: "a\nb\n" → contents ["a", "b", ""]
    /// terminators ["\n", "\n", ""].
    /// </summary>
    private static (string[] Contents, string[] Terminators) SplitKeepEndings(string text)
    {
        var contents = new List<string>();
        var terminators = new List<string>();

        // An empty or null text gives zero lines, and CountLines also returns 0 for it, so the
        // drift check agrees.
        if (string.IsNullOrEmpty(text))
        {
            return (Array.Empty<string>(), Array.Empty<string>());
        }

        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\r' || c == '\n')
            {
                contents.Add(text[start..i]);
                // CR followed by LF is one terminator. A lone CR or a lone LF each count as one.
                // CountLines applies the same rule, so the counts match.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    terminators.Add("\r\n");
                    i++;
                }
                else
                {
                    terminators.Add(c == '\r' ? "\r" : "\n");
                }
                start = i + 1;
            }
        }

        // start never exceeds text.Length, so a final segment is always added. Example: "a\nb"
        // gives ["a", "b"] with terminators ["\n", ""].
        if (start <= text.Length)
        {
            // EOF content. When the source file ends cleanly with a
            // terminator, this is an empty trailing segment + empty
            // terminator so the round-trip preserves the trailing
            // newline without us having to track it in the manifest.
            contents.Add(text[start..]);
            terminators.Add(string.Empty);
        }

        return (contents.ToArray(), terminators.ToArray());
    }

    /// <summary>
    /// Count visible line slots in a piece of source text: terminators
    /// count as one slot each PLUS one trailing slot after the final
    /// terminator. Matches the count that the apply path will preserve
    /// through its split→join cycle.
    /// </summary>
    private static int CountLines(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;

        var count = 0;
        var i = 0;
        var lastTerminatorPos = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (c == '\r' || c == '\n')
            {
                count++;
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                i++;
                lastTerminatorPos = i;
            }
            else
            {
                i++;
            }
        }

        // lastTerminatorPos never exceeds text.Length, so this always adds one, matching the
        // segment SplitKeepEndings always appends. Example: "a\nb\n" gives 3.
        if (lastTerminatorPos <= text.Length)
        {
            // Trailing tail after the final terminator — counts as a
            // visible line slot even when empty, because the matching
            // split() ends with an empty content + empty terminator.
            count++;
        }
        return count;
    }

    /// <summary>
    /// Normalize a client-supplied game-relative path into a form
    /// safe to concatenate under a fixed root folder.
    ///
    /// <para><see cref="Path.Combine"/> happily splices a
    /// "../../../etc/passwd" or an absolute "/etc/passwd" into its
    /// argument list — the result is the FIRST combined root
    /// followed by the rest, with the OS's path canonicalization NOT
    /// collapsing either form (absolute path is concrete; "../"
    /// segments are emitted verbatim). A review flagged the concrete
    /// exposure: the applier writes overlay + .bak files under
    /// <c>&lt;gameFolder&gt;/&lt;overlay&gt;/&lt;relativePath&gt;</c>,
    /// and a malformed export line whose <c>relative_path</c> is a
    /// traversal escapes the per-export workspace under the
    /// server's own credentials.</para>
    ///
    /// <para>v1 contract is intentionally a SAFE RELATIVE path: no
    /// leading <c>/</c>, no embedded <c>:</c> (cross-platform absolute
    /// path leak), no <c>..</c> segments after normalization. The
    /// validation does NOT attempt to whitelist extensions —
    /// KiriKiri tree children include .ks/.tjs/.txt/.ini and we keep
    /// the on-disk shape intact.</para>
    ///
    /// <para>Returns the canonicalized path, or <c>null</c> if the
    /// input is unsafe (caller short-circuits before doing any I/O).</para>
    /// </summary>
    public static string? SanitizeRelativePath(string? relativePath)
    {
        // Returns paths joined with '/', with empty segments removed. Example:
        // "data//scenario\\a.ks" becomes "data/scenario/a.ks".
        if (string.IsNullOrWhiteSpace(relativePath)) return null;

        // Normalize separators first — the export writer already
        // emits '/' but a hand-built request might use '\\' on
        // Windows. Collapsing to a single separator char keeps
        // "foo/..\\bar" from sneaking past the per-segment ".." check.
        var canonical = relativePath.Replace('\\', '/').Trim();
        if (canonical.Length == 0) return null;

        // Absolute paths are unsafe regardless of separator style
        // and regardless of platform. "/abs" on POSIX is absolute;
        // "C:\\abs" on Windows is absolute; in this codebase we
        // never legitimately need either.
        if (canonical.StartsWith("/")) return null;
        if (Path.IsPathRooted(canonical)) return null;

        // Split into non-empty segments WITHOUT Path.GetFullPath —
        // Windows normalizes "../" away at the syscall level, which
        // would defeat any post-FullPath check.
        var segments = canonical.Split(
            new[] { '/' },
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var raw in segments)
        {
            // Reject the obvious dot segments. "." and ".." under any
            // separator shape are unsafe — we are joining under a
            // single fixed root and must NOT permit climbing.
            if (raw == "." || raw == "..") return null;
        }

        // Embedded drive-letter colons are file-system-specific
        // (Windows "C:foo") and would let joined paths escape the
        // root on Windows. Reject them outright.
        if (canonical.Contains(':')) return null;

        return string.Join("/", segments);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters. A null input hashes the same
    /// as an empty string.
    /// </summary>
    private static string Sha256Hex(string s)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var bytes = System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty);
        var hash = sha.ComputeHash(bytes);
        var sb = new StringBuilder(64);
        foreach (var b in hash)
        {
            sb.Append(b.ToString("x2"));
        }
        return sb.ToString();
    }
}
