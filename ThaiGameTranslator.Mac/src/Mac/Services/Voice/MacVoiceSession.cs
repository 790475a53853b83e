using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Overlay.Services;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>macOS realtime-voice session: owns the server credit reservation, the audio source,
/// <see cref="RealtimeSubtitleController"/> and the per-session transcript `.txt`.
///
/// The controller, overlay and audio factory are injectable. <see cref="StartAsync"/> runs a
/// server billing reservation unless the session is a meeting recording.
/// Status changes and the session summary are raised as events.</summary>
public sealed class MacVoiceSession : IDisposable
{
    public const string AutoTargetTitle = "หน้าจอที่กำลังใช้งาน";

    private readonly MacAppHost _host;
    private readonly ITokenStore _tokens;
    private readonly Action<string> _log;
    private readonly ISpeechSubtitleOverlay _speechOverlay;
    private readonly IOverlayService _bandOverlay;
    private RealtimeSubtitleController? _controller;
    private VoiceTranscriptWriter? _writer;
    private VoiceBillingSessionService? _billing;   // server reservation when running the product surface
    private IAudioFrameSource? _audio;
    private VoiceSessionRequest? _request;
    private VoiceConnectWatchdog? _watchdog;
    private bool _disposed;
    private bool _starting;                          // guarded Status/Start-disabled window; Stop() must wait this out
    private CancellationTokenSource? _startCts;       // cancelled by BeginStop so an in-flight start aborts instead of billing
    private VoiceBillingSessionService? _pendingBilling; // reservation created but not yet committed as _billing

    /// Lease from <see cref="MacSpeechSubtitleOverlay.Attach"/> for this session's live
    /// subtitle window; the overlay stays open while any session holds a lease.
    private int _overlayLease;
    private MacMeetingRecorder? _recorder;
    private MacLiveInterpreterTts? _tts;
    private volatile bool _ttsPlaying;
    private volatile bool _microphoneMuted;
    private readonly Func<ILiveInterpreterBrowserLink?> _browserLinkProvider;
    private Task _lastStop = Task.CompletedTask;
    private string _meetingTitle = "การประชุม";
    private string _meetingSourceLang = "auto";
    private string _interpreterTarget = "en";
    private string _interpreterGender = "female";

    /// <summary>Local time the session started (controller created).</summary>
    public DateTime StartedAt { get; private set; } = DateTime.MinValue;

    public MacVoiceSession(
        MacAppHost host,
        Action<string>? log = null,
        ISpeechSubtitleOverlay? speechOverlay = null,
        IOverlayService? bandOverlay = null,
        Func<ILiveInterpreterBrowserLink>? browserLink = null,
        ITokenStore? tokenStore = null,
        Func<ThaiTranslatorApiClient>? billingApi = null)
    {
        _host = host;
        // Normally the host's own store; tests wire a fake.
        _tokens = tokenStore ?? host.ApiClient.TokenStore;
        _log = log ?? host.Logger.Info;
        _speechOverlay = speechOverlay ?? new MacSpeechSubtitleOverlay();
        _speechOverlay.Logger = _log;
        _bandOverlay = bandOverlay ?? new MacSubtitleBandOverlayService();
        _browserLinkProvider = browserLink ?? (() => null);
        Uploader = new MacMeetingUploader(host.ApiClient, _log);
        // Dedicated client for the /billing calls (see MacVoiceBillingApi).
        _billingApi = new Lazy<ThaiTranslatorApiClient>(
            billingApi ?? (() => MacVoiceBillingApi.Create(host.ApiClient, _log)));
    }

    /// <summary>The API client dedicated to the <c>/billing</c> session calls.
    /// Initialised on first use.</summary>
    public ThaiTranslatorApiClient BillingApi => _billingApi.Value;
    private readonly Lazy<ThaiTranslatorApiClient> _billingApi;

    /// <summary>Meeting record-only sessions auto-upload the saved recording when the session
    /// stops. Set it false to skip the upload.</summary>
    public bool UploadMeetingOnStop { get; set; } = true;
    public MacMeetingUploader Uploader { get; }

    public bool IsRunning => _controller != null;
    public bool IsStarting => _starting;
    internal bool BillingStartInFlight => Volatile.Read(ref _pendingBilling) != null;
    public VoiceSessionKind? Kind => _request?.Kind;
    public VoiceBillingSessionService? Billing => _billing;
    public VoiceTranscriptWriter? TranscriptWriter => _writer;
    public ISpeechSubtitleOverlay SpeechOverlay => _speechOverlay;
    public RealtimeSubtitleController? Controller => _controller;
    public IAudioFrameSource? Audio => _audio;
    /// <summary>Number of committed segments this session produced (final, non-empty) — diagnostics only.</summary>
    public int CommittedCount { get; private set; }
    public MacAudioStream? MicrophoneStream => _request?.Kind == VoiceSessionKind.LiveInterpreter
        ? _audio as MacAudioStream
        : _recorder?.Microphone;

    /// <summary>Absolute path of the meeting mic recording (.wav) while a recorder exists.</summary>
    public string? MeetingAudioPath => _recorder?.FilePath;

    /// <summary>The live interpreter's TTS, for diagnostics.
    /// Null on non-interpreter sessions and before they have started.</summary>
    public MacLiveInterpreterTts? LiveInterpreterTts => _tts;

    public ILiveInterpreterBrowserLink? BrowserLink => _browserLink;

    // The Thai-speaker leg for live_interpreter: audio the browser link routes into the
    // loopback STT, translated to Thai and spoken through a second TTS. Null outside
    // interpreter sessions with the browser link connected.
    public RealtimeSubtitleController? InboundController => _inboundController;
    public MacLiveInterpreterTts? InboundTts => _inboundTts;

    /// <summary>True whenever the microphone must not reach the pipeline — manual mute
    /// OR live-interpreter passthrough (our TTS playing). Setting it drives audibility.</summary>
    public bool MicrophoneMuted
    {
        get => _microphoneMuted;
        set { _microphoneMuted = value; ApplyMicrophoneSuppression(); }
    }

    public event Action<string>? StatusChanged;
    public event Action<VoiceAlert>? AlertRequested;
    public event Action<VoiceCommittedSegment, long?>? SegmentCommitted;
    public event Action<VoiceCommittedSegment>? SpeechToSpeechSegmentReady;
    public event Action<VoiceBillingStateSnapshot?>? BillingChanged;
    public event Action<string?>? TranscriptChanged;
    public event Action<bool>? RunningChanged;
    /// <summary>True while a session is preparing to start (permission prompts + connect).
    /// Covers the await gap between the user pressing Start and RunningChanged(true) firing.</summary>
    public event Action<bool>? StartingChanged;
    public event Action<VoiceSessionSummary?>? Finished;
    /// <summary>Meeting mic recording state: a short human label when recording,
    /// null when it stops.</summary>
    public event Action<string?>? MeetingRecordingChanged;
    /// <summary>Upload status for the meeting recording: short human label.</summary>
    public event Action<string>? MeetingPostStatus;

    /// <summary>The upload task of the last meeting recording this session stopped, if any.</summary>
    public Task? LastMeetingUpload { get; private set; }

    public async Task<bool> StartAsync(VoiceSessionRequest request)
    {
        if (_disposed) return false;
        // This returns true without starting anything when a session is running or a start is in
        // flight. Callers cannot tell that apart from a fresh start.
        if (_controller != null || _starting) return true;
        // _starting is set before the first await, so a second StartAsync arriving during the
        // awaits below is turned away.
        _starting = true;
        var startCts = new CancellationTokenSource();
        _startCts = startCts;
        StartingChanged?.Invoke(true);
        try
        {
            return await StartCoreAsync(request, startCts.Token);
        }
        finally
        {
            _starting = false;
            // A stop followed by a new start can replace _startCts before this finally runs. Only
            // clear the field if it still holds this start's source, so the newer start's token is
            // not lost.
            if (ReferenceEquals(_startCts, startCts)) _startCts = null;
            startCts.Dispose();
            StartingChanged?.Invoke(false);
        }
    }

    private async Task<bool> StartCoreAsync(VoiceSessionRequest request, CancellationToken startToken)
    {
        bool AbandonedStart(string stage)
        {
            // A start counts as abandoned when BeginStop cancelled its token or Dispose ran. Every
            // check after an await uses this so a stopped start opens no capture and creates no
            // billing.
            if (!startToken.IsCancellationRequested && !_disposed) return false;
            _log($"[mac-voice] start abandoned at {stage} (stopped while starting)");
            return true;
        }

        var backend = _host.ApiClient.Options.BaseUrl;
        var rt = _host.Settings.RealtimeSpeech;
        var url = rt.ResolveBackendUrl(backend);
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var wsUri))
        {
            Alert(new VoiceAlert(
                "Realtime Subtitles",
                "ระบบแปลเสียงยังไม่พร้อมใช้งาน กรุณาติดต่อผู้ดูแลระบบ",
                VoiceAlertKind.Info));
            Status("ไม่พบที่อยู่บริการแปลเสียง");
            return false;
        }
        // The override replaces the socket address only after the configured URL has been checked.
        // A session with an override still fails if the configured URL is missing.
        if (request.BackendUrlOverride is { } overrideUri) wsUri = overrideUri;

        var token = await _tokens.GetAccessTokenAsync();
        if (AbandonedStart("token")) return false;
        if (string.IsNullOrWhiteSpace(token))
        {
            Alert(new VoiceAlert(
                "Realtime Subtitles",
                "เซสชันผู้ใช้หมดอายุ กรุณาเข้าสู่ระบบใหม่",
                VoiceAlertKind.Info));
            Status("กรุณาเข้าสู่ระบบ");
            return false;
        }

        bool liveInterpreter = request.Kind == VoiceSessionKind.LiveInterpreter;
        bool meetingRecording = request.Kind == VoiceSessionKind.MeetingRecord;
        // When the caller supplies an audio factory, the macOS permission preflight is skipped
        // entirely.
        if (request.AudioFactory == null && !await EnsureAudioPermissionAsync(liveInterpreter)) return false;
        // Meeting recordings want the microphone too: ask here when undecided.
        if (meetingRecording && request.MeetingIncludeMicrophone is null && MacPermissions.MicrophoneState() == MacPermissionState.NotDetermined)
        {
            await MacPermissions.RequestMicrophoneAsync().ConfigureAwait(true);
        }
        if (AbandonedStart("permissions")) return false;
        var targetLang = liveInterpreter
            ? NormalizeLang(request.TargetLanguage, "en") : "th";
        // 16000 is the capture sample rate in Hz for both built-in sources. Live interpreter
        // listens to the microphone, every other kind listens to system audio.
        var audio = request.AudioFactory?.Invoke() ?? (liveInterpreter
            ? MacAudioStream.Microphone(null, 16000, _log)
            : MacAudioStream.SystemAudio(16000, _log));
        var titleHint = request.TitleHint;
        // backendUri stays null when the base URL is not absolute. The controller then gets no
        // BackendBaseUri, and the start continues anyway.
        Uri.TryCreate(backend, UriKind.Absolute, out var backendUri);

        // Credit reservation first: nothing streams until the server session opens, and a
        // refused start charges nothing. Meeting recordings are free and skip billing.
        VoiceBillingSessionService? billingSvc = null;
        if (!meetingRecording)
        {
            var startTitle = string.IsNullOrWhiteSpace(titleHint) ? "SystemAudio" : titleHint;
            var startSource = liveInterpreter ? "voice_live_interpreter" : "voice_realtime_translate";
            var startSourceLang = liveInterpreter ? "th" : "auto";
            billingSvc = new VoiceBillingSessionService(BillingApi, m => _log($"[mac-voice] {m}"));
            billingSvc.InsufficientCreditsDuringVoice += OnBillingInsufficient;
            billingSvc.StateChanged += OnBillingStateChanged;
            // Publish for the cancellation window BEFORE the network call: BeginStop must be
            // able to stop (or dispose) a server session the /start below is about to create.
            _pendingBilling = billingSvc;
            try
            {
                _ = await billingSvc.StartAsync(
                        liveInterpreter ? VoiceSessionSource.Microphone : VoiceSessionSource.SystemAudio,
                        startTitle,
                        sourceLang: startSourceLang,
                        featureKey: startSource,
                        targetLang: targetLang)
                    .ConfigureAwait(true);
            }
            catch when (!ReferenceEquals(
                Interlocked.CompareExchange(ref _pendingBilling, null, billingSvc), billingSvc))
            {
                // BeginStop took the reservation and owns its stop + dispose; just abandon
                // this start without surfacing a refusal alert or status.
                SafeDispose(audio);
                _log("[mac-voice] start abandoned at billing (stopped while starting; /start failed)");
                return false;
            }
            catch (ApiException ex) when (ex.Code == "VOICE_INSUFFICIENT_CREDITS_TO_START"
                                          || ex.StatusCode == 402)
            {
                // The server refused without charging.
                _log($"[mac-voice] billing start refused: {ex.StatusCode} {ex.Code}");
                Alert(new VoiceAlert(
                    "เครดิตไม่เพียงพอ",
                    "โหมดแปลเสียงต้องมีอย่างน้อย 1 เครดิตจึงจะเริ่มใช้งานได้ " +
                    "สามารถซื้อ Mini 100 เครดิต ราคา 59 บาท เพื่อใช้งานต่อได้ทันที",
                    VoiceAlertKind.InsufficientCredits));
                Status("เครดิตไม่เพียงพอสำหรับโหมดแปลเสียง");
                DisposeBilling(billingSvc);
                SafeDispose(audio);
                return false;
            }
            catch (Exception ex)
            {
                _log($"[mac-voice] Voice billing start failed: {ex.Message}");
                Alert(new VoiceAlert(
                    "ระบบขัดข้องชั่วคราว",
                    $"ไม่สามารถเชื่อมต่อระบบเครดิตได้ในขณะนี้ กรุณาลองใหม่อีกครั้ง",
                    VoiceAlertKind.Info));
                Status("เชื่อมต่อระบบเครดิตไม่สำเร็จ");
                DisposeBilling(billingSvc);
                SafeDispose(audio);
                return false;
            }
            // The same claim on the success path. Only the side that swaps _pendingBilling from
            // billingSvc to null owns the reservation, so BeginStop and this start never both stop
            // it or both leave it running.
            if (!ReferenceEquals(
                Interlocked.CompareExchange(ref _pendingBilling, null, billingSvc),
                billingSvc))
            {
                // BeginStop claimed the reservation (user stopped during the billing call)
                // and stops + disposes it; this aborted start opens no capture.
                SafeDispose(audio);
                _log("[mac-voice] start abandoned at billing (stopped while starting; the stop ends the server session)");
                return false;
            }
            // The reservation is ours here, but a stop or Dispose may have landed after the claim.
            // The server session is already open, so it must be stopped in the background, not
            // just dropped.
            if (AbandonedStart("billing"))
            {
                StopBillingInBackground(billingSvc, null);
                SafeDispose(audio);
                return false;
            }
            _billing = billingSvc;
            BillingChanged?.Invoke(billingSvc.Snapshot());
        }

        var refreshedToken = await _tokens.GetAccessTokenAsync();
        if (AbandonedStart("token-refresh"))
        {
            // BeginStop may already have swapped _billing out and be stopping it. The exchange
            // makes sure exactly one side stops this reservation.
            if (Interlocked.Exchange(ref _billing, null) is { } refreshedBilling)
                StopBillingInBackground(refreshedBilling, null);
            SafeDispose(audio);
            return false;
        }
        // An empty refreshed token keeps the one read before billing, not blanking it.
        if (!string.IsNullOrWhiteSpace(refreshedToken)) token = refreshedToken;
        var settings = _host.Settings;
        // The inbound Thai leg and the watchdog exist only for billed live-interpreter sessions. A
        // request with billing skipped gets neither.
        bool inboundLeg = liveInterpreter && billingSvc != null;
        var userVerbose = rt.DebugLogRealtimeSpeechEvents;
        var options = new RealtimeSubtitleController.Options(
            wsUri, token, BackendBaseUri: backendUri,
            LocalCacheRoot: RealtimeSubtitleController.DefaultLocalCacheRoot(),
            TitleHint: titleHint,
            ShowOriginalTranscript: rt.DebugShowOriginalTranscript,
            LogRealtimeSpeechEvents: userVerbose || inboundLeg,
            FontSize: settings.FontSize > 0 ? settings.FontSize : 30,
            OverlayOpacity: settings.OverlayOpacity > 0 ? settings.OverlayOpacity : 0.9,
            FontFamily: string.IsNullOrWhiteSpace(settings.FontFamily) ? "Leelawadee UI, Segoe UI" : settings.FontFamily,
            EnableVad: !liveInterpreter && rt.VadEnabled,
            VadAggressiveness: rt.VadAggressiveness,
            VadPreRollMs: rt.VadPreRollMs,
            VadHangoverMs: rt.VadHangoverMs,
            Dispatcher: AvaloniaUiDispatcher.Instance,
            VadMode: string.IsNullOrWhiteSpace(rt.VadMode) ? "webrtc" : rt.VadMode,
            DebugAllowVadFallback: rt.DebugAllowVadFallback,
            SpeechOverlay: _speechOverlay,
            MinSegmentDurationMs: 1, MinSpeechGateMs: 450, SpeechGateMsPerChar: 4,
            PostRestartCooldownMs: 350, PauseMs: 1100, DeleteDelayMs: 5_000, StatusDelayMs: 2_500,
            TargetLanguage: targetLang,
            SourceLanguage: liveInterpreter ? "th" : null,
            Metadata: liveInterpreter
                ? new Dictionary<string, string>
                {
                    ["feature"] = "live_interpreter",
                    ["live_interpreter_leg"] = "live_interpreter_outbound_mic"
                }
                : null);
        VoiceConnectWatchdog? watchdog = liveInterpreter && billingSvc != null
            ? new VoiceConnectWatchdog(
                request.ConnectWatchdogTimeout,
                request.LostWatchdogTimeout,
                preSocketTimeout: request.PreSocketWatchdogTimeout)
            : null;
        var controller = new RealtimeSubtitleController(
            options,
            audio,
            _bandOverlay,
            msg =>
            {
                // The watchdog sees every line before the verbose filter runs, so turning off
                // debug logging never blinds it.
                watchdog?.NoteLog(msg);
                if (!userVerbose && IsVerboseOnlyServiceLine(msg)) return;
                _log($"[mac-voice] [speech] {msg}");
            });
        controller.UserFacingError += msg => Post(() => Status(msg));
        controller.StatusChanged += s =>
        {
            watchdog?.NoteStatus(s);
            Post(() =>
            {
                var text = s.ToThaiText();
                if (!string.IsNullOrEmpty(text)) Status(text);
            });
        };
        if (watchdog != null)
        {
            audio.CaptureFailed += _ => watchdog.NoteCaptureFailed();
            watchdog.Expired += (reason, status) => Post(() =>
            {
                // A timer from an older session can fire after a stop and restart. It is ignored
                // unless both this controller and this watchdog are still the current ones.
                if (!ReferenceEquals(_controller, controller) || !ReferenceEquals(_watchdog, watchdog)) return;
                WatchdogStops++;
                _log($"[mac-voice] [live-interpreter] billing watchdog: {reason} reached_socket={watchdog.ReachedSocket} connected={watchdog.EverConnected} {watchdog.ConnectionCounters} " +
                    $"(connect ≤{watchdog.ConnectTimeout.TotalSeconds:0}s after the socket opens, speech-cache phase ≤{watchdog.PreSocketTimeout.TotalSeconds:0}s, " +
                    $"lost ≤{watchdog.LostTimeout.TotalSeconds:0}s; healthy = bridge_ready, or open ≥{watchdog.HealthyAfterOpen.TotalSeconds:0}s unless hello said bridge_ready=false " +
                    $"(then bridge_ready within {watchdog.BridgeReadyTimeout.TotalSeconds:0}s of the open)) — stopping the billed session");
                // The watchdog stops the billed session through the ordinary stop path, so
                // billing, transcript and summary are handled the same as a user stop.
                BeginStop(reason, status);
            });
            _watchdog = watchdog;
        }
        // From here on IsRunning is true, and BeginStop owns teardown of everything assigned
        // below.
        _controller = controller;
        _audio = audio;
        _request = request;
        CommittedCount = 0;
        EchoGuardEngagements = 0;
        // Suppression is applied as soon as _audio and _request are set, so a mute set before the
        // start takes effect on the interpreter microphone.
        if (liveInterpreter) ApplyMicrophoneSuppression();
        StartedAt = DateTime.Now;
        // The running flags are written only when the request asks for it. The stop path clears
        // EnableRealtimeSpeechTranslation only when the same flag is set, or when the request is
        // missing.
        if (request.PersistRunningFlags)
        {
            rt.EnableRealtimeSpeechTranslation = true;
            rt.RealtimeSubtitleEnabled = true;
            _host.SaveSettings();
        }
        RunningChanged?.Invoke(true);

        controller.CommittedSegment += OnControllerCommitted;
        // Handlers are attached before the detached controller start below, so no early committed
        // segment is missed.
        if (liveInterpreter)
        {
            controller.SpeechToSpeechSegmentReady += OnControllerSpeechToSpeech;

            // Wire TTS before the controller starts so no committed segment is missed.
            var tgtGender = NormalizeLang(request.VoiceGender, "female");
            _interpreterTarget = targetLang;
            _interpreterGender = tgtGender;

            // If the browser link is already running, bring the Thai-speaker inbound leg up.
            _browserLink  = SafeBrowserLink();
            if (_browserLink is { IsRunning: true })
            {
                StartInboundThaiLeg(_browserLink, wsUri, token, tgtGender);
            }
            QueueBrowserState(true, targetLang, tgtGender);

            var tts = new MacLiveInterpreterTts(
                _host.ApiClient, _log,
                () => _host.Settings.RealtimeSpeech.LiveInterpreterSpokenAudioEnabled,
                request.TtsSynthesizer, false);
            tts.Status += t => Post(() =>
            {
                // Controller status must not be overwritten after the session stopped.
                if (_controller != null) Status(t);
            });
            // Hold the microphone only while our voice plays (echo gate).
            tts.Passthrough += OnTtsPassthrough;
            // Browser leg: stream each synthesized clip to the connected browser.
            tts.ClipReady += OnTtsClipReady;
            _tts = tts;
            // The spoken-audio setting is passed as a delegate, so toggling it takes effect
            // mid-session. With local playback off, clips still flow to the browser through
            // ClipReady.
            tts.Start(targetLang, voiceGender: tgtGender);
            if (!_host.Settings.RealtimeSpeech.LiveInterpreterSpokenAudioEnabled)
                _log($"[mac-voice] [live-interpreter] local_monitor_disabled browser_audio_enabled={(_browserLink is not null)} target={targetLang}");
        }

        // The request override wins over the setting. Null means "use the setting".
        var saveTranscriptFile = request.SaveTranscriptFileOverride
            ?? _host.Settings.RealtimeSpeech.SaveTranscriptFile;
        if (saveTranscriptFile)
        {
            try
            {
                var writer = OpenTranscriptInvariant(
                    titleHint, DateTime.Now,
                    sourceLanguage: liveInterpreter ? "Thai" : null,
                    targetLanguage: liveInterpreter ? (request.TargetLanguageDisplay ?? targetLang) : "Thai",
                    msg => _log($"[mac-voice] {msg}"));
                _writer = writer;
                TranscriptChanged?.Invoke(writer.FilePath);
                _log($"[mac-voice] Voice transcript file opened: {writer.FilePath}");
            }
            catch (Exception ex)
            {
                _log($"[mac-voice] Voice transcript writer failed to open: {ex.Message}");
                _writer = null;
                TranscriptChanged?.Invoke(null);
            }
        }
        else
        {
            _writer = null;
            TranscriptChanged?.Invoke(null);
            _log("[mac-voice] Voice transcript file disabled by setting (save_transcript_file=false)");
        }

        // Meeting recording: write a WAV next to the transcript (same date folder, .wav).
        // Failure is non-fatal (the transcript still works without the audio copy).
        if (meetingRecording)
        {
            try
            {
                string wavPath;
                // The WAV takes the transcript's path with a .wav extension. Without a transcript,
                // a path is built the same way from the date folder and file name, so both live
                // side by side.
                if (_writer != null)
                {
                    wavPath = Path.ChangeExtension(_writer.FilePath, ".wav");
                }
                else
                {
                    var dir = VoiceTranscriptWriter.Paths.DateFolder(DateTime.Now);
                    var file = VoiceTranscriptWriter.Names.Build(titleHint, DateTime.Now);
                    wavPath = Path.Combine(dir, Path.ChangeExtension(file, ".wav"));
                }
                _meetingTitle = string.IsNullOrWhiteSpace(titleHint) ? "การประชุม" : titleHint;
                _meetingSourceLang = "auto";
                // System-audio fallback for the recorder when the caller supplied no audio factory.
                var sysFallback = request.MeetingSystemAudioFallback
                    ?? (request.AudioFactory == null
                        ? new Func<IAudioFrameSource>(() => MacAudioStream.SystemAudio(16000, _log))
                        : null);
                var recorder = new MacMeetingRecorder(_log, sysFallback);
                _recorder = recorder;
                // Without an explicit choice, the microphone is mixed in only if permission is
                // granted by now, after the earlier prompt.
                var includeMic = request.MeetingIncludeMicrophone
                    ?? MacPermissions.MicrophoneState() == MacPermissionState.Granted;
                var startedRec = await recorder.StartAsync(wavPath, audio,
                    includeMicrophone: includeMic).ConfigureAwait(true);
                // The session may have been stopped while the recorder was starting.
                if (!ReferenceEquals(_controller, controller) || !ReferenceEquals(_recorder, recorder))
                {
                    recorder.Dispose();
                    _log($"[mac-voice] Meeting recorder start finished after stop (recording={startedRec}) — nothing to show");
                    return true;
                }
                if (startedRec)
                {
                    _log($"[mac-voice] Meeting mixed recording started: {wavPath}");
                    MeetingRecordingChanged?.Invoke("กำลังบันทึกการประชุม (ไมค์ + เสียงระบบ เฉพาะช่วงที่มีเสียงพูด)");
                    // The recorder now owns the microphone: re-apply the mute state.
                    ApplyMicrophoneSuppression();
                }
                else
                {
                    recorder.Dispose();
                    _recorder = null;
                    Status("ไม่พบไมโครโฟน — บันทึกได้เฉพาะข้อความ");
                }
            }
            catch (Exception ex)
            {
                _log($"[mac-voice] Meeting mic recorder failed to start: {ex.Message}");
                // Dispose the recorder only if it still belongs to this session.
                var failed = ReferenceEquals(_controller, controller)
                    ? Interlocked.Exchange(ref _recorder, null) : null;
                failed?.Dispose();
            }

            // The session was stopped while the recorder start was in flight.
            if (!ReferenceEquals(_controller, controller))
                return true;
        }

        // The lease must be taken only after the last early return, because BeginStop returns it
        // only when _overlayLease is non-zero.
        if (_speechOverlay is MacSpeechSubtitleOverlay macOverlay)
            _overlayLease = macOverlay.Attach();
        Status(RealtimeSubtitleStatus.Connecting.ToThaiText());
        _log($"[mac-voice] Realtime subtitles starting kind={request.Kind} target={targetLang} " +
             $"audio={DescribeAudio(audio)} backend={wsUri.GetLeftPart(UriPartial.Path)} title=\"{titleHint}\"");
        _watchdog?.Arm();
        // The controller connects on a pool thread, and StartAsync returns true before the socket
        // is up. Failures come back through Post below.
        _ = Task.Run(async () =>
        {
            try
            {
                await controller.StartAsync();
                _log($"[mac-voice] controller started source={controller.Source}");
            }
            catch (OperationCanceledException)
            {
                // Session stopped while starting (watchdog / user Stop) — expected.
            }
            catch (Exception ex)
            {
                Post(() =>
                {
                    // A failure that arrives after a stop, or after a newer session started, must
                    // not stop or relabel that newer session.
                    if (!ReferenceEquals(_controller, controller))
                    {
                        // A newer session owns the slot: count and stay out of the way.
                        StaleStartFailuresIgnored++;
                        _log($"[mac-voice] Realtime subtitle start failed after stop (ignored): {ex.GetType().Name}: {ex.Message}");
                        return;
                    }
                    // The interpreter TTS must stop before the inbound leg stops.
                    if (request.Kind == VoiceSessionKind.LiveInterpreter)
                    {
                        var tts = Interlocked.Exchange(ref _tts, null);
                        if (tts is not null)
                        {
                            tts.Passthrough -= OnTtsPassthrough;
                            tts.ClipReady   -= OnTtsClipReady;
                            tts.Stop();
                            _ttsPlaying = false;
                        }
                        StopInboundThaiLeg("outbound_start_failed");
                        QueueBrowserState(false, string.Empty, string.Empty);
                    }
                    _log($"[mac-voice] Realtime subtitle start failed: {ex.Message}");
                    var errText = $"เริ่มแปลเสียงไม่สำเร็จ: {ex.Message}";
                    var currentSession = ReferenceEquals(_controller, controller);
                    var deniedPermission = ex is MacHelperException { Code: "screen-recording-denied" or "microphone-denied" };
                    // A failed billed start (or a denied permission) stops the session;
                    // otherwise the error text stays in place.
                    if (currentSession && (deniedPermission || _billing != null))
                    {
                        _log($"[mac-voice] start failed — stopping the session (kind={request.Kind} billed={_billing != null} denied={deniedPermission})");
                        BeginStop("start_failed", errText);
                    }
                    else
                    {
                        Status(errText);
                    }
                    if (ex is MacHelperException { Code: "screen-recording-denied" or "microphone-denied" } hex)
                        Alert(PermissionAlert(hex.Code == "microphone-denied"));
                });
            }
        });
        return true;
    }

    /// <summary>Stop realtime subtitles. Sets the running flags false, detaches, and releases
    /// the audio resource. Safe to call when not running.</summary>
    public Task StopAsync(string reason = "user_stop") => BeginStop(reason);

    /// <param name="finalStatus">Status line to show once the stop has been issued.</param>
    private Task BeginStop(string reason, string? finalStatus = null)
    {
        // Abort an in-flight start BEFORE detaching anything.
        try { _startCts?.Cancel(); }
        catch (ObjectDisposedException) { /* the start finished between the read and the cancel */ }
        // Claim the pending reservation (if a start is mid-billing) and detach the watchdog.
        var pendingBilling = Interlocked.Exchange(ref _pendingBilling, null);
        // The watchdog is detached and disposed first, so it cannot fire a second stop during
        // teardown.
        Interlocked.Exchange(ref _watchdog, null)?.Dispose();
        int overlayLease = Interlocked.Exchange(ref _overlayLease, 0);
        var controller = Interlocked.Exchange(ref _controller, null);
        var request = _request;
        var writer = Interlocked.Exchange(ref _writer, null);
        var audio = Interlocked.Exchange(ref _audio, null);
        // Decouple the controller from our event handlers immediately so late callbacks
        // arriving while StopAsync is in flight are ignored.
        if (controller != null)
        {
            // Unsubscribing right away means late segments from the closing socket no longer reach
            // the transcript, the counters or billing.
            controller.CommittedSegment -= OnControllerCommitted;
            controller.SpeechToSpeechSegmentReady -= OnControllerSpeechToSpeech;
        }
        var tts = Interlocked.Exchange(ref _tts, null);
        if (tts != null)
        {
            tts.Passthrough -= OnTtsPassthrough;
            tts.ClipReady -= OnTtsClipReady;
            tts.Stop();
            _ttsPlaying = false;
        }
        // Tear down the Thai-speaker leg while the browser link is still routed.
        StopInboundThaiLeg(reason);
        if (_browserLink is { } link)
        {
            QueueBrowserState(false, string.Empty, string.Empty);
            _browserLink = null;
        }
        var recorder = Interlocked.Exchange(ref _recorder, null);
        var billing = Interlocked.Exchange(ref _billing, null);
        if (billing != null)
        {
            try { billing.InsufficientCreditsDuringVoice -= OnBillingInsufficient; }
            catch { /* ignore */ }
            try { billing.StateChanged -= OnBillingStateChanged; }
            catch { /* ignore */ }
        }
        // UI listeners see billing cleared and the session stopped at once, even though the server
        // stop runs later in the background.
        BillingChanged?.Invoke(null);
        RunningChanged?.Invoke(false);
        Status("กำลังหยุดแปลเสียง...");
        if (finalStatus != null) Status(finalStatus);

        // App close never opens a Finder folder. Otherwise the request decides, and the default is
        // to open it.
        bool openFolder = (request?.OpenFolderOnStop ?? true) && reason != "app_close";
        // The count is read now, before a later session can reset it to zero.
        var committed = CommittedCount;

        // A reservation claimed from an in-flight start is stopped in the background.
        var pendingStop = pendingBilling == null ? Task.CompletedTask
            : StopBillingInBackground(pendingBilling, null);

        // No controller means the session never reached running, for example a stop during a
        // start. The writer, recorder and any billing are still closed, and no summary is raised.
        if (controller == null)
        {
            if (finalStatus == null) Status(RealtimeSubtitleStatus.Stopped.ToThaiText());
            // Never started: still close the writer so the file isn't stranded without its footer.
            var tokenlessTranscript = FinaliseTranscript(writer, diagnosticNote: null, openFolder, recorder, request?.Kind);

            if (overlayLease != 0) (_speechOverlay as MacSpeechSubtitleOverlay)?.Detach(overlayLease);
            var tokenlessBilling = billing == null ? Task.CompletedTask
                : StopBillingInBackground(billing, tokenlessTranscript);

            _lastStop = Task.WhenAll(pendingStop, tokenlessBilling);
            return _lastStop;
        }
        if (request?.PersistRunningFlags ?? true)
        {
            _host.Settings.RealtimeSpeech.EnableRealtimeSpeechTranslation = false;
            _host.SaveSettings();
        }

        var diagnosticNote = SafeDiagnosticNote(controller);

        // Close the transcript while the controller is still around.
        var sessionTranscriptPath = FinaliseTranscript(writer, diagnosticNote, openFolder, recorder, request?.Kind);
        var sessionTranscriptSegments = writer?.AppendedSegmentCount ?? 0;
        // Capture the id now — the summary must name THIS session's id.
        var sessionBillingId = billing?.ActiveSessionId;

        // On app close the billing stop starts right away instead of after the controller teardown.
        var earlyBillingStop = billing != null && reason == "app_close"
            ? Task.Run(() => billing.StopAsync(sessionTranscriptPath)) : null;

        // Graceful teardown on the background thread; emit the summary once both sides finish.
        var finalize = Task.Run(async () =>
        {
            // The socket close gets 3 s. After that, or on any error, Abort() cuts it.
            var sourceStopCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                // Close the live socket (bounded). Timeout → Abort().
                try
                {
                    await controller.StopAsync(reason, sourceStopCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _log("[mac-voice] RealtimeSubtitle stop timed out (3s) — calling Abort()");
                    try { controller.Abort(); }
                    catch { }
                }
                catch (Exception ex)
                {
                    _log($"[mac-voice] RealtimeSubtitle stop failed: {ex.Message}");
                    try { controller.Abort(); }
                    catch { }
                }
                RealtimeSubtitleController.VoiceSessionDiagnostic? diagnostic = null;
                // The diagnostic and frame count are read after the stop but before dispose, while
                // the controller still holds its state.
                try { diagnostic = controller.BuildSessionDiagnostic(); } catch { /* ignore */ }
                var finalFrames = audio is MacAudioStream mac ? mac.FramesRead : -1L;
                try
                {
                    // Dispose is bounded at 3 s. WhenAny does not cancel it, so a slow dispose
                    // keeps running unobserved while the summary goes out.
                    await Task.WhenAny(
                            controller.DisposeAsync().AsTask(),
                            Task.Delay(TimeSpan.FromSeconds(3)))
                        .ConfigureAwait(false);
                }
                catch (Exception ex) { _log($"[mac-voice] RealtimeSubtitle dispose failed: {ex.Message}"); }

                VoiceSessionStopData? stopData = null;
                if (billing != null)
                {
                    try { stopData = await (earlyBillingStop ?? billing.StopAsync(sessionTranscriptPath)).ConfigureAwait(false); }
                    catch (Exception ex) { _log($"[mac-voice] Voice billing stop failed: {ex.Message}"); }
                    DisposeBilling(billing);
                }

                // The summary waits for a reservation claimed from an in-flight start, so Finished
                // follows every server stop this call issued.
                try { await pendingStop.ConfigureAwait(false); }
                catch { /* logged by StopBillingInBackground */ }
                var summary = new VoiceSessionSummary(
                    reason,
                    diagnostic,
                    sessionBillingId,
                    stopData,
                    sessionTranscriptPath,
                    sessionTranscriptSegments,
                    finalFrames);
            _log($"[mac-voice] Realtime subtitles stopped reason={reason} committed={committed} frames={finalFrames} " +
                 $"stage={diagnostic?.Stage ?? "?"} billingSession={sessionBillingId ?? "-"} " +
                 $"creditsCharged={stopData?.CreditsCharged.ToString() ?? "-"}");
            Post(() =>
            {
                if (overlayLease != 0) (_speechOverlay as MacSpeechSubtitleOverlay)?.Detach(overlayLease);
                // A concurrent StartAsync may have claimed the session slot while this
                // stop was finalising — its own status must not be trampled with Stopped.
                if (_controller == null && !_starting) Status(finalStatus ?? RealtimeSubtitleStatus.Stopped.ToThaiText());
                Finished?.Invoke(summary);
            });
            }
            finally
            {
                sourceStopCts.Dispose();
            }
        });
        _lastStop = finalize;
        return _lastStop;
    }

    /// <summary>Close the transcript writer, fire its event, and (optionally) open its folder. Returns
    /// the file path so the billing Stop call can name the transcript file.</summary>
    private string? FinaliseTranscript(
        VoiceTranscriptWriter? writer,
        string? diagnosticNote,
        bool openFolder,
        MacMeetingRecorder? recorder,
        VoiceSessionKind? kind)
    {
        string? recordingPath = null;
        // Always finalise the mic recording (even with the transcript file disabled)
        // so the WAV header gets written.
        if (recorder != null)
        {
            // The path is read before Stop and Dispose, so it is still known if either one throws.
            recordingPath = recorder.FilePath;
            try
            {
                recorder.Stop();
                recorder.Dispose();
                _log($"[mac-voice] Meeting mic recording saved: {recordingPath}");
            }
            catch (Exception ex)
            {
                _log($"[mac-voice] Meeting mic recorder stop failed: {ex.Message}");
            }
            MeetingRecordingChanged?.Invoke(null);
        }

        // Meeting recording → upload on stop. Empty captures can't be transcribed at all —
        // say so instead of uploading a header-only wav.
        if (kind == VoiceSessionKind.MeetingRecord && !string.IsNullOrEmpty(recordingPath) && File.Exists(recordingPath))
        {
            long size = 0;
            try { size = new FileInfo(recordingPath).Length; } catch { }
            _log($"[mac-voice] [meeting] stop: wav={recordingPath} size={size} bytes");
            // A file of 1024 bytes or less is treated as holding no audio, roughly a WAV header
            // and no samples. It is reported to the user and never uploaded.
            if (size <= 1024)
            {
                MeetingPostStatus?.Invoke($"ไฟล์เสียงว่างเปล่า ({size} bytes) — ไม่ได้รับเสียงจากไมค์/ระบบ จึงยังไม่อัปโหลด. " +
                    "ตรวจสอบว่าไมค์ทำงาน/เสียงระบบดังอยู่ แล้วลองอัดใหม่");
            }
            else if (UploadMeetingOnStop)
            {
                MeetingPostStatus?.Invoke($"บันทึกเสียงแล้ว {size / 1024} KB — กำลังเริ่มประมวลผล...");
                // Capture everything by value: the task outlives this frame.
                var wavForUpload = recordingPath;
                var titleForUpload = _meetingTitle;
                var langForUpload = _meetingSourceLang;
                // The upload runs detached. LastMeetingUpload lets callers await or observe it,
                // and the uploader is asked to delete the WAV once it succeeds.
                LastMeetingUpload = Task.Run(() => Uploader.UploadAsync(
                    wavForUpload, titleForUpload, langForUpload, deleteOnSuccess: true));
            }
        }

        // With no transcript writer, the recording's folder is opened instead, when there is one.
        if (writer == null)
        {
            TranscriptChanged?.Invoke(null);
            if (openFolder && !string.IsNullOrEmpty(recordingPath))
            {
                var folder = Path.GetDirectoryName(recordingPath);
                if (!string.IsNullOrEmpty(folder)) MacFolderOpener.OpenAsync(folder, _log);
            }
            return null;
        }
        string? folderToOpen = null;
        try
        {
            writer.Close(DateTime.Now, diagnosticNote);
            folderToOpen = writer.FolderPath;
            _log($"[mac-voice] Voice transcript file closed: {writer.FilePath} segments={writer.AppendedSegmentCount}");
        }
        catch (Exception ex)
        {
            _log($"[mac-voice] Voice transcript close failed: {ex.Message}");
        }
        TranscriptChanged?.Invoke(null);
        if (openFolder && !string.IsNullOrEmpty(folderToOpen)) MacFolderOpener.OpenAsync(folderToOpen, _log);
        // The path is returned even if Close threw. Billing still gets the name of the partly
        // written file.
        return writer.FilePath;
    }

    /// <summary>Opens the transcript writer under the invariant culture so file and folder
    /// names are formatted consistently.</summary>
    internal static VoiceTranscriptWriter OpenTranscriptInvariant(
        string? titleHint,
        DateTime startTime,
        string? sourceLanguage,
        string targetLanguage,
        Action<string> logger)
    {
        return WithInvariantCulture(() =>
            VoiceTranscriptWriter.Open(titleHint, startTime, sourceLanguage, targetLanguage, logger));
    }

    /// <summary>
    /// Swaps CurrentCulture for the body and restores the previous culture even when the body
    /// throws, so date and number formatting inside the writer never follows the user's locale.
    /// </summary>
    internal static T WithInvariantCulture<T>(Func<T> body)
    {
        var previous = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            return body();
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = previous;
        }
    }

    /// <summary>Committed segment: append it to the transcript, count and log it, and raise
    /// <see cref="SegmentCommitted"/> on the UI thread.</summary>
    private void OnControllerCommitted(VoiceCommittedSegment segment)
    {
        // The watchdog hears of activity on the capture thread, before the UI post, so a busy UI
        // thread does not delay it.
        _watchdog?.NoteActivity();
        Post(() =>
        {
            // _writer is read inside the post. A segment queued just before a stop finds null and
            // is not appended to the closed file.
            var writer = _writer;
            if (writer != null)
            {
                try { writer.AppendCommittedSegment(segment); }
                catch (Exception ex) { _log($"[mac-voice] Voice transcript append failed: {ex.Message}"); }
            }

            if (segment.IsFinal && !segment.IsEmpty)
            {
                CommittedCount++;
                // Latency is the time from the end of the audio in the segment to its commit. For
                // example, StartedAt 10:00:00, AudioEnd 5 s and CommittedAt 10:00:06.2 give 1200
                // ms. A negative gap is clamped to 0, and a segment without AudioEnd gets null.
                long? latencyMs = segment.AudioEnd is { } end && StartedAt != DateTime.MinValue
                    ? Math.Max(0, (long)(segment.CommittedAt - (StartedAt + end)).TotalMilliseconds)
                    : (long?)null;
                _log(
                    $"[mac-voice] committed #{CommittedCount} " +
                    $"lang={segment.SourceLanguage}->{segment.TargetLanguage} " +
                    $"latencyMs={latencyMs?.ToString() ?? "-"} " +
                    $"original=\"{Clip(segment.OriginalText)}\" " +
                    $"translated=\"{Clip(segment.TranslatedText)}\"");
                SegmentCommitted?.Invoke(segment, latencyMs);
            }
        });
        // This is called on every commit, empty or not. The billing service's "once" method is
        // relied on to mark speech a single time.
        MarkBillingSpeechDetectedOnce();
    }

    private void OnControllerSpeechToSpeech(VoiceCommittedSegment segment)
    {
        // Broadcast on the UI thread, then mark speech for billing.
        Post(() => SpeechToSpeechSegmentReady?.Invoke(segment));
        MarkBillingSpeechDetectedOnce();
    }

    /// <summary>Mark voice billing's one-shot speech boundary — shared by both commit paths.</summary>
    private void MarkBillingSpeechDetectedOnce()
    {
        // The field is read into a local, so the background call uses the reservation that was
        // current at the commit even if a stop clears _billing meanwhile.
        var billingForSpeech = _billing;
        if (billingForSpeech == null) return;
        _ = Task.Run(async () =>
        {
            try { await billingForSpeech.MarkSpeechDetectedOnceAsync(); }
            catch (Exception ex) { _log($"[mac-voice] Voice billing mark-speech failed: {ex.Message}"); }
        });
    }

    private void OnBillingStateChanged(VoiceBillingStateSnapshot snap)
    {
        Post(() =>
        {
            // A snapshot posted just before a stop is dropped once _billing is cleared, so the UI
            // does not show stale billing after BillingChanged(null).
            if (_billing != null) BillingChanged?.Invoke(snap);
        });
    }

    /// <summary>Server reported the credits ran out during the running session — stop the
    /// session through the ordinary stop path and show an alert.</summary>
    private void OnBillingInsufficient(VoiceBillingInsufficientArgs args)
    {
        Post(() =>
        {
            _log($"[mac-voice] [voice-billing] insufficient-during-voice — force-stop session={args.SessionId}");
            // The stop runs before the alert, so the session is already stopping when the user
            // sees why.
            BeginStop("insufficient_credits", "เครดิตหมดระหว่างแปลเสียง");
            Alert(new VoiceAlert(
                string.IsNullOrWhiteSpace(args.MessageTitle) ? "เครดิตหมดระหว่างแปลเสียง" : args.MessageTitle,
                string.IsNullOrWhiteSpace(args.MessageBody)
                    ? "เครดิตของคุณหมดแล้ว ระบบจึงหยุดแปลเสียงชั่วคราว " +
                      "สามารถซื้อ Mini 100 เครดิต ราคา 59 บาท เพื่อใช้งานต่อได้ทันที"
                    : args.MessageBody,
                VoiceAlertKind.InsufficientCredits));
        });
    }

    /// <summary>Passthrough start/end from the TTS itself: <paramref name="playing"/> false
    /// means playback ended or was stopped.</summary>
    private void OnTtsPassthrough(bool playing, string reason)
    {
        // This is written before suppression is applied, because ApplyMicrophoneSuppression reads
        // _ttsPlaying.
        _ttsPlaying = playing;
        var micSuppressed = ApplyMicrophoneSuppression();
        if (playing) EchoGuardEngagements++;
        _log($"[mac-voice] [live-interpreter] mic_passthrough playing={playing} micSuppressed={micSuppressed} reason={reason}");
        // Echo ended: clear the STT speech gate so the speaker's reply is not dropped.
        if (!playing) ResetSpeechGate(reason);
    }

    /// <summary>Service lines that only reach the log with the realtime-debug setting on.</summary>
    internal static bool IsVerboseOnlyServiceLine(string msg)
        => VoiceConnectWatchdog.IsVerboseOnlyServiceLine(msg);

    /// <summary>Watchdog-driven auto stops this session.</summary>
    public int WatchdogStops { get; private set; }

    /// <summary>Start-failure events that arrived after a newer session had already
    /// taken over: counted and suppressed.</summary>
    public int StaleStartFailuresIgnored { get; private set; }

    /// <summary>TTS playback start edges = speaker-echo guard engagements.</summary>
    public int EchoGuardEngagements { get; private set; }

    /// <summary>Drive <see cref="MicrophoneStream"/> audibility from every reason to
    /// withhold the microphone (manual mute or live-interpreter passthrough).
    /// Returns the effective suppression state, or null when no microphone reader
    /// exists to drive.</summary>
    private bool? ApplyMicrophoneSuppression()
    {
        // Either reason is enough to suppress: a manual mute stays in force while TTS ends, and
        // TTS playing suppresses even when unmuted.
        bool suppressed = _microphoneMuted || _ttsPlaying;
        // The meeting recorder's microphone, or the interpreter's MacAudioStream, is preferred.
        // Other interpreter sources are driven only if they support suppression. Null means
        // nothing was changed.
        if (MicrophoneStream is { } mic)
        {
            mic.SuppressFrames = suppressed;
            return suppressed;
        }
        if (_request?.Kind == VoiceSessionKind.LiveInterpreter
            && _audio is ISuppressibleAudioSource suppressible)
        {
            suppressible.SuppressFrames = suppressed;
            return suppressed;
        }
        return null;
    }

    /// <summary>Silence the interpreter's spoken translation. No-op without a live session.</summary>
    public void StopInterpreterPlayback() => _tts?.StopPlayback();

    /// <summary>Speaker-button feedback (live interpreter running): re-sync the browser state
    /// and, when turned off, stop playback and release the passthrough gate.</summary>
    public void OnLocalPlaybackToggled(bool enabled)
    {
        // This does nothing unless an interpreter session is actually running, because the stored
        // target and gender belong to the last started session.
        if (_request?.Kind != VoiceSessionKind.LiveInterpreter
            || _controller is null) return;
        QueueBrowserState(true, _interpreterTarget, _interpreterGender);
        if (!enabled)
        {
            // Speaker off: stop what is playing and release the capture-side passthrough gate.
            _tts?.StopPlayback();
            // Stopping playback may not raise a passthrough end event. The gate is released by
            // hand, so the microphone is not left suppressed.
            OnTtsPassthrough(playing: false, reason: "local-playback-toggle-off");
        }
    }

    private ILiveInterpreterBrowserLink? SafeBrowserLink()
    {
        try
        {
            return _browserLinkProvider();
        }
        catch (Exception ex)
        {
            _log($"[mac-voice] [live-interpreter] browser link lookup failed: {ex.Message}");
            return null;
        }
    }

    private void QueueBrowserState(bool enabled, string targetLanguage, string voiceGender)
    {
        var link = _browserLink;
        if (link == null) return;
        try
        {
            // IsRunning is read inside the try, so a link that throws on shutdown is only logged.
            if (!link.IsRunning) return;
            link.QueueState(enabled, targetLanguage, voiceGender);
            _log($"[mac-voice] [live-interpreter] browser_state enabled={enabled} target={targetLanguage} voiceGender={voiceGender}");
        }
        catch (Exception ex)
        {
            _log($"[mac-voice] [live-interpreter] browser_state_queue_failed {ex.Message}");
        }
    }

    private void OnTtsClipReady(SonioxTtsResponse response, string text)
    {
        var link = _browserLink;
        if (link == null || string.IsNullOrWhiteSpace(response.AudioBase64)) return;
        try
        {
            // Clips are queued only while a browser extension is connected. Otherwise they are
            // dropped, not buffered.
            if (!link.IsRunning || !link.IsExtensionConnected) return;
            link.QueueAudio(response.AudioBase64, response.Mime, _interpreterTarget, text);
            BrowserClipsQueued++;
            _log($"[mac-voice] [live-interpreter] browser_audio_queued mime={response.Mime} chars={text.Length}");
        }
        catch (Exception ex)
        {
            _log($"[mac-voice] [live-interpreter] browser_audio_queue_failed {ex.Message}");
        }
    }

    private ILiveInterpreterBrowserLink? _browserLink;
    /// <summary>The Thai-speaker inbound leg (browser transport only): owns its own
    /// loopback STT + interpreter TTS for the audio the browser link routes in
    /// (InboundPcmHandler). Torn down on every stop.</summary>
    private RealtimeSubtitleController? _inboundController;
    private BrowserInboundAudioFrameSource? _inboundAudio;
    private MacLiveInterpreterTts? _inboundTts;
    /// <summary>Number of synthesized clips queued to the connected browser.</summary>
    public int BrowserClipsQueued { get; private set; }

    /// <summary>Start the Thai-speaker leg: its own loopback STT controller fed by the
    /// browser link and a Thai TTS for its translations.</summary>
    private void StartInboundThaiLeg(
        ILiveInterpreterBrowserLink link, Uri backendUri, string token, string voiceGender)
    {
        // A restart must not orphan the previous leg's workers.
        StopInboundThaiLeg("restart");
        var rt = _host.Settings.RealtimeSpeech;
        var settings = _host.Settings;
        var inboundAudio = new BrowserInboundAudioFrameSource(m => _log($"[mac-voice] {m}"));
        var options = new RealtimeSubtitleController.Options(
            backendUri, token, BackendBaseUri: null,
            LocalCacheRoot: null,
            TitleHint: null,
            ShowOriginalTranscript: false,
            LogRealtimeSpeechEvents: rt.DebugLogRealtimeSpeechEvents,
            FontSize: settings.FontSize > 0 ? settings.FontSize : 30,
            OverlayOpacity: settings.OverlayOpacity > 0 ? settings.OverlayOpacity : 0.9,
            FontFamily: string.IsNullOrWhiteSpace(settings.FontFamily) ? "Leelawadee UI, Segoe UI" : settings.FontFamily,
            EnableVad: false,
            VadAggressiveness: rt.VadAggressiveness,
            VadPreRollMs: rt.VadPreRollMs,
            VadHangoverMs: rt.VadHangoverMs,
            Dispatcher: AvaloniaUiDispatcher.Instance,
            VadMode: string.IsNullOrWhiteSpace(rt.VadMode) ? "webrtc" : rt.VadMode,
            DebugAllowVadFallback: rt.DebugAllowVadFallback,
            SpeechOverlay: null,
            MinSegmentDurationMs: 1, MinSpeechGateMs: 450, SpeechGateMsPerChar: 4,
            PostRestartCooldownMs: 350, PauseMs: 1100, DeleteDelayMs: 5_000, StatusDelayMs: 2_500,
            TargetLanguage: "th",
            SourceLanguage: null,
            Metadata: new Dictionary<string, string>
            {
                ["feature"] = "live_interpreter",
                ["live_interpreter_leg"] = "live_interpreter_inbound_speaker"
            });
        var inboundController = new RealtimeSubtitleController(
            options,
            inboundAudio,
            _bandOverlay,
            m => _log($"[mac-voice] [speech-inbound] {m}"));
        inboundController.UserFacingError += msg =>
            _log($"[mac-voice] [live-interpreter-inbound] {msg}");
        var tts = new MacLiveInterpreterTts(
            _host.ApiClient,
            _log,
            () => true,
            null,
            true);
        // This is wired before any audio is routed in, so no translation from the Thai speaker is
        // missed.
        inboundController.SpeechToSpeechSegmentReady += tts.Queue;
        tts.Start("th", voiceGender: voiceGender);
        _inboundTts = tts;
        _inboundAudio = inboundAudio;
        _inboundController = inboundController;
        // Route the browser's inbound PCM into this leg, then start it detached.
        link.InboundPcmHandler = pcm =>
            pcm.Length != 0 && inboundAudio.PushFrame(pcm, pcm.Length);
        _ = Task.Run(async () =>
        {
            try
            {
                await inboundController.StartAsync();
                _log("[mac-voice] [live-interpreter-inbound] thai speaker session started");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _log($"[mac-voice] [live-interpreter-inbound] start failed {ex.Message}");
                Post(() =>
                {
                    // Only the leg that failed is torn down, not one started by a later restart.
                    if (ReferenceEquals(_inboundController, inboundController))
                        StopInboundThaiLeg("start_failed");
                });
            }
        });
    }

    /// <summary>Tear the Thai-speaker leg down (session stop / restart). Idempotent.</summary>
    private void StopInboundThaiLeg(string reason)
    {
        var inboundTts = Interlocked.Exchange(ref _inboundTts, null);
        var inboundController = Interlocked.Exchange(ref _inboundController, null);
        var inboundAudio = Interlocked.Exchange(ref _inboundAudio, null);
        // All three fields are swapped to null first, so a second call finds nothing and returns.
        // That is what makes it idempotent.
        if (inboundTts == null && inboundController == null && inboundAudio == null) return;
        // Unroute FIRST: stale inbound PCM must never reach a detached controller.
        try { if (_browserLink is { } l) l.InboundPcmHandler = null; } catch { }
        inboundTts?.Stop();
        if (inboundController != null)
        {
            if (inboundTts != null) inboundController.SpeechToSpeechSegmentReady -= inboundTts.Queue;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The inbound stop gets 2 s. Then the catch calls Abort(), and dispose runs
                    // either way.
                    using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await inboundController
                        .StopAsync($"live_interpreter_inbound_{reason}", stopCts.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log($"[mac-voice] [live-interpreter-inbound] stop failed {ex.Message}");
                    try { inboundController.Abort(); } catch { }
                }
                try { await inboundController.DisposeAsync().ConfigureAwait(false); } catch { }
            });
        }
        try
        {
            inboundAudio?.Stop();
        }
        catch { }
        try { inboundAudio?.Dispose(); } catch { }
        _log($"[mac-voice] [live-interpreter-inbound] thai speaker session stopping reason={reason}");
    }

    /// <summary>Reset the STT speech gate + controller cooldown so the next utterance
    /// (including a speaker reply) starts clean.</summary>
    public void ResetSpeechGate(string reason)
    {
        try { _controller?.ResetSpeechGateForNextUtterance(reason); }
        catch { /* best-effort */ }
    }

    /// <summary>macOS permission preflight: microphone (asking when undecided) or
    /// Screen Recording for system audio. On refusal shows an alert and a status line.</summary>
    private async Task<bool> EnsureAudioPermissionAsync(bool microphone)
    {
        // The prompt is shown only when the user has never decided. A refused or restricted
        // microphone goes straight to the alert.
        if (microphone)
        {
            var state = MacPermissions.MicrophoneState();
            if (state == MacPermissionState.NotDetermined)
            {
                Status("กำลังขอสิทธิ์ไมโครโฟน — กดอนุญาตในหน้าต่างของ macOS");
                await MacPermissions.RequestMicrophoneAsync().ConfigureAwait(true);
                state = MacPermissions.MicrophoneState();
            }
            if (state == MacPermissionState.Granted) return true;
            Alert(PermissionAlert(microphone: true));
            Status("ยังไม่ได้อนุญาตไมโครโฟน");
            return false;
        }

        // Screen Recording cannot be requested here. Anything short of Granted fails with guidance
        // to enable it in System Settings and reopen the app.
        var screenState = MacPermissions.ScreenRecordingState();
        if (screenState == MacPermissionState.Granted) return true;
        Alert(PermissionAlert(microphone: false));
        Status("ยังไม่ได้อนุญาต Screen Recording สำหรับฟังเสียงจากระบบ");
        return false;
    }

    private static VoiceAlert PermissionAlert(bool microphone) => microphone
        ? new("ต้องอนุญาตไมโครโฟน",
            "โหมดนี้ฟังเสียงจากไมโครโฟน macOS ต้องอนุญาตก่อน\n"
            + "เปิด System Settings ▸ Privacy & Security ▸ Microphone "
            + "แล้วเปิดสวิตช์ของ CyvoVik",
            VoiceAlertKind.Permission)
        : new("ต้องอนุญาต Screen Recording",
            "macOS ให้แอปฟังเสียงที่เครื่องเล่นอยู่ผ่านสิทธิ์ Screen & System Audio Recording เท่านั้น\n"
            + "เปิด System Settings ▸ Privacy & Security ▸ Screen & System Audio Recording "
            + "แล้วเปิดสวิตช์ของ CyvoVik จากนั้นเปิดแอปใหม่",
            VoiceAlertKind.Permission);

    private string? SafeDiagnosticNote(RealtimeSubtitleController controller)
    {
        try { return controller.BuildTranscriptDiagnosticTh(); }
        catch (Exception ex)
        {
            _log($"[mac-voice] transcript diagnostic failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Trims and lower-cases the value. Null or blank gives the fallback, so " EN " becomes "en".
    /// </summary>
    private static string NormalizeLang(string? code, string fallback)
        => string.IsNullOrWhiteSpace(code) ? fallback : code.Trim().ToLowerInvariant();

    /// <summary>Diagnostics identity for the capture stream the controller uses.</summary>
    private static string DescribeAudio(IAudioFrameSource audio) => audio switch
    {
        MacAudioStream mac => $"{mac.Kind}@{mac.SampleRate}",
        _ => audio.GetType().Name
    };

    private static string Clip(string text)
        => text.Length <= 80 ? text : text[..80] + "…";

    private void Status(string text) => StatusChanged?.Invoke(text);
    private void Alert(VoiceAlert alert) => AlertRequested?.Invoke(alert);

    /// <summary>
    /// On the UI thread the action runs inline, at once. From any other thread it is queued, so
    /// callers must not rely on it having run when Post returns.
    /// </summary>
    private static void Post(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }
        Dispatcher.UIThread.Post(action);
    }

    /// <summary>Stops a billing session in the background: detaches its events, calls its
    /// stop (failures are logged, never thrown) and disposes it.</summary>
    private Task StopBillingInBackground(VoiceBillingSessionService billing, string? transcriptPath)
    {
        // Detach notification subscribers first so an event arriving during the background
        // StopAsync cannot reach the UI callbacks.
        try { billing.InsufficientCreditsDuringVoice -= OnBillingInsufficient; } catch { }
        try { billing.StateChanged -= OnBillingStateChanged; } catch { }
        return Task.Run(async () =>
        {
            try { await billing.StopAsync(transcriptPath).ConfigureAwait(false); }
            catch (Exception ex) { _log($"[mac-voice] Voice billing stop failed: {ex.Message}"); }
            DisposeBilling(billing);
        });
    }

    /// <summary>Quiet billing disposal: disposal failure is ignored.</summary>
    private static void DisposeBilling(VoiceBillingSessionService billing)
    {
        try { billing.Dispose(); } catch { }
    }

    private static void SafeDispose(IDisposable d)
    {
        try { d.Dispose(); }
        catch { }
    }

    /// <summary>Start-up speech cache sync against the backend. Best-effort: returns a short
    /// summary when anything changed, otherwise null.</summary>
    public async Task<string?> SyncSpeechCacheAsync()
    {
        try
        {
            var token = await _host.ApiClient.TokenStore.GetAccessTokenAsync()
                .ConfigureAwait(false);
            // Without a login there is nothing to sync. That returns null, the same as "nothing
            // changed".
            if (string.IsNullOrWhiteSpace(token)) return null;   // not logged in → nothing to sync
            var baseUrl = _host.ApiClient.Options.BaseUrl;
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)) return null;

            var store = new LocalSpeechCacheStore(RealtimeSubtitleController.DefaultLocalCacheRoot());
            var client = new BackendSpeechCacheClient(baseUri, token);
            var sync = new SpeechCacheSyncService(store, client,
                msg => _log($"[mac-voice] [speech-sync] {msg}"));
            var summary = await Task.Run(() => sync.SyncAsync())
                .ConfigureAwait(false);
            _log($"[mac-voice] speech-cache sync: checked={summary.Checked} disabled={summary.Disabled} " +
                 $"updated={summary.Updated} failed={summary.FailedDownloads}");
            // Only changes produce a summary. Checks without changes, and failed downloads alone,
            // return null.
            return summary.Disabled > 0 || summary.Updated > 0
                ? $"แคชเสียง: อัปเดต {summary.Updated} ลบ {summary.Disabled}"
                : null;
        }
        catch (Exception ex)
        {
            _log($"[mac-voice] speech-cache startup sync failed: {ex.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Best-effort, bounded: stop anything still active or mid-start, then wait for it.
        var stopTask = IsRunning || _starting || _billing != null || _pendingBilling != null
            ? BeginStop("app_close")
            : _lastStop;
        // The wait is capped at 4 s and blocks the calling thread, so shutdown can never hang on
        // the network.
        try { stopTask.Wait(TimeSpan.FromSeconds(4)); }
        catch { /* shutdown best-effort */ }
    }
}
