using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class DocumentModeView
{
    private void SelectDocPath(string path)
    {
        // Selection is refused rather than queued while a preview or scan runs, because changing
        // paths mid-run would leave the running task writing into state for a different file.
        if (_docBusy)
        {
            RefusedWhileBusy($"select {Path.GetFileName(path)}");
            return;
        }
        // A re-pick / remove invalidates whatever translation might be held
        // unwritten (paid flow) — it only stays held against the exact scan it
        // was paid for.
        _docPaidPendingWrite = null;
        HideDocError(); // choosing a file/folder clears any old error
        EnsureDocFontFamilies();
        // The package check must come before Directory.Exists, because a .pages bundle is a
        // directory on disk and would otherwise fall into the batch-folder branch.
        bool isPackage = MacPagesPackage.IsPackage(path);
        if (isPackage)
        {
            // A .pages bundle is a folder on disk — strip a trailing Finder
            // slash so it's treated as a package asset, not as a batch folder.
            path = MacDocumentService.Normalize(path);
        }
        // Only plain folders reach batch mode. A package continues as a single file even though
        // Directory.Exists is true for it.
        if (Directory.Exists(path) && !isPackage)
        {
            _docFolderPath = MacDocumentService.Normalize(path);
            _docFilePath = null;
            _docScan = null;            // a folder has no single scan — that's the batch
            _docScanSig = null;
            _docPreviewLang = null;
            EnterDocSelectedUi("📁 " + _docFolderPath);
            PopulateDocFormatCombo(subtitle: false, merge: true);
            DocOptionsPanel.IsVisible = true;
            // Batch mode: the per-file report card makes no sense for a
            // combined folder result, so it stays hidden.
            DocReportCard.IsVisible = false;
            // Folder = many files, possibly mixed languages — no single source
            // language until ตรวจตอนรวมเอกสาร actually detects one.
            DocSourceLangText.Text = "ภาษาต้นทาง: ตรวจตอนรวมเอกสาร";
            DocLangPanel.IsVisible = true;
            PopulateDocTargetLangs(null);
            PopulateDocStyles();
            // Default OFF for combine — merging files into one is free;
            // translation is an explicit opt-in.
            DocWantTranslateCheckBox.IsChecked = false;
            // Applied after the checkbox reset so the target panel follows the unchecked state.
            // Before _ready it does nothing.
            ApplyDocTranslationOptIn();
            ShowDocFolderMode(_docFolderPath);
            SetDocProgress("เลือกไฟล์ทางขวา (≥2 ไฟล์) แล้วกด \"จัดการเอกสาร\" เพื่อรวมเป็นไฟล์เดียว (ฟรี) — ถ้าต้องการแปล ติ๊ก \"ต้องการแปลเอกสาร\" ก่อนกด ระบบจะสแกนและแปลต่อให้อัตโนมัติ");
            Log($"[mac-doc] select folder {_docFolderPath}");
            return;
        }
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // A package skips the File.Exists test because it is a directory. Its extension must still
        // be in either the document or the image list.
        if ((!File.Exists(path) && !isPackage)
            || (!DocTexts.SupportedExtensions.Contains(ext) && !DocTexts.ImageExtensions.Contains(ext)))
        {
            ShowDocError("ไฟล์ไม่รองรับ", DocTexts.UnsupportedBody);
            return;
        }
        _docFilePath = path;
        _docFolderPath = null;
        _docScan = null;          // a fresh file invalidates any old scan (per-file state)
        _docScanSig = null;
        // The scanner is per file, so a new pick drops it along with the scan and its signature.
        _scanner = null;
        _docPreviewLang = null;   // unknown until the preview below detects it
        DocWantTranslateCheckBox.IsChecked = false; // a fresh file starts back at the idle/convert state
        // Editor-style file-row mode — the big drop zone collapses into a
        // header with a back button.
        EnterDocSelectedUi(path);
        // Subtitle extensions get their own format rows. Merge stays off for a single file.
        PopulateDocFormatCombo(subtitle: DocTexts.SubtitleExtensions.Contains(ext));
        DocFolderListPanel.IsVisible = false; // a single file replaces any old batch list
        DocOptionsPanel.IsVisible = false;    // stay hidden until the preview finishes
        DocReportCard.IsVisible = false;      // per-file state — reset so a stale card (e.g. after removing this file)
                                              // can't survive a run or a re-pick
        SetDocProgress("");
        Log($"[mac-doc] select file {path}");
        // Fire-and-forget — the preview task owns its own error handling and
        // always clears the busy overlay, even on failure.
        _ = RunDocPreviewAsync(path);
    }

    private void EnterDocSelectedUi(string display)
    {
        DocDropPanel.IsVisible = false;
        DocSelectedScroll.IsVisible = true;
        DocSelectedPathText.Text = display;
        ToolTip.SetTip(DocSelectedPathText,
            display); // full path on hover for truncated rows
        DocFileText.Text = display;
    }

    private void DocBackButton_Click(object sender, RoutedEventArgs e)
    {
        // The back button does nothing while busy, with no message, so a running task never loses
        // the path it compares against.
        if (_docBusy) return;
        _docFilePath = null;
        _docFolderPath = null;
        _docScan = null;
        _docScanSig = null;
        _scanner = null;
        _docPreviewLang = null;
        HideDocError();
        SetDocProgress("");
        DocSelectedScroll.IsVisible = false;
        DocDropPanel.IsVisible = true;
        DocFolderListPanel.IsVisible = false;
        DocFileText.Text = "ยังไม่ได้เลือกไฟล์";
        ShowDocPreviewMessage("เลือกไฟล์เพื่อดูตัวอย่าง — แถบทึบด้านบน/ล่างคือส่วนที่จะถูกครอบตัด");
    }

    private void PopulateDocFormatCombo(bool subtitle, bool merge = false)
    {
        // Captured BEFORE the new items are bound: ItemsSource/SelectedIndex
        // change the combo's SelectionChanged as a side effect, which fires
        // synchronously and would otherwise overwrite _docLastFormatTag with
        // whatever the selection resets to before this method reads it back.
        var keepTag = _docLastFormatTag;
        var items = DocTexts.FormatRows(subtitle, merge).Select(r => new ComboBoxItem { Content = r.Label, Tag = r.Tag }).ToList();
        DocOutputFormatComboBox.ItemsSource = items;
        // If the remembered tag is not among the new rows, keep is -1 and the combo shows no
        // selection, but the tag is still restored.
        int keep = items.FindIndex(i => (string?)i.Tag == keepTag);
        DocOutputFormatComboBox.SelectedIndex = keep; // -1 → nothing selected yet
        // This re-stores the captured tag, so a later rebuild that offers it again, such as going
        // back from folder rows to file rows, reselects it.
        _docLastFormatTag = keepTag;
    }

    private void DocOutputFormatComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A null selection, including the -1 set during a rebuild, leaves the last tag untouched.
        // Only a real item with a string tag overwrites it.
        if (DocOutputFormatComboBox.SelectedItem is ComboBoxItem it && it.Tag is string tag) _docLastFormatTag = tag;
    }

    /// <summary>The currently selected output-format combobox item's Tag — <see cref="DocTexts.FormatFromTag"/>.</summary>
    private string? SelectedFormatTag => (DocOutputFormatComboBox.SelectedItem as ComboBoxItem)?.Tag as string;

    /// <summary>The selected output format, mapped from its Tag via
    /// <see cref="DocTexts.FormatFromTag"/>.</summary>
    private DocOutputFormat SelectedDocOutputFormat() => DocTexts.FormatFromTag(SelectedFormatTag);

    private void DocOcrModeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        bool cloud = DocOcrModeComboBox.SelectedIndex == 1;
        // Index 1 is the cloud OCR entry. This call only shows a message, and the mode itself is
        // read again at scan time through UseCloudOcr.
        SetDocProgress(cloud
            ? "โหมดสแกนละเอียด (1 เครดิต/รูป) — จะใช้ตอนกด \"จัดการเอกสาร\" ครั้งถัดไป (มีหน้าต่างยืนยันค่าบริการก่อนเริ่ม)"
            : "โหมดสแกนธรรมดา (ฟรี) — จะใช้ตอนกด \"จัดการเอกสาร\" ครั้งถัดไป");
    }

    /// <summary>True when the user picked "สแกนละเอียด" (1 credit/image) rather than the
    /// free local OCR — read at scan time to build the <see cref="DocumentScanner"/>.</summary>
    private bool UseCloudOcr => DocOcrModeComboBox.SelectedIndex == 1;

    /// <summary>Installed families for the font dropdown — loaded on first
    /// use only; the default lands on Thonburi when installed, else the first
    /// entry.</summary>
    private void EnsureDocFontFamilies()
    {
        if (_docFontFamiliesLoaded) return;
        _docFontFamiliesLoaded = true;
        var families = MacDocFonts.Families().ToList();
        DocFontFamilyComboBox.ItemsSource = families;
        int idx = families.FindIndex(f => string.Equals(f, "Thonburi", StringComparison.OrdinalIgnoreCase));
        // With an empty font list the index is -1, so SelectedDocFontFamily returns null even in
        // custom-font mode.
        DocFontFamilyComboBox.SelectedIndex = idx >= 0 ? idx : (families.Count > 0 ? 0 : -1);
    }

    private void DocFontModeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // Index 1 is the custom-font mode. The family list is shown only for it.
        DocFontFamilyComboBox.IsVisible = DocFontModeComboBox.SelectedIndex == 1;
    }

    /// <summary>Typeface for the rebuilt PDF/DOCX, or null when the default
    /// font mode is selected.</summary>
    private string? SelectedDocFontFamily()
    {
        // Any mode other than index 1 yields null, meaning the default font.
        if (DocFontModeComboBox.SelectedIndex != 1) return null;
        return DocFontFamilyComboBox.SelectedItem as string;
    }

    private DocReadingMode SelectedDocReadingMode()
    {
        if (DocKindMangaRadio.IsChecked == true) return DocReadingMode.MangaRtl;
        if (DocKindWebtoonRadio.IsChecked == true) return DocReadingMode.WebtoonTtb;
        if (DocKindComicRadio.IsChecked == true) return DocReadingMode.ComicLtr;
        return DocReadingMode.Document;
    }

    private void DocKindRadio_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Changed fires for the radio being unchecked as well. Only the newly checked one reports,
        // so one click gives one message.
        if (sender is not RadioButton { IsChecked: true }) return;
        // With no file or folder picked there is nothing the new mode could apply to, so no
        // message is shown.
        if (_docFilePath == null && _docFolderPath == null) return;
        SetDocProgress($"ประเภทเอกสาร: {DocTexts.ReadingModeLabel(SelectedDocReadingMode())} — มีผลตอนกด \"จัดการเอกสาร\" ครั้งถัดไป");
    }

    /// <summary>Apply a detected source language: hide/show the whole
    /// language group, refresh the target list (never equal to the source)
    /// and the style presets. An unknown (null) lang keeps the group visible
    /// with every target listed.</summary>
    private void ApplyDocLangUi(string? lang)
    {
        // Only the exact code "th" hides the language group. A null (unknown) language keeps it
        // visible.
        bool isThai = lang == "th";
        DocLangPanel.IsVisible = !isThai;
        if (!isThai)
        {
            PopulateDocTargetLangs(lang);
            PopulateDocStyles();
        }
        // Runs in both cases, so hiding the group for Thai also hides the target panel.
        ApplyDocTranslationOptIn();
    }

    private void PopulateDocTargetLangs(string? sourceLang)
    {
        // With nothing selected the getter falls back to "th". That is kept if "th" is still
        // offered after the source filter.
        string current = TargetDocLang(); // preserved across rebuilds — getter reads the combo we're about to replace
        var items = DocTexts.TargetLangs
            .Where(l => l.Code != sourceLang)
            .Select(l => new ComboBoxItem { Content = l.Name, Tag = l.Code })
            .ToList();
        DocTargetLangComboBox.ItemsSource = items;
        int keep = items.FindIndex(i => (string?)i.Tag == current);
        // When the previous target was filtered out because it equals the new source, the first
        // remaining language is picked.
        DocTargetLangComboBox.SelectedIndex = keep >= 0 ? keep : 0;
    }

    private void PopulateDocStyles()
    {
        // Falls back to "general" when nothing is selected yet.
        string current = SelectedDocStyleId(); // preserved across rebuilds — getter reads the combo we're about to replace
        var items = DocTexts.Styles
            .Select(s => new ComboBoxItem { Content = s.Name, Tag = s.Id })
            .ToList();
        DocStyleComboBox.ItemsSource = items;
        int keep = items.FindIndex(i => (string?)i.Tag == current);
        DocStyleComboBox.SelectedIndex = keep >= 0 ? keep : 0;
    }

    private string TargetDocLang() => (DocTargetLangComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "th";

    private string SelectedDocStyleId() => (DocStyleComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "general";

    private void DocWantTranslateCheckBox_Toggled(object? sender, RoutedEventArgs e) => ApplyDocTranslationOptIn();

    /// <summary>Target-language + style options reveal only when the file is
    /// non-Thai (the whole language group is otherwise hidden) AND the explicit
    /// "ต้องการแปลเอกสาร" opt-in is on — default OFF means no surprise credits
    /// and a plain free convert by default.</summary>
    private void ApplyDocTranslationOptIn()
    {
        if (!_ready) return;
        // Both conditions must hold, so a Thai document never shows target options even when the
        // checkbox is ticked.
        DocTargetPanel.IsVisible = DocLangPanel.IsVisible && DocWantTranslateCheckBox.IsChecked == true;
    }

    /// <summary>True when the user opted into the paid translate pipeline —
    /// combined with a non-Thai source language this is what turns
    /// "จัดการเอกสาร" from a pure (ฟรี) convert/export into a real
    /// credit-paying translation step.</summary>
    private bool WantsTranslate => DocLangPanel.IsVisible && DocWantTranslateCheckBox.IsChecked == true;

    private void UpdateDocSourceLangUi(string? lang) =>
        DocSourceLangText.Text = "ภาษาต้นทาง: " + (lang == null ? "ไม่ทราบ (ตรวจเพิ่มตอนสแกนจริง)" : DocTexts.LangNameThai(lang));

    /// <summary>
    /// The cast truncates the slider value, for example 12.7 becomes 12%. The bands and the scan
    /// settings both use this truncated value.
    /// </summary>
    private int TopCropPct() => (int)DocCropTopSlider.Value;
    private int BottomCropPct() => (int)DocCropBottomSlider.Value;

    private void DocTrimHeaderFooterCheckBox_Toggled(object? sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        DocCropPanel.IsVisible = DocTrimHeaderFooterCheckBox.IsChecked == true;
        UpdateDocPreviewCropBands();
    }

    private void DocCropSlider_ValueChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (!_ready) return;
        DocCropTopValueText.Text = $"{TopCropPct()}%";
        DocCropBottomValueText.Text = $"{BottomCropPct()}%";
        UpdateDocPreviewCropBands();
    }

    /// <summary>Pure overlay — never re-renders the preview; only sizes the
    /// shaded top/bottom bands to the current crop percentages.</summary>
    private void UpdateDocPreviewCropBands()
    {
        if (!_ready) return;
        bool enabled = DocTrimHeaderFooterCheckBox.IsChecked == true;
        DocPreviewTopCropBand.IsVisible = enabled;
        DocPreviewBottomCropBand.IsVisible = enabled;
        if (!enabled) return;
        double h = DocPreviewImage.Bounds.Height;
        // Before the first layout pass the image height is 0. The bands are then left as they are
        // until a later call after layout.
        if (h <= 0) return;
        // For example, an 800 px preview with a 10% top crop gives an 80 px band. Math.Max keeps
        // the height from going negative.
        DocPreviewTopCropBand.Height = Math.Max(0, h * TopCropPct() / 100.0);
        DocPreviewBottomCropBand.Height = Math.Max(0, h * BottomCropPct() / 100.0);
    }

    private DocScanSettings CurrentScanSettings(bool skipOcr = false) => new()
    {
        UseCloudOcr = UseCloudOcr,
        SkipOcr = skipOcr,
        TrimHeaderFooter = DocTrimHeaderFooterCheckBox.IsChecked == true,
        TopPct = TopCropPct(),
        BottomPct = BottomCropPct(),
        ReadingMode = SelectedDocReadingMode(),
        KnownLang = _docPreviewLang,
    };

    /// <summary>Fast, no-charge first look at the picked file: first-page image
    /// or first-chunk text plus a best-effort language guess. Busy-guarded and
    /// always clears the overlay.</summary>
    private async Task RunDocPreviewAsync(string path)
    {
        // A skipped preview leaves the options panel hidden until the file is picked again.
        if (_docBusy) return; // already busy elsewhere — this preview just skips (no queue)
        _docBusy = true;
        ShowDocLoading(true, "กำลังอ่านตัวอย่างเอกสาร…");
        try
        {
            var preview = await DocumentPreviewBuilder.BuildAsync(path, Log);
            // The early return still runs finally, so the busy flag and overlay are cleared even
            // for a superseded preview.
            if (_docFilePath != path) return; // superseded by a newer selection while awaiting

            byte[]? bytes = preview.PageImage;
            // A page image that fails to decode falls through to the text preview instead of
            // failing the preview.
            if (bytes != null && TryShowPreviewImage(bytes))
            {
                DocPreviewText.IsVisible = false;
                DocPreviewInfoText.Text = $"{Path.GetFileName(path)} — ตัวอย่างหน้าแรก";
                UpdateDocPreviewCropBands();
            }
            else
            {
                const int MaxShown = 1200;
                // Text is capped at 1200 characters. For example, 5000 characters show the first
                // 1200 followed by " …".
                string shown = preview.Text.Length > MaxShown ? preview.Text.Substring(0, MaxShown) + " …" : preview.Text;
                // Insert word-break opportunities into the long text preview so
                // Avalonia can wrap it within TextWrapping.Wrap.
                DocPreviewText.Text = ThaiGameTranslator.Mac.Services.Overlay.ThaiTextBreaks.InsertBreakOpportunities(shown);
                DocPreviewText.IsVisible = true;
                DocPreviewImageHost.IsVisible = false;
                DocPreviewInfoText.Text = $"{Path.GetFileName(path)} — ตัวอย่างเนื้อหา (บางส่วน)";
            }

            // Stored before the UI updates because CurrentScanSettings later passes it as
            // KnownLang.
            _docPreviewLang = preview.Lang;
            UpdateDocSourceLangUi(_docPreviewLang);
            ApplyDocLangUi(_docPreviewLang);
            DocOptionsPanel.IsVisible = true;
            SetDocProgress(_docPreviewLang == "th"
                ? "เอกสารเป็นภาษาไทย — กดปุ่ม \"จัดการเอกสาร\" ด้านล่างเพื่อสแกนทั้งไฟล์ (แปลงไฟล์ได้ฟรี)"
                : "กดปุ่ม \"จัดการเอกสาร\" ด้านล่างเพื่อสแกนทั้งไฟล์");
            Log($"[mac-doc] preview {Path.GetFileName(path)} image={(preview.PageImage == null ? "no" : "yes")}"
                + $" chars={preview.Text.Length} lang={preview.Lang ?? "-"}");
        }
        catch (Exception ex)
        {
            ShowDocError("อ่านตัวอย่างเอกสารไม่สำเร็จ", ex.Message);
            Log($"[mac-doc] preview failed: {ex}");
        }
        finally
        {
            _docBusy = false;
            ShowDocLoading(false);
        }
    }

    private bool TryShowPreviewImage(byte[] bytes)
    {
        try
        {
            // The old bitmap is disposed only after the new one decodes. A decode failure
            // therefore leaves the current image shown.
            var bmp = new Bitmap(new MemoryStream(bytes));
            (DocPreviewImage.Source as IDisposable)?.Dispose();
            DocPreviewImage.Source = bmp;
            // Capping the image at its pixel size keeps small pages from being scaled up past
            // their real resolution.
            DocPreviewImage.MaxWidth = bmp.PixelSize.Width;
            DocPreviewImage.MaxHeight = bmp.PixelSize.Height;
            DocPreviewImageHost.IsVisible = true;
            return true;
        }
        catch (Exception ex)
        {
            Log($"[mac-doc] preview image decode failed: {ex.Message}");
            return false;
        }
    }

    private void ShowDocPreviewMessage(string message)
    {
        DocPreviewInfoText.Text = message;
        DocPreviewImageHost.IsVisible = false;
        DocPreviewText.IsVisible = false;
        DocFolderListPanel.IsVisible = false;
    }

    private void HideDocError()
    {
        DocErrorPanel.IsVisible = false;
        DocDropErrorPanel.IsVisible = false;
    }

    private async void DocCopyErrorButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } cb)
            {
                // Title and body are copied as two lines.
                await cb.SetTextAsync($"{DocErrorTitle.Text}\n{DocErrorBody.Text}");
                SetDocProgress("คัดลอกข้อความผิดพลาดแล้ว");
            }
        }
        catch (Exception) { /* clipboard unavailable — non-fatal */ }
    }

    /// <summary>Cross-thread safe progress text — the scanner's progress
    /// callback may fire off the UI thread.</summary>
    private void SetDocProgress(string message)
    {
        if (Dispatcher.UIThread.CheckAccess()) DocProgressText.Text = message;
        else Dispatcher.UIThread.Post(() => DocProgressText.Text = message);
    }

    /// <summary>
    /// async void is used because this is an event handler. Exceptions are caught inside
    /// DocManageDocumentAsync.
    /// </summary>
    private async void DocManageButton_Click(object? sender, RoutedEventArgs e) => await DocManageDocumentAsync();

    /// <summary>Combined "จัดการเอกสาร" action. A folder selection merges its
    /// files. A single file is scanned (reusing a still-valid scan via
    /// <see cref="EnsureDocScanAsync"/>); then, when translation is wanted,
    /// the paid flow (<see cref="RunDocTranslationFlowAsync"/>) takes over,
    /// otherwise the scan is converted to the picked output format for free
    /// after an explicit confirm (<see cref="WriteDocOutputAsync"/>).
    /// Decline anywhere → no writes.</summary>
    private async Task DocManageDocumentAsync()
    {
        if (_docBusy) return; // busy-guarded single path (already busy elsewhere — nothing to do)
        if (_docFilePath == null)
        {
            // Folder = merge-all-files action.
            if (_docFolderPath != null) { await MergeSelectedFolderFilesAsync(); return; }
            _ctx.Shell.ShowHint(Title, "ลากไฟล์มาวาง หรือกดเลือกไฟล์ก่อน");
            return;
        }

        _docBusy = true;
        HideDocError(); // a fresh attempt always clears any prior error badge
        // Paired with EndJob in finally, unless _translating is set.
        BeginJob();     // health-pill busy tracking
        try
        {
            var scan = await EnsureDocScanAsync(rescan: true);
            if (scan == null) { SetDocProgress("ยกเลิกแล้ว"); return; } // user adjust / declined re-run

            // Translation runs only when the source is non-Thai and the user
            // opted in (see WantsTranslate).
            if (!WantsTranslate)
            {
                // Convert-only on the same document: a held translate+convert
                // payment (paid flow, declined) is known unapplied now —
                // drop it instead of keeping unpaid data alive under this scan.
                var held = _docPaidPendingWrite;
                // Only a payment held against this exact scan instance is dropped. A held
                // translation from another scan object is left alone.
                if (held != null && ReferenceEquals(held.Scan, scan))
                {
                    _docPaidPendingWrite = null;
                    // Restores the scan's fields to their untranslated values so the free
                    // conversion writes the original text.
                    int reverted = held.Pristine.Restore(scan);
                    Log($"[mac-doc] held paid translation dropped for a plain conversion (fields reverted={reverted})");
                }
            }
            // WantsTranslate is read again here, so it reflects the checkbox after the scan await.
            if (WantsTranslate)
            {
                // Paid translate pipeline — it runs its own confirm and writes
                // the translated outputs.
                _docBusy = false; // the pipeline helper owns its own busy flag
                await RunDocTranslationFlowAsync();
                return;
            }

            // This reads the live combo, not _docLastFormatTag, so a remembered tag with no
            // visible selection still stops here.
            var fmtItem = DocOutputFormatComboBox.SelectedItem as ComboBoxItem;
            if (fmtItem == null)
            {
                SetDocProgress("สแกนเสร็จ — เลือก \"รูปแบบไฟล์ผลลัพธ์\" แล้วกด \"จัดการเอกสาร\" อีกครั้งเพื่อแปลงไฟล์ (ฟรี)");
                return; // never write behind the user's back; click จัดการเอกสาร again once a format is picked
            }

            // Convert-only path: no charge — confirm the conversion explicitly anyway.
            if (!await ShowDocConfirmAsync(
                    "สรุปก่อนแปลงไฟล์",
                    "เริ่มแปลงไฟล์",
                    "การแปลงไฟล์ไม่มีค่าใช้จ่าย" + (_docCloudOcrCreditsUsed > 0 ? " (สแกนละเอียดหักไปแล้วตอนสแกน)" : ""),
                    DocTexts.SummaryRows(scan, 0m, null, null)))
            {
                SetDocProgress("ยกเลิกแล้ว");
                return;
            }

            // With translate false, "th" is only a placeholder target language.
            var outcome = await WriteDocOutputAsync(scan, translated: false, _docCloudOcrCreditsUsed, targetLangCode: "th", null);
            SetDocProgress($"แปลงเสร็จ: {outcome.TextFilePath}" + (outcome.ImagesWritten > 0 ? $" (+รูป {outcome.ImagesWritten} ไฟล์)" : ""));
            Log($"[mac-doc] converted {outcome.TextFilePath} images={outcome.ImagesWritten}");
            ThaiGameTranslator.Mac.Services.Document.DocumentOutput.Reveal(outcome.TextFilePath); // converted file appears right away (Finder)
        }
        catch (Exception ex)
        {
            ShowDocError("จัดการเอกสารไม่สำเร็จ", ex.Message);
            Log($"[mac-doc] scan failed: {ex}");
        }
        finally
        {
            _docBusy = false;
            if (!_translating) EndJob();  // _translating rides another flow's own unit
        }
    }

    /// <summary>Effective source language for the post-scan branch: the scan's
    /// own result when it detected one, otherwise the preview's hint.</summary>
    private string? EffectiveDocLang(DocScanResult scan) => scan.DetectedLang ?? _docPreviewLang;

    /// <summary>A scanner over the signed-in API client (none when signed out)
    /// with this view's log + busy-overlay wiring.</summary>
    private DocumentScanner NewScanner() => new(
        _ctx.Host.Session.IsAuthenticated ? _ctx.Host.ApiClient : null,
        Log)
    {
        Loading = msg => ShowDocLoading(true, msg),
        ConfirmPaidScan = ConfirmPaidScanCostAsync,
    };
}
