/*
 * Starts a macOS process activity through the Objective-C runtime and keeps its token until
 * disposal. Begin returns null off macOS, when the runtime returns no object, or when a call
 * throws. It retains the token so it outlives the autorelease pool. Dispose ends the activity and
 * releases the token at most once.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace ThaiGameTranslator.Mac.Services.Shell;

/// <summary>
/// A held <c>NSProcessInfo</c> activity (<c>beginActivityWithOptions:reason:</c>).
/// The token is retained until <see cref="Dispose"/>, which ends the activity.
/// </summary>
public sealed class MacProcessActivity : IDisposable
{
    /// <summary>IdleSystemSleepDisabled (1 &lt;&lt; 20).</summary>
    public const ulong IdleSystemSleepDisabled = 1UL << 20;

    /// <summary>UserInitiated (0x00FFFFFF).</summary>
    public const ulong UserInitiated = 0x00FFFFFF;

    /// <summary>UserInitiatedAllowingIdleSystemSleep = UserInitiated &amp; ~IdleSystemSleepDisabled.</summary>
    public const ulong UserInitiatedAllowingIdleSystemSleep =
        UserInitiated & ~IdleSystemSleepDisabled;

    /// <summary>LatencyCritical (0xFF &lt;&lt; 32).</summary>
    public const ulong LatencyCritical = 0xFFUL << 32;

    /// <summary>
    /// Nonzero while the activity is held; Dispose swaps it to zero, which makes IsActive false.
    /// </summary>
    private nint _token;

    /// <summary>
    /// Binds objc_msgSend to the argument shape of beginActivityWithOptions:reason:, which is
    /// receiver, selector, options word and NSString pointer, returning the token pointer.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendULongPtr(nint receiver, nint selector, ulong options, nint reason);

    private MacProcessActivity(nint token, ulong options, string reason)
    {
        _token = token;
        Options = options;
        Reason = reason;
    }

    public ulong Options { get; }

    public string Reason { get; }

    public bool IsActive => _token != IntPtr.Zero;

    /// <summary>Begins an activity; null off macOS or when AppKit refuses.</summary>
    public static MacProcessActivity? Begin(ulong options, string reason, Action<string>? log = null)
    {
        if (!OperatingSystem.IsMacOS()) return null;

        // Drains autoreleased objects made below, such as the reason NSString; the finally block
        // pops it on every return path.
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var processInfo = MacObjc.Send(MacObjc.objc_getClass("NSProcessInfo"), MacObjc.Sel("processInfo"));
            if (processInfo == IntPtr.Zero) return null;

            var token = SendULongPtr(processInfo, MacObjc.Sel("beginActivityWithOptions:reason:"),
                options, MacObjc.ToNsString(reason));
            // A zero token means nothing was retained, so there is nothing to end later.
            if (token == IntPtr.Zero) return null;

            // Keep the token alive past the autorelease pool until Dispose.
            MacObjc.Send(token, MacObjc.Sel("retain"));
            return new MacProcessActivity(token, options, reason);
        }
        catch (Exception ex)
        {
            // A failure is logged and read as "no activity", the same as a refusal.
            log?.Invoke($"[mac-shell] app-nap: beginActivity failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    public void Dispose()
    {
        // The atomic swap lets only the first of several or concurrent Dispose calls reach
        // endActivity and release.
        var token = Interlocked.Exchange(ref _token, IntPtr.Zero);
        if (token == IntPtr.Zero) return;

        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var processInfo = MacObjc.Send(MacObjc.objc_getClass("NSProcessInfo"), MacObjc.Sel("processInfo"));
            if (processInfo != IntPtr.Zero)
                MacObjc.SendVoidPtr(processInfo, MacObjc.Sel("endActivity:"), token);
            // Balances the retain in Begin and runs even when processInfo was unavailable.
            MacObjc.Send(token, MacObjc.Sel("release"));
        }
        catch
        {
            // Ending an activity is best effort.
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }
}
