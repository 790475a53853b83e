using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Process lookups by executable path (never by command line, which any process can merely
/// mention) and plain POSIX signals.
/// </summary>
public static class MacProcesses
{
    public readonly record struct AppInstance(int Pid, string ExecutablePath);

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    private const int SIGTERM = 15;
    private const int EPERM = 1;

    /// <summary>Executable of a running process, or null when it is gone or unreadable.</summary>
    public static string? ExecutablePath(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.MainModule?.FileName;
        }
        catch (Exception) { return null; }
    }

    /// <summary>First process (lowest pid) whose executable lies inside <paramref name="folder"/>.</summary>
    public static int? FindUnder(string folder)
    {
        var root = Path.GetFullPath(folder).TrimEnd('/') + "/";
        return Scan().Where(p => p.ExecutablePath.StartsWith(root, StringComparison.Ordinal))
            .Select(p => (int?)p.Pid).OrderBy(p => p).FirstOrDefault();
    }

    /// <summary>Other running copies of this program (same executable, another pid).</summary>
    public static IReadOnlyList<AppInstance> OtherAppInstances()
    {
        var self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self)) return [];
        return Scan().Where(p => p.Pid != Environment.ProcessId
            && string.Equals(p.ExecutablePath, self, StringComparison.Ordinal)).ToList();
    }

    public static bool IsAlive(int pid) => kill(pid, 0) == 0 || Marshal.GetLastPInvokeError() == EPERM;

    /// <summary>Sends SIGTERM; true when the signal was delivered.</summary>
    public static bool Terminate(int pid) => kill(pid, SIGTERM) == 0;

    private static IEnumerable<AppInstance> Scan()
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                var path = ExecutablePath(process.Id);
                if (!string.IsNullOrEmpty(path)) yield return new AppInstance(process.Id, path);
            }
        }
    }
}
