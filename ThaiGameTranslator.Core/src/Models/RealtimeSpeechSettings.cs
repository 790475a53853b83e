/*
 * Holds the persisted realtime-speech settings under snake_case JSON names and works out which
 * WebSocket endpoint the speech client should use. ResolveBackendUrl prefers an explicit backend
 * URL. Otherwise it builds one from the general API base URL by switching the scheme to ws or wss
 * and replacing the path with DefaultBackendPath. The remaining properties are plain flags and
 * tuning values for subtitles, transcript saving, voice-activity detection and the live
 * interpreter, each with the default shown.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Local routing and privacy settings for the native realtime-speech client.
/// </summary>
public sealed class RealtimeSpeechSettings
{
    public const string DefaultBackendPath = "/speech/soniox/realtime";

    [JsonPropertyName("enable_realtime_speech_translation")]
    public bool EnableRealtimeSpeechTranslation { get; set; }

    [JsonPropertyName("realtime_speech_backend_url")]
    public string? RealtimeSpeechBackendUrl { get; set; }

    [JsonPropertyName("debug_show_original_transcript")]
    public bool DebugShowOriginalTranscript { get; set; }

    [JsonPropertyName("debug_log_realtime_speech_events")]
    public bool DebugLogRealtimeSpeechEvents { get; set; }

    [JsonPropertyName("debug_allow_vad_fallback")]
    public bool DebugAllowVadFallback { get; set; }

    /// <summary>
    /// Example: with no explicit URL, an https base on port 8443 with path /api and a query gives
    /// wss on port 8443 with path DefaultBackendPath and no query.
    /// </summary>
    public string? ResolveBackendUrl(string? apiBaseUrl)
    {
        if (!string.IsNullOrWhiteSpace(RealtimeSpeechBackendUrl))
        {
            // A non-blank explicit URL is returned as is, without checking its scheme or form.
            return RealtimeSpeechBackendUrl;
        }

        // Null means no endpoint can be derived: the base is blank or not an absolute URI.
        if (string.IsNullOrWhiteSpace(apiBaseUrl)
            || !Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Only https maps to wss; http and any other scheme map to ws.
        var scheme = string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
            ? "wss"
            : "ws";
        var builder = new UriBuilder(uri)
        {
            Scheme = scheme,
            Path = DefaultBackendPath,
            Query = string.Empty,
            Fragment = string.Empty,
        };
        // Port -1 tells UriBuilder to write no port, so a source URI on its scheme's default port
        // gives a URL without an explicit port.
        if (uri.IsDefaultPort)
        {
            builder.Port = -1;
        }

        return builder.Uri.ToString();
    }

    /// <summary>
    /// With EnableRealtimeSpeechTranslation and the debug flags defaulting to false, speech
    /// translation stays off unless enabled. These options default to true.
    /// </summary>
    [JsonPropertyName("realtime_subtitle_enabled")]
    public bool RealtimeSubtitleEnabled { get; set; } = true;

    [JsonPropertyName("save_transcript_file")]
    public bool SaveTranscriptFile { get; set; } = true;

    [JsonPropertyName("vad_enabled")]
    public bool VadEnabled { get; set; } = true;

    [JsonPropertyName("vad_aggressiveness")]
    public int VadAggressiveness { get; set; } = 2;

    [JsonPropertyName("vad_pre_roll_ms")]
    public int VadPreRollMs { get; set; } = 800;

    [JsonPropertyName("vad_hangover_ms")]
    public int VadHangoverMs { get; set; } = 1200;

    [JsonPropertyName("vad_mode")]
    public string VadMode { get; set; } = "webrtc";

    [JsonPropertyName("live_interpreter_target_language")]
    public string LiveInterpreterTargetLanguage { get; set; } = "en";

    [JsonPropertyName("live_interpreter_voice_gender")]
    public string LiveInterpreterVoiceGender { get; set; } = "female";

    [JsonPropertyName("live_interpreter_spoken_audio_enabled")]
    public bool LiveInterpreterSpokenAudioEnabled { get; set; } = true;
}
