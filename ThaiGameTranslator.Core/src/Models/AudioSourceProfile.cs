/*
 * AudioSettings is the JSON-saved form, which stores the audio mode as a plain string.
 * AudioSourceProfile has no JSON names; it uses the AudioCaptureMode enum and optional device and
 * process identifiers.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

public sealed class AudioSettings
{
   // Null by default; stays null until the user picks a specific language.
   [JsonPropertyName("language_hint")]
   public string? LanguageHint { get; set; }

   [JsonPropertyName("audio_mode")]
   public string AudioMode { get; set; } = "SystemAudio";
}

public sealed class AudioSourceProfile
{
   public AudioCaptureMode AudioMode { get; set; } = AudioCaptureMode.SystemAudio;

   public string? DeviceId { get; set; }

   public string? DeviceName { get; set; }

   public int? ProcessId { get; set; }

   public string? ProcessName { get; set; }

   public string? LanguageHint { get; set; }

   /// <summary>
   /// A profile is disabled until this flag is set.
   /// </summary>
   public bool IsEnabled { get; set; }
}
