using System.Diagnostics;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>An app.asar that cannot be read; <see cref="Code"/> names the reason (e.g. "too_small").</summary>
public sealed class AsarReadException(string code, string message, string? asarPath = null, Exception? inner = null)
    : Exception(message, inner)
{
    public string Code { get; } = code;
    public string? AsarPath { get; } = asarPath;
}

/// <summary>Paths inside an app.asar, as the scanners compare them.</summary>
public static class AsarPathNormalizer
{
    /// <summary>"\\data\\scenario\\a.ks/" → "data/scenario/a.ks".</summary>
    public static string Normalize(string? path)
        => string.IsNullOrEmpty(path) ? string.Empty : path.Replace('\\', '/').Trim('/');

    /// <summary>A TyranoScript scenario: a .ks file under a "scenario" folder.</summary>
    public static bool IsTyranoScenarioKs(string? path)
    {
        var p = Normalize(path);
        // The leading "/" lets a top-level folder match as well: "scenario/a.ks" becomes
        // "/scenario/a.ks". A folder whose name merely ends in "scenario", such as
        // "myscenario/a.ks", does not match.
        return p.EndsWith(".ks", StringComparison.OrdinalIgnoreCase)
            && ("/" + p).Contains("/scenario/", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Fallback for archives the in-process reader refuses: lists, extracts and packs app.asar with
/// the Electron asar command-line tool (<c>asar</c>, from npm's @electron/asar) when it is installed.
/// </summary>
public sealed class AsarReaderFallback(Action<string>? logger = null)
{
    /// <summary>
    /// Entries from the command-line listing carry size 0 and offset 0, because the listing gives
    /// paths only.
    /// </summary>
    public sealed record ListResult(bool Success, IReadOnlyList<AsarFileEntry> Files, string? ErrorCode = null, string? ErrorMessage = null);
    public sealed record ExtractResult(bool Success, string? ExtractDir, int FileCount, string? ErrorCode = null, string? ErrorMessage = null);
    public sealed record PackResult(bool Success, string? OutputPath, string? ErrorCode = null, string? ErrorMessage = null);

    public bool IsAvailable() => FindTool() is not null;

    public ListResult TryListFiles(string asarPath)
    {
        var (ok, output, error) = Run("list", asarPath);
        if (!ok) return new ListResult(false, [], "cli_failed", error);
        // Trim drops a trailing '\r' from CRLF output, and Normalize drops leading slashes, so
        // these paths compare equal to the in-process reader's paths.
        var files = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => AsarPathNormalizer.Normalize(l.Trim()))
            .Where(p => p.Length > 0)
            .Select(p => new AsarFileEntry(p, 0, 0))
            .ToList();
        return new ListResult(true, files);
    }

    /// <summary>Extracts into a new folder under <paramref name="workspaceDir"/>/.thaigamepatch/temp.</summary>
    public ExtractResult ExtractToTemp(string asarPath, string workspaceDir)
    {
        // Each call gets a fresh GUID folder, so concurrent extractions never share a directory.
        var dir = Path.Combine(workspaceDir, ".thaigamepatch", "temp", "extract-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var (ok, _, error) = Run("extract", asarPath, dir);
        if (!ok)
        {
            Cleanup(dir);
            return new ExtractResult(false, null, 0, "cli_failed", error);
        }
        return new ExtractResult(true, dir, Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count());
    }

    public PackResult PackToFile(string sourceDir, string outputPath)
    {
        // GetFullPath runs first so that a bare file name still yields its directory rather than
        // an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        var (ok, _, error) = Run("pack", sourceDir, outputPath);
        // A zero exit code is not enough on its own; the output archive must also exist.
        return ok && File.Exists(outputPath)
            ? new PackResult(true, outputPath)
            : new PackResult(false, null, "cli_failed", error);
    }

    public void Cleanup(string? extractDir)
    {
        if (string.IsNullOrEmpty(extractDir) || !Directory.Exists(extractDir)) return;
        // Delete failures are only logged, so calling this from a finally block never replaces the
        // original result or exception.
        try { Directory.Delete(extractDir, recursive: true); }
        catch (Exception ex) { logger?.Invoke($"[asar-cli] cleanup_failed dir={extractDir} err={ex.Message}"); }
    }

    /// <summary>
    /// The first PATH directory holding "asar" or "asar.cmd" wins. Within one directory the name
    /// without an extension is tried first.
    /// </summary>
    private static string? FindTool()
        => (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(d => new[] { Path.Combine(d, "asar"), Path.Combine(d, "asar.cmd") })
            .FirstOrDefault(File.Exists);

    private (bool Ok, string Output, string Error) Run(params string[] args)
    {
        var tool = FindTool();
        if (tool is null) return (false, string.Empty, "asar command-line tool not found");
        var psi = new ProcessStartInfo(tool)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        logger?.Invoke($"[asar-cli] run {string.Join(' ', args)}");
        using var proc = Process.Start(psi);
        if (proc is null) return (false, string.Empty, "asar could not be started");
        // Stderr is drained asynchronously while stdout is read, so a child that fills the stderr
        // pipe cannot block both processes.
        var error = proc.StandardError.ReadToEndAsync();
        var output = proc.StandardOutput.ReadToEnd();
        // ExitCode is only valid once the process has exited.
        proc.WaitForExit();
        return (proc.ExitCode == 0, output, error.Result);
    }
}
