using System.Globalization;
using ThaiGameTranslator.Speech.Services;
using Avalonia;
using Avalonia.Threading;
using System.Text.Json.Nodes;

namespace ThaiGameTranslator.Mac.Services.Native;

/// <summary>
/// Turns the helper's raw PCM chunks into fixed 50 ms S16LE mono frames and tracks one stream id at
/// a time; ids that are stopped or replaced are ignored through StreamSink.
/// </summary>
public sealed class MacAudioStream : IAudioFrameSource, IDisposable
{
    private const int FrameMs = 50;

    private readonly MacAudioSourceKind _kind;
    private readonly int? _pid;
    private readonly string? _deviceUid;
    private readonly bool _includeOwnApp;
    private readonly MacHelper _helper;
    private readonly Action<string> _log;
    private readonly object _lock = new();
    private readonly byte[] _pending;
    private int _pendingCount;

    private string? _streamId;
    /// <summary>
    /// Set by Detach and compared by StartAsync, so a start response that arrives after Stop() is
    /// treated as abandoned rather than as a failure.
    /// </summary>
    private string? _stoppedId; // last id we asked to stop, so a late "started" knows to abandon
    private bool _running;
    private bool _disposed;
    // written by callers, read on the capture path
    private volatile bool _suppressFrames;
    private double _level;
    private double _peak;
    private long _framesRead;

    // per-interval level stats, emitted from OnFrame
    private int _statsFrames;
    private int _statsSuppressed;
    private double _statsSumSquares;
    private long _statsSamples;
    private int _statsPeak;
    private long _statsStart = Environment.TickCount64;

    public MacAudioStream(MacAudioSourceKind kind, int? pid = null, string? deviceUid = null,
        int sampleRate = 16000, Action<string>? log = null, bool includeOwnApp = false,
        MacHelper? helper = null)
    {
        if (kind == MacAudioSourceKind.Application && pid is null)
            throw new ArgumentException("Application capture needs a pid", nameof(pid));
        // The range check also keeps FrameBytes positive; at 8000 Hz a frame is 800 bytes, at
        // 48000 Hz 4800.
        if (sampleRate is < 8000 or > 48000)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        _kind = kind;
        _pid = pid;
        _deviceUid = deviceUid;
        _includeOwnApp = includeOwnApp;
        SampleRate = sampleRate;
        _helper = helper ?? MacHelper.Shared;
        _log = log ?? MacHelper.DefaultLog;
        _pending = new byte[FrameBytes];
    }

    public static MacAudioStream SystemAudio(int sampleRate = 16000, Action<string>? log = null, MacHelper? helper = null)
        => new(MacAudioSourceKind.System, sampleRate: sampleRate, log: log, helper: helper);

    public static MacAudioStream ForApplication(int pid, int sampleRate = 16000, Action<string>? log = null, MacHelper? helper = null)
        => new(MacAudioSourceKind.Application, pid: pid, sampleRate: sampleRate, log: log, helper: helper);

    public static MacAudioStream Microphone(string? deviceUid = null, int sampleRate = 16000, Action<string>? log = null, MacHelper? helper = null)
        => new(MacAudioSourceKind.Microphone, deviceUid: deviceUid, sampleRate: sampleRate, log: log, helper: helper);

    // ---- IAudioFrameSource ----

    public MacAudioSourceKind Kind => _kind;
    public int SampleRate { get; }
    public int Channels => 1;
    /// <summary>50 ms, S16LE mono.</summary>
    public int FrameBytes => SampleRate * 2 * FrameMs / 1000;
    public bool IsRunning { get { lock (_lock) return _running; } }
    public double Level => Volatile.Read(ref _level);
    public double Peak => Volatile.Read(ref _peak);
    /// <summary>Drop the frames going to the recogniser while still measuring <see cref="Level"/>.</summary>
    public bool SuppressFrames { get => _suppressFrames; set => _suppressFrames = value; }

    public long FramesRead => Interlocked.Read(ref _framesRead);
    public string? LastError { get; private set; }

    public event Action<string>? Started;
    /// <summary>(bytes, length) -- the S16LE frame.</summary>
    public event Action<byte[], int>? FrameAvailable;
    public event Action<Exception>? CaptureFailed;

    public void Start()
    {
        // On the Avalonia dispatcher this synchronous form would block the UI thread for the whole
        // start wait, so callers on the UI thread must await StartAsync().
        if (IsUiThread())
            throw new InvalidOperationException(
                "MacAudioStream.Start() blocks until tgt-helper confirms the stream (up to 90 s while the "
                + "microphone prompt is open). Use StartAsync() on the UI thread, or call Start() from a "
                + "worker thread.");
        StartAsync().GetAwaiter().GetResult();
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        string? id;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Returns quietly if a start is already in progress or running, so repeated calls
            // never open a second helper stream.
            if (_running || _streamId is not null) return;
            // A fresh id per start lets late events from an earlier stream be told apart and
            // dropped.
            id = "s" + Guid.NewGuid().ToString("N")[..10];
            _streamId = id;
            _pendingCount = 0;
            LastError = null;
            Interlocked.Exchange(ref _framesRead, 0);
            ResetStats(Environment.TickCount64);
        }

        var options = new JsonObject { ["stream"] = id };
        var source = _kind switch
        {
            MacAudioSourceKind.System => "system",
            MacAudioSourceKind.Application => "app:" + _pid!.Value.ToString(CultureInfo.InvariantCulture),
            _ => "mic",
        };
        options["source"] = source;
        options["rate"] = SampleRate;
        if (_kind == MacAudioSourceKind.Microphone && !string.IsNullOrEmpty(_deviceUid))
            options["device"] = _deviceUid;
        if (_includeOwnApp)
            options["includeOwnApp"] = true;

        // Registered before the start request goes out, so a frame that races the
        // "started" response is never lost.
        _helper.RegisterAudio(id, new StreamSink(this, id));
        try
        {
            // The microphone path waits longer, since a permission prompt may be open meanwhile.
            var timeout = _kind == MacAudioSourceKind.Microphone ? TimeSpan.FromSeconds(90) : TimeSpan.FromSeconds(15);
            await _helper.SendAsync("audioStart", options, timeout, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _helper.UnregisterAudio(id);
            bool timedOut = ex is OperationCanceledException
                || (ex is MacHelperException { Code: "timeout" });
            // A timeout does not prove the helper never started the stream, so a stop is sent for
            // the id in case it is running unowned.
            if (timedOut) SendStopAsync(id);   // fire-and-forget
            bool stoppedWhileStarting;
            // The id is cleared only if it is still ours; a newer start may already have replaced
            // it.
            lock (_lock) { stoppedWhileStarting = _stoppedId == id; if (_streamId == id) _streamId = null; }
            if (stoppedWhileStarting)
            {
                // A Stop() raced this start; the caller asked for it, so this is not an error.
                Log("[mac-native] audio " + Describe() + " start abandoned: Stop() was called while it was starting");
                return;
            }
            // A helper-reported failure (OnStopped) may already have set LastError, and that more
            // specific message is kept.
            if (LastError is null) LastError = ex.Message;
            Log("[mac-native] audio " + Describe() + " did not start: " + ex.Message);
            throw;
        }

        bool stopped;
        bool survived;
        lock (_lock)
        {
            // A failure reported by the helper can clear _streamId before this continuation runs;
            // only mark running if this stream is still the current one.
            survived = _streamId == id;
            // Checked under the same lock as survived, so a Stop() that raced the await wins and
            // the stream is not marked running.
            stopped = _stoppedId == id;
            if (survived) _running = true;
        }
        if (stopped)
        {
            Log($"[mac-native] audio {Describe()} started but Stop() was already called; stream {id} stopped");
            return;
        }
        if (!survived)
        {
            // The stream ended while starting; OnStopped has recorded LastError.
            throw new MacHelperException("capture-failed", LastError ?? $"audio stream {id} ended while starting", null);
        }
        // Called only after running is set, so the helper is told the stream is live only when
        // this object owns it.
        _helper.MarkAudioStarted(id);

        Log($"[mac-native] audio {Describe()} started (stream {id}, {SampleRate} Hz)");
    }

    public void Stop()
    {
        var id = Detach();
        if (id is not null)
            Task.Run(() => SendStopAsync(id));
    }

    public Task StopAsync()
    {
        var id = Detach();
        return id is null ? Task.CompletedTask : SendStopAsync(id);
    }

    private string? Detach()
    {
        string? id;
        lock (_lock)
        {
            id = _streamId;
            _streamId = null;
            // Clearing _streamId makes StreamSink.Current false, so PCM still in flight for this
            // id is dropped from here on.
            _running = false;
            // Remember it was asked to stop: if the helper confirms the stream afterwards,
            // the id is orphaned and must be reaped.
            if (id is not null) _stoppedId = id;
        }
        if (id is null) return null;

        _helper.UnregisterAudio(id);
        Volatile.Write(ref _level, 0);
        Volatile.Write(ref _peak, 0);
        return id;
    }

    private async Task SendStopAsync(string id)
    {
        // Without a live helper session there is no process to receive the stop request, so none
        // is sent.
        if (!_helper.HasLiveSession)
        {
            // The helper session is gone, so there is nothing to stop.
            Log($"[mac-native] audio {Describe()} stopped after {FramesRead} frames (stream {id}; helper not running)");
            return;
        }
        try
        {
            await _helper.SendAsync("audioStop", new JsonObject { ["stream"] = id },
                TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            Log($"[mac-native] audio {Describe()} stopped after {FramesRead} frames (stream {id})");
        }
        catch (Exception ex)
        {
            Log($"[mac-native] audio {Describe()} stop (stream {id}): {ex.Message}");
        }
    }

    /// <summary>The thread check <see cref="Start"/> uses: true when a
    /// synchronous <see cref="Start"/> here would block on the Avalonia UI thread.</summary>
    internal static bool IsUiThread()
        => SynchronizationContext.Current is AvaloniaSynchronizationContext
           || (Application.Current is not null && Dispatcher.UIThread.CheckAccess());

    /// <summary>
    /// Helper chunks need not align to frames; leftover bytes stay in _pending until the next chunk
    /// fills a frame. Example at 1600-byte frames: a 2500-byte chunk emits one frame and keeps 900
    /// bytes. Assumes chunks arrive on one thread, since _pending is not locked.
    /// </summary>
    private void OnPcm(byte[] pcm)
    {
        int frameBytes = FrameBytes;
        int offset = 0;
        while (offset < pcm.Length)
        {
            int take = Math.Min(frameBytes - _pendingCount, pcm.Length - offset);
            Buffer.BlockCopy(pcm, offset, _pending, _pendingCount, take);
            _pendingCount += take;
            offset += take;
            if (_pendingCount < frameBytes) break;

            _pendingCount = 0;
            OnFrame(_pending, frameBytes);
        }
    }

    private void OnStarted(string json)
    {
        Log($"[mac-native] audio {Describe()} flowing: {json}");
        try { Started?.Invoke(json); }
        catch (Exception ex) { Log("[mac-native] Started handler threw: " + ex.Message); }
    }

    private void OnStopped(string? error, string? code)
    {
        // A null error means the stop was requested, and Detach has already reset the state.
        if (error is null) return; // clean stop -- Detach() already updated state

        bool wasRunning;
        lock (_lock)
        {
            wasRunning = _running;
            _running = false;
            _streamId = null;
        }
        LastError = error + " (" + (code ?? "error") + ")";
        Volatile.Write(ref _level, 0);
        Log($"[mac-native] audio {Describe()} failed: {LastError}");
        // CaptureFailed is raised only for a running stream; a failure during start reaches the
        // caller as StartAsync's exception instead.
        if (!wasRunning) return;
        try { CaptureFailed?.Invoke(new MacHelperException(code ?? "capture-failed", error, null)); }
        catch (Exception ex) { Log("[mac-native] CaptureFailed handler threw: " + ex.Message); }
    }

    private void OnFrame(byte[] buffer, int count)
    {
        double sum = 0;
        int peak = 0;
        // Samples are little-endian 16-bit; the i + 1 bound ignores a trailing odd byte.
        for (int i = 0; i + 1 < count; i += 2)
        {
            int sample = (short)(buffer[i] | (buffer[i + 1] << 8));
            sum += (double)sample * sample;
            // Math.Abs(short.MinValue as int) is fine, but the explicit case keeps the peak at
            // 32768 so full scale maps to exactly 1.0.
            int magnitude = sample == -32768 ? 32768 : Math.Abs(sample);
            if (magnitude > peak) peak = magnitude;
        }
        int samples = count / 2;
        // Level is RMS normalised to full scale; a full-scale square wave gives 1.0, silence 0.
        Volatile.Write(ref _level, samples > 0 ? Math.Sqrt(sum / samples) / 32768d : 0);
        Volatile.Write(ref _peak, peak / 32768d);
        Interlocked.Increment(ref _framesRead);

        // Read once so the stats and the drop decision see the same value even if a caller toggles
        // it mid-frame.
        bool suppressed = _suppressFrames;
        RecordStats(sum, samples, peak, suppressed);
        if (suppressed) return;

        // The pending buffer is reused, so hand subscribers a copy.
        var copy = new byte[count];
        Buffer.BlockCopy(buffer, 0, copy, 0, count);
        try { FrameAvailable?.Invoke(copy, count); }
        catch (Exception ex) { Log("[mac-native] FrameAvailable handler threw: " + ex.Message); }
    }

    private void RecordStats(double sumSquares, int samples, int peak, bool suppressed)
    {
        _statsFrames++;
        if (suppressed) _statsSuppressed++;
        _statsSumSquares += sumSquares;
        _statsSamples += samples;
        if (peak > _statsPeak) _statsPeak = peak;

        long now = Environment.TickCount64;
        // Stats are logged about every 5 s of wall time, and only when frames arrive; a silent gap
        // logs nothing.
        if (now - _statsStart < 5000) return;

        double rms = _statsSamples > 0 ? Math.Sqrt(_statsSumSquares / _statsSamples) : 0;
        Log($"[mac-native] audio {Describe()} level stats: frames={_statsFrames} " +
            $"rmsDb={ToDbFs(rms):F1} peakDb={ToDbFs(_statsPeak):F1} suppressedFrames={_statsSuppressed}");
        ResetStats(now);
    }

    private void ResetStats(long now)
    {
        _statsStart = now;
        _statsFrames = 0;
        _statsSuppressed = 0;
        _statsSumSquares = 0;
        _statsSamples = 0;
        _statsPeak = 0;
    }

    private static double ToDbFs(double amplitude) =>
        amplitude <= 0 ? -120 : 20 * Math.Log10(amplitude / 32768d);

    private string Describe() => _kind switch
    {
        MacAudioSourceKind.System => "system",
        MacAudioSourceKind.Application => $"app:{_pid}",
        _ => _deviceUid is null ? "mic" : "mic:" + _deviceUid,
    };

    private void Log(string message)
    {
        try { _log?.Invoke(message); } catch { /* a logger must never break capture */ }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Stop() runs outside the lock because Detach takes the lock itself; the flag ensures
            // it runs only once.
            _disposed = true;
        }
        Stop();
    }

    /// <summary>
    /// Routes one registered stream id's events back to its owner, but only while that
    /// owner still considers this id current. Events that arrive for an id that has been
    /// stopped or replaced are dropped here.
    /// </summary>
    private sealed class StreamSink : MacHelper.IAudioSink
    {
        private readonly MacAudioStream _owner;
        private readonly string _id;

        public StreamSink(MacAudioStream owner, string id) { _owner = owner; _id = id; }

        /// <summary>
        /// Volatile read because the sink runs on the helper's thread while _streamId is written
        /// under _lock elsewhere.
        /// </summary>
        private bool Current => Volatile.Read(ref _owner._streamId) == _id;

        public void OnPcm(byte[] pcm) { if (Current) _owner.OnPcm(pcm); }
        public void OnStarted(string json) { if (Current) _owner.OnStarted(json); }
        public void OnStopped(string? error, string? code) { if (Current) _owner.OnStopped(error, code); }
    }
}
