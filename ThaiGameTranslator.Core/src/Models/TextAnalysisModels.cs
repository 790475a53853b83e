/*
 * Holds the data shapes and lookup tables for text analysis and translation modes.
 * TextAnalysisResult carries one analysis outcome, and TextAnalysisResultFactory.Identity builds a
 * pass-through result when no real analysis runs. TextAnalysisSettings is bound from snake_case
 * JSON keys. TextAnalysisBudgetMap turns an OCR performance mode into an analysis budget.
 * TranslationModeMap turns a translation mode into its display and cost profile, and parses stored
 * ids back into modes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models
{
    /// <summary>
    /// Optional members default to the weakest claim: no correction, heuristic quality marked
    /// fallback, lightweight built-in capability and no dictionary loaded. The list parameters
    /// default to null here, whereas Identity passes empty arrays.
    /// </summary>
    public sealed record TextAnalysisResult(
        string NormalizedText,
        string DetectedLang,
        IReadOnlyList<AnalyzedToken> Tokens,
        string CacheKeyText,
        double Confidence,
        string AnalyzerProvider,
        string? CorrectedText = null,
        IReadOnlyList<GlossaryMatch>? GlossaryMatches = null,
        IReadOnlyList<DictionaryHint>? DictionaryHints = null,
        long AnalysisMs = 0,
        bool AnalyzerCacheHit = false,
        AnalyzerCapability Capability = AnalyzerCapability.BuiltInLightweight,
        string Quality = "fallback",
        bool IsHeuristic = true,
        bool DictionaryLoaded = false);

    public static class TextAnalysisResultFactory
    {
        /// <summary>
        /// Builds a result that keeps the given text untouched: no tokens, full 1.0 confidence, no
        /// correction, empty glossary and hint arrays, zero analysis time and no cache hit. Because
        /// the lists are empty rather than null, callers can iterate them without null checks.
        /// </summary>
        public static TextAnalysisResult Identity(
            string normalizedText,
            string detectedLang,
            string cacheKeyText,
            string analyzerProvider = "null")
            => new(
                normalizedText, detectedLang, Array.Empty<AnalyzedToken>(), cacheKeyText,
                1.0, analyzerProvider, null, Array.Empty<GlossaryMatch>(),
                Array.Empty<DictionaryHint>(), 0, false,
                AnalyzerCapability.BuiltInLightweight, "fallback", true, false);
    }

    public sealed class TextAnalysisSettings
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; } = true;

        [JsonPropertyName("japanese_enabled")]
        public bool JapaneseEnabled { get; set; } = true;

        [JsonPropertyName("chinese_enabled")]
        public bool ChineseEnabled { get; set; } = true;

        [JsonPropertyName("english_lemmatization_enabled")]
        public bool EnglishLemmatizationEnabled { get; set; } = true;

        [JsonPropertyName("japanese_dictionary_path")]
        public string? JapaneseDictionaryPath { get; set; }

        [JsonPropertyName("chinese_dictionary_path")]
        public string? ChineseDictionaryPath { get; set; }

        /// <summary>
        /// The default capacity of 5000 entries stays in place when the JSON omits this key, since
        /// System.Text.Json leaves initializer values for absent properties.
        /// </summary>
        [JsonPropertyName("analyzer_cache_capacity")]
        public int AnalyzerCacheCapacity { get; set; } = 5000;
    }

    public static class TextAnalysisBudgetMap
    {
        /// <summary>
        /// Only Balanced and Accurate get the Full budget; Fast and any value without its own arm
        /// fall through to Minimal.
        /// </summary>
        public static TextAnalysisBudget For(OcrPerformanceMode mode) => mode switch
        {
            OcrPerformanceMode.Fast => TextAnalysisBudget.Minimal,
            OcrPerformanceMode.Balanced => TextAnalysisBudget.Full,
            OcrPerformanceMode.Accurate => TextAnalysisBudget.Full,
            _ => TextAnalysisBudget.Minimal,
        };
    }
    /// <summary>Display/cost model for the user-visible translation modes.</summary>
    public sealed record TranslationModeProfile(
        TranslationMode Mode,
        string Id,
        string DisplayNameThai,
        double Cost,
        int CharCap,
        bool UsesCloudOcr,
        bool UsesAiRefine,
        string HintTextThai);

    public static class TranslationModeMap
    {
        /// <summary>
        /// Each arm fills the profile positionally as mode, id, display name, cost, character cap,
        /// cloud OCR flag, AI refine flag and hint. For example, Smart costs 1.0 with a 4000
        /// character cap and uses AI refine but not cloud OCR. A mode with no arm, CloudFast among
        /// them, gets the GeneralFree profile, whose Mode field then reads GeneralFree.
        /// </summary>
        public static TranslationModeProfile For(TranslationMode mode) => mode switch
        {
            TranslationMode.GeneralFree => new(TranslationMode.GeneralFree, "general_free", "ใช้งานฟรี / ทั่วไป", 0.0, 500, false, false, "ใช้งานฟรี 0 เครดิต จำกัด 500 ตัวอักษร และไม่ปรับสำนวน"),
            TranslationMode.Fast => new(TranslationMode.Fast, "fast", "เร็ว (0.5 เครดิต)", 0.5, 4000, false, false, "ใช้ 0.5 เครดิต"),
            TranslationMode.Smart => new(TranslationMode.Smart, "smart", "ฉลาด (1 เครดิต)", 1.0, 4000, false, true, "ใช้ 1 เครดิต"),
            TranslationMode.CloudSmart => new(TranslationMode.CloudSmart, "cloud_smart", "เร็ว+แม่นยำ+ฉลาด (2 เครดิต)", 2.0, 4000, true, true, "ใช้ 2 เครดิต"),
            TranslationMode.BepInExFullGame => new(TranslationMode.BepInExFullGame, "bepinex_full_game", "แปลทั้งเกม", 0.0, 0, false, true, "\u0E41\u0E1B\u0E25\u0E17\u0E31\u0E49\u0E07\u0E40\u0E01\u0E21 \u2014 \u0E43\u0E0A\u0E49 BepInEx/Hook \u0E40\u0E1E\u0E37\u0E48\u0E2D\u0E41\u0E1B\u0E25\u0E02\u0E49\u0E2D\u0E04\u0E27\u0E32\u0E21\u0E43\u0E19\u0E40\u0E01\u0E21\u0E42\u0E14\u0E22\u0E15\u0E23\u0E07 \u0E40\u0E2B\u0E21\u0E32\u0E30\u0E01\u0E31\u0E1A\u0E40\u0E01\u0E21 Unity \u0E17\u0E35\u0E48\u0E23\u0E2D\u0E07\u0E23\u0E31\u0E1A (\u0E04\u0E34\u0E14\u0E15\u0E32\u0E21\u0E15\u0E31\u0E27\u0E2D\u0E31\u0E01\u0E29\u0E23)"),
            TranslationMode.GameFilePatch => new(TranslationMode.GameFilePatch, "game_file_patch", "แปลไฟล์เกม", 0.0, 0, false, true, "แปลไฟล์เกม — Patch ข้อความจากไฟล์เกม เหมาะกับเกมที่รองรับ Framework นี้"),
            TranslationMode.HookText => new(TranslationMode.HookText, "hook_text", "Hook Text", 1.0, 4000, false, false, "เริ่มแปล 1 ครั้ง ใช้ 1 เครดิต รวม 1,000 ตัวอักษรแรก\nถ้าแปลต่อเกิน 1,000 ตัวอักษร จะคิดเพิ่มครั้งละ 1 เครดิต\nเมื่อกดหยุด ระบบจะจบรอบแปล และโควตาตัวอักษรที่เหลือจะไม่ถูกยกไปครั้งถัดไป"),
            _ => For(TranslationMode.GeneralFree),
        };

        /// <summary>True for the two game-augment modes.</summary>
        public static bool IsGameOnlyMode(TranslationMode mode) =>
            mode is TranslationMode.BepInExFullGame or TranslationMode.GameFilePatch;

        /// <summary>Parses a stable settings id; unknown values fall back to the general free mode.</summary>
        public static TranslationMode FromId(string? id)
        {
            // Null, empty or whitespace-only ids all map to GeneralFree before any lowering is
            // attempted.
            if (string.IsNullOrWhiteSpace(id)) return TranslationMode.GeneralFree;
            // Matching ignores case but not padding: "Smart" parses as Smart, while " smart" with
            // a leading space matches no arm and yields GeneralFree.
            return id.ToLowerInvariant() switch
            {
                "general_free" => TranslationMode.GeneralFree,
                "fast" => TranslationMode.Fast,
                "smart" => TranslationMode.Smart,
                "cloud_fast" => TranslationMode.CloudFast,
                "cloud_smart" => TranslationMode.CloudSmart,
                "bepinex_full_game" => TranslationMode.BepInExFullGame,
                "game_file_patch" => TranslationMode.GameFilePatch,
                "hook_text" => TranslationMode.HookText,
                _ => TranslationMode.GeneralFree,
            };
        }
    }
}
