using System.ComponentModel;
using System.Diagnostics;

namespace TgtHelper;

/// <summary>A refusal with one of the protocol's error codes.</summary>
internal sealed class HelperError(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

internal static class Tools
{
    /// <summary>Runs a Debian tool and returns its output; a failure throws <paramref name="errorCode"/>.</summary>
    public static string Run(string errorCode, string file, params IEnumerable<string> args)
    {
        var start = new ProcessStartInfo(file)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (string a in args) start.ArgumentList.Add(a);
        start.Environment["LC_ALL"] = "C.UTF-8";
        start.Environment["OMP_THREAD_LIMIT"] = "1";
        Process process;
        try { process = Process.Start(start)!; }
        catch (Win32Exception ex) { throw new HelperError(errorCode, $"{file} could not start: {ex.Message}"); }
        using (process)
        {
            process.StandardInput.Close();
            Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(20_000))
            {
                process.Kill(true);
                throw new HelperError(errorCode, $"{file} gave no result in 20 s");
            }
            if (process.ExitCode != 0) throw new HelperError(errorCode, $"{file}: {error.Result.Trim()}");
            return output.Result;
        }
    }
}
