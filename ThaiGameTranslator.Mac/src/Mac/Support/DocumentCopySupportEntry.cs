using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Document;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Document-mode copy verification: drives a real DocumentModeView inside a
/// probe-mode MainWindow and checks that copying from the document preview
/// (menu Copy, ⌘C and a partial selection) yields text without the U+200B
/// break opportunities the renderer inserts, and that the clean-copy handler
/// marked every copy event as handled.
/// </summary>
public sealed class DocumentCopySupportEntry : ISupportEntry
{
    /// <summary>
    /// Command-line flag that selects this self-test entry.
    /// </summary>
    public string Flag => "--document-p7-selftest";

    public async Task<int> RunAsync(MacAppHost host, string[] args,
        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        var failures = 0;
        // A "marker" argument tags every log line; without one, a time-based tag keeps separate
        // runs apart in a shared log.
        var prefix = "[mac-doc] p7-selftest " + (VoiceSelfTestLog.Arg(args, "marker")
            ?? "d7" + DateTime.Now.ToString("HHmmss")) + " ";
        void Check(string name, bool ok, string evidence)
        {
            // Any failed check counts, including the crash check, so the return value is the
            // number of failures.
            if (!ok) failures++;
            host.Logger.Info($"{prefix}{(ok ? "PASS" : "FAIL")} {name}: {evidence}");
        }
        host.Logger.Info($"{prefix}start");
        MainWindow? window2 = null;
        var copied = new List<string>();
        var guardSawHandled = new List<bool>();
        EventHandler<RoutedEventArgs>? guard = (_, e) =>
        {
            // Records whether an earlier handler already marked this copy as handled, then handles
            // it, so no copy goes past the guard.
            guardSawHandled.Add(e.Handled);
            e.Handled = true;
        };
        SelectableTextBlock? scope = null;
        try
        {
            window2 = new MainWindow(host) { ProbeMode = true };
            ((IShell)window2).SelectMode("DocumentTranslate");
            // Single() throws if the mode shows no DocumentModeView or more than one, which lands
            // in step-crashed.
            var view = window2.Views.OfType<DocumentModeView>().Single();
            scope = view.TestDocPreviewText;
            // --- body selection copy → clean (no ZWSP) ---
            var source = ThaiTextBreaks.InsertBreakOpportunities(
                "สวัสดีครับยินดีต้อนรับสู่การประชุมวันนี้ เอกสารฉบับนี้ใช้ทดสอบการคัดลอก");
            // The check requires at least one break; with zero, a clean copy would prove nothing.
            var breaks = source.Count(c => c == '\u200B');
            scope.Text = source;
            // Route copies to a sink so the probe does not write the real
            // system clipboard.
            CleanTextCopy.ClipboardSinkForTest = text =>
            {
                copied.Add(text);
                return Task.CompletedTask;
            };
            // Guard on the same bubble chain, also for handled events: it
            // records whether the clean-copy handler already marked the copy
            // as handled.
            scope.AddHandler(SelectableTextBlock.CopyingToClipboardEvent, guard,
                RoutingStrategies.Bubble, handledEventsToo: true);
            // Selection must be set before Copy, or there is nothing to copy.
            scope.SelectAll();
            scope.Copy();                                          // menu Copy seam
            scope.RaiseEvent(new KeyEventArgs
            { RoutedEvent = InputElement.KeyDownEvent, Key = Key.C,
              KeyModifiers = KeyModifiers.Meta, Source = scope });   // ⌘C seam
            // Trimming 2 code units from the start and 4 from the end cuts the selection in the
            // middle of the broken-up text.
            const int sliceStart = 2, sliceEnd = 4; // UTF-16 cut-through the ZWSP opportunities
            scope.SelectionStart = sliceStart;
            scope.SelectionEnd = source.Length - sliceEnd;
            // The expected partial text matches the selection: a length of Length - 4 - 2 starting
            // at index 2.
            var partial = source.Substring(sliceStart,
                source.Length - sliceEnd - sliceStart);
            scope.Copy();                                          // partial selection seam
            // Gives the asynchronous sink time to run before the copies are counted.
            await Task.Delay(50);
            // Exactly three copies are expected, one for each path, in the order menu, ⌘C,
            // partial.
            var injectedMenu = copied.Count == 3;
            var cleanedAll = copied.All(t => !t.Contains('\u200B'));
            Check("preview-copy-no-zwsp",
                breaks > 0 && injectedMenu && cleanedAll
                && copied[0] == "สวัสดีครับยินดีต้อนรับสู่การประชุมวันนี้ เอกสารฉบับนี้ใช้ทดสอบการคัดลอก"
                && copied[1] == "สวัสดีครับยินดีต้อนรับสู่การประชุมวันนี้ เอกสารฉบับนี้ใช้ทดสอบการคัดลอก"
                && copied[2] == ThaiTextBreaks.Strip(partial)
                && guardSawHandled.Count == 3 && guardSawHandled.All(h => h),
                $"preview breaks={breaks}; copies={copied.Count} (menu Copy, ⌘C, partial) without U+200B={cleanedAll} " +
                $"full==source={copied.ElementAtOrDefault(0) == "สวัสดีครับยินดีต้อนรับสู่การประชุมวันนี้ เอกสารฉบับนี้ใช้ทดสอบการคัดลอก"}/" +
                $"{copied.ElementAtOrDefault(1) == "สวัสดีครับยินดีต้อนรับสู่การประชุมวันนี้ เอกสารฉบับนี้ใช้ทดสอบการคัดลอก"} " +
                $"partial=\"{copied.ElementAtOrDefault(2)}\" (shown had {partial.Count(c => c == '\u200B')} breaks); " +
                $"our handler took every copy over={string.Join(",", guardSawHandled)}");
        }
        catch (Exception ex) { Check("step-crashed", false, ex.ToString()); }
        finally
        {
            // Restored even when a step throws, so later code writes to the real clipboard again
            // and the guard does not stay attached.
            CleanTextCopy.ClipboardSinkForTest = null;
            scope?.RemoveHandler(SelectableTextBlock.CopyingToClipboardEvent, guard);
            window2?.ReleaseServices();
        }
        host.Logger.Info($"{prefix}done failures={failures}");
        return failures;
    }
}
