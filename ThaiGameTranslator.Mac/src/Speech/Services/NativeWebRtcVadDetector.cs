using System;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Speech-activity detector that wraps the WebRTC VAD core.
/// </summary>
internal sealed class NativeWebRtcVadDetector : ISpeechActivityDetector, IDisposable
{
    private readonly WebRtcVadCore _vad;

    /// <summary>
    /// Fixed at 16 kHz because Create configures the core at that rate only.
    /// </summary>
    public int SampleRate => 16_000;
    public int RequiredFrameBytes { get; }

    private NativeWebRtcVadDetector(WebRtcVadCore vad, int requiredBytes)
    {
        _vad = vad;
        RequiredFrameBytes = requiredBytes;
    }

    /// <summary>
    /// Create a detector at the requested aggressiveness (0..3) and
    /// frame size (10/20/30 ms). Throws on invalid input.
    /// </summary>
    public static NativeWebRtcVadDetector Create(int aggressiveness, int frameMs)
    {
        // Validate before building the core so invalid settings never reach it.
        if (aggressiveness is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(aggressiveness), "must be 0..3");
        if (frameMs is not (10 or 20 or 30)) throw new ArgumentException("frameMs must be 10/20/30", nameof(frameMs));
        var vad = new WebRtcVadCore { SampleRate = 16_000, Mode = aggressiveness };
        // Example: 20 ms gives 320 samples × 2 bytes = 640 bytes per frame.
        var bytes = (16_000 * frameMs / 1000) * 2; // int16 mono
        return new NativeWebRtcVadDetector(vad, bytes);
    }

    public bool IsSpeech(ReadOnlySpan<byte> pcmFrame)
    {
        // Frames of any other length are reported as silence instead of being passed to the core.
        if (pcmFrame.Length != RequiredFrameBytes) return false;
        try
        {
            return _vad.Process(pcmFrame) == 1;
        }
        catch
        {
            // Treat any native error as "no speech".
            return false;
        }
    }

    public void Dispose()
    {
        // Nothing to release.
    }
}
