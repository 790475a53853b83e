/*
 * Records which source language is in effect for one capture source, serialized to JSON under
 * snake_case names, with its detection details, the OCR model pair and page or window context. The
 * static ResolveEffectiveLang picks the language to use from a user setting and a detected value.
 */
using System;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

public sealed record ActiveSourceLanguageState
{
   [JsonPropertyName("source_key")]
   public required string SourceKey { get; init; }

   [JsonPropertyName("source_kind")]
   public required string SourceKind { get; init; }

   [JsonPropertyName("source_lang")]
   public string SourceLang { get; init; } = "auto";

   [JsonPropertyName("detected_lang")]
   public string DetectedLang { get; init; } = "auto";

   [JsonPropertyName("effective_lang")]
   public string EffectiveLang { get; init; } = "auto";

   [JsonPropertyName("lang_source")]
   public string LangSource { get; init; } = "fallback";

   [JsonPropertyName("confidence")]
   public double Confidence { get; init; }

   [JsonPropertyName("selected_det_model")]
   public string SelectedDetModel { get; init; } = "ppocrv5_mobile_det";

   [JsonPropertyName("selected_rec_model")]
   public string SelectedRecModel { get; init; } = "ppocrv5_mobile_rec";

   [JsonPropertyName("page_url")]
   public string? PageUrl { get; init; }

   [JsonPropertyName("page_title")]
   public string? PageTitle { get; init; }

   [JsonPropertyName("tab_id")]
   public int? TabId { get; init; }

   [JsonPropertyName("window_handle")]
   public string? WindowHandle { get; init; }

   /// <summary>
   /// Both timestamps default to the UTC time at which the instance is constructed, so a JSON
   /// document without them gets that moment rather than a stored one.
   /// </summary>
   [JsonPropertyName("detected_at")]
   public DateTimeOffset DetectedAt { get; init; } = DateTimeOffset.UtcNow;

   [JsonPropertyName("last_used_at")]
   public DateTimeOffset LastUsedAt { get; init; } = DateTimeOffset.UtcNow;

   [JsonPropertyName("version")]
   public int Version { get; init; } = 1;

   /// <summary>
   /// The order is fixed: a concrete user choice wins, then a usable detection, then fallback. For
   /// example, user "auto" with detected " ja " returns "ja", and user "AUTO" with detected "und"
   /// returns "auto".
   /// </summary>
   public static string ResolveEffectiveLang(string? userSourceLang, string? detectedLang, string fallback = "auto")
   {
      // Null, blank or any casing of "auto" means the user made no choice.
      if (!string.IsNullOrWhiteSpace(userSourceLang) && !string.Equals(userSourceLang, "auto", StringComparison.OrdinalIgnoreCase))
      {
         return userSourceLang.Trim();
      }

      // Detection is ignored when it is blank or one of "auto", "unknown" or "und", in any casing.
      if (!string.IsNullOrWhiteSpace(detectedLang)
          && !string.Equals(detectedLang, "auto", StringComparison.OrdinalIgnoreCase)
          && !string.Equals(detectedLang, "unknown", StringComparison.OrdinalIgnoreCase)
          && !string.Equals(detectedLang, "und", StringComparison.OrdinalIgnoreCase))
      {
         return detectedLang.Trim();
      }

      return fallback;
   }
}
