using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Win32 P/Invoke สำหรับ bring known target window (game / browser) ขึ้นหน้า
/// และคืน MainWindow ลับหลังการจับภาพ โดยไม่ขโมย focus
///
/// คำสั่งที่ใช้ (ทุกตัว wrap ใน try/catch เพราะ user32 ขึ้น null
/// handle / restricted access ได้บ่อยในกรณีเกมเต็มจอ exclusive):
///   - SetForegroundWindow(hwnd): สั่งขึ้นหน้า; อาจถูก Windows lock-down
///     (focus stealing prevention) ถ้า app อื่นเป็น foreground
///   - BringWindowToTop(hwnd): order Z-order บังคับบนสุด (ใช้คู่ SetForegroundWindow)
///   - ShowWindow(hwnd, SW_RESTORE): restore minimized window (ห้ามใช้ SW_SHOW
///     เพราะทำให้ minimized state งง)
///   - ShowWindow(hwnd, SW_SHOWNOACTIVATE): คืน MainWindow โดย ไม่ยึด focus
///   - GetWindowRect(hwnd, out RECT): logical bounds รวม minimize / multi-monitor
///   - GetForegroundWindow(): ใครเป็น foreground ตอนนี้
///   - GetAncestor(hwnd, GA_PARENT | GA_ROOT | GA_ROOTOWNER): browser family
///     windows บาง process เป็น child/owned window ของ top-level—ใช้ strict
///     validation
///   - IsIconic(hwnd): เกม browser minimized หรือไม่
///   - IsWindowVisible(hwnd): เกม target หายไปหรือไม่ (alt-tab while session)
///
/// Helpers:
///   - GetBounds(hwnd): wrapper ของ GetWindowRect ที่คืน nullable bounds object
///   - IsMinimized(hwnd): wraps IsIconic เพื่อให้ caller อ่าน explicit ไม่ต้อง resolve int/bool
///   - IsVisible(hwnd): wraps IsWindowVisible เช่นกัน
///   - IsSameBrowserFamily(hwnd1, hwnd2): ทั้งคู่เป็น process ของ Chromium browser
///     ที่รู้จัก
///
/// **ห้าม focus-stealing**: MainWindow restore
/// ใช้ SW_SHOWNOACTIVATE เสมอ. ห้าม SetForegroundWindow / BringWindowToTop /
/// SetActiveWindow / WinActivateBottom กับ MainWindow ทุกกรณี — ผู้ใช้ต้องได้
/// กลับเดสก์ทอปเดิม
/// </summary>
public static class Win32Foreground
{
    // ShowWindow constants
    private const int SW_RESTORE = 9;
    private const int SW_SHOWNOACTIVATE = 4;

    // GetAncestor flags
    private const uint GA_PARENT = 1;
    private const uint GA_ROOT = 2;
    private const uint GA_ROOTOWNER = 3;

    /// <summary>bounds record</summary>
    public sealed record Bounds(int X, int Y, int Width, int Height)
    {
        public bool IsValid => Width > 0 && Height > 0;
    }

    /// <summary>
    /// คืน bounds ของ window handle ถ้า GetWindowRect สำเร็จ. null ถ้า invalid
    /// หรือ caller ไม่มีสิทธิ์ (e.g. HWND จาก process หลุด protected)
    /// </summary>
    public static Bounds? GetBounds(IntPtr hwnd)
    {
        // A zero handle returns null without calling user32.
        if (hwnd == IntPtr.Zero) return null;
        try
        {
            if (!GetWindowRect(hwnd, out RECT r)) return null;
            // Width and height come from right minus left and bottom minus top. Check IsValid
            // before use, because a zero or negative size is possible.
            return new Bounds(r.left, r.top, r.right - r.left, r.bottom - r.top);
        }
        catch { return null; }
    }

    /// <summary>
    /// พยายาม bring window ขึ้นหน้า. คืน true เมื่อ SetForegroundWindow สำเร็จ
    ///
    /// callback `log` optional เพื่อให้ caller เห็นผลของการ restore / bring to
    /// foreground และ exception ที่เกิดขึ้น
    /// </summary>
    public static bool TryBringToForeground(IntPtr hwnd, Action<string>? log = null)
    {
        if (hwnd == IntPtr.Zero) return false;
        bool ok = false;
        try
        {
            // SW_RESTORE ก่อน (ถ้า minimized → restore) — ห้ามใช้ SW_SHOW
            if (IsIconic(hwnd))
            {
                log?.Invoke($"TargetWindow: restoring minimized window hwnd=0x{hwnd.ToInt64():X}");
                ShowWindow(hwnd, SW_RESTORE);
            }
            // The BringWindowToTop result is ignored. Only SetForegroundWindow decides the return
            // value.
            BringWindowToTop(hwnd);
            ok = SetForegroundWindow(hwnd);
            log?.Invoke($"TargetWindow: bring to foreground hwnd=0x{hwnd.ToInt64():X} ok={ok}");
        }
        catch (Exception ex)
        {
            log?.Invoke($"TargetWindow: bring to foreground threw {ex.GetType().Name}: {ex.Message}");
        }
        return ok;
    }

    /// <summary>
    /// คืน MainWindow เข้า SW_SHOWNOACTIVATE — back visible แต่ไม่ยึด focus
    /// หลัง capture เพื่อให้ผู้ใช้กลับ desktop เดิม. คืน false ถ้า ShowWindow fails
    /// (e.g. window ถูกปิดไปแล้ว)
    ///
    /// caller MUST ใช้ helper นี้แทน SetForegroundWindow(mainHwnd) / BringWindowToTop
    /// / SetActiveWindow / WindowState = Normal / ShowInTaskbar toggling ที่ force focus
    /// </summary>
    public static bool RestoreNoActivate(IntPtr hwnd, Action<string>? log = null)
    {
        if (hwnd == IntPtr.Zero) return false;
        try
        {
            // ShowWindow reports whether the window was previously visible, not whether the call
            // succeeded. So ok=false can mean it was hidden before.
            bool ok = ShowWindow(hwnd, SW_SHOWNOACTIVATE);
            log?.Invoke($"MainWindow: ShowWindow SW_SHOWNOACTIVATE hwnd=0x{hwnd.ToInt64():X} ok={ok}");
            return ok;
        }
        catch (Exception ex)
        {
            log?.Invoke($"MainWindow: ShowWindow no-activate threw {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>คืน true ถ้า window visible (จับ alt-tab / hidden state)</summary>
    public static bool IsVisible(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return false;
        try { return IsWindowVisible(hwnd); }
        catch { return false; }
    }

    /// <summary>คืน true ถ้า window minimized (IsIconic)</summary>
    public static bool IsMinimized(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return false;
        try { return IsIconic(hwnd); }
        catch { return false; }
    }

    /// <summary>
    /// คืน true ถ้า HWND ทั้งสองเป็นของ process id เดียวกัน
    /// (browser-based: Edge/Chrome แต่ละ tab/child window ใช้ HWND ต่างกันแต่
    ///  active tab's child window จะ belong to same PID)
    /// </summary>
    public static bool BelongToSameProcess(IntPtr a, IntPtr b)
    {
        if (a == IntPtr.Zero || b == IntPtr.Zero) return false;
        // Identical handles match without a process lookup.
        if (a == b) return true;
        try
        {
            GetWindowThreadProcessId(a, out int pidA);
            GetWindowThreadProcessId(b, out int pidB);
            // A PID of 0 means the lookup failed, so two failed lookups must not count as the same
            // process.
            return pidA != 0 && pidA == pidB;
        }
        catch { return false; }
    }

    /// <summary>
    /// **Strict child/owner validation**. Accepts if any:
    ///   1. foreground == target (exact HWND)
    ///   2. GetAncestor(foreground, GA_ROOT) == target
    ///   3. GetAncestor(foreground, GA_ROOTOWNER) == target  (popup owner case)
    ///   4. target is in the parent chain of foreground within 16 levels
    /// </summary>
    public static bool IsChildOrOwnedByTarget(IntPtr foreground, IntPtr target)
    {
        if (foreground == IntPtr.Zero || target == IntPtr.Zero) return false;
        if (foreground == target) return true;

        try
        {
            var fgRoot = GetAncestor(foreground, GA_ROOT);
            // The root is checked first. It covers child controls whose top-level window is the
            // target.
            if (fgRoot == target) return true;

            // The root owner covers popups and dialogs owned by the target that are not its
            // children.
            var fgRootOwner = GetAncestor(foreground, GA_ROOTOWNER);
            if (fgRootOwner == target) return true;

            // descendant chain
            IntPtr cursor = GetParent(foreground);
            int depth = 0;
            // The walk is capped at 16 levels so that a parent cycle or an unusually deep chain
            // cannot loop forever.
            while (cursor != IntPtr.Zero && depth < 16)
            {
                if (cursor == target) return true;
                cursor = GetParent(cursor);
                depth++;
            }
        }
        catch { /* user32 failure → conservative */ }

        return false;
    }

    /// <summary>
    /// คืน lowercased executable name ของ process owning <paramref name="hwnd"/>
    /// (เช่น "brave.exe", "chrome.exe", "msedge.exe") เพื่อใช้ใน log + family
    /// comparison. คืน string.Empty ถ้า hwnd invalid หรือ process หายไประหว่างทาง
    /// </summary>
    public static string GetProcessNameForHwnd(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return string.Empty;
        try
        {
            GetWindowThreadProcessId(hwnd, out int pid);
            if (pid <= 0) return string.Empty;
            using var proc = Process.GetProcessById(pid);
            string? name = proc.ProcessName;
            // The ".exe" suffix is added so results match the names in ChromiumBrowserExecutables.
            return string.IsNullOrEmpty(name) ? string.Empty : (name + ".exe").ToLowerInvariant();
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// **Browser-family** check: ทั้งคู่อยู่ Chromium
    /// browser family (Chrome, Edge, Brave, Chromium, Opera, Vivaldi) — child/popup
    /// windows บาง process เป็น separate top-level under the same
    /// browser architecture, IsChildOrOwnedByTarget จะ refuse cross-tab.
    /// สอง HWND ทั้งคู่ belong to browser family → treat as same session.
    /// </summary>
    public static bool IsSameBrowserFamily(IntPtr foreground, IntPtr target)
    {
        if (foreground == IntPtr.Zero || target == IntPtr.Zero) return false;

        // Foreground process must be a known browser executable (not just any app).
        string fgExe = GetProcessNameForHwnd(foreground);
        if (string.IsNullOrEmpty(fgExe)) return false;
        // Foreground and target only need to be Chromium browsers of any kind. For example, Edge
        // in front with a Chrome target still returns true.
        if (!ChromiumBrowserExecutables.Contains(fgExe)) return false;

        string tgExe = GetProcessNameForHwnd(target);
        if (string.IsNullOrEmpty(tgExe)) return false;
        return ChromiumBrowserExecutables.Contains(tgExe);
    }

    /// <summary>browser-family executables (Edge/Chrome/Brave/Chromium/Opera/Vivaldi)</summary>
    private static readonly HashSet<string> ChromiumBrowserExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "brave.exe", "chrome.exe", "msedge.exe", "chromium.exe", "opera.exe", "vivaldi.exe",
    };

    // P/Invoke
    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool BringWindowToTop(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

    [DllImport("user32.dll", SetLastError = false)]
    private static extern IntPtr GetParent(IntPtr hwnd);

    /// <summary>wrapper สำหรับ surrounding consistency</summary>
    public static IntPtr GetForeground()
    {
        try { return GetForegroundWindow(); }
        catch { return IntPtr.Zero; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
