using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// `--shell-mascot`: smoke/demo that drives a real <see cref="MacMascotService"/> through a
/// user-initiated Begin you can see on screen. It checks the native state of the card and
/// the strip (card click-through, status level, not key; strip clickable), logs the strip's
/// −, +, drag and ✕ interactions while the mascot stays visible, and checks that End()
/// hides both the card and the strip.
///
///   --shell-mascot [seconds=20] [marker=ID]   (default 20s)
///              [region=X,Y,W,H]   DIP rect to anchor near
/// </summary>
public sealed class ShellMascotSupportEntry : ISupportEntry
{
    public string Flag => "--shell-mascot";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        var log = host.Logger;
        // With no marker argument, the first 6 hex characters of a new GUID tag this run's log
        // lines.
        var marker = Arg(args, "marker") ?? Guid.NewGuid().ToString("N")[..6];
        // A missing or non-numeric seconds value falls back to 20.
        var seconds = int.TryParse(Arg(args, "seconds"), out var sec) ? sec : 20;

        Avalonia.Rect? region = null;
        // A region needs exactly four comma-separated numbers; any other count leaves it null. A
        // part that is not a number makes double.Parse throw here, before the try block.
        if (Arg(args, "region") is { } reg
            && reg.Split(',').Select(double.Parse).ToArray() is [var x, var y, var w, var h])
            region = new Avalonia.Rect(x, y, w, h);

        var settingsPath = host.SettingsPath;
        // Keeps the settings text as it was before the run so the finally block can write it back
        // after SetEnabled and the strip changes alter it.
        var originalJson = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : null;
        var failures = 0;

        var owner = new Window { Title = "mascot-demo owner" };
        var mascot = new MacMascotService(owner, host);

        try
        {
            if (!mascot.Enabled)
                mascot.SetEnabled(true);

            mascot.Begin("กำลังแปล...", region, null, "mascot-demo", MacMascotTrigger.UserInitiated);
            // Give the UI thread a full turn so the shown windows settle before the
            // geometry and native-state checks below.
            await Settle();

            var card  = mascot.Window;
            // The strip is read only once a card exists; a null card or strip ends the run with
            // exit code 1 before the checks.
            var strip = card != null ? mascot.Strip : null;
            if (card == null || strip == null)
            {
                log.Info($"[mac-shell] mascot-demo {marker} FAIL no window after Begin");
                return 1;
            }

            log.Info($"[mac-shell] mascot-demo {marker} shown frame={Fmt(mascot.CurrentFrame)} region={Fmt(region)} " +
                     $"intersects={ region is { } r && mascot.CurrentFrame is { } f && MascotAnchor.Intersects(f, r) }");
            log.Info($"[mac-shell] mascot-demo {marker} card  {card.ReadNativeState()}");
            log.Info($"[mac-shell] mascot-demo {marker} strip {strip.ReadNativeState()}");

            var cardInt = card.ReadNativeState();
            var stripInt = strip.ReadNativeState();
            // The card must pass mouse events through, never become key, and sit at level 25 or
            // above. The strip must take clicks at that level too. A null state fails the pattern
            // and counts as a failure.
            var check = cardInt is { IgnoresMouseEvents: true, IsVisible: true, CanBecomeKey: false, Level: >= 25 }
                     && stripInt is { IgnoresMouseEvents: false, IsVisible: true, Level: >= 25 };
            log.Info($"[mac-shell] mascot-demo {marker} check native: {(check ? "PASS" : "FAIL")} " +
                     $"card click-through + status level + not key; strip clickable " +
                     $"card_fullscreen_tag={cardInt?.FullScreenTagged} strip_fullscreen_tag={stripInt?.FullScreenTagged} " +
                     $"card_behavior=0x{cardInt?.CollectionBehavior:X} sharing={cardInt?.SharingType}");
            if (!check) failures++;

            // ---- real strip interaction --------------------------------------------
            strip.MinusClicked      += () => log.Info($"[mac-shell] mascot-demo {marker} strip − → scale={mascot.FrameScale:0.00} frame={Fmt(mascot.CurrentFrame)}");
            strip.PlusClicked       += () => log.Info($"[mac-shell] mascot-demo {marker} strip + → scale={mascot.FrameScale:0.00} frame={Fmt(mascot.CurrentFrame)}");
            strip.DragCompleted     += () => log.Info($"[mac-shell] mascot-demo {marker} strip drag → pos={mascot.UserPosition} frame={Fmt(mascot.CurrentFrame)}");
            strip.CloseClicked      += () => log.Info($"[mac-shell] mascot-demo {marker} strip ✕ → enabled={mascot.Enabled} shown_on_screen={card.IsVisible}");

            // Hold the status visible for ~seconds so the mascot can be seen on screen.
            var elapsed = 0;
            // Each pass waits 500 ms, so seconds * 2 passes hold the status for about that many
            // seconds. Every tenth pass (every 5 s) the status text changes, showing elapsed / 2
            // as whole seconds, e.g. "10s" on pass 20.
            for (var t = 0; t < seconds * 2; t++)
            {
                await Task.Delay(500);
                elapsed++;
                if (elapsed % 10 == 0)
                    mascot.UpdateStatus($"กำลังแปล... {elapsed / 2}s", "demo");
            }

            mascot.End("mascot-demo");
            // End hides on a delay, so the check waits just over a second before reading
            // visibility; a shorter wait would report windows still visible.
            await Task.Delay(1030);   // let the delayed hide run
            await Settle();
            var hidden = !card.IsVisible && !strip.IsVisible;
            log.Info($"[mac-shell] mascot-demo {marker} check hide-after-end: {(hidden ? "PASS" : "FAIL")} " +
                     $"card_visible={card.IsVisible} strip_visible={strip.IsVisible} state={mascot.State}");
            if (!hidden) failures++;
        }
        catch (Exception ex)
        {
            failures++;
            log.Info($"[mac-shell] mascot-demo {marker} failed: {ex}");
        }
        finally
        {
            mascot.Dispose();
            // Waits before restoring settings so teardown from the disposed windows cannot write
            // settings.json after the saved copy is put back. If there was no file at the start,
            // whatever the run wrote stays.
            await Task.Delay(300);   // let every native window's close teardown finish first
            if (originalJson != null)
                File.WriteAllText(settingsPath, originalJson);
            log.Info($"[mac-shell] mascot-demo {marker} finished failures={failures} (settings.json restored)");
        }

        return failures == 0 ? 0 : 1;

        // Posts at Background priority so pending layout and render work runs first, then waits
        // 400 ms more.
        static Task Settle() => Dispatcher.UIThread.InvokeAsync(static () => Task.Delay(400),
            DispatcherPriority.Background);

        static string Fmt(Avalonia.Rect? r) => r is { } v ? MacScreens.Format(v) : "-";
    }

    /// <summary>
    /// Keys match without regard to case, and the first matching argument wins. The returned value
    /// is the text after "key=" and can be empty.
    /// </summary>
    static string? Arg(string[] args, string key) => args.FirstOrDefault(a => a.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))?[(key.Length + 1)..];
}
