/*
 * Describes the browser behind a window handle. It reads the owning process id through user32 and
 * looks up that process. It classifies the browser from the executable path, or from the process
 * name when the path can't be read. It then builds a BrowserTargetInfo with the window title,
 * extension support, extensions page URL and display name. Failures are reported through the
 * optional log callback and end in null or empty fields rather than exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

public static class BrowserTargetDetector
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetWindowText(IntPtr hWnd, [Out] char[] lpString, int nMaxCount);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowTextLength(IntPtr hWnd);

    /// <summary>
    /// The directory and extension are stripped before matching, so a full path ending in
    /// msedge.exe and a bare process name msedge both give Edge. If GetFileName throws, the trimmed
    /// input is used as it is.
    /// </summary>
    public static BrowserKind FromProcessName(string? exeFileName)
    {
        if (string.IsNullOrWhiteSpace(exeFileName))
            return BrowserKind.Unknown;
        var name = exeFileName.Trim();
        try
        {
            name = Path.GetFileName(name);
        }
        catch
        {
        }
        var lower = Path.GetFileNameWithoutExtension(name)?.ToLowerInvariant() ?? string.Empty;
        return lower switch
        {
            "chrome" => BrowserKind.Chrome,
            "brave" or "brave-browser" => BrowserKind.Brave,
            "msedge" => BrowserKind.Edge,
            "firefox" => BrowserKind.Firefox,
            "opera" or "opera_gx" or "launcher" => BrowserKind.Opera,
            _ => BrowserKind.Unknown,
        };
    }

    /// <summary>
    /// Returns null for Unknown, and FromHwnd stores that null directly as ExtensionsPageUrl.
    /// </summary>
    public static string? GetExtensionsPageUrl(BrowserKind kind) => kind switch
    {
        BrowserKind.Chrome => "chrome://extensions/",
        BrowserKind.Brave => "brave://extensions/",
        BrowserKind.Edge => "edge://extensions/",
        BrowserKind.Firefox => "about:addons",
        BrowserKind.Opera => "opera://extensions",
        _ => null,
    };

    public static string DisplayName(BrowserKind kind) => kind switch
    {
        BrowserKind.Chrome => "Google Chrome",
        BrowserKind.Brave => "Brave",
        BrowserKind.Edge => "Microsoft Edge",
        BrowserKind.Firefox => "Mozilla Firefox",
        BrowserKind.Opera => "Opera",
        _ => "Browser",
    };

    /// <summary>
    /// Firefox and Opera get a URL and a name but count as unsupported here.
    /// </summary>
    public static bool IsSupportedForExtension(BrowserKind kind) => kind is
        BrowserKind.Chrome
        or BrowserKind.Brave
        or BrowserKind.Edge;

    public static BrowserTargetInfo? FromHwnd(IntPtr hwnd, Action<string>? log = null)
    {
        // A zero handle returns null before any Win32 call is made.
        if (hwnd == IntPtr.Zero)
            return null;
        try
        {
            int pid;
            try
            {
                // The return value is discarded; only the process id written to the out parameter
                // is used, and the check below treats a value of zero or less as a failed lookup.
                _ = GetWindowThreadProcessId(hwnd, out pid);
            }
            catch (Exception ex)
            {
                log?.Invoke($"BrowserTargetDetector: GetWindowThreadProcessId threw {ex.GetType().Name}: {ex.Message}");
                return null;
            }
            if (pid <= 0)
                return null;
            var exePath = string.Empty;
            var processName = string.Empty;
            // A failed process lookup is logged but not fatal. Both names stay empty, so the kind
            // falls through to Unknown.
            try
            {
                using var p = Process.GetProcessById(pid);
                processName = p.ProcessName ?? string.Empty;
                try
                {
                    // Reading MainModule can throw for some processes, for example when access is
                    // denied. The path then stays empty, and classification below uses
                    // ProcessName, which has no extension.
                    exePath = p.MainModule?.FileName ?? string.Empty;
                }
                catch
                {
                    exePath = string.Empty;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"BrowserTargetDetector: process lookup failed pid={pid} {ex.GetType().Name}: {ex.Message}");
            }

            var kind = !string.IsNullOrEmpty(exePath)
                ? FromProcessName(exePath)
                : FromProcessName(processName);
            var title = SafeWindowTitle(hwnd);
            // The log adds .exe to the process name for readability only; the stored ProcessName
            // has no extension.
            log?.Invoke(
                $"BrowserTargetDetector: hwnd=0x{hwnd.ToInt64():X} pid={pid} " +
                $"process={processName}.exe browser={kind} supported={IsSupportedForExtension(kind)}");
            return new BrowserTargetInfo
            {
                Kind = kind,
                ProcessName = processName,
                ExePath = exePath,
                WindowTitle = title,
                Hwnd = hwnd,
                IsSupportedForExtension = IsSupportedForExtension(kind),
                ExtensionsPageUrl = GetExtensionsPageUrl(kind),
                DisplayName = DisplayName(kind),
            };
        }
        catch (Exception ex)
        {
            log?.Invoke($"BrowserTargetDetector: FromHwnd unexpected throw {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Asks for the title length first and sizes the buffer one char larger for the terminating
    /// null. It keeps only the number of chars actually copied, because the title can change
    /// between the two calls. Any failure or empty title gives an empty string.
    /// </summary>
    private static string SafeWindowTitle(IntPtr hwnd)
    {
        try
        {
            int len = GetWindowTextLength(hwnd);
            if (len <= 0)
                return string.Empty;
            var buf = new char[len + 1];
            int copied = GetWindowText(hwnd, buf, buf.Length);
            return copied > 0 ? new string(buf, 0, copied) : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
