/*
 * Feeds PCM frames pushed in by a caller to subscribers of FrameAvailable. It reports a fixed 16
 * kHz mono format no matter what the frames contain. While stopped, pushed frames wait in a queue
 * capped at 50, with the oldest dropped first, and Start replays them in order. While running,
 * each frame is delivered at once on the pushing thread. One lock guards the flags, counters and
 * queue, but handlers are always invoked after the lock is released, and handler exceptions are
 * routed to CaptureFailed. Dispose is final: Start then throws and PushFrame returns false.
 */
using System.Collections.Generic;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// In-memory PCM frame source fed by browser audio instead of local capture
/// devices. Callers push PCM16-mono-16k frames and downstream transport
/// simply consumes <see cref="IAudioFrameSource"/>.
/// </summary>
public sealed class BrowserInboundAudioFrameSource : IAudioFrameSource, System.IDisposable
{
    private readonly object _lock = new object();
    private readonly System.Action<string>? _logger;
    private bool _running;
    private bool _disposed;
    private const int MaxPendingFrames = 50;
    private readonly Queue<byte[]> _pendingFrames = new Queue<byte[]>();
    /// <summary>
    /// These count only frames delivered live while running; replayed queued frames are not
    /// counted. Start resets them and Stop logs them.
    /// </summary>
    private long _framesPushed;
    private long _bytesPushed;

    public BrowserInboundAudioFrameSource(System.Action<string>? logger = null)
    {
        _logger = logger;
    }

    public bool IsRunning
    {
        get
        {
            lock (_lock)
            {
                return _running;
            }
        }
    }

    public int SampleRate => 16000;
    public int Channels => 1;

    public event System.Action<byte[], int>? FrameAvailable;
    public event System.Action<System.Exception>? CaptureFailed;

    public void Start()
    {
        List<byte[]> queued;
        lock (_lock)
        {
            if (_disposed)
            {
                throw new System.ObjectDisposedException(nameof(BrowserInboundAudioFrameSource));
            }

            if (_running)
            {
                return;
            }

            _running = true;
            _framesPushed = 0;
            _bytesPushed = 0;
            // The queue is copied and cleared under the lock but replayed outside it, so handlers
            // never run while the lock is held. A failing frame raises CaptureFailed without
            // stopping the rest of the replay.
            queued = new List<byte[]>(_pendingFrames);
            _pendingFrames.Clear();
        }

        _logger?.Invoke("[live-interpreter-inbound] browser audio source started");
        foreach (var frame in queued)
        {
            try
            {
                FrameAvailable?.Invoke(frame, frame.Length);
            }
            catch (System.Exception ex)
            {
                try { CaptureFailed?.Invoke(ex); } catch { }
            }
        }
    }

    public void Stop()
    {
        long countSnapshot;
        long bytesSnapshot;
        lock (_lock)
        {
            if (!_running)
            {
                return;
            }

            _running = false;
            countSnapshot = _framesPushed;
            bytesSnapshot = _bytesPushed;
            _pendingFrames.Clear();
        }

        _logger?.Invoke($"[live-interpreter-inbound] browser audio source stopped frames={countSnapshot} bytes={bytesSnapshot}");
    }

    public bool PushFrame(byte[] pcm, int count)
    {
        if (pcm is null || count <= 0)
        {
            return false;
        }

        bool dispatch;
        byte[] frameCopy;
        lock (_lock)
        {
            if (_disposed)
            {
                return false;
            }

            // A copy is made only when count is less than the array length. A full-length array is
            // passed on as is, so the caller must not reuse it. A count larger than the array
            // makes BlockCopy throw ArgumentException.
            frameCopy = (count == pcm.Length) ? pcm : new byte[count];
            if (!ReferenceEquals(frameCopy, pcm))
            {
                System.Buffer.BlockCopy(pcm, 0, frameCopy, 0, count);
            }

            dispatch = _running;
            if (!dispatch)
            {
                // Drops from the oldest end: with 50 frames already queued, the 51st push dequeues
                // the first, so the latest 50 are kept.
                while (_pendingFrames.Count >= MaxPendingFrames)
                {
                    _pendingFrames.Dequeue();
                }

                _pendingFrames.Enqueue(frameCopy);
                // Returns true for a frame that was only queued, even though no handler has
                // received it yet.
                return true;
            }
            if (dispatch)
            {
                _framesPushed++;
                _bytesPushed += count;
            }
        }

        try
        {
            FrameAvailable?.Invoke(frameCopy, frameCopy.Length);
        }
        catch (System.Exception ex)
        {
            try
            {
                CaptureFailed?.Invoke(ex);
            }
            catch
            {
                // Best-effort.
            }

            // False means a handler threw while the frame was being delivered, not that the frame
            // was rejected.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike Stop, this logs no counters and does not remove event subscribers.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _running = false;
            _disposed = true;
            _pendingFrames.Clear();
        }
    }
}
