/*
 * Wraps one inner detector that the constructor picks once: the native VAD core when it can be
 * created, otherwise the energy/ZCR detector. Rate, frame size, IsSpeech and Dispose forward to
 * it. A failed native setup does not throw; it records the exception and a message instead.
 */
namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Speech-activity detector on the WebRTC VAD core, falling back to the energy/ZCR detector when
/// the core can't be set up.
/// </summary>
public sealed class WebRtcVadSpeechActivityDetector : ISpeechActivityDetector
{
    private readonly ISpeechActivityDetector _inner;

    public WebRtcVadSpeechActivityDetector(int aggressiveness = 2, int frameMs = 20)
    {
        try
        {
            _inner = NativeWebRtcVadDetector.Create(aggressiveness, frameMs);
            IsUsingNativeVad = true;
        }
        catch (Exception ex)
        {
            NativeLoadException = ex;
            DllProbeReport = "webrtc vad core unavailable: " + ex.Message;
            // The fallback never gets aggressiveness, and takes frameMs only when it is 10, 20 or
            // 30; any other value, such as 25, becomes 20.
            _inner = new EnergyZcrSpeechActivityDetector(frameMs is 10 or 20 or 30 ? frameMs : 20);
        }
    }

    public bool IsUsingNativeVad { get; }
    public Exception? NativeLoadException { get; }
    public string? DllProbeReport { get; }
    public int SampleRate => _inner.SampleRate;
    public int RequiredFrameBytes => _inner.RequiredFrameBytes;

    public bool IsSpeech(ReadOnlySpan<byte> pcmFrame) => _inner.IsSpeech(pcmFrame);

    public void Dispose() => _inner.Dispose();
}
