/*
 * Turns a video into a grayscale foreground-mask video in three stages, run in order inside one
 * temporary folder. First, ffmpeg splits the clip into PNG frames 512 pixels wide. Next, each
 * frame goes through Apple Vision and its mask is written as a PGM file, with each PNG deleted as
 * soon as its mask exists. Last, ffmpeg encodes the PGM sequence with FFV1 at the source frame
 * rate. The folder is removed on success, failure or cancellation, and two counters record each
 * Vision mask buffer taken and released.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Services.Video;

/// <summary>
/// The foreground mask from Apple Vision (macOS 14+): every frame of the clip goes through
/// VNGenerateForegroundInstanceMaskRequest on this Mac, and the masks are encoded into a grayscale
/// mask video. It does not track objects across frames the way SAM 2.1 does.
/// </summary>
public static class MacForegroundMask
{
    private const string CoreVideo = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    /// <summary>
    /// The scale filter sets the width to this value and "-2" lets ffmpeg pick an even height that
    /// keeps the aspect ratio, so a 1920x1080 clip becomes 512x288.
    /// </summary>
    private const int MaskWidth = 512;
    /// <summary>
    /// Both counters are changed with Interlocked around each mask buffer in WriteMask and read
    /// together by MaskBufferCounts; equal values mean every retained buffer was released.
    /// </summary>
    private static long _created, _released;

    [DllImport(CoreVideo)] private static extern int CVPixelBufferLockBaseAddress(nint buffer, ulong flags);
    [DllImport(CoreVideo)] private static extern int CVPixelBufferUnlockBaseAddress(nint buffer, ulong flags);
    [DllImport(CoreVideo)] private static extern nint CVPixelBufferGetBaseAddress(nint buffer);
    [DllImport(CoreVideo)] private static extern nint CVPixelBufferGetWidth(nint buffer);
    [DllImport(CoreVideo)] private static extern nint CVPixelBufferGetHeight(nint buffer);
    [DllImport(CoreVideo)] private static extern nint CVPixelBufferGetBytesPerRow(nint buffer);
    [DllImport(CoreVideo)] private static extern void CVPixelBufferRelease(nint buffer);

    /// <summary>
    /// Needs both macOS 14 and a successful load of the Vision framework; RunAsync throws when
    /// either is missing.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsMacOSVersionAtLeast(14) && MacObjc.TryLoadFramework("Vision");

    /// <summary>Mask buffers Vision handed back, and how many of them were released.</summary>
    public static (long Created, long Released) MaskBufferCounts => (Interlocked.Read(ref _created), Interlocked.Read(ref _released));

    public static async Task RunAsync(FfmpegPaths tools, VideoSourceInfo source, string videoPath, string maskPath,
        IProgress<(double Fraction, string Message)>? progress, Action<string>? log, CancellationToken ct = default)
    {
        if (!IsSupported) throw new PlatformNotSupportedException("Apple Vision foreground masks need macOS 14");
        // A GUID-named folder keeps concurrent runs from mixing their frame and mask files.
        var work = Path.Combine(Path.GetTempPath(), $"tgt-vision-mask-{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        try
        {
            progress?.Report((0, "กำลังแยกเฟรม…"));
            await FfmpegTool.RunWithProgressAsync(tools,
                ["-v", "error", "-y", "-i", videoPath, "-vf", $"scale={MaskWidth}:-2", Path.Combine(work, "f%05d.png")],
                source.DurationSec, null, ct).ConfigureAwait(false);
            // The zero-padded names make ordinal order the same as frame order.
            var frames = Directory.GetFiles(work, "f*.png").OrderBy(f => f, StringComparer.Ordinal).ToList();
            for (int i = 0; i < frames.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // The Vision work runs on the thread pool, and the mask takes index i + 1 so masks
                // are numbered m00001 upward like the frames and the m%05d pattern below reads
                // them in frame order.
                await Task.Run(() => WriteMask(frames[i], Path.Combine(work, $"m{i + 1:00000}.pgm")), ct).ConfigureAwait(false);
                File.Delete(frames[i]);
                // Mask generation fills progress from 0 to 0.9, leaving the rest for encoding;
                // after 45 of 100 frames it reports 45 × 0.9 / 100 = 0.405.
                progress?.Report(((i + 1) * 0.9 / frames.Count, $"หาวัตถุเฟรม {i + 1}/{frames.Count}"));
            }
            // A missing or zero frame rate falls back to 30, and the invariant culture keeps a
            // decimal point, so 29.97 stays "29.97" and 23.976023 becomes "23.976".
            var fps = (source.Fps > 0 ? source.Fps : 30).ToString("0.###", CultureInfo.InvariantCulture);
            await FfmpegTool.RunWithProgressAsync(tools,
                ["-v", "error", "-y", "-framerate", fps, "-i", Path.Combine(work, "m%05d.pgm"), "-c:v", "ffv1", "-pix_fmt", "gray", maskPath],
                0, null, ct).ConfigureAwait(false);
            log?.Invoke($"vision mask frames={frames.Count} -> {maskPath}");
            progress?.Report((1, "เสร็จแล้ว"));
        }
        finally
        {
            // Only IOException is swallowed, so a folder that cannot be removed does not replace
            // the run's own result or exception.
            try { Directory.Delete(work, true); } catch (IOException) { }
        }
    }

    /// <summary>One frame: the union of every foreground instance Vision finds, as an 8-bit PGM (white = object).</summary>
    private static void WriteMask(string framePath, string pgmPath)
    {
        // Each frame gets its own autorelease pool, popped in finally, so Objective-C objects
        // autoreleased while handling one frame are freed before the next frame instead of piling
        // up across the clip.
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            // The handler reads the PNG through a file URL with an empty options dictionary, and
            // it is passed again later when the mask is generated.
            var handler = MacObjc.SendPtrPtr(MacObjc.Send(MacObjc.objc_getClass("VNImageRequestHandler"), MacObjc.Sel("alloc")),
                MacObjc.Sel("initWithURL:options:"), MacObjc.FileUrl(framePath), MacObjc.CreateDictionary([], []));
            var request = MacObjc.Send(MacObjc.Send(MacObjc.objc_getClass("VNGenerateForegroundInstanceMaskRequest"), MacObjc.Sel("alloc")), MacObjc.Sel("init"));
            var requests = MacObjc.CreateArray([request]);
            byte[] pixels;
            int width, height;
            // A failed performRequests or an empty result list both lead to the black mask; the
            // "is var" pattern binds observation for the else branch.
            if (MacObjc.SendBoolPtrPtr(handler, MacObjc.Sel("performRequests:error:"), requests, 0) == 0
                || MacObjc.Send(MacObjc.Send(request, MacObjc.Sel("results")), MacObjc.Sel("firstObject")) is var observation && observation == 0)
            {
                // Nothing in the foreground: an all-black mask of the frame's size.
                using var bmp = new Avalonia.Media.Imaging.Bitmap(framePath);
                (width, height) = (bmp.PixelSize.Width, bmp.PixelSize.Height);
                // A new byte array is all zeros, so this is a black frame of width × height bytes.
                pixels = new byte[width * height];
            }
            else
            {
                var instances = MacObjc.Send(observation, MacObjc.Sel("allInstances"));
                var buffer = MacObjc.SendPtrPtrPtr(observation, MacObjc.Sel("generateScaledMaskForImageForInstances:fromRequestHandler:error:"),
                    instances, handler, 0);
                // A missing buffer ends the whole run; the exception passes through the pool's
                // finally here and the folder cleanup in RunAsync.
                if (buffer == 0) throw new InvalidOperationException("Apple Vision ไม่คืนหน้ากากของเฟรม " + Path.GetFileName(framePath));
                Interlocked.Increment(ref _created);
                // This retain is balanced by CVPixelBufferRelease in the finally below, and the
                // two counters record each pair.
                MacObjc.Send(buffer, MacObjc.Sel("retain"));
                try { pixels = ReadMask(buffer, out width, out height); }
                finally
                {
                    CVPixelBufferRelease(buffer);
                    Interlocked.Increment(ref _released);
                }
            }
            // P5 is binary PGM: an ASCII header with width, height and maximum value 255, then
            // width × height bytes row by row, so a 512 × 288 mask is the header plus 147,456
            // bytes.
            using var file = File.Create(pgmPath);
            var header = System.Text.Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n");
            file.Write(header);
            file.Write(pixels);
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>The mask buffer (one 32-bit float per pixel, 0..1) as bytes.</summary>
    private static byte[] ReadMask(nint buffer, out int width, out int height)
    {
        // Flag 1 locks the buffer read-only, and the unlock in finally passes the same flag.
        CVPixelBufferLockBaseAddress(buffer, 1);
        try
        {
            width = (int)CVPixelBufferGetWidth(buffer);
            height = (int)CVPixelBufferGetHeight(buffer);
            // Rows can be padded, so each row start comes from bytes per row rather than width ×
            // 4.
            var rowBytes = (int)CVPixelBufferGetBytesPerRow(buffer);
            var base_ = CVPixelBufferGetBaseAddress(buffer);
            var row = new float[width];
            var pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                // Copies exactly width floats from the row start and leaves any padding after them
                // unread.
                Marshal.Copy(base_ + y * rowBytes, row, 0, width);
                // Each value is clamped to 0..1, scaled to 255 and rounded: 0.2 gives 51, and 0.5
                // gives 127.5, which Math.Round's default to-even rounding turns into 128.
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = (byte)Math.Round(Math.Clamp(row[x], 0f, 1f) * 255);
            }
            return pixels;
        }
        finally
        {
            CVPixelBufferUnlockBaseAddress(buffer, 1);
        }
    }
}
