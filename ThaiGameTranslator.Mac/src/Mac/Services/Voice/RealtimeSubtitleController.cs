/*
 * Runs one realtime translation session from StartAsync to the first of StopAsync, Abort or
 * DisposeAsync. StartAsync wires the backend service and the audio source, then starts capture and
 * a 200 ms timer. Audio frames pass a bitrate guard and the optional speech gate before being
 * sent. Backend events update the status machine, the display stabilizer and the segment
 * aggregator, while the timer advances the aggregator and stabilizer by time. Most mutable state
 * is guarded by _gate; committed segments leave through events after the lock is released, and
 * painting is posted to the UI dispatcher.
 */
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Overlay.Models;
using ThaiGameTranslator.Overlay.Services;
using ThaiGameTranslator.Speech.Services;
using ParsedEvent = ThaiGameTranslator.Speech.Services.BackendSpeechEventParser.ParsedEvent;
using EventKind = ThaiGameTranslator.Speech.Services.BackendSpeechEventParser.EventKind;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// One realtime voice session: captured audio goes through the speech gate (VAD) to the backend's
/// realtime socket; translation tokens drive the subtitle overlay through the display stabilizer,
/// translated segments are folded into sentences by <see cref="VoiceSegmentAggregator"/> and raised
/// as <see cref="CommittedSegment"/>.
/// </summary>
public sealed class RealtimeSubtitleController : IAsyncDisposable
{
    /// <summary>Where the session stands: captured audio waiting for a ready backend (the capture
    /// kind), or the live socket once the backend bridge is ready.</summary>
    public enum ActiveSource { None, Microphone, SystemAudio, BackendWebSocket }

    /// <summary>
    /// PauseMs sets the stabilizer's commit delay, DeleteDelayMs and StatusDelayMs drive the
    /// inactivity controller, the Min… and SpeechGateMsPerChar values feed the drop rules in
    /// OnTranslationSegment, and Metadata entries are added to the connection query last.
    /// </summary>
    public sealed record Options(
        Uri BackendWsUri,
        string AuthToken,
        Uri? BackendBaseUri,
        string? LocalCacheRoot,
        string? TitleHint,
        bool ShowOriginalTranscript,
        bool LogRealtimeSpeechEvents,
        int FontSize,
        double OverlayOpacity,
        string FontFamily,
        bool EnableVad,
        int VadAggressiveness,
        int VadPreRollMs,
        int VadHangoverMs,
        IUiDispatcher Dispatcher,
        string VadMode,
        bool DebugAllowVadFallback,
        ISpeechSubtitleOverlay? SpeechOverlay,
        int MinSegmentDurationMs,
        int MinSpeechGateMs,
        int SpeechGateMsPerChar,
        int PostRestartCooldownMs,
        int PauseMs,
        int DeleteDelayMs,
        int StatusDelayMs,
        string TargetLanguage,
        string? SourceLanguage,
        IReadOnlyDictionary<string, string>? Metadata);

    /// <summary>What a stopped session saw, for the summary and the transcript footer.</summary>
    public sealed record VoiceSessionDiagnostic(
        string Stage,
        long CapturedFrames,
        long SentFrames,
        bool VadEverOpened,
        bool BackendConnected,
        bool BridgeReady,
        int BackendErrors);

    /// <summary>
    /// Used as both the first delay and the period of the timer that advances the aggregator and
    /// the display stabilizer.
    /// </summary>
    private const int TickMs = 200;

    private readonly Options _options;
    private readonly IAudioFrameSource _audio;
    private readonly IOverlayService _bandOverlay;
    private readonly Action<string> _log;
    /// <summary>
    /// Guards the status, aggregator and stabilizer state, the flags and most counters, which are
    /// touched from the audio callback, backend events and the timer thread.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Frames over its rate threshold are dropped before they reach the speech gate.
    /// </summary>
    private readonly AudioBitrateGuard _bitrate = new();
    private readonly SpeechSubtitleDisplayStabilizer _display;
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private BackendRealtimeSpeechTranslationService? _service;
    private SpeechActivityGate? _speechGate;
    private OverlayInactivityController? _inactivity;
    private Timer? _ticker;
    private RealtimeSubtitleStatusMachine.Decision _status = RealtimeSubtitleStatusMachine.Decision.Initial;
    private VoiceSegmentAggregator.State _segments = VoiceSegmentAggregator.Empty;
    private string _originalLine = string.Empty;
    private string? _sourceLanguage;
    /// <summary>
    /// _gateOpenMs is the audio forwarded since the last commit or gate reset, in milliseconds;
    /// _cooldownUntilMs is the clock time before which translation segments are discarded.
    /// </summary>
    private long _capturedFrames, _sentFrames, _gateOpenMs, _cooldownUntilMs;
    private int _backendErrors, _committed;
    private bool _connected, _bridgeReady, _stopped, _rateWarned;
    /// <summary>
    /// The span of the sentence being built: the start comes from the first accepted segment and
    /// the end from the latest one; both are cleared on commit.
    /// </summary>
    private int? _segmentStartMs, _segmentEndMs;

    public RealtimeSubtitleController(Options options, IAudioFrameSource audio, IOverlayService bandOverlay, Action<string> log)
    {
        _options = options;
        _audio = audio;
        _bandOverlay = bandOverlay;
        _log = log;
        // The stabilizer commits a line after PauseMs without updates; a negative setting becomes
        // 0.
        _display = new SpeechSubtitleDisplayStabilizer(commitAfterNoUpdateMs: Math.Max(0, options.PauseMs));
    }

    public ActiveSource Source { get; private set; }

    public event Action<string>? UserFacingError;
    public event Action<RealtimeSubtitleStatus>? StatusChanged;
    public event Action<VoiceCommittedSegment>? CommittedSegment;
    /// <summary>Each committed segment with a translation, for the interpreter's spoken output.</summary>
    public event Action<VoiceCommittedSegment>? SpeechToSpeechSegmentReady;

    /// <summary>Folder of the locally installed speech caches.</summary>
    public static string DefaultLocalCacheRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ThaiGameTranslator", "speech-cache");

    public async Task StartAsync()
    {
        var query = new Dictionary<string, string>(StringComparer.Ordinal) { ["target_lang"] = _options.TargetLanguage };
        if (!string.IsNullOrWhiteSpace(_options.SourceLanguage)) query["source_lang"] = _options.SourceLanguage!;
        if (!string.IsNullOrWhiteSpace(_options.TitleHint)) query["title"] = _options.TitleHint!;
        // Metadata is applied after the fixed keys, so a metadata entry named target_lang or title
        // replaces the value set above.
        foreach (var (key, value) in _options.Metadata ?? new Dictionary<string, string>()) query[key] = value;

        var service = new BackendRealtimeSpeechTranslationService(_options.BackendWsUri, _options.AuthToken, _log,
            _options.LogRealtimeSpeechEvents, query);
        // The handlers are attached before service.StartAsync, so they are in place for the first
        // connection events.
        service.Connected += url => { lock (_gate) _connected = true; _log("BackendSpeech: connected " + url); };
        service.Disconnected += reason => { _log("BackendSpeech: disconnected " + reason); OnBackendReady(false); };
        service.UserFacingError += (_, thai) => UserFacingError?.Invoke(thai);
        service.EventReceived += OnEvent;
        _service = service;
        // CreateGate can throw when the detector cannot be built and fallback is off, which ends
        // StartAsync before any audio handler is attached.
        _speechGate = _options.EnableVad ? CreateGate() : null;
        // Delays are clamped to at least 1 ms; the predicate reports whether any subtitle line is
        // showing, and the timeout callback paints an empty, hidden overlay.
        _inactivity = new OverlayInactivityController(
            TimeSpan.FromMilliseconds(Math.Max(1, _options.DeleteDelayMs)),
            TimeSpan.FromMilliseconds(Math.Max(1, _options.StatusDelayMs)),
            () => { lock (_gate) return _display.CurrentLine.Length > 0 || _display.PreviousLine.Length > 0; },
            reason => Paint(string.Empty, string.Empty, hide: true),
            _log);

        // Only a MacAudioStream of microphone kind counts as Microphone; every other frame source
        // is reported as SystemAudio.
        Source = _audio is MacAudioStream { Kind: MacAudioSourceKind.Microphone } ? ActiveSource.Microphone : ActiveSource.SystemAudio;
        SetStatus(RealtimeSubtitleStatus.Connecting);
        _log($"realtime start target={_options.TargetLanguage} vad={(_speechGate is null ? "off" : _options.VadMode)} " +
             $"cacheRoot={_options.LocalCacheRoot ?? "-"} api={_options.BackendBaseUri?.GetLeftPart(UriPartial.Authority) ?? "-"}");
        // Handlers are attached now, but capture starts only after service.StartAsync returns, so
        // frames reach a service that has already started.
        _audio.FrameAvailable += OnFrame;
        _audio.CaptureFailed += OnCaptureFailed;
        await service.StartAsync().ConfigureAwait(false);
        _audio.Start();
        _ticker = new Timer(_ => OnTick(), null, TickMs, TickMs);
    }

    public async Task StopAsync(string reason, CancellationToken ct)
    {
        // Only the first stop runs; later calls return at once.
        if (!BeginStop(reason)) return;
        // Runs after BeginStop has disposed the timer, so no tick commits alongside this flush,
        // and buffered text is committed before the socket closes.
        FlushPending();
        if (_service is { } service) await service.StopAsync(ct).ConfigureAwait(false);
        // SetStatus lets Stopped through even after _stopped is set.
        SetStatus(RealtimeSubtitleStatus.Stopped);
    }

    /// <summary>Immediate teardown when a graceful stop is too slow.</summary>
    public void Abort()
    {
        // Unlike StopAsync there is no flush, so text still buffered in the aggregator is not
        // committed.
        BeginStop("abort");
        _service?.Abort();
    }

    /// <summary>Clears the speech gate and ignores translations for the post-restart cooldown, so the
    /// next utterance (e.g. a reply after our own voice played) starts clean.</summary>
    public void ResetSpeechGateForNextUtterance(string reason)
    {
        lock (_gate)
        {
            _speechGate?.Reset();
            _gateOpenMs = 0;
            // With a 1500 ms cooldown set at clock 10000, translation segments arriving before
            // 11500 are dropped.
            _cooldownUntilMs = _clock.ElapsedMilliseconds + Math.Max(0, _options.PostRestartCooldownMs);
        }
        _log($"speech gate reset reason={reason}");
    }

    public VoiceSessionDiagnostic BuildSessionDiagnostic()
    {
        lock (_gate)
        {
            // The first matching case wins, so a session with committed segments reports
            // "translating" even when it never reached bridge_ready.
            var stage = _stopped && _committed > 0 ? "stopped_after_segments"
                : _committed > 0 ? "translating"
                : _bridgeReady ? "bridge_ready"
                : _connected ? "connected"
                : Interlocked.Read(ref _capturedFrames) > 0 ? "capturing"
                : "not_started";
            // Without a gate, "VAD ever opened" falls back to whether any frame was sent, and the
            // backend counts as connected once either the connection or the bridge was seen.
            return new VoiceSessionDiagnostic(stage, Interlocked.Read(ref _capturedFrames), Interlocked.Read(ref _sentFrames),
                _speechGate?.EverOpened ?? _sentFrames > 0, _connected || _bridgeReady, _bridgeReady, _backendErrors);
        }
    }

    /// <summary>A Thai note for the transcript footer explaining an empty session; null when segments
    /// were committed.</summary>
    public string? BuildTranscriptDiagnosticTh()
    {
        var d = BuildSessionDiagnostic();
        if (_committed > 0) return null;
        // The checks go from the earliest failure to the latest: no audio, no connection, backend
        // errors, no speech, then speech with no translation.
        if (d.CapturedFrames == 0) return "ไม่ได้รับเสียงจากแหล่งเสียงเลย — ตรวจสอบไมโครโฟน/สิทธิ์บันทึกเสียงของระบบ";
        if (!d.BackendConnected) return "เชื่อมต่อระบบแปลเสียงไม่สำเร็จ — ไม่มีข้อความที่แปลได้";
        if (d.BackendErrors > 0) return $"ระบบแปลเสียงแจ้งข้อผิดพลาด {d.BackendErrors} ครั้ง — ไม่มีข้อความที่แปลได้";
        if (!d.VadEverOpened) return "ไม่พบเสียงพูดตลอดเซสชัน — ไม่มีข้อความที่แปลได้";
        return "ได้รับเสียงพูดแล้วแต่ยังไม่มีคำแปลกลับมา";
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal does not flush, so buffered text is only committed when StopAsync ran first.
        BeginStop("dispose");
        if (_service is { } service) await service.DisposeAsync().ConfigureAwait(false);
        _speechGate?.Dispose();
        _inactivity?.Dispose();
    }

    private bool BeginStop(string reason)
    {
        lock (_gate)
        {
            if (_stopped) return false;
            _stopped = true;
        }
        // Teardown order: the timer stops first, then the audio handlers are detached, then
        // capture is stopped; a stop failure is only logged so the rest still runs.
        _ticker?.Dispose();
        _audio.FrameAvailable -= OnFrame;
        _audio.CaptureFailed -= OnCaptureFailed;
        try { _audio.Stop(); } catch (Exception ex) { _log("audio stop failed: " + ex.Message); }
        _log($"realtime stop reason={reason} captured={_capturedFrames} sent={_sentFrames} committed={_committed}");
        return true;
    }

    private SpeechActivityGate? CreateGate()
    {
        var gateOptions = new SpeechActivityGateOptions
        {
            Mode = _options.VadMode,
            Aggressiveness = _options.VadAggressiveness,
            PreRollMs = _options.VadPreRollMs,
            SpeechEndHangoverMs = _options.VadHangoverMs,
        };
        ISpeechActivityDetector detector;
        // Case-insensitive "energy" picks the energy/ZCR detector and any other mode the native
        // WebRTC one; the exception filter falls back to energy only when DebugAllowVadFallback is
        // set, otherwise the error leaves CreateGate.
        try
        {
            detector = string.Equals(_options.VadMode, "energy", StringComparison.OrdinalIgnoreCase)
                ? new EnergyZcrSpeechActivityDetector(gateOptions.VadFrameMs)
                : NativeWebRtcVadDetector.Create(_options.VadAggressiveness, gateOptions.VadFrameMs);
        }
        catch (Exception ex) when (_options.DebugAllowVadFallback)
        {
            _log($"vad {_options.VadMode} unavailable ({ex.Message}) — energy fallback");
            detector = new EnergyZcrSpeechActivityDetector(gateOptions.VadFrameMs);
        }
        var gate = new SpeechActivityGate(gateOptions, detector, _log);
        // Closed after the gate has opened once reads as paused and before that as listening; any
        // other state keeps the current status.
        gate.StateChanged += state => SetStatus(state switch
        {
            SpeechGateState.Open => RealtimeSubtitleStatus.SpeechGateActive,
            SpeechGateState.Closed when gate.EverOpened => RealtimeSubtitleStatus.SpeechGatePaused,
            SpeechGateState.Closed => RealtimeSubtitleStatus.SpeechGateListening,
            _ => _status.Status,
        });
        return gate;
    }

    private void OnFrame(byte[] buffer, int count)
    {
        // Empty frames and frames arriving before the service exists are ignored.
        if (count <= 0 || _service is not { } service) return;
        // Counted before the stop and rate checks, so the captured count includes frames that are
        // later dropped.
        Interlocked.Increment(ref _capturedFrames);
        // Copies the first count bytes so the frame handed on does not share the caller's buffer.
        var frame = buffer.AsSpan(0, count).ToArray();
        IReadOnlyList<byte[]> outgoing;
        lock (_gate)
        {
            if (_stopped) return;
            if (_bitrate.Add(count, DateTime.UtcNow, out var rate))
            {
                // The warning is logged once per session, but every frame over the rate is still
                // dropped.
                if (!_rateWarned) _log($"audio rate {rate} B/s over {_bitrate.ThresholdBytesPerSec} — frame dropped");
                _rateWarned = true;
                return;
            }
            // The gate may return no frames while closed or several at once when it opens.
            outgoing = _speechGate is { } speechGate ? speechGate.Process(frame) : [frame];
            // Credits the incoming frame once, whatever the gate returns: a 640-byte frame adds 20
            // ms.
            if (outgoing.Count > 0) _gateOpenMs += count / 32;
        }
        foreach (var pcm in outgoing)
        {
            Interlocked.Increment(ref _sentFrames);
            // Sends are started outside the lock and not awaited.
            _ = service.SendAudioAsync(pcm);
        }
    }

    private void OnCaptureFailed(Exception ex)
    {
        _log("audio capture failed: " + ex.Message);
        UserFacingError?.Invoke("รับเสียงไม่สำเร็จ: " + ex.Message);
    }

    private void OnBackendReady(bool ready)
    {
        // Ignored after stop; a lost connection sets Source back to the capture kind.
        if (_stopped) return;
        Source = ready ? ActiveSource.BackendWebSocket
            : _audio is MacAudioStream { Kind: MacAudioSourceKind.Microphone } ? ActiveSource.Microphone : ActiveSource.SystemAudio;
        _log($"realtime source={Source}");
    }

    private void OnEvent(ParsedEvent ev)
    {
        var now = _clock.ElapsedMilliseconds;
        lock (_gate)
        {
            // Every event goes through the status machine; listeners hear only a change of status.
            var next = RealtimeSubtitleStatusMachine.Apply(_status, ev);
            if (next.Status != _status.Status) SetStatus(next.Status);
            _status = next;
        }
        switch (ev.Kind)
        {
            case EventKind.BridgeReady:
                lock (_gate) _bridgeReady = true;
                _log("BackendSpeech: bridge_ready");
                OnBackendReady(true);
                break;
            case EventKind.Error:
                lock (_gate) _backendErrors++;
                _log($"BackendSpeech error {ev.ErrorCode}: {ev.ErrorMessage}");
                break;
            // The line is final only when the event is an endpoint and every token in it is final.
            case EventKind.TranslationTokens when ev.Tokens.Count > 0:
                _inactivity?.MarkActivity("translation_tokens");
                Show(() => _display.OnPartial(string.Concat(ev.Tokens.Select(t => t.Text)),
                    ev.Endpoint && ev.Tokens.All(t => t.IsFinal), now));
                break;
            // The latest original text replaces the previous line shown under the subtitle, but
            // only when ShowOriginalTranscript is on.
            case EventKind.TranscriptionTokens when ev.Tokens.Count > 0 && _options.ShowOriginalTranscript:
                _originalLine = string.Concat(ev.Tokens.Select(t => t.Text)).Trim();
                break;
            case EventKind.TranscriptionSegment:
                lock (_gate)
                {
                    // A segment without a language keeps the one seen before.
                    _segments = VoiceSegmentAggregator.OnOriginalSegment(ev.SegmentText ?? string.Empty, now, _segments).NewState;
                    _sourceLanguage = ev.SourceLanguage ?? _sourceLanguage;
                }
                break;
            case EventKind.TranslationSegment:
                OnTranslationSegment(ev, now);
                break;
        }
    }

    private void OnTranslationSegment(ParsedEvent ev, long now)
    {
        var text = (ev.SegmentText ?? string.Empty).Trim();
        VoiceSegmentAggregator.Decision decision;
        lock (_gate)
        {
            // The drop rules run in order: post-restart cooldown, too-short audio (only when both
            // times are present), then too little heard speech.
            if (now < _cooldownUntilMs)
            {
                _log($"translation segment dropped (post-restart cooldown) chars={text.Length}");
                return;
            }
            if (ev.SegmentStartMs is { } start && ev.SegmentEndMs is { } end && end - start < _options.MinSegmentDurationMs)
            {
                _log($"translation segment dropped (audio {end - start} ms < {_options.MinSegmentDurationMs} ms)");
                return;
            }
            // With the gate on, a segment needs enough heard speech for its length: a long line out
            // of a short burst of noise is a hallucination.
            var needed = Math.Max(_options.MinSpeechGateMs, text.Length * _options.SpeechGateMsPerChar);
            // With MinSpeechGateMs 400 and 60 ms per character, a 20-character line needs max(400,
            // 1200) = 1200 ms, so 800 ms of forwarded speech drops it.
            if (_speechGate is not null && _gateOpenMs < needed)
            {
                _log($"translation segment dropped (speech {_gateOpenMs} ms < {needed} ms) chars={text.Length}");
                return;
            }
            _sourceLanguage = ev.SourceLanguage ?? _sourceLanguage;
            // The start is kept from the first accepted segment, while the end follows the latest
            // segment that has one.
            _segmentStartMs ??= ev.SegmentStartMs;
            _segmentEndMs = ev.SegmentEndMs ?? _segmentEndMs;
            decision = VoiceSegmentAggregator.OnSegment(text, now, _segments);
            _segments = decision.NewState;
        }
        _inactivity?.MarkActivity("translation_segment");
        Show(() => _display.OnSegment(text, now));
        // Commit takes _gate again, so it runs after this lock is released.
        if (decision.Action == VoiceSegmentAggregator.Action.Committed) Commit(decision);
    }

    private void OnTick()
    {
        if (_stopped) return;
        var now = _clock.ElapsedMilliseconds;
        VoiceSegmentAggregator.Decision decision;
        lock (_gate)
        {
            // The aggregator can commit on time alone once speech has paused.
            decision = VoiceSegmentAggregator.OnTick(now, _segments);
            _segments = decision.NewState;
        }
        if (decision.Action == VoiceSegmentAggregator.Action.Committed) Commit(decision);
        Show(() => _display.OnTick(now));
    }

    private void FlushPending()
    {
        VoiceSegmentAggregator.Decision decision;
        lock (_gate)
        {
            // A tick far in the future commits whatever is still buffered.
            decision = VoiceSegmentAggregator.OnTick(long.MaxValue / 2, _segments);
            // The state is reset to Empty, so nothing buffered can be committed a second time.
            _segments = VoiceSegmentAggregator.Empty;
        }
        if (decision.Action == VoiceSegmentAggregator.Action.Committed) Commit(decision);
    }

    private void Commit(VoiceSegmentAggregator.Decision decision)
    {
        VoiceCommittedSegment segment;
        lock (_gate)
        {
            // The timestamp is wall-clock time, and the language falls back from the detected one
            // to the configured source language to "auto".
            segment = new VoiceCommittedSegment(
                DateTime.Now,
                _segmentStartMs is { } s ? TimeSpan.FromMilliseconds(s) : null,
                _segmentEndMs is { } e ? TimeSpan.FromMilliseconds(e) : null,
                _sourceLanguage ?? _options.SourceLanguage ?? "auto",
                _options.TargetLanguage,
                decision.CommittedOriginalText ?? string.Empty,
                decision.CommittedText ?? string.Empty,
                IsFinal: true,
                Provider: "soniox");
            // Clearing the span and the speech total makes the next sentence's speech check count
            // only speech heard after this commit.
            _segmentStartMs = _segmentEndMs = null;
            _gateOpenMs = 0;
            // Only non-empty segments count toward _committed and the diagnostics, but every
            // segment is still raised.
            if (!segment.IsEmpty) _committed++;
        }
        // Listeners run outside the lock; the spoken-output event fires only for segments that
        // carry a translation.
        CommittedSegment?.Invoke(segment);
        if (segment.HasTranslation) SpeechToSpeechSegmentReady?.Invoke(segment);
    }

    private void Show(Func<SpeechSubtitleDisplayStabilizer.Snapshot> step)
    {
        SpeechSubtitleDisplayStabilizer.Snapshot snapshot;
        // The stabilizer is shared by backend events and the timer, so each step runs under the
        // lock; unchanged snapshots paint nothing.
        lock (_gate) snapshot = step();
        if (!snapshot.Changed) return;
        // When the original transcript is enabled and present, it takes the previous line's place
        // above the translation.
        var previous = _options.ShowOriginalTranscript && _originalLine.Length > 0 ? _originalLine : snapshot.PreviousLine;
        Paint(previous, snapshot.CurrentLine, hide: false);
    }

    private void Paint(string previous, string current, bool hide)
    {
        // Posted to the UI dispatcher and not awaited; any failure inside is only logged.
        _ = _options.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // The dedicated speech overlay is preferred; the secondary size is 75% of FontSize
                // but at least 12, so 24 gives 18 and 14 gives 12.
                if (_options.SpeechOverlay is { } speech)
                {
                    if (hide) speech.Hide();
                    else speech.ShowAndUpdate(new SpeechSubtitleOverlayState(previous, current, true, _options.FontFamily,
                        _options.FontSize, Math.Max(12, _options.FontSize * 0.75), string.Empty, false, false, true, null, null));
                }
                else if (hide || current.Length == 0) _bandOverlay.Hide();
                else _bandOverlay.UpdateItems([new OverlayItem { Text = current, FontFamily = _options.FontFamily, FontSize = _options.FontSize }]);
            }
            catch (Exception ex) { _log("subtitle paint failed: " + ex.Message); }
        });
    }

    private void SetStatus(RealtimeSubtitleStatus status)
    {
        // After stop, only Stopped reaches listeners, so late gate or backend events cannot
        // overwrite it.
        if (_stopped && status != RealtimeSubtitleStatus.Stopped) return;
        StatusChanged?.Invoke(status);
    }
}
