/*
 * Backs the document mode's dialogs and overlays: writing the chosen output format off the UI
 * thread, a confirmation prompt exposed as a task, a nested counter for the window shade, the
 * loading overlay with its mascot, and error placement. Every UI change is posted to the Avalonia
 * UI thread, so these methods can be called from background work such as the writer's progress
 * callback. The prompt keeps its pending completion source in _docConfirmTcs and notes in
 * _loadingHiddenForConfirm whether it covered the loading overlay. _docMascotShown keeps mascot
 * Hold and Release calls paired across repeated loading updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services.Document;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class DocumentModeView : UserControl, IModeView, IModeRunState
{
    // A paid translation whose output still has to be written to disk.
    private sealed record PaidPendingWrite(
        DocScanResult Scan,
        DocScanSnapshot Pristine,
        string TargetLang,
        string Font,
        decimal TotalCredits,
        bool OverlaysApplied,
        DocTranslationResult Result);

    // Rounded dark card around a centred content presenter (the format-kind chips).
    internal static readonly FuncControlTemplate<ContentControl> KindChipTemplate = new((_, scope) =>
    {
        // The border is named and registered in the template's name scope so it can be found as
        // "KindRoot" once the template is applied.
        var root = new Border
        {
            Name = "KindRoot",
            CornerRadius = new CornerRadius(8),
            Background = Brush.Parse("#0E1B2E"),
            BorderBrush = Brush.Parse("#1F2A4A"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 8, 6, 8),
            Margin = new Thickness(0, 0, 6, 0),
            Child = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
        scope.Register("KindRoot", root);
        return root;
    });

    // Writes the chosen output format in the background; the slow writers keep the
    // loading overlay up with their progress messages until they finish.
    private async Task<DocumentOutputWriter.WriteOutcome> WriteDocOutputAsync(
        DocScanResult scan,
        bool translated,
        decimal totalCreditsUsed,
        string targetLangCode,
        string? fontFamilyOverride = null)
    {
        // An explicit font wins; otherwise the current picker choice is used. Both font and format
        // are read before Task.Run, so the background task gets plain values rather than reading
        // controls.
        var font = fontFamilyOverride ?? SelectedDocFontFamily();
        var format = SelectedDocOutputFormat();
        // Only PDF and EPUB count as slow writers; the finally block hides the overlay for them
        // even when Write throws.
        var showsLoading = format is DocOutputFormat.Pdf or DocOutputFormat.Epub;
        try
        {
            // The progress lambda can run on the pool thread because ShowDocLoading posts its work
            // to the UI thread.
            return await Task.Run(() => DocumentOutput.Write(
                scan, translated, totalCreditsUsed, format, font, targetLangCode,
                msg => ShowDocLoading(true, msg),
                Log));
        }
        finally
        {
            if (showsLoading) ShowDocLoading(false);
        }
    }

    // Summary prompt before a run; resolves true on OK. A prompt still open is
    // answered false when a new one replaces it.
    private Task<bool> ShowDocConfirmAsync(string title, string okText, string? note, List<DocTexts.SummaryRow> rows)
    {
        // Asynchronous continuations keep the awaiting code from running inline inside whichever
        // call completes this source, such as the TrySetResult inside a later prompt's UI post.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() =>
        {
            DocConfirmTitleText.Text = title;
            DocConfirmOkButton.Content = okText;
            DocConfirmNoteText.Text = note;
            DocConfirmNoteBox.IsVisible = !string.IsNullOrWhiteSpace(note);
            DocConfirmRowsPanel.Children.Clear();
            foreach (var row in rows)
            {
                var grid = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                };
                grid.Children.Add(new TextBlock
                {
                    Text = row.Label,
                    FontSize = 12.5,
                    Foreground = Brush.Parse("#94A3B8"),
                    Margin = new Thickness(0, 0, 16, 0),
                });
                var value = new TextBlock
                {
                    Text = row.Value,
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Right,
                    MaxWidth = 320,
                };
                // Green and Red rows get status colours; any other kind falls back to the default
                // light text.
                value.Foreground = Brush.Parse(row.Kind switch
                {
                    DocTexts.RowKind.Green => "#46A758",
                    DocTexts.RowKind.Red => "#E5484D",
                    _ => "#E8EEF7",
                });
                Grid.SetColumn(value, 1);
                grid.Children.Add(value);
                DocConfirmRowsPanel.Children.Add(grid);
            }
            // This runs before the field is overwritten; swapping the two lines would resolve the
            // new prompt instead of the old one.
            _docConfirmTcs?.TrySetResult(false);
            _docConfirmTcs = tcs;
            // Records whether the loading overlay was showing, since it is hidden here so the
            // prompt sits alone.
            _loadingHiddenForConfirm = DocLoadingOverlay.IsVisible;
            DocLoadingOverlay.IsVisible = false;
            DocConfirmOverlay.IsVisible = true;
            DocConfirmOkButton.Focus();
            Log($"[mac-doc] confirm shown: {title} — {string.Join(" · ", rows.Select(r => r.Label + "=" + r.Value))}");
        });
        return tcs.Task;
    }

    // Nested: each suspend is paired with a resume, and the count never drops below zero.
    private void SuspendWindowShade(bool suspend)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Example: a resume at 0 stays 0 instead of becoming -1, so the next suspend brings
            // the count to 1 and takes effect at once.
            _shadeSuspended = Math.Max(0, _shadeSuspended + (suspend ? 1 : -1));
            UpdateWindowShade();
        });
    }

    /// <summary>
    /// A null percent switches the bar to indeterminate and hides the percent text. A percent such
    /// as 142 is clamped to 100 for the bar and to 1.0 for SetDocumentProgress.
    /// </summary>
    internal void ShowDocLoading(bool show, string? message = null, double? percent = null)
    {
        Dispatcher.UIThread.Post(() =>
        {
            DocLoadingOverlay.IsVisible = show;
            // Hiding, or showing with a null message, keeps the previous text.
            if (show && message != null) DocLoadingText.Text = message;
            DocLoadingBar.IsIndeterminate = !percent.HasValue;
            if (percent is { } p)
            {
                DocLoadingBar.Value = Math.Clamp(p, 0, 100);
                SetDocumentProgress(Math.Clamp(p, 0, 100) / 100);
            }
            DocLoadingPercentText.IsVisible = show && percent.HasValue;
            if (percent is { } shown) DocLoadingPercentText.Text = $"{shown:0}%";

            if (show)
            {
                // The first show holds the mascot once, using a default line when no message is
                // given; the return skips the second Hold below. Later shows only re-hold with a
                // non-empty message, and hiding releases only when a hold is active, so each Hold
                // gets exactly one Release.
                if (!_docMascotShown)
                {
                    _docMascotShown = true;
                    _ctx.Mascot.Hold(message ?? "กำลังสแกนเอกสาร…");
                    return;
                }
                if (!string.IsNullOrEmpty(message))
                {
                    _ctx.Mascot.Hold(message);
                }
            }
            else if (_docMascotShown)
            {
                _docMascotShown = false;
                _ctx.Mascot.Release();
            }
        });
    }

    // Before a file is selected the error goes in the drop panel; afterwards it sits
    // at the top of the inspector, which scrolls back up to show it.
    private void ShowDocError(string title, string detail)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The inspector's scroll being visible is the test for whether a file is selected.
            if (!DocSelectedScroll.IsVisible)
            {
                DocDropErrorTitle.Text = title;
                DocDropErrorBody.Text = detail;
                DocDropErrorPanel.IsVisible = true;
                return;
            }
            DocErrorTitle.Text = title;
            DocErrorBody.Text = detail;
            DocErrorPanel.IsVisible = true;
            // Resetting the offset to default scrolls the inspector back to the top, where the
            // error panel sits.
            DocSelectedScroll.Offset = default;
        });
    }
}
