/*
 * Runs as a support entry picked by its flag, and logs each check through a VoiceSelfTestLog whose
 * failure count becomes the return value. RunAsync checks the native runtime and the detector
 * contract first. It then feeds one synthetic signal from GoldenSignal through Decide for each
 * stored mode and frame length and compares the result with FirstDiff. Last, it measures speech
 * ratios with Ratio over a synthesized clip, zero bytes and quiet noise. Each detector passed to
 * Ratio is created for that call and disposed inside it.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Core;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>Runtime proof for the WebRTC VAD port: runs the runtime self-check, checks the native
/// detector contract, compares the managed <c>Process</c> decisions against golden vectors generated
/// from the C library, and runs the detector-agreement demonstration: the same say-synthesized clip
/// plus silence through the detector backends. <c>--vad-selftest[=marker]</c>; the host exits with
/// the failure count.</summary>
public sealed class VoiceVadSupportEntry : ISupportEntry
{
    public string Flag => "--vad-selftest";

    // ---- golden per-frame decisions of the C library for GoldenSignal() ----

    private static readonly (int Mode, int FrameMs, string Decisions)[] Goldens =
    [
        (2, 20, "111111111111111111111111111111111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000001111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111"),
        (3, 10, "001111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000011111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111111110000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000"),
        (0, 30, "11111111111111111111111111111111111111000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000001111111111111111111111111111111111111111111111111111111111111111111")
    ];

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Without a marker argument the run is named "vad" plus the local hour, minute and second;
        // the marker also names the temp folder for the clip.
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? ("vad" + DateTime.Now.ToString("HHmmss"));
        var log = new VoiceSelfTestLog(host, "vad-selftest", marker);
        var cfg = host.Settings.RealtimeSpeech;
        log.Log($"start settings vad_mode={cfg.VadMode} aggressiveness={cfg.VadAggressiveness} fallback={cfg.DebugAllowVadFallback}");

        // 1) native core present (no detector constructed first)
        var check = VadRuntimeSelfCheck.Run(
            cfg.VadAggressiveness is >= 0 and <= 3 ? cfg.VadAggressiveness : 2, 20);
        // An aggressiveness outside 0..3 is replaced by 2 before the runtime check, so a bad
        // setting cannot by itself fail this step.
        log.Check("runtime-self-check", check.NativeOk && check.Exception == null,
            $"nativeOk={check.NativeOk} detector={check.Detector} error={check.Exception?.Message ?? "-"} (the controller refuses VadMode webrtc without it)");

        // 640 bytes is 20 ms of 16-bit mono audio at 16000 Hz (320 samples × 2 bytes).
        using (var native = new WebRtcVadSpeechActivityDetector(2, 20))
        {
            log.Check("detector-contract",
                native.IsUsingNativeVad && native.RequiredFrameBytes == 640 && native.SampleRate == 16000,
                $"webrtc={native.IsUsingNativeVad} frameBytes={native.RequiredFrameBytes} rate={native.SampleRate}");
        }

        // 2) golden bit-exactness: the managed engine must make the byte-identical per-frame
        //    decisions the C library made
        var signal = GoldenSignal();
        // Every golden row is decoded from the same signal, so rows differ only in mode and frame
        // length.
        foreach (var (mode, ms, golden) in Goldens)
        {
            var ours = Decide(signal, mode, ms);
            var firstDiff = FirstDiff(ours, golden);
            // On a mismatch, up to 20 decisions from the first differing frame are shown from each
            // string; Math.Min keeps Substring inside a shorter string.
            log.Check($"bit-exact-mode{mode}-{ms}ms", firstDiff < 0,
                firstDiff < 0
                    ? $"{ours.Length} frames equal the C library (speech={ours.Count(c => c == '1')})"
                    : $"first difference at frame {firstDiff}: got {ours.Substring(firstDiff, Math.Min(20, ours.Length - firstDiff))} expected {golden.Substring(firstDiff, Math.Min(20, golden.Length - firstDiff))}");
        }

        // 3) agreement demonstration: a say-synthesized utterance + silence through both
        //    detector backends
        var clipDir = Path.Combine(Path.GetTempPath(), "tgt-vad-selftest", marker);
        var wav = await VoiceSelfTestLog.SayToWavAsync(clipDir, "speech",
            "Good afternoon everyone. Today we reviewed the quarterly plan and the release schedule.", null, 16000);
        // A missing clip counts as one failed check, and the agreement check below is skipped.
        if (wav == null)
            log.Check("speech-clip", false, "say/afconvert failed");
        else
        {
            var speech = PcmFileAudioSource.ExtractPcm(File.ReadAllBytes(wav));
            // 96000 zero bytes are 3 seconds of 16-bit silence at 16 kHz.
            var silence = new byte[96000];
            var noise = new byte[96000];
            var n = 7u;
            for (var i = 0; i < noise.Length; i += 2)
            {
                // Same linear congruential step as GoldenSignal, but seed 7 gives a different
                // noise sequence.
                n = n * 1103515245u + 12345u;
                // The 15-bit value centred at -16384 and divided by 300 stays within about ±54,
                // which is very quiet noise.
                var v = (short)((int)((n >> 16) & 32767) - 16384) / 300;
                // Each sample is written low byte first, the little-endian layout the detectors
                // read.
                noise[i] = (byte)v;
                noise[i + 1] = (byte)(v >> 8);
            }
            // Ratio disposes its detector, so each measurement builds a new one.
            double Rwebrtc(byte[] pcm) => Ratio(NewWebRtcDetector(), pcm);
            double Rlocal(byte[] pcm) => Ratio(NewEnergyZcrDetector(), pcm);
            var ws = Rwebrtc(speech); var ls = Rlocal(speech);
            var ws_ = Rwebrtc(silence); var ls_ = Rlocal(silence);
            var ns = Rwebrtc(noise); var ln = Rlocal(noise);
            // Only the WebRTC ratios decide the check (speech above 50%, silence below 5%, noise
            // below 20%); the energy-zcr ratios are logged for comparison.
            log.Check("speech-vs-silence", ws > 0.5 && ws_ < 0.05 && ns < 0.2,
                $"webrtc speech={ws:P0} silence={ws_:P0} quiet-noise={ns:P0} | energy-zcr speech={ls:P0} silence={ls_:P0} quiet-noise={ln:P0}");
        }

        log.Log($"done pass={log.Passes} fail={log.Failures}");
        return log.Failures;
    }

    private static double Ratio(ISpeechActivityDetector det, byte[] pcm)
    {
        using (det)
        {
            // The detector sets the frame size; a trailing part shorter than one frame is never
            // scored.
            var fb = det.RequiredFrameBytes;
            int frames = 0, speech = 0;
            for (var o = 0; o + fb <= pcm.Length; o += fb)
            {
                if (det.IsSpeech(pcm.AsSpan(o, fb))) speech++;
                frames++;
            }
            // Input shorter than one frame gives 0 rather than dividing by zero.
            return frames == 0 ? 0 : (double)speech / frames;
        }
    }

    // Per-frame decisions of the managed processor as a '0'/'1' string
    private static string Decide(short[] signal, int mode, int frameMs)
    {
        // A new core for each call means each decision string starts from a fresh processor.
        var p = new Mac.Services.Voice.WebRtcVadCore { SampleRate = 16000, Mode = mode };
        // At 16 kHz one millisecond is 16 samples, so 20 ms gives 320 samples and the 96000-sample
        // signal gives 300 decisions.
        var frame = 16 * frameMs;
        var sb = new System.Text.StringBuilder();
        for (var o = 0; o + frame <= signal.Length; o += frame)
            sb.Append(p.Process(signal.AsSpan(o, frame)) == 1 ? '1' : '0');
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first index where the strings differ, or -1 if they are equal; for "101" against
    /// "10" it returns 2, the length of the shorter string.
    /// </summary>
    private static int FirstDiff(string a, string b)
    {
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
            if (i >= a.Length || i >= b.Length || a[i] != b[i]) return i;
        return -1;
    }

    /// <summary>
    /// Integer triangle wave with period p. For p = 4000, t = 0 gives -2000, t = 1999 gives 1998, t
    /// = 2000 gives 2000 and t = 3999 gives -1998.
    /// </summary>
    private static int Tri(int n, int p)
    {
        var t = n % p;
        return t >= p / 2 ? 6000 - t * 4000 / (p / 2) : t * 4000 / (p / 2) - 2000;
    }

    /// <summary>
    /// Builds 6 seconds of deterministic 16 kHz samples, so every run feeds identical input to
    /// Decide.
    /// </summary>
    internal static short[] GoldenSignal()
    {
        var sig = new short[96000];
        var n = 12345u;
        for (var i = 0; i < sig.Length; i++)
        {
            // A fixed seed makes the noise the same on every call.
            n = n * 1103515245u + 12345u;
            var noise = (int)((n >> 16) & 32767) - 16384;
            int v;
            // The first second is a sum of two fast triangles scaled by a slow 4000-sample
            // triangle envelope. After it come quiet noise, exact zeros, 1600-sample sawtooth
            // bursts alternating with noise, and then noise to the end.
            if (i < 16000) v = (Tri(i, 89) * 3 + Tri(i, 43)) * (Tri(i, 4000) + 2000) / 4000;
            else if (i < 48000) v = noise / 300;
            else if (i < 64000) v = 0;
            else if (i < 80000) v = (i % 3200) < 1600 ? ((i % 73) * 16000 / 73 - 8000) : (noise / 300);
            else v = noise / 300;
            // Clamping keeps any mix outside the 16-bit range from wrapping when it is cast to
            // short.
            sig[i] = (short)Math.Clamp(v, short.MinValue, short.MaxValue);
        }
        return sig;
    }

    // Fresh detectors for the agreement demonstration (Ratio disposes each one)
    internal static ISpeechActivityDetector NewWebRtcDetector() => new WebRtcVadSpeechActivityDetector(2, 20);
    internal static ISpeechActivityDetector NewEnergyZcrDetector() => new EnergyZcrSpeechActivityDetector(20, -50d, -1d, 0.025, 0.35);
}
