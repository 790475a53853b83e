/*
 * Opens the document-mode view in a fixed 1200×800 window at (80,80) with its option panels forced
 * visible. It then opens the OCR-mode combo box and logs the text and foreground brush of every
 * text block inside each item. Next it captures that screen region with macOS screencapture into
 * the folder given after the flag. Delays give the window and drop-down time to render before they
 * are read and captured. The exit code is 0 only if the PNG was written.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.VisualTree;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

public sealed class DocumentUiProbeSupportEntry : ISupportEntry
{
    public string Flag => "--document-ui-probe";

    public bool Matches(string[] args)
    {
        var value = ISupportEntry.ValueAfter(args, Flag);
        return value is not null && !value.StartsWith("--");
    }

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        await Task.Yield();
        // Matches has already required a value, which is why the null-forgiving operator is used
        // here.
        var output = ISupportEntry.ValueAfter(args, Flag)!;
        Directory.CreateDirectory(output);
        var view = new DocumentModeView();
        // The drop panel is hidden and the result panels are shown, so the capture shows the
        // filled-in layout instead of the empty state.
        view.FindControl<Control>("DocDropPanel")!.IsVisible = false;
        view.FindControl<Control>("DocSelectedScroll")!.IsVisible = true;
        view.FindControl<Control>("DocOptionsPanel")!.IsVisible = true;
        view.FindControl<Control>("DocCropPanel")!.IsVisible = true;
        view.FindControl<Control>("DocTargetPanel")!.IsVisible = true;
        view.FindControl<Control>("DocReportCard")!.IsVisible = true;

        var window = new Window
        {
            Width = 1200,
            Height = 800,
            Content = view,
            Title = "doc-ui-probe",
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new PixelPoint(80, 80),
        };
        window.Show();
        await Task.Delay(900);
        var combo = view.FindControl<ComboBox>("DocOcrModeComboBox")!;
        combo.IsDropDownOpen = true;
        // The drop-down needs time to render, because item text blocks only appear among visual
        // descendants once realized.
        await Task.Delay(900);
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            foreach (var text in item.GetVisualDescendants().OfType<TextBlock>())
            {
                host.Logger.Info($"[mac-doc] ui-probe item={item.Classes.FirstOrDefault()} text=\"{text.Text}\" fg={text.Foreground}");
            }
        }

        var png = Path.Combine(output, "doc-ui-ocr-mode.png");
        // The region reuses the window position plus the fixed window size, formatted with
        // invariant culture.
        var region = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{window.Position.X},{window.Position.Y},1200,800");
        // -x silences the capture sound and -R limits the capture to the region.
        using (var capture = Process.Start(new ProcessStartInfo("/usr/sbin/screencapture",
            ["-x", "-R", region, png])))
        {
            // Waits at most 10 seconds; if Start returns null, the wait is skipped.
            capture?.WaitForExit(10000);
        }

        host.Logger.Info($"[mac-doc] ui-probe ocr-mode dropdown open={combo.IsDropDownOpen} → {png}");
        combo.IsDropDownOpen = false;
        window.Close();
        // Success is judged only by whether the PNG exists, not by what the capture process
        // returned.
        return File.Exists(png) ? 0 : 1;
    }
}
