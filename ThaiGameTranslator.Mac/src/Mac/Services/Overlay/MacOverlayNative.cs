/*
 * Typed bindings for native macOS calls, where one objc_msgSend export is bound under several C#
 * signatures, each matching the argument and return types of the selector it is sent with.
 * CoreGraphics functions cover displays, the pointer location and window info, and CoreFoundation
 * accessors read the returned arrays and dictionaries. Sel and Class turn names into runtime
 * handles for the message sends.
 */
using System.Runtime.InteropServices;

namespace ThaiGameTranslator.Mac.Services.Overlay;

/// <summary>
/// The slice of CoreGraphics, CoreFoundation and the Objective-C runtime the overlay needs:
/// message sends, runtime class setup, display enumeration, and the event/window-info queries.
/// </summary>
internal static class MacOverlayNative
{
    private const string Objc = "/usr/lib/libobjc.dylib";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// objc_msgSend has no fixed prototype, so the C# signature must match the target method
    /// exactly; a mismatched variant passes or reads values in the wrong registers.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    public static extern void SendVoidULong(nint receiver, nint selector, nuint arg);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    public static extern nuint SendULong(nint receiver, nint selector);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    public static extern ushort SendUShort(nint receiver, nint selector);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    public static extern uint SendUInt(nint receiver, nint selector);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    public static extern int SendInt(nint receiver, nint selector);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    public static extern void SendVoidDouble(nint receiver, nint selector, double arg);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    public static extern CGRect SendRect(nint receiver, nint selector);

    /// <summary>
    /// Field order and Sequential layout must mirror the native struct of four 64-bit CGFloat
    /// values, or values marshal into the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CGRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        /// <summary>
        /// Example: X=10, Y=20.5, Width=1920, Height=1080 formats as "10,20.5 1920x1080".
        /// </summary>
        public override string ToString() => $"{X:0.#},{Y:0.#} {Width:0.#}x{Height:0.#}";
    }

    /// <summary>
    /// The trailing byte carries an Objective-C BOOL, so pass 0 or 1.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    public static extern void SendVoidRectBool(nint receiver, nint selector, CGRect rect, byte display);

    [DllImport(Objc, EntryPoint = "objc_msgSend")]
    public static extern nint SendPtrULongPtr(nint receiver, nint selector, ulong mask, nint block);

    [DllImport(Objc, EntryPoint = "object_getClass")]
    public static extern nint object_getClass(nint obj);

    [DllImport(Objc, EntryPoint = "object_setClass")]
    public static extern nint object_setClass(nint obj, nint cls);

    [DllImport(Objc, EntryPoint = "class_getName")]
    public static extern nint class_getName(nint cls);

    [DllImport(Objc, EntryPoint = "class_getSuperclass")]
    public static extern nint class_getSuperclass(nint cls);

    /// <summary>
    /// Returns zero if a class with this name already exists; methods are added with
    /// class_addMethod before objc_registerClassPair.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_allocateClassPair")]
    public static extern nint objc_allocateClassPair(nint superclass, string name, nint extraBytes);

    [DllImport(Objc, EntryPoint = "objc_registerClassPair")]
    public static extern void objc_registerClassPair(nint cls);

    /// <summary>
    /// The types argument is an Objective-C type-encoding string, and the one-byte I1 return
    /// matches BOOL.
    /// </summary>
    [DllImport(Objc, EntryPoint = "class_addMethod")]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool class_addMethod(nint cls, nint selector, nint imp, string types);

    /// <summary>
    /// maxDisplays should not exceed the array length; displayCount reports how many entries were
    /// filled.
    /// </summary>
    [DllImport(CoreGraphics)]
    public static extern int CGGetActiveDisplayList(uint maxDisplays, [Out] uint[] activeDisplays, out uint displayCount);

    [DllImport(CoreGraphics)]
    public static extern CGRect CGDisplayBounds(uint display);

    [DllImport(CoreGraphics)]
    public static extern uint CGMainDisplayID();

    /// <summary>
    /// Follows the Copy rule: release the mode with CGDisplayModeRelease. Pixel width divided by
    /// point width gives the backing scale, for example 2880 / 1440 = 2.
    /// </summary>
    [DllImport(CoreGraphics)]
    public static extern nint CGDisplayCopyDisplayMode(uint display);

    [DllImport(CoreGraphics)]
    public static extern nuint CGDisplayModeGetPixelWidth(nint mode);

    [DllImport(CoreGraphics)]
    public static extern nuint CGDisplayModeGetWidth(nint mode);

    [DllImport(CoreGraphics)]
    public static extern void CGDisplayModeRelease(nint mode);

    /// <summary>
    /// Follows the Create rule, so the event is released with CFRelease after its location is read.
    /// </summary>
    [DllImport(CoreGraphics)]
    public static extern nint CGEventCreate(nint source);

    [StructLayout(LayoutKind.Sequential)]
    public struct CGPoint { public double X; public double Y; }

    [DllImport(CoreGraphics)]
    public static extern CGPoint CGEventGetLocation(nint evt);

    /// <summary>
    /// The caller owns the returned array and must CFRelease it.
    /// </summary>
    [DllImport(CoreGraphics)]
    public static extern nint CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);

    [DllImport(CoreFoundation)]
    public static extern nint CFArrayGetCount(nint array);

    [DllImport(CoreFoundation)]
    public static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    [DllImport(CoreFoundation)]
    public static extern nint CFDictionaryGetValue(nint dictionary, nint key);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CFBooleanGetValue(nint boolean);

    [DllImport(CoreFoundation)]
    public static extern void CFRelease(nint obj);

    public static nint Sel(string name) => MacObjc.sel_registerName(name);

    public static nint Class(string name) => MacObjc.objc_getClass(name);
}
