/*
 * Reads live window and application state for a capture target straight from macOS. CoreGraphics
 * window-info dictionaries give a window's existence, on-screen flag, bounds, owner pid and title.
 * NSWorkspace and NSRunningApplication, reached through MacObjc message sends, give the frontmost
 * pid, the app paths, activation and hidden state. The window reads share lazily loaded static
 * dictionary-key handles, so EnsureKeys (or the title path's own lookup) must run before an entry
 * is read. RestoreWindow uses the Accessibility API instead, and each public method returns a
 * neutral value (default, null, 0 or false) off macOS, on bad input or on a caught exception.
 */
using System;
using System.Runtime.InteropServices;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>One observation of a captured window's live state: whether it exists, whether it is on
/// screen, its bounds and its owning process id.</summary>
public readonly record struct MacWindowState(bool Exists, bool OnScreen, Avalonia.Rect Bounds, int Pid);

/// <summary>Minimal CoreGraphics + CoreFoundation + Accessibility P/Invoke for the running-window capture path:
/// live window state and title, the frontmost process, and activating or restoring a target app's window.</summary>
public static class MacCaptureNative
{
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string ApplicationServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    /// <summary>
    /// The first option lists every window and ignores the relative id; the second returns only the
    /// window whose id is passed.
    /// </summary>
    private const uint kCGWindowListOptionAll = 0;
    private const uint kCGWindowListOptionIncludingWindow = (1 << 3);
    /// <summary>
    /// CFNumberGetValue converts into a 64-bit signed value, which matches the out long used for
    /// window numbers and pids.
    /// </summary>
    private const int kCFNumberSInt64Type = 4;
    /// <summary>
    /// Upper bound, in seconds, set on each Accessibility element so that one call to an
    /// unresponsive app waits about this long at most.
    /// </summary>
    private const float RestoreMessagingTimeoutSeconds = 0.5f;

    /// <summary>
    /// Cached CFString keys for the window-info dictionaries, looked up by name through
    /// MacObjc.GlobalObject and reused by later reads. Zero means not loaded or not found, and
    /// every reader checks for zero before using a key.
    /// </summary>
    private static nint _keyBounds;
    private static nint _keyOnscreen;
    private static nint _keyPid;
    private static nint _keyNumber;
    private static nint _keyName;

    /// <summary>
    /// Matches CoreGraphics' CGRect layout, four doubles in origin-then-size order, so
    /// CGRectMakeWithDictionaryRepresentation can fill it through an out parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CGRect
    {
        public double X, Y, Width, Height;
    }

    [DllImport(CoreGraphics)]
    private static extern nint CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);

    [DllImport(CoreGraphics)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGRectMakeWithDictionaryRepresentation(nint dict, out CGRect rect);

    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetCount(nint array);

    [DllImport(CoreFoundation)]
    private static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    [DllImport(CoreFoundation)]
    private static extern nint CFDictionaryGetValue(nint dictionary, nint key);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFBooleanGetValue(nint boolean);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFNumberGetValue(nint number, int type, out long value);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint obj);

    [DllImport(ApplicationServices)]
    private static extern nint AXUIElementCreateApplication(int pid);

    [DllImport(ApplicationServices)]
    private static extern int AXUIElementCopyAttributeValue(nint element, nint attribute, out nint value);

    [DllImport(ApplicationServices)]
    private static extern int AXUIElementSetAttributeValue(nint element, nint attribute, nint value);

    [DllImport(ApplicationServices)]
    private static extern int AXUIElementPerformAction(nint element, nint action);

    [DllImport(ApplicationServices)]
    private static extern int _AXUIElementGetWindow(nint element, out uint windowId);

    [DllImport(ApplicationServices)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrusted();

    [DllImport(ApplicationServices)]
    private static extern int AXUIElementSetMessagingTimeout(nint element, float timeoutInSeconds);

    /// <summary>Reads the current on-screen state of the window with the given id. When the one-element
    /// window list comes back empty, the full window list is searched for the id instead.</summary>
    public static MacWindowState ReadWindow(long windowId)
    {
        // The default state has Exists false, so callers can read a non-positive id or a non-macOS
        // host as "window gone".
        if (windowId <= 0 || !OperatingSystem.IsMacOS())
            return default;

        // The caller owns the returned array under the Core Foundation Copy rule, so the finally
        // below releases it.
        var list = CGWindowListCopyWindowInfo(kCGWindowListOptionIncludingWindow, unchecked((uint)windowId));
        if (list == nint.Zero)
            return default;
        try
        {
            EnsureKeys();
            // An empty one-window result falls back to a linear scan of all windows. That scan
            // runs while this list is still held, and the list is released afterwards.
            if (CFArrayGetCount(list) < 1)
                return ReadFromFullList(windowId);
            // The entry is borrowed from the list (Get rule), so it is read before the finally
            // releases the list and is not released itself.
            return StateOf(CFArrayGetValueAtIndex(list, 0));
        }
        catch
        {
            return default;
        }
        finally
        {
            CFRelease(list);
        }
    }

    /// <summary>The window's live title. Null when not readable or empty.</summary>
    public static string ReadWindowTitle(long windowId)
    {
        if (windowId <= 0 || !OperatingSystem.IsMacOS())
            return null;

        var list = CGWindowListCopyWindowInfo(kCGWindowListOptionIncludingWindow, unchecked((uint)windowId));
        if (list == nint.Zero)
            return null;
        try
        {
            if (CFArrayGetCount(list) < 1)
                return null;
            // The title key is loaded apart from EnsureKeys, so a title read works even before any
            // state read has happened.
            if (_keyName == nint.Zero)
                _keyName = MacObjc.GlobalObject("kCGWindowName");
            if (_keyName == nint.Zero)
                return null;
            var entry = CFArrayGetValueAtIndex(list, 0);
            var value = CFDictionaryGetValue(entry, _keyName);
            if (value == nint.Zero)
                return null;
            var title = MacObjc.ToManaged(value);
            // A missing key and an empty title both come back as null, so callers see a single "no
            // title" value.
            return title.Length == 0 ? null : title;
        }
        catch
        {
            return null;
        }
        finally
        {
            CFRelease(list);
        }
    }

    private static void EnsureKeys()
    {
        // _keyBounds also serves as the "already loaded" flag. If its lookup gave zero, all four
        // lookups run again on the next call.
        if (_keyBounds != nint.Zero)
            return;
        _keyBounds = MacObjc.GlobalObject("kCGWindowBounds");
        _keyOnscreen = MacObjc.GlobalObject("kCGWindowIsOnscreen");
        _keyPid = MacObjc.GlobalObject("kCGWindowOwnerPID");
        _keyNumber = MacObjc.GlobalObject("kCGWindowNumber");
    }

    private static MacWindowState ReadFromFullList(long windowId)
    {
        // Entries can't be matched without the window-number key, so the scan is skipped.
        if (_keyNumber == nint.Zero)
            return default;

        // The full list includes windows that are not on screen. It is owned here like the
        // one-window list and is released in the finally.
        var all = CGWindowListCopyWindowInfo(kCGWindowListOptionAll, 0);
        if (all == nint.Zero)
            return default;
        try
        {
            var count = CFArrayGetCount(all);
            for (nint i = 0; i < count; i++)
            {
                var entry = CFArrayGetValueAtIndex(all, i);
                var idRef = CFDictionaryGetValue(entry, _keyNumber);
                // Entries with no window number, or with a number not readable as a 64-bit
                // integer, are skipped instead of ending the scan. The first equal number wins:
                // looking for 42 passes over 17 and 58 and returns the state of entry 42.
                if (idRef == nint.Zero || !CFNumberGetValue(idRef, kCFNumberSInt64Type, out var candidateId))
                    continue;
                if (candidateId != windowId)
                    continue;
                return StateOf(entry);
            }
            return default;
        }
        finally
        {
            CFRelease(all);
        }
    }

    /// <summary>
    /// The entry is already known to exist, so Exists is always true. Each field whose key is
    /// missing or unreadable keeps its zero value: empty bounds, not on screen, pid 0.
    /// </summary>
    private static MacWindowState StateOf(nint entry)
    {
        var bounds = default(Avalonia.Rect);
        var boundsRef = _keyBounds == nint.Zero ? nint.Zero : CFDictionaryGetValue(entry, _keyBounds);
        // When decoding the dictionary form of the bounds fails, the zero Rect from above is kept.
        if (boundsRef != nint.Zero && CGRectMakeWithDictionaryRepresentation(boundsRef, out var boundsRect))
            bounds = new Avalonia.Rect(boundsRect.X, boundsRect.Y, boundsRect.Width, boundsRect.Height);

        // kCGWindowIsOnscreen is a CFBoolean, so it is read with CFBooleanGetValue rather than CFNumberGetValue.
        var onScreenRef = _keyOnscreen == nint.Zero ? nint.Zero : CFDictionaryGetValue(entry, _keyOnscreen);
        var onScreen = onScreenRef != nint.Zero && CFBooleanGetValue(onScreenRef);

        var pidRef = _keyPid == nint.Zero ? nint.Zero : CFDictionaryGetValue(entry, _keyPid);
        // pid stays 0 when the key is absent. The 64-bit value is narrowed to int for the record.
        long pid = 0;
        if (pidRef != nint.Zero)
            CFNumberGetValue(pidRef, kCFNumberSInt64Type, out pid);

        return new MacWindowState(true, onScreen, bounds, (int)pid);
    }

    /// <summary>Process id of the frontmost application, or 0 when unknown.</summary>
    public static int FrontmostPid()
    {
        if (!OperatingSystem.IsMacOS())
            return 0;

        // Message sends can return autoreleased objects, so each of these methods wraps its work
        // in a pool. The pool is popped in finally on every exit, early returns included.
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var workspace = MacObjc.Send(MacObjc.objc_getClass("NSWorkspace"), MacObjc.Sel("sharedWorkspace"));
            if (workspace == nint.Zero)
                return 0;
            var app = MacObjc.Send(workspace, MacObjc.Sel("frontmostApplication"));
            return app == nint.Zero ? 0 : (int)MacObjc.SendLong(app, MacObjc.Sel("processIdentifier"));
        }
        catch
        {
            return 0;
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>Executable path and bundle path of the running application with the given pid.</summary>
    public static (string, string) AppPaths(int pid)
    {
        if (pid <= 0 || !OperatingSystem.IsMacOS())
            return (null, null);

        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var app = RunningApp(pid);
            if (app == nint.Zero)
                return (null, null);
            return (UrlPath(MacObjc.Send(app, MacObjc.Sel("executableURL"))),
                    UrlPath(MacObjc.Send(app, MacObjc.Sel("bundleURL"))));
        }
        catch
        {
            return (null, null);
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>Brings the application with the given pid to the front. Never activates this process itself.</summary>
    public static bool Activate(int pid)
    {
        if (pid <= 0 || pid == Environment.ProcessId || !OperatingSystem.IsMacOS())
            return false;

        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var app = RunningApp(pid);
            if (app == nint.Zero)
                return false;
            // All windows, ignoring other apps.
            return MacObjc.SendBoolPtr(app, MacObjc.Sel("activateWithOptions:"), 3) != 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>Whether the application is a regular (Dock) app, and whether it is hidden.</summary>
    public static (bool, bool) AppState(int pid)
    {
        if (pid <= 0 || !OperatingSystem.IsMacOS())
            return (false, false);

        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var app = RunningApp(pid);
            if (app == nint.Zero)
                return (false, false);
            // Only activation policy 0 counts as a regular app. A pid with no running app gives
            // false for both items.
            var policy = MacObjc.SendLong(app, MacObjc.Sel("activationPolicy"));
            var hidden = MacObjc.SendBool(app, MacObjc.Sel("isHidden")) != 0;
            return (policy == 0, hidden);
        }
        catch
        {
            return (false, false);
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>Un-minimizes and raises the given window of the given process through Accessibility.
    /// False when the process is not trusted or the window is not found.</summary>
    public static bool RestoreWindow(int pid, long windowId)
    {
        if (pid <= 0 || windowId <= 0 || !OperatingSystem.IsMacOS())
            return false;
        try
        {
            // An exception from the trust check is also treated as not trusted.
            if (!AXIsProcessTrusted())
                return false;
        }
        catch
        {
            return false;
        }

        // The pool is pushed before the application element exists, so the null-element path pops
        // it by hand. After that point the outer finally releases the element and pops the pool.
        var pool = MacObjc.objc_autoreleasePoolPush();
        var app = AXUIElementCreateApplication(pid);
        if (app == nint.Zero)
        {
            MacObjc.objc_autoreleasePoolPop(pool);
            return false;
        }
        try
        {
            AXUIElementSetMessagingTimeout(app, RestoreMessagingTimeoutSeconds);
        }
        catch
        {
            // The timeout is best effort; the default one still applies.
        }

        // These NSString names are passed where the AX functions take CFString attribute and
        // action names.
        var windowsAttribute = MacObjc.ToNsString("AXWindows");
        var minimizedAttribute = MacObjc.ToNsString("AXMinimized");
        var raiseAction = MacObjc.ToNsString("AXRaise");
        try
        {
            // A nonzero AXError or a null array means the window list was unreadable. The copied
            // array is owned here and released in the inner finally.
            if (AXUIElementCopyAttributeValue(app, windowsAttribute, out var windows) != 0 || windows == nint.Zero)
                return false;
            try
            {
                var count = CFArrayGetCount(windows);
                for (nint i = 0; i < count; i++)
                {
                    var window = CFArrayGetValueAtIndex(windows, i);
                    // Each AX window is mapped to its CoreGraphics window id. Elements that fail
                    // to map or carry another id are skipped, and only the first match is
                    // restored.
                    if (window == nint.Zero || _AXUIElementGetWindow(window, out var id) != 0 || id != windowId)
                        continue;
                    AXUIElementSetMessagingTimeout(window, RestoreMessagingTimeoutSeconds);
                    // The window is un-minimized first and then raised, so a minimized window
                    // comes back in front. The AX results of these two calls are not inspected, so
                    // true reports only that the window was found.
                    AXUIElementSetAttributeValue(window, minimizedAttribute, MacObjc.NumberFromBool(false));
                    AXUIElementPerformAction(window, raiseAction);
                    return true;
                }
                return false;
            }
            finally
            {
                CFRelease(windows);
            }
        }
        catch
        {
            return false;
        }
        finally
        {
            CFRelease(app);
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// Returns zero when no running application has this pid, and every caller checks for zero
    /// before sending further messages.
    /// </summary>
    private static nint RunningApp(int pid)
        => MacObjc.SendPtrInt(MacObjc.objc_getClass("NSRunningApplication"),
            MacObjc.Sel("runningApplicationWithProcessIdentifier:"), pid);

    /// <summary>
    /// Both a null URL and an empty path give null, so AppPaths reports each missing path as null.
    /// </summary>
    private static string UrlPath(nint url)
    {
        if (url == nint.Zero)
            return null;
        var path = MacObjc.ToManaged(MacObjc.Send(url, MacObjc.Sel("path")));
        return string.IsNullOrEmpty(path) ? null : path;
    }
}
