using System;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// PCM-native VAD. Computes RMS in dB plus zero-crossing rate (ZCR) per
/// frame and returns speech only when both signals are in the expected
/// human speech range.
///
/// Notes:
///   1. Game audio is mostly continuous music / SFX, so this layer only
///      needs a coarse speech / non-speech decision per frame.
///   2. The threshold range is loose enough to admit a quiet speaker but
///      tight enough to reject typical game music and foley.
///   3. It runs in-process via plain C#, with no external service
///      dependency.
/// </summary>
public sealed class EnergyZcrSpeechActivityDetector : ISpeechActivityDetector
{
    private readonly double _minRmsDb;
    private readonly double _maxRmsDb;
    private readonly double _minZcr;
    private readonly double _maxZcr;

    public int SampleRate => 16000;
    public int RequiredFrameBytes { get; }

    public EnergyZcrSpeechActivityDetector(
        int frameMs = 20,
        double minRmsDb = -50.0,
        double maxRmsDb = -1.0,
        double minZcr = 0.025,
        double maxZcr = 0.35)
    {
        if (frameMs is not (10 or 20 or 30))
            throw new ArgumentException("frameMs must be 10, 20, or 30", nameof(frameMs));
        // At 16 kHz, 2 bytes per sample: 20 ms gives 320 samples, 640 bytes; 10 ms gives 320
        // bytes, 30 ms gives 960.
        RequiredFrameBytes = SampleRate * frameMs / 1000 * 2; // mono S16LE
        _minRmsDb = minRmsDb;
        _maxRmsDb = maxRmsDb;
        _minZcr = minZcr;
        _maxZcr = maxZcr;
    }

    public bool IsSpeech(ReadOnlySpan<byte> pcmFrame)
    {
        // Any other frame length is treated as non-speech rather than an error, so a short
        // trailing chunk never counts as voice.
        if (pcmFrame.Length != RequiredFrameBytes) return false;
        var sampleCount = pcmFrame.Length / 2;
        if (sampleCount <= 1) return false;

        double sumSquares = 0;
        int zeroCrossings = 0;
        int lastSign = 0;
        bool primed = false;

        for (var i = 0; i < sampleCount; i++)
        {
            // Little-endian: low byte first, and the cast to short restores the sign of the high
            // byte.
            var raw = (short)(pcmFrame[i * 2] | (pcmFrame[i * 2 + 1] << 8));
            sumSquares += (double)raw * raw;
            var sign = raw > 0 ? 1 : raw < 0 ? -1 : 0;
            // Zero samples carry no sign and are skipped, so +,0,- counts as one crossing, not
            // two.
            if (primed && sign != 0 && lastSign != 0 && sign != lastSign)
                zeroCrossings++;
            if (sign != 0)
            {
                lastSign = sign;
                primed = true;
            }
        }

        // Full-scale square wave gives rms 32768, 0 dB; rms 100 gives about -50.3 dB, just under
        // the default floor.
        var rms = Math.Sqrt(sumSquares / sampleCount);
        // dB relative to S16 full scale (32768). Silence → -120.
        var rmsDb = rms > 0.0
            ? 20.0 * Math.Log10(rms / 32768.0)
            : -120.0;
        // Divided by samples, not sample pairs: 32 crossings in 320 samples gives 0.1.
        var zcr = (double)zeroCrossings / sampleCount;

        // Both tests must pass; loud noise with speech-like ZCR, or quiet hiss, is rejected.
        if (rmsDb < _minRmsDb || rmsDb > _maxRmsDb) return false;
        if (zcr < _minZcr || zcr > _maxZcr) return false;
        return true;
    }

    public void Dispose()
    {
        // No native resources to release in this implementation.
    }
}
