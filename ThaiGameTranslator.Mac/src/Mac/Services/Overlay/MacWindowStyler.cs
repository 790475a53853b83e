using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

namespace ThaiGameTranslator.Mac.Services.Overlay;

/// <summary>
/// The native side of an overlay window: level, Spaces, click-through, capture exclusion, shadow,
/// no-activation (a runtime subclass that refuses key and main), frame and ordering. A window
/// without an NSWindow (any other platform) is left alone and reads back its Avalonia state.
/// </summary>
public static class MacWindowStyler
{
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string NoActivateSuffix = "_TGTNoActivate";
    /// <summary>The window-server tag that lets a window appear on a full-screen app's Space.</summary>
    private const ulong FullScreenTag = 1ul << 45;
    private const long PolicyAccessory = 1;
    private const uint ListOptionIncludingWindow = 1 << 3;

    private static readonly object Gate = new();
    private static readonly HashSet<long> Tagged = new();
    private static int _accessoryFlips;

    /// <summary>How overlays get onto a full-screen app's Space.</summary>
    public static MacFullScreenStrategy FullScreenStrategy { get; set; } =
        OperatingSystem.IsMacOS() ? MacFullScreenStrategy.WindowTag : MacFullScreenStrategy.None;

    /// <summary>After a policy flip, give focus back to the app that was in front.</summary>
    public static bool RestoreFocusAfterFlip { get; set; } = true;

    public static int AccessoryFlipCount => Volatile.Read(ref _accessoryFlips);

    /// <summary>Windows given the full-screen tag this process.</summary>
    public static int FullScreenTagCount { get { lock (Gate) return Tagged.Count; } }

    public static nint GetNSWindow(Window window) =>
        window.TryGetPlatformHandle() is { HandleDescriptor: "NSWindow" } handle ? handle.Handle : 0;

    /// <summary>Applies the style to the native window; false when there is none yet.</summary>
    public static bool Apply(Window window, MacOverlayStyle style, Action<string>? log)
    {
        nint ns = GetNSWindow(window);
        if (ns == 0) return false;
        MacObjc.SendVoidLong(ns, Sel("setLevel:"), (long)style.Level);
        MacOverlayNative.SendVoidULong(ns, Sel("setCollectionBehavior:"), (nuint)(ulong)style.Behavior);
        MacObjc.SendVoidBool(ns, Sel("setIgnoresMouseEvents:"), Flag(style.ClickThrough));
        // NSWindowSharingNone keeps the window out of every capture; ReadOnly lets captures see it.
        MacObjc.SendVoidLong(ns, Sel("setSharingType:"), style.ExcludeFromCapture ? 0 : 1);
        MacObjc.SendVoidBool(ns, Sel("setHasShadow:"), Flag(style.HasShadow));
        SetNonActivating(window, style.NonActivating, log);
        if (style.ShowOverFullScreenApps && FullScreenStrategy == MacFullScreenStrategy.WindowTag)
            TagForFullScreen(WindowNumber(window), log);
        return true;
    }

    /// <summary>Switches the window to (or back from) a subclass that never becomes key or main.</summary>
    public static void SetNonActivating(Window window, bool nonActivating, Action<string>? log)
    {
        nint ns = GetNSWindow(window);
        if (ns == 0) return;
        nint cls = MacOverlayNative.object_getClass(ns);
        if (ClassName(cls).EndsWith(NoActivateSuffix, StringComparison.Ordinal) == nonActivating) return;
        nint target = nonActivating ? NoActivateClass(cls) : MacOverlayNative.class_getSuperclass(cls);
        if (target == 0)
        {
            log?.Invoke($"[mac-overlay] {window.Title}: no window class for nonActivating={nonActivating}");
            return;
        }
        MacOverlayNative.object_setClass(ns, target);
    }

    public static MacWindowNativeState Read(Window window)
    {
        nint ns = GetNSWindow(window);
        if (ns == 0)
            return new MacWindowNativeState(0, false, 0, 0, 0, false, window.IsVisible, window.IsActive,
                new Rect(MacScreens.FromAvaloniaPosition(window.Position), window.ClientSize), false);
        long number = WindowNumber(window);
        return new MacWindowNativeState(number, IgnoresMouseEvents(window), MacObjc.SendLong(ns, Sel("level")),
            MacOverlayNative.SendULong(ns, Sel("collectionBehavior")), MacOverlayNative.SendULong(ns, Sel("sharingType")),
            Is(ns, "hasShadow"), Is(ns, "isVisible"), Is(ns, "isKeyWindow"), GetGlobalFrame(window) ?? default,
            Is(ns, "canBecomeKeyWindow"))
        {
            ClassName = ClassName(MacOverlayNative.object_getClass(ns)),
            StyleMask = MacOverlayNative.SendULong(ns, Sel("styleMask")),
            OnScreen = IsOnScreen(number),
            Tags = WindowTags(number),
        };
    }

    /// <summary>The native frame in global top-left coordinates; null without a native window.</summary>
    public static Rect? GetGlobalFrame(Window window)
    {
        nint ns = GetNSWindow(window);
        return ns == 0 ? null : MacScreens.FromCocoa(MacOverlayNative.SendRect(ns, Sel("frame")), MacScreens.PrimaryHeight());
    }

    public static void SetGlobalFrame(Window window, Rect global)
    {
        nint ns = GetNSWindow(window);
        if (ns != 0) MacOverlayNative.SendVoidRectBool(ns, Sel("setFrame:display:"), MacScreens.ToCocoa(global, MacScreens.PrimaryHeight()), 1);
    }

    public static long WindowNumber(Window window)
    {
        nint ns = GetNSWindow(window);
        return ns == 0 ? 0 : MacObjc.SendLong(ns, Sel("windowNumber"));
    }

    /// <summary>Whether the window server shows the window with this number now.</summary>
    public static bool IsOnScreen(long windowNumber)
    {
        if (windowNumber <= 0) return false;
        nint list = MacOverlayNative.CGWindowListCopyWindowInfo(ListOptionIncludingWindow, (uint)windowNumber);
        if (list == 0) return false;
        try
        {
            if (MacOverlayNative.CFArrayGetCount(list) == 0) return false;
            nint value = MacOverlayNative.CFDictionaryGetValue(MacOverlayNative.CFArrayGetValueAtIndex(list, 0),
                MacObjc.GlobalObject("kCGWindowIsOnscreen"));
            return value != 0 && MacOverlayNative.CFBooleanGetValue(value);
        }
        finally { MacOverlayNative.CFRelease(list); }
    }

    public static bool IgnoresMouseEvents(Window window)
    {
        nint ns = GetNSWindow(window);
        return ns != 0 && Is(ns, "ignoresMouseEvents");
    }

    public static void SetClickThrough(Window window, bool clickThrough)
    {
        nint ns = GetNSWindow(window);
        if (ns != 0) MacObjc.SendVoidBool(ns, Sel("setIgnoresMouseEvents:"), Flag(clickThrough));
    }

    public static void OrderFrontRegardless(Window window)
    {
        nint ns = GetNSWindow(window);
        if (ns != 0) MacObjc.Send(ns, Sel("orderFrontRegardless"));
    }

    /// <summary>Orders the window front again, so a tag change takes effect in the stacking order.</summary>
    public static void Reorder(Window window) => OrderFrontRegardless(window);

    /// <summary>Brings this app forward and makes the window key (e.g. to receive Esc).</summary>
    public static void ActivateAndMakeKey(Window window)
    {
        nint ns = GetNSWindow(window);
        if (ns == 0) return;
        MacObjc.SendVoidBool(SharedApplication(), Sel("activateIgnoringOtherApps:"), 1);
        MacObjc.SendVoidPtr(ns, Sel("makeKeyAndOrderFront:"), 0);
    }

    /// <summary>
    /// With the policy-flip strategy the app runs as an accessory while windows are shown, so they
    /// join the current (possibly full-screen) Space; disposing restores the policy.
    /// </summary>
    public static IDisposable ShowOnAllSpacesScope(Action<string>? log, string? reason)
    {
        if (FullScreenStrategy != MacFullScreenStrategy.AccessoryPolicyFlip || !OperatingSystem.IsMacOS()) return new Scope(null);
        nint app = SharedApplication();
        long before = MacObjc.SendLong(app, Sel("activationPolicy"));
        if (before == PolicyAccessory) return new Scope(null);
        nint front = MacObjc.Send(MacObjc.Send(MacObjc.objc_getClass("NSWorkspace"), Sel("sharedWorkspace")), Sel("frontmostApplication"));
        MacObjc.SendBoolPtr(app, Sel("setActivationPolicy:"), (nint)PolicyAccessory);
        Interlocked.Increment(ref _accessoryFlips);
        log?.Invoke($"[mac-overlay] activation policy → accessory ({reason})");
        return new Scope(() =>
        {
            MacObjc.SendBoolPtr(app, Sel("setActivationPolicy:"), (nint)before);
            if (RestoreFocusAfterFlip && front != 0) MacObjc.SendBoolPtr(front, Sel("activateWithOptions:"), 0);
        });
    }

    private sealed class Scope(Action? end) : IDisposable
    {
        private Action? _end = end;
        public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
    }

    private static void TagForFullScreen(long windowNumber, Action<string>? log)
    {
        if (windowNumber <= 0) return;
        lock (Gate) if (Tagged.Contains(windowNumber)) return;
        try
        {
            ulong tags = FullScreenTag;
            if (CGSSetWindowTags(CGSMainConnectionID(), (int)windowNumber, ref tags, 64) != 0) return;
            lock (Gate) Tagged.Add(windowNumber);
        }
        catch (EntryPointNotFoundException)
        {
            FullScreenStrategy = MacFullScreenStrategy.AccessoryPolicyFlip;
            log?.Invoke("[mac-overlay] window tags unavailable — showing over full-screen apps by flipping the activation policy");
        }
    }

    private static ulong WindowTags(long windowNumber)
    {
        if (windowNumber <= 0) return 0;
        try
        {
            ulong tags = 0;
            return CGSGetWindowTags(CGSMainConnectionID(), (int)windowNumber, ref tags, 64) == 0 ? tags : 0;
        }
        catch (EntryPointNotFoundException) { return 0; }
    }

    private static unsafe nint NoActivateClass(nint cls)
    {
        string name = ClassName(cls) + NoActivateSuffix;
        nint sub = MacObjc.objc_getClass(name);
        if (sub != 0) return sub;
        sub = MacOverlayNative.objc_allocateClassPair(cls, name, 0);
        if (sub == 0) return 0;
        nint never = (nint)(delegate* unmanaged<nint, nint, byte>)&Never;
        MacOverlayNative.class_addMethod(sub, Sel("canBecomeKeyWindow"), never, "c@:");
        MacOverlayNative.class_addMethod(sub, Sel("canBecomeMainWindow"), never, "c@:");
        MacOverlayNative.objc_registerClassPair(sub);
        return sub;
    }

    [UnmanagedCallersOnly]
    private static byte Never(nint self, nint selector) => 0;

    private static string ClassName(nint cls) => Marshal.PtrToStringUTF8(MacOverlayNative.class_getName(cls)) ?? string.Empty;

    private static nint SharedApplication() => MacObjc.Send(MacObjc.objc_getClass("NSApplication"), Sel("sharedApplication"));

    private static bool Is(nint ns, string selector) => MacObjc.SendBool(ns, Sel(selector)) != 0;

    private static byte Flag(bool value) => (byte)(value ? 1 : 0);

    private static nint Sel(string name) => MacObjc.Sel(name);

    [DllImport(CoreGraphics)]
    private static extern int CGSMainConnectionID();

    [DllImport(CoreGraphics)]
    private static extern int CGSSetWindowTags(int connection, int window, ref ulong tags, int bits);

    [DllImport(CoreGraphics)]
    private static extern int CGSGetWindowTags(int connection, int window, ref ulong tags, int bits);
}
