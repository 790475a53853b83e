using System.Globalization;
using System.Runtime.InteropServices;
using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>The macOS colour panel (NSColorPanel), opened over a colour row; there is none on other systems.</summary>
internal static class MacColorPanel
{
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendRgba(nint receiver, nint selector, double r, double g, double b, double a);

    private static nint Panel => OperatingSystem.IsMacOS()
        ? MacObjc.Send(MacObjc.objc_getClass("NSColorPanel"), MacObjc.Sel("sharedColorPanel"))
        : 0;

    public static bool IsOpen => Panel is var p && p != 0 && MacObjc.SendBool(p, MacObjc.Sel("isVisible")) != 0;

    /// <summary>The panel's window number, and whether it belongs to this process (it always does when open).</summary>
    public static (long WindowId, bool InProcess) Describe()
        => IsOpen ? (MacObjc.SendLong(Panel, MacObjc.Sel("windowNumber")), true) : (0, false);

    /// <summary>
    /// Opens the panel at <paramref name="hex"/> and reports each colour the user moves to until it
    /// closes; returns the last colour, or null when there is no panel.
    /// </summary>
    public static async Task<string?> PickAsync(string hex, Action<string> onChange)
    {
        var panel = Panel;
        if (panel == 0) return null;
        SetColor(hex);
        MacObjc.SendVoidPtr(panel, MacObjc.Sel("makeKeyAndOrderFront:"), 0);
        var last = CurrentHex() ?? hex;
        while (IsOpen)
        {
            await Task.Delay(150);
            if (CurrentHex() is { } now && !string.Equals(now, last, StringComparison.OrdinalIgnoreCase))
            {
                last = now;
                onChange(now);
            }
        }
        return last;
    }

    public static void SetColorForTest(string hex) => SetColor(hex);

    public static void Close()
    {
        if (Panel is var p && p != 0) MacObjc.Send(p, MacObjc.Sel("close"));
    }

    private static void SetColor(string hex)
    {
        var panel = Panel;
        var c = VideoModeView.ParseColor(hex);
        if (panel == 0) return;
        var color = SendRgba(MacObjc.objc_getClass("NSColor"), MacObjc.Sel("colorWithSRGBRed:green:blue:alpha:"),
            c.R / 255.0, c.G / 255.0, c.B / 255.0, 1.0);
        MacObjc.SendVoidPtr(panel, MacObjc.Sel("setColor:"), color);
    }

    private static string? CurrentHex()
    {
        var panel = Panel;
        if (panel == 0) return null;
        var srgb = MacObjc.Send(MacObjc.objc_getClass("NSColorSpace"), MacObjc.Sel("sRGBColorSpace"));
        var color = MacObjc.SendPtr(MacObjc.Send(panel, MacObjc.Sel("color")), MacObjc.Sel("colorUsingColorSpace:"), srgb);
        if (color == 0) return null;
        int Channel(string name) => (int)Math.Round(Math.Clamp(MacObjc.SendDouble(color, MacObjc.Sel(name)), 0, 1) * 255);
        return string.Create(CultureInfo.InvariantCulture,
            $"#{Channel("redComponent"):X2}{Channel("greenComponent"):X2}{Channel("blueComponent"):X2}");
    }
}
