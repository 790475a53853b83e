/*
 * Text-similarity options read from or written to JSON under snake_case names. The defaults are a
 * 0.92 threshold, normalisation and whitespace/punctuation skipping both on, and a short-text
 * cutoff of 8.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

public sealed class OcrTextSimilaritySettings
{
    [JsonPropertyName("text_similarity_threshold")]
    public double TextSimilarityThreshold { get; set; } = 0.920;

    [JsonPropertyName("normalize_before_compare")]
    public bool NormalizeBeforeCompare { get; set; } = true;

    [JsonPropertyName("ignore_whitespace_and_punctuation")]
    public bool IgnoreWhitespaceAndPunctuation { get; set; } = true;

    [JsonPropertyName("short_text_length_cutoff")]
    public int ShortTextLengthCutoff { get; set; } = 8;
}
