using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// Immutable parameters that configure what kind of session to run and how.
/// </summary>
public sealed record VoiceSessionRequest
{
    /// <summary>What kind of session to run.</summary>
    public VoiceSessionKind Kind { get; init; }

    /// <summary>
    /// Optional title hint. The capture picker overrides this at launch
    /// time; the hint is only consulted for non-interactive backend lookups.
    /// </summary>
    public string TitleHint { get; init; }

    /// <summary>
    /// Optional audio-frame source factory. Tests inject a fake source; production
    /// hosts can leave this null to resolve <c>IAudioFrameSource</c> from DI.
    /// </summary>
    public Func<IAudioFrameSource>? AudioFactory { get; init; }

    /// <summary>Target language used for backend calls (<c>th</c>, <c>en</c>, <c>ja</c>).</summary>
    public string TargetLanguage { get; init; } = "th";

    /// <summary>Display label for the target language (e.g. <c>Thai</c>).</summary>
    public string TargetLanguageDisplay { get; init; }

    /// <summary>Voice gender requested from the local Thai TTS backend.</summary>
    public string VoiceGender { get; init; } = "female";

    /// <summary>Whether to reveal the session folder after a successful stop.</summary>
    public bool OpenFolderOnStop { get; init; } = true;

    /// <summary>
    /// Optional override for native TTS synthesis so tests / shells can bypass
    /// HTTP when needed. Pass null in production.
    /// </summary>
    public Func<SonioxTtsRequest, CancellationToken, Task<SonioxTtsResponse>>? TtsSynthesizer { get; init; }

    /// <summary>
    /// Override for the backend base URL. Mostly used by integration tests
    /// that pin the controller to a loopback HTTP listener.
    /// </summary>
    public Uri? BackendUrlOverride { get; init; }

    /// <summary>
    /// When true, the controller persists the desktop "did the app close
    /// without a clean stop" flag. Integration tests can switch this off so a
    /// session runs without dirtying the shared, user-global state.
    /// </summary>
    public bool PersistRunningFlags { get; init; } = true;

    /// <summary>
    /// Optional fallback provider for shell builds that expose microphone and
    /// system audio as separate meeting sources.
    /// </summary>
    public Func<IAudioFrameSource>? MeetingSystemAudioFallback { get; init; }

    /// <summary>
    /// Shell flag that controls whether microphone capture is included in
    /// meeting sessions.
    /// </summary>
    public bool? MeetingIncludeMicrophone { get; init; }

    /// <summary>
    /// Optional shell override for saving the transcript file. Legacy callers
    /// leave this null.
    /// </summary>
    public bool? SaveTranscriptFileOverride { get; init; }

    /// <summary>
    /// Optional connect watchdog override for tests. Null means platform default.
    /// </summary>
    public TimeSpan? ConnectWatchdogTimeout { get; init; }

    /// <summary>
    /// Optional pre-socket watchdog override for tests. Null means platform default.
    /// </summary>
    public TimeSpan? PreSocketWatchdogTimeout { get; init; }

    /// <summary>
    /// Optional lost-websocket watchdog override for tests. Null means
    /// platform default.
    /// </summary>
    public TimeSpan? LostWatchdogTimeout { get; init; }
}

/// <summary>
/// Semantic alert kinds the Avalonia shell can map to alert colors
/// without parsing user-facing strings.
/// </summary>
public enum VoiceAlertKind
{
    /// <summary>
    /// Info is the first member, so it has the value zero. It is the value of an uninitialised
    /// VoiceAlertKind and the default Kind for VoiceAlert, so any alert that doesn't set a kind
    /// ends up here. Moving another member into first place would quietly change the kind of every
    /// such alert.
    /// </summary>
    Info,
    /// <summary>
    /// Success, Warning and Error take the values 1, 2 and 3 from their order. Inserting or
    /// reordering members changes these numbers, so any code that stores or compares the raw
    /// integers would read the wrong kind.
    /// </summary>
    Success,
    /// <summary>
    /// Warning sits between Success and Error. Anything that ranks alerts by numeric value depends
    /// on this order.
    /// </summary>
    Warning,
    /// <summary>
    /// Error is the last member. The shell maps each kind to a color by matching these members
    /// rather than parsing the user-facing title or body, so adding a member means adding a mapping
    /// for it in the shell.
    /// </summary>
    Error,
    InsufficientCredits,
    Permission
}

/// <summary>Shell alert raised by the voice session controller.</summary>
public sealed record VoiceAlert(string Title, string Body, VoiceAlertKind Kind = VoiceAlertKind.Info);

/// <summary>
/// Returned when a voice session stops. Carries everything the desktop shell
/// needs to do its post-session UI (open folder, badge minutes, etc.).
/// </summary>
public sealed record VoiceSessionSummary(
    string Reason,
    RealtimeSubtitleController.VoiceSessionDiagnostic? Diagnostic,
    string BillingSessionId,
    VoiceSessionStopData BillingStop,
    string TranscriptPath,
    int TranscriptSegments,
    long FramesRead);
