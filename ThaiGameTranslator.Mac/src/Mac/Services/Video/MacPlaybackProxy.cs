using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Services.Video;

/// <summary>
/// Playback-only copy for videos AVPlayer refuses (typically Xvid/MPEG-4 part 2 in .avi inside an
/// MKV). The copy exists only so AVFoundation can decode; translate/OCR/Run/segments keep reading
/// the original file. Picture and sound are copied, not re-encoded, so the translation pipeline sees
/// the same frames it would have from the source; the only exception is the rare case AVPlayer still
/// rejects the remuxed copy, which is transcoded to H.264/AAC.
/// </summary>
public static class MacPlaybackProxy
{
    public enum Kind
    {
        Remux,
        Transcode
    }

    /// <summary>Cache-key generation. Bump it whenever the recipe changes so the old copies stop
    /// matching; <see cref="Prune"/> sweeps them out by count and size.</summary>
    public const int RecipeVersion = 2;

    /// <summary>Always keep the newest N copies, so the file the user is looking at
    /// is never deleted out from under the player. The newest is the file handed to
    /// <see cref="Prune"/> right before this build, so the floor is N-1 others plus it.</summary>
    public const int KeepNewest = 3;

    /// <summary>Transcode cap: never upscale, and the long side is capped at 1280 for the fallback.</summary>
    public const int MaxLongSide = 1280;

    /// <summary>Hard ceiling on the whole cache. Past this, the oldest go and rebuild on demand.</summary>
    public const long MaxCacheBytes = 8L << 30;

    /// <summary>Headroom kept free on the volume after a build, on top of the estimate. A copy start
    /// fails rather than eating what the rest of the system (and the project's own output) needs.</summary>
    public const long FreeSpaceReserveBytes = 2L << 30;

    // Injection seams for the budget tests — the only way to drive EstimateBytes off the
    // transcode branch without running ffmpeg against a multi-minute clip. Nothing sets these
    // outside CacheTests.
#pragma warning disable RS0030 // deliberate non-DI seams, same as Log.Hook
    internal static Func<string, long>? FreeBytesForTest { get; set; }
    internal static Func<string, long>? SourceBytesForTest { get; set; }
#pragma warning restore RS0030

    public static long FreeBytes(string dir)
    {
        var forTest = FreeBytesForTest;
        if (forTest is not null) return forTest(dir);
        // Any failure reading the volume is treated as unlimited space.
        try { return new DriveInfo(dir).AvailableFreeSpace; }
        // Unknown volume → don't block the copy on a configuration we can't read (tmpfs/overlay
        // filesystems sometimes report 0 free for DriveInfo while the write itself succeeds).
        catch (Exception) { return long.MaxValue; }
    }

    private static long SourceBytes(string source)
    {
        var forTest = SourceBytesForTest;
        if (forTest is not null) return forTest(source);
        // An unreadable source counts as 0 bytes.
        try { return new FileInfo(source).Length; } catch (Exception) { return 0; }
    }

    /// <summary>
    /// A copy budgeted past the cache cap would just churn (the next build's Prune deletes this one
    /// the moment it lands). Downgrade an oversized remux to a transcode once, then refuse —
    /// the caller degrades to the .avi panel.
    /// </summary>
    internal static (Kind Kind, long Bytes, bool OverCap) Budget(Kind planned, long sourceBytes,
        double durationSec, int srcW, int srcH)
    {
        long bytes = EstimateBytes(planned, sourceBytes, durationSec, srcW, srcH);
        if (planned == Kind.Remux && bytes > MaxCacheBytes)
        {
            planned = Kind.Transcode;
            // The transcode estimate depends only on duration and dimensions, not sourceBytes, so
            // this second figure can come out under the cap even for a huge source.
            bytes = EstimateBytes(Kind.Transcode, sourceBytes, durationSec, srcW, srcH);
        }
        return (planned, bytes, bytes > MaxCacheBytes);
    }

    /// <summary>
    /// What the copy will cost on disk, in bytes: a remux is the source's size plus 16 MB; a transcode
    /// is budgeted at 6 Mbps at ≥720p (else 4) plus 160 kbps audio, with 10% + 4 MB container slack.
    /// Deliberately a comfortable over-estimate — the reserve check must refuse before the disk does,
    /// never after.
    /// </summary>
    public static long EstimateBytes(Kind kind, long sourceBytes, double durationSec, int srcW, int srcH)
    {
        // When the source size cannot be read, SourceBytes gives 0, so the remux estimate falls to
        // just the 16 MiB slack.
        if (kind == Kind.Remux) return sourceBytes + (16L << 20);
        var (w, h) = ScaledSize(srcW, srcH);
        // The 720p threshold is on pixel count after scaling, matching the 6M/4M choice in
        // TranscodeArgs.
        long vBitrate = (long)w * h >= 1280L * 720 ? 6_000_000 : 4_000_000;
        long bitrate = vBitrate + 160_000; // plus 160k AAC
        // Math.Max(1, …) bills unknown or zero durations as one second. Example: 600 s at 1280×720
        // is 6,160,000 bps → 462,000,000 B ×1.10 = 508,200,000 + 4,194,304 = 512,394,304 bytes.
        return (long)(Math.Max(1, durationSec) * bitrate / 8 * 1.10) + (4L << 20);
    }

    /// <summary>~/Library/Caches/CyvoVik/video-proxy — this is a playback cache, not
    /// project data. macOS may evict Caches itself, which is fine: a miss just rebuilds.</summary>
    public static string CacheDir
    {
        get
        {
            if (CacheDirOverride is { } o) return o;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Caches", "CyvoVik", "video-proxy");
        }
    }

    // Test seam only — production never sets it. Tests point it at a throwaway directory so they
    // never read or write the real one.
#pragma warning disable RS0030 // deliberate non-DI seam, same as Log.Hook
    internal static string? CacheDirOverride { get; set; }
#pragma warning restore RS0030

    /// <summary>The proxy file for a source, by (path, size, mtime, recipe). Replacing the source with
    /// an edited file naturally maps to a fresh name; the old copy is swept out by <see cref="Prune"/>.</summary>
    public static string ProxyPathFor(string source)
    {
        var fi = new FileInfo(source);
        string key = $"{Path.GetFullPath(source)}|{(fi.Exists ? fi.Length : 0)}|" +
                     $"{(fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0)}|r{RecipeVersion}";
        // Twenty hex characters keep 80 bits of the SHA-1. A missing source hashes with size and
        // mtime 0, so it still gets a stable name.
        string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)))[..20].ToLowerInvariant();
        // The readable stem is only for humans; uniqueness comes from the hash, and spaces are
        // replaced in the final name.
        string name = Path.GetFileNameWithoutExtension(source).Trim() + "-" + hash + ".mp4";
        return Path.Combine(CacheDir, name.Replace(' ', '_'));
    }

    public static string? Existing(string source)
    {
        string p = ProxyPathFor(source);
        // A zero-length file at the proxy path is treated as a miss, so it gets rebuilt.
        return File.Exists(p) && new FileInfo(p).Length > 0 ? p : null;
    }

    public static Kind Plan(Streams s) => CanCopyVideo(s) ? Kind.Remux : Kind.Transcode;

    /// <summary>Does the video track need a real transcode, or would a straight copy decode in AVFoundation?</summary>
    public static bool CanCopyVideo(Streams s)
    {
        // Any non-zero rotation forces a transcode even when the codec could be copied.
        if (s.Rotation != 0) return false; // rotated phone clips show sideways unless transcoded upright
        return s.VideoCodec switch
        {
            "h264" => s.PixFmt is "yuv420p" or "yuvj420p", // 4:2:2 H.264 isn't decodable by most HW paths
            "hevc" => s.PixFmt is "yuv420p" or "yuvj420p" or "yuv420p10le",
            _ => false // mpeg4/xvid and anything else AVFoundation never decodes
        };
    }

    /// <summary>Audio AVFoundation decodes happily inside an MP4; anything else is transcoded to AAC
    /// while the picture is still copied.</summary>
    public static bool CanCopyAudio(string? codec) => codec is "aac" or "mp3" or "alac" or "ac3" or "eac3";

    /// <summary>
    /// The fallback path's sizing rule: no upscale, with the long side capped at 1280. Rounded to even
    /// numbers for the encoder. Only ever used for the transcode fallback — the remux path keeps the
    /// original dimensions untouched.
    /// </summary>
    public static (int W, int H) ScaledSize(int w, int h)
    {
        // Example: 1920×1080 gives scale 1280/1920 ≈ 0.667, so 1280×720. 640×480 keeps scale 1 (no
        // upscale). Max(1, …) guards a 0×0 size.
        double scale = Math.Min(1d, MaxLongSide / (double)Math.Max(1, Math.Max(w, h)));
        // Each side is rounded to the nearest even number and is never below 2, because yuv420p
        // needs even dimensions.
        static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);
        return (Even(w * scale), Even(h * scale));
    }

    /// <summary>
    /// Carry picture and sound into an MP4 exactly as they are, plus faststart so AVPlayer can start
    /// before the whole file is read. First video, first audio if there is one; subtitle/data streams
    /// are ignored.
    /// </summary>
    public static string[] RemuxArgs(string source, Streams s, string output)
    {
        var a = new List<string> { "-y", "-hide_banner", "-nostats", "-progress", "pipe:1", "-i", source,
            "-map", "0:v:0", "-map", "0:a:0?", "-c:v", "copy" };
        // Without the hvc1 tag the HEVC stream is copied but QuickTime will not play it.
        if (s.VideoCodec == "hevc") a.AddRange(new[] { "-tag:v", "hvc1" }); // QuickTime only plays HEVC written as hvc1
        if (CanCopyAudio(s.AudioCodec)) a.AddRange(new[] { "-c:a", "copy" });
        else a.AddRange(new[] { "-c:a", "aac", "-b:a", "160k", "-ac", "2" });
        a.AddRange(new[] { "-sn", "-dn", "-movflags", "+faststart", "-f", "mp4", output });
        return a.ToArray();
    }

    /// <summary>
    /// Transcode fallback: H.264/yuv420p, scale, AAC 160k, +faststart. yadif only deinterlaces
    /// interlaced material — a no-op on progressive sources.
    /// </summary>
    public static string[] TranscodeArgs(string source, int srcW, int srcH, string output, bool videoToolbox)
    {
        var (w, h) = ScaledSize(srcW, srcH);
        // setsar=1 makes pixels square after the explicit scale, so the player does not stretch
        // the frame.
        string filter = $"yadif=deint=interlaced,scale={w}:{h}:flags=bicubic,setsar=1,format=yuv420p";
        var a = new List<string> { "-y", "-hide_banner", "-nostats", "-progress", "pipe:1", "-i", source,
            "-map", "0:v:0", "-map", "0:a:0?", "-vf", filter };
        if (videoToolbox)
            a.AddRange(new[] { "-c:v", "h264_videotoolbox", "-b:v", (long)w * h >= 1280L * 720 ? "6M" : "4M",
                "-realtime", "0" }); // ≥720p gets 6M; smaller frames keep 4M
        else a.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "22", "-threads", "0" });
        a.AddRange(new[] { "-c:a", "aac", "-b:a", "160k", "-ac", "2", "-sn", "-dn", "-movflags", "+faststart", "-f", "mp4", output });
        return a.ToArray();
    }

    public static async Task<Streams> ProbeStreamsAsync(FfmpegPaths tools, string source, CancellationToken ct)
    {
        async Task<string[]> Show(string select, string entries)
        {
            var r = await RunAsync(tools.Ffprobe, new[] { "-v", "error", "-select_streams", select,
                "-show_entries", "stream=" + entries, "-of", "default=noprint_wrappers=1:nokey=1", source }, null, 0, ct);
            // A failed probe yields no lines, so the stream fields come back null. CanCopyVideo
            // then returns false and the plan becomes a transcode.
            return r.Code == 0
                ? r.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : Array.Empty<string>();
        }
        var video = await Show("v:0", "codec_name,pix_fmt");
        var audio = await Show("a:0", "codec_name");
        int rotation = await MacVideoRotation.ProbeAsync(tools, source, ct);
        // The first output line is read as the codec and the second as the pixel format; missing
        // lines give null.
        return new Streams(video.ElementAtOrDefault(0), video.ElementAtOrDefault(1), audio.ElementAtOrDefault(0), rotation);
    }

    /// <summary>
    /// The one playback entry point: the ready playback path, building it if needed. Output is written
    /// to a .part sibling and moved into place only on success, so there are no half-written files.
    /// A cache hit is instant (no probe, no ffmpeg).
    /// </summary>
    /// <param name="forceTranscode">Set when AVPlayer rejects the remuxed copy; skips the cache and
    /// the remux plan.</param>
    public static async Task<Result> BuildAsync(FfmpegPaths tools, string source, VideoSourceInfo info,
        bool forceTranscode, IProgress<double>? progress, Action<string>? log, CancellationToken ct)
    {
        string target = ProxyPathFor(source);
        // A cache hit skips probing and budgeting entirely.
        if (!forceTranscode && Existing(source) is { } hit)
            return new Result(hit, Kind.Remux, "cached", TimeSpan.Zero);

        Directory.CreateDirectory(CacheDir);
        string part = target + ".part.mp4";
        var sw = Stopwatch.StartNew();
        var s = await ProbeStreamsAsync(tools, source, ct);
        var planned = forceTranscode ? Kind.Transcode : Plan(s);
        // The budget estimate decides remux-vs-transcode swaps and the cache-cap refusal below —
        // those are decided BEFORE ffmpeg spawns, never inferred from its exit code.
        long sourceBytes = SourceBytes(source);
        // Passing the planned kind in means forceTranscode never swaps back to a remux, because
        // Budget only downgrades, never upgrades.
        var (kind, needBytes, overCap) = Budget(planned, sourceBytes, info.DurationSec, info.Width, info.Height);
        if (kind != planned)
            log?.Invoke($"proxy plan {planned} → {kind}: a remux would be ≈{EstimateBytes(planned, sourceBytes, info.DurationSec, info.Width, info.Height) / 1e6:0} MB, " +
                        $"over the {MaxCacheBytes >> 30} GB copy cache; a {MaxLongSide}p transcode is ≈{needBytes / 1e6:0} MB");
        if (overCap)
        {
            log?.Invoke($"proxy skipped {Path.GetFileName(source)} plan={kind}: ≈{needBytes / 1e6:0} MB is over the {MaxCacheBytes >> 30} GB copy cache");
            // Budget and space refusals are thrown before the try block, so no .part file exists
            // yet and nothing needs cleaning up.
            throw new NotEnoughSpaceException($"คลิปยาวเกินกว่าจะทำสำเนาเล่นในแอป (ต้องใช้ราว {needBytes / 1e9:0.0} GB เกินที่เก็บสำเนา {MaxCacheBytes >> 30} GB)");
        }
        // Prune runs before the free-space read so that space freed by eviction counts toward this
        // build.
        Prune(target, needBytes, log);
        long free = FreeBytes(CacheDir);
        // Example: a 500 MB estimate needs about 2.5 GB free (500 MB plus the 2 GiB reserve). An
        // unreadable volume reports long.MaxValue and always passes.
        if (free < needBytes + FreeSpaceReserveBytes)
        {
            log?.Invoke($"proxy skipped {Path.GetFileName(source)} plan={kind}: needs ≈{needBytes / 1e6:0} MB + {FreeSpaceReserveBytes >> 30:0} GB reserve, disk has {free / 1e6:0} MB free");
            throw new NotEnoughSpaceException(
                $"พื้นที่ดิสก์ไม่พอทำสำเนาเล่นในแอป (ต้องใช้ราว {(needBytes < 1_000_000_000 ? $"{needBytes / 1e6:0} MB" : $"{needBytes / 1e9:0.0} GB")} และเผื่อพื้นที่ว่างไว้ {FreeSpaceReserveBytes >> 30:0} GB)");
        }
        log?.Invoke($"proxy start {Path.GetFileName(source)} video={s.VideoCodec}/{s.PixFmt} rotation={s.Rotation} audio={s.AudioCodec ?? "-"} plan={kind} need≈{needBytes / 1e6:0} MB free={free / 1e6:0} MB");
        try
        {
            string encoder;
            if (kind == Kind.Remux)
            {
                encoder = "copy";
                await RunFfmpegAsync(tools, RemuxArgs(source, s, part), info.DurationSec, progress, log, ct);
            }
            else
            {
                encoder = "h264_videotoolbox";
                try { await RunFfmpegAsync(tools, TranscodeArgs(source, info.Width, info.Height, part, videoToolbox: true), info.DurationSec, progress, log, ct); }
                catch (InvalidOperationException e)
                {
                    // VideoToolbox is missing (or refusing) on this machine: software x264 is slower
                    // but never a dead end.
                    log?.Invoke("proxy videotoolbox failed (" + e.Message + ") — libx264");
                    encoder = "libx264";
                    await RunFfmpegAsync(tools, TranscodeArgs(source, info.Width, info.Height, part, videoToolbox: false), info.DurationSec, progress, log, ct);
                }
            }
            // A zero exit with an empty or missing output is still treated as a failure, so an
            // empty file never becomes a cache entry that Existing would then ignore.
            if (!File.Exists(part) || new FileInfo(part).Length == 0) throw new InvalidOperationException("ffmpeg wrote nothing");
            // overwrite matters on the forceTranscode path, where the rejected remux may still sit
            // at the target name.
            File.Move(part, target, overwrite: true);
            log?.Invoke($"proxy done {Path.GetFileName(target)} kind={kind} encoder={encoder} {new FileInfo(target).Length / 1e6:0.0} MB in {sw.Elapsed.TotalSeconds:0.0}s");
            return new Result(target, kind, encoder, sw.Elapsed);
        }
        finally { TryDelete(part); }
    }

    /// <summary>The refused playback copy was never usable, so leaving it in the cache is dead bytes.</summary>
    public static void Discard(string source) => TryDelete(ProxyPathFor(source));

    /// <summary>
    /// Count + size eviction of the proxy cache. Runs before a build, and never touches
    /// <paramref name="keep"/> (the copy about to be built): a mapped proxy is held open by AVPlayer
    /// for as long as a video plays — hence the newest-copies floor. Partial .part outputs older than
    /// six hours (previous crashes) are always removed.
    /// </summary>
    internal static void Prune(string keep, long incomingBytes, Action<string>? log)
    {
        static bool IsPartial(FileInfo f) => f.Name.EndsWith(".part.mp4", StringComparison.Ordinal);

        try
        {
            var all = new DirectoryInfo(CacheDir).GetFiles("*.mp4").Where(f => !string.Equals(f.FullName, keep, StringComparison.Ordinal)).ToList();
            // Only .part outputs older than six hours are doomed outright, so a partial that a
            // build may still be writing right now is left alone.
            var doomed = all.Where(f => IsPartial(f) && f.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-6)).ToList();
            // The build that triggered this prune still has to fit under the cap once its own file
            // lands, so make room for it inside the same deletion pass.
            long budget = Math.Max(0, MaxCacheBytes - Math.Max(0, incomingBytes));
            long kept = 0; int keptCount = 0;
            // Newest first, so the copies kept are the most recently written ones; keptCount stops
            // at KeepNewest-1 because keep itself is the remaining slot.
            foreach (var f in all.Where(f => !IsPartial(f)).OrderByDescending(f => f.LastWriteTimeUtc))
                if (keptCount < KeepNewest - 1 && kept + f.Length <= budget) { kept += f.Length; keptCount++; }
                else doomed.Add(f);
            long bytes = 0;
            foreach (var f in doomed)
            {
                bytes += f.Length;
                TryDelete(f.FullName);
            }
            if (doomed.Count > 0) log?.Invoke($"proxy cache pruned {doomed.Count} file(s) {bytes / 1e6:0} MB; kept {keptCount} ({kept / 1e6:0} MB)");
        }
        catch (Exception e) { log?.Invoke("proxy cache prune failed: " + e.Message); }
    }

    /// <summary>Thrown when a build is skipped on disk/budget grounds rather than an ffmpeg failure —
    /// callers must not retry it as a transcode.</summary>
    public sealed class NotEnoughSpaceException : IOException
    { public NotEnoughSpaceException(string message) : base(message) { } }

    private static async Task RunFfmpegAsync(FfmpegPaths tools, string[] args, double durationSec,
        IProgress<double>? progress, Action<string>? log, CancellationToken ct)
    {
        var (code, _, err) = await RunAsync(tools.Ffmpeg, args, progress, durationSec, ct);
        if (code != 0)
        {
            // Only the last three stderr lines go into the message, to keep it short.
            string tail = string.Join(" | ", err.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(3));
            throw new InvalidOperationException($"ffmpeg exit {code}: {tail}");
        }
    }

    // -progress pipe:1 emits key=value lines; out_time_us is microseconds.
    private static async Task<(int Code, string Stdout, string Stderr)> RunAsync(string exe, IEnumerable<string> args,
        IProgress<double>? progress, double durationSec, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a); // ArgumentList, not Arguments: paths with spaces stay intact
        using var p = new Process { StartInfo = psi };
        var stdout = new StringBuilder(); var stderr = new StringBuilder();
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            // out_time_us lines are consumed as progress and never reach stdout. Progress is
            // dropped entirely when the duration is unknown (≤ 0).
            if (progress is not null && durationSec > 0 && e.Data.StartsWith("out_time_us=", StringComparison.Ordinal)
                && long.TryParse(e.Data.AsSpan(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out long us))
                progress.Report(Math.Clamp(us / 1e6 / durationSec, 0, 1));
            else lock (stdout) stdout.AppendLine(e.Data);
        };
        // These callbacks arrive on pool threads, hence the lock. Past 64,000 chars the oldest
        // 32,000 are dropped, so the tail that RunFfmpegAsync reports survives.
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (stderr) { stderr.AppendLine(e.Data); if (stderr.Length > 64_000) stderr.Remove(0, 32_000); } };
        p.Start();
        // Priority is best effort; a failure to lower it is ignored.
        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { } // build shares the machine with the editor + native translation
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Closing stdin means any interactive prompt from the tool reads end-of-input instead of
        // blocking.
        p.StandardInput.Close(); // never let ffmpeg wait on stdin
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { try { p.Kill(entireProcessTree: true); } catch (Exception) { } throw; }
        p.WaitForExit(); // flush the async stream readers (WaitForExit() with no timeout also waits for output drain)
        return (p.ExitCode, stdout.ToString(), stderr.ToString());
    }

    /// <summary>
    /// Only IO and permission errors are swallowed. A file still held open simply stays until a
    /// later prune.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    public sealed record Streams(string? VideoCodec, string? PixFmt, string? AudioCodec, int Rotation = 0);
    public sealed record Result(string Path, Kind Kind, string Encoder, TimeSpan Took);
}
