using System.Diagnostics;
using System.IO;
using System.Threading.Channels;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// Drains a queue of committed voice segments, synthesises each clip through
/// the API's Soniox TTS proxy, and plays it via afplay. Clips are handled one
/// after another in the order they were queued.
///
/// When <c>inbound</c> is true this instance speaks the Thai original text
/// whenever a segment carries no translation, and always plays locally.
/// </summary>
public sealed class MacLiveInterpreterTts : IDisposable
{
    private readonly Func<SonioxTtsRequest, CancellationToken, Task<SonioxTtsResponse>> _synthesize;
    private readonly Action<string> _log;
    private readonly Func<bool> _playLocally;
    private readonly string _tag;
    private readonly bool _outbound;
    private readonly object _playerLock = new();
    private Channel<VoiceCommittedSegment>? _channel;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Upper bound on how long one clip may take from synthesis through
    /// playback finishing. <see cref="StopPlayback"/> ends the current clip's
    /// player earlier when needed.
    /// </summary>
    public static readonly TimeSpan ClipTimeout = TimeSpan.FromSeconds(25);
    private Process? _player;
    private Process? _stoppedPlayer;

    public MacLiveInterpreterTts(
        ThaiTranslatorApiClient api,
        Action<string> log,
        Func<bool> playLocally,
        Func<SonioxTtsRequest, CancellationToken, Task<SonioxTtsResponse>>? synthesize = null,
        bool inbound = false)
    {
        if (synthesize is null && api is null) throw new ArgumentNullException(nameof(api));
        _synthesize = synthesize ?? ((request, ct) => api.SynthesizeSonioxTtsAsync(request, ct));
        _log = log;
        // Inbound clips always play locally; outbound respects the
        // "play the translation locally?" preference.
        _playLocally = inbound ? (() => true) : playLocally;
        _outbound = !inbound;
        _tag = inbound ? "[live-interpreter-inbound]" : "[live-interpreter]";
    }

    /// <summary>
    /// Fires for every successfully synthesised outbound clip <i>before</i>
    /// local playback and before the local-play gate, carrying the text the
    /// clip was made for. Inbound instances do not raise it.
    /// </summary>
    public event Action<SonioxTtsResponse, string>? ClipReady;

    /// <summary>
    /// Player-facing status line while a clip is being prepared or spoken.
    /// Outbound only.
    /// </summary>
    public event Action<string>? Status;

    /// <summary>
    /// Emitted true/false around each outbound clip's local playback so the
    /// host can duck other audio for exactly the duration of the clip.
    /// Outbound only.
    /// </summary>
    public event Action<bool, string>? Passthrough;

    public int ClipsPlayed { get; private set; }
    public int ClipsStopped { get; private set; }
    public int ClipsSynthesised { get; private set; }

    /// <summary>
    /// True between <see cref="Start"/> and <see cref="Stop"/>, i.e. while
    /// <see cref="Queue"/> accepts clips.
    /// </summary>
    public bool IsRunning => _channel is not null;

    public void Start(string targetLanguage, string voiceGender)
    {
        // Restarting tears down any previous loop and channel, so at most one run-loop reads at a
        // time, which SingleReader relies on.
        Stop();
        var cts = new CancellationTokenSource();
        var channel = Channel.CreateUnbounded<VoiceCommittedSegment>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
        });
        _cts = cts;
        _channel = channel;
        // The loop captures its own channel reader and token, so a later Start or Stop swapping
        // the fields does not redirect an already running loop.
        _loop = Task.Run(() => RunAsync(channel.Reader, targetLanguage, voiceGender, cts.Token));
        _log($"[mac-voice] {_tag} tts_loop_started target={targetLanguage} voiceGender={voiceGender}");
    }

    public void Queue(VoiceCommittedSegment segment)
    {
        var channel = _channel;
        if (channel is null) return;
        var text = TextOf(segment);
        // Segments with nothing to speak are dropped here so they never occupy a queue slot; the
        // loop repeats the check on its own.
        if (text.Length == 0) return;
        _log($"[mac-voice] {_tag} speech_to_speech_queued target={segment.TargetLanguage} chars={text.Length}");
        // The resolved text is stored as TranslatedText so the loop's TextOf returns it directly;
        // for inbound segments this carries the Thai original forward.
        channel.Writer.TryWrite(segment with { TranslatedText = text });
    }

    /// <summary>
    /// Stop the player child process if one is currently running, so a
    /// long-playing afplay doesn't keep going after translation is switched off.
    /// </summary>
    public void StopPlayback()
    {
        lock (_playerLock)
        {
            try
            {
                var player = _player;
                if (player is not null && !player.HasExited)
                {
                    _stoppedPlayer = player;
                    player.Kill();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Text to speak for a segment: the translation when present. Inbound
    /// instances fall back to the original text if it contains Thai
    /// characters; outbound instances never do.
    /// </summary>
    private string TextOf(VoiceCommittedSegment segment)
    {
        var translated = (segment.TranslatedText ?? string.Empty).Trim();
        if (translated.Length > 0 || _outbound) return translated;
        var original = (segment.OriginalText ?? string.Empty).Trim();
        // U+0E00 to U+0E7F is the Thai Unicode block; an original with any character in that range
        // is spoken as is.
        var hasThai = original.Any(c => c >= '\u0E00' && c <= '\u0E7F');
        return hasThai ? original : string.Empty;
    }

    /// <summary>
    /// Tear down the run-loop, complete the channel, and kill any in-flight
    /// playback.
    /// </summary>
    public void Stop()
    {
        // Swapping the fields to null first makes Stop idempotent and makes IsRunning false and
        // Queue a no-op before the old loop is cancelled.
        var channel = Interlocked.Exchange(ref _channel, null);
        var cts = Interlocked.Exchange(ref _cts, null);
        _loop = null;
        try { channel?.Writer.TryComplete(); } catch { }
        try { cts?.Cancel(); } catch { }
        StopPlayback();
        // A clip killed mid-speech would otherwise leave the host ducked.
        if (channel is not null && _outbound)
        {
            Passthrough?.Invoke(false, "tts-loop-stop");
        }
    }

    private async Task RunAsync(ChannelReader<VoiceCommittedSegment> reader, string target, string gender, CancellationToken ct)
    {
        try
        {
            await foreach (var segment in reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                var text = TextOf(segment);
                // Already filtered in Queue; kept because the loop resolves the text again from
                // the stored segment.
                if (text.Length == 0) continue;
                var debug = $"target={target} voiceGender={gender} chars={text.Length}";
                try
                {
                    // ClipTimeout covers synthesize *and* playback. Playback is
                    // linked to the same token (PlayAsync uses it), so when the
                    // clip deadline fires, afplay is killed as well. Owner
                    // cancellation (ct) still propagates and ends the loop.
                    using var clipCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    clipCts.CancelAfter(ClipTimeout);
                    var clipToken = clipCts.Token;
                    if (_outbound)
                    {
                        Status?.Invoke("กำลังสร้างเสียงแปลปลายทาง...");
                    }
                    _log($"[mac-voice] {_tag} tts_synthesize_start {debug} sourceLang={segment.SourceLanguage}");
                    var response = await _synthesize(
                            new SonioxTtsRequest(text, target, gender),
                            clipToken)
                        .ConfigureAwait(false);
                    // Counted before the local-play gate, so ClipsSynthesised can exceed
                    // ClipsPlayed plus ClipsStopped when local playback is off or audio is empty.
                    ClipsSynthesised++;
                    debug += $" mime={response.Mime} source={response.Source} base64Chars={response.AudioBase64.Length}";
                    // Hand the clip to subscribers BEFORE the local-playback
                    // gate: they want the audio whether or not the host also
                    // speaks it. Inbound instances don't raise it.
                    if (_outbound)
                    {
                        // A throwing subscriber is logged and otherwise ignored so it cannot abort
                        // local playback of the same clip.
                        try { ClipReady?.Invoke(response, text); }
                        catch (Exception exc) { _log($"[mac-voice] {_tag} browser_audio_queue_failed {exc.Message}"); }
                    }
                    // Outbound gates on "play the translation locally?"
                    // (localPlay). Inbound always plays (see ctor).
                    if (!_playLocally())
                    {
                        _log($"[mac-voice] {_tag} tts_local_playback_disabled target={target} source={response.Source}");
                        continue;
                    }
                    // Invalid base64 throws FormatException here and is reported through the
                    // general failure handler below.
                    var bytes = Convert.FromBase64String(response.AudioBase64);
                    debug += $" bytes={bytes.Length}";
                    if (bytes.Length == 0)
                    {
                        _log($"[mac-voice] {_tag} tts_playback_skipped reason=empty_audio source={response.Source}");
                        continue;
                    }
                    // Outbound speech window: duck other audio for exactly this
                    // clip's playback and restore it right after. The finally
                    // clears it.
                    var passthroughHigh = _outbound;
                    // Passthrough true is raised only after the local-play gate and the
                    // empty-audio check, so every true is paired with the false in the finally,
                    // including when PlayAsync throws or is cancelled.
                    if (passthroughHigh) Passthrough?.Invoke(true, "tts-playback");
                    try
                    {
                        if (_outbound)
                        {
                            Status?.Invoke("กำลังเล่นเสียงแปลปลายทาง...");
                        }
                        _log($"[mac-voice] {_tag} tts_playback_start bytes={bytes.Length} target={target} mime={response.Mime} source={response.Source}");
                        if (await PlayAsync(bytes, response.Mime, clipToken).ConfigureAwait(false))
                        {
                            ClipsPlayed++;
                            _log($"[mac-voice] {_tag} tts_playback_done source={response.Source}");
                        }
                        else
                        {
                            ClipsStopped++;
                            _log($"[mac-voice] {_tag} tts_playback_stopped source={response.Source} reason=local_playback_off");
                        }
                    }
                    finally
                    {
                        if (passthroughHigh) Passthrough?.Invoke(false, "tts-playback");
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    _log($"[mac-voice] {_tag} tts_clip_timeout seconds={ClipTimeout.TotalSeconds}");
                    if (_outbound)
                    {
                        Status?.Invoke("เสียงแปลรอบนี้ใช้เวลานานเกินไป ข้ามไปรอบถัดไป");
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    _log($"[mac-voice] {_tag} tts_playback_failed {debug} error={ex.Message}");
                    if (_outbound)
                    {
                        Status?.Invoke("เล่นเสียงล่ามสดไม่สำเร็จ: " + ex.Message);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown.
        }
    }

    /// <summary>
    /// Returns true when the clip was actually spoken. Returns false when the
    /// audio is empty or the player was killed through <see cref="StopPlayback"/>.
    /// Cancellation of <paramref name="ct"/> and other failures (afplay
    /// missing, file write error) throw.
    /// </summary>
    public async Task<bool> PlayAsync(byte[] bytes, string mime, CancellationToken ct)
    {
        if (bytes.Length == 0)
        {
            return false;
        }
        var dir = Path.Combine(Path.GetTempPath(), "tgt-live-interpreter");
        Directory.CreateDirectory(dir);
        // afplay determines the decoder from the extension, so pick it from the
        // magic bytes / requested MIME instead of hardcoding .mp3 — otherwise a
        // WAV payload is fed to the MP3 decoder and produces no audio.
        string extension;
        byte[] audio;
        if (IsRiffWave(bytes))
        {
            extension = ".wav";
            audio = bytes;
        }
        else if ((mime ?? string.Empty).Contains("mpeg", StringComparison.OrdinalIgnoreCase) ||
                 (mime ?? string.Empty).Contains("mp3", StringComparison.OrdinalIgnoreCase))
        {
            extension = ".mp3";
            audio = bytes;
        }
        else
        {
            // Raw little-endian 16-bit mono PCM — wrap it in a WAV header so
            // afplay can play it.
            extension = ".wav";
            // Anything that is neither RIFF/WAVE nor MPEG is treated as raw PCM; with no usable
            // rate in the MIME type, 24000 Hz is assumed.
            audio = WrapPcm16Mono(bytes, ParseRate(mime) ?? 24000);
        }
        var file = Path.Combine(dir, $"clip-{Guid.NewGuid():N}{extension}");
        // Each clip gets a unique file name, so concurrent PlayAsync calls never overwrite each
        // other's audio; the finally deletes the file whatever the outcome.
        await File.WriteAllBytesAsync(file, audio, ct).ConfigureAwait(false);
        try
        {
            var info = new ProcessStartInfo("/usr/bin/afplay")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            info.ArgumentList.Add(file);
            Process process;
            // Starting the process and publishing it in _player under one lock means StopPlayback
            // either sees this player or runs before it exists; it can never observe a started
            // process that is not yet recorded.
            lock (_playerLock)
            {
                process = Process.Start(info) ?? throw new InvalidOperationException("afplay did not start");
                _player = process;
            }
            // The registration kills afplay when the clip deadline or owner cancellation fires, so
            // a 25-second cap also bounds playback, not only synthesis.
            using (ct.Register(() => { try { if (!process.HasExited) process.Kill(); } catch { } }))
            {
                // Waits with CancellationToken.None so the process is always reaped; cancellation
                // is delivered by the registration killing afplay, and the check on the next line
                // then turns it into an exception.
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // A player killed by StopPlayback exits without a cancel
                // signal; check the stop marker so that isn't mistaken for
                // natural completion.
                lock (_playerLock)
                {
                    // StopPlayback records the killed process in _stoppedPlayer under the same
                    // lock, so matching it here means this clip was cut short rather than
                    // finished; the finally below clears the marker so it never leaks into the
                    // next clip.
                    return !ReferenceEquals(_stoppedPlayer, process);
                }
            }
        }
        finally
        {
            lock (_playerLock)
            {
                _player = null;
                _stoppedPlayer = null;
            }
            try { File.Delete(file); } catch { }
        }
    }

    private static int? ParseRate(string mime)
    {
        var match = System.Text.RegularExpressions.Regex.Match(
            mime ?? string.Empty, @"rate\s*=\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Only a positive integer counts; "audio/pcm;rate=16000" yields 16000, while a missing,
        // zero or overflowing value yields null.
        return match.Success && int.TryParse(match.Groups[1].Value, out var rate) && rate > 0 ? rate : null;
    }

    /// <summary>
    /// Accepts RIFF and RF64 containers but requires WAVE at offset 8; fewer than 12 bytes never
    /// match.
    /// </summary>
    private static bool IsRiffWave(byte[] b) =>
        b.Length >= 12 &&
        ((b[0] == (byte)'R' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'F') ||
         (b[0] == (byte)'R' && b[1] == (byte)'F' && b[2] == (byte)'6' && b[3] == (byte)'4')) &&
        b[8] == (byte)'W' && b[9] == (byte)'A' && b[10] == (byte)'V' && b[11] == (byte)'E';

    /// <summary>Mono signed 16-bit PCM at <paramref name="sampleRate"/> → a minimal 44-byte WAV header + data.</summary>
    public static byte[] WrapPcm16Mono(ReadOnlySpan<byte> pcm, int sampleRate)
    {
        const int channels = 1;
        const int bits = 16;
        var blockAlign = (short)(channels * bits / 8);
        // For 24000 Hz mono 16-bit, blockAlign is 2 and byteRate is 48000 bytes per second.
        var byteRate = sampleRate * blockAlign;
        var wav = new byte[44 + pcm.Length];
        var span = wav.AsSpan();
        "RIFF"u8.CopyTo(span);
        // The RIFF size excludes the 8-byte RIFF id and size field, so it is 36 header bytes plus
        // the data; 1000 PCM bytes give 1036.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + pcm.Length);
        "WAVE"u8.CopyTo(span[8..]);
        "fmt "u8.CopyTo(span[12..]);
        // 16 is the fmt chunk length for plain PCM with no extension fields.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1); // PCM
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(span[22..], (short)channels);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[24..], sampleRate);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[28..], byteRate);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(span[32..], blockAlign);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(span[34..], (short)bits);
        "data"u8.CopyTo(span[36..]);
        // The data length is written unchanged; an odd byte count leaves a trailing half sample.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[40..], pcm.Length);
        pcm.CopyTo(span[44..]);
        return wav;
    }

    public void Dispose() => Stop();
}
