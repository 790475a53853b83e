using System;
using System.Buffers.Binary;
using System.Threading;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Deterministic <see cref="IAudioFrameSource"/> producing continuous 50ms frames of a known
/// amplitude pattern.
/// </summary>
internal sealed class FakeAudioSource : IAudioFrameSource
{
    private readonly short _amplitude;
    private readonly int _startDelayMs;
    private System.Threading.Timer? _timer;
    private System.Action<byte[], int>? _frame;

    public bool Disposed { get; private set; }

    /// <summary>
    /// Gates <see cref="Tick"/>: when false, no frames are delivered.
    /// </summary>
    public bool Delivering { get; set; } = true;

    /// <summary>
    /// When set, <see cref="Start"/> throws it.
    /// </summary>
    public Exception? StartFailure { get; init; }

    // Raised synchronously on the caller's thread.
    public event System.Action<System.Exception>? CaptureFailed;

    public void RaiseCaptureFailed(System.Exception ex)
    {
        // Delivery is switched off before handlers run, so no further frames arrive after a
        // reported failure even though the timer keeps firing.
        Delivering = false;
        CaptureFailed?.Invoke(ex);
    }

    public FakeAudioSource(string name, short amplitude, int startDelayMs = 0)
    {
        Name = name;
        _amplitude = amplitude;
        _startDelayMs = startDelayMs;
    }

    public string Name { get; }

    public bool IsRunning => _timer is not null;

    public int SampleRate => 16000;

    public int Channels => 1;

    /// <summary>Attached-consumer count.</summary>
    public int FrameSubscribers => _frame?.GetInvocationList().Length ?? 0;

    public event Action<byte[], int>? FrameAvailable
    {
        add => _frame += value;
        remove => _frame -= value;
    }

    public void Start()
    {
        // Deliberate sleep modelling the latency of a real device start.
        if (_startDelayMs > 0) Thread.Sleep(_startDelayMs);
        // The disposed check follows the sleep, so a dispose during the simulated delay still
        // makes Start throw.
        if (Disposed) throw new ObjectDisposedException(Name);
        if (StartFailure is not null) throw StartFailure;
        // Idempotent while running: a second Start keeps the existing timer; first frame fires
        // immediately, then every 50ms.
        _timer ??= new System.Threading.Timer(_ => Tick(), null, 0, 50);
    }

    private void Tick()
    {
        if (!Delivering) return;
        // 16000 samples/s × 0.05 s = 800 samples, × 2 bytes each = 1600 bytes.
        var frame = new byte[1600]; // 800 samples @ 16kHz = 50ms mono int16
        for (var i = 0; i < 800; i++)
        {
            // Alternating runs of +amplitude / -amplitude, 20 samples each.
            var sample = (i / 20) % 2 == 0 ? _amplitude : unchecked((short)-_amplitude);
            BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(i * 2), sample);
        }
        _frame?.Invoke(frame, frame.Length);
    }

    public void Stop()
    {
        // Exchange makes Stop idempotent and lets Start create a fresh timer afterwards.
        System.Threading.Interlocked.Exchange(ref _timer, null)?.Dispose();
    }

    public void Dispose()
    {
        Stop();
        // Set after stopping, so no timer outlives a disposed source.
        Disposed = true;
    }
}
