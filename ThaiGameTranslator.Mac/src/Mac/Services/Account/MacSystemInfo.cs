/*
 * Looks up the Mac's user-visible computer name and opens a file or URL, each by starting a
 * short-lived macOS tool with redirected output. The name is cached for the process, and opening
 * returns a bool and logs failures instead of throwing.
 */
using System.Diagnostics;

namespace ThaiGameTranslator.Mac.Services.Account;

public static class MacSystemInfo
{
    private static string? _computerName;

    public static string ComputerName
    {
        get
        {
            // The first result is cached, including a fallback value, so later calls skip scutil.
            if (_computerName is not null) return _computerName;
            var value = string.Empty;
            try
            {
                var psi = new ProcessStartInfo("/usr/sbin/scutil", "--get ComputerName")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var process = Process.Start(psi);
                if (process is not null)
                {
                    // Output is read before waiting so a full pipe cannot stall the child, and the
                    // wait itself is capped at 2 s.
                    value = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit(2000);
                }
            }
            catch { /* falls back to machine name */ }
            if (string.IsNullOrWhiteSpace(value))
                value = Environment.MachineName;
            // The name is capped at 120 characters, so a 150-character name keeps its first 120.
            _computerName = value.Length <= 120 ? value : value[..120];
            return _computerName;
        }
    }

    public static async Task<bool> OpenAsync(string target, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo("/usr/bin/open")
                {
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            // ArgumentList passes the target as one argument, so spaces in it need no quoting.
            process.StartInfo.ArgumentList.Add(target);
            process.Start();
            // Reading stderr starts before the wait so the child cannot block on a full pipe.
            var err = process.StandardError.ReadToEndAsync();
            // A run longer than 10 s throws TimeoutException, which the catch below turns into
            // false.
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            if (process.ExitCode != 0)
            {
                log?.Invoke($"[mac-account] open failed exit={process.ExitCode} err={(await err).Trim()}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("[mac-account] open failed: " + ex.Message);
            return false;
        }
    }
}
