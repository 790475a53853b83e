/*
 * Finds the ffmpeg and ffprobe executables, reads clip metadata by running ffprobe and parsing its
 * JSON, and runs ffmpeg while turning its stderr lines into progress from 0 to 1. Both tools run
 * through RunAsync. It collects all of stdout, keeps only the last 4000 or so characters of stderr
 * for error messages, and kills the process tree on cancellation. Call Locate first, then pass the
 * returned paths to the other methods.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>Finds ffmpeg/ffprobe on this machine, probes a clip, and runs ffmpeg with progress.</summary>
public static class FfmpegTool
{
    public const string MissingMessage =
        "ไม่พบ ffmpeg ในเครื่อง — ติดตั้งด้วย brew install ffmpeg แล้วเปิดโหมดนี้ใหม่";

    public const string LibassInstallHintThai =
        "ffmpeg ในเครื่องไม่มีตัวฝังซับ (libass) — ติดตั้งใหม่ด้วย brew install ffmpeg หรือเลือกส่งออกแบบไฟล์ซับแยก";

    /// <summary>ffmpeg and ffprobe from PATH or Homebrew's folders; null when either is missing.</summary>
    public static FfmpegPaths? Locate()
    {
        // PATH folders are searched first, then the Homebrew and system folders. Only a folder
        // that holds both tools is accepted, so ffmpeg and ffprobe always come from the same
        // place.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat(["/opt/homebrew/bin", "/usr/local/bin", "/usr/bin"]);
        foreach (var dir in dirs)
        {
            string ffmpeg = Path.Combine(dir, "ffmpeg"), ffprobe = Path.Combine(dir, "ffprobe");
            if (File.Exists(ffmpeg) && File.Exists(ffprobe)) return new FfmpegPaths(ffmpeg, ffprobe);
        }
        return null;
    }

    /// <summary>Size, frame rate, durations and audio presence of a clip, from ffprobe's JSON.</summary>
    public static async Task<VideoSourceInfo> ProbeAsync(FfmpegPaths tools, string path, CancellationToken ct)
    {
        var (exit, output, error) = await RunAsync(tools.Ffprobe, FfmpegArgsBuilder.ProbeArgs(path), null, ct).ConfigureAwait(false);
        if (exit != 0) throw new InvalidOperationException($"ffprobe อ่านไฟล์ไม่ได้ (exit {exit})\n{error}");
        using var doc = JsonDocument.Parse(output);
        int width = 0, height = 0;
        double fps = 0, videoDuration = 0;
        bool hasAudio = false;
        if (doc.RootElement.TryGetProperty("streams", out var streams))
            foreach (var s in streams.EnumerateArray())
            {
                var type = Str(s, "codec_type");
                if (type == "audio") hasAudio = true;
                // Width, height, fps and duration come from the first video stream; width > 0
                // marks it as taken. The loop still visits every stream so that any audio stream
                // sets hasAudio.
                if (type != "video" || width > 0) continue;
                width = s.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
                height = s.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
                // avg_frame_rate is used when positive. A value like "0/0" rates as 0, so
                // r_frame_rate is used instead.
                fps = Rate(Str(s, "avg_frame_rate")) is > 0 and var avg ? avg : Rate(Str(s, "r_frame_rate"));
                videoDuration = Num(Str(s, "duration"));
            }
        // The container's duration is preferred. The video stream's duration is the fallback when
        // the format lacks one or reports 0.
        var duration = doc.RootElement.TryGetProperty("format", out var format) ? Num(Str(format, "duration")) : 0;
        return new VideoSourceInfo(width, height, fps, duration > 0 ? duration : videoDuration, hasAudio)
        {
            VideoDurationSec = videoDuration,
        };
    }

    /// <summary>
    /// Runs ffmpeg, reporting progress 0..1 against <paramref name="totalSec"/> (0 = no progress).
    /// Throws <see cref="InvalidOperationException"/> on a failed run; a cancel kills ffmpeg.
    /// </summary>
    public static async Task RunWithProgressAsync(FfmpegPaths tools, IReadOnlyList<string> args, double totalSec,
        IProgress<double>? progress, CancellationToken ct)
    {
        void OnLine(string line)
        {
            // Progress is reported only when totalSec is positive and the line parses to seconds.
            // It is clamped, so 125 s against a total of 100 reports 1.
            if (totalSec > 0 && FfmpegArgsBuilder.ParseProgressSeconds(line) is { } sec)
                progress?.Report(Math.Clamp(sec / totalSec, 0, 1));
        }
        var (exit, _, error) = await RunAsync(tools.Ffmpeg, args, OnLine, ct).ConfigureAwait(false);
        if (exit != 0) throw new InvalidOperationException($"ffmpeg ทำงานไม่สำเร็จ (exit {exit})\n{error}");
        // A final 1 is reported after a successful run, even when no progress line was ever
        // parsed.
        progress?.Report(1);
    }

    private static async Task<(int Exit, string Output, string ErrorTail)> RunAsync(
        string exe, IReadOnlyList<string> args, Action<string>? onErrorLine, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // ArgumentList passes each argument as is, so paths with spaces need no shell quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("เรียก " + Path.GetFileName(exe) + " ไม่ได้");
        var output = new StringBuilder();
        var tail = new StringBuilder();
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            onErrorLine?.Invoke(e.Data);
            // The buffer is trimmed from the front, so only the latest roughly 4000 characters of
            // stderr reach the exception text.
            lock (tail) { tail.AppendLine(e.Data); if (tail.Length > 4000) tail.Remove(0, tail.Length - 4000); }
        };
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        // Cancelling kills the whole process tree. Errors from Kill, such as a race with normal
        // exit, are ignored. The wait uses CancellationToken.None, so the process has exited
        // before anything is thrown.
        using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } }))
            await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        // Cancellation is raised only after ffmpeg has exited, which takes precedence over
        // returning its exit code.
        ct.ThrowIfCancellationRequested();
        return (proc.ExitCode, output.ToString(), tail.ToString());
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()) : null;

    /// <summary>
    /// Invariant culture parses "29.97" the same way in any locale. Text that does not parse gives
    /// 0.
    /// </summary>
    private static double Num(string? s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>"30000/1001" → 29.97.</summary>
    private static double Rate(string? s)
    {
        var parts = (s ?? string.Empty).Split('/');
        // "30000/1001" gives 29.97 and "25" gives 25. A zero denominator such as "x/0" falls back
        // to parsing the whole string, which fails and gives 0.
        return parts.Length == 2 && Num(parts[1]) > 0 ? Num(parts[0]) / Num(parts[1]) : Num(s);
    }
}
