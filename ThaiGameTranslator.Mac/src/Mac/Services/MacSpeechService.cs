/*
 * Creates one AVSpeechSynthesizer on first speech and reuses it until Dispose. Every use of that
 * synthesizer is guarded by one lock. SpeakAndWaitAsync picks the highest-quality voice for the
 * language, queues an utterance at a scaled rate, then polls IsSpeaking every 50 ms to spot the
 * start and the end of speech. Cancelling that wait stops the voice. ListVoices reads voices
 * inside an autorelease pool and copies each voice's fields into a managed MacVoice before the
 * pool drains.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// The local text-to-speech voice: AVSpeechSynthesizer through the Objective-C runtime. Where
/// AVFoundation is missing it is unavailable, lists no voices and speaks nothing.
/// </summary>
public sealed class MacSpeechService : IDisposable
{
    /// <summary>AVSpeechUtteranceDefaultSpeechRate; callers pass a multiple of it.</summary>
    private const float DefaultRate = 0.5f;

    /// <summary>
    /// The framework load is tried at most once per instance.
    /// </summary>
    private readonly Lazy<bool> _avFoundation = new(() => MacObjc.TryLoadFramework("AVFoundation"));
    /// <summary>
    /// Guards _synth and every message sent to it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Stays zero until the first speech and returns to zero after Dispose.
    /// </summary>
    private nint _synth;

    /// <summary>
    /// Declared here because setRate: takes a float argument, and MacObjc has no binding for that
    /// signature.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoidFloat(nint receiver, nint selector, float arg);

    public bool IsAvailable => _avFoundation.Value && MacObjc.objc_getClass("AVSpeechSynthesizer") != 0;

    public bool IsSpeaking
    {
        // Reports false before the first speech has created the synthesizer.
        get { lock (_lock) return _synth != 0 && MacObjc.SendBool(_synth, MacObjc.Sel("isSpeaking")) != 0; }
    }

    public IReadOnlyList<MacVoice> ListVoices()
    {
        if (!IsAvailable) return Array.Empty<MacVoice>();
        nint pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            nint all = MacObjc.Send(MacObjc.objc_getClass("AVSpeechSynthesisVoice"), MacObjc.Sel("speechVoices"));
            long count = MacObjc.SendLong(all, MacObjc.Sel("count"));
            var voices = new List<MacVoice>((int)count);
            for (long i = 0; i < count; i++)
            {
                // The voice objects belong to the array and its pool. Only the copied strings and
                // the quality value outlive this loop.
                nint v = MacObjc.SendPtrLong(all, MacObjc.Sel("objectAtIndex:"), i);
                voices.Add(new MacVoice(
                    MacObjc.ToManaged(MacObjc.Send(v, MacObjc.Sel("identifier"))),
                    MacObjc.ToManaged(MacObjc.Send(v, MacObjc.Sel("name"))),
                    MacObjc.ToManaged(MacObjc.Send(v, MacObjc.Sel("language"))),
                    (int)MacObjc.SendLong(v, MacObjc.Sel("quality"))));
            }
            return voices;
        }
        finally { MacObjc.objc_autoreleasePoolPop(pool); }
    }

    /// <summary>The best installed voice whose language starts with <paramref name="lang"/> (e.g. "th").</summary>
    public MacVoice? FindVoiceFor(string lang) =>
        ListVoices()
            .Where(v => v.Language.StartsWith(lang, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(v => v.Quality)
            .FirstOrDefault();

    /// <summary>
    /// Speaks <paramref name="text"/> and completes when it has been spoken or stopped.
    /// <paramref name="audioReady"/> runs once the voice starts.
    /// </summary>
    public async Task<MacSpeakOutcome> SpeakAndWaitAsync(string text, string lang, double rate, bool interrupt,
        Action? audioReady = null, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        if (!IsAvailable) return new MacSpeakOutcome(false, null, "unavailable", 0);
        // Looked up outside the lock. A null voice leaves the utterance on the system's default
        // voice.
        MacVoice? voice = FindVoiceFor(lang);
        nint synth;
        lock (_lock)
        {
            // The alloc/init result is owned by this instance and is released only in Dispose.
            if (_synth == 0)
                _synth = MacObjc.Send(MacObjc.Send(MacObjc.objc_getClass("AVSpeechSynthesizer"), MacObjc.Sel("alloc")), MacObjc.Sel("init"));
            synth = _synth;
            // Argument 0 is the immediate boundary. Without interrupt, the new utterance waits in
            // the queue behind any current speech.
            if (interrupt) MacObjc.SendBoolPtr(synth, MacObjc.Sel("stopSpeakingAtBoundary:"), 0);
            nint pool = MacObjc.objc_autoreleasePoolPush();
            try
            {
                nint utterance = MacObjc.SendPtr(MacObjc.objc_getClass("AVSpeechUtterance"),
                    MacObjc.Sel("speechUtteranceWithString:"), MacObjc.ToNsString(text));
                if (voice != null)
                    MacObjc.SendVoidPtr(utterance, MacObjc.Sel("setVoice:"), MacObjc.SendPtr(
                        MacObjc.objc_getClass("AVSpeechSynthesisVoice"), MacObjc.Sel("voiceWithIdentifier:"), MacObjc.ToNsString(voice.Identifier)));
                // For example, a rate of 1.2 gives 0.5 × 1.2 = 0.6.
                SendVoidFloat(utterance, MacObjc.Sel("setRate:"), (float)(DefaultRate * rate));
                MacObjc.SendVoidPtr(synth, MacObjc.Sel("speakUtterance:"), utterance);
            }
            finally { MacObjc.objc_autoreleasePoolPop(pool); }
        }

        bool started = false;
        try
        {
            // Utterances are queued, so the first poll may still see the voice idle.
            for (int idle = 0; ; await Task.Delay(50, ct))
            {
                // The idle counter only grows while speech has not started. A voice that never
                // starts ends the wait after 21 idle polls, about one second. Once started, the
                // first idle poll ends the wait.
                if (IsSpeaking)
                {
                    if (!started) { started = true; audioReady?.Invoke(); }
                }
                else if (started || ++idle > 20) break;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation silences the voice before the exception propagates to the caller.
            Stop();
            throw;
        }
        return new MacSpeakOutcome(started, voice, started ? "spoken" : "not_started", sw.ElapsedMilliseconds);
    }

    public void Stop()
    {
        lock (_lock)
            if (_synth != 0) MacObjc.SendBoolPtr(_synth, MacObjc.Sel("stopSpeakingAtBoundary:"), 0);
    }

    /// <summary>Opens System Settings at Accessibility ▸ Spoken Content, where voices are installed.</summary>
    public static async Task OpenSpokenContentSettingsAsync()
    {
        try { await MacPermissions.OpenAsync("x-apple.systempreferences:com.apple.preference.universalaccess?SpeakableItems"); }
        catch (Exception) { /* no System Settings on this host */ }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_synth == 0) return;
            MacObjc.SendBoolPtr(_synth, MacObjc.Sel("stopSpeakingAtBoundary:"), 0);
            // The synthesizer is stopped and then released. _synth is then zeroed, so Stop and
            // IsSpeaking do nothing and a later speech would create a new synthesizer.
            MacObjc.CFRelease(_synth);
            _synth = 0;
        }
    }
}
