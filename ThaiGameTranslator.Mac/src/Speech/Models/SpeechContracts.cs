/*
 * Speech contracts: translation status strings, an audio frame source with start and stop calls
 * plus frame and failure events, a speech activity detector over PCM frames, a UI dispatcher, and
 * the states of realtime subtitles and the speech gate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.Speech.Models
{
    /// <summary>
    /// These status values are lowercase string constants, so any comparison must match the exact
    /// text.
    /// </summary>
    public static class SonioxTranslationStatus
    {
        public const string Translation = "translation";
        public const string Original = "original";
        public const string None = "none";
    }
}

namespace ThaiGameTranslator.Speech.Services
{
    public interface IAudioFrameSource : IDisposable
    {
        bool IsRunning { get; }

        int SampleRate { get; }

        int Channels { get; }

        /// <summary>
        /// Each frame arrives as a byte array together with an int, while SampleRate and Channels
        /// give the format of the audio.
        /// </summary>
        event Action<byte[], int> FrameAvailable;

        event Action<Exception> CaptureFailed;

        void Start();

        void Stop();
    }

    public interface ISpeechActivityDetector : IDisposable
    {
        int SampleRate { get; }

        /// <summary>
        /// Gives the byte length a frame passed to IsSpeech is expected to have at this detector's
        /// sample rate.
        /// </summary>
        int RequiredFrameBytes { get; }

        bool IsSpeech(ReadOnlySpan<byte> pcmFrame);
    }

    public interface IUiDispatcher
    {
        /// <summary>
        /// Follows the usual dispatcher pattern: CheckAccess reports whether the caller is on the
        /// UI thread, and the InvokeAsync overloads accept either a synchronous action or an async
        /// function, each with a cancellation token.
        /// </summary>
        bool CheckAccess();

        Task InvokeAsync(Action action, CancellationToken ct = default);

        Task InvokeAsync(Func<Task> action, CancellationToken ct = default);
    }

    public enum RealtimeSubtitleStatus
    {
        Idle,
        Connecting,
        ListeningForAudio,
        Translating,
        NoSpeechDetected,
        Stopped,
        AudioFormatInvalid,
        SpeechGateListening,
        SpeechGateActive,
        SpeechGatePaused
    }

    public enum SpeechGateState
    {
        Closed,
        MaybeSpeech,
        Open,
        Hangover
    }
}
