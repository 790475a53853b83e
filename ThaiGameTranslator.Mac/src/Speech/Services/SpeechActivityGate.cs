namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Decides whether audio frames leaving capture should be forwarded to the
/// backend, so that long stretches of background music are not sent for
/// translation.
///
/// The gate is a four-state machine:
///
///   <code>
///   Closed      --speech-------------------------------&gt; MaybeSpeech
///   MaybeSpeech --speech for speechStartRequiredMs-----&gt; Open
///   MaybeSpeech --non-speech---------------------------&gt; Closed
///   Open        --non-speech---------------------------&gt; Hangover
///   Hangover    --speech-------------------------------&gt; Open
///   Hangover    --hangover elapsed without speech------&gt; Closed
///   </code>
///
/// When in <c>Open</c>, frames flow 1:1 out of <see cref="Process"/>.
/// When we drop to <c>Hangover</c>, frames also flow — this preserves a
/// short tail after the last speech frame so a closing syllable still
/// reaches the model. When the hangover window elapses without renewed
/// speech, we move to <c>Closed</c> and start dropping frames.
///
/// Pre-roll: the most recent N ms of frames are kept in a buffer. When the
/// gate transitions MaybeSpeech → Open, the buffer is flushed FIRST so the
/// onset of speech is not clipped.
///
/// The gate never emits frames of a different size — every emitted buffer
/// is either the raw capture frame as-is, or a pre-roll frame that was
/// recorded as the raw capture frame.
/// </summary>
public sealed class SpeechActivityGate : IDisposable
{
    private readonly SpeechActivityGateOptions _options;
    private readonly ISpeechActivityDetector _detector;
    private readonly Action<string>? _logger;
    private readonly Queue<byte[]> _preRoll = new();
    private int _preRollBytes;
    private readonly int _preRollCapacityBytes;
    private byte[] _vadAccum;
    private int _vadAccumLen;
    private readonly int _vadFrameBytes;
    private readonly int _bytesPerMs;

    private SpeechGateState _state = SpeechGateState.Closed;
    private int _maybeSpeechSinceMs;
    private int _hangoverRemainingMs;
    private bool _everOpened;

    // Rolling stats. _statsTickStartMs is the Environment.TickCount64 at
    // the last sample — the counters accumulate since then and are reset
    // when sampled. SampleStats and Reset move _statsTickStartMs. The
    // cadence comes from the caller; if they stop reading stats, numbers
    // just get bigger until sampled again.
    private long _statsTickStartMs = Environment.TickCount64;
    private long _capturedBytesSinceTick;
    private long _sentBytesSinceTick;
    private long _droppedFramesSinceTick;
    private long _sentFramesSinceTick;
    private int _vadSpeechFramesSinceTick;     // frames where IsSpeech() was true
    private int _vadTotalFramesSinceTick;

    /// <summary>Current state. Read-only from caller; use Process to drive.</summary>
    public SpeechGateState State => _state;

    /// <summary>
    /// True once the gate has been Open at least once in this session. Lets
    /// callers differentiate "waiting for first speech" from "silently idle
    /// mid-session" for UX (e.g. the Thai overlay status text).
    /// </summary>
    public bool EverOpened => _everOpened;

    /// <summary>Options the gate was built with — exposed for diagnostics.</summary>
    public SpeechActivityGateOptions Options => _options;

    /// <summary>
    /// Fires on every state transition. Subscribers do not need to filter
    /// no-op transitions — the event is only raised when <see cref="State"/>
    /// actually changes.
    /// </summary>
    public event Action<SpeechGateState>? StateChanged;

    public SpeechActivityGate(
        SpeechActivityGateOptions options,
        ISpeechActivityDetector detector,
        Action<string>? logger = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _logger = logger;

        // Byte counts are turned into milliseconds with the options' rate, so the detector must
        // measure frames at the same rate.
        if (detector.SampleRate != options.SampleRate)
            throw new ArgumentException(
                $"detector sample rate {detector.SampleRate} != options sample rate {options.SampleRate}");

        _vadFrameBytes = detector.RequiredFrameBytes;
        // Integer division. For example, 16000 Hz × 1 channel × 2 bytes / 1000 gives 32 bytes per
        // millisecond.
        _bytesPerMs = options.SampleRate * options.Channels * options.BytesPerSample / 1000;
        // Pre-roll is limited by bytes, not frames. For example, 300 ms × 32 gives 9600 bytes.
        _preRollCapacityBytes = options.PreRollMs * _bytesPerMs;
        // Allocate room for one VAD frame worth of carry-over plus buffering.
        _vadAccum = new byte[_vadFrameBytes * 4];
    }

    /// <summary>
    /// Called for every captured frame. Runs VAD, advances the state
    /// machine, and returns the frames that SHOULD be forwarded to the
    /// backend. Frames returned are always raw capture buffers (or pre-roll
    /// replays of them), in chronological order.
    /// </summary>
    public IReadOnlyList<byte[]> Process(byte[] frame)
    {
        // Null or empty frames return nothing and touch neither the stats nor the state, so they
        // are not counted as dropped.
        if (frame is null || frame.Length == 0) return Array.Empty<byte[]>();

        Interlocked.Add(ref _capturedBytesSinceTick, frame.Length);

        // Pre-roll always buffers raw frames regardless of gate state. The
        // flush on MaybeSpeech→Open hands out the buffer in chronological order.
        EnqueuePreRoll(frame);

        var hasSpeech = RunVadOnFrame(frame);
        // Integer division truncates. At 32 bytes/ms a 640-byte frame counts as 20 ms, and a frame
        // shorter than 1 ms counts as 0 ms.
        var frameDurationMs = frame.Length / _bytesPerMs; // approximate; fine for timer purposes

        var toForward = AdvanceStateMachine(frame, hasSpeech, frameDurationMs);

        foreach (var out_ in toForward)
        {
            Interlocked.Add(ref _sentBytesSinceTick, out_.Length);
            Interlocked.Increment(ref _sentFramesSinceTick);
        }
        // One count per call that forwards nothing, including frames held while in MaybeSpeech.
        if (toForward.Count == 0)
            Interlocked.Increment(ref _droppedFramesSinceTick);

        return toForward;
    }

    /// <summary>
    /// Returns the rolling stats snapshot. The method resets its internal
    /// counters so successive samples compute bytes-per-second rather than
    /// cumulative totals.
    /// </summary>
    public StatsSnapshot SampleStats()
    {
        var nowMs = Environment.TickCount64;
        var intervalMs = nowMs - _statsTickStartMs;
        // Two samples in the same tick would give a zero interval; it is clamped to 1 ms.
        if (intervalMs <= 0) intervalMs = 1; // guard against divide-by-zero at startup

        var captured = Interlocked.Exchange(ref _capturedBytesSinceTick, 0);
        var sent = Interlocked.Exchange(ref _sentBytesSinceTick, 0);
        var dropped = Interlocked.Exchange(ref _droppedFramesSinceTick, 0);
        var sentFrames = Interlocked.Exchange(ref _sentFramesSinceTick, 0);
        var vadSpeech = Interlocked.Exchange(ref _vadSpeechFramesSinceTick, 0);
        var vadTotal = Interlocked.Exchange(ref _vadTotalFramesSinceTick, 0);

        // The new interval starts at the moment of this sample, so the next rates cover only the
        // time since now.
        _statsTickStartMs = nowMs;

        // For example, 96000 bytes captured over 2000 ms gives 48000 bytes per second.
        var capturedBytesPerSec = (long)(captured * 1000.0 / intervalMs);
        var sentBytesPerSec = (long)(sent * 1000.0 / intervalMs);
        var vadSpeechRatio = vadTotal > 0 ? (double)vadSpeech / vadTotal : 0;
        // This is the average over forwarded frames only, including pre-roll replays.
        var avgFrameBytes = sentFrames > 0 ? (double)sent / sentFrames : 0;

        return new StatsSnapshot(
            CapturedBytesPerSec: capturedBytesPerSec,
            SentBytesPerSec: sentBytesPerSec,
            VadSpeechRatio: vadSpeechRatio,
            State: _state,
            DroppedFrames: dropped,
            AverageFrameBytes: avgFrameBytes,
            IntervalMs: intervalMs);
    }

    /// <summary>
    /// Clears transient state so a new session starts from Closed with an
    /// empty pre-roll buffer.
    /// </summary>
    public void Reset()
    {
        _preRoll.Clear();
        _preRollBytes = 0;
        // Partial VAD bytes from the previous session are discarded so they cannot join the first
        // frame of the next one.
        _vadAccumLen = 0;
        _maybeSpeechSinceMs = 0;
        _hangoverRemainingMs = 0;
        _everOpened = false;
        Interlocked.Exchange(ref _capturedBytesSinceTick, 0);
        Interlocked.Exchange(ref _sentBytesSinceTick, 0);
        Interlocked.Exchange(ref _droppedFramesSinceTick, 0);
        Interlocked.Exchange(ref _sentFramesSinceTick, 0);
        _vadSpeechFramesSinceTick = 0;
        _vadTotalFramesSinceTick = 0;
        _statsTickStartMs = Environment.TickCount64;
        // Fires StateChanged only if the gate was not already Closed.
        TransitionTo(SpeechGateState.Closed);
    }

    public void Dispose()
    {
        // Errors from the detector's Dispose are swallowed so disposing the gate never throws.
        try { _detector.Dispose(); } catch { /* best-effort */ }
    }

    // -----------------------------------------------------------------------
    // Internals
    // -----------------------------------------------------------------------

    private void EnqueuePreRoll(byte[] frame)
    {
        _preRoll.Enqueue(frame);
        _preRollBytes += frame.Length;
        // Oldest frames are dropped until the pre-roll fits, but the newest frame always stays,
        // even if it alone exceeds the capacity.
        while (_preRollBytes > _preRollCapacityBytes && _preRoll.Count > 1)
        {
            var dropped = _preRoll.Dequeue();
            _preRollBytes -= dropped.Length;
        }
    }

    private List<byte[]> FlushPreRoll()
    {
        var result = new List<byte[]>(_preRoll.Count);
        while (_preRoll.Count > 0) result.Add(_preRoll.Dequeue());
        // The queue is now empty, so the byte count must return to zero to keep matching it.
        _preRollBytes = 0;
        return result;
    }

    private bool RunVadOnFrame(byte[] frame)
    {
        var anySpeech = false;
        // The accumulator holds leftover bytes from earlier frames, so the detector always sees
        // fixed-size chunks that may span capture frame boundaries.
        EnsureAccumCapacity(_vadAccumLen + frame.Length);
        Buffer.BlockCopy(frame, 0, _vadAccum, _vadAccumLen, frame.Length);
        _vadAccumLen += frame.Length;

        var offset = 0;
        // The result is true if any whole VAD chunk completed by this frame is speech. If no chunk
        // completes, the frame counts as non-speech.
        while (_vadAccumLen - offset >= _vadFrameBytes)
        {
            var span = new ReadOnlySpan<byte>(_vadAccum, offset, _vadFrameBytes);
            _vadTotalFramesSinceTick++;
            if (_detector.IsSpeech(span))
            {
                _vadSpeechFramesSinceTick++;
                anySpeech = true;
            }
            offset += _vadFrameBytes;
        }

        if (offset > 0)
        {
            var leftover = _vadAccumLen - offset;
            // The unused tail moves to the front so the next frame appends after it. The copy
            // stays within one array and overlaps, which Buffer.BlockCopy handles.
            if (leftover > 0) Buffer.BlockCopy(_vadAccum, offset, _vadAccum, 0, leftover);
            _vadAccumLen = leftover;
        }
        return anySpeech;
    }

    private void EnsureAccumCapacity(int needed)
    {
        if (_vadAccum.Length >= needed) return;
        // The buffer at least doubles, so repeated small growths do not copy on every frame.
        var newBuf = new byte[Math.Max(_vadAccum.Length * 2, needed)];
        Buffer.BlockCopy(_vadAccum, 0, newBuf, 0, _vadAccumLen);
        _vadAccum = newBuf;
    }

    /// <summary>
    /// State-transition function. Returns the list of frames to forward, in
    /// chronological order. The frame we just received is forwarded in Open
    /// and Hangover, and as part of the flushed pre-roll when MaybeSpeech is
    /// promoted to Open; otherwise it only stays in the pre-roll buffer.
    /// </summary>
    private List<byte[]> AdvanceStateMachine(byte[] frame, bool hasSpeech, int frameDurationMs)
    {
        var forward = new List<byte[]>(1);

        switch (_state)
        {
            case SpeechGateState.Closed:
                if (hasSpeech)
                {
                    // Enter MaybeSpeech but do NOT send the frame yet. We've
                    // already added it to the pre-roll buffer, so a promote
                    // to Open flushes it all.
                    _maybeSpeechSinceMs = frameDurationMs;
                    TransitionTo(SpeechGateState.MaybeSpeech);
                }
                break;

            case SpeechGateState.MaybeSpeech:
                if (hasSpeech)
                {
                    _maybeSpeechSinceMs += frameDurationMs;
                    // If SpeechStartRequiredMs is no longer than one frame, a second speech frame
                    // is still needed, because Closed only moves to MaybeSpeech.
                    if (_maybeSpeechSinceMs >= _options.SpeechStartRequiredMs)
                    {
                        // Promote: flush pre-roll, which already holds this frame.
                        // _everOpened stays set for the rest of the session so
                        // subsequent Closed gaps still read as "speech seen"
                        // to the UX layer.
                        _everOpened = true;
                        // The current frame is not added separately; it is already the last item
                        // in the flushed pre-roll.
                        forward.AddRange(FlushPreRoll());
                        TransitionTo(SpeechGateState.Open);
                    }
                }
                else
                {
                    // One non-speech frame discards the whole onset count.
                    _maybeSpeechSinceMs = 0;
                    TransitionTo(SpeechGateState.Closed);
                }
                break;

            case SpeechGateState.Open:
                // The frame is forwarded even when it ends the speech, so the boundary frame is
                // not lost.
                forward.Add(frame);
                if (!hasSpeech)
                {
                    // The hangover restarts at its full length each time Open falls back to
                    // Hangover.
                    _hangoverRemainingMs = _options.SpeechEndHangoverMs;
                    TransitionTo(SpeechGateState.Hangover);
                }
                break;

            case SpeechGateState.Hangover:
                forward.Add(frame);
                if (hasSpeech)
                {
                    _hangoverRemainingMs = 0;
                    TransitionTo(SpeechGateState.Open);
                }
                else
                {
                    // At 20 ms frames, a 300 ms hangover forwards 15 non-speech frames before
                    // closing.
                    _hangoverRemainingMs -= frameDurationMs;
                    if (_hangoverRemainingMs <= 0)
                    {
                        // The pre-roll is emptied on closing, since its frames were already
                        // forwarded; it then collects afresh, so the next onset still has its lead-in.
                        _preRoll.Clear();
                        _preRollBytes = 0;
                        _maybeSpeechSinceMs = 0;
                        TransitionTo(SpeechGateState.Closed);
                    }
                }
                break;
        }

        return forward;
    }

    private void TransitionTo(SpeechGateState next)
    {
        // An unchanged state raises no event, as the StateChanged contract promises.
        if (_state == next) return;
        _state = next;
        try
        {
            // The state is updated before handlers run, so a handler reading State sees the new
            // value.
            StateChanged?.Invoke(next);
        }
        catch (Exception ex)
        {
            // A throwing handler is only logged, so Process still returns its frames and the state
            // change stands.
            _logger?.Invoke("SpeechActivityGate StateChanged threw: " + ex.Message);
        }
    }

    // ---- stats ----

    /// <summary>
    /// Point-in-time stats for the capture→send funnel, showing whether the
    /// gate is doing its job (sent bps &lt;&lt; captured bps while only
    /// background audio is playing).
    /// </summary>
    public sealed record StatsSnapshot(
        long CapturedBytesPerSec,
        long SentBytesPerSec,
        double VadSpeechRatio,
        SpeechGateState State,
        long DroppedFrames,
        double AverageFrameBytes,
        long IntervalMs);
}
