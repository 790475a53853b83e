using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Services.Overlay;

/// <summary>
/// Lazy owner of the overlay windows. Each accessor creates its window on first use
/// and keeps it alive afterwards.
/// </summary>
public static class MacOverlayWindows
{
    private static TranslationOverlayWindow? _translation;
    private static FrameOutlineWindow? _frame;
    private static SpeechSubtitleWindow? _speech;

    /// <summary>
    /// Diagnostic sink every window created through this factory logs through.
    /// </summary>
    public static Action<string>? Log { get; set; }

    private static void LogSink(string message) => Log?.Invoke(message);

    public static TranslationOverlayWindow Translation =>
        _translation ??= new TranslationOverlayWindow(LogSink) { KeepAlive = true };

    public static FrameOutlineWindow Frame =>
        _frame ??= new FrameOutlineWindow(LogSink) { KeepAlive = true };

    public static SpeechSubtitleWindow Speech =>
        _speech ??= new SpeechSubtitleWindow(LogSink) { KeepAlive = true };

    /// <summary>
    /// Force-create and prewarm the common windows, so the first capture or the first
    /// translation does not pay the native window creation cost: the three owner
    /// overlays (<see cref="Translation"/> / <see cref="Frame"/> / <see cref="Speech"/>)
    /// and every per-screen region selector (<see cref="RegionSelectorWindow.PoolForAllScreens"/>).
    /// </summary>
    public static Task<int> PrewarmAsync(Action<string>? log = null)
    {
        // The first caller-supplied sink is adopted as the shared sink, so windows created below
        // log somewhere; a sink already set is never replaced.
        if (log is not null && Log is null) Log = log;
        List<OverlayWindowBase> common =
        [
            Translation,
            Frame,
            Speech,
        ];
        // Region selectors are created with LogSink rather than log, so later changes to Log reach
        // them too.
        common.AddRange(RegionSelectorWindow.PoolForAllScreens(LogSink));
        return PrewarmAsync(common, log ?? LogSink);
    }

    /// <summary>
    /// Shared prewarm engine. Every window that is neither native-ready nor visible is
    /// prewarmed inside one shared show-on-all-spaces scope; after a short delay each of
    /// them ends its prewarm. Returns the number of windows prewarmed (0 off macOS).
    /// </summary>
    public static async Task<int> PrewarmAsync(IEnumerable<OverlayWindowBase> windows, Action<string>? log = null)
    {
        // Every window this creates is macOS native — on other platforms there is nothing to do.
        if (!OperatingSystem.IsMacOS()) return 0;

        // Windows already native-ready or on screen are skipped, and Distinct drops a window
        // listed twice so it is not prewarmed and ended twice.
        List<OverlayWindowBase> pending = windows.Where(w => !w.IsNativeReady && !w.IsVisible).Distinct().ToList();
        if (pending.Count == 0) return 0;

        // Snapshot so the log reports only the policy flips caused by this prewarm, not the
        // process total.
        int flipsBefore = MacWindowStyler.AccessoryFlipCount;
        try
        {
            // One scope covers every BeginPrewarm, so the all-spaces setup runs once per batch
            // instead of once per window.
            using (MacWindowStyler.ShowOnAllSpacesScope(log, $"prewarm x{pending.Count}"))
            {
                foreach (OverlayWindowBase window in pending) window.BeginPrewarm();
            }
            // Gives the native windows a short moment to come up before EndPrewarm; the finally
            // still runs if the delay is cancelled or throws.
            await Task.Delay(80);
        }
        finally
        {
            // Single teardown point, independent of the window-state outcomes.
            foreach (OverlayWindowBase window in pending)
            {
                // A failure ending one window must not stop the remaining windows from ending
                // their prewarm.
                try { window.EndPrewarm(); } catch { }
            }
        }
        log?.Invoke($"[mac-overlay] prewarmed {pending.Count} window(s) strategy={MacWindowStyler.FullScreenStrategy} " +
                    $"policy flips={MacWindowStyler.AccessoryFlipCount - flipsBefore} tagged={MacWindowStyler.FullScreenTagCount}");
        // Counts windows attempted, not windows that reached native-ready.
        return pending.Count;
    }
}
