/*
 * Lets the user reorder and merge the folder's checked files into one document, and shades the
 * rest of the window while a document job or confirm dialog is up. Dragging rows in the
 * merge-order list rewrites _docMergeOrder, which the merge reads as a snapshot. A merge reuses
 * the cached merged scan when its signature matches _docScanSig; otherwise it scans each file and
 * appends it to one merged result. The result is written out as plain text, and the translate flow
 * may follow. The shade is a four-rect canvas in the window's overlay layer, rebuilt from the
 * loading and confirm overlays' visibility and this view's bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Document;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Core.Services.Documents;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class DocumentModeView : UserControl, IModeView, IModeRunState
{
    private void RegisterMergeOrderDrag()
    {
        // Tunnel routing lets the list see the press before its row items do; the press records
        // the start point and the row's path, which a move turns into a drag.
        DocMergeOrderList.AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) =>
            {
                // Only a left-button press arms a drag; other buttons leave the previous state
                // alone.
                if (!e.GetCurrentPoint(DocMergeOrderList).Properties.IsLeftButtonPressed) return;
                _orderDragStart = e.GetPosition(DocMergeOrderList);
                _orderDragPath = (OrderRowOf(e.Source)?.Tag) as string;
            },
            RoutingStrategies.Tunnel);

        DocMergeOrderList.AddHandler(
            InputElement.PointerMovedEvent,
            async (_, e) =>
            {
                // Nothing is armed when the press missed a row, so its path is null and no drag
                // starts.
                if (_orderDragStart is not { } start || _orderDragPath is null) return;
                if (!e.GetCurrentPoint(DocMergeOrderList).Properties.IsLeftButtonPressed)
                {
                    // The button was released outside the list, so the armed drag is dropped and
                    // later moves do nothing.
                    _orderDragStart = null;
                    return;
                }

                var p = e.GetPosition(DocMergeOrderList);
                // A drag starts only once the pointer has moved 4 or more units on either axis; a
                // move of (3, 3) is treated as a click.
                if (Math.Abs(p.X - start.X) < 4 && Math.Abs(p.Y - start.Y) < 4) return;

                // The path is copied and the start cleared before the drag, so moves raised while
                // DoDragDrop runs cannot start a second drag.
                var path = _orderDragPath;
                _orderDragStart = null;
                var data = new DataObject();
                data.Set(MergeDragFormat, path);
                await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
            },
            RoutingStrategies.Tunnel);

        DocMergeOrderList.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, _) => _orderDragStart = null,
            RoutingStrategies.Tunnel);

        DocMergeOrderList.AddHandler(
            DragDrop.DragOverEvent,
            (_, e) =>
            {
                // Only payloads carrying a merge-order path accept a move; files or text dragged
                // in from elsewhere show no drop effect.
                e.DragEffects = e.Data.Contains(MergeDragFormat)
                    ? DragDropEffects.Move
                    : DragDropEffects.None;
                e.Handled = true;
            },
            RoutingStrategies.Bubble);

        DocMergeOrderList.AddHandler(
            DragDrop.DropEvent,
            (_, e) =>
            {
                // Drops without a merge path are left unhandled for other handlers; a drop that
                // lands outside any row passes a null target, which moves the row to the end.
                if (e.Data.Get(MergeDragFormat) is not string dragged) return;
                e.Handled = true;
                MoveMergeRow(dragged, (OrderRowOf(e.Source)?.Tag) as string);
            },
            RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Moves the dragged path to the target's current index, so the dragged row takes the target's
    /// old slot. With [A,B,C,D], dropping A on C gives [B,C,A,D], and dropping D on B gives
    /// [A,D,B,C].
    /// </summary>
    private void MoveMergeRow(string dragged, string? target)
    {
        var from = _docMergeOrder.IndexOf(dragged);
        // A path no longer in the order list, as after a refresh, is ignored.
        if (from < 0) return;
        var to = target is null ? _docMergeOrder.Count - 1 : _docMergeOrder.IndexOf(target);
        // Dropping a row on itself, or on a target that is not in the list, changes nothing and
        // skips the refresh and the log.
        if (to < 0 || to == from) return;
        _docMergeOrder.RemoveAt(from);
        _docMergeOrder.Insert(to, dragged);
        RefreshDocMergeOrderList();
        Log("[mac-doc] merge order: " + string.Join(" → ", _docMergeOrder.Select(Path.GetFileName)));
    }

    /// <summary>
    /// Walks up from the hit visual, itself included, to the enclosing list row, whose Tag holds
    /// the file path; returns null when the source is not inside a row.
    /// </summary>
    private static ListBoxItem? OrderRowOf(object? source) =>
        (source as Visual)?.FindAncestorOfType<ListBoxItem>(includeSelf: true);

    // ---------------------------------------------------------------
    // Folder mode: merge the checked files (2+) into ONE document.
    // ---------------------------------------------------------------

    private async Task MergeSelectedFolderFilesAsync()
    {
        // A second merge or scan while one runs is ignored; the file list is copied so a drag
        // during the async work cannot change it.
        if (_docBusy) return;
        var files = _docMergeOrder.ToList();
        if (files.Count < 2 || _docFolderPath is null)
        {
            SetDocProgress("รวมเอกสารต้องเลือกอย่างน้อย 2 ไฟล์ (เลือกในลิสต์ขวามือ)");
            return;
        }

        if (DocOutputFormatComboBox.SelectedItem is null)
        {
            SetDocProgress("เลือก \"รูปแบบไฟล์ผลลัพธ์\" ก่อน แล้วกด \"จัดการเอกสาร\" อีกครั้ง");
            return;
        }

        _docBusy = true;
        HideDocError();
        BeginJob();
        ShowDocLoading(true, "กำลังรวมเอกสาร…");
        // Set inside the try but acted on after the finally, so the translate flow starts only
        // once the busy flag, loading overlay and job state have been released.
        var continueToTranslate = false;
        try
        {
            // Same set + same order + same settings as the last scan → reuse it.
            var wantsTranslate = WantsTranslate;
            // Without translation, scanning skips OCR and cloud OCR is forced off, so a plain
            // merge never needs sign-in or spends cloud credits.
            var mergeScanSettings = CurrentScanSettings(skipOcr: !wantsTranslate);
            if (mergeScanSettings.UseCloudOcr && !wantsTranslate)
            {
                mergeScanSettings = mergeScanSettings with { UseCloudOcr = false };
            }

            // The signature covers the ordered file list and the scan settings, so reordering rows
            // or changing a setting makes the cached merge stale.
            var mergeSig = DocTexts.ScanSignature(files, mergeScanSettings);
            if (_docScan is { Format: "merged" } cachedMerge && mergeSig == _docScanSig)
            {
                continueToTranslate = await WriteCachedMergeAsync(cachedMerge, wantsTranslate);
            }
            else
            {
                continueToTranslate = await ScanAndWriteMergeAsync(files, mergeScanSettings, mergeSig, wantsTranslate);
            }
        }
        catch (Exception ex)
        {
            // Any failure in reuse, scan or write lands here; the finally still clears busy, and
            // continueToTranslate stays false, so no translation follows a failed merge.
            ShowDocError("รวมไฟล์ไม่สำเร็จ", ex.Message);
            Log($"[mac-doc] merge failed: {ex}");
        }
        finally
        {
            _docBusy = false;
            ShowDocLoading(false);
            EndJob();
        }

        if (continueToTranslate) await (MergedTranslateForTest?.Invoke() ?? RunMergedTranslateAsync());
    }

    /// <summary>
    /// Writes the cached merged scan again without rescanning and returns whether the translate
    /// step should follow.
    /// </summary>
    private async Task<bool> WriteCachedMergeAsync(DocScanResult cachedMerge, bool wantsTranslate)
    {
        // A paid translation for this same merged set is still held.  Writing
        // plain text here and then translating would consume a second job for
        // one document — instead go on with the already-paid translated text.
        var held = _docPaidPendingWrite;
        // The held write counts only when it belongs to this exact scan object, not merely an
        // equal one.
        if (held is not null && ReferenceEquals(held.Scan, cachedMerge))
        {
            if (wantsTranslate)
            {
                SetDocProgress("ใช้ผลสแกนเดิม (ไฟล์ชุดเดิม) — เขียนคำแปลที่ชำระแล้วอีกครั้ง (ไม่เสียเครดิตซ้ำ)");
                Log("[mac-doc] merge cache hit with a held paid translation — straight to the free re-write");
                // Returning true without writing plain text sends the caller straight to the
                // translate flow, which has the held translated text to write.
                return true;
            }

            // A plain merge drops the held write and restores the scan's pristine snapshot, so the
            // plain file holds the source text and not the paid translation.
            _docPaidPendingWrite = null;
            var restored = held.Pristine.Restore(cachedMerge);
            Log($"[mac-doc] held paid translation dropped for a plain merge (fields reverted={restored})");
        }

        var outcome = await WriteDocOutputAsync(cachedMerge, translated: false, totalCreditsUsed: 0m, targetLangCode: "th");
        SetDocProgress("ใช้ผลสแกนเดิม (ไฟล์ชุดเดิม) — เขียนไฟล์: " + outcome.TextFilePath);
        // Translation follows only if asked for and the merged scan has text; an image-only merge
        // stops after the write.
        return wantsTranslate && cachedMerge.TextChars > 0;
    }

    /// <summary>
    /// Scans each file in the user's order into one merged result, makes it the current scan and
    /// writes it; returns false if a child scan returns null, otherwise whether translation should
    /// follow.
    /// </summary>
    private async Task<bool> ScanAndWriteMergeAsync(
        List<string> files,
        DocScanSettings settings,
        string mergeSig,
        bool wantsTranslate)
    {
        // Cloud OCR needs a signed-in session; the throw is reported by the caller's catch as a
        // merge failure.
        if (settings.UseCloudOcr && !_ctx.Host.Session.IsAuthenticated)
            throw new InvalidOperationException("ต้องเข้าสู่ระบบก่อนใช้โหมดสแกนละเอียด");

        var scanner = NewScanner();
        var merged = new DocScanResult
        {
            SourceFile = MacDocumentService.MergedSourcePath(_docFolderPath!),
            Format = "merged"
        };
        var done = 0;
        foreach (var file in files)
        {
            // The counter goes up before the progress text, so the label reads 1/3, 2/3, 3/3 for
            // three files.
            done++;
            ShowDocLoading(true, $"กำลัง{(wantsTranslate ? "สแกน" : "อ่าน")}ไฟล์ {done}/{files.Count}: {Path.GetFileName(file)}");
            var res = await scanner.ScanFileAsync(file, settings);
            if (res is null)
            {
                // defensive: a child scan can't currently be cancelled (the
                // scanner is created without the token), but keep the guard
                SetDocProgress("ยกเลิกแล้ว");
                // Nothing from the partial merge is stored in _docScan or written, so the previous
                // scan and signature stay in place.
                return false;
            }

            MacDocumentService.Append(merged, res);
        }

        // Called once after every file is appended, so it sees the whole merged result.
        MacDocumentService.RenumberImages(merged);
        _scanner = scanner;
        _docCloudOcrCreditsUsed = scanner.CloudCreditsUsed;
        _docScan = merged;
        // Storing the signature with the scan is what turns a repeat merge of the same set, order
        // and settings into the cache path above.
        _docScanSig = mergeSig;
        ShowDocScanReport(merged);
        UpdateDocSourceLangUi(EffectiveDocLang(merged));
        ApplyDocLangUi(EffectiveDocLang(merged));

        var outcome = await WriteDocOutputAsync(merged, translated: false,
            totalCreditsUsed: (decimal)_docCloudOcrCreditsUsed, targetLangCode: "th");
        SetDocProgress($"รวม {files.Count} ไฟล์เสร็จ: {outcome.TextFilePath}" +
                       (outcome.ImagesWritten > 0 ? $" (+รูป {outcome.ImagesWritten} ไฟล์)" : ""));
        Log($"[mac-doc] merged {files.Count} files → {outcome.TextFilePath}");
        DocumentOutput.Reveal(outcome.TextFilePath);
        return wantsTranslate && merged.TextChars > 0;
    }

    private async Task RunMergedTranslateAsync()
    {
        // The merged scan is already _docScan at this point, so the shared translation flow works
        // on it like any single-document scan.
        await RunDocTranslationFlowAsync();
    }

    // ---------------------------------------------------------------
    // Document bundle manager (folder by default + each group file)
    // ---------------------------------------------------------------

    private void CloseDocConfirm(bool result)
    {
        // Hides the confirm dialog and completes the waiting task with the user's choice.
        DocConfirmOverlay.IsVisible = false;
        // A modal only appears while the app is idle (every flow closes its
        // own modal before running), so handing the progress overlay back to
        // whatever the job still wants to show is the correct end state.
        if (_loadingHiddenForConfirm) DocLoadingOverlay.IsVisible = result;
        // The progress overlay comes back only after OK, since a cancelled job has no progress
        // left to show.
        _loadingHiddenForConfirm = false;
        var tcs = _docConfirmTcs;
        _docConfirmTcs = null;
        // The task is cleared before its result is set, so a continuation that opens another
        // confirm keeps its own task; TrySetResult tolerates a task already completed.
        tcs?.TrySetResult(result);
    }

    private void DocConfirmOkButton_Click(object? sender, RoutedEventArgs e) => CloseDocConfirm(true);

    private void DocConfirmCancelButton_Click(object? sender, RoutedEventArgs e) => CloseDocConfirm(false);

    private void OnViewKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys reach the modal only while the confirm overlay is up; otherwise they pass through
        // untouched.
        if (!DocConfirmOverlay.IsVisible) return;

        // Escape cancels this modal.
        if (e.Key == Key.Escape)
        {
            CloseDocConfirm(false);
            e.Handled = true;
        }
    }

    // ---------------------------------------------------------------
    // Window shade — while a document job runs, the island's sidebar,
    // footer log and status footer are blocked.
    // A canvas in the window's OverlayLayer covers the four rects
    // surrounding the island; the island itself (modal, popups,
    // progress bar) stays fully interactive.
    // ---------------------------------------------------------------

    /// <summary>True while the rects are painting blocked input — derived
    /// from the actual overlay control (QA probe / tests).</summary>
    internal bool WindowShadeVisible => _shade is not null;

    /// <summary>
    /// Driven by the island's own visibility/geometry. Shade creation is
    /// idempotent, so calling more often is always safe.
    /// </summary>
    private void RegisterWindowShade()
    {
        // The shade follows four things: the loading overlay, the confirm overlay, this view's own
        // visibility and bounds, and detachment from the window.
        DocLoadingOverlay.PropertyChanged += WindowShadeSourcePropertyChanged;
        DocConfirmOverlay.PropertyChanged += WindowShadeSourcePropertyChanged;
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty || e.Property == BoundsProperty)
                UpdateWindowShade();
        };
        // On detach the shade is torn down, so no rects are left blocking a window the view has
        // left.
        DetachedFromVisualTree += (_, _) => RemoveWindowShade();
    }

    private void WindowShadeSourcePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == IsVisibleProperty || e.Property == BoundsProperty)
            UpdateWindowShade();
    }

    private void UpdateWindowShade()
    {
        // Property changes can arrive off the UI thread; the update is reposted there because
        // overlay children may only be touched on it.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(UpdateWindowShade);
            return;
        }

        // A layer is looked up only when the view is ready, shading is not suspended, the view is
        // visible and attached, and a loading or confirm overlay shows; in any other case the
        // shade is removed.
        var layer = _ready
                    && _shadeSuspended == 0
                    && IsVisible
                    && IsAttachedToVisualTree()
                    && (DocLoadingOverlay.IsVisible || DocConfirmOverlay.IsVisible)
                    ? OverlayLayer.GetOverlayLayer(this)
                    : null;
        if (layer is null)
        {
            RemoveWindowShade();
            return;
        }

        // The canvas is built once and then only repositioned, so repeated updates never stack
        // extra shades in the layer.
        if (_shade is null)
        {
            _shade = new Canvas { Name = "DocWindowShade" };
            // four surrounding rects — block clicks, pointer and wheel
            for (var i = 0; i < 4; i++)
                _shade.Children.Add(new Border { Background = ShadeBrush });
            layer.Children.Add(_shade);
            // Layout passes move the island without a property change this code watches, so the
            // shade also repositions after every layout while it exists.
            LayoutUpdated += OnShadeLayoutUpdated;
            Log("[mac-doc] window shade on (rail/status bar blocked while the document job runs)");
        }

        PlaceWindowShade(layer);
    }

    private bool IsAttachedToVisualTree() => this.GetVisualRoot() is not null;

    private void OnShadeLayoutUpdated(object? sender, EventArgs e)
    {
        // Runs only while the shade is still parented in an overlay layer; after removal it does
        // nothing.
        if ((_shade?.Parent as OverlayLayer) is { } layer)
            PlaceWindowShade(layer);
    }

    private void PlaceWindowShade(OverlayLayer layer)
    {
        if (_shade is null)
            return;

        // The island's origin in layer coordinates; if the view can't be mapped into the layer,
        // (0,0) is used.
        var island = this.TranslatePoint(default, layer) ?? default;
        var layerBounds = layer.Bounds;
        var hole = new Rect(island, Bounds.Size);

        // The canvas spans the whole layer so the rects can reach its edges.
        _shade.Width = layerBounds.Width;
        _shade.Height = layerBounds.Height;

        // the four rects that surround the island
        Rect[] rects =
        [
            new(0, 0, Math.Max(0, hole.Left), layerBounds.Height),
            new(hole.Right, 0, Math.Max(0, layerBounds.Width - hole.Right), layerBounds.Height),
            new(hole.Left, 0, hole.Width, Math.Max(0, hole.Top)),
            new(hole.Left, hole.Bottom, hole.Width, Math.Max(0, layerBounds.Height - hole.Bottom))
        ];
        for (var i = 0; i < 4; i++)
        {
            // Child order matches the rects array because the canvas only ever holds the four
            // borders added at creation.
            var border = (Border)_shade.Children[i];
            Canvas.SetLeft(border, rects[i].X);
            Canvas.SetTop(border, rects[i].Y);
            border.Width = rects[i].Width;
            border.Height = rects[i].Height;
        }
    }

    private void RemoveWindowShade()
    {
        if (_shade is null)
            return;
        // Unsubscribing first stops layout passes from repositioning a shade that is being
        // removed.
        LayoutUpdated -= OnShadeLayoutUpdated;
        (_shade.Parent as Panel)?.Children.Remove(_shade);
        _shade = null;
        Log("[mac-doc] window shade off");
    }

    /// <summary>
    /// Bind a scratch batch of documents and an already-chosen output format
    /// at startup (Workshop-internal QA capture only — no production path).
    /// </summary>
    private void ScheduleQaStartup()
    {
        // A file path wins over a folder path; with neither set the hook is never attached.
        var file = Environment.GetEnvironmentVariable("TGT_DOC_QA_FILE");
        var folder = Environment.GetEnvironmentVariable("TGT_DOC_QA_FOLDER");
        var target = !string.IsNullOrWhiteSpace(file) ? file : !string.IsNullOrWhiteSpace(folder) ? folder : null;
        if (target is null)
            return;

        // The flag makes the hook run once per view, even if the view is detached and attached
        // again.
        var fired = false;
        AttachedToVisualTree += (_, _) =>
        {
            if (fired)
                return;

            fired = true;
            // The 1.2-second delay gives the shell time to settle before the mode is switched and
            // the path is selected.
            DispatcherTimer.RunOnce(
                async () =>
                {
                    try
                    {
                        _ctx.Shell.SelectMode(ModeTag);
                        SelectDocPath(target);
                        Log("[mac-doc] qa startup hook applied path=" + target);
                        await RunQaActionsAsync(Environment.GetEnvironmentVariable("TGT_DOC_QA_ACTIONS"));
                    }
                    catch (Exception ex)
                    {
                        // Failures, including a bad number in an action, are only logged, so a
                        // broken capture script never stops the app.
                        Log("[mac-doc] qa startup hook failed: " + ex.Message);
                    }
                },
                TimeSpan.FromMilliseconds(1200));
        };
    }

    /// <summary>
    /// Workshop-internal capture sequencing: comma-separated actions
    /// (format=txt|docx|translated_text, kind=doc|manga|webtoon|comic,
    /// trim, top=&lt;seam%&gt;, bottom=&lt;seam%&gt;, cloud, font, translate, selectall, manage,
    /// wait=&lt;ms&gt;). Only runs when a QA capture env var is set.
    /// </summary>
    private async Task RunQaActionsAsync(string? actions)
    {
        if (string.IsNullOrWhiteSpace(actions))
            return;

        // Waits up to 100 × 100 ms, about 10 seconds, for a job started by path selection to
        // finish; after that the actions run anyway.
        for (var wait = 0; wait < 100 && _docBusy; wait++)
            await Task.Delay(100);

        foreach (var raw in actions.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first '=', so "wait=500" gives key "wait" and value "500", and a bare
            // "trim" gets an empty value.
            var (key, value) = raw.Contains('=')
                ? (raw[..raw.IndexOf('=')], raw[(raw.IndexOf('=') + 1)..])
                : (raw, string.Empty);
            switch (key)
            {
                case "format":
                {
                    var items = DocOutputFormatComboBox.Items.OfType<ComboBoxItem>().ToList();
                    // An unknown tag gives index -1, which leaves the combo box with nothing
                    // selected.
                    DocOutputFormatComboBox.SelectedIndex = items.FindIndex(i => (string?)i.Tag == value);
                    break;
                }
                case "kind":
                    (value switch
                    {
                        "manga" => DocKindMangaRadio,
                        "webtoon" => DocKindWebtoonRadio,
                        "comic" => DocKindComicRadio,
                        _ => DocKindDocRadio
                    }).IsChecked = true;
                    break;
                case "trim":
                    DocTrimHeaderFooterCheckBox.IsChecked = true;
                    break;
                case "top":
                    DocCropTopSlider.Value = double.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "bottom":
                    DocCropBottomSlider.Value = double.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "cloud":
                    // Index 1 of the OCR and font combo boxes is picked by position, so these
                    // actions depend on item order in those boxes.
                    DocOcrModeComboBox.SelectedIndex = 1;
                    break;
                case "font":
                    DocFontModeComboBox.SelectedIndex = 1;
                    break;
                case "translate":
                {
                    DocWantTranslateCheckBox.IsChecked = true;
                    if (value.Length > 0)
                    {
                        var items = DocTargetLangComboBox.Items.OfType<ComboBoxItem>().ToList();
                        // An unknown language tag falls back to the first item instead of clearing
                        // the selection.
                        DocTargetLangComboBox.SelectedIndex = Math.Max(0, items.FindIndex(i => (string?)i.Tag == value));
                    }
                    break;
                }
                case "selectall":
                    foreach (var item in DocFolderList.Items.OfType<ListBoxItem>())
                    {
                        // Only the first row whose tag marks a folder is added, and the loop then
                        // stops.
                        if (item.Tag is MacDocumentService.MacDocumentRow { IsFolder: true })
                        {
                            DocFolderList.SelectedItems.Add(item);
                            break;
                        }
                    }
                    break;
                case "manage":
                    await DocManageDocumentAsync();
                    break;
                case "wait":
                    // A missing or non-numeric value waits one second.
                    await Task.Delay(int.TryParse(value, out var ms) ? ms : 1000);
                    break;
            }

            // Every action is logged after it runs, including keys that matched no case.
            Log("[mac-doc] qa action " + raw);
        }
    }

    /// <summary>Test seam: replaces the translate step that follows a merge.</summary>
    internal Func<Task>? MergedTranslateForTest { get; set; }

    /// <summary>Test seam: pretend a job is running so the Scan/Merge busy guard can be exercised headlessly.</summary>
    internal void SetBusyForTest(bool busy) => _docBusy = busy;

    /// <summary>
    /// Test seam: bind the folder, select every file, seed a merged scan
    /// (optionally with a held paid translation) and run the merge.
    /// Returns (converted file path, its text, paid write still held,
    /// translate calls, block text).
    /// </summary>
    internal async Task<(string? convertedPath, string convertedText, bool paidAlive, int translateCalls, string blockText)>
        TestMergeCacheHitWithHeldTranslationAsync(string folder, bool translateTicked, bool withHeld = true)
    {
        // Selecting every row and refreshing the selection UI is what fills _docMergeOrder, which
        // the settings and signature below are built from.
        SelectDocPath(folder);
        DocFolderList.SelectAll();
        UpdateDocFolderSelectionUi();
        var txt = DocOutputFormatComboBox.Items.OfType<ComboBoxItem>()
            .ToList().FindIndex(i => (string?)i.Tag == "txt");
        DocOutputFormatComboBox.SelectedIndex = txt;
        DocWantTranslateCheckBox.IsChecked = translateTicked;
        var files = _docMergeOrder.ToList();
        // Builds the settings the same way the merge does, so the seeded signature matches and the
        // merge takes the cache path.
        var settings = CurrentScanSettings(skipOcr: !WantsTranslate);
        if (settings.UseCloudOcr && !WantsTranslate)
        {
            settings = settings with { UseCloudOcr = false };
        }

        // The state a paid merged translation leaves behind: a merged scan
        // whose block text has already been translated, plus the held
        // pending write and its pristine safety net.
        var paidScan = new DocScanResult { SourceFile = MacDocumentService.MergedSourcePath(folder), Format = "merged" };
        paidScan.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = "The original merged paragraph." });
        // The snapshot is taken before the text is swapped, so restoring it puts back the original
        // English paragraph.
        var paidPristine = DocScanSnapshot.Capture(paidScan);
        if (withHeld)
            paidScan.Blocks[0].Text = "แปล: ย่อหน้าที่แปลและชำระเงินแล้ว";
        _docScan = paidScan;
        _docScanSig = DocTexts.ScanSignature(files, settings);
        _docPaidPendingWrite = withHeld ? new PaidPendingWrite(paidScan, paidPristine, "th", "Noto Sans Thai", 1m, true,
            new DocTranslationResult(Declined: false, NoUnits: false, TranslatedLines: 1, Units: 1,
                UsedCredits: 1, RefundedCredits: 0, JobId: "selftest-job")) : null;

        var translateCalls = 0;
        // Counts the translate calls instead of running the real flow; cleared in the finally so
        // later merges use the real flow again.
        MergedTranslateForTest = () =>
        {
            translateCalls++;
            return Task.CompletedTask;
        };

        // Deleted first so the file's existence afterwards shows whether this merge wrote it; a
        // failed delete is ignored.
        var converted = Path.Combine(folder, new DirectoryInfo(folder).Name + "_merged_converted.txt");
        try { File.Delete(converted); } catch { }

        try
        {
            await MergeSelectedFolderFilesAsync();
        }
        finally
        {
            MergedTranslateForTest = null;
        }

        var path = File.Exists(converted) ? converted : null;
        // Block text shows whether the held translation survived or was reverted; paidAlive
        // reports whether the held write is still kept.
        return (path, path is null ? "" : await File.ReadAllTextAsync(path),
            _docPaidPendingWrite is not null, translateCalls, paidScan.Blocks[0].Text ?? "");
    }
}
