/*
 * Voice-session contracts: details of the capture target with a change event, a link that queues
 * interpreter state and audio toward a browser extension, an audio source whose frames can be
 * suppressed, and the kinds of voice session.
 */
using System;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Services.Voice;

public interface ICaptureTargetInfo
{
    string SelectedDisplayName { get; }

    string SelectedWindowTitle { get; }

    /// <summary>
    /// Nullable, so "no window selected" is null rather than a sentinel id.
    /// </summary>
    long? SelectedWindowId { get; }

    event Action Changed;
}

public interface ILiveInterpreterBrowserLink
{
    bool IsRunning { get; }

    bool IsExtensionConnected { get; }

    void QueueState(bool enabled, string targetLanguage, string voiceGender);

    void QueueAudio(string audioBase64, string mime, string targetLanguage, string translatedText);

    /// <summary>
    /// A settable handler for inbound PCM bytes; it is nullable, so it can be left with no handler
    /// set.
    /// </summary>
    Func<byte[], bool>? InboundPcmHandler { get; set; }
}

/// <summary>
/// Adds a SuppressFrames toggle on top of the audio frame source contract, together with disposal.
/// </summary>
public interface ISuppressibleAudioSource : IAudioFrameSource, IDisposable
{
    bool SuppressFrames { get; set; }
}

public enum VoiceSessionKind
{
    Audio,
    MeetingRecord,
    LiveInterpreter
}
