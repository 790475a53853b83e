/*
 * Runs the whisper.cpp executable in language-detection mode on one WAV file and reads the
 * detected language code and its probability from the tool's console output. Both output streams
 * are drained while the process runs. A cancel kills the process tree. When no line matches, the
 * result is (null, 0).
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>Asks the local whisper.cpp which language a short recording is spoken in.</summary>
internal static partial class MacLanguageProbe
{
    /// <summary>
    /// Matches a line like "auto-detected language: th (p = 0.97)", which gives lang "th" and p
    /// "0.97"; the code must be two or three lowercase letters.
    /// </summary>
    [GeneratedRegex(@"auto-detected language: (?<lang>[a-z]{2,3}) \(p = (?<p>[0-9.]+)\)")]
    private static partial Regex Detected();

    /// <summary>The detected code and its probability; (null, 0) when whisper names none.</summary>
    public static async Task<(string? Lang, double Confidence)> DetectAsync(LocalAsrPaths whisper, string modelPath,
        string wavPath, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(whisper.Exe)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in new[] { "-m", modelPath, "-f", wavPath, "-l", "auto", "--detect-language" })
            psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("เรียกตัวถอดเสียงไม่ได้");
        // Both streams start reading before the wait, so neither pipe can fill up and stall the
        // child.
        var stdout = proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = proc.StandardError.ReadToEndAsync(ct);
        // The wait ignores ct, so the kill ends it; the check below then throws the cancellation.
        using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch (InvalidOperationException) { } }))
            await proc.WaitForExitAsync(CancellationToken.None);
        ct.ThrowIfCancellationRequested();
        // Stderr comes first, so a match there wins over one in stdout.
        var match = Detected().Match(await stderr + "\n" + await stdout);
        return match.Success
            ? (match.Groups["lang"].Value, double.Parse(match.Groups["p"].Value, CultureInfo.InvariantCulture))
            : (null, 0);
    }
}
