// Stand-in for the WebRTC voice-activity detector core (the app's port of the C library, which
// can't be had here). It is not the WebRTC algorithm and does not match its decisions: it marks a
// frame as speech when its energy stands far enough above a running noise floor, the margin
// growing with Mode (0..3), and holds speech for a few frames after it ends.
using System.Runtime.InteropServices;

namespace ThaiGameTranslator.Mac.Services.Voice;

public sealed class WebRtcVadCore
{
    private static readonly double[] MarginDb = [6, 9, 12, 15];
    private static readonly int[] HangoverFrames = [8, 6, 4, 2];
    private const double MinSpeechDb = -55;

    private double _noiseDb = -70;
    private int _hangover;

    public int SampleRate { get; set; } = 16000;
    public int Mode { get; set; }

    /// <summary>1 = speech, 0 = not speech, -1 = a frame that isn't 10, 20 or 30 ms long.</summary>
    public int Process(ReadOnlySpan<byte> pcm) => Process(MemoryMarshal.Cast<byte, short>(pcm));

    public int Process(ReadOnlySpan<short> frame)
    {
        var ms = frame.Length * 1000 / Math.Max(1, SampleRate);
        if (frame.Length == 0 || ms is not (10 or 20 or 30) || frame.Length * 1000 % SampleRate != 0) return -1;

        double sum = 0;
        foreach (var s in frame) sum += (double)s * s;
        var db = 10 * Math.Log10(sum / frame.Length / (32768.0 * 32768.0) + 1e-12);
        var mode = Math.Clamp(Mode, 0, 3);

        var loud = db > MinSpeechDb && db > _noiseDb + MarginDb[mode];
        // The floor follows quiet frames quickly and loud ones slowly, so long speech doesn't
        // become the floor.
        _noiseDb += (loud ? 0.002 : 0.1) * (db - _noiseDb);

        if (loud) _hangover = HangoverFrames[mode];
        else if (_hangover > 0) _hangover--;
        return loud || _hangover > 0 ? 1 : 0;
    }
}
