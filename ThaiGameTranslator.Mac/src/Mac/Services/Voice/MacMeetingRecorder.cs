using System.Buffers.Binary;
using System.Diagnostics;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// Records meetings to disk while (or without) the realtime pipeline.
///
/// Two modes:
///
///  - CONTINUOUS: the microphone is ALWAYS captured and written into the
///    recording, even when the realtime pipeline isn't running. System audio,
///    when available, is mixed in from the realtime capture.
///
///  - SYS-DIRECT FALLBACK: if the realtime system-audio stream goes silent for
///    <see cref="SystemFallbackDelay"/> while a recording is active, the recorder
///    opens its own system-audio stream and writes that instead of silence. When
///    the realtime capture comes back the fallback is dropped, so the two never
///    both feed (which would double system audio).
///
/// Format: 16 kHz · mono · 16-bit WAV.
/// </summary>
public sealed class MacMeetingRecorder : IDisposable
{
    private const int SampleRate = 16000;
    private const int FrameMs = 50;                                   // one clock tick
    /// <summary>
    /// 16000 samples/s × 50 ms = 800 samples, and at 2 bytes each that is 1600 bytes per tick.
    /// </summary>
    private const int FrameBytes = SampleRate * FrameMs / 1000 * 2;   // 1600 B = 800 int16
    private const int MaxBufferedBytes = FrameBytes * 100;            // 5 s safety bound

    private readonly Action<string>? _log;
    private readonly Func<IAudioFrameSource>? _systemFallbackFactory;
    private readonly Func<IAudioFrameSource>? _microphoneFactory;
    private FileStream? _file;
    private Timer? _pump;
    private IAudioFrameSource? _micStream;
    private IAudioFrameSource? _systemSource;            // realtime system-audio capture
    private IAudioFrameSource? _fallback;                // own system-direct capture
    private bool _fallbackStarting;                      // a fallback open is in flight
    private long _fallbackRetryAtMs;                     // don't retry a failed open for 10 s
    private long _fallbackBytesTotal;                    // system bytes the fallback gave us
    private int _fallbackStarts;                         // times the fallback was opened
    private long _dataBytes;                             // PCM bytes written so far
    private long _micBytesTotal;
    private long _sysBytesTotal;
    private long _lastStatsMs;
    private double _lastRms;
    private bool _pumpBusy;
    private readonly object _lock = new();

    private readonly Queue<byte> _mic = new();
    private readonly Queue<byte> _sys = new();

    private long _lastSharedFrameMs = -1;
    private readonly Stopwatch _clock = new();

    /// <summary>
    /// How long the realtime system audio must be silent before the recorder opens
    /// its own system-direct capture.
    /// </summary>
    public TimeSpan SystemFallbackDelay { get; init; } = TimeSpan.FromSeconds(3);

    public MacMeetingRecorder(
        Action<string>? log = null,
        Func<IAudioFrameSource>? systemAudioFallback = null,
        Func<IAudioFrameSource>? microphoneFactory = null)
    {
        _log = log;
        _systemFallbackFactory = systemAudioFallback;
        _microphoneFactory = microphoneFactory;
    }

    /// <summary>True while the recorder has opened its own system-direct capture.</summary>
    public bool SystemFallbackActive { get { lock (_lock) return _fallback != null; } }

    /// <summary>Bytes the fallback capture has delivered.</summary>
    public long SystemFallbackBytes { get { lock (_lock) return _fallbackBytesTotal; } }

    /// <summary>How many times the fallback has been opened.</summary>
    public int SystemFallbackStarts { get { lock (_lock) return _fallbackStarts; } }

    public string? FilePath { get; private set; }
    public bool IsRecording { get { lock (_lock) return _file != null; } }

    /// <summary>
    /// The microphone the recorder is capturing, so the caller can feed its
    /// level / VAD events to the UI while the recording is running.
    ///
    /// This is the same MacAudioStream instance the recorder reads frames from —
    /// the microphone is NOT duplicated when a recording starts.
    /// </summary>
    public MacAudioStream? Microphone => _micStream as MacAudioStream;

    /// <summary>The microphone through the platform-neutral capture interface.</summary>
    public IAudioFrameSource? MicrophoneSource => _micStream;

    /// <summary>Bytes of audio written so far (50 ms granularity).</summary>
    public long DataBytes => Interlocked.Read(ref _dataBytes);

    /// <summary>Microphone bytes that went into the file.</summary>
    public long MicBytes { get { lock (_lock) return _micBytesTotal; } }

    /// <summary>System-audio bytes that went into the file.</summary>
    public long SystemBytes { get { lock (_lock) return _sysBytesTotal; } }

    /// <summary>Last 50 ms mixed RMS, for the recorder chip.</summary>
    public double LastRms { get { lock (_lock) return _lastRms; } }

    /// <summary>
    /// Start the recording.
    ///
    /// <paramref name="systemSource"/> may be null (no capture device yet) — the
    /// recording then runs microphone-only and the sys-direct fallback supplies
    /// system audio when the realtime stream never delivers any.
    ///
    /// The WAV writer is opened SYNCHRONOUSLY, so a call to <see cref="Stop"/> that
    /// races in right after can't run before the writer exists.
    /// </summary>
    public async Task<bool> StartAsync(string filePath, IAudioFrameSource? systemSource, bool includeMicrophone = true)
    {
        lock (_lock)
        {
            // A second Start while recording is treated as success and leaves the running
            // recording untouched.
            if (_file != null) return true;
            try
            {
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                _file = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                // The header goes in with zero sizes so the file is a valid WAV even if it is
                // never patched; Teardown rewrites it with the real data length.
                _file.Write(Header(0));           // placeholder sizes, patched on Stop
                _file.Flush();
                FilePath = filePath;
                _dataBytes = 0;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[mac-voice] [meeting] mixed recording failed to open writer: {ex.Message}");
                _file = null;
                return false;
            }
        }

        var anySource = false;

        // The microphone's native start can block, so it stays outside the lock.
        if (includeMicrophone)
        {
            IAudioFrameSource? mic = null;
            try
            {
                mic = _microphoneFactory?.Invoke()
                    ?? MacAudioStream.Microphone(null, SampleRate, _log);
                mic.FrameAvailable += OnMicFrame;
                if (mic is MacAudioStream macStream)
                    await macStream.StartAsync();
                else
                    await Task.Run(mic.Start);
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[mac-voice] [meeting] mic capture failed (continuing with system audio): {ex.Message}");
                if (mic != null) ReleaseLateMicrophone(mic);
                mic = null;
            }

            // Stop can run while the microphone is starting. The mic is attached only if the
            // writer still exists; otherwise this call returns false and the mic is released.
            if (mic != null)
            {
                var attach = false;
                lock (_lock)
                {
                    attach = _file != null;
                    if (attach) _micStream = mic;
                }
                if (!attach)
                {
                    ReleaseLateMicrophone(mic);
                    _log?.Invoke("[mac-voice] [meeting] stopped while the microphone was starting — microphone released, recording not started");
                    return false;
                }
                anySource = true;
            }
        }

        // The writer must still be open — Stop may have run during the awaits above.
        lock (_lock)
        {
            if (_file == null)
            {
                _log?.Invoke("[mac-voice] [meeting] stopped while starting — recording not started");
                return false;
            }

            if (systemSource != null)
            {
                systemSource.FrameAvailable += OnSystemFrame;
                _systemSource = systemSource;
                anySource = true;
            }

            if (anySource)
            {
                // The clock restarts here so the silence and retry timings are measured from when
                // the pump began, not from construction.
                _clock.Restart();
                _lastSharedFrameMs = -1;
                _pump = new Timer(_ => Pump(), null, FrameMs, FrameMs);
            }
        }

        if (!anySource)
        {
            _log?.Invoke("[mac-voice] [meeting] no audio source available — aborting mixed recording");
            Teardown();
            return false;
        }

        _log?.Invoke($"[mac-voice] [meeting] mixed recording started path={filePath} " +
                  $"mic={_micStream != null} system={_systemSource != null} " +
                  $"systemFallback={(_systemFallbackFactory != null ? $"after {SystemFallbackDelay.TotalSeconds:0.#} s silent" : "off")}");
        return true;
    }

    /// <summary>
    /// Release a microphone that turned out to be unneeded (the recording stopped
    /// while it was still starting). <paramref name="mic"/> was NEVER attached to
    /// the recording, so this must not touch <see cref="_micStream"/> — doing so
    /// could clear a DIFFERENT, live microphone attached by a newer take.
    /// </summary>
    private void ReleaseLateMicrophone(IAudioFrameSource mic)
    {
        mic.FrameAvailable -= OnMicFrame;
        try { mic.Stop(); } catch { /* ignore */ }
        try { mic.Dispose(); } catch { /* ignore */ }
    }

    // ---------------- capture callbacks ----------------

    private void OnMicFrame(byte[] frame, int len) => Enqueue(_mic, frame, len);

    private void OnSystemFrame(byte[] frame, int len)
    {
        if (len <= 0) return;
        lock (_lock)
        {
            if (_file == null) return;
            _lastSharedFrameMs = _clock.ElapsedMilliseconds;
        }
        Enqueue(_sys, frame, len);
    }

    private void OnFallbackFrame(byte[] frame, int len)
    {
        if (len <= 0) return;
        lock (_lock)
        {
            if (_file == null) return;
            // The realtime capture has been heard again — drop the fallback so the
            // two never both feed (a device change can leave it silent briefly,
            // hence the recent-frame guard rather than "ever heard").
            if (_lastSharedFrameMs >= 0 && _clock.ElapsedMilliseconds - _lastSharedFrameMs < 250)
                return;
            _fallbackBytesTotal += len;
        }
        Enqueue(_sys, frame, len);
    }

    // ---------------- sys-direct fallback ----------------

    /// <summary>
    /// Called under _lock while a recording is active. Decides whether to open or
    /// drop the fallback capture. The actual start/dispose runs off the lock so the
    /// capture callback is never blocked.
    /// </summary>
    private void CheckSystemFallbackLocked(long nowMs)
    {
        if (_systemFallbackFactory == null || _file == null) return;

        // With no realtime frame ever heard, silence is counted from the clock restart at start,
        // so the fallback opens SystemFallbackDelay into the recording.
        var silentMs = _lastSharedFrameMs < 0 ? nowMs : nowMs - _lastSharedFrameMs;

        if (_fallback == null)
        {
            // _fallbackStarting keeps a second open from being queued while the first is in
            // flight, and _fallbackRetryAtMs spaces failed opens 10 s apart.
            if (_fallbackStarting || nowMs < _fallbackRetryAtMs) return;
            if (silentMs < SystemFallbackDelay.TotalMilliseconds) return;
            // The flag is set under the lock before Task.Run, and StartFallbackAsync clears it on
            // both success and failure, so it can't stay set.
            _fallbackStarting = true;
            _fallbackStarts++;
            _log?.Invoke($"[mac-voice] [meeting] realtime system audio silent for {silentMs} ms " +
                      $"— recording system audio directly");
            _ = Task.Run(StartFallbackAsync);
            return;
        }

        // Active fallback + realtime recovered → switch back to the shared stream.
        if (_lastSharedFrameMs >= 0 && silentMs < 1000)
        {
            // _fallback is cleared under the lock and the capture is released on a pool thread,
            // because Stop or Dispose can block the pump thread.
            var dead = _fallback;
            _fallback = null;
            _log?.Invoke($"[mac-voice] [meeting] realtime system audio is delivering " +
                      $"— own system capture dropped (it gave {_fallbackBytesTotal} bytes)");
            _ = Task.Run(() => ReleaseFallback(dead));
        }
    }

    private async Task StartFallbackAsync()
    {
        IAudioFrameSource? source = null;
        try
        {
            source = _systemFallbackFactory!();
            source.FrameAvailable += OnFallbackFrame;
            if (source is MacAudioStream macStream)
                await macStream.StartAsync().ConfigureAwait(false);
            else
                source.Start();

            bool closed;
            lock (_lock)
            {
                _fallbackStarting = false;
                // Stop or a recovered realtime stream may have happened while the open was
                // awaited; in both cases the new capture is released rather than attached.
                closed = _file == null
                         || (_lastSharedFrameMs >= 0 && _clock.ElapsedMilliseconds - _lastSharedFrameMs < 1000);
                if (!closed) _fallback = source;
            }
            if (closed)
            {
                ReleaseFallback(source);
                return;
            }
            _log?.Invoke("[mac-voice] [meeting] own system capture started");
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                _fallbackStarting = false;
                _fallbackRetryAtMs = _clock.ElapsedMilliseconds + 10_000;
            }
            _log?.Invoke($"[mac-voice] [meeting] own system capture failed (retry in 10 s): {ex.Message}");
            if (source != null) ReleaseFallback(source);
        }
    }

    private void ReleaseFallback(IAudioFrameSource source)
    {
        source.FrameAvailable -= OnFallbackFrame;
        try { source.Stop(); } catch { /* ignore */ }
        try { source.Dispose(); } catch { /* ignore */ }
    }

    // ---------------- pump ----------------

    private void Enqueue(Queue<byte> q, byte[] frame, int len)
    {
        if (len <= 0) return;
        lock (_lock)
        {
            if (_file == null) return;
            for (int i = 0; i < len; i++) q.Enqueue(frame[i]);
            // bound memory: drop the oldest audio if a source runs way ahead
            while (q.Count > MaxBufferedBytes) q.Dequeue();
        }
    }

    /// <summary>
    /// Emit one 50 ms mixed frame: mix the microphone with system audio when it
    /// has data; the header is patched at Stop.
    /// </summary>
    private void Pump(bool final = false)
    {
        lock (_lock)
        {
            // _pumpBusy skips a tick that arrives while an earlier one is still running on this
            // thread; other ticks already block on _lock.
            if (_file == null || _pumpBusy) return;
            _pumpBusy = true;
            try
            {
                // A source contributes only once a whole 1600-byte frame is queued; a shorter
                // remainder waits for the next tick instead of being padded with zeros. The final
                // call at Stop takes the remainder too ("& ~1" rounds down to a whole sample).
                var micAvail = _mic.Count >= FrameBytes ? FrameBytes : final ? _mic.Count & ~1 : 0;
                var sysAvail = _sys.Count >= FrameBytes ? FrameBytes : final ? _sys.Count & ~1 : 0;
                _micBytesTotal += micAvail;
                _sysBytesTotal += sysAvail;

                var nowMs = _clock.ElapsedMilliseconds;
                // The fallback check runs on every tick, including empty ones, so silence alone
                // can still trigger opening the own system capture.
                if (!final) CheckSystemFallbackLocked(nowMs);

                // Nothing is written when neither queue holds a whole frame, so file time only
                // advances while some source delivers; a partial remainder stays queued for the
                // next tick.
                if (micAvail == 0 && sysAvail == 0)
                {
                    MaybeLogStats(nowMs);
                    return;
                }

                var mixed = new byte[FrameBytes];
                long sumSq = 0;
                long used = 0;
                for (int i = 0; i < FrameBytes; i += 2)
                {
                    // Samples are little-endian int16 rebuilt from two dequeued bytes; micAvail
                    // and sysAvail are even, so a pair is never split across frames.
                    int m = i < micAvail ? (short)(_mic.Dequeue() | (_mic.Dequeue() << 8)) : 0;
                    short s = i < sysAvail ? (short)(_sys.Dequeue() | (_sys.Dequeue() << 8)) : (short)0;
                    // Summing two int16 values can exceed the 16-bit range, e.g. 30000 + 10000 =
                    // 40000, which is clamped to 32767 instead of wrapping to a negative sample.
                    int mix = Math.Clamp(m + s, short.MinValue, short.MaxValue);
                    BinaryPrimitives.WriteInt16LittleEndian(mixed.AsSpan(i), (short)mix);
                    sumSq += (long)mix * mix;
                    used++;
                }

                // RMS over what this 50 ms actually wrote — silence frames included,
                // so the chip reads "live but quiet" rather than frozen.
                _lastRms = Math.Sqrt(sumSq / (double)Math.Max(1, used));

                _file.Write(mixed);
                _file.Flush();
                // The counter grows a full frame per tick, so DataBytes is always a multiple of
                // 1600.
                _dataBytes += FrameBytes;

                MaybeLogStats(nowMs);
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[mac-voice] [meeting] mixed recording pump error: {ex.Message}");
            }
            finally { _pumpBusy = false; }
        }
    }

    private void MaybeLogStats(long nowMs)
    {
        if (nowMs - _lastStatsMs < 5000) return;
        _lastStatsMs = nowMs;
        _log?.Invoke($"[mac-voice] [meeting-rec] stats mode=continuous micBytes={_micBytesTotal} sysBytes={_sysBytesTotal} " +
                  $"written={_dataBytes} lastRms={_lastRms:F0} micLive={_micStream != null} sysLive={_systemSource != null} " +
                  $"ownSystem={_fallback != null} ownSystemBytes={_fallbackBytesTotal}");
    }

    // ---------------- stop ----------------

    public void Stop() => Teardown();

    public void Dispose() => Teardown();

    private void Teardown()
    {
        Timer? pump;
        IAudioFrameSource? mic, sys, fb;

        lock (_lock)
        {
            // Fields are swapped out under the lock but the sources are disposed outside it,
            // because Stop or Dispose can block and capture callbacks take the same lock.
            pump = _pump; _pump = null;
            mic = _micStream; _micStream = null;
            sys = _systemSource; _systemSource = null;
            fb = _fallback; _fallback = null;
        }

        try { pump?.Dispose(); } catch { }
        if (mic != null)
        {
            mic.FrameAvailable -= OnMicFrame;
            try { mic.Dispose(); } catch { }
        }
        // The realtime system source only gets unsubscribed, never stopped or disposed, because
        // the recorder did not create it.
        if (sys != null) sys.FrameAvailable -= OnSystemFrame;
        if (fb != null) ReleaseFallback(fb);

        lock (_lock)
        {
            // What is still queued is written before the header patch; the last frame is padded
            // with zeros.
            while (_file != null && (_mic.Count > 1 || _sys.Count > 1)) Pump(final: true);
            var f = _file;
            // Clearing _file first makes every callback, Enqueue and Pump return early from now
            // on, so nothing is written behind the header patch or re-queued after the queues are
            // cleared below.
            _file = null;
            if (f == null) return;
            try
            {
                f.Seek(0, SeekOrigin.Begin);
                f.Write(Header(_dataBytes));
                f.Flush();
            }
            catch (Exception ex)
            {
                _log?.Invoke("[mac-voice] [meeting] wav header patch failed: " + ex.Message);
            }
            finally
            {
                try { f.Dispose(); } catch { }
            }
            _mic.Clear();
            _sys.Clear();
            _log?.Invoke($"[mac-voice] [meeting] mixed recording stopped path={FilePath} dataBytes={_dataBytes} " +
                      $"seconds={_dataBytes / (double)(SampleRate * 2):F1}");
        }
    }

    private static byte[] Header(long dataBytes)
    {
        var h = new byte[44];
        var s = h.AsSpan();
        // 2147483611 is int.MaxValue minus 36, so the RIFF size 36 + size can't overflow Int32;
        // recordings beyond about 37 hours get a clamped header while the data keeps going.
        var size = (int)Math.Min(dataBytes, 2147483611);
        "RIFF"u8.CopyTo(s); BinaryPrimitives.WriteInt32LittleEndian(s[4..], 36 + size);
        "WAVE"u8.CopyTo(s[8..]);
        "fmt "u8.CopyTo(s[12..]); BinaryPrimitives.WriteInt32LittleEndian(s[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(s[20..], 1);                 // PCM
        BinaryPrimitives.WriteInt16LittleEndian(s[22..], 1);                 // mono
        BinaryPrimitives.WriteInt32LittleEndian(s[24..], SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(s[28..], SampleRate * 2);    // byte rate
        BinaryPrimitives.WriteInt16LittleEndian(s[32..], 2);                 // block align
        BinaryPrimitives.WriteInt16LittleEndian(s[34..], 16);                // bits/sample
        "data"u8.CopyTo(s[36..]); BinaryPrimitives.WriteInt32LittleEndian(s[40..], size);
        return h;
    }
}
