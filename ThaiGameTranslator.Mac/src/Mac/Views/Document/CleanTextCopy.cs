using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Views.Document;

/// <summary>
/// Cmd+C / context-menu Copy on a SelectableTextBlock would copy the stack's U+200B
/// break characters; cleaning SelectedText replicates the control's default (privileged)
/// behavior without re-entering the CopyingToClipboard event, and Handled suppresses the
/// control's own raw copy finishing after it.
/// </summary>
internal static class CleanTextCopy
{
    /// <summary>Unit-test seam: receives the cleaned selection in place of the clipboard.</summary>
    internal static Func<string, Task>? ClipboardSinkForTest { get; set; }

    /// <summary>
    /// Attach once per block. The handler consumes the copy event and puts the stripped selection
    /// on the clipboard itself.
    /// </summary>
    public static void Attach(SelectableTextBlock block)
    {
        block.AddHandler(SelectableTextBlock.CopyingToClipboardEvent, (_, e) =>
        {
            // Another handler has already dealt with this copy, so skip it and avoid a second
            // clipboard write.
            if (e.Handled) return; // cleaning is idempotent; never copy raw twice
            e.Handled = true;
            var cleaned = ThaiTextBreaks.Strip(block.SelectedText);
            // Fire-and-forget. The write completes after the event returns, and an empty result
            // after stripping copies nothing at all.
            if (!string.IsNullOrEmpty(cleaned)) _ = SetClipboardAsync(block, cleaned);
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private static async Task SetClipboardAsync(SelectableTextBlock block, string text)
    {
        try
        {
            // When the test sink is set, it replaces the real clipboard completely.
            var sink = ClipboardSinkForTest;
            if (sink is not null) { await sink(text); return; }
            // A block that is not in a visual tree has no TopLevel, and in that case nothing is
            // copied.
            var clipboard = TopLevel.GetTopLevel(block)?.Clipboard;
            if (clipboard is not null) await clipboard.SetTextAsync(text);
        }
        catch
        {
            // clipboard denied/unavailable — the selection simply isn't copied
        }
    }
}
