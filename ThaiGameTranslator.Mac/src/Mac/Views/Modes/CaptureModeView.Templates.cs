/*
 * Builds the row templates for the capture mode's target, name and history lists, and runs a
 * one-off debug pass over the selected target. The debug pass writes a frame of the chosen window
 * or display to a fixed PNG in the data directory's debug folder. It then runs native OCR on that
 * same file and translates the regions. The results are appended to the shared history, saved as a
 * rendered translated image and shown in a window. Status text, progress and the debug button are
 * updated along the way and reset when the pass ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Capture;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class CaptureModeView : UserControl, IModeView, IDisposable, IModeRunState
{
    /// <summary>Capture target row: a 16×16 icon (image or glyph) next to the display name.</summary>
    private static readonly IDataTemplate TargetItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTargetItem());

    /// <summary>Plain row showing the item's Name.</summary>
    private static readonly IDataTemplate NameItemTemplate =
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
        });

    /// <summary>
    /// A FuncTemplate builds a fresh VirtualizingStackPanel each time it is applied, so lists never
    /// share one panel instance, and only rows in view are realized.
    /// </summary>
    private static readonly ITemplate<Panel?> VirtualizingItemsPanel =
        new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());

    /// <summary>History row in the header's five columns: time, provider, source, translation, latency.</summary>
    private static IDataTemplate BuildHistoryItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,80,*,*,90"),
            Children =
            {
                new TextBlock { [!TextBlock.TextProperty] = new Binding("Timestamp") { StringFormat = "HH:mm:ss" } },
                new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Binding("ProviderLabel") },
                new TextBlock { [Grid.ColumnProperty] = 2, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("SourceText") },
                new TextBlock { [Grid.ColumnProperty] = 3, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("TranslatedText") },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 4,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    [!TextBlock.TextProperty] = new Binding("LatencyMs") { StringFormat = "{0} ms" },
                },
            },
        });

    /// <summary>
    /// Used by TargetItemTemplate for every target row. Everything it shows comes from bindings on
    /// the row's DataContext, so one control tree serves any item that exposes these properties.
    /// </summary>
    private static Control BuildTargetItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            [!ToolTip.TipProperty] = new Binding("Tooltip"),
        };

        // The image and the text glyph share one fixed 16×16 cell, and HasIcon or HasIconText
        // picks which is visible. The cell keeps its width either way, so display names line up
        // across rows.
        var icon = new Grid
        {
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Children.Add(new Image
        {
            [!Image.SourceProperty] = new Binding("Icon"),
            [!Visual.IsVisibleProperty] = new Binding("HasIcon"),
            Stretch = Stretch.Uniform,
        });
        icon.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("IconText"),
            [!Visual.IsVisibleProperty] = new Binding("HasIconText"),
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF18CBE8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(icon);

        // Trimmed with an ellipsis instead of wrapped, so a long window title keeps the row to a
        // single line.
        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DisplayName"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return panel;
    }

    /// <summary>CEO-only: captures the selected target, runs OCR and translation on
    /// the saved frame, and opens the result in a debug window.</summary>
    private async Task DebugCaptureAsync()
    {
        // The refusal log records the current role, or "(none)" when no user is signed in.
        if (!DebugCaptureAllowed)
        {
            Log($"[mac-capture] DebugCapture refused role={_ctx!.Host.Session.CurrentUser?.Role ?? "(none)"} (CEO only)");
            _ctx.Shell.SetStatus("Debug Capture ใช้ได้เฉพาะบัญชี CEO");
            return;
        }
        var target = SelectedTarget;
        // An empty selection or a BrowsedGame target is turned away before any directory, button
        // or progress state is touched, because the capture request needs a window or a display.
        if (target is null || target.Kind == CaptureTargetKind.BrowsedGame)
        {
            _ctx!.Shell.SetStatus("กรุณาเลือกหน้าต่างเป้าหมายก่อน Debug Capture");
            return;
        }
        // CreateDirectory is a no-op when the folder already exists. The file names are fixed, so
        // each run overwrites the previous debug images.
        var debugDir = Path.Combine(_ctx!.Host.DataDirectory, "debug");
        Directory.CreateDirectory(debugDir);
        var rawPath = Path.Combine(debugDir, "debug_capture.png");

        // The button stays disabled for the whole pass. The finally block re-enables it and clears
        // progress on every exit, including the early return after a failed capture.
        DebugCaptureButton.IsEnabled = false;
        _ctx.Shell.SetStatus("กำลังจับภาพ...");
        _ctx.Shell.SetProgress(0.1);
        try
        {
            // Capture the raw frame via the native helper
            NativeCaptureRequest req;
            // Any non-window kind captures a whole display: the target's own screen, else the
            // screen under the cursor, else the primary screen. If all three are null, DisplayId
            // is null.
            if (target.Kind != CaptureTargetKind.Window)
            {
                req = new NativeCaptureRequest
                {
                    DisplayId = (target.Screen ?? MacScreens.ScreenUnderCursor() ?? MacScreens.Primary())?.DisplayId,
                    OutPath = rawPath,
                };
            }
            else
            {
                req = new NativeCaptureRequest { WindowId = target.WindowId, OutPath = rawPath };
            }
            NativeCaptureResult capture;
            // Only a MacHelperException from the capture step gets this specific message and an
            // early return. Any other failure falls through to the outer catch.
            try
            {
                capture = await MacHelper.Shared.CaptureAsync(req);
            }
            catch (MacHelperException mexRaw)
            {
                _ctx.Shell.SetStatus("Capture ล้มเหลว — หน้าต่างอาจถูกย่อ ปิดไป หรือไม่รองรับการจับภาพ");
                Log($"[mac-capture] DebugCapture capture failed code={mexRaw.Code}: {mexRaw.Message}");
                return;
            }
            Log($"[mac-capture] DebugCapture raw saved: path={rawPath}, frame={capture.Width}x{capture.Height}");
            _ctx.Shell.SetStatus($"Capture saved: {rawPath}");
            _ctx.Shell.SetProgress(0.35);

            // Run OCR on the same file
            var ocr = await MacHelper.Shared.OcrAsync(rawPath, _run.Language.PeekOptions(MacCaptureLoop.UseFastEngine(_ctx.Host)));

            // The helper's OCR result is turned into regions for the pipeline. The OCR options
            // come from the run's language state, with the engine choice taken from the host.
            var regions = MacCaptureLoop.ToOcrRegions(ocr);
            Log($"[mac-capture] DebugCapture OCR regions={regions.Count} level={ocr.Level} ms={ocr.Ms:0}");
            _ctx.Shell.SetProgress(0.6);
            Log($"[mac-capture] DebugCapture translate mode={TranslationModeMap.For(_captureMode).Id} backend={_translation.BackendMode ?? "(null)"}");
            // A new pipeline is built on every run from the current translation service, cloud
            // client and detector, so it reflects the settings at the moment of the click.
            var pipeline = new OcrTranslationPipeline(_translation.Service, _translation.Cloud, languageDetector: _run.Detector);
            var specs = await pipeline.TranslateAllAsync(regions, SelectedStyle);
            _ctx.Shell.SetProgress(0.9);

            // Whether model diagnostics are allowed is decided once from the role and passed to
            // every history append.
            var allowDiag = MacCaptureHistory.RoleAllowsModelDiagnostics(
                _ctx.Host.Session.CurrentUser?.Role);
            foreach (var spec in specs)
                _history.Append(spec, allowDiag);

            // A region counts as translated only if it is not skipped, its text is non-empty, and
            // its text is not "-". For example, five regions with one skipped, one empty and one
            // "-" give 2 translated.
            var translatedCount = specs.Count(r => !r.IsSkipped && !string.IsNullOrEmpty(r.TranslatedText) && r.TranslatedText != "-");
            var summary = $"Debug Capture: {specs.Count} regions, {translatedCount} translated • {target.DisplayName}";

            var translatedPath = Path.Combine(debugDir, "debug_capture_translated.png");
            // If the render fails, only the log line is skipped; the window still opens on the raw
            // frame.
            if (DebugCaptureWindow.SaveRendered(rawPath, specs, translatedPath))
                Log($"[mac-capture] DebugCapture translated saved: {translatedPath}");

            new DebugCaptureWindow(rawPath, specs, summary).Show();
            _ctx.Shell.SetStatus(summary);
            _ctx.Shell.RefreshCreditsAsync();
        }
        catch (Exception ex)
        {
            // This catch covers OCR, translation, history and rendering failures, and shows the
            // exception message in the status bar.
            Log($"[mac-capture] DebugCapture failed {ex.GetType().Name}: {ex.Message}");
            _ctx.Shell.SetStatus($"Debug Capture ล้มเหลว: {ex.Message}");
        }
        finally
        {
            DebugCaptureButton.IsEnabled = true;
            _ctx.Shell.SetProgress(null);
        }
    }
}
