/*
 * Builds the settings for an overlay self-test from environment variables layered over built-in
 * defaults, and defines a record holding a snapshot of a native window's properties with a
 * one-line text form. FromEnvironment starts from the defaults and replaces one property at a time
 * through `with` copies. Any variable that is missing or fails its check leaves that property at
 * its default. Nothing here fills MacWindowNativeState; its values come in through the constructor
 * and init properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Mac.Services.Overlay;

public sealed record OverlaySelfTestOptions
{
    public TimeSpan Hold { get; init; } = TimeSpan.FromSeconds(3);
    public Rect? Target { get; init; }
    public IReadOnlyList<string> Steps { get; init; }
    public TimeSpan SelectorTimeout { get; init; } = TimeSpan.FromSeconds(25);
    public TimeSpan HotkeyListen { get; init; } = TimeSpan.FromSeconds(15);
    public bool ConsumeHotkeys { get; init; } = true;
    public bool ForceCapturable { get; init; }
    public TimeSpan StartDelay { get; init; }
    public HotkeySettings Hotkeys { get; init; }

    public static OverlaySelfTestOptions FromEnvironment()
    {
        var options = new OverlaySelfTestOptions();
        // Only a positive integer overrides the value, so "0", "-5" or "abc" keep the three-second
        // default. The selector, hotkey and delay variables below follow the same rule.
        if (int.TryParse(Environment.GetEnvironmentVariable("TGT_OVERLAY_HOLD_MS"), out var holdMs) && holdMs > 0)
        {
            options = options with { Hold = TimeSpan.FromMilliseconds(holdMs) };
        }

        var target = Environment.GetEnvironmentVariable("TGT_OVERLAY_TARGET");
        if (!string.IsNullOrEmpty(target))
        {
            // Parts are parsed with the invariant culture, so "10.5" reads the same under any
            // locale. A part that is not a number makes double.Parse throw, and the whole call
            // fails.
            var parts = target.Split(',').Select(x =>
                double.Parse(x.Trim(), System.Globalization.CultureInfo.InvariantCulture));
            var values = parts.ToArray();
            // Exactly four numbers are needed, taken as x, y, width and height. For example, "10,
            // 20, 300, 200" gives a 300 by 200 rect at (10, 20), while three or five values leave
            // Target null.
            if (values.Length == 4)
            {
                options = options with { Target = new Rect(values[0], values[1], values[2], values[3]) };
            }
        }

        var steps = Environment.GetEnvironmentVariable("TGT_OVERLAY_STEPS");
        if (!string.IsNullOrEmpty(steps))
        {
            // Each entry is trimmed and empty ones are dropped, so "a, ,b" gives the two steps "a"
            // and "b".
            options = options with
            {
                Steps = steps.Split(',',
                    StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
            };
        }

        if (int.TryParse(Environment.GetEnvironmentVariable("TGT_OVERLAY_SELECTOR_MS"), out var selectorMs)
            && selectorMs > 0)
        {
            options = options with { SelectorTimeout = TimeSpan.FromMilliseconds(selectorMs) };
        }

        if (int.TryParse(Environment.GetEnvironmentVariable("TGT_OVERLAY_HOTKEY_MS"), out var hotkeyMs) && hotkeyMs > 0)
        {
            options = options with { HotkeyListen = TimeSpan.FromMilliseconds(hotkeyMs) };
        }

        if (int.TryParse(Environment.GetEnvironmentVariable("TGT_OVERLAY_DELAY_MS"), out var delayMs) && delayMs > 0)
        {
            options = options with { StartDelay = TimeSpan.FromMilliseconds(delayMs) };
        }

        // Only the exact text "1" turns this on; "true" or "yes" do not.
        if (Environment.GetEnvironmentVariable("TGT_OVERLAY_CAPTURABLE") == "1")
        {
            options = options with { ForceCapturable = true };
        }

        // Only the exact text "0" turns consumption off; any other value keeps the default of
        // true.
        if (Environment.GetEnvironmentVariable("TGT_OVERLAY_HOTKEY_CONSUME") == "0")
        {
            options = options with { ConsumeHotkeys = false };
        }

        return options;
    }
}

public sealed record MacWindowNativeState(
    long WindowNumber,
    bool IgnoresMouseEvents,
    long Level,
    ulong CollectionBehavior,
    ulong SharingType,
    bool HasShadow,
    bool IsVisible,
    bool IsKey,
    Avalonia.Rect Frame,
    bool CanBecomeKey)
{
    public string ClassName { get; init; } = string.Empty;
    public ulong StyleMask { get; init; }
    public bool OnScreen { get; init; }
    public ulong Tags { get; init; }

    /// <summary>
    /// True when Tags has any bit of this mask set.
    /// </summary>
    public bool FullScreenTagged => (Tags & 35184372088832ul) != 0;

    /// <summary>
    /// Produces one line of key=value pairs, with the style mask, behavior and tags in hex and the
    /// frame formatted by MacScreens.Format.
    /// </summary>
    public override string ToString()
    {
        return
            $"win={WindowNumber} class={ClassName} styleMask=0x{StyleMask:X} ignoresMouse={IgnoresMouseEvents} level={Level} "
            + $"behavior=0x{CollectionBehavior:X} tags=0x{Tags:X} sharing={SharingType} shadow={HasShadow} visible={IsVisible} onScreen={OnScreen} "
            + $"key={IsKey} canBecomeKey={CanBecomeKey} frame={MacScreens.Format(Frame)}";
    }
}
