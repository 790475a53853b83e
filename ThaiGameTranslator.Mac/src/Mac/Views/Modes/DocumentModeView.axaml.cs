/*
 * Adds self-test hooks, drag reordering of the merge order list and size and visibility reactions
 * to the document mode view. The self-test seeds a scanner and a shown scan result, then forces a
 * rescan on a failing path and reports whether the targets and result survived. The merge-list
 * drag is a small state machine built on _orderDragStart and _orderDragPath. A press arms it, a
 * move past a small threshold starts the drag, and a release clears it. Drag-over moves rows while
 * the drag is still running.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;

using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services.Document;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class DocumentModeView : UserControl, IModeView, IModeRunState
{
    // Self-test harness: checks that a failing rescan keeps the uncertain
    // targets and the result already shown.
    internal async System.Threading.Tasks.Task<(int Before, int AfterTargets, bool ResultStillShown, string? Error)>
        TestRescanFailureKeepsTargetsAsync(string shownFile, string failingFile, int targets)
    {
        // The shown result holds one empty text block that every seeded target points at.
        DocScanResult shown = new()
        {
            SourceFile = shownFile,
            Format = "txt",
        };
        DocBlock block = new() { Kind = DocBlockKind.Text, Text = "" };
        shown.Blocks.Add(block);
        DocumentScanner scanner = NewScanner();
        for (int i = 0; i < targets; i++)
        {
            scanner.UncertainTargets.Add(
                (new byte[] { 0x89, 0x50, 0x4E, 0x47 }, block));
        }
        _scanner = scanner;
        _docScan = shown;
        _docScanSig = "selftest-shown";
        // The count is taken before the rescan so it can be compared with the count afterwards.
        int before = UncertainTargets.Count;

        // A failing path forces EnsureDocScanAsync to rescan.
        _docFilePath = failingFile;
        string? error = null;
        try
        {
            await EnsureDocScanAsync(true);
        }
        catch (Exception ex)
        {
            // The exception is kept as text instead of thrown, so the caller still gets all four
            // values.
            error = ex.GetType().Name + ": " + ex.Message;
        }

        // ReferenceEquals proves the very same result object is still held, not just an equal one.
        return (before, UncertainTargets.Count, ReferenceEquals(_docScan, shown), error);
    }

    // Direct read of the rendered preview text box.
    internal SelectableTextBlock TestDocPreviewText => DocPreviewText;
    private static readonly IBrush ShadeBrush = new SolidColorBrush(
        Color.FromArgb(0xCC, 0x06, 0x0B, 0x14));

    private void OnShellPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only size changes redraw the crop bands.
        if (e.Property == BoundsProperty)
            UpdateDocPreviewCropBands();
    }

    private void OnMergeOrderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(DocMergeOrderList).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _orderDragStart = e.GetPosition(DocMergeOrderList);
        // The path comes from the Tag of the row under the pointer. A press off any row leaves it
        // null, so later moves are ignored.
        _orderDragPath = OrderRowOf(e.Source)?.Tag as string;
    }

    private async void OnMergeOrderPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_orderDragStart is not { } start || _orderDragPath is null)
        {
            return;
        }

        // The press may have been released outside this list: drop the
        // pending press instead of starting a drag.
        if (!e.GetCurrentPoint(DocMergeOrderList).Properties.IsLeftButtonPressed)
        {
            _orderDragStart = null;
            return;
        }

        Point position = e.GetPosition(DocMergeOrderList);
        // A drag needs at least 4 units of travel on one axis. Moving 3 right and 3 down stays a
        // click.
        if (Math.Abs(position.X - start.X) < 4 && Math.Abs(position.Y - start.Y) < 4)
        {
            return;
        }

        string path = _orderDragPath;
        // Clearing the start before the awaited drag stops further move events from starting a
        // second drag.
        _orderDragStart = null;
        DataObject data = new();
        data.Set(MergeDragFormat, path);
        await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
    }

    private void OnMergeOrderPointerReleased(object? sender, PointerReleasedEventArgs _)
    {
        _orderDragStart = null;
    }

    private void OnMergeOrderDragOver(object? sender, DragEventArgs e)
    {
        // Drags that carry no path string in this format are left unhandled.
        if (e.Data.Get(MergeDragFormat) is not string sourcePath)
        {
            return;
        }

        e.Handled = true;
        // The row moves live during drag-over. The target is null when the pointer is over no row.
        MoveMergeRow(sourcePath, OrderRowOf(e.Source)?.Tag as string);
    }

    private void OnShellDataContextChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // The window shade is refreshed only on visibility changes.
        if (e.Property == IsVisibleProperty)
            UpdateWindowShade();
    }
}
