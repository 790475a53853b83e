using System;
using System.Collections.Generic;

namespace ThaiGameTranslator.Speech.Services;

/// Detects continuous loud / heavy audio so the caller can skip uploading it.
///
/// Maintains a rolling window (default 5 seconds) of frames passed to the guard,
/// and returns <see langword="true"/> when the window's average bytes-per-second
/// exceeds <see cref="ThresholdBytesPerSec"/> (default: 131072 B/s, about 4× a
/// normal 16 kHz mono int16 feed).
public sealed class AudioBitrateGuard
{
    public const int ExpectedBytesPerSec = 16_000 * 2; // 16 kHz mono int16 = 32 000 B/s
    /// <summary>
    /// 131072 B/s is 4.096 × the expected 32000 B/s.
    /// </summary>
    public const int DefaultThresholdBytesPerSec = 131_072;

    private readonly record struct Sample(DateTime At, int Bytes);

    /// <summary>
    /// Samples stay in arrival order, so pruning from the head assumes timestamps never go
    /// backwards.
    /// </summary>
    private readonly Queue<Sample> _samples = new();
    private readonly int _thresholdBytesPerSec;
    private readonly TimeSpan _window;
    /// <summary>
    /// Running sum of the queued byte counts, kept in step with the queue on every enqueue and
    /// dequeue.
    /// </summary>
    private long _windowBytes;

    public int ThresholdBytesPerSec => _thresholdBytesPerSec;
    public TimeSpan Window => _window;

    public AudioBitrateGuard(int thresholdBytesPerSec = DefaultThresholdBytesPerSec, TimeSpan? window = null)
    {
        if (thresholdBytesPerSec <= 0) throw new ArgumentOutOfRangeException(nameof(thresholdBytesPerSec));
        _thresholdBytesPerSec = thresholdBytesPerSec;
        _window = window ?? DefaultWindow;
        if (_window <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(window));
    }

    /// <summary>
    /// Declared after the constructor but initialised at type load, so the constructor can use it.
    /// </summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Append a frame that VAD has called as speech. Returns whether the
    /// rolling-window byte-per-second average now exceeds the configured
    /// threshold — i.e. the caller should drop this frame instead of
    /// uploading.
    /// </summary>
    public bool Add(int bytes, DateTime nowUtc, out long bytesPerSec)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        // The new frame is counted before pruning, so it always falls inside the window.
        _samples.Enqueue(new Sample(nowUtc, bytes));
        _windowBytes += bytes;

        // Samples exactly at the cutoff are kept; only strictly older ones are dropped.
        var cutoff = nowUtc - _window;
        while (_samples.Count > 0 && _samples.Peek().At < cutoff)
        {
            var old = _samples.Dequeue();
            _windowBytes -= old.Bytes;
        }

        // Divides by the whole window, not the elapsed time: 200000 bytes in a 5 s window gives
        // 40000 B/s even if they arrived within 1 s, so the average stays low until the window
        // fills.
        bytesPerSec = (long)(_windowBytes / _window.TotalSeconds);
        return bytesPerSec > _thresholdBytesPerSec;
    }

    /// <summary>
    /// Call between sessions so earlier audio does not count toward the next average.
    /// </summary>
    public void Reset()
    {
        _samples.Clear();
        _windowBytes = 0;
    }
}
