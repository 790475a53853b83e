using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Mac.Services.Shell;

/// <summary>
/// Detects macOS "Secure Input" — the state in which EVERY app on the system
/// is denied synthetic key events and event taps (macOS security kept intact,
/// never disabled). Terminal's Secure Keyboard Entry, password fields and some
/// password managers turn it on; the foreground app then swallows the whole
/// Control+Shift / Control+M chord stream and no CyvoVik feature may fire.
///
/// This is read-only public API with no permission attached — nothing here
/// triggers a permission prompt.
/// </summary>
public static class SecureInputMonitor
{
    // Public Carbon API: true while any process holds Secure Input.
    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool IsSecureEventInputEnabled();

    // "kCGSSessionSecureInputPID" = <pid> — the holding process. Any failure
    // reads as "holder unknown", never as a crash.
    private static readonly Regex PidPattern = new(
        "\"kCGSSessionSecureInputPID\"\\s*=\\s*(\\d+)", RegexOptions.Compiled);

    public static bool IsOn()
    {
        try
        {
            // The OS check short-circuits so the Carbon import is never loaded off macOS. A load
            // or call failure reads as "off".
            return OperatingSystem.IsMacOS() && IsSecureEventInputEnabled();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The app holding Secure Input, or null when unknown/none.</summary>
    public static string? HolderName()
    {
        try
        {
            // -d 1 limits output to the root entry, and -w 0 stops ioreg cutting long lines so the
            // PID property stays matchable. No match or a PID of zero or below means "unknown".
            var pidMatch = PidPattern.Match(Run("/usr/sbin/ioreg", "-l", "-w", "0", "-d", "1"));
            if (!pidMatch.Success ||
                !int.TryParse(pidMatch.Groups[1].Value, out var pid) || pid <= 0)
                return null;
            // ps prints the executable PATH (comm=); app names live in the
            // .app/ component when there is one (bundle-relative, so a
            // /Applications relocation cannot silently break naming).
            var comm = Run("/bin/ps", "-p", pid.ToString(), "-o", "comm=").Trim();
            // If ps prints nothing, for example because the holder has already exited, the raw PID
            // is still reported.
            if (string.IsNullOrEmpty(comm)) return $"pid {pid}";
            var dotApp = comm.IndexOf(".app/", StringComparison.Ordinal);
            // "/Applications/Terminal.app/Contents/MacOS/Terminal" gives "Terminal", and a path
            // with no ".app/" gives its last component.
            return dotApp > 0
                ? Path.GetFileName(comm[..dotApp])
                : Path.GetFileName(comm);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The user-facing explanation shown when global hotkeys are blocked by
    /// Secure Input.
    /// </summary>
    public static string Message(string? holder)
        => (holder is null ? "แอปอื่น" : $"“{holder}”")
         + " เปิด Secure Input อยู่ (เช่น ช่องรหัสผ่าน, Terminal ▸ Secure Keyboard Entry"
         + " หรือโปรแกรมจัดการรหัสผ่าน) macOS จึงไม่ส่งปุ่มให้คีย์ลัดทั่วระบบของ"
         + " CyvoVik — คีย์ลัดจะกลับมาทำงานเองเมื่อแอปนั้นปิด Secure Input"
         + " (ออกจากช่องรหัสผ่าน หรือปิด Secure Keyboard Entry)";

    private static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi);
        // Process.Start can return null. The empty string makes the PID match fail, so the holder
        // becomes null.
        if (proc is null) return string.Empty;
        // Stdout is read to the end before waiting. The result of the 3-second wait is ignored.
        var output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit(3000);
        return output;
    }
}
