/*
 * Maps the local OCR quality and preprocess enums to and from JSON, and defines the capture
 * rectangle with fixed lowercase keys. Each converter's Read accepts either a numeric token, which
 * is cast straight to the enum, or a string token, which is trimmed and lower-cased before it is
 * matched against a name or alias. Strings that match nothing resolve to Auto instead of failing.
 * Each Write emits a canonical lower-case string, so numeric input and aliases are normalised the
 * next time the value is serialised.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>JSON quality token: number or name; unknown names fall back to auto.</summary>
public sealed class BrowserOcrLocalQualityJsonConverter : JsonConverter<BrowserOcrLocalQuality>
{
    public override BrowserOcrLocalQuality Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Numeric tokens skip name matching and the integer is cast directly, so a number with no
        // named member still yields that raw enum value.
        if (reader.TokenType == JsonTokenType.Number)
        {
            return (BrowserOcrLocalQuality)reader.GetInt32();
        }

        // A JSON null gives a null string, which becomes empty and so falls to Auto. Matching
        // ignores case and surrounding whitespace, so " FAST " becomes "fast".
        string raw = (reader.GetString() ?? string.Empty).Trim().ToLowerInvariant();
        return raw switch
        {
            "fast" => BrowserOcrLocalQuality.Fast,
            "balanced" => BrowserOcrLocalQuality.Balanced,
            "accurate" => BrowserOcrLocalQuality.Accurate,
            "auto" => BrowserOcrLocalQuality.Auto,
            _ => BrowserOcrLocalQuality.Auto,
        };
    }

    public override void Write(Utf8JsonWriter writer, BrowserOcrLocalQuality value, JsonSerializerOptions options)
    {
        // Auto and any value without a named member both serialise as "auto", so an unnamed
        // numeric value read earlier does not survive a round trip.
        string token = value switch
        {
            BrowserOcrLocalQuality.Fast => "fast",
            BrowserOcrLocalQuality.Balanced => "balanced",
            BrowserOcrLocalQuality.Accurate => "accurate",
            _ => "auto",
        };
        writer.WriteStringValue(token);
    }
}

/// <summary>JSON preprocess token: number or name (with aliases); unknown names fall back to auto.</summary>
public sealed class BrowserOcrPreprocessModeJsonConverter : JsonConverter<BrowserOcrPreprocessMode>
{
    public override BrowserOcrPreprocessMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
        {
            return (BrowserOcrPreprocessMode)reader.GetInt32();
        }

        // Same normalisation as the quality converter, so a null token ends as Auto.
        string raw = (reader.GetString() ?? string.Empty).Trim().ToLowerInvariant();
        // Several aliases map to one mode. For example, "Manga_Panel" lowers to "manga_panel" and
        // yields WhiteTextBlackBg, which Write later emits as "white_text_black_bg".
        return raw switch
        {
            "none" => BrowserOcrPreprocessMode.None,
            "auto" => BrowserOcrPreprocessMode.Auto,
            "web_text_light" or "light" => BrowserOcrPreprocessMode.WebTextLight,
            "dark" or "web_text_dark" => BrowserOcrPreprocessMode.WebTextDark,
            "japanese_novel" or "ja" or "japanese" => BrowserOcrPreprocessMode.JapaneseNovel,
            "small" or "small_text" => BrowserOcrPreprocessMode.SmallText,
            "raw" => BrowserOcrPreprocessMode.Raw,
            "upscale_3x_light" or "upscale3x" => BrowserOcrPreprocessMode.Upscale3xLight,
            "threshold" or "threshold_light" => BrowserOcrPreprocessMode.ThresholdLight,
            "threshold_dark" or "threshold_invert" => BrowserOcrPreprocessMode.ThresholdDark,
            "white_on_black" or "white_text_black_bg" or "manga_panel" => BrowserOcrPreprocessMode.WhiteTextBlackBg,
            "speech_bubble" or "manga_bubble" or "bubble" => BrowserOcrPreprocessMode.MangaBubble,
            "subtitle" or "subtitles" or "burn_in" => BrowserOcrPreprocessMode.Subtitle,
            "english_panel" or "manga_en" or "manga_english_panel" => BrowserOcrPreprocessMode.MangaEnglishPanel,
            _ => BrowserOcrPreprocessMode.Auto,
        };
    }

    public override void Write(Utf8JsonWriter writer, BrowserOcrPreprocessMode value, JsonSerializerOptions options)
    {
        // Only the canonical name of each mode is written, never an alias, and Auto and unnamed
        // values write "auto".
        string token = value switch
        {
            BrowserOcrPreprocessMode.None => "none",
            BrowserOcrPreprocessMode.WebTextLight => "web_text_light",
            BrowserOcrPreprocessMode.WebTextDark => "web_text_dark",
            BrowserOcrPreprocessMode.JapaneseNovel => "japanese_novel",
            BrowserOcrPreprocessMode.SmallText => "small_text",
            BrowserOcrPreprocessMode.Raw => "raw",
            BrowserOcrPreprocessMode.Upscale3xLight => "upscale_3x_light",
            BrowserOcrPreprocessMode.ThresholdLight => "threshold_light",
            BrowserOcrPreprocessMode.ThresholdDark => "threshold_dark",
            BrowserOcrPreprocessMode.WhiteTextBlackBg => "white_text_black_bg",
            BrowserOcrPreprocessMode.MangaBubble => "manga_bubble",
            BrowserOcrPreprocessMode.Subtitle => "subtitle",
            BrowserOcrPreprocessMode.MangaEnglishPanel => "manga_english_panel",
            _ => "auto",
        };
        writer.WriteStringValue(token);
    }
}

/// <summary>Rectangle for local OCR capture.</summary>
public sealed record BrowserOcrRect
{
    /// <summary>
    /// Explicit property names fix the lowercase keys whatever naming policy the serializer uses.
    /// The four values are plain integers with no bounds applied here.
    /// </summary>
    [JsonPropertyName("x")]
    public int X { get; init; }

    [JsonPropertyName("y")]
    public int Y { get; init; }

    [JsonPropertyName("width")]
    public int Width { get; init; }

    [JsonPropertyName("height")]
    public int Height { get; init; }
}
