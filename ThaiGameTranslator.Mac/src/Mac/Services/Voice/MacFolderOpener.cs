/*
 * Opens a path with /usr/bin/open and reports success only when the process exits with code 0.
 * Every non-blank call is counted, and in test mode the call is logged and reported as success
 * without starting a process. Failures, timeouts and exceptions are logged through the optional
 * callback and return false.
 */
using System.Diagnostics;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// เปิดโฟลเดอร์ใน Finder ผ่าน /usr/bin/open (`open folder` spawn Finder แล้ว return ทันที)
/// </summary>
public static class MacFolderOpener
{
    /// <summary>
    /// Incremented with Interlocked and read with Volatile, so the count stays consistent across
    /// threads; suppressed calls are counted too.
    /// </summary>
    private static int _requests;
    internal static int Requests => Volatile.Read(ref _requests);
    internal static bool SuppressForTest { get; set; }

    public static async Task<bool> OpenAsync(string path, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        Interlocked.Increment(ref _requests);

        if (SuppressForTest)
        {
            log?.Invoke($"[mac-voice] open \"{path}\" suppressed (self-test)");
            return true;
        }

        try
        {
            var psi = new ProcessStartInfo("/usr/bin/open")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            // ArgumentList passes the path as one argument, so a path containing spaces needs no
            // quoting.
            psi.ArgumentList.Add(path);

            using var proc = Process.Start(psi);
            if (proc is null)
                return false;

            // อ่าน stderr แบบไม่ block และกัน pipe ค้าง — /usr/bin/open ปกติจะออกด้วย 0
            var stderrTask = proc.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // If open runs past 10 seconds, the wait throws OperationCanceledException, which the
            // catch below logs before returning false.
            await proc.WaitForExitAsync(timeout.Token).ConfigureAwait(false);

            if (proc.ExitCode != 0)
            {
                // The stderr text is awaited only on a non-zero exit and is trimmed into the log
                // line.
                log?.Invoke($"[mac-voice] open \"{path}\" exit={proc.ExitCode} {(await stderrTask.ConfigureAwait(false)).Trim()}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"[mac-voice] open \"{path}\" failed: {ex.Message}");
            return false;
        }
    }
}
