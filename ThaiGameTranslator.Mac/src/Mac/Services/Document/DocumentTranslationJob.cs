/*
 * Translates the paragraphs of a scanned document through a credit-billed remote job: it collects
 * text units, asks for a price quote that the caller may confirm, starts a job, sends the text in
 * batches and completes the job with counts of what was translated. BuildSendGroups and JoinGroup
 * pack paragraphs into groups, each paragraph prefixed with a numbered marker. Up to four groups
 * go in each batch request, and TrySplitGroup maps each reply back onto its paragraphs. Groups
 * whose reply cannot be split are re-sent one paragraph at a time in a second pass. A marker file
 * holds the open job's id from start until completion or cancellation, so a job left open by an
 * earlier run is cancelled before a new one starts.
 */
using System.Text.RegularExpressions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>
/// Declined is true both when Confirm refuses and when QuoteOnly stops after the quote. NoUnits is
/// true only when the scan yielded nothing to translate. JobId is set only after a successful
/// completion.
/// </summary>
public sealed record DocTranslationResult(
    bool Declined,
    bool NoUnits,
    int TranslatedLines,
    int Units,
    int UsedCredits,
    int RefundedCredits,
    string? JobId);

/// <summary>แปลเอกสารผ่านงาน local patch: ขอราคา → เปิดงาน → ส่งแปลเป็นกลุ่ม (≤4 กลุ่ม/คำขอ) → ปิดงาน
/// (ส่วนที่แปลไม่สำเร็จคืนเครดิตตอนปิดงาน)</summary>
public sealed class DocumentTranslationJob
{
    /// <summary>
    /// Greedy limits used by BuildSendGroups. A single paragraph longer than 5500 characters still
    /// forms its own group.
    /// </summary>
    private const int DocGroupMaxChars = 5500;
    private const int DocGroupMaxParts = 40;
    private readonly ThaiTranslatorApiClient _api;
    private readonly string _deviceId;
    private readonly string _markerPath;
    private readonly Action<string>? _log;

    public DocumentTranslationJob(ThaiTranslatorApiClient api, string deviceId, string dataDirectory, Action<string>? log)
    {
        _api = api;
        _deviceId = deviceId;
        _markerPath = Path.Combine(dataDirectory, "doc-job-inflight.txt");
        _log = log;
    }

    /// <summary>ยืนยันราคา (false = เลิก; ไม่เปิดงาน/ไม่หัก)</summary>
    public Func<LocalPatchQuoteResponse, string, Task<bool>>? Confirm { get; init; }
    /// <summary>
    /// Receives (units finished, total units). It is first called with (0, total) right after the
    /// job starts.
    /// </summary>
    public Action<int, int>? Progress { get; init; }
    /// <summary>สถานะปุ่มบอกเป็นคำ (ไม่ใช้ N/N)</summary>
    public Action<string>? Step { get; init; }

    /// <summary>ขอราคาอย่างเดียว — ไม่เปิดงาน</summary>
    public bool QuoteOnly { get; init; }

    public async Task<DocTranslationResult> RunAsync(
        DocScanResult scan,
        string sourcePath,
        string sourceLang,
        string targetLang,
        string styleId,
        CancellationToken ct = default)
    {
        var units = DocumentTranslationUnits.Collect(scan, 7000);
        // Measured before any unit is overwritten with its translation, so this is the source size
        // sent with the quote, the start request and the completion.
        int estimatedChars = units.Sum(u => u.Get().Length);
        // With no units the method returns before contacting the API, so nothing is quoted or
        // reserved.
        if (units.Count == 0)
            return new DocTranslationResult(false, true, 0, 0, 0, 0, null);

        Step?.Invoke("กำลังขอราคา…");
        var startBody = new LocalPatchStartRequest(
            "document", scan.Format, sourcePath, Path.GetFileName(sourcePath),
            units.Count, estimatedChars, targetLang, styleId, estimatedChars);
        // The same request body is later sent to start the job, so the quote and the started job
        // describe identical work.
        var quote = await _api.GamePatchLocalQuoteAsync(startBody, ct);
        if (!quote.Success)
            throw new InvalidOperationException("ขอราคาไม่สำเร็จ");
        _log?.Invoke($"[mac-doc] quote units={units.Count} chars={estimatedChars} credits={quote.EstimatedCredits} balanceAfter={quote.BalanceAfter} repack={quote.Repack?.Applied ?? false}");

        // The repack message is shown only when the quote reports that repacking was applied;
        // either way, the refund note is appended.
        string docNote = (quote.Repack?.Applied ?? false) && !string.IsNullOrWhiteSpace(quote.Repack.Message)
            ? quote.Repack.Message + "\nส่วนที่แปลไม่สำเร็จจะคืนเครดิตให้ตอนปิดงาน"
            : "ส่วนที่แปลไม่สำเร็จจะคืนเครดิตให้ตอนปิดงาน";
        if (Confirm is not null && !await Confirm(quote, docNote))
            return new DocTranslationResult(true, false, 0, units.Count, 0, 0, null);
        // QuoteOnly runs after Confirm, so the caller still sees the price; the result then has
        // the same shape as a refusal.
        if (QuoteOnly)
            return new DocTranslationResult(true, false, 0, units.Count, 0, 0, null);

        // A job id left in the marker file by a crashed run is cancelled here, before a new job is
        // started.
        await ReclaimAbandonedJobAsync(ct);

        string? jobId = null;
        try
        {
            var start = await _api.GamePatchLocalStartAsync(startBody, ct);
            if (!start.Success)
                throw new InvalidOperationException("เริ่มงานไม่สำเร็จ (เครดิตไม่พอหรือมีงานค้าง)");
            jobId = start.JobId;
            // Written immediately after the start succeeds, so a crash from here on leaves the job
            // id on disk for the next run to cancel.
            WriteMarker(jobId!);
            _log?.Invoke($"[mac-doc] job start id={jobId} reserved={start.ReservedCredits}");

            Progress?.Invoke(0, units.Count);
            var allGroups = BuildSendGroups(units);
            // These counters are shared by both passes through the local closures. Because reqSeq
            // only grows, client ids stay unique across both passes.
            int translatedChars = 0, translatedLines = 0, doneUnits = 0, reqSeq = 0;
            var fallbackGroups = new List<List<DocTranslationUnit>>();
            async Task ProcessAsync(List<List<DocTranslationUnit>> allGroups, bool allowFallback)
            {
                var pending = new List<List<DocTranslationUnit>>();
                int pendingChars = 0;
                async Task FlushAsync()
                {
                    if (pending.Count == 0) return;
                    // For example, three pending groups with reqSeq at 5 get the ids doc_5, doc_6
                    // and doc_7.
                    var ids = pending.Select(_ => $"doc_{reqSeq++}").ToList();
                    var send = pending.Select((g, i) =>
                    {
                        string text = JoinGroup(g);
                        return new TranslateBatchItemRequest(
                            ids[i], text, sourceLang, null, text.Trim(), "game_patch",
                            null, true, null, "document_translation", null);
                    }).ToList();
                    var res = await _api.TranslateBatchAsync(new TranslateBatchRequest(
                        styleId, targetLang, _deviceId, send, sourceLang, null,
                        null, "document_translation", null), ct);
                    // Only the first reply for each client id is kept. A group whose id is missing
                    // from the reply gets a null result and is treated as failed.
                    var byCid = res.Items
                        .GroupBy(r => r.ClientId!).ToDictionary(g => g.Key, g => g.First());
                    for (int i = 0; i < pending.Count; i++)
                    {
                        var units2 = pending[i];
                        var r = byCid.TryGetValue(ids[i], out var rr) ? rr : null;
                        var src = JoinGroup(units2);
                        // A failed group leaves its units untouched and adds nothing to the
                        // translated counters, so the completion request reports only successful
                        // text.
                        bool groupOk = r is { Error: null } && !string.IsNullOrWhiteSpace(r.TranslatedText);
                        if (groupOk)
                        {
                            string translated = r!.TranslatedText;
                            if (TrySplitGroup(translated, units2.Count, out var parts))
                            {
                                // The source lengths are summed before Set replaces each unit's
                                // text; reversing these steps would count translated lengths
                                // instead.
                                translatedChars += units2.Sum(u => u.Get().Length);
                                translatedLines += units2.Count;
                                foreach (var (u, t) in units2.Zip(parts)) u.Set(t);
                            }
                            else if (allowFallback && units2.Count > 1)
                            {
                                // Each paragraph of the unsplittable group becomes its own
                                // one-unit group for the second pass.
                                fallbackGroups.AddRange(units2.Select(u => new List<DocTranslationUnit> { u }));
                            }
                            else
                            {
                                // One-paragraph groups are sent without a marker, so a plain reply
                                // fails the split and lands here; the whole reply becomes that
                                // paragraph.
                                translatedChars += src.Length;
                                translatedLines += 1;
                                units2[0].Set(translated);
                            }
                        }
                        // Progress advances for every group, whether it succeeded, failed or was
                        // deferred to the fallback pass.
                        doneUnits += units2.Count;
                        Progress?.Invoke(doneUnits, units.Count);
                    }
                    pending.Clear();
                    pendingChars = 0;
                }
                foreach (var group in allGroups)
                {
                    int len = group.Sum(u => u.Get().Length);
                    // The batch is flushed before adding a group when four are already pending or
                    // the total would pass 12000 characters. For example, 10000 pending plus a
                    // 2500-character group flushes first. An oversized group with nothing pending
                    // is sent alone.
                    if (pending.Count >= 4 || pendingChars + len > 12000) await FlushAsync();
                    pending.Add(group);
                    pendingChars += len;
                }
                await FlushAsync();
            }
            await ProcessAsync(allGroups, allowFallback: true);
            if (fallbackGroups.Count > 0)
            {
                // กลุ่มที่แยกผลตาม marker ไม่ได้ → ส่งใหม่ทีละย่อหน้า 1 ครั้ง
                doneUnits -= fallbackGroups.Count; // progress ของกลุ่มนี้จะนับใหม่ตอน fallback
                await ProcessAsync(fallbackGroups, allowFallback: false);
            }

            // CancellationToken.None keeps the caller's cancellation from aborting the completion
            // request once all translation has finished.
            var done = await _api.GamePatchLocalCompleteAsync(jobId, new LocalPatchCompleteRequest(
                TranslatedLines: translatedLines,
                TranslatedChars: translatedChars,
                DurationMs: null,
                ResultSummary: $"document:{scan.Format} units={translatedLines}/{units.Count}",
                SourceTotalChars: estimatedChars), CancellationToken.None);
            var completedId = jobId;
            // The id is cleared before the marker is removed, so an exception after completion
            // does not send a cancel for a job that is already complete.
            jobId = null;
            ClearMarker();
            _log?.Invoke($"[mac-doc] job complete id={completedId} lines={translatedLines}/{units.Count} used={done.UsedCredits} refunded={done.RefundedCredits}");
            return new DocTranslationResult(false, false, translatedLines, units.Count, done.UsedCredits, done.RefundedCredits, completedId);
        }
        catch (Exception ex)
        {
            // A cancel is sent only if the job was started; the reason string tells user
            // cancellation apart from failure.
            if (jobId is not null)
            {
                try
                {
                    var cancelled = await _api.GamePatchLocalCancelAsync(jobId!,
                        new LocalPatchCancelRequest(ex is OperationCanceledException ? "doc_translate_cancelled" : "doc_translate_failed"), CancellationToken.None);
                    ClearMarker();
                    _log?.Invoke($"[mac-doc] job cancelled id={jobId} refunded={cancelled.RefundedCredits}");
                }
                catch (Exception cancelEx)
                {
                    // The marker file is left in place so the next run's reclaim step retries the
                    // cancel.
                    _log?.Invoke($"[mac-doc] job cancel failed id={jobId}: {cancelEx.Message} (marker kept — reclaimed next run)");
                }
            }
            throw;
        }
    }

    // ── กัน orphan: marker ของงานค้าง คืนเครดิตตอนรันรอบถัดไป ──
    private void WriteMarker(string jobId)
    {
        // Write failures are ignored; the job continues, just without crash recovery.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_markerPath)!);
            File.WriteAllText(_markerPath, jobId);
        }
        catch (Exception) { }
    }

    private void ClearMarker()
    {
        try { if (File.Exists(_markerPath)) File.Delete(_markerPath); }
        catch (Exception) { }
    }

    /// <summary>
    /// The marker is deleted after any cancel attempt, successful or not, so a stale id is tried
    /// only once. If reading the file fails, the method returns and the marker stays for a later
    /// run.
    /// </summary>
    private async Task ReclaimAbandonedJobAsync(CancellationToken ct)
    {
        string stale;
        try
        {
            if (!File.Exists(_markerPath)) return;
            stale = (await File.ReadAllTextAsync(_markerPath, ct)).Trim();
        }
        catch (Exception) { return; }
        if (stale.Length == 0) { ClearMarker(); return; }
        try
        {
            await _api.GamePatchLocalCancelAsync(stale,
                new LocalPatchCancelRequest("doc_translate_crash_reclaim"), ct);
            _log?.Invoke($"[mac-doc] reclaimed abandoned job {stale} (refunded)");
        }
        catch (Exception ex) { _log?.Invoke($"[mac-doc] stale job {stale} reclaim: {ex.Message}"); }
        ClearMarker();
    }

    /// <summary>แบ่งย่อหน้าเป็นกลุ่มส่ง (≤40 ส่วน, ≤5500 ตัวอักษรต่อกลุ่ม)</summary>
    public static List<List<DocTranslationUnit>> BuildSendGroups(List<DocTranslationUnit> units)
    {
        // Packs paragraphs greedily and keeps their order; empty input gives an empty list. For
        // example, lengths 3000, 2000 and 1000 give [3000, 2000] and [1000], because 6000 would
        // exceed 5500.
        var groups = new List<List<DocTranslationUnit>>();
        var cur = new List<DocTranslationUnit>();
        int curChars = 0;
        foreach (var u in units)
        {
            int len = u.Get().Length;
            if (cur.Count > 0 && (cur.Count >= DocGroupMaxParts || curChars + len > DocGroupMaxChars))
            {
                groups.Add(cur);
                cur = new List<DocTranslationUnit>();
                curChars = 0;
            }
            cur.Add(u);
            curChars += len;
        }
        if (cur.Count > 0) groups.Add(cur);
        return groups;
    }

    /// <summary>รวมย่อหน้าเป็น 1 ก้อน พร้อม marker ⟦n⟧ หน้าแต่ละย่อหน้า</summary>
    public static string JoinGroup(List<DocTranslationUnit> g) =>
        g.Count == 1 ? g[0].Get() : string.Join("\n", g.Select((u, i) => $"⟦{i + 1}⟧ {u.Get()}"));

    /// <summary>แยกผลแปลของก้อนกลับเป็นรายย่อหน้าตาม marker ⟦n⟧ (ต้องครบ count ย่อหน้า)</summary>
    public static bool TrySplitGroup(string translated, int count, out string?[] parts)
    {
        parts = new string?[count];
        int filled = 0;
        // Whitespace inside the brackets is tolerated, so "⟦ 2 ⟧" matches paragraph 2.
        var markers = Regex.Matches(translated, @"⟦\s*(\d+)\s*⟧");
        // The number of markers must equal the number of paragraphs exactly; a dropped marker or a
        // stray extra marker in the translation fails the whole split.
        if (markers.Count != count) return false;
        for (int i = 0; i < markers.Count; i++)
        {
            // Markers may come back in any order; each number selects its own slot, and numbers
            // outside 1..count are rejected.
            if (!int.TryParse(markers[i].Groups[1].Value, out int n) || n < 1 || n > count) return false;
            int start = markers[i].Index + markers[i].Length;
            int end = i + 1 < markers.Count ? markers[i + 1].Index : translated!.Length;
            // A segment runs from the end of its marker to the next marker or the end of the text;
            // any text before the first marker is discarded.
            string seg = translated![start..end].Trim();
            // An empty segment or a repeated number fails the split. "⟦1⟧ A\n⟦2⟧ B" with a count
            // of 2 gives ["A", "B"].
            if (seg.Length == 0 || parts[n - 1] is not null) return false;
            parts[n - 1] = seg;
            filled++;
        }
        return filled == count;
    }
}
