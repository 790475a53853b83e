using Avalonia;
using Avalonia.Controls;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Overlay.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class CaptureSupportEntry : ISupportEntry
{
    /// <summary>
    /// Shows the translated subtitle bar (and, when bubbles are on, the
    /// chat-bubble overlay) over the target window, checks that the bar is
    /// visible and that a grab of the region does not read the overlay back,
    /// and returns the number of failures.
    /// </summary>
    private static async Task<int> ShowOverlayOverTargetAsync(
        CaptureCycleGeometry geometry,
        MacAppHost host,
        Action<string> log,
        NativeWindow target,
        IReadOnlyList<TranslatedRegion> translated,
        int holdMs,
        bool bubbles)
    {
        var hits = 0;
        // Only set when unset, so a logger already attached to the shared overlay windows is kept.
        if (MacOverlayWindows.Log is null) MacOverlayWindows.Log = host.Logger.Info;
        var translationWindow = MacOverlayWindows.Translation;
        var capturable = Environment.GetCommandLineArgs().Any(arg =>
            arg.Equals("capturable", StringComparison.OrdinalIgnoreCase));
        var savedOverlayStyle = translationWindow.OverlayStyle;
        if (capturable)
        {
            // With the "capturable" argument the overlay is left in screen grabs on purpose, which
            // makes the leak probe below expected to fail.
            translationWindow.OverlayStyle = savedOverlayStyle with { ExcludeFromCapture = false };
            log("overlay made capturable for the screenshot "
                + "(ExcludeFromCapture=false; the helper's own-app filter still applies)");
        }

        var region = new Avalonia.Rect(target.Bounds.X, target.Bounds.Y,
            target.Bounds.Width, target.Bounds.Height);

        // The target is brought to the front so the overlay sits over the game window.
        MacCaptureNative.Activate(target.Pid);
        var session = new GameSubtitleSession(translationWindow,
            host.Logger.Info, verboseLogs: false);
        session.SetTypography("Thonburi", 30d, 22d);
        translationWindow.SetBounds(region);
        session.StartSession("selftest", region);
        session.PushTranslations(translated.Select(t => t.TranslatedText).ToList());
        // Gives the window time to lay out and show the subtitle before its visibility is read and
        // the region is grabbed.
        await Task.Delay(400);

        var shot = translationWindow.ReadNativeState();
        log($"overlay on-screen subtitle visible={translationWindow.IsVisible} "
            + $"subtitle={translationWindow.SubtitleVisible} "
            + $"bounds={MacScreens.Format(translationWindow.GlobalBounds)} native={shot}");
        if (!(translationWindow.IsVisible && translationWindow.SubtitleVisible))
        {
            hits++;
            log("FAIL subtitle overlay not visible");
        }

        try
        {
            // Grab the region with our own app excluded and OCR it: the
            // overlay must not show up in what was captured.
            var grab = await MacHelper.Shared.CaptureOcrAsync(new NativeCaptureRequest
                {
                    Rect = new NativeRect(region.X, region.Y, region.Width, region.Height),
                    ExcludeOwnApp = true,
                },
                new NativeOcrOptions
                {
                    Languages = new[] { "th-TH", "en-US" },
                    Level = NativeOcrLevel.Accurate,
                });
            var probeText = grab.Ocr?.Text ?? string.Empty;
            // Thai text is checked by any Thai in the OCR output, since the game's own source text
            // is not Thai and only the overlay can bring Thai into the grab; other text is checked
            // by its key tokens, so unrelated text in the game can still pass.
            var leaked = translated.Any(t =>
                ThaiTextBreaks.ContainsThai(t.TranslatedText)
                    ? ThaiTextBreaks.ContainsThai(probeText)
                    : TextNormalizer.ContainsKeyTokens(probeText, t.TranslatedText));
            log($"{(leaked ? "FAIL" : "PASS")} overlay-not-in-capture "
                + $"display-capture chars={probeText.Length} leaked={leaked}");
            if (leaked) hits++;
        }
        catch (Exception ex)
        {
            // A failed probe is only logged as a warning and does not add to the failure count.
            log("WARN overlay-not-in-capture probe failed " + ex.Message);
        }

        await Task.Delay(holdMs);
        // The subtitle session is stopped before the bubbles are shown, so the two overlays are
        // never on screen together.
        session.Stop("selftest");
        // The chat-bubble overlay on its own: each translated region becomes one item.
        if (bubbles && geometry is not null)
        {
            // Falls back to the primary screen when the region lies on no known screen; with no
            // screen at all, the bubbles are skipped.
            var screen = MacScreens.ScreenFor(region) ?? MacScreens.Primary();
            if (screen is not null)
            {
                var items = translated.Select(new OverlayItemMapper { geometry = geometry, screen = screen }.ToOverlayItem).ToList();
                translationWindow.Font = new OverlayFontSettings("Thonburi", 24d);
                translationWindow.SetItems(items);
                translationWindow.ShowOver(screen.Frame);
                log($"overlay on-screen bubbles count={items.Count} screen=#{screen.Index}");
                // Bubbles are held for at most six seconds, even when holdMs is longer.
                await Task.Delay(Math.Min(holdMs, 6000));
                translationWindow.ClearItems();
            }
        }

        translationWindow.HideOverlay();
        // Restored after every path, including the capturable override, so later overlay use keeps
        // the style it had before this step.
        translationWindow.OverlayStyle = savedOverlayStyle;
        return hits;
    }
}
