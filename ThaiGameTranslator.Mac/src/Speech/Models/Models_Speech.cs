/*
 * Defines the JSON shapes used by the speech features: the start configuration sent to Soniox
 * real-time recognition with one-way translation, the token frames it returns, compact cached
 * subtitle entries, and backend responses for cache lookup, credit balance, credit estimates and
 * playback start or stop. Each property is bound to its wire name through System.Text.Json's
 * JsonPropertyName, so renaming a C# property leaves the payload unchanged, but editing an
 * attribute string changes what is sent or read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Speech.Models;

/// <summary>
/// The defaults describe 16 kHz, single-channel, little-endian signed 16-bit PCM, so AudioFormat,
/// SampleRate and NumChannels must be changed together if the audio sent differs.
/// </summary>
public sealed class SonioxStartConfig
{
    [JsonPropertyName("api_key")]
    public string ApiKey { get; set; } = string.Empty;

    [JsonPropertyName("model")]
    public string Model { get; set; } = "stt-rt-v4";

    [JsonPropertyName("audio_format")]
    public string AudioFormat { get; set; } = "pcm_s16le";

    [JsonPropertyName("sample_rate")]
    public int SampleRate { get; set; } = 16_000;

    [JsonPropertyName("num_channels")]
    public int NumChannels { get; set; } = 1;

    [JsonPropertyName("enable_language_identification")]
    public bool EnableLanguageIdentification { get; set; } = true;

    [JsonPropertyName("enable_endpoint_detection")]
    public bool EnableEndpointDetection { get; set; } = true;

    /// <summary>
    /// Each instance gets its own new list, so adding or removing hint codes on one config does not
    /// affect another.
    /// </summary>
    [JsonPropertyName("language_hints")]
    public List<string> LanguageHints { get; set; } = new() { "en", "ja", "ko", "zh", "th" };

    /// <summary>
    /// Serialized as a nested object under "translation", which by default requests one-way
    /// translation with target "th".
    /// </summary>
    [JsonPropertyName("translation")]
    public SonioxTranslationConfig Translation { get; set; } = new();
}

public sealed class SonioxTranslationConfig
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "one_way";

    [JsonPropertyName("target_language")]
    public string TargetLanguage { get; set; } = "th";
}

/// <summary>
/// Every field except Tokens is nullable, so a frame that omits a timing or error field
/// deserializes to null rather than to zero.
/// </summary>
public sealed class SonioxTokenFrame
{
    [JsonPropertyName("tokens")]
    public List<SonioxToken> Tokens { get; set; } = new();

    [JsonPropertyName("final_audio_proc_ms")]
    public int? FinalAudioProcMs { get; set; }

    [JsonPropertyName("total_audio_proc_ms")]
    public int? TotalAudioProcMs { get; set; }

    [JsonPropertyName("error_code")]
    public int? ErrorCode { get; set; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// The short keys i, s, e, src, th and conf are the serialized form, so previously written entries
/// only read back while these strings stay unchanged.
/// </summary>
public sealed class CachedSubtitleEntry
{
    [JsonPropertyName("i")]
    public int Index { get; set; }
    [JsonPropertyName("s")]
    public int StartMs { get; set; }
    [JsonPropertyName("e")]
    public int EndMs { get; set; }
    [JsonPropertyName("src")]
    public string OriginalText { get; set; } = string.Empty;
    [JsonPropertyName("th")]
    public string ThaiText { get; set; } = string.Empty;
    [JsonPropertyName("conf")]
    public double Confidence { get; set; }
}

/// <summary>
/// Every field except Hit is nullable, so a response carrying only "hit" still deserializes, and
/// readers must null-check the version, quality and URLs.
/// </summary>
public sealed class SpeechCacheLookupResponse
{
    [JsonPropertyName("hit")]
    public bool Hit { get; set; }

    [JsonPropertyName("cache_id")]
    public string? CacheId { get; set; }

    [JsonPropertyName("version")]
    public int? Version { get; set; }

    [JsonPropertyName("cache_quality")]
    public double? CacheQuality { get; set; }

    [JsonPropertyName("manifest_url")]
    public string? ManifestUrl { get; set; }

    [JsonPropertyName("package_url")]
    public string? PackageUrl { get; set; }

    [JsonPropertyName("confidence")]
    public double? Confidence { get; set; }
}

public sealed class CreditBalanceResponse
{
    [JsonPropertyName("balance")]
    public double Balance { get; set; }

    [JsonPropertyName("lifetime_granted")]
    public double LifetimeGranted { get; set; }

    [JsonPropertyName("lifetime_spent")]
    public double LifetimeSpent { get; set; }
}

public sealed class StartPlaybackResponse
{
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = string.Empty;

    [JsonPropertyName("playback_token")]
    public string PlaybackToken { get; set; } = string.Empty;

    /// <summary>
    /// A non-nullable int, so if the response omits this field it stays 0.
    /// </summary>
    [JsonPropertyName("heartbeat_interval_seconds")]
    public int HeartbeatIntervalSeconds { get; set; }

    [JsonPropertyName("credit_rate_per_minute")]
    public double CreditRatePerMinute { get; set; }

    [JsonPropertyName("balance")]
    public double Balance { get; set; }
}

public sealed class StopPlaybackResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("balance")]
    public double Balance { get; set; }

    [JsonPropertyName("charged_seconds")]
    public int ChargedSeconds { get; set; }

    [JsonPropertyName("charged_credits")]
    public double ChargedCredits { get; set; }
}

public sealed class CreditEstimateResponse
{
    [JsonPropertyName("credits_required")]
    public double CreditsRequired { get; set; }

    [JsonPropertyName("balance")]
    public double Balance { get; set; }

    /// <summary>
    /// CanUse is taken as sent by the server, not computed here from CreditsRequired and Balance.
    /// </summary>
    [JsonPropertyName("can_use")]
    public bool CanUse { get; set; }
}
