/*
 * Tests the speech input side: the energy and zero-crossing voice detector, the SpeechActivityGate
 * that holds and forwards audio frames, the rule for when the speech cache client sends its token,
 * the SubtitleBuffer that builds lines from live token streams, and BackendSpeechEventParser's
 * handling of server event JSON. The audio tests synthesize frames of 16-bit samples with Tone, so
 * the detector and gate see a repeatable signal, and they pass all-zero frames as silence. The
 * download test swaps HttpClient's handler for StubHandler so it can capture the Authorization
 * header of each request.
 */
using ThaiGameTranslator.Speech.Models;
using ThaiGameTranslator.Speech.Services;
using static ThaiGameTranslator.Speech.Services.BackendSpeechEventParser;

namespace ThaiGameTranslator.Tests.App;

public class SpeechTests
{
    /// <summary>
    /// 640 bytes is 320 two-byte samples, and 320 / 16000 per second is 0.02 s.
    /// </summary>
    private const int FrameBytes = 640; // 20 ms of 16 kHz mono s16

    /// <summary>
    /// Fills one frame with a sine wave whose peak is a fraction of short.MaxValue; 0.3 gives peaks
    /// near 9830. frameIndex moves t forward by 320 samples per frame, so consecutive frames
    /// continue the wave without a phase jump.
    /// </summary>
    private static byte[] Tone(double amplitude, double hz = 440, int frameIndex = 0)
    {
        var frame = new byte[FrameBytes];
        for (int i = 0; i < FrameBytes / 2; i++)
        {
            double t = (frameIndex * FrameBytes / 2 + i) / 16000.0;
            short s = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * hz * t));
            // Samples are written little-endian, low byte first; the 0xFF mask keeps one byte of
            // the sign-extended shift for negative samples.
            frame[2 * i] = (byte)(s & 0xFF);
            frame[2 * i + 1] = (byte)((s >> 8) & 0xFF);
        }
        return frame;
    }

    [Fact]
    public void Energy_zcr_detector_hears_a_tone_and_not_silence()
    {
        using var d = new EnergyZcrSpeechActivityDetector();
        // The detector reports the frame size it needs, which matches FrameBytes.
        Assert.Equal(FrameBytes, d.RequiredFrameBytes);
        Assert.True(d.IsSpeech(Tone(0.3)));
        Assert.False(d.IsSpeech(new byte[FrameBytes]));
        // A frame one sample short of the required size is answered false, like silence.
        Assert.False(d.IsSpeech(new byte[FrameBytes - 2]));
    }

    [Fact]
    public void Gate_opens_on_speech_with_pre_roll_and_closes_after_the_hangover()
    {
        // In 20 ms frames these settings come to 3 frames to open, 5 frames of hangover before
        // closing and 5 frames of pre-roll.
        var options = new SpeechActivityGateOptions { SpeechStartRequiredMs = 60, SpeechEndHangoverMs = 100, PreRollMs = 100 };
        using var gate = new SpeechActivityGate(options, new EnergyZcrSpeechActivityDetector());

        // Ten silent frames leave the gate closed and forward nothing.
        for (int i = 0; i < 10; i++) Assert.Empty(gate.Process(new byte[FrameBytes]));
        Assert.Equal(SpeechGateState.Closed, gate.State);

        var forwarded = new List<byte[]>();
        // Frames arrive in order through frameIndex, so the five tone frames form one continuous
        // tone.
        for (int i = 0; i < 5; i++) forwarded.AddRange(gate.Process(Tone(0.3, frameIndex: i)));
        Assert.Equal(SpeechGateState.Open, gate.State);
        Assert.True(gate.EverOpened);
        // The frames held while the gate was deciding come out too, silence before them included.
        Assert.True(forwarded.Count > 3);

        // Twenty silent frames (400 ms) outlast the 100 ms hangover, so the gate closes.
        for (int i = 0; i < 20; i++) gate.Process(new byte[FrameBytes]);
        Assert.Equal(SpeechGateState.Closed, gate.State);
    }

    [Fact]
    public void Gate_reopening_right_after_closing_does_not_resend_the_hangover()
    {
        var options = new SpeechActivityGateOptions { SpeechStartRequiredMs = 60, SpeechEndHangoverMs = 100, PreRollMs = 100 };
        using var gate = new SpeechActivityGate(options, new EnergyZcrSpeechActivityDetector());
        var sent = new List<byte[]>();
        // Five tone frames open the gate, then six silent frames (120 ms, more than the 100 ms
        // hangover) close it again before the tone resumes with frames 5 to 9.
        for (int i = 0; i < 5; i++) sent.AddRange(gate.Process(Tone(0.3, frameIndex: i)));
        for (int i = 0; i < 6; i++) sent.AddRange(gate.Process(new byte[FrameBytes]));
        Assert.Equal(SpeechGateState.Closed, gate.State);
        for (int i = 5; i < 10; i++) sent.AddRange(gate.Process(Tone(0.3, frameIndex: i)));
        Assert.Equal(SpeechGateState.Open, gate.State);
        // Distinct on byte[] compares references, so this checks that no frame array was forwarded
        // twice, not that frame contents differ; each silent frame is a new array.
        Assert.Equal(sent.Count, sent.Distinct().Count());
    }

    [Fact]
    public async Task Speech_cache_package_from_another_host_gets_no_bearer_token()
    {
        var body = new byte[] { 1, 2, 3 };
        var auth = new List<string?>();
        // The handler records the bearer parameter of each request and answers with the body plus
        // a SHA-256 hex checksum header computed from the same bytes.
        var handler = new StubHandler(req =>
        {
            auth.Add(req.Headers.Authorization?.Parameter);
            var resp = new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
            resp.Headers.Add("X-Checksum-SHA256", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(body)));
            return resp;
        });
        var client = new BackendSpeechCacheClient(new Uri("https://api.example.test/"), "secret", new HttpClient(handler));
        // The relative path goes to the API host and carries the token, while the absolute URL on
        // another host carries none; the expected list follows the call order.
        await client.DownloadPackageAsync("/speech-cache/packages/a.zip");
        await client.DownloadPackageAsync("https://cdn.example.test/a.zip");
        Assert.Equal(new[] { "secret", null }, auth);
    }

    /// <summary>
    /// Answers every request synchronously with the given function, so no network is used.
    /// </summary>
    private sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(respond(request));
    }

    [Fact]
    public void Subtitle_buffer_keeps_finals_replaces_pending_and_commits_on_endpoint()
    {
        // With room for two recent lines, committing "Hello world", "two" and "three" leaves only
        // the last two.
        var b = new SubtitleBuffer(recentCapacity: 2);
        static SonioxToken T(string text, bool final) => new() { Text = text, IsFinal = final };
        // Final tokens accumulate, and the non-final tail is shown after them and replaced on the
        // next push: "Hello " + "wor", then "Hello " + "world".
        Assert.Equal("Hello wor", b.Push(new[] { T("Hello ", true), T("wor", false) }, Array.Empty<SonioxToken>()).CurrentLine);
        Assert.Equal("Hello world", b.Push(new[] { T("world", false) }, Array.Empty<SonioxToken>()).CurrentLine);
        // An "<end>" token in the second list commits the line; the now-final "world" replaces the
        // pending one, giving "Hello world", and the current line is cleared.
        var end = b.Push(new[] { T("world", true) }, new[] { T("<end>", true) });
        Assert.True(end.LineCommitted);
        Assert.Equal("Hello world", end.CommittedText);
        Assert.Equal(string.Empty, end.CurrentLine);

        b.Push(new[] { T("two", true) }, new[] { T("<end>", true) });
        b.Push(new[] { T("three", true) }, Array.Empty<SonioxToken>());
        // Flush commits and returns the uncommitted "three"; a second Flush with nothing pending
        // returns null.
        Assert.Equal("three", b.Flush());
        Assert.Equal(new[] { "two", "three" }, b.RecentLines);
        Assert.Null(b.Flush());
    }

    [Fact]
    public void Backend_events_parse_tokens_segments_errors_and_bad_frames()
    {
        // A null token text comes back as an empty string, and the endpoint flag is read from the
        // top level.
        var tokens = Parse("""{"type":"translation_tokens","endpoint":true,"tokens":[{"text":"สวัสดี","is_final":true,"language":"th"},{"text":null,"is_final":false}]}""");
        Assert.Equal(EventKind.TranslationTokens, tokens.Kind);
        Assert.True(tokens.Endpoint);
        Assert.Equal(2, tokens.Tokens.Count);
        Assert.Equal(string.Empty, tokens.Tokens[1].Text);

        // The type matches regardless of case, so the upper-case name still maps to
        // TranslationSegment.
        var seg = Parse("""{"type":"TRANSLATION_SEGMENT","text":"hi","start_ms":5}""");
        Assert.Equal(EventKind.TranslationSegment, seg.Kind);
        Assert.Equal("hi", seg.SegmentText);
        Assert.Equal(5, seg.SegmentStartMs);

        var err = Parse("""{"type":"error","code":"INSUFFICIENT_CREDITS","message":"x"}""");
        Assert.Equal(EventKind.Error, err.Kind);
        Assert.Equal("INSUFFICIENT_CREDITS", err.ErrorCode);

        // Malformed JSON gives a ParseError instead of throwing; an object without a type reports
        // "missing type"; an unrecognised type is Unknown with no error.
        Assert.NotNull(Parse("{not json").ParseError);
        Assert.Equal("missing type", Parse("{}").ParseError);
        var unknown = Parse("""{"type":"later_feature"}""");
        Assert.Equal(EventKind.Unknown, unknown.Kind);
        Assert.Null(unknown.ParseError);
    }
}
