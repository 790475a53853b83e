using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ThaiGameTranslator.Mac.Services.Video;

/// <summary>
/// Preview Studio's player: AVPlayer plus AVPlayerItemVideoOutput, pulled into an
/// Avalonia WriteableBitmap once per frame.
/// </summary>
public sealed class MacVideoPlayer : IDisposable
{
    private const string ObjC = "/usr/lib/libobjc.dylib";
    private const string CoreMedia = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    private const string CoreVideo = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    private const string QuartzCore = "/System/Library/Frameworks/QuartzCore.framework/QuartzCore";

    private nint _player;
    private nint _item;
    private nint _output;
    private WriteableBitmap? _frame;

    private readonly Action<string>? _log;

    public MacVideoPlayer(Action<string>? log = null)
    {
        _log = log;
    }

    /// <summary>
    /// True once <see cref="Open"/> succeeded.
    /// </summary>
    public bool IsOpen => _player != nint.Zero;

    /// <summary>
    /// Seconds - AVFoundation reports a CMTime; callers get plain doubles.
    /// 0 while unknown (live sources, not loaded yet).
    /// </summary>
    public double Duration { get; private set; }

    /// <summary>Re-created when the source dimensions change.</summary>
    public WriteableBitmap? Frame => _frame;

    /// <summary>
    /// Opens <paramref name="path"/> and aims the video output at a buffer no larger
    /// than <paramref name="maxLongSide"/> - a 4K source must not become 4K frames on every tick.
    /// </summary>
    public bool Open(string path, int srcWidth, int srcHeight, int maxLongSide = 1280)
    {
        // Reopening releases the previous player, item and output first, so each Open owns exactly
        // one set.
        Close();
        if (!Frameworks.Value)
        {
            _log?.Invoke("player: AVFoundation not available");
            return false;
        }

        // The convenience constructors return autoreleased objects; the pool drains them when Open
        // returns, which is why the player and item are retained below.
        nint pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            nint url = MacObjc.FileUrl(path);
            nint
            asset = MacObjc.SendPtrPtr(MacObjc.objc_getClass("AVURLAsset"),
                MacObjc.Sel("URLAssetWithURL:options:"), url, nint.Zero);
            if (asset == nint.Zero || MacObjc.SendBool(asset, MacObjc.Sel("isPlayable")) == 0)
            {
                _log?.Invoke("player: not playable by AVFoundation (" + Path.GetExtension(path) + ")");
                return false;
            }

            // Scale never exceeds 1, so small sources are not upscaled; 3840x2160 with 1280 gives
            // 1280x720.
            double scale = Math.Min(1.0, maxLongSide / (double)Math.Max(1, Math.Max(srcWidth, srcHeight)));
            // Sizes are rounded to even numbers and kept at least 2, which suits 4:2:0 decoded
            // video.
            int w = Math.Max(2, (int)Math.Round(srcWidth * scale / 2) * 2);
            int h = Math.Max(2, (int)Math.Round(srcHeight * scale / 2) * 2);

            // NSDictionary {PixelFormatType: 32BGRA, Width, Height} - BGRA rows copy
            // straight into the Bgra8888 bitmap.
            nint[]
            keys = new[]
            {
                MacObjc.GlobalObject("kCVPixelBufferPixelFormatTypeKey"),
                MacObjc.GlobalObject("kCVPixelBufferWidthKey"),
                MacObjc.GlobalObject("kCVPixelBufferHeightKey")
            };
            // 0x42475241 is the four-character code for 32BGRA, matching the Bgra8888 bitmap so
            // rows copy without swizzling.
            nint[] vals = new[] { MacObjc.NumberFromInt(0x42475241), MacObjc.NumberFromInt(w), MacObjc.NumberFromInt(h) };
            nint
            attrs = MacObjc.CreateDictionary(keys, vals);

            nint
            output = MacObjc.Send(MacObjc.objc_getClass("AVPlayerItemVideoOutput"), MacObjc.Sel("alloc"));
            // The output comes from alloc/init and is already owned, so it is stored without an
            // extra retain, unlike player and item.
            output = MacObjc.SendPtr(output, MacObjc.Sel("initWithPixelBufferAttributes:"), attrs);
            // CFDictionaryCreate retained the NSNumbers/CFStrings; dictionary itself is done with.
            if (attrs != nint.Zero) MacObjc.CFRelease(attrs);

            nint
            item = MacObjc.SendPtr(MacObjc.objc_getClass("AVPlayerItem"), MacObjc.Sel("playerItemWithAsset:"), asset);
            MacObjc.SendVoidPtr(item, MacObjc.Sel("addOutput:"), output);

            nint
            player = MacObjc.SendPtr(MacObjc.objc_getClass("AVPlayer"), MacObjc.Sel("playerWithPlayerItem:"), item);
            // On this early return the just-retained objects are not yet assigned to fields.
            if (player == nint.Zero || output == nint.Zero) return false;

            // Retain so the pool pop does not free what the player field points at.
            _player = MacObjc.Send(player, MacObjc.Sel("retain"));
            _item = MacObjc.Send(item, MacObjc.Sel("retain"));
            _output = output;

            var duration = SendCMTime(asset, MacObjc.Sel("duration"));
            // CMTimeGetSeconds yields NaN for an indefinite duration, which the summary reports as
            // unknown.
            Duration = CMTimeGetSeconds(duration);

            // The bitmap is kept across opens when the size is unchanged, so a view bound to Frame
            // keeps the same object.
            if (_frame == null || _frame.PixelSize.Width != w || _frame.PixelSize.Height != h)
            {
                _frame?.Dispose();
                _frame = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96),
                    PixelFormat.Bgra8888, AlphaFormat.Premul);
            }

            _log?.Invoke($"player: open {Path.GetFileName(path)} {w}x{h} duration={Duration:0.00}s");
            return true;
        }
        catch (Exception ex)
        {
            _log?.Invoke("player: open failed " + ex.Message);
            // Close releases whatever was stored before the failure and resets Duration to 0.
            Close();
            return false;
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    public void Play()
    {
        if (_player != nint.Zero) MacObjc.Send(_player, MacObjc.Sel("play"));
    }

    public void Pause()
    {
        if (_player != nint.Zero) MacObjc.Send(_player, MacObjc.Sel("pause"));
    }

    /// <summary>
    /// Playback clock in seconds - what the Core subtitle track is looked up against.
    /// 0 while unknown; AVPlayer's timeline, not wall time.
    /// </summary>
    public double CurrentSeconds => _player == nint.Zero
        ? 0
        : Math.Max(0, CMTimeGetSeconds(SendCMTime(_player, MacObjc.Sel("currentTime"))));

    /// <summary>
    /// AVPlayerItem status - readyToPlay (1) once AVFoundation can play the item,
    /// failed (2) for a file it cannot decode, or when nothing is open.
    /// Callers waiting on a first frame must treat failed as a result, not keep
    /// polling TryUpdateFrame until a timeout.
    /// </summary>
    public int Status => SimulateFailure || _item == nint.Zero
        ? 2 : (int)SendLong(_item, MacObjc.Sel("status"));

    /// <summary>Test hook: reports a failed item without AVFoundation.</summary>
    internal bool SimulateFailure { get; set; }

    /// <summary>
    /// Seeks with zero tolerance, so the frame shown belongs to exactly the requested
    /// time and the subtitle cue looked up for it.
    /// </summary>
    public void Seek(double seconds)
    {
        if (_player == nint.Zero) return;
        // A timescale of 600 divides common frame rates (24, 25, 30, 60) evenly, so frame times
        // convert without rounding drift.
        var zero = CMTimeMakeWithSeconds(0, 600);
        SendVoidCMTime3(_player, MacObjc.Sel("seekToTime:toleranceBefore:toleranceAfter:"),
            CMTimeMakeWithSeconds(Math.Max(0, seconds), 600), zero, zero);
    }

    public float Volume { set { if (_player != nint.Zero) SendVoidFloat(_player, MacObjc.Sel("setVolume:"), Math.Clamp(value, 0f, 1f)); } }
    public bool Muted { set { if (_player != nint.Zero) SendVoidBool(_player, MacObjc.Sel("setMuted:"), (byte)(value ? 1 : 0)); } }

    /// <summary>
    /// Copies the player's current frame into <see cref="Frame"/>.
    /// Returns false when there is no NEW frame this tick - the caller keeps
    /// showing the last one, it does not count as a failure.
    /// </summary>
    public bool TryUpdateFrame()
    {
        if (_output == nint.Zero || _frame == null) return false;

        nint pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            // The output is keyed on the host clock, so the current host time maps to the item
            // time whose frame should be shown now.
            var itemTime = SendCMTimeDouble(_output, MacObjc.Sel("itemTimeForHostTime:"), CACurrentMediaTime());
            if (SendBoolCMTime(_output, MacObjc.Sel("hasNewPixelBufferForItemTime:"), itemTime) == 0) return false;

            nint
            pb = SendPtrCMTimePtr(_output, MacObjc.Sel("copyPixelBufferForItemTime:itemTimeForDisplay:"), itemTime, nint.Zero);
            if (pb == nint.Zero) return false;
            try
            {
                // A read-only lock is required before reading the base address; a failed lock just
                // skips this tick.
                if (CVPixelBufferLockBaseAddress(pb, 1 /* kCVPixelBufferLock_ReadOnly */) != 0) return false;
                try
                {
                    nint src = CVPixelBufferGetBaseAddress(pb);
                    int srcStride = (int)CVPixelBufferGetBytesPerRow(pb);
                    int w = (int)CVPixelBufferGetWidth(pb);
                    int h = (int)CVPixelBufferGetHeight(pb);

                    if (w != _frame.PixelSize.Width || h != _frame.PixelSize.Height)
                    {
                        // Size negotiated against the container metadata does not always match
                        // the decoded size (anamorphic, rotation); rather than fight it, let the
                        // buffer drive.
                        _frame.Dispose();
                        _frame = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96),
                            PixelFormat.Bgra8888, AlphaFormat.Premul);
                    }

                    using ILockedFramebuffer fb = _frame.Lock();
                    // The source stride can include padding beyond w * 4 bytes, so each row is
                    // copied separately and clipped to the smaller row size.
                    int copy = Math.Min(srcStride, fb.RowBytes);
                    // One row buffer is reused for every row of this frame rather than allocated
                    // per row.
                    var row = new byte[copy];
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(src + y * srcStride, row, 0, copy);
                        Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, copy);
                    }
                }
                finally
                {
                    CVPixelBufferUnlockBaseAddress(pb, 1);
                }
            }
            finally
            {
                CVBufferRelease(pb);
            }

            return true;
        }
        catch (Exception ex)
        {
            _log?.Invoke("player: frame failed " + ex.Message);
            return false;
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    public void Close()
    {
        if (_player != nint.Zero)
        {
            try
            {
                MacObjc.Send(_player, MacObjc.Sel("pause"));
            }
            catch
            {
            }

            // Pause is wrapped in a try so a failure there cannot prevent the release that
            // follows.
            MacObjc.Send(_player, MacObjc.Sel("release"));
        }

        if (_item != nint.Zero) MacObjc.Send(_item, MacObjc.Sel("release"));
        if (_output != nint.Zero) MacObjc.Send(_output, MacObjc.Sel("release"));
        // Zeroing the handles makes Close idempotent and safe to call from Open, the catch and
        // Dispose.
        _player = _item = _output = nint.Zero;
        Duration = 0;
    }

    public void Dispose()
    {
        Close();
        _frame?.Dispose();
        _frame = null;
    }

    // ------------------------------------------------------------------
    // CoreMedia time + objc_msgSend variants
    // ------------------------------------------------------------------

    [DllImport("/System/Library/Frameworks/CoreMedia.framework/CoreMedia")]
    private static extern double CMTimeGetSeconds(CMTime time);

    [DllImport("/System/Library/Frameworks/CoreMedia.framework/CoreMedia")]
    private static extern CMTime CMTimeMakeWithSeconds(double seconds, int preferredTimescale);

    /// <summary>
    /// Struct-returning and struct-taking overloads of objc_msgSend are only valid on arm64, where
    /// no separate stret entry point is needed.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern CMTime SendCMTime(nint r, nint s);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern CMTime SendCMTimeDouble(nint r, nint s, double a);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte SendBoolCMTime(nint r, nint s, CMTime t);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPtrCMTimePtr(nint r, nint s, CMTime t, nint p);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoidCMTime3(nint r, nint s, CMTime t, CMTime before, CMTime after);

    // AVPlayerItemStatus is a NSInteger, so this is the long sender - SendInt
    // (32-bit) would read only half of it.
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendLong(nint r, nint s);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoidFloat(nint r, nint s, float f);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoidBool(nint r, nint s, byte b);

    // ------------------------------------------------------------------
    // CVPixelBuffer + host clock
    // ------------------------------------------------------------------

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    private static extern int CVPixelBufferLockBaseAddress(nint pb, ulong flags);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    private static extern int CVPixelBufferUnlockBaseAddress(nint pb, ulong flags);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    private static extern nint CVPixelBufferGetBaseAddress(nint pb);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    private static extern nint CVPixelBufferGetBytesPerRow(nint pb);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    private static extern nint CVPixelBufferGetWidth(nint pb);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    private static extern nint CVPixelBufferGetHeight(nint pb);

    [DllImport("/System/Library/Frameworks/CoreVideo.framework/CoreVideo")]
    private static extern void CVBufferRelease(nint buffer);

    /// <summary>The host clock AVPlayerItemVideoOutput is keyed on - NOT AVPlayer.currentTime.</summary>
    [DllImport("/System/Library/Frameworks/QuartzCore.framework/QuartzCore")]
    private static extern double CACurrentMediaTime();

    private static readonly Lazy<bool> Frameworks = new(() =>
    {
        foreach (string f in new[]
        {
            "/System/Library/Frameworks/AVFoundation.framework/AVFoundation",
            "/System/Library/Frameworks/CoreMedia.framework/CoreMedia",
            "/System/Library/Frameworks/CoreVideo.framework/CoreVideo",
            "/System/Library/Frameworks/QuartzCore.framework/QuartzCore"
        })
        {
            // The frameworks are loaded once per process; if any fails to load, every Open reports
            // AVFoundation unavailable.
            if (MacObjc.Dlopen(f, /* RTLD_NOW|RTLD_GLOBAL */ 2) == nint.Zero) return false;
        }

        return true;
    });

    /// <summary>Mirrors CoreMedia's CMTime struct over the C ABI.</summary>
    public struct CMTime
    {
        public long Value;
        public int Timescale;
        public uint Flags;
        public long Epoch;
    }
}
