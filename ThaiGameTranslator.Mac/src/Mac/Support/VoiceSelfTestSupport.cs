using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Overlay.Models;
using ThaiGameTranslator.Overlay.Services;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Evidence side of the App Host real-device live voice ladder: a
/// <see cref="IAudioFrameSource"/> replaying a real macOS-TTS WAV as the mic, a Browser side
/// (<see cref="ILiveInterpreterBrowserLink"/>) recording what the App Host queues for the
/// extension, and an overlay-hook recording sink counting Real-overlay paints. Proof support
/// only — no DI/dispatch/overlay/source behavior lives here.
/// </summary>
internal sealed class VoiceSelfTestLog
{
    public string Marker { get; }
    public int Failures { get; private set; }
    public int Passes { get; private set; }
    public int Skips { get; private set; }

    public VoiceSelfTestLog(MacAppHost host, string area, string marker)
    {
        _host = host;
        Marker = marker;
        _prefix = $"[mac-voice] {area} {marker} ";
    }

    private readonly MacAppHost _host;
    private readonly string _prefix;

    public void Log(string line) => _host.Logger.Info(_prefix + line);

    public bool Check(string name, bool ok, string evidence)
    {
        // Every check counts exactly once as either a pass or a failure.
        if (ok) Passes++; else Failures++;
        Log($"{(ok ? "PASS" : "FAIL")} {name}: {evidence}");
        return ok;
    }

    public void Skip(string name, string reason)
    {
        Skips++;
        Log($"SKIP {name}: {reason}");
    }

    public static string? Arg(string[] args, string key)
    {
        // The key match ignores case and requires "key=". The first match wins, and a missing key
        // returns null.
        var hit = args.FirstOrDefault(a => a.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
        // The value is everything after "key=", which may be empty.
        return hit?[(key.Length + 1)..];
    }

    // ---- session: restore the stored login, or skip LOUDLY (needs-key evidence) --------------

    /// <summary>
    /// Restores the App Host's stored login. First tries the still-valid access token (a pure
    /// GET /me — no refresh-token rotation in the DPAPI store that the signed-in app must
    /// keep), then falls back to the real refresh. False when no stored login is usable — the
    /// caller must skip its login-gated phases with that logged, never paper over it. The
    /// Api log hook is deliberately left untouched.
    /// </summary>
    public Task<bool> RestoreSessionAsync() => RestoreSessionAsync(_host, Log);

    public static async Task<bool> RestoreSessionAsync(MacAppHost host, Action<string> log)
    {
        // One 20 s budget covers both the access-token attempt and the refresh fallback together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Access token first — still-valid tokens need no rotation in the DPAPI store.
        try
        {
            var accessToken = await host.ApiClient.TokenStore.GetAccessTokenAsync(timeout.Token);
            // A blank or whitespace token skips straight to the refresh path without calling
            // GetMeAsync.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                var me = await host.ApiClient.GetMeAsync(timeout.Token);
                log($"session restored=True (stored access token, no refresh) role={me.Role}");
                return true;
            }
        }
        catch (Exception ex) { log($"stored access token not usable: {ex.Message}"); }
        bool restored;
        try
        {
            restored = await host.Session.TryRestoreAsync(timeout.Token);
        }
        catch (Exception ex) { log($"session restore threw: {ex.Message}"); restored = false; }
        log($"session restored={restored} (refresh) role={host.Session.CurrentUser?.Role ?? "-"}");
        return restored;
    }

    // ---- real macOS TTS -> real 16k PCM16 WAV (needs-device: /usr/bin/say) --------------------

    public static async Task<(int Exit, string Output)> RunAsync(string file, params string[] arguments)
    {
        try
        {
            var info = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in arguments) info.ArgumentList.Add(a);
            using var process = Process.Start(info)!;
            // Both streams are drained concurrently before waiting for exit. Waiting first could
            // deadlock once a full pipe blocks the child.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            await stderrTask;
            return (process.ExitCode, await stdoutTask);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    /// <summary>Thai female sentence -> 16k mono PCM16 WAV; null when the native TTS/convert
    /// path is unavailable (the proofs downgrade loudly instead of faking). A null voice
    /// leaves the system default.</summary>
    public static async Task<string?> SayToWavAsync(string dir, string name, string text, string? voice = null, int rate = 16000)
    {
        Directory.CreateDirectory(dir);
        var aiff = Path.Combine(dir, name + ".aiff");
        var wav = Path.Combine(dir, name + ".wav");
        var sayArgs = voice is null ? new[] { "-o", aiff, text } : new[] { "-v", voice, "-o", aiff, text };
        // say writes AIFF, and afconvert then turns it into 16-bit little-endian integer mono WAV
        // at the given rate. Any nonzero exit yields null instead of a partial file.
        if ((await RunAsync("/usr/bin/say", sayArgs)).Exit != 0) return null;
        if ((await RunAsync("/usr/bin/afconvert", "-f", "WAVE", "-d", $"LEI16@{rate}", "-c", "1", aiff, wav)).Exit != 0)
            return null;
        return File.Exists(wav) ? wav : null;
    }

    /// <summary>Minimal PCM16 RIFF parse: the host's own 44-byte header accounting and the
    /// pinned 16k/mono/16-bit format.</summary>
    public static (bool Ok, long DataBytes, string Header) ReadWavHeader(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Files shorter than a bare header are rejected before any field is read, so the
        // fixed-offset reads below stay in range.
        if (bytes.Length < 44) return (false, 0, $"length={bytes.Length}");
        // Offsets follow the canonical 44-byte PCM header: RIFF size at 4, channel count at 22,
        // sample rate at 24, bits per sample at 34, data size at 40. A file with extra chunks
        // before "data" reads other fields here and fails the check.
        var riff = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));
        var rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(24));
        var channels = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(22));
        var bits = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(34));
        var data = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(40));
        var riffTag = Encoding.ASCII.GetString(bytes, 0, 4);
        // Both size fields must match the file length exactly. For a 64,044-byte file, riff must
        // be 64,036 and data 64,000, which is 2 s of 16 kHz mono 16-bit audio.
        var ok = riffTag == "RIFF" && riff == bytes.Length - 8 && data == bytes.Length - 44
            && rate == 16_000 && channels == 1 && bits == 16;
        return (ok, data, $"riff={riff} data={data} file={bytes.Length} fmt={rate}Hz/{channels}ch/{bits}bit");
    }

    /// <summary>Peak 50 ms-frame RMS of a PCM16 WAV's data payload (int16 LE samples).</summary>
    public static double MaxFrameRms(string wavPath)
    {
        var pcm = PcmFileAudioSource.ExtractPcm(File.ReadAllBytes(wavPath));
        double max = 0;
        // Only whole 1600-byte frames are measured (800 samples, 50 ms at 16 kHz). A trailing
        // partial frame is ignored, and an empty payload returns 0.
        for (var offset = 0; offset + 1600 <= pcm.Length; offset += 1600)
        {
            long sum = 0;
            for (var index = 0; index < 1600; index += 2)
            {
                var sample = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(offset + index));
                // The square is widened to long before summing, so 800 full-scale squares (about
                // 8.6e8 in total) cannot overflow int.
                sum += (long)sample * sample;
            }

            // Divides by the 800 samples in the frame. A frame of constant ±1000 gives an RMS of
            // 1000.
            max = Math.Max(max, Math.Sqrt(sum / (1600 / 2.0)));
        }

        return max;
    }
}

/// <summary>
/// A device-free <see cref="ISpeechSubtitleOverlay"/> that counts paints and remembers the
/// last committed line — the "Real overlay showed EN line N" evidence for a self-test whose
/// overlay posts must stay positive (no fault/throw partitions: the overlay API is steady).
/// </summary>
internal sealed class CountingSpeechSubtitleOverlay : ISpeechSubtitleOverlay
{
    public int PaintCount { get; private set; }
    public string LastCurrentLine { get; private set; } = string.Empty;
    public bool IsVisible { get; private set; }

    public void ShowAndUpdate(SpeechSubtitleOverlayState state)
    {
        PaintCount++;
        LastCurrentLine = state.CurrentLine;
        IsVisible = true;
    }

    /// <summary>
    /// Update counts as a paint and makes the overlay visible, the same as ShowAndUpdate.
    /// </summary>
    public void Update(SpeechSubtitleOverlayState state) => ShowAndUpdate(state);
    public void Hide() => IsVisible = false;
    public void HideImmediate() => IsVisible = false;
    public void Close() => IsVisible = false;
    public event EventHandler<bool>? PinToggled;
    public event EventHandler<bool>? AutoHideToggled;
    public event EventHandler? CloseClicked;
    public event EventHandler<bool>? HitTestModeChanged;
    public Action<string>? Logger { get; set; }
}

/// <summary>
/// Replays a real ≥3 s macOS-TTS WAV as the mic: after an optional fixed lead-in (real
/// pre-Enable/pre-source silence the audio gates must discard) the PCM plays out at a perfect
/// 50 ms cadence, then silence — so both the per-turn utterance gate and the auto endpoint
/// stop close one real turn. <see cref="SuppressFrames"/> mirrors the real toggle-muted mic.
/// </summary>
internal sealed class PcmFileAudioSource : ISuppressibleAudioSource
{
    private const int FrameBytes = 1600; // 50 ms mono PCM16 at 16 kHz

    private readonly byte[] _pcm;
    private readonly int _leadInFrames;
    private System.Threading.Timer? _timer;
    private long _frame;
    private long _suppressed;

    public PcmFileAudioSource(string wavPath, int leadInMs = 500)
    {
        _pcm = ExtractPcm(File.ReadAllBytes(wavPath));
        // Integer division rounds down, so 520 ms gives 10 frames and anything under 50 ms gives
        // none.
        _leadInFrames = leadInMs / 50;
    }

    public bool IsRunning => _timer is not null;
    public int SampleRate => 16_000;
    public int Channels => 1;
    public event Action<byte[], int>? FrameAvailable;
    public event Action<Exception>? CaptureFailed;
    public long FramesSent => Interlocked.Read(ref _frame);
    public bool SuppressFrames { get; set; }
    public long SuppressedFrames => Interlocked.Read(ref _suppressed);

    public void Start()
    {
        // Restarting replays from the lead-in.
        _frame = 0;
        _timer = new System.Threading.Timer(_ => Tick(), null, 0, 50);
    }

    private void Tick()
    {
        // The counter keeps increasing after the PCM runs out. Later ticks compute an offset past
        // the end and send zeroed buffers, which is the trailing silence.
        var n = Interlocked.Increment(ref _frame) - 1;
        var buffer = new byte[FrameBytes]; // not reused: consumer buffering stays safe
        // The first _leadInFrames ticks give a negative offset and send silence. With the default
        // 500 ms, that is 10 frames.
        var offset = (n - _leadInFrames) * (long)FrameBytes;
        if (offset >= 0 && offset < _pcm.Length)
        {
            // The last frame may be short. The copy is capped at the remaining bytes, and the rest
            // of the buffer stays zero.
            Array.Copy(_pcm, offset, buffer, 0, (int)Math.Min(FrameBytes, _pcm.Length - offset));
        }

        // A suppressed tick still consumes its frame number, so muted audio is dropped rather than
        // delayed, just as with a real muted mic.
        if (SuppressFrames)
        {
            Interlocked.Increment(ref _suppressed);
            return;
        }

        FrameAvailable?.Invoke(buffer, FrameBytes);
    }

    public void Stop()
    {
        // The exchange makes Stop idempotent: only the first caller disposes the timer, and
        // IsRunning becomes false.
        Interlocked.Exchange(ref _timer, null)?.Dispose();
    }

    public void Dispose() => Stop();

    /// <summary>RIFF chunk walk pulling the raw PCM16 data payload out of the WAV.</summary>
    public static byte[] ExtractPcm(byte[] wav)
    {
        var index = 12; // "RIFF" + size + "WAVE"
        // Stops once fewer than 8 bytes remain for a chunk tag and size.
        while (index + 8 <= wav.Length)
        {
            var tag = Encoding.ASCII.GetString(wav, index, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(index + 4));
            if (tag == "data")
            {
                // The declared size is clamped to the bytes actually present, so a truncated file
                // yields the partial payload instead of throwing.
                return wav.AsSpan(index + 8, Math.Min(size, wav.Length - index - 8)).ToArray();
            }

            // Chunks are padded to an even length, so an odd size skips one extra byte. A size of
            // 17 advances the index by 8 + 17 + 1 = 26.
            index += 8 + size + (size & 1);
        }

        // No data chunk: fall back to the canonical 44-byte-header assumption.
        return wav.Length > 44 ? wav[44..] : Array.Empty<byte>();
    }
}

/// <summary>
/// Browser side of the self-test: records every state/audio the App Host queues for the
/// extension handoff and exposes the inbound PCM handler the host wires, so a test can
/// deliver a clip back through it.
/// </summary>
internal sealed class RecordingBrowserLink : ILiveInterpreterBrowserLink
{
    private readonly object _lock = new();
    public List<(bool Enabled, string TargetLanguage, string VoiceGender)> States { get; } = new();
    public List<(string Mime, string TargetLanguage, string TranslatedText, int AudioChars)> Clips { get; } = new();

    public Func<byte[], bool>? InboundPcmHandler { get; set; }
    public bool IsRunning { get; set; } = true;
    public bool IsExtensionConnected { get; set; } = true;

    /// <summary>True if the host ever wired the inbound handler by the time a state was queued.</summary>
    public bool HandlerWasSet { get; private set; }

    public void QueueState(bool enabled, string targetLanguage, string voiceGender)
    {
        lock (_lock) States.Add((enabled, targetLanguage, voiceGender));
        // This is sticky: once the handler is seen set at any queued state, the flag stays true.
        if (InboundPcmHandler is not null) HandlerWasSet = true;
    }

    public void QueueAudio(string audioBase64, string mime, string targetLanguage, string translatedText)
    {
        // Only the base64 length is kept, not the audio itself. A null mime is recorded as empty.
        lock (_lock) Clips.Add((mime ?? string.Empty, targetLanguage, translatedText, audioBase64.Length));
    }
}
