/*
 * Covers the Mac voice features. The first test runs MacVoiceSession against a local WebSocket
 * server that plays a fixed script of realtime messages, and checks sentence commits, billing on
 * first speech and the finish summary. The second pushes half-size frames into MacMeetingRecorder
 * and reads back the WAV file. The third leaves a recording with its session marker behind and
 * lets MacMeetingUploader recover it through FakeApi.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Tests.MacFeatures;

public class VoiceSessionTests(StubHost stub) : IClassFixture<StubHost>
{
    /// <summary>The realtime speech socket: ready, then after the first audio frame a filler, two
    /// fragments of one sentence and the start of another, with their source lines.</summary>
    private static WebApplication Socket()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free loopback port, which is later read from Urls.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/realtime", async (HttpContext ctx) =>
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            Task Send(string type, string? text = null) =>
                ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type, text }), WebSocketMessageType.Text, true, default);
            await Send("bridge_ready");
            var buffer = new byte[65536];
            // Text frames are skipped until the first binary audio frame arrives, so no segment is
            // sent before audio starts.
            while ((await ws.ReceiveAsync(buffer, default)).MessageType != WebSocketMessageType.Binary) { }
            // The translation before any transcription is a filler, and the test expects it never
            // to be committed.
            await Send("translation_segment", "อืม");
            await Send("transcription_segment", "Good morning");
            // These two fragments are expected to join, with a space, into one commit for "Good
            // morning".
            await Send("translation_segment", "สวัส");
            await Send("translation_segment", "ดีตอนเช้า");
            await Send("transcription_segment", "See you");
            await Send("translation_segment", "พบกัน");
            // Keeps reading until the client closes, so the socket stays open for the whole
            // session.
            while ((await ws.ReceiveAsync(buffer, default)).MessageType != WebSocketMessageType.Close) { }
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        });
        return app;
    }

    [AvaloniaFact]
    public async Task A_voice_session_bills_on_first_speech_once_and_commits_whole_sentences()
    {
        await using var socket = Socket();
        await socket.StartAsync();
        var audio = new BrowserInboundAudioFrameSource();
        // The frames pushed below are all zero bytes, and VAD is turned off for the session. This
        // changes settings on the host that every test in the class shares.
        stub.Host.Settings.RealtimeSpeech.VadEnabled = false;
        using var session = new MacVoiceSession(stub.Host, stub.Log.Add);
        var commits = new List<VoiceCommittedSegment>();
        VoiceSessionSummary? summary = null;
        session.SegmentCommitted += (s, _) => commits.Add(s);
        session.Finished += s => summary = s;

        Assert.True(await session.StartAsync(new VoiceSessionRequest
        {
            Kind = VoiceSessionKind.Audio, AudioFactory = () => audio, PersistRunningFlags = false,
            OpenFolderOnStop = false, SaveTranscriptFileOverride = false,
            BackendUrlOverride = new Uri(socket.Urls.Single().Replace("http", "ws") + "/realtime"),
        }));
        // Pushes a 640-byte frame every 50 ms, for up to 10 s, until two commits arrive.
        for (var i = 0; i < 200 && commits.Count < 2; i++)
        {
            audio.PushFrame(new byte[640], 640);
            await Task.Delay(50);
        }

        Assert.Equal(new[] { ("Good morning", "สวัส ดีตอนเช้า"), ("See you", "พบกัน") },
            commits.Select(c => (c.OriginalText, c.TranslatedText)));
        Assert.True(session.Billing!.SpeechDetectedSent);
        // Two sentences were committed, but only one credit is charged on first speech.
        Assert.Equal(1, session.Billing.CreditsCharged);

        await session.StopAsync();
        for (var i = 0; i < 100 && summary is null; i++) await Task.Delay(50);
        // The stop summary still shows the single charge, and the diagnostics record that
        // bridge_ready was received.
        Assert.Equal(1, summary!.BillingStop.CreditsCharged);
        Assert.True(summary.Diagnostic!.BridgeReady);
    }

    /// <summary>Half frames of system audio are joined into whole frames, not padded with silence
    /// between them, and what is still queued at Stop is written.</summary>
    [Fact]
    public async Task A_meeting_recording_joins_half_frames_and_keeps_the_tail_at_stop()
    {
        var dir = Directory.CreateTempSubdirectory("tgt-meeting-");
        try
        {
            var wav = Path.Combine(dir.FullName, "meeting.wav");
            var audio = new BrowserInboundAudioFrameSource();
            audio.Start();
            var recorder = new MacMeetingRecorder();
            // Only system audio is recorded, so nothing is mixed in from the microphone.
            Assert.True(await recorder.StartAsync(wav, audio, includeMicrophone: false));
            // Fills a buffer of the given length by repeating one two-byte sample.
            byte[] Half(int bytes) => Enumerable.Repeat(new byte[] { 0xE8, 0x03 }, bytes / 2).SelectMany(b => b).ToArray();
            audio.PushFrame(Half(800), 800);
            // The pauses give the recorder time to take each queued frame before the next one is
            // pushed.
            await Task.Delay(300);
            audio.PushFrame(Half(800), 800);
            await Task.Delay(300);
            audio.PushFrame(Half(400), 400);
            // The last 400 bytes are still queued when Stop is called, and they must still be
            // written.
            recorder.Stop();

            // Skips the 44-byte WAV header to get at the PCM data.
            var pcm = File.ReadAllBytes(wav)[44..];
            // 800 + 800 + 400 = 2000 bytes were pushed and 3200 are written; the first 2000 must
            // be the pushed samples in order, with no silence between the halves.
            Assert.Equal(3200, pcm.Length);
            Assert.Equal(Half(2000), pcm[..2000]);
        }
        finally { dir.Delete(true); }
    }

    /// <summary>An upload cut off after its session was made leaves x.wav and its x.session.json marker;
    /// the server has since finished that session.</summary>
    [Fact]
    public async Task A_left_behind_meeting_recording_is_found_through_its_marker()
    {
        var dir = Directory.CreateTempSubdirectory("tgt-meeting-");
        try
        {
            var wav = Path.Combine(dir.FullName, "meeting-1200.wav");
            File.WriteAllBytes(wav, new byte[4096]);
            File.WriteAllText(Path.ChangeExtension(wav, ".session.json"), """{"sessionId":"s1"}""");
            // Only the session status request is answered with a completed session; every other
            // request gets the default success reply.
            var api = new FakeApi((path, _) => path.EndsWith("/meeting-sessions/s1") ? new { id = "s1", status = "completed" } : null);

            Assert.Equal(1, await new MacMeetingUploader(await api.ClientAsync(), _ => { }).RecoverOrphansAsync(null, dir.FullName));
            // One orphan is recovered, and recovery writes a .th.txt file next to the wav.
            Assert.True(File.Exists(Path.ChangeExtension(wav, ".th.txt")));
        }
        finally { dir.Delete(true); }
    }
}
