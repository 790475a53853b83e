/*
 * Holds init-only settings with defaults for a speech activity gate: a mode and aggressiveness,
 * frame and timing windows in milliseconds, a loudness floor in dB, a send-rate cap, and the audio
 * format.
 */
namespace ThaiGameTranslator.Speech.Services;

public sealed record SpeechActivityGateOptions
{
    public bool Enabled { get; init; } = true;

    public string Mode { get; init; } = "webrtc";

    public int Aggressiveness { get; init; } = 2;

    public int VadFrameMs { get; init; } = 20;
    public int SpeechStartRequiredMs { get; init; } = 120;
    public int SpeechEndHangoverMs { get; init; } = 1200;
    public int PreRollMs { get; init; } = 800;
    public double MinRmsDb { get; init; } = -55d;
    /// <summary>
    /// At the default format, 16,000 samples × 2 bytes × 1 channel gives 32,000 bytes of audio per
    /// second, half this cap.
    /// </summary>
    public int MaxSendBytesPerSec { get; init; } = 64_000;
    public int SampleRate { get; init; } = 16_000;
    public int BytesPerSample { get; init; } = 2;
    public int Channels { get; init; } = 1;
}
