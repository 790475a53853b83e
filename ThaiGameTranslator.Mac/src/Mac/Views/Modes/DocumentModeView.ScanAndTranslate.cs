/*
 * Handles document mode's scan, paid deep rescan, translation and output writing, plus the folder
 * list used to pick and order files for merging. EnsureDocScanAsync caches one scan along with a
 * signature of the file and scan settings. RunDocTranslationFlowAsync uses that scan, checks the
 * languages and picks a font, then either rewrites a held paid translation or runs
 * TranslateAndWriteAsync. A translation that was billed but failed to write is kept in
 * _docPaidPendingWrite so it can be written later without a new charge; other failures restore the
 * scan from a snapshot. Folder selection keeps _docMergeOrder in step with the selected files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services.Document;
using DocumentOutputWriter = ThaiGameTranslator.Core.Services.Documents.DocumentOutputWriter;
using MacDocumentOutput = ThaiGameTranslator.Mac.Services.Document.DocumentOutput;
using MacDocumentScanner = ThaiGameTranslator.Mac.Services.Document.DocumentScanner;
using MacDocumentTranslationJob = ThaiGameTranslator.Mac.Services.Document.DocumentTranslationJob;
using MacDocumentService = ThaiGameTranslator.Mac.Services.MacDocumentService;
using MacDocFonts = ThaiGameTranslator.Mac.Services.Document.MacDocFonts;
using MacDocTexts = ThaiGameTranslator.Mac.Services.Document.DocTexts;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class DocumentModeView
{
    /// <summary>
    /// Returns the current scan, re-using it while the file and the scan
    /// settings are unchanged so the same document is not billed twice.
    /// </summary>
    private async Task<DocScanResult?> EnsureDocScanAsync(bool rescan = false)
    {
        // This fast path needs _docScanSig to be set. After a written translation clears it, the
        // code falls through and computes a fresh signature to compare.
        if (_docScan != null && !rescan && _docScanSig != null)
        {
            return _docScan;
        }
        if (_docFilePath == null)
        {
            return null;
        }
        var settings = CurrentScanSettings(false);
        var sig = MacDocTexts.ScanSignature([_docFilePath], settings);
        // This check still returns the cached scan when rescan is true, so rescan only skips the
        // fast path above and does not force a new scan of an unchanged file.
        if (_docScan != null && sig == _docScanSig)
        {
            SetDocProgress("ใช้ผลสแกนเดิม (ไฟล์และโหมดสแกนไม่เปลี่ยน) — ไม่เสียเครดิตซ้ำ");
            return _docScan;
        }
        // The login check comes before any scanning so a cloud OCR scan never starts for a
        // signed-out session. The thrown message is shown by the caller's catch.
        if (settings.UseCloudOcr && !_ctx.Host.Session.IsAuthenticated)
        {
            throw new InvalidOperationException("ต้องเข้าสู่ระบบก่อนใช้โหมดสแกนละเอียด");
        }
        ShowDocLoading(true, "กำลังสแกนเอกสารทั้งไฟล์…");
        // Each scan gets a new scanner. It replaces _scanner only when the scan succeeds, so a
        // stopped scan leaves the earlier scanner and result in place.
        var scanner = NewScanner();
        try
        {
            var scan = await scanner.ScanFileAsync(_docFilePath, settings, default);
            // Billed reads can happen even when the scan later returns null, so the credit display
            // is refreshed before the null check. The refresh is not awaited.
            if (scanner.CloudCreditsUsed > 0)
            {
                _ = _ctx.Shell.RefreshCreditsAsync();
            }
            // A null result means the scan stopped. The caller treats null as cancelled, and the
            // cached scan, signature and credit count stay untouched.
            if (scan == null)
            {
                if (scanner.CloudCreditsUsed > 0)
                {
                    Log($"[mac-doc] scan stopped after {scanner.CloudCreditsUsed} billed read(s); the previous scan stays on screen");
                }
                return null;
            }
            // Scanner, credit count, scan and signature are stored together so the cache and its
            // signature always describe the same scan.
            _scanner = scanner;
            _docCloudOcrCreditsUsed = scanner.CloudCreditsUsed;
            _docScan = scan;
            _docScanSig = sig;
            ShowDocScanReport(scan);
            UpdateDocSourceLangUi(EffectiveDocLang(scan));
            ApplyDocLangUi(EffectiveDocLang(scan));
            Log($"[mac-doc] scan {Path.GetFileName(_docFilePath)} format={scan.Format} pages={scan.PageCount} blocks={scan.Blocks.Count} "
                + $"chars={scan.TextChars} images={scan.ImageCount} ocrPages={scan.ImagePagesOcred} uncertain={scan.UncertainSpots} "
                + $"lang={EffectiveDocLang(scan) ?? "-"} cloud={scanner.CloudCreditsUsed}");
            return scan;
        }
        finally
        {
            // Hides the loading overlay in every outcome, including a null result and an
            // exception.
            ShowDocLoading(false, null);
        }
    }

    /// <summary>Asks the player to accept the deep scan's charge (one credit per item).</summary>
    private async Task<bool> ConfirmPaidScanCostAsync(int imageCount)
    {
        // Throws instead of showing an error. The deep rescan handler catches this and shows the
        // message.
        if (!_ctx.Host.Session.IsAuthenticated)
        {
            throw new InvalidOperationException("ต้องเข้าสู่ระบบก่อนใช้โหมดสแกนละเอียด");
        }
        // The window shade is suspended only while the dialog is open. The finally block restores
        // it even if the dialog throws.
        SuspendWindowShade(true);
        try
        {
            // The charge is one credit per item. For example, an imageCount of 7 produces a
            // message stating 7 items and a total of 7 credits.
            return await _ctx.Shell.ConfirmAsync("ยืนยันค่าบริการสแกนละเอียด",
                "โหมดสแกนละเอียดคิด 1 เครดิตต่อรูป/หน้าที่สแกน\n"
                + $"เอกสารนี้มีรายการให้สแกน {imageCount} รายการ = ค่าบริการทั้งหมด {imageCount} เครดิต",
                "เริ่มสแกน", "ยกเลิก");
        }
        finally
        {
            SuspendWindowShade(false);
        }
    }

    private void ShowDocScanReport(DocScanResult scan)
    {
        DocReportText.Text = MacDocTexts.ScanReport(scan, EffectiveDocLang(scan), UncertainTargets.Count);
        DocReportCard.IsVisible = true;
        // The button only appears when the scan reports uncertain spots and there are targets to
        // send to the deep scan.
        DocDeepRescanButton.IsVisible = scan.UncertainSpots > 0 && UncertainTargets.Count > 0;
    }

    /// <summary>
    /// This is an async void event handler. The confirm step and the rescan each have their own
    /// catch, so their errors become on-screen messages instead of unhandled exceptions.
    /// </summary>
    private async void DocDeepRescanButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_docBusy || _docScan == null || _scanner == null || UncertainTargets.Count == 0)
        {
            return;
        }
        if (!_ctx.Host.Session.IsAuthenticated)
        {
            ShowDocError("ต้องเข้าสู่ระบบก่อน", "การสแกนละเอียดมีค่าบริการ จึงต้องเข้าสู่ระบบ");
            return;
        }
        // The count is captured before any await so the log reports the number the player
        // confirmed.
        var targetCount = UncertainTargets.Count;
        // Marks the view busy before the dialog opens, so other document actions return early.
        // Each early exit below resets the flag.
        _docBusy = true;
        bool confirmed;
        try
        {
            confirmed = await ConfirmPaidScanCostAsync(targetCount);
        }
        catch (Exception ex)
        {
            _docBusy = false;
            ShowDocError("สแกนละเอียดไม่สำเร็จ", ex.Message);
            Log("[mac-doc] deep rescan confirm failed: " + ex.Message);
            return;
        }
        if (!confirmed)
        {
            _docBusy = false;
            return;
        }
        BeginJob();
        ShowDocLoading(true, "กำลังสแกนเอกสารอย่างละเอียด…");
        // The scanner is seeded with the uncertain targets and the running credit total, so
        // CloudCreditsUsed keeps growing across the first scan and this rescan.
        var scanner = new MacDocumentScanner(_ctx.Host.ApiClient, Log)
        {
            Loading = msg => ShowDocLoading(true, msg),
        };
        scanner.UncertainTargets.AddRange(UncertainTargets);
        scanner.CloudCreditsUsed = _docCloudOcrCreditsUsed;
        try
        {
            // Empty reads are reported separately from billed reads. For example, 5 targets with 1
            // empty read reports 4 credits used and notes that 1 item found no text and was not
            // charged.
            var (billedReads, emptyReads) = await scanner.DeepRescanAsync(_docScan, EffectiveDocLang(_docScan), SelectedDocReadingMode(), default);
            SetDocProgress($"สแกนละเอียดเสร็จ — ใช้ไป {billedReads} เครดิต"
                + (emptyReads > 0 ? $" (อ่านไม่พบข้อความ {emptyReads} รายการ — ไม่คิดเครดิต)" : ""));
            Log($"[mac-doc] deep rescan done n={targetCount} billed={billedReads} empty={emptyReads}");
        }
        catch (Exception ex)
        {
            ShowDocError("สแกนละเอียดไม่สำเร็จ", ex.Message);
        }
        finally
        {
            // The credit total and scanner are copied back even after a failure, so reads billed
            // before an error still count toward the later translation total.
            _docCloudOcrCreditsUsed = scanner.CloudCreditsUsed;
            _scanner = scanner;
            if (_docScan != null)
            {
                ShowDocScanReport(_docScan);
            }
            _docBusy = false;
            ShowDocLoading(false, null);
            EndJob();
            _ = _ctx.Shell.RefreshCreditsAsync();
        }
    }

    /// <summary>
    /// The steps run in a fixed order: busy guard, login, scan, language checks, font choice,
    /// held-write reuse, then paid translation.
    /// </summary>
    private async Task RunDocTranslationFlowAsync()
    {
        if (_docBusy)
        {
            return;
        }
        HideDocError();
        if (!_ctx.Host.Session.IsAuthenticated)
        {
            ShowDocError("ต้องเข้าสู่ระบบก่อนแปลเอกสาร", "เข้าสู่ระบบแล้วลองอีกครั้ง");
            return;
        }
        // Busy is held only for the scan. The finally clears it, and TranslateAndWriteAsync or
        // WritePaidPendingAsync set it again for their own work.
        _docBusy = true;
        DocScanResult? scan;
        try
        {
            scan = await EnsureDocScanAsync();
        }
        catch (Exception ex)
        {
            _docBusy = false;
            ShowDocError("แปลไม่สำเร็จ", ex.Message);
            return;
        }
        finally
        {
            _docBusy = false;
        }
        if (scan == null)
        {
            SetDocProgress("ยกเลิกแล้ว");
            return;
        }
        var sourcePath = _docFilePath ?? scan.SourceFile;
        var sourceLang = EffectiveDocLang(scan);
        var targetLang = TargetDocLang();
        // A Thai source stops here before anything is billed. The message points to the free file
        // conversion instead.
        if (sourceLang == "th")
        {
            SetDocProgress("เอกสารเป็นภาษาไทยอยู่แล้ว — กด \"จัดการเอกสาร\" เพื่อแปลงไฟล์ (ฟรี) ได้เลย");
            return;
        }
        // Translating into the same language is refused before any job is created.
        if (sourceLang == targetLang)
        {
            SetDocProgress("ภาษาต้นทางกับปลายทางเป็นภาษาเดียวกัน — เลือกภาษาปลายทางอื่น");
            return;
        }
        var chosenFont = SelectedDocFontFamily();
        string effectiveFont;
        string? fontNote = null;
        // A missing font choice, or a font that does not support the target language, falls back
        // to Noto Sans Thai, and the reason is shown and logged.
        if (chosenFont == null)
        {
            effectiveFont = "Noto Sans Thai";
            fontNote = "ไม่ได้เลือกฟอนต์ — ใช้ฟอนต์มาตรฐาน Noto Sans Thai สำหรับเอกสารแปล";
        }
        else if (!MacDocFonts.Supports(chosenFont, targetLang))
        {
            effectiveFont = "Noto Sans Thai";
            fontNote = $"ฟอนต์ \"{chosenFont}\" ไม่รองรับภาษาเป้าหมาย ({MacDocTexts.LangNameThai(targetLang)}) — ใช้ Noto Sans Thai แทน";
        }
        else
        {
            effectiveFont = chosenFont;
        }
        if (fontNote != null)
        {
            SetDocProgress(fontNote);
            Log("[mac-doc] font " + fontNote);
        }
        var pending = _docPaidPendingWrite;
        if (pending != null)
        {
            // A held paid translation is reused only for the same scan object and the same target
            // language.
            if (ReferenceEquals(pending.Scan, scan) && pending.TargetLang == targetLang)
            {
                await WritePaidPendingAsync(pending);
                return;
            }
            // Otherwise the held translation is dropped. Its snapshot, taken before that paid run,
            // restores the scan fields, so the new translation starts from untranslated text.
            _docPaidPendingWrite = null;
            var reverted = pending.Pristine.Restore(pending.Scan);
            Log($"[mac-doc] held paid translation ({pending.TargetLang}) dropped for target {targetLang} (fields reverted={reverted})");
        }
        await TranslateAndWriteAsync(scan, sourcePath, sourceLang, targetLang, effectiveFont, _ctx.Host.ApiClient);
    }

    /// <summary>
    /// ConfirmForTest replaces the cost confirmation dialog with a plain yes/no answer.
    /// </summary>
    internal Func<bool>? ConfirmForTest { get; set; }

    /// <summary>
    /// WriteForTest replaces the file writer. When it is set, the output is not revealed in the
    /// file browser.
    /// </summary>
    internal Func<DocScanResult, Task<DocumentOutputWriter.WriteOutcome>>? WriteForTest { get; set; }

    /// <summary>
    /// Mirrors the held-write decision without the login, scan, language or font steps. Returns
    /// "pending" when a paid translation is still held after the call.
    /// </summary>
    internal async Task<string> TranslateAndWriteForTestAsync(DocScanResult scan, string sourceLang, string targetLang, ThaiTranslatorApiClient api)
    {
        var pending = _docPaidPendingWrite;
        if (pending != null && ReferenceEquals(pending.Scan, scan) && pending.TargetLang == targetLang)
        {
            await WritePaidPendingAsync(pending);
        }
        else
        {
            await TranslateAndWriteAsync(scan, scan.SourceFile, sourceLang, targetLang, "Noto Sans Thai", api);
        }
        return _docPaidPendingWrite == null ? "written" : "pending";
    }

    /// <summary>
    /// Writes a translation that was already paid for but whose file write
    /// failed, without starting a new job or charging again.
    /// </summary>
    private async Task WritePaidPendingAsync(PaidPendingWrite pending)
    {
        // Sets the same busy and job state as a new translation, but no translation job is started
        // and nothing is charged.
        _docBusy = true;
        _translating = true;
        BeginJob();
        try
        {
            var scan = pending.Scan;
            // Overlays are drawn at most once per held translation. The record is updated before
            // the write, so a failed write is retried later without drawing again.
            if (!pending.OverlaysApplied)
            {
                ShowDocLoading(true, "กำลังวาดคำแปลลงบนรูป…");
                var typeset = await Task.Run(() =>
                    MacDocumentOutput.ApplyMangaOverlays(scan, pending.Font, pending.TargetLang, Log));
                if (typeset > 0)
                {
                    Log($"[mac-doc] manga-overlay typeset images={typeset} font={pending.Font}");
                }
                _docPaidPendingWrite = pending with { OverlaysApplied = true };
            }
            var writeForTest = WriteForTest;
            var outcome = writeForTest != null
                ? await writeForTest(scan)
                : await WriteDocOutputAsync(scan, true, pending.TotalCredits, pending.TargetLang, pending.Font);
            // The held translation is cleared only after a successful write. If the write fails,
            // the catch leaves it in place for another retry.
            _docPaidPendingWrite = null;
            // Clearing the signature means the next EnsureDocScanAsync computes and compares a
            // fresh signature instead of taking the fast path.
            _docScanSig = null;
            var result = pending.Result;
            SetDocProgress($"แปลเสร็จ: {outcome.TextFilePath} — แปล {result.TranslatedLines}/{result.Units} รายการ "
                + "(เขียนไฟล์ใหม่จากคำแปลที่ชำระแล้ว ไม่เสียเครดิตซ้ำ)");
            Log("[mac-doc] held paid translation written " + outcome.TextFilePath + " (no new job, no new charge)");
            if (WriteForTest == null)
            {
                MacDocumentOutput.Reveal(outcome.TextFilePath);
            }
        }
        catch (Exception ex)
        {
            ShowDocError("เขียนไฟล์ไม่สำเร็จ", ex.Message + " — คำแปลที่ชำระแล้วยังเก็บไว้ กด \"จัดการเอกสาร\" เพื่อลองเขียนไฟล์อีกครั้ง (ไม่เสียเครดิตซ้ำ)");
            Log("[mac-doc] held paid translation: write failed again: " + ex.Message);
        }
        finally
        {
            _docBusy = false;
            _translating = false;
            ShowDocLoading(false, null);
            EndJob();
        }
    }

    /// <summary>
    /// Three locals decide how a failure is handled. pristine is captured before the job changes
    /// anything, billed is set once the job returns a paid result, and overlaysApplied is set after
    /// drawing.
    /// </summary>
    private async Task TranslateAndWriteAsync(DocScanResult ensured, string sourcePath, string sourceLang, string targetLang, string effectiveFont, ThaiTranslatorApiClient api)
    {
        _docBusy = true;
        _translating = true;
        BeginJob();
        var scan = ensured;
        var pristine = DocScanSnapshot.Capture(scan);
        DocTranslationResult? billed = null;
        var overlaysApplied = false;
        try
        {
            var job = new MacDocumentTranslationJob(api, _ctx.Host.DeviceId, _ctx.Host.DataDirectory, Log)
            {
                Step = SetDocProgress,
                Confirm = (quote, note) =>
                {
                    // When the test hook is present, its answer is returned as a completed task.
                    // Otherwise the summary dialog shows the estimated credits and the balance
                    // after the job.
                    var confirm = ConfirmForTest;
                    if (confirm == null)
                    {
                        return ShowDocConfirmAsync("สรุปก่อนแปลเอกสาร", "ยืนยันเริ่มแปล", note,
                            MacDocTexts.SummaryRows(scan, (decimal)quote.EstimatedCredits, targetLang, quote.BalanceAfter));
                    }
                    return Task.FromResult(confirm());
                },
                Progress = (done, total) =>
                {
                    SetDocProgress($"กำลังแปล… {done}/{total} รายการ");
                    // Guards against dividing by zero. A total of 0 shows 100 percent, and 3 of 12
                    // done shows 25.
                    ShowDocLoading(true, $"กำลังแปล… {done}/{total} รายการ", total == 0 ? 100d : done * 100d / total);
                },
            };
            var result = await job.RunAsync(scan, sourcePath, sourceLang, targetLang, SelectedDocStyleId(),
                _documentCts?.Token ?? default);
            if (result.NoUnits)
            {
                // With no translatable units, the untranslated output is written with "th" and
                // only the scan credits. This returns before billed is set, so nothing is held.
                var untranslated = await WriteDocOutputAsync(scan, false, _docCloudOcrCreditsUsed, "th");
                SetDocProgress("ไม่พบข้อความที่แปลได้ในเอกสาร (OCR อ่านไม่เจอตัวอักษร) — เขียนไฟล์แบบไม่แปลให้แล้ว: " + untranslated.TextFilePath);
                return;
            }
            // A declined quote returns before billing, and the scan is left as the job returned
            // it.
            if (result.Declined)
            {
                SetDocProgress("ยกเลิกแล้ว");
                return;
            }
            billed = result;
            // Total charge is the job's credits plus the deep scan credits. For example, 40 used
            // plus 6 from deep scanning passes 46 to the writer.
            var totalCredits = result.UsedCredits + _docCloudOcrCreditsUsed;
            ShowDocLoading(true, "กำลังวาดคำแปลลงบนรูป…");
            var typeset = await Task.Run(() =>
                MacDocumentOutput.ApplyMangaOverlays(scan, effectiveFont, targetLang, Log));
            // Recorded right after drawing, so a held write made after a later failure knows the
            // overlays are already on the scan.
            overlaysApplied = true;
            if (typeset > 0)
            {
                Log($"[mac-doc] manga-overlay typeset images={typeset} font={effectiveFont}");
            }
            var writeForTest = WriteForTest;
            var outcome = writeForTest != null
                ? await writeForTest(scan)
                : await WriteDocOutputAsync(scan, true, totalCredits, targetLang, effectiveFont);
            // The translated text now lives in the scan, so the signature is cleared to keep the
            // next call from simply reusing the cached scan.
            _docScanSig = null;
            SetDocProgress($"แปลเสร็จ: {outcome.TextFilePath} — แปล {result.TranslatedLines}/{result.Units} รายการ ใช้ {result.UsedCredits:N0} เครดิต"
                + (_docCloudOcrCreditsUsed > 0 ? $" (+สแกนละเอียด {_docCloudOcrCreditsUsed})" : "")
                + (result.RefundedCredits > 0 ? $" คืน {result.RefundedCredits:N0}" : ""));
            Log($"[mac-doc] translated {outcome.TextFilePath} lines={result.TranslatedLines}/{result.Units} used={result.UsedCredits} refunded={result.RefundedCredits}");
            if (WriteForTest == null)
            {
                MacDocumentOutput.Reveal(outcome.TextFilePath);
            }
        }
        catch (Exception ex) when (billed != null)
        {
            // This catch runs only after billing. It keeps the translated scan unreverted, along
            // with its snapshot and result, so a later run can write it without a new charge.
            _docPaidPendingWrite = new PaidPendingWrite(scan, pristine, targetLang, effectiveFont,
                billed.UsedCredits + _docCloudOcrCreditsUsed, overlaysApplied, billed);
            ShowDocError("แปลเสร็จและชำระแล้ว แต่เขียนไฟล์ไม่สำเร็จ", ex.Message + " — คำแปลยังเก็บไว้ กด \"จัดการเอกสาร\" อีกครั้งเพื่อเขียนไฟล์ใหม่ (ไม่เสียเครดิตซ้ำ)");
            Log($"[mac-doc] translate billed but the output failed: {ex} — translation kept for a free re-write");
        }
        catch (Exception ex)
        {
            // Failures before billing restore the scan fields from the snapshot, so a retry starts
            // from the untranslated text.
            var reverted = pristine.Restore(scan);
            ShowDocError("แปลไม่สำเร็จ", ex.Message);
            Log($"[mac-doc] translate failed: {ex}");
            Log($"[mac-doc] scan restored to its untranslated state after the failure (fields reverted={reverted})");
        }
        finally
        {
            // Always clears the busy and job state and refreshes the credit display, whichever
            // path ended the run.
            _docBusy = false;
            _translating = false;
            ShowDocLoading(false, null);
            EndJob();
            _ = _ctx.Shell.RefreshCreditsAsync();
        }
    }

    private void ShowDocFolderMode(string root)
    {
        // Hides the single-file preview and shows the file list, which is rebuilt from the root.
        DocPreviewImageHost.IsVisible = false;
        DocPreviewText.IsVisible = false;
        DocFolderListPanel.IsVisible = true;
        DocPreviewInfoText.Text = "โหมดจัดการไฟล์ — เลือกไฟล์ด้านล่าง (ต้องเลือกอย่างน้อย 2 ไฟล์จึงจะรวมได้)";
        BuildDocFolderList(root);
    }

    private void BuildDocFolderList(string root)
    {
        // The merge order is cleared because the rows it pointed to are being replaced.
        _docMergeOrder.Clear();
        try
        {
            var rows = MacDocumentService.BuildTree(root);
            // Each item's Tag holds its row, which the selection handlers read to tell folders
            // from files and to get full paths.
            DocFolderList.ItemsSource = rows.Select(row => new ListBoxItem
            {
                Content = new TextBlock
                {
                    Text = row.Label,
                    FontWeight = row.IsFolder ? FontWeight.Bold : FontWeight.Normal,
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                Tag = row,
            }).ToList();
        }
        catch (Exception ex)
        {
            ShowDocError("อ่านโฟลเดอร์ไม่สำเร็จ", ex.Message);
        }
        // Runs even after a read failure, so the selection text and merge order match the now
        // empty or stale list.
        UpdateDocFolderSelectionUi();
    }

    /// <summary>Selecting a folder row also selects every file beneath it.</summary>
    private void DocFolderList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Adding items to SelectedItems raises this event again. The flag skips those nested
        // calls, and _ready skips events raised before the view is set up.
        if (_docFolderSelectionReentrancy || !_ready)
        {
            return;
        }
        try
        {
            _docFolderSelectionReentrancy = true;
            foreach (var added in e.AddedItems.OfType<ListBoxItem>())
            {
                if (added.Tag is MacDocumentService.MacDocumentRow { IsFolder: true } folder)
                {
                    // The trailing separator keeps "/a/b" from matching files under "/a/bc". The
                    // comparison below ignores case.
                    var prefix = folder.FullPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (var item in DocFolderList.Items.OfType<ListBoxItem>())
                    {
                        if (item.Tag is MacDocumentService.MacDocumentRow { IsFolder: false } file
                            && file.FullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                            && !DocFolderList.SelectedItems!.Contains(item))
                        {
                            DocFolderList.SelectedItems.Add(item);
                        }
                    }
                }
            }
        }
        finally
        {
            _docFolderSelectionReentrancy = false;
        }
        UpdateDocFolderSelectionUi();
    }

    private List<string> SelectedDocFolderFiles()
    {
        // Folder rows are skipped and duplicate paths removed, so only distinct file paths are
        // counted.
        var selected = DocFolderList.SelectedItems?.OfType<ListBoxItem>() ?? Array.Empty<ListBoxItem>();
        return selected
            .Select(i => i.Tag)
            .OfType<MacDocumentService.MacDocumentRow>()
            .Where(t => !t.IsFolder)
            .Select(t => t.FullPath)
            .Distinct()
            .ToList();
    }

    private void UpdateDocFolderSelectionUi()
    {
        var files = SelectedDocFolderFiles();
        DocFolderSelectionText.Text = files.Count == 0
            ? "ยังไม่ได้เลือกไฟล์"
            : $"เลือกแล้ว {files.Count} ไฟล์" + (files.Count < 2 ? " (รวมเอกสารต้องเลือกอย่างน้อย 2 ไฟล์)" : "");
        // Keeps the existing order, drops deselected files, and appends newly selected ones at the
        // end. For example, order [A, B] with selection {B, C} becomes [B, C].
        _docMergeOrder.RemoveAll(p => !files.Contains(p));
        foreach (var file in files)
        {
            if (!_docMergeOrder.Contains(file))
            {
                _docMergeOrder.Add(file);
            }
        }
        RefreshDocMergeOrderList();
    }

    private void RefreshDocMergeOrderList()
    {
        // Items are numbered from 1 in merge order, and each Tag holds the full path.
        DocMergeOrderList.ItemsSource = _docMergeOrder.Select((p, i) => new ListBoxItem
        {
            Content = new TextBlock
            {
                Text = $"{i + 1}. {Path.GetFileName(p)}",
                Foreground = Brushes.White,
            },
            Tag = p,
        }).ToList();
        DocMergeOrderPanel.IsVisible = _docMergeOrder.Count > 0;
    }
}
