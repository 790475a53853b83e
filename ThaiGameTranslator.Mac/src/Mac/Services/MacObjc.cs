/*
 * Gives the native services one shared layer over the Objective-C runtime and CoreFoundation:
 * class and selector lookup, autorelease pools, typed objc_msgSend entry points, and CF create and
 * release. Symbols are found through NativeLibrary and RtldDefault. Helpers turn managed values
 * into NSString, NSURL, NSNumber, CFArray and CFDictionary objects, and read NSStrings back. The
 * objects from the class-factory helpers follow Cocoa's autorelease convention, so callers run
 * them inside an objc_autoreleasePoolPush/Pop pair, as MacSpeechService does.
 */
using System.Runtime.InteropServices;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// The Objective-C runtime and CoreFoundation calls shared by the native services. Each Send*
/// binds objc_msgSend with one fixed signature: the name says the return type, then the argument
/// types. Arrays and dictionaries come back owned (+1) and are released with <see cref="CFRelease"/>.
/// </summary>
internal static class MacObjc
{
    private const string Objc = "/usr/lib/libobjc.dylib";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>dlsym's RTLD_DEFAULT on macOS (search every loaded image); zero, finding nothing, elsewhere.</summary>
    public static readonly nint RtldDefault = OperatingSystem.IsMacOS() ? -2 : 0;

    /// <summary>
    /// Returns zero for a class that is not loaded; callers such as MacSpeechService.IsAvailable
    /// test for that.
    /// </summary>
    [DllImport(Objc)] public static extern nint objc_getClass(string name);
    [DllImport(Objc)] public static extern nint sel_registerName(string name);
    /// <summary>
    /// Push and pop are paired: popping releases the objects autoreleased since the matching push.
    /// </summary>
    [DllImport(Objc)] public static extern nint objc_autoreleasePoolPush();
    [DllImport(Objc)] public static extern void objc_autoreleasePoolPop(nint pool);

    /// <summary>
    /// Each binding below declares the exact native signature of its call, because objc_msgSend
    /// itself has no fixed one. Calling a method through a binding with the wrong argument or
    /// return types is undefined.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint Send(nint receiver, nint selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint SendPtr(nint receiver, nint selector, nint arg);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint SendPtrInt(nint receiver, nint selector, int arg);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint SendPtrLong(nint receiver, nint selector, long arg);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint SendPtrPtr(nint receiver, nint selector, nint a, nint b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern nint SendPtrPtrPtr(nint receiver, nint selector, nint a, nint b, nint c);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern long SendLong(nint receiver, nint selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern long SendLongPtr(nint receiver, nint selector, nint arg);
    /// <summary>
    /// An Objective-C BOOL comes back as a byte, and callers treat any nonzero value as true.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern byte SendBool(nint receiver, nint selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern byte SendBoolPtr(nint receiver, nint selector, nint arg);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern byte SendBoolPtrPtr(nint receiver, nint selector, nint a, nint b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern double SendDouble(nint receiver, nint selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern float SendFloatLong(nint receiver, nint selector, long arg);
    /// <summary>
    /// Returns the CGRect structure by value, for methods such as frame.
    /// </summary>
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern MacOverlayNative.CGRect SendRect(nint receiver, nint selector);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidPtr(nint receiver, nint selector, nint arg);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidPtrPtr(nint receiver, nint selector, nint a, nint b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidLong(nint receiver, nint selector, long arg);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] public static extern void SendVoidBool(nint receiver, nint selector, byte arg);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint SendPtrBool(nint receiver, nint selector, byte arg);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern nint SendPtrDouble(nint receiver, nint selector, double arg);

    /// <summary>
    /// Balances objects the caller owns: those from CreateArray and CreateDictionary, and
    /// alloc/init results.
    /// </summary>
    [DllImport(CoreFoundation)] public static extern void CFRelease(nint obj);
    /// <summary>
    /// count is the number of key/value pairs, so keys and values must each hold at least that many
    /// entries.
    /// </summary>
    [DllImport(CoreFoundation)]
    public static extern nint CFDictionaryCreate(nint allocator, nint[] keys, nint[] values, nint count,
        nint keyCallBacks, nint valueCallBacks);
    [DllImport(CoreFoundation)]
    private static extern nint CFArrayCreate(nint allocator, nint[] values, nint count, nint callBacks);

    /// <summary>
    /// sel_registerName returns the existing selector when one is already registered, so calling it
    /// on every send yields the same value.
    /// </summary>
    public static nint Sel(string name) => sel_registerName(name);

    /// <summary>A handle to the image at <paramref name="path"/>, or zero when it cannot be loaded.</summary>
    public static nint Dlopen(string path, int mode) => NativeLibrary.TryLoad(path, out nint handle) ? handle : 0;

    /// <summary>
    /// A zero handle returns zero without a lookup. Off macOS, RtldDefault is zero, so every global
    /// lookup there finds nothing.
    /// </summary>
    public static nint Dlsym(nint handle, string symbol) =>
        handle != 0 && NativeLibrary.TryGetExport(handle, symbol, out nint address) ? address : 0;

    /// <summary>
    /// For "AVFoundation" this loads
    /// /System/Library/Frameworks/AVFoundation.framework/AVFoundation. Once it is loaded, that
    /// framework's classes can be found with objc_getClass.
    /// </summary>
    public static bool TryLoadFramework(string name) =>
        Dlopen($"/System/Library/Frameworks/{name}.framework/{name}", 2) != 0;

    /// <summary>The object an exported constant (e.g. a CFStringRef key) points at; zero when absent.</summary>
    public static nint GlobalObject(string symbol)
    {
        nint address = Dlsym(RtldDefault, symbol);
        // The exported symbol is a variable holding an object pointer, so the pointer stored there
        // is read rather than the symbol's address returned.
        return address == 0 ? 0 : Marshal.ReadIntPtr(address);
    }

    public static nint ToNsString(string value)
    {
        // stringWithUTF8String: copies the bytes into the new NSString, so the temporary UTF-8
        // buffer can be freed as soon as the call returns.
        nint utf8 = Marshal.StringToCoTaskMemUTF8(value);
        try { return SendPtr(objc_getClass("NSString"), Sel("stringWithUTF8String:"), utf8); }
        finally { Marshal.FreeCoTaskMem(utf8); }
    }

    /// <summary>The text of an NSString; empty for nil.</summary>
    public static string ToManaged(nint nsString) =>
        nsString == 0 ? string.Empty : Marshal.PtrToStringUTF8(Send(nsString, Sel("UTF8String"))) ?? string.Empty;

    /// <summary>
    /// The NSString made for the path is an autoreleased temporary, like the NSURL returned.
    /// </summary>
    public static nint FileUrl(string path) => SendPtr(objc_getClass("NSURL"), Sel("fileURLWithPath:"), ToNsString(path));

    public static nint NumberFromInt(int value) => SendPtrInt(objc_getClass("NSNumber"), Sel("numberWithInt:"), value);

    /// <summary>
    /// The BOOL goes to numberWithBool: as a 0 or 1 byte.
    /// </summary>
    public static nint NumberFromBool(bool value) => SendPtrBool(objc_getClass("NSNumber"), Sel("numberWithBool:"), (byte)(value ? 1 : 0));

    public static nint NumberFromDouble(double value) => SendPtrDouble(objc_getClass("NSNumber"), Sel("numberWithDouble:"), value);

    /// <summary>
    /// kCFTypeArrayCallBacks makes the array retain each item. The array is owned by the caller and
    /// is released with CFRelease.
    /// </summary>
    public static nint CreateArray(nint[] items) =>
        CFArrayCreate(0, items, items.Length, Dlsym(RtldDefault, "kCFTypeArrayCallBacks"));

    /// <summary>
    /// The pair count comes from keys.Length, so values must be at least as long as keys.
    /// </summary>
    public static nint CreateDictionary(nint[] keys, nint[] values) =>
        CFDictionaryCreate(0, keys, values, keys.Length,
            Dlsym(RtldDefault, "kCFTypeDictionaryKeyCallBacks"), Dlsym(RtldDefault, "kCFTypeDictionaryValueCallBacks"));

    /// <summary>
    /// A global Objective-C block (never freed) that runs <paramref name="invoke"/>, an unmanaged
    /// function whose first argument is the block itself; zero where there is no blocks runtime.
    /// </summary>
    public static nint GlobalBlock(nint invoke)
    {
        // No _NSConcreteGlobalBlock symbol means there is no blocks runtime, so no block is built.
        nint isa = Dlsym(RtldDefault, "_NSConcreteGlobalBlock");
        if (isa == 0) return 0;
        // The block descriptor holds two 8-byte fields: a reserved zero, then the block's size in
        // bytes (32).
        nint descriptor = Marshal.AllocHGlobal(16);
        Marshal.WriteInt64(descriptor, 0, 0);
        Marshal.WriteInt64(descriptor, 8, 32);
        // The block uses the standard 32-byte layout: isa pointer, 4-byte flags, 4-byte reserved
        // field, invoke function pointer, descriptor pointer.
        nint block = Marshal.AllocHGlobal(32);
        Marshal.WriteIntPtr(block, 0, isa);
        Marshal.WriteInt32(block, 8, 1 << 28); // BLOCK_IS_GLOBAL
        Marshal.WriteInt32(block, 12, 0);
        Marshal.WriteIntPtr(block, 16, invoke);
        Marshal.WriteIntPtr(block, 24, descriptor);
        return block;
    }
}
