/*
 * Watches one screen rectangle for changed text and turns each settled change into speech.
 * StartRegionWatch starts two background tasks that share a session id. WatchLoopAsync polls
 * captures, waits for the pixels to settle, runs OCR through a ladder of language rungs and asks
 * the core region-watch rules whether to skip, speak as is or translate. Each accepted line goes
 * to Enqueue, which starts PrepareAsync at once (translation, voice choice, cloud clip fetches)
 * and writes a job into a channel that SpeakPumpAsync plays in order, falling back to the local
 * voice. Every stage compares its captured session id through IsLive, so StopRegionWatch or a new
 * start turns all in-flight work stale without waiting for it. Translations, cloud audio and the
 * character voice book are kept in memory under locks and written to the cache directory, where
 * EnsureCachesLoaded reads them back.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;
using System.Threading.Channels;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.Mac.Services.ScreenReader;

/// <summary>
/// The screen reader's side of the app: watching one rect cheaply, timing
/// it, and caching everything across restarts.
///
/// ThaiGameTranslator.Core already owns the decisions - new line vs same
/// line vs noise (<see cref="ScreenReaderRegionWatch"/>), chunking and the
/// duplicate guard. This class does the plumbing: every cycle is timed
/// and logged, and translation, audio and voice caches survive a restart.
///
/// Capture and OCR talk to whatever <see cref="Capture"/> and
/// <see cref="Ocr"/> are wired to, defaulting to the shared
/// <see cref="MacHelper"/>.
/// </summary>
public sealed class MacScreenReaderController : IDisposable
{
    /// <summary>
    /// Log puts this in front of every message with no separator, so each message supplies its own
    /// leading space or bracketed tag.
    /// </summary>
    public const string LogPrefix = "[mac-screen-reader]";

    /// <summary>A Vision read at or above this confidence is "good", so the
    /// ladder stops and plays it.</summary>
    public const double VisionGoodConfidence = 0.5;

    /// <summary>The floor under which OCR names a speaker.</summary>
    public const double NameLookupMinConfidence = 0.5;

    /// <summary>Local TTS rate; slightly slower than default for comprehension
    /// during fast dialogue.</summary>
    public const double LocalSpeakingRate = 0.85;

    /// <summary>
    /// At most this many cloud clip fetches run at once across all lines; FetchChunkAsync enforces
    /// it through _prefetchSlots.
    /// </summary>
    private const int MaxPrefetchChunks = 3;
    /// <summary>
    /// Enqueue refuses a new line once the count of queued plus playing lines would go above this.
    /// </summary>
    private const int MaxQueuedLines = 20;
    /// <summary>
    /// OcrBestAsync runs the full ladder this many times on an unchanged failing digest before it
    /// starts backing off.
    /// </summary>
    private const int MaxRedetectAttempts = 3;
    /// <summary>
    /// Once backoff starts, the ladder runs only when the attempt counter is a multiple of this.
    /// For example, attempts 4 to 19 return null, attempt 20 runs the ladder, then 40, then 60.
    /// </summary>
    private const int RedetectBackoffPolls = 20;

    /// <summary>
    /// Local speech engine, used for the capability check, voice lookup per culture and the local
    /// fallback voice.
    /// </summary>
    private readonly MacSpeechService _speech;
    /// <summary>
    /// Plays cloud clip bytes; created here and disposed in Dispose.
    /// </summary>
    private readonly MacAudioClipPlayer _player;
    /// <summary>
    /// Optional sink; when it is null, Log writes nothing.
    /// </summary>
    private readonly Action<string>? _log;

    // ---------- caches ----------
    /// <summary>Loaded once, by the first watch or explicit call.</summary>
    private bool _cachesLoaded;

    // ---------- cache paths ----------
    private readonly string _cacheDir;
    /// <summary>
    /// Everything lives under the cache directory: translations as one JSON map, one audio file per
    /// cloud clip named by its cache key, the voice book as JSON, and temporary capture PNGs.
    /// </summary>
    private readonly string _textCachePath;
    private readonly string _audioCacheDir;
    private readonly string _avatarCachePath;
    private readonly string _frameDir;

    /// <summary>Cached result of <see cref="CapabilityDetail"/>.</summary>
    private (ScreenReaderCapabilityResult Capability, bool Available)? _capability;

    // ---------- watch state ----------
    private CancellationTokenSource? _watchCts;
    /// <summary>
    /// Set for the life of a watch. Enqueue formats it into each job, and name voting pads it for
    /// its ballots.
    /// </summary>
    private NativeRect? _watchRect;
    /// <summary>
    /// Incremented on every start and every stop. Work keeps the id it began with and checks it
    /// through IsLive, so any later change marks that work stale.
    /// </summary>
    private long _watchSessionId;
    /// <summary>
    /// Per-session message counter. A higher MessageId means a newer line, which PublishLineStatus
    /// uses to drop renders of older lines.
    /// </summary>
    private long _messageSeq;
    /// <summary>
    /// Source text of the previous translated line; PredictAheadAsync pairs it with the current
    /// line when it reports the line succession.
    /// </summary>
    private string? _previousSourceLine;
    /// <summary>
    /// Session and message of the line shown most recently; read and written only under
    /// _renderLock.
    /// </summary>
    private long _renderSession;
    private long _renderMessage;
    /// <summary>
    /// Label of the last capture outcome. LogCapture writes one line each time the outcome changes
    /// instead of one line per poll.
    /// </summary>
    private string? _lastCapturePath;
    /// <summary>
    /// Digest of the last frame whose OCR was not good; _redetectAttempts counts how many times
    /// that same digest came back.
    /// </summary>
    private string? _lastFailedDigest;
    private int _redetectAttempts;
    /// <summary>
    /// Makes the screen recording permission notice appear at most once per watch session.
    /// </summary>
    private bool _permissionNoticeShown;

    // ---------- speak queue ----------
    private Channel<SpeakJob>? _jobs;
    /// <summary>
    /// Job counter reset by StartRegionWatch; it numbers log lines and ends each trace id.
    /// </summary>
    private long _jobSeq;

    /// <summary>
    /// Lines accepted by Enqueue and not yet finished by the pump. It changes only through
    /// Interlocked or Volatile calls, because the watch loop, preparation and the pump all update
    /// it from different tasks.
    /// </summary>
    private int _queued;

    /// <summary>Number of name-vote ballot images prepared so far.</summary>
    private long _ballotsPrepared;

    /// <summary>
    /// Cultures already told about a missing voice, compared case-insensitively. The spoken notice
    /// plays once per culture for the whole life of the controller, not once per session.
    /// </summary>
    private readonly HashSet<string> _missingVoiceNoticed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises stopping the clip player with posting the local speech stop to the UI thread.
    /// </summary>
    private readonly object _playbackLock = new();
    /// <summary>
    /// Translation cache keyed by TextCacheKey. _cacheLock guards it together with _audioCache and
    /// _prefetched.
    /// </summary>
    private readonly Dictionary<string, string> _textCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Cloud audio keyed by the voice cache key built from the voice and the language plus text.
    /// </summary>
    private readonly Dictionary<string, (byte[] Audio, string Mime)> _audioCache = new(StringComparer.Ordinal);
    private readonly object _cacheLock = new();

    /// <summary>
    /// Read when each line is prepared, so a change affects only lines prepared after it. An id of
    /// auto lets PrepareAsync pick a voice per speaker from the voice book.
    /// </summary>
    public ScreenReaderVoiceOption Voice { get; set; } = ScreenReaderVoiceChoice.Pattara;
    public bool TranslateEnabled { get; set; } = true;
    /// <summary>
    /// Passed through ScreenReaderRegionWatch.NormalizeTarget before each decision, and also part
    /// of TextCacheKey.
    /// </summary>
    public string TargetLang { get; set; } = "th";
    public string StyleId { get; set; } = "general";
    /// <summary>
    /// Speaker names mapped to assigned voices. CharacterVoiceAsync fills it, PersistVoiceBook
    /// saves it and EnsureCachesLoaded reloads it.
    /// </summary>
    public ScreenReaderVoiceBook VoiceBook { get; } = new();

    /// <summary>
    /// Remembers text that was already queued, so another read of the same line is skipped; cleared
    /// on every start and stop.
    /// </summary>
    private readonly ScreenReaderDuplicateGuard _dupGuard = new();
    /// <summary>
    /// Names whose gender lookup has already begun this session, so each name is resolved once.
    /// </summary>
    private readonly HashSet<string> _namesResolved = new(StringComparer.Ordinal);
    private readonly object _namesResolvedLock = new();
    /// <summary>
    /// Counting semaphore with MaxPrefetchChunks slots, shared by every FetchChunkAsync call of
    /// every line.
    /// </summary>
    private readonly SemaphoreSlim _prefetchSlots = new(MaxPrefetchChunks, MaxPrefetchChunks);
    /// <summary>
    /// Lets only one speaker identity resolution run at a time.
    /// </summary>
    private readonly SemaphoreSlim _characterResolve = new(1, 1);
    /// <summary>
    /// Predicted source lines already pre-warmed this session, so PredictAheadAsync handles each
    /// one once.
    /// </summary>
    private readonly HashSet<string> _prefetched = new(StringComparer.Ordinal);
    private readonly object _renderLock = new();
    /// <summary>
    /// First ten hex characters of a new GUID. It tags this controller's trace ids so that separate
    /// runs can be told apart in logs.
    /// </summary>
    private readonly string _traceRun = Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Only builds paths and default delegates. No directory is created and no cache is read until
    /// EnsureCachesLoaded.
    /// </summary>
    public MacScreenReaderController(MacSpeechService speech, string cacheDirectory, Action<string>? log = null)
    {
        _speech = speech;
        _log = log;
        _player = new MacAudioClipPlayer(log);
        _cacheDir = cacheDirectory;
        _textCachePath = Path.Combine(_cacheDir, "text-cache.json");
        _audioCacheDir = Path.Combine(_cacheDir, "audio");
        _avatarCachePath = Path.Combine(_cacheDir, "avatar-voices.json");
        _frameDir = Path.Combine(_cacheDir, "frames");
        // Capture and OCR default to the shared native helper. Both are settable properties, so
        // another source can replace them.
        Capture = HelperCaptureAsync;
        Ocr = HelperOcrAsync;
    }

    /// <summary>
    /// Takes the rect, an output PNG path and a token. OCR reads the file at the returned frame's
    /// Path.
    /// </summary>
    public Func<NativeRect, string, CancellationToken, Task<ScreenReaderFrame>> Capture { get; set; }

    public Func<string, NativeOcrOptions, CancellationToken, Task<IReadOnlyList<NativeOcrRegion>>> Ocr { get; set; }

    /// <summary>
    /// Asks the helper to leave this app's own windows out of the capture, and uses the requested
    /// path when the helper returns none.
    /// </summary>
    private static async Task<ScreenReaderFrame> HelperCaptureAsync(NativeRect rect, string outPath, CancellationToken ct)
    {
        NativeCaptureResult result = await MacHelper.Shared.CaptureAsync(
            new NativeCaptureRequest { Rect = rect, OutPath = outPath, ExcludeOwnApp = true }, ct).ConfigureAwait(false);
        return new ScreenReaderFrame(result.Path ?? outPath, result.Digest, result.Width, result.Height,
            result.Scale, result.Source, result.TotalMs);
    }

    private static async Task<IReadOnlyList<NativeOcrRegion>> HelperOcrAsync(string path, NativeOcrOptions options, CancellationToken ct) =>
        (await MacHelper.Shared.OcrAsync(path, options, ct).ConfigureAwait(false)).Regions;

    /// <summary>
    /// Arguments are the text, the voice API name, the voice gender and a BCP 47 language, in the
    /// order FetchClipAsync passes them. While it is null, every line uses the local voice.
    /// </summary>
    public Func<string, string, string, string, Task<ScreenReaderTtsClip?>>? CloudTts { get; set; }

    /// <summary>
    /// When this is set and the voice is auto, each prepared line also starts a background name
    /// vote and gender lookup.
    /// </summary>
    public bool DetectGender { get; set; }

    /// <summary>
    /// Captured as a portrait when the user is asked for a speaker's gender. When it is null, the
    /// question is asked with no image.
    /// </summary>
    public NativeRect? AvatarRect { get; set; }

    public Func<string, string?, CancellationToken, Task<(SpeakerGender Gender, string Source)>>? ResolveCharacterGender { get; set; }

    public Func<string, string?, CancellationToken, Task<SpeakerGender>>? AskUserForGender { get; set; }

    /// <summary>
    /// Called with the previous source, the current source, the source language, the target
    /// language and the translation.
    /// </summary>
    public Func<string, string, string, string, string, CancellationToken, Task>? ReportLineSuccession { get; set; }

    /// <summary>
    /// Returns the lines predicted to follow a source line, each with an optional known
    /// translation.
    /// </summary>
    public Func<string, string, string, CancellationToken, Task<IReadOnlyList<(string Source, string? Translated)>>>? FetchNextLines { get; set; }

    public event Action<string>? WatchStatusChanged;
    /// <summary>
    /// Carries the text, a check that stays true only while this text is still the newest live
    /// line, and a callback to run once it has been shown.
    /// </summary>
    public event Action<string, Func<bool>, Action>? LineStatusReady;
    public event Action<int>? QueueDepthChanged;
    /// <summary>
    /// Raised with "translate" after a fresh backend translation and with "tts" when a cloud clip
    /// reports credits.
    /// </summary>
    public event Action<string>? Billed;

    private void Log(string message) => _log?.Invoke(LogPrefix + message);

    public ScreenReaderCapabilityResult Capability(bool refresh = false) => CapabilityDetail(refresh).Item1;

    /// <summary>
    /// Caches the evaluation after the first call. Pass refresh to evaluate the installed voices
    /// again.
    /// </summary>
    public (ScreenReaderCapabilityResult Capability, bool Available) CapabilityDetail(bool refresh = false)
    {
        if (_capability is { } cached && !refresh) return cached;
        (ScreenReaderCapabilityResult Capability, bool Available) detail = MacScreenReaderVoices.Evaluate(_speech);
        _capability = detail;
        return detail;
    }

    /// <summary>
    /// Not awaited by SpeakAsync, so this returns before the announcement finishes.
    /// </summary>
    public Task AnnounceAsync(bool turningOn) =>
        SpeakAsync(ScreenReaderCapability.AnnouncementFor(Capability(), turningOn));

    /// <summary>
    /// Speaks with the local voice. With wait false it returns at once and the speech cannot be
    /// cancelled through ct. With wait true it awaits the outcome, logs it and lets cancellation
    /// propagate. Other failures are logged and never thrown.
    /// </summary>
    public async Task SpeakAsync(string text, bool wait = false, CancellationToken ct = default, Action? audioReady = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            // Nothing is spoken while the capability check reports that the local voice cannot be
            // used.
            if (!Capability().CanUse) return;
            string culture = ScreenReaderVoicePicker.PickCulture(text);
            string lang = culture;
            // For Chinese, Japanese or Korean text with no matching voice, the install steps are
            // logged every time. The notice is spoken only the first time for each culture, and
            // later lines in that culture stay silent.
            if (_speech.FindVoiceFor(culture) == null && culture is "zh" or "ja" or "ko")
            {
                Log(" no " + culture + " voice installed — steps: " +
                    string.Join(" → ", MacScreenReaderVoices.InstallVoiceSteps(culture)));
                if (!_missingVoiceNoticed.Add(culture)) return;
                text = MacScreenReaderVoices.MissingVoiceNoticeThai(culture);
                lang = "th";
            }
            // If the chosen language still has no voice but English has one, English is used.
            if (_speech.FindVoiceFor(lang) == null && _speech.FindVoiceFor("en") != null) lang = "en";

            Stopwatch sw = Stopwatch.StartNew();
            Task<MacSpeakOutcome> speaking = _speech.SpeakAndWaitAsync(text, lang, LocalSpeakingRate, true,
                audioReady, wait ? ct : CancellationToken.None);
            if (!wait)
            {
                // Reads the exception so that a failed unawaited speak is observed and does not
                // surface as an unobserved task exception.
                _ = speaking.ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);
                return;
            }
            MacSpeakOutcome outcome = await speaking.ConfigureAwait(false);
            Log($" speak voice=\"{outcome.Voice?.Name ?? "default"}\" culture={culture} lang={lang} " +
                $"ms={sw.ElapsedMilliseconds} chars={text.Length} result={outcome.Reason}");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log(" speak FAILED: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private bool IsLive(long sessionId) => Interlocked.Read(ref _watchSessionId) == sessionId;

    public bool IsWatching => _watchCts != null;

    public NativeRect? WatchRect => _watchRect;

    /// <summary>
    /// Language carried from one decision to the next. Ladder puts this language's rung first.
    /// </summary>
    public string? RememberedLang { get; private set; }

    /// <summary>
    /// Set when OCR keeps failing on an unchanged frame; a good read or a new watch clears it.
    /// </summary>
    public bool RegionLooksInvalid { get; private set; }

    /// <summary>Start watching one rect: poll it, OCR each settled change and
    /// queue the line for translation and speech.</summary>
    public void StartRegionWatch(NativeRect rect, Func<string, string, string, Task<string?>>? translate)
    {
        // A second Start while one is running stops the old loop first,
        // silently, because the next status write replaces the status line.
        StopRegionWatch(silent: true);

        // Too small to be a text line; bail before allocating a watch.
        if (rect.Width < 8 || rect.Height < 8) return;

        // Set before the background tasks start, so Enqueue and name voting can see the rect.
        _watchRect = rect;
        RememberedLang = null;
        RegionLooksInvalid = false;

        // New session id, captured by both background tasks and by every job they create.
        long sessionId = Interlocked.Increment(ref _watchSessionId);

        // Per-message state resets here. The session id increments, so any
        // line still in flight from before is dropped as stale.
        _messageSeq = 0;
        _dupGuard.Clear();
        lock (_namesResolvedLock) _namesResolved.Clear();
        _previousSourceLine = null;
        lock (_cacheLock) _prefetched.Clear();
        _lastCapturePath = null;
        _lastFailedDigest = null;
        _redetectAttempts = 0;
        _permissionNoticeShown = false;

        // Loads the caches once, before any line can look them up.
        EnsureCachesLoaded();

        CancellationTokenSource cts = new();
        _watchCts = cts;

        // A single reader and a single writer fit, because only the watch loop writes and only the
        // pump reads. The channel is unbounded, and the _queued count limits its size instead.
        Channel<SpeakJob> jobs = Channel.CreateUnbounded<SpeakJob>(new UnboundedChannelOptions
        {
            SingleReader = true, SingleWriter = true
        });
        _jobs = jobs;
        _jobSeq = 0;
        Volatile.Write(ref _queued, 0);
        RaiseQueue();

        // The pump gets this session's channel and id. After a stop it exits because the channel
        // is completed or the token is cancelled.
        _ = Task.Run(() => SpeakPumpAsync(jobs, sessionId, cts.Token), cts.Token);
        // Rounds the rect to whole pixels for the log and the status text.
        var (x, y, w, h) = Ints(rect);
        Log($"[watch] start session={sessionId} rect={x},{y} {w}x{h} " +
            $"translate={(translate == null ? "off" : "on")} voice={Voice.Id} chunk_max_bytes=800 " +
            $"prefetch={MaxPrefetchChunks}");
        WatchStatusChanged?.Invoke($"กำลังดูกรอบ {w}×{h} ที่ ({x},{y}) — รอข้อความเปลี่ยน");
        _ = Task.Run(() => WatchLoopAsync(rect, translate, sessionId, cts.Token), cts.Token);
    }

    /// <summary>Stop watching. Drops queued lines AND cuts the current clip;
    /// <see cref="StopPlayback"/> alone is not enough because the next watch
    /// session gets a fresh queue.</summary>
    public void StopRegionWatch() => StopRegionWatch(silent: false);

    /// <summary>
    /// Does nothing when no watch is running.
    /// </summary>
    private void StopRegionWatch(bool silent)
    {
        CancellationTokenSource? cts = _watchCts;
        if (cts == null) return;
        _watchCts = null;
        _watchRect = null;

        // The session id is advanced BEFORE anything else, because
        // cancellation alone does not make in-flight work stale.
        long oldSession = Interlocked.Increment(ref _watchSessionId) - 1;
        // Counts jobs taken out of the channel unplayed. Their preparation may still be running,
        // but it ends as stale because the session id has moved on.
        int dropped = 0;
        try
        {
            // Complete first, THEN drain, so nothing new lands behind the drain.
            _jobs?.Writer.TryComplete();
            if (_jobs != null)
                while (_jobs.Reader.TryRead(out _)) dropped++;
        }
        catch { }
        _jobs = null;
        // The queue count is reset directly, because dropped jobs never reach the pump's
        // decrement.
        Volatile.Write(ref _queued, 0);
        RaiseQueue();

        // Cancels the watch loop, the pump and the token passed into preparation, prediction and
        // identity work.
        try { cts.Cancel(); } catch { }
        StopPlayback();
        // Cleared here as well as on start, so a restart can speak the same line again.
        _dupGuard.Clear();
        Log($"[watch] stop session={oldSession} (queue cleared, dropped={dropped}, " +
            "in-flight synthesis and prefetched chunks now stale)");
        // A capture still in flight could otherwise leave its poll frame behind.
        string frameDir = _frameDir; long old = oldSession;
        _ = Task.Delay(3000).ContinueWith(_ => {
            TryDelete(Path.Combine(frameDir, $"s{old}-poll0.png"));
            TryDelete(Path.Combine(frameDir, $"s{old}-poll1.png"));
        }, TaskScheduler.Default);
        if (!silent) WatchStatusChanged?.Invoke("หยุดดูกรอบแล้ว");
    }

    /// <summary>
    /// Stops both the clip player and the local voice. The local speech stop is posted to the
    /// Avalonia UI thread rather than run on the calling thread.
    /// </summary>
    public void StopPlayback()
    {
        lock (_playbackLock)
        {
            _player.Stop();
            try { Dispatcher.UIThread.Post(_speech.Stop); }
            catch { }
        }
    }

    /// <summary>
    /// The first frame is read at once. After that, a change starts a settle wait, and the frame is
    /// read when a poll shows the same digest as the poll before it, or on the fifth changing poll
    /// in a row. Example: A (first, read), B (change, wait), C (unsettled 1, wait), C (unchanged,
    /// read C).
    /// </summary>
    private async Task WatchLoopAsync(NativeRect rect, Func<string, string, string, Task<string?>>? translate,
        long sessionId, CancellationToken ct)
    {
        string? lastDigest = null;
        bool awaitingSettle = false;
        int unsettledPolls = 0;
        long changeSeenAt = 0;
        bool firstCapture = true;
        int poll = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                bool initialFrame = firstCapture;
                // Polls every 300 ms after the first capture.
                if (!initialFrame) await Task.Delay(300, ct).ConfigureAwait(false);

                long captureStartedAt = Stopwatch.GetTimestamp();
                ScreenReaderFrame? frame = await CaptureRegionAsync(rect,
                    Path.Combine(_frameDir, $"s{sessionId}-poll{poll++ % 2}.png"), ct).ConfigureAwait(false);
                double captureMs = TraceMs(captureStartedAt);
                if (frame == null)
                {
                    // The delay at the top of the loop is skipped while firstCapture is true, so
                    // this keeps retries 300 ms apart until the first frame succeeds.
                    if (initialFrame) await Task.Delay(300, ct).ConfigureAwait(false);
                    continue;
                }
                firstCapture = false;

                // Prefers the change digest over the capture's own digest for change detection.
                string? digest = frame.ChangeDigest ?? frame.Digest;
                bool changed = initialFrame || !string.Equals(digest, lastDigest, StringComparison.Ordinal);
                lastDigest = digest;
                if (changed)
                {
                    if (!awaitingSettle)
                    {
                        awaitingSettle = true;
                        unsettledPolls = 0;
                        changeSeenAt = captureStartedAt;
                    }
                    else
                    {
                        unsettledPolls++;
                    }
                    // Keeps waiting through up to three unsettled polls. The fourth stops waiting
                    // and reads anyway.
                    if (!initialFrame && unsettledPolls < 4) continue;
                    if (!initialFrame)
                        Log($"[watch] pixels still moving after {unsettledPolls} polls (animated scene) — reading anyway");
                }
                else if (!awaitingSettle)
                {
                    continue;
                }
                awaitingSettle = false;
                unsettledPolls = 0;

                // Settle time runs from the capture that first showed the change to now.
                long settleMs = (Stopwatch.GetTimestamp() - changeSeenAt) * 1000 / Stopwatch.Frequency;
                Stopwatch sw = Stopwatch.StartNew();
                RegionOcrPass? pass = await OcrBestAsync(frame, ct).ConfigureAwait(false);
                long ocrMs = sw.ElapsedMilliseconds;

                // A speaker name is split from the text only when OCR found regions with a mean
                // confidence of at least 0.5. Otherwise the whole normalised text is the body.
                bool nameable = pass != null && pass.RegionCount > 0 && pass.MeanConfidence >= NameLookupMinConfidence;
                string? speaker;
                string body;
                if (!nameable)
                {
                    body = ScreenReaderRegionWatch.Normalize(pass?.Text);
                    speaker = null;
                }
                else
                {
                    (speaker, body) = ScreenReaderSpeakerName.SplitNameAndBody(pass!.Lines);
                }
                if (!nameable && pass != null && pass.RegionCount > 0)
                    Log($"[name] no lookup: conf={pass.MeanConfidence:F2} < {NameLookupMinConfidence:F2} " +
                        "(read still spoken, just not used as a name)");
                if (speaker != null && Gibberish.Detect(speaker).IsGibberish)
                {
                    Log("[watch] speaker \"" + speaker + "\" rejected as OCR noise");
                    speaker = null;
                }
                // When a speaker was found and a body remains, only the body goes on to the
                // decision and to speech.
                if (speaker != null && body.Length > 0 && pass != null)
                    pass = pass with { Text = body };

                string target = ScreenReaderRegionWatch.NormalizeTarget(TargetLang);
                // Besides deciding the action, the guard-aware decision returns the language to
                // remember, which feeds the next ladder.
                RegionWatchDecision decision = ScreenReaderRegionWatch.DecideWithGuard(pass?.Text, _dupGuard,
                    RememberedLang, target, TranslateEnabled);
                RememberedLang = decision.RememberedLang;
                Log($"[watch] ocr={pass?.RecModel ?? "none"} conf={(pass?.MeanConfidence ?? 0):F2} " +
                    $"speaker=\"{speaker ?? "-"}\" " +
                    $"lang={decision.Lang ?? "-"} remembered={RememberedLang ?? "-"} target={target} translate={TranslateEnabled} " +
                    $"action={decision.Action} reason={decision.Reason} ms={ocrMs} text=\"{Truncate(decision.Text, 60)}\"");
                if (decision.Action == RegionWatchAction.Skip) continue;

                // Only text that is actually queued is remembered by the duplicate guard.
                _dupGuard.Remember(decision.Text);
                Enqueue(decision, target, translate, changeSeenAt, ocrMs, settleMs, sessionId, speaker, captureMs, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop. Any other failure is logged below and the loop goes
                // on to the next poll.
                break;
            }
            catch (Exception ex)
            {
                Log("[watch] cycle FAILED: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Returns null instead of throwing for a tiny crop, a helper failure or any other error, and
    /// the watch loop treats that as a missed poll. Only cancellation propagates.
    /// </summary>
    private async Task<ScreenReaderFrame?> CaptureRegionAsync(NativeRect rect, string outPath, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            ScreenReaderFrame frame = await Capture(rect, outPath, ct).ConfigureAwait(false);
            // A crop under 8 pixels on either side cannot hold a text line.
            if (frame.Width < 8 || frame.Height < 8)
            {
                LogCapture("tiny", $"capture crop TOO SMALL {frame.Width}x{frame.Height} rect={rect}");
                return null;
            }
            // Computes a change digest from the file when the capture source did not provide one.
            // If that fails, the capture digest is used instead.
            if (frame.ChangeDigest == null)
            {
                string? changeDigest = ScreenReaderFrameDigest.TryCompute(frame.Path);
                if (changeDigest != null) frame = frame with { ChangeDigest = changeDigest };
            }
            LogCapture("screen", $"capture path=screencapturekit(own-app-excluded) crop={frame.Width}x{frame.Height} " +
                $"scale={frame.Scale:0.##} source={frame.Source} ms={frame.CaptureMs:0}");
            return frame;
        }
        catch (OperationCanceledException) { throw; }
        catch (MacHelperException ex)
        {
            LogCapture("failed:" + ex.Code, $"capture FAILED code={ex.Code} rect={rect}: {ex.Message}");
            // Each failure code logs once per change of code, and the status message appears once
            // per session.
            if (ex.Code == "screen-recording-denied" && !_permissionNoticeShown)
            {
                _permissionNoticeShown = true;
                WatchStatusChanged?.Invoke("อ่านกรอบไม่ได้ — ยังไม่ได้รับสิทธิ์ Screen Recording (กด “สิทธิ์ macOS” แล้วอนุญาต CyvoVik)");
            }
            return null;
        }
        catch (Exception ex)
        {
            LogCapture("failed:" + ex.GetType().Name, "capture FAILED " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>Logs a capture message only when the capture path changes.</summary>
    private void LogCapture(string path, string message)
    {
        // Failure labels include the error code, so a switch from one failure code to another is
        // still logged.
        if (_lastCapturePath == path) return;
        _lastCapturePath = path;
        Log("[watch] " + message);
    }

    /// <summary>
    /// Maps a short language code to a Vision OCR rung that pairs the language with English at the
    /// accurate level. Any other code, null included, gets English alone.
    /// </summary>
    public static ScreenReaderOcrRung RungFor(string? lang) => lang switch
    {
        "th" => new ScreenReaderOcrRung("vision:th",
            new NativeOcrOptions { Languages = ["th-TH", "en-US"], Level = NativeOcrLevel.Accurate }),
        "zh" => new ScreenReaderOcrRung("vision:zh",
            new NativeOcrOptions { Languages = ["zh-Hans", "zh-Hant", "en-US"], Level = NativeOcrLevel.Accurate }),
        "ja" => new ScreenReaderOcrRung("vision:ja",
            new NativeOcrOptions { Languages = ["ja-JP", "en-US"], Level = NativeOcrLevel.Accurate }),
        "ko" => new ScreenReaderOcrRung("vision:ko",
            new NativeOcrOptions { Languages = ["ko-KR", "en-US"], Level = NativeOcrLevel.Accurate }),
        _ => new ScreenReaderOcrRung("vision:en",
            new NativeOcrOptions { Languages = ["en-US"], Level = NativeOcrLevel.Accurate }),
    };

    /// <summary>
    /// Order: the remembered language's rung if there is one, then auto-detect, then Thai unless a
    /// Thai rung is already in the list. Remembered ja gives ja, auto, th; remembered th gives th,
    /// auto; nothing remembered gives auto, th.
    /// </summary>
    public IReadOnlyList<ScreenReaderOcrRung> Ladder()
    {
        List<ScreenReaderOcrRung> rungs = new();
        if (RememberedLang is { } remembered) rungs.Add(RungFor(remembered));
        rungs.Add(AutoRung);
        ScreenReaderOcrRung th = RungFor("th");
        if (rungs.All(r => r.Id != th.Id)) rungs.Add(th);
        return rungs;
    }

    /// <summary>
    /// Runs rungs in ladder order until a pass is good or three have run, and returns the best pass
    /// so far, which may still not be good. With trackBackoff it remembers failing digests and
    /// throttles repeated attempts on an unchanged failing frame.
    /// </summary>
    public async Task<RegionOcrPass?> OcrBestAsync(ScreenReaderFrame crop, CancellationToken ct, bool trackBackoff = true)
    {
        List<RegionOcrPass> passes = new();
        string? digest = crop.Digest;
        // A null digest equals a null _lastFailedDigest, so frames without a digest can also count
        // as repeats.
        if (trackBackoff && digest == _lastFailedDigest)
        {
            _redetectAttempts++;
            if (_redetectAttempts > MaxRedetectAttempts)
            {
                // Past the limit, most polls skip OCR entirely and return null. Each run that is
                // let through logs and shows the invalid-region notice.
                if (_redetectAttempts % RedetectBackoffPolls != 0) return null;
                Log($"[ocr] region may be invalid — digest={Short(digest)} unchanged, " +
                    $"attempts={_redetectAttempts}, backing off to 1 ladder per {RedetectBackoffPolls} polls");
                RegionLooksInvalid = true;
                WatchStatusChanged?.Invoke("อ่านกรอบนี้ไม่ได้เลย — อาจเลือกกรอบผิดตำแหน่ง ลองเลือกกรอบใหม่");
            }
        }

        RegionOcrPass? best = null;
        int attempts = 0;
        foreach (ScreenReaderOcrRung rung in Ladder())
        {
            ct.ThrowIfCancellationRequested();
            attempts++;
            IReadOnlyList<NativeOcrRegion> regions;
            try
            {
                // A failing rung becomes an empty region list. It still counts as a pass, with
                // zero regions and zero confidence.
                regions = await Ocr(crop.Path, rung.Options, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log($"[ocr] {rung.Id} FAILED {ex.GetType().Name}: {ex.Message}");
                regions = Array.Empty<NativeOcrRegion>();
            }
            passes.Add(ToPass(rung.Id, regions));
            best = PickBest();
            // Ladder holds at most three rungs, so the cap of three attempts only matters as a
            // guard.
            if (IsGood(best) || attempts >= 3) break;
        }

        bool good = IsGood(best);
        if (trackBackoff)
        {
            // A good read clears the backoff state. A poor read records the digest so that the
            // next identical frame counts as a repeat.
            if (good)
            {
                _lastFailedDigest = null;
                _redetectAttempts = 0;
                RegionLooksInvalid = false;
            }
            else
            {
                _lastFailedDigest = digest;
            }
        }
        Log($"[ocr] attempts={attempts} digest={Short(digest)} " +
            $"conf={(best?.MeanConfidence ?? 0):F2} regions={best?.RegionCount ?? 0} " +
            $"disposition={(good ? "accepted" : best == null ? "none" : "rejected")} " +
            $"reason={(good ? "good" : best == null ? "no_text" : "low_conf_or_gibberish")} " +
            $"passes=[{string.Join(" | ", passes.Select(p => $"{p.RecModel}:{p.MeanConfidence:F2}:\"{Truncate(p.Text, 24)}\""))}]");
        return best;

        // Drops gibberish passes unless every pass is gibberish. If any candidate looks like a
        // lone Latin token and others contain CJK, Thai, kana or Korean script, only the scripted
        // ones remain. The core picker then chooses among them.
        RegionOcrPass? PickBest()
        {
            List<RegionOcrPass> candidates = passes.Where(x => !IsGibberish(x)).ToList();
            if (candidates.Count == 0) candidates = passes;
            List<RegionOcrPass> scripted = candidates.Where(x =>
            {
                ScriptAnalysis script = TextScriptDetector.Analyze(x.Text);
                return script.HasCjk || script.HasThai || script.HasKana || script.HasKorean;
            }).ToList();
            if (scripted.Count > 0 && candidates.Any(LooksLikeNoise)) candidates = scripted;
            return ScreenReaderRegionWatch.PickBestPass(candidates);
        }

        // Good means present, not gibberish, not a lone Latin token, with regions and a mean
        // confidence of at least 0.5.
        bool IsGood(RegionOcrPass? p) =>
            p != null && !IsGibberish(p) && !LooksLikeNoise(p) && !NeedsRedetect(p);
    }

    /// <summary>
    /// Confidence 0.49 needs another rung, 0.5 does not; no pass or zero regions always does.
    /// </summary>
    public static bool NeedsRedetect(RegionOcrPass? pass) =>
        pass == null || pass.RegionCount == 0 || pass.MeanConfidence < VisionGoodConfidence;

    /// <summary>
    /// Blank regions are dropped first, so the count and the mean confidence reflect only regions
    /// with text. Example: regions "Hi" at 0.9 and " " at 0.1 give text "Hi", confidence 0.9 and a
    /// count of 1. Text joins with spaces, Lines with newlines.
    /// </summary>
    public static RegionOcrPass ToPass(string model, IReadOnlyList<NativeOcrRegion> regions)
    {
        List<NativeOcrRegion> kept = regions.Where(r => !string.IsNullOrWhiteSpace(r.Text)).ToList();
        string text = string.Join(" ", kept.Select(r => r.Text.Trim()));
        string lines = string.Join(Environment.NewLine, kept.Select(r => r.Text.Trim()));
        double confidence = kept.Count == 0 ? 0 : kept.Average(r => (double)r.Confidence);
        return new RegionOcrPass(model, text, confidence, kept.Count, lines);
    }

    /// <summary>A single Latin token with no spaces is most likely misread noise.</summary>
    private static bool LooksLikeNoise(RegionOcrPass pass)
    {
        // Text shorter than four characters, or with a space in it, is never noise. So "Hi" and
        // "ok then" pass, while a single long Latin run is flagged.
        string text = pass.Text.Trim();
        if (text.Length < 4 || text.Contains(' ')) return false;
        return TextScriptDetector.DetectDominantScript(text) == ScriptKind.Latin;
    }

    /// <summary>
    /// Blank text counts as gibberish. A detector exception counts as not gibberish, so the pass
    /// stays a candidate.
    /// </summary>
    private bool IsGibberish(RegionOcrPass pass)
    {
        if (string.IsNullOrWhiteSpace(pass.Text)) return true;
        try
        {
            OcrGibberishResult result = Gibberish.Detect(pass.Text);
            if (result.IsGibberish)
                Log($"[watch] reject {pass.RecModel} conf={pass.MeanConfidence:F2} " +
                    $"reason={result.Reason} text=\"{Truncate(pass.Text, 40)}\"");
            return result.IsGibberish;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads once without the watch loop. It leaves the duplicate guard, the failure backoff and
    /// RememberedLang unchanged. The capture file is deleted afterwards unless a path to keep was
    /// given.
    /// </summary>
    public async Task<(ScreenReaderFrame? Frame, RegionOcrPass? Pass, RegionWatchDecision Decision)> ReadOnceAsync(
        NativeRect rect, string? keepPngAt = null, CancellationToken ct = default)
    {
        string path = keepPngAt ?? Path.Combine(_frameDir, $"once-{Guid.NewGuid():N}.png");
        try
        {
            ScreenReaderFrame? frame = await CaptureRegionAsync(rect, path, ct).ConfigureAwait(false);
            if (frame == null)
                return (null, null, new RegionWatchDecision(RegionWatchAction.Skip, "", null, RememberedLang, "no_capture"));
            RegionOcrPass? pass = await OcrBestAsync(frame, ct, trackBackoff: false).ConfigureAwait(false);
            string target = ScreenReaderRegionWatch.NormalizeTarget(TargetLang);
            RegionWatchDecision decision = ScreenReaderRegionWatch.Decide(pass?.Text, null, RememberedLang, target, TranslateEnabled);
            return (frame, pass, decision);
        }
        finally
        {
            if (keepPngAt == null) TryDelete(path);
        }
    }

    /// <summary>Number of lines waiting in or being played from the speak queue.</summary>
    public int QueueDepth => Volatile.Read(ref _queued);
    /// <summary>
    /// Exceptions from event handlers are swallowed, so the UI cannot break the queue bookkeeping.
    /// </summary>
    private void RaiseQueue() { try { QueueDepthChanged?.Invoke(QueueDepth); } catch { } }

    /// <summary>Milliseconds since a <see cref="Stopwatch"/> timestamp.</summary>
    private static double TraceMs(long start) =>
        (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Writes one JSON timeline record. mono_ms is the time since this line's change was first
    /// seen, so the stages of one line line up on a common clock.
    /// </summary>
    private void Trace(SpeakJob job, string stage, object? detail = null)
    {
        Log("[timeline] " + JsonSerializer.Serialize(new { cid = job.Cid, stage,
            mono_ms = Math.Round(TraceMs(job.ChangeSeenAt), 3),
            wall = DateTime.UtcNow.ToString("O"),
            session = job.SessionId, message = job.MessageId,
            captureMs = Math.Round(job.CaptureMs, 1), settleMs = job.SettleMs, ocrMs = job.OcrMs,
            rect = job.Rect, detail }));
    }

    /// <summary>
    /// Shows a line unless its session has ended or a newer message of the same session has already
    /// rendered. The UI callback gets a staleness check to run when it actually applies the text.
    /// </summary>
    private void PublishLineStatus(SpeakJob job, string text)
    {
        lock (_renderLock)
        {
            if (!IsLive(job.SessionId)) return;
            if (_renderSession == job.SessionId && _renderMessage > job.MessageId)
            {
                // A newer line already rendered; this one is superseded.
                Trace(job, "render_superseded");
                return;
            }
            _renderSession = job.SessionId;
            _renderMessage = job.MessageId;
        }

        Trace(job, "render_requested");
        if (LineStatusReady != null)
        {
            // The check is taken under the render lock at apply time, so a line overtaken between
            // posting and drawing can be skipped by the UI.
            LineStatusReady(text, () => {
                lock (_renderLock) return IsLive(job.SessionId)
                    && _renderSession == job.SessionId && _renderMessage == job.MessageId;
            }, () => Trace(job, "render_applied"));
            return;
        }
        // Without a line handler, the text goes to the plain status event with no staleness check.
        WatchStatusChanged?.Invoke(text);
    }

    /// <summary>
    /// Counts the line before building the job, and undoes the count when the queue is full or the
    /// channel is closed.
    /// </summary>
    private void Enqueue(RegionWatchDecision decision, string target, Func<string, string, string, Task<string?>>? translate,
        long changeSeenAt, long ocrMs, long settleMs, long sessionId, string? speakerName, double captureMs, CancellationToken ct)
    {
        Channel<SpeakJob>? jobs = _jobs;
        if (jobs == null || !IsLive(sessionId)) return;

        // With 20 lines counted, the next increment reads 21, which is above 20, so it is rolled
        // back and the line is refused.
        if (Interlocked.Increment(ref _queued) > MaxQueuedLines)
        {
            Interlocked.Decrement(ref _queued);
            Log($"[queue] FULL ({MaxQueuedLines}) — refused \"{Truncate(decision.Text, 40)}\"");
            return;
        }

        SpeakJob job = new()
        {
            Seq = Interlocked.Increment(ref _jobSeq),
            SessionId = sessionId,
            MessageId = Interlocked.Increment(ref _messageSeq),
            SourceText = decision.Text,
            SpeakerName = speakerName,
            SourceLang = decision.Lang ?? "en",
            Target = target,
            Reason = decision.Reason,
            SpeakAsIs = decision.Action == RegionWatchAction.SpeakAsIs,
            ChangeSeenAt = changeSeenAt,
            SettleMs = settleMs,
            OcrMs = ocrMs,
            CaptureMs = captureMs,
            Cid = $"srqa-{_traceRun}-{sessionId}-{_jobSeq}",
            Rect = _watchRect is { } r
                ? string.Create(CultureInfo.InvariantCulture, $"{r.X:0},{r.Y:0},{r.Width:0},{r.Height:0}")
                : "",
        };
        Trace(job, "ocr_ready", new { text = job.SourceText });
        // Preparation starts here rather than in the pump, so translation and clip fetches overlap
        // playback of earlier lines.
        job.Prepared = PrepareAsync(job, translate, ct);
        if (!jobs.Writer.TryWrite(job))
        {
            Interlocked.Decrement(ref _queued);
            Log("[queue] writer closed — line dropped");
            return;
        }
        RaiseQueue();
        Log($"[queue] +#{job.Seq} s{job.SessionId}/m{job.MessageId} depth={QueueDepth} \"{Truncate(job.SourceText, 40)}\"");
    }

    /// <summary>
    /// Empty placeholder with Stale set; the pump drops it without playing.
    /// </summary>
    private static PreparedLine StaleLine(long prepMs) =>
        new("", "", "stale", 0, Array.Empty<PreparedChunk>(), prepMs, true, "stale",
            new GenderVerdict(SpeakerGender.Unknown, "stale", null), true);

    /// <summary>Translates (or reuses a cached translation), picks the voice
    /// and starts fetching the cloud audio for every chunk, so the pump only
    /// has to play.</summary>
    private async Task<PreparedLine> PrepareAsync(SpeakJob job, Func<string, string, string, Task<string?>>? translate, CancellationToken ct)
    {
        Stopwatch total = Stopwatch.StartNew();
        // Enters a trace context under the job's Cid for the whole of preparation.
        using (TranslationTraceContext.Enter(job.Cid))
        {
            string text = job.SourceText;
            string lang = job.SourceLang;
            string translateSource = "-";
            long translateMs = 0;
            ScreenReaderVoiceOption chosen = Voice;
            // An auto choice gets the id auto plus its API name. Below, it is replaced by the
            // voice-book voice when the speaker is known.
            ScreenReaderVoiceOption voice = chosen.Id == "auto" ? chosen with { Id = "auto:" + chosen.ApiName } : chosen;
            GenderVerdict gender = new(SpeakerGender.Unknown, "default", null);
            if (chosen.Id == "auto")
            {
                string? speaker = job.SpeakerName;
                // A known speaker changes the voice only if its stored API name is found in the
                // auto voice pool.
                if (speaker != null && VoiceBook.TryLookup(speaker, null, out CharacterVoice? known))
                {
                    ScreenReaderAutoVoicePool.PoolVoice? pooled = ScreenReaderAutoVoicePool.Find(known.ApiName);
                    if (pooled != null)
                    {
                        voice = chosen with { Id = "auto:" + pooled.ApiName, ApiName = pooled.ApiName, Gender = pooled.Gender };
                        gender = new GenderVerdict(known.GenderEnum, "voice_book", speaker);
                    }
                }
                // The identity lookup runs in the background and only updates the voice book, so
                // its result applies to the speaker's next line, not this one.
                if (DetectGender)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await CharacterVoiceAsync(job, job.SessionId, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex)
                        {
                            Log("[identity] background lookup failed: " + ex.GetType().Name);
                        }
                    });
                }
            }
            Trace(job, "voice_snapshot", new { voice = voice.ApiName, reason = gender.Reason });

            // Lines decided as speak-as-is skip translation and keep their source text and
            // language.
            if (!job.SpeakAsIs)
            {
                Trace(job, "translation_start");
                Stopwatch sw = Stopwatch.StartNew();
                // The local cache is checked first. The backend is called only on a miss, and only
                // when a translate delegate was given.
                string? translated = TextCacheGet(job.SourceLang, job.Target, job.SourceText);
                if (translated != null)
                {
                    translateSource = "local_cache";
                }
                else if (translate != null)
                {
                    try
                    {
                        translated = await translate(job.SourceText, job.SourceLang, job.Target).ConfigureAwait(false);
                        translateSource = "backend";
                    }
                    catch (Exception ex)
                    {
                        Log($"[watch] #{job.Seq} translate FAILED: {ex.GetType().Name}: {ex.Message}");
                    }
                    if (translated != null)
                    {
                        // Only a fresh backend translation is cached and billed; cache hits are
                        // neither.
                        TextCachePut(job.SourceLang, job.Target, job.SourceText, translated);
                        Billed?.Invoke("translate");
                    }
                }
                translateMs = sw.ElapsedMilliseconds;
                Trace(job, translated == null ? "translation_failed" : "translation_ready",
                    new { source = translateSource, ms = translateMs, text = translated });

                // Prediction runs in the background for every translated line, from the cache or
                // the backend.
                if (translated != null)
                {
                    string readyText = translated;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await PredictAheadAsync(job, readyText, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex)
                        {
                            Log("[predict] FAILED: " + ex.GetType().Name);
                        }
                    }, ct);
                }

                // Checked after translation has been awaited, because the watch may have stopped
                // during that call.
                if (!IsLive(job.SessionId))
                {
                    Log($"[watch] #{job.Seq} s{job.SessionId} translate returned STALE — dropped");
                    return StaleLine(total.ElapsedMilliseconds);
                }
                Log($"[watch] #{job.Seq} translate {job.SourceLang}→{job.Target} " +
                    $"ok={translated != null} source={translateSource} ms={translateMs} text=\"{Truncate(translated ?? "", 60)}\"");
                // With no translation, the source text is spoken in its own language with the
                // local voice.
                if (translated == null)
                    return LocalLine(job, job.SourceText, job.SourceLang, translateSource, translateMs,
                        "local(no-translation)", total.ElapsedMilliseconds);
                text = translated;
                lang = job.Target;
            }

            // Shows the translation, or the source for speak-as-is lines, before any audio is
            // ready.
            PublishLineStatus(job, text);
            // Uses the local voice when the reason is no_translate, the voice is not paid, or no
            // cloud TTS is wired. The label records whether a paid voice was downgraded.
            if (job.Reason == "no_translate" || !voice.IsPaid || CloudTts == null)
                return LocalLine(job, text, lang, translateSource, translateMs,
                    voice.IsPaid ? "local(no-login)" : "local", total.ElapsedMilliseconds);

            // Splits the text into chunks of up to 800 bytes and starts every chunk's fetch now.
            // The semaphore limits how many fetches actually run at once.
            IReadOnlyList<ScreenReaderChunk> chunks = ScreenReaderTextChunker.SplitWithIds(text, job.SessionId, job.MessageId, 800);
            List<PreparedChunk> prepared = new(chunks.Count);
            foreach (ScreenReaderChunk chunk in chunks)
                prepared.Add(new PreparedChunk { Chunk = chunk, Clip = FetchChunkAsync(chunk, lang, voice, job) });
            if (chunks.Count > 1)
                Log($"[watch] #{job.Seq} s{job.SessionId}/m{job.MessageId} split into {chunks.Count} chunks " +
                    $"(bytes: {string.Join(",", chunks.Select(c => Encoding.UTF8.GetByteCount(c.Text)))})");
            return new PreparedLine(text, lang, translateSource, translateMs, prepared, total.ElapsedMilliseconds,
                false, voice.DisplayThai, gender, false);
        }
    }

    /// <summary>
    /// Every chunk gets an already-finished null clip, which the pump reads as a cue to speak it
    /// with the local voice.
    /// </summary>
    private PreparedLine LocalLine(SpeakJob job, string text, string lang, string translateSource, long translateMs,
        string label, long prepMs)
    {
        List<PreparedChunk> chunks = ScreenReaderTextChunker.SplitWithIds(text, job.SessionId, job.MessageId, 800)
            .Select(c => new PreparedChunk { Chunk = c, Clip = Task.FromResult<(byte[] Audio, string Mime, string Source)?>(null) })
            .ToList();
        return new PreparedLine(text, lang, translateSource, translateMs, chunks, prepMs, true, label,
            new GenderVerdict(SpeakerGender.Unknown, "local", null), false);
    }

    /// <summary>
    /// Checks the session before and after waiting for a slot, so a stopped session does not use a
    /// fetch. Only chunk 0 writes timeline stages.
    /// </summary>
    private async Task<(byte[] Audio, string Mime, string Source)?> FetchChunkAsync(ScreenReaderChunk chunk, string lang,
        ScreenReaderVoiceOption voice, SpeakJob job)
    {
        if (!IsLive(chunk.SessionId)) return null;
        if (chunk.ChunkIndex == 0) Trace(job, "tts_queued");
        // Waits with no token; the liveness check after the wait handles a stop that happened
        // meanwhile.
        await _prefetchSlots.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!IsLive(chunk.SessionId)) return null;
            if (chunk.ChunkIndex == 0) Trace(job, "tts_start");
            (byte[] Audio, string Mime, string Source)? clip = await FetchClipAsync(chunk.Text, lang, voice).ConfigureAwait(false);
            if (chunk.ChunkIndex == 0)
                Trace(job, clip.HasValue ? "audio_ready" : "tts_failed",
                    new { source = clip?.Source, bytes = clip?.Audio.Length });
            return clip;
        }
        finally
        {
            _prefetchSlots.Release();
        }
    }

    /// <summary>Plays queued lines in order, one chunk at a time, falling back
    /// to the local voice whenever a cloud clip is missing or fails.</summary>
    private async Task SpeakPumpAsync(Channel<SpeakJob> ch, long sessionId, CancellationToken ct)
    {
        try
        {
            // Jobs are awaited in channel order, so a slow preparation holds back later lines even
            // when theirs are ready.
            await foreach (SpeakJob job in ch.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                PreparedLine line;
                try
                {
                    // A failed preparation releases its queue slot here and the pump moves on to
                    // the next job.
                    line = await job.Prepared!.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Interlocked.Decrement(ref _queued);
                    RaiseQueue();
                    Log($"[queue] #{job.Seq} prepare FAILED: {ex.GetType().Name}: {ex.Message}");
                    continue;
                }

                // Also checks the pump's own session, so a pump left over from an earlier session
                // never plays.
                if (line.Stale || !IsLive(job.SessionId) || !IsLive(sessionId))
                {
                    Interlocked.Decrement(ref _queued);
                    RaiseQueue();
                    Log($"[queue] #{job.Seq} s{job.SessionId} STALE at play time — dropped");
                    continue;
                }

                Stopwatch play = Stopwatch.StartNew();
                string voiceLabel = line.VoiceLabel;
                int played = 0;
                foreach (PreparedChunk chunk in line.Chunks)
                {
                    // A stop between chunks ends the line, leaving its remaining chunks unplayed.
                    if (!IsLive(job.SessionId)) break;
                    (byte[] Audio, string Mime, string Source)? clip = null;
                    try
                    {
                        clip = await chunk.Clip.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log($" {chunk.Chunk.Tag} synth FAILED → local: {ex.GetType().Name}: {ex.Message}");
                    }
                    if (!IsLive(job.SessionId))
                    {
                        Log(" " + chunk.Chunk.Tag + " arrived STALE — not played");
                        break;
                    }

                    try
                    {
                        // No clip means the local voice. Chunk 0 traces when the local audio
                        // becomes ready.
                        if (clip is not { } ready)
                        {
                            Trace(job, "local_tts_start");
                            Action? audioReady = chunk.Chunk.ChunkIndex == 0
                                ? () => Trace(job, "audio_ready", new { source = "local" })
                                : null;
                            await SpeakAsync(chunk.Chunk.Text, true, ct, audioReady).ConfigureAwait(false);
                            // The label shows a fallback only for lines that expected cloud audio.
                            if (!line.UseLocalVoice) voiceLabel = "local(fallback)";
                        }
                        else
                        {
                            if (chunk.Chunk.ChunkIndex == 0) Trace(job, "playback_start");
                            await _player.PlayAsync(ready.Audio, ready.Mime, ct).ConfigureAwait(false);
                            voiceLabel = ready.Source;
                        }
                        played++;
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A clip that fails to play is retried once with the local voice. A second
                        // failure is ignored and the chunk is not counted.
                        Log($" {chunk.Chunk.Tag} play FAILED → local: {ex.GetType().Name}: {ex.Message}");
                        try
                        {
                            await SpeakAsync(chunk.Chunk.Text, true, ct).ConfigureAwait(false);
                            voiceLabel = "local(fallback)";
                            played++;
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch { }
                    }
                }

                // Decrements only after the whole line has finished, so QueueDepth includes the
                // line now playing.
                int left = Interlocked.Decrement(ref _queued);
                RaiseQueue();
                // Total latency from the first sight of the change to the end of playback, checked
                // against a 2000 ms budget.
                long totalMs = (Stopwatch.GetTimestamp() - job.ChangeSeenAt) * 1000 / Stopwatch.Frequency;
                Log($"[watch] #{job.Seq} s{job.SessionId}/m{job.MessageId} change→audio " +
                    $"total_ms={totalMs} queue_left={left} chunks={played}/{line.Chunks.Count} " +
                    $"(settle={job.SettleMs} ocr={job.OcrMs} " +
                    $"translate={line.TranslateMs}/{line.TranslateSource} prep={line.PrepMs} " +
                    $"play={play.ElapsedMilliseconds}/{voiceLabel}) budget_ok={totalMs <= 2000}");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log("[queue] pump FAILED: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null for an unpaid voice or a missing cloud delegate. Otherwise it serves the memory
    /// cache, or calls the cloud, stores the clip in memory and writes it to disk in the
    /// background. Any failure, including a null clip, returns null so the caller uses the local
    /// voice.
    /// </summary>
    private async Task<(byte[] Audio, string Mime, string Source)?> FetchClipAsync(string text, string lang,
        ScreenReaderVoiceOption? overrideVoice = null)
    {
        ScreenReaderVoiceOption voice = overrideVoice ?? Voice;
        Func<string, string, string, string, Task<ScreenReaderTtsClip?>>? cloud = CloudTts;
        if (!voice.IsPaid || cloud == null) return null;

        string bcp47 = ScreenReaderRegionWatch.Bcp47(lang);
        // The key combines the voice with the BCP 47 language and the exact text, so the same text
        // in another language or voice is a different entry.
        string key = ScreenReaderVoiceChoice.CacheKey(voice, bcp47 + "|" + text);
        (byte[] Audio, string Mime) cached;
        lock (_cacheLock) _audioCache.TryGetValue(key, out cached);
        // A missing entry leaves the default tuple, whose Audio is null, so the code goes on to
        // the cloud.
        if (cached.Audio != null) return (cached.Audio, cached.Mime, "voice_local_cache");

        try
        {
            ScreenReaderTtsClip clip = await cloud(text, voice.ApiName, voice.Gender, bcp47).ConfigureAwait(false)
                ?? throw new InvalidOperationException("backend returned no clip");
            lock (_cacheLock) _audioCache[key] = (clip.Audio, clip.Mime);
            byte[] bytes = clip.Audio;
            // The file extension follows the MIME type, and EnsureCachesLoaded restores the MIME
            // type from that extension.
            string ext = MacAudioClipPlayer.IsL16(clip.Mime) ? ".l16" : ".mp3";
            _ = Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(_audioCacheDir);
                    File.WriteAllBytes(Path.Combine(_audioCacheDir, key + ext), bytes);
                }
                catch (Exception ex)
                {
                    Log(" audio cache write FAILED: " + ex.Message);
                }
            });
            // Billing is reported only when the clip cost credits.
            if (clip.Credits > 0) Billed?.Invoke("tts");
            return (clip.Audio, clip.Mime, $"{clip.Source}:{clip.Voice}:{clip.Credits:F3}cr");
        }
        catch (Exception ex)
        {
            Log(" cloud voice FAILED → local: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Speaks the given text directly, outside the queue, using a voice resolved from the gender
    /// detected in the text. Returns a label for what actually played.
    /// </summary>
    public async Task<string> SpeakTargetAsync(string text, string lang, CancellationToken ct = default)
    {
        ScreenReaderVoiceOption voice = ScreenReaderVoiceChoice.ResolveForGender(Voice,
            ScreenReaderGenderDetector.Detect(text, null).Gender);
        if (!voice.IsPaid || CloudTts == null)
        {
            await SpeakAsync(text, true, ct).ConfigureAwait(false);
            return voice.IsPaid ? "local(no-login)" : "local";
        }
        (byte[] Audio, string Mime, string Source)? clip = await FetchClipAsync(text, lang, voice).ConfigureAwait(false);
        if (!clip.HasValue)
        {
            await SpeakAsync(text, true, ct).ConfigureAwait(false);
            return "local(fallback)";
        }
        try
        {
            await _player.PlayAsync(clip.Value.Audio, clip.Value.Mime, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log(" clip play FAILED → local: " + ex.Message);
            await SpeakAsync(text, true, ct).ConfigureAwait(false);
            return "local(fallback)";
        }
        return clip.Value.Source;
    }

    /// <summary>Reports the line succession and pre-warms audio for lines the
    /// backend predicts will come next.</summary>
    private async Task PredictAheadAsync(SpeakJob job, string translated, CancellationToken ct)
    {
        // Swaps in the current source, so the next call pairs with this one. The first translated
        // line after start has no predecessor and reports nothing.
        string? previous = _previousSourceLine;
        _previousSourceLine = job.SourceText;

        Func<string, string, string, string, string, CancellationToken, Task>? report = ReportLineSuccession;
        if (report != null && !string.IsNullOrWhiteSpace(previous))
        {
            try
            {
                await report(previous, job.SourceText, job.SourceLang, job.Target, translated, ct).ConfigureAwait(false);
                Log($"[predict] learned \"{Truncate(previous, 28)}\" -> \"{Truncate(job.SourceText, 28)}\"");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log("[predict] report failed: " + ex.GetType().Name);
            }
        }

        // Reads the delegate once, so a concurrent change cannot null it between the check and the
        // call.
        var fetch = FetchNextLines;
        if (fetch == null)
        {
            Log("[predict] skipped: lookahead not wired (signed out?)");
            return;
        }

        IReadOnlyList<(string Source, string? Translated)> ahead;
        try
        {
            ahead = await fetch(job.SourceText, job.SourceLang, job.Target, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log("[predict] lookahead failed: " + ex.GetType().Name);
            return;
        }
        if (ahead.Count == 0)
        {
            Log("[predict] nothing ahead of \"" + Truncate(job.SourceText, 40) + "\" yet (chain has not seen this conversation)");
            return;
        }

        int warmed = 0;
        foreach ((string source, string? known) in ahead)
        {
            // Stops warming as soon as the session ends or the token is cancelled.
            if (!IsLive(job.SessionId) || ct.IsCancellationRequested) return;
            if (string.IsNullOrWhiteSpace(source)) continue;
            lock (_cacheLock)
            {
                // Each predicted source line is warmed at most once per session.
                if (!_prefetched.Add(source)) continue;
            }
            // A translation supplied by the backend goes into the text cache. Otherwise the cache
            // is consulted, and a line with no translation is skipped.
            string? upcoming = known;
            if (!string.IsNullOrWhiteSpace(upcoming))
                TextCachePut(job.SourceLang, job.Target, source, upcoming);
            else
                upcoming = TextCacheGet(job.SourceLang, job.Target, source);
            if (string.IsNullOrWhiteSpace(upcoming)) continue;

            // Uses the predicted line's own speaker, if the voice book knows it, so the warmed
            // clip is fetched for that voice.
            ScreenReaderVoiceOption voice = VoiceForPrefetch(source);
            try
            {
                (byte[] Audio, string Mime, string Source)? clip = await FetchClipAsync(upcoming, job.Target, voice).ConfigureAwait(false);
                if (clip.HasValue) warmed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log("[predict] warm failed: " + ex.GetType().Name);
            }
        }
        if (warmed > 0) Log($"[predict] pre-warmed {warmed}/{ahead.Count} upcoming line(s)");
    }

    /// <summary>
    /// For an auto voice, looks up the name split from the start of the predicted source in the
    /// voice book and uses that pooled voice. Any other voice, or an unknown name, returns the
    /// current voice unchanged.
    /// </summary>
    private ScreenReaderVoiceOption VoiceForPrefetch(string sourceText)
    {
        ScreenReaderVoiceOption voice = Voice;
        if (voice.Id != "auto") return voice;
        string? name = ScreenReaderSpeakerName.SplitNameAndBody(sourceText).Item1;
        if (name != null && VoiceBook.TryLookup(name, null, out CharacterVoice? known))
        {
            ScreenReaderAutoVoicePool.PoolVoice? pooled = ScreenReaderAutoVoicePool.Find(known.ApiName);
            if (pooled != null)
                return voice with { Id = "auto:" + pooled.ApiName, ApiName = pooled.ApiName, Gender = pooled.Gender };
        }
        return voice;
    }

    /// <summary>Upper bound on waiting for the extra name-vote ballots.</summary>
    private static readonly TimeSpan NameVoteBudget = TimeSpan.FromSeconds(4);

    /// <summary>Reads the speaker name from several differently padded and
    /// processed captures of the watched rect and votes on the result.</summary>
    private async Task<ScreenReaderNameVote.Result> VoteSpeakerNameAsync(SpeakJob job, CancellationToken ct)
    {
        // With no watched rect, the seed name is the only ballot.
        NativeRect? rect = _watchRect;
        if (!rect.HasValue) return ScreenReaderNameVote.Cast(new[] { job.SpeakerName });

        IReadOnlyList<ScreenReaderNameVote.BallotVariant> variants = ScreenReaderNameVote.VariantsFor(job.SpeakerName);
        Log($"[name-vote] start s{job.SessionId}/m{job.MessageId} frames={variants.Count} seed=\"{job.SpeakerName ?? "-"}\"");
        List<Task<string?>> extra = new(variants.Count - 1);
        Stopwatch sw = Stopwatch.StartNew();
        // Ballot 1 is the seed read by the watch loop. Variant i is captured after a 60 ms step
        // delay, so variants 1, 2 and 3 wait 60, 120 and 180 ms to spread out the captures.
        for (int i = 1; i < variants.Count; i++)
        {
            ScreenReaderNameVote.BallotVariant variant = variants[i];
            int ballot = i + 1;
            int delayMs = 60 * i;
            extra.Add(Task.Run(() => CastBallotAsync(variant, ballot, delayMs), ct));
        }

        Task<string?[]> all = Task.WhenAll(extra);
        string?[] landed;
        // On timeout only the ballots that already finished are counted; the rest are abandoned.
        if (await Task.WhenAny(all, Task.Delay(NameVoteBudget, ct)).ConfigureAwait(false) != all)
        {
            landed = extra.Where(t => t.IsCompletedSuccessfully).Select(t => t.Result).ToArray();
            Log($"[name-vote] TIMEOUT after {sw.ElapsedMilliseconds}ms - {landed.Length}/{extra.Count} extra ballots landed");
        }
        else
        {
            try
            {
                landed = await all.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // If any extra ballot throws, all extra ballots are discarded and only the seed
                // votes.
                landed = Array.Empty<string?>();
            }
        }

        List<string?> ballots = new[] { job.SpeakerName }.Concat(landed).ToList();
        ScreenReaderNameVote.Result result = ScreenReaderNameVote.Cast(ballots);
        if (result.Reason == "no_name_seen")
            Log("[name-vote] no name inside the watched rect - with detect-gender on, the dialogue frame must also cover the speaker's name plate, not just the spoken line");
        Log($"[name-vote] ballots=[{string.Join(" | ", ballots.Select(x => x ?? "-"))}] " +
            $"-> {result.Winner ?? "-"} ({result.Votes}/{result.Ballots}, {result.Reason}) in {sw.ElapsedMilliseconds}ms");
        return result;

        // Pads the rect by the variant's fraction on each side: a 200x50 rect with pad 0.1 grows
        // by 20 and 5 per side to 240x60. The image is processed in place, then read with the
        // line's language rung. A low-confidence or gibberish read casts no vote, and the capture
        // file is always deleted.
        async Task<string?> CastBallotAsync(ScreenReaderNameVote.BallotVariant v, int ballot, int delayMs)
        {
            string path = Path.Combine(_frameDir, $"ballot-{Guid.NewGuid():N}.png");
            try
            {
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
                NativeRect r = rect.Value;
                double padX = r.Width * v.Pad;
                double padY = r.Height * v.Pad;
                NativeRect padded = new(r.X - padX, r.Y - padY, r.Width + padX * 2, r.Height + padY * 2);

                ScreenReaderFrame frame;
                try
                {
                    frame = await Capture(padded, path, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log($"[name-vote] ballot{ballot}/{v.Id} no_capture ({ex.GetType().Name}) at {sw.ElapsedMilliseconds}ms");
                    return null;
                }

                // Uses the job's source language, then the remembered language, then English.
                ScreenReaderOcrRung rung = RungFor(!string.IsNullOrWhiteSpace(job.SourceLang)
                    ? job.SourceLang
                    : RememberedLang ?? "en");
                (int width, int height, double scale) = ScreenReaderBallotImage.Apply(frame.Path, v, frame.Width, frame.Height);
                Interlocked.Increment(ref _ballotsPrepared);
                IReadOnlyList<NativeOcrRegion> regions = await Ocr(frame.Path, rung.Options, ct).ConfigureAwait(false);
                RegionOcrPass pass = ToPass(rung.Id, regions);
                string? name = ScreenReaderSpeakerName.SplitNameAndBody(pass.Lines).Item1;
                Log($"[name-vote] ballot{ballot}/{v.Id} {width}x{height} (captured {frame.Width}x{frame.Height} scale={scale:0.#} gray={v.Grayscale}) conf={pass.MeanConfidence:F2} " +
                    $"regions={pass.RegionCount} name=\"{name ?? "-"}\" at {sw.ElapsedMilliseconds}ms");
                if (pass.RegionCount == 0 || pass.MeanConfidence < NameLookupMinConfidence) return null;
                if (name != null && Gibberish.Detect(name).IsGibberish) return null;
                return name;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log($"[name-vote] ballot{ballot}/{v.Id} FAILED {ex.GetType().Name}: {ex.Message} at {sw.ElapsedMilliseconds}ms");
                return null;
            }
            finally
            {
                TryDelete(path);
            }
        }
    }

    /// <summary>
    /// Count of processed ballot images.
    /// </summary>
    internal long BallotsPrepared => Interlocked.Read(ref _ballotsPrepared);

    /// <summary>
    /// Runs a name vote on a given rect by swapping it into _watchRect and restoring the previous
    /// value afterwards.
    /// </summary>
    internal async Task<ScreenReaderNameVote.Result> VoteSpeakerNameForTestAsync(NativeRect watchRect, string? seedName,
        string sourceLang, CancellationToken ct)
    {
        NativeRect? previous = _watchRect;
        _watchRect = watchRect;
        try
        {
            Directory.CreateDirectory(_frameDir);
            return await VoteSpeakerNameAsync(new SpeakJob { SpeakerName = seedName, SourceLang = sourceLang }, ct).ConfigureAwait(false);
        }
        finally
        {
            _watchRect = previous;
        }
    }

    /// <summary>Resolves the speaker's gender once per name and session and
    /// stores the assigned voice in the voice book for the next line.</summary>
    private async Task CharacterVoiceAsync(SpeakJob job, long sessionId, CancellationToken ct)
    {
        // Waits for the single identity slot, so concurrent lines resolve one after another.
        await _characterResolve.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!IsLive(sessionId)) return;
            ScreenReaderNameVote.Result vote = await VoteSpeakerNameAsync(job, ct).ConfigureAwait(false);
            if (!IsLive(sessionId)) return;
            string? name = vote.Winner;
            if (string.IsNullOrWhiteSpace(name)) return;
            // A name the voice book already knows with a real gender needs no lookup.
            if (VoiceBook.TryLookup(name, null, out CharacterVoice? known) && known.GenderEnum != SpeakerGender.Unknown) return;
            var resolve = ResolveCharacterGender;
            if (resolve == null) return;
            lock (_namesResolvedLock)
            {
                // Marked before the lookup, so each name is looked up once per session even if the
                // lookup yields Unknown.
                if (!_namesResolved.Add(name)) return;
            }

            (SpeakerGender gender, string source) = await resolve(name, null, ct).ConfigureAwait(false);
            if (!IsLive(sessionId)) return;

            // When the resolver cannot tell, the user is asked, with a portrait capture if an
            // avatar rect is set. The portrait file is deleted after the answer.
            if (gender == SpeakerGender.Unknown)
            {
                var ask = AskUserForGender;
                if (ask != null)
                {
                    string? portrait = null;
                    if (AvatarRect is { } avatar)
                    {
                        string avatarPath = Path.Combine(_frameDir, $"avatar-{Guid.NewGuid():N}.png");
                        try
                        {
                            ScreenReaderFrame frame = await Capture(avatar, avatarPath, ct).ConfigureAwait(false);
                            portrait = frame.Path;
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            Log("[avatar] portrait capture failed: " + ex.Message);
                        }
                    }
                    Log($"[avatar] asking user for \"{name}\" (portrait={(portrait != null ? "yes" : "no")})");
                    try
                    {
                        gender = await ask(name, portrait, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        if (portrait != null) TryDelete(portrait);
                    }
                    source = "user";
                    if (!IsLive(sessionId)) return;
                }
            }
            // An Unknown answer from the user leaves the voice book unchanged.
            if (gender == SpeakerGender.Unknown) return;

            // The assignment is saved right away and applies from the speaker's next line.
            CharacterVoice voice = VoiceBook.Assign(name, null, gender, source);
            PersistVoiceBook();
            Trace(job, "identity_cached", new { name, voice = voice.ApiName, source, applies = "next_utterance" });
            Log($"[avatar] \"{name}\" → {gender} voice={voice.ApiName} source={source}");
        }
        finally
        {
            _characterResolve.Release();
        }
    }

    /// <summary>
    /// Takes a snapshot now and writes the whole voice book to JSON on a background task; write
    /// failures are only logged.
    /// </summary>
    private void PersistVoiceBook()
    {
        IReadOnlyList<CharacterVoice> snapshot = VoiceBook.Snapshot();
        _ = Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(_cacheDir);
                File.WriteAllText(_avatarCachePath, JsonSerializer.Serialize(snapshot));
            }
            catch (Exception ex)
            {
                Log(" voice book write FAILED: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// A Thai target leaves the target out of the key, while any other target adds "&gt;target".
    /// Example: en to ja gives a key starting "en&gt;ja|", while en to th starts "en|". Both end
    /// with the normalised text with every space removed.
    /// </summary>
    private static string TextCacheKey(string lang, string target, string text) =>
        (target == "th" ? lang : lang + ">" + target) + "|" + ScreenReaderRegionWatch.Normalize(text).Replace(" ", "");

    private string? TextCacheGet(string lang, string target, string text)
    {
        lock (_cacheLock)
            return _textCache.TryGetValue(TextCacheKey(lang, target, text), out string? cached) ? cached : null;
    }

    /// <summary>
    /// Copies the whole map under the lock, then rewrites the entire JSON file on a background
    /// task.
    /// </summary>
    private void TextCachePut(string lang, string target, string text, string translated)
    {
        Dictionary<string, string> snapshot;
        lock (_cacheLock)
        {
            _textCache[TextCacheKey(lang, target, text)] = translated;
            snapshot = new Dictionary<string, string>(_textCache, StringComparer.Ordinal);
        }
        _ = Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(_cacheDir);
                File.WriteAllText(_textCachePath, JsonSerializer.Serialize(snapshot));
            }
            catch (Exception ex)
            {
                Log(" text cache write FAILED: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Runs once per controller even if loading fails partway, because the flag is set before any
    /// work.
    /// </summary>
    public void EnsureCachesLoaded()
    {
        if (_cachesLoaded) return;
        _cachesLoaded = true;
        try
        {
            Directory.CreateDirectory(_frameDir);
            // Removes every poll frame, plus one-off, ballot and avatar captures older than five
            // minutes.
            int purged = PurgeFrameFiles(TimeSpan.FromMinutes(5));
            if (purged > 0) Log($"[watch] removed {purged} leftover screen capture(s) from {_frameDir}");

            if (File.Exists(_textCachePath))
            {
                Dictionary<string, string>? saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_textCachePath));
                if (saved != null)
                {
                    lock (_cacheLock)
                    {
                        foreach (KeyValuePair<string, string> entry in saved)
                            _textCache[entry.Key] = entry.Value;
                    }
                }
            }

            if (Directory.Exists(_audioCacheDir))
            {
                // The MIME type comes from the file extension: .mp3 loads as audio/mpeg, .l16 as
                // 24 kHz L16.
                foreach (string file in Directory.EnumerateFiles(_audioCacheDir, "*.mp3"))
                {
                    lock (_cacheLock)
                        _audioCache[Path.GetFileNameWithoutExtension(file)] = (File.ReadAllBytes(file), "audio/mpeg");
                }
                foreach (string file in Directory.EnumerateFiles(_audioCacheDir, "*.l16"))
                {
                    lock (_cacheLock)
                        _audioCache[Path.GetFileNameWithoutExtension(file)] = (File.ReadAllBytes(file), "audio/L16;rate=24000");
                }
            }

            // Replaces the voice book contents with the saved list.
            if (File.Exists(_avatarCachePath))
                VoiceBook.Load(JsonSerializer.Deserialize<List<CharacterVoice>>(File.ReadAllText(_avatarCachePath))!);

            Log($" caches loaded text={_textCache.Count} audio={_audioCache.Count} " +
                $"characters={VoiceBook.Count}/{ScreenReaderVoiceBook.Capacity} dir=\"{_cacheDir}\"");
        }
        catch (Exception ex)
        {
            Log(" cache load FAILED (non-fatal): " + ex.Message);
        }
    }

    public static (int X, int Y, int Width, int Height) Ints(NativeRect r) =>
        ((int)Math.Round(r.X), (int)Math.Round(r.Y), (int)Math.Round(r.Width), (int)Math.Round(r.Height));

    /// <summary>
    /// At most the first ten characters of a digest, or "-" when it is empty.
    /// </summary>
    private static string Short(string? digest)
    {
        if (string.IsNullOrEmpty(digest)) return "-";
        return digest.Length > 10 ? digest[..10] : digest;
    }

    /// <summary>
    /// Keeps n characters and adds an ellipsis; shorter strings are returned unchanged.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length > n ? s[..n] + "…" : s;

    /// <summary>
    /// Ignores missing files and delete errors.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>Deletes poll frames, and one-off/ballot/avatar captures older
    /// than <paramref name="transientOlderThan"/> when given.</summary>
    internal int PurgeFrameFiles(TimeSpan? transientOlderThan = null)
    {
        int removed = 0;
        try
        {
            if (!Directory.Exists(_frameDir)) return 0;
            // Poll frames are removed whatever their age.
            foreach (string file in Directory.EnumerateFiles(_frameDir, "s*-poll*.png"))
            {
                try
                {
                    File.Delete(file);
                    removed++;
                }
                catch { }
            }
            if (transientOlderThan is { } age)
            {
                DateTime cutoff = DateTime.UtcNow - age;
                foreach (string pattern in new[] { "once-*.png", "ballot-*.png", "avatar-*.png" })
                {
                    foreach (string file in Directory.EnumerateFiles(_frameDir, pattern))
                    {
                        try
                        {
                            // Captures written after the cutoff are kept, since a read may still
                            // be using them.
                            if (File.GetLastWriteTimeUtc(file) > cutoff) continue;
                            File.Delete(file);
                            removed++;
                        }
                        catch { }
                    }
                }
            }
        }
        catch { }
        return removed;
    }

    internal string FrameDirectory => _frameDir;

    /// <summary>
    /// Stops any watch silently, deletes the poll frames and disposes the player and both
    /// semaphores.
    /// </summary>
    public void Dispose()
    {
        StopRegionWatch(silent: true);
        int removed = PurgeFrameFiles();
        if (removed > 0) Log($"[watch] dispose removed {removed} screen capture(s)");
        _player.Dispose();
        try { _prefetchSlots.Dispose(); } catch { }
        try { _characterResolve.Dispose(); } catch { }
    }

    /// <summary>
    /// One detector instance is shared by every controller, since it is static.
    /// </summary>
    private static readonly OcrGibberishDetector Gibberish = new();

    /// <summary>
    /// Lets Vision detect the language itself, at the accurate level.
    /// </summary>
    public static ScreenReaderOcrRung AutoRung { get; } = new ScreenReaderOcrRung("vision:auto",
        new NativeOcrOptions { AutoDetect = true, Level = NativeOcrLevel.Accurate });

    /// <summary>
    /// Mutable job filled in by Enqueue. Prepared is set after construction and awaited by the
    /// pump.
    /// </summary>
    private sealed class SpeakJob
    {
        public long Seq;
        public long SessionId;
        public long MessageId;
        public string? SpeakerName;
        public bool SpeakAsIs;
        public long ChangeSeenAt;
        public long SettleMs;
        public long OcrMs;
        public double CaptureMs;
        public Task<PreparedLine>? Prepared;
        public string SourceText = "";
        public string SourceLang = "";
        public string Target = "";
        public string Reason = "";
        public string Cid = "";
        public string Rect = "";
    }

    /// <summary>
    /// One chunk together with its fetch task; a task that yields null means the chunk is spoken
    /// with the local voice.
    /// </summary>
    private sealed class PreparedChunk
    {
        public ScreenReaderChunk Chunk;
        public Task<(byte[] Audio, string Mime, string Source)?> Clip = null!;
    }

    /// <summary>
    /// UseLocalVoice marks lines built without cloud fetches. Stale marks lines that the pump drops
    /// without playing.
    /// </summary>
    private sealed record PreparedLine(
        string Text,
        string Lang,
        string TranslateSource,
        long TranslateMs,
        IReadOnlyList<PreparedChunk> Chunks,
        long PrepMs,
        bool UseLocalVoice,
        string VoiceLabel,
        GenderVerdict Gender,
        bool Stale);
}
