using System.Text.Json.Nodes;

namespace ThaiGameTranslator.Mac.Services.Native;

/// <summary>
/// The knobs that are worth turning per title. Everything is optional.
/// </summary>
public sealed record NativeOcrOptions
{
    /// <summary>
    /// Ordered preference list, e.g. <c>["th-TH", "en-US"]</c>. Vision refuses
    /// the whole request if any entry is unsupported, so callers should build
    /// this from <see cref="ThaiGameTranslator.Mac.Capture.LanguageModel"/>'s
    /// <c>SupportedIds()</c> rather than hard-code it.
    /// </summary>
    public IReadOnlyList<string>? Languages { get; init; }

    /// <summary>
    /// Fast unless set; the ThaiEnglishAccurate preset overrides it.
    /// </summary>
    public NativeOcrLevel Level { get; init; } = NativeOcrLevel.Fast;

    /// <summary>
    /// Let Vision add languages it thinks it sees. Off by default: against a
    /// known Thai+English source it mostly introduces noise.
    /// </summary>
    public bool? AutoDetect { get; init; }

    /// <summary>
    /// 0.0..1.0. Observations below this are dropped.
    /// </summary>
    public double? MinConfidence { get; init; }

    /// <summary>
    /// Vision's dictionary-based post-correction. Helps English, mangles some
    /// Thai proper names; off by default so a translation dictionary lookup
    /// doesn't first get its source text "corrected" to a near-miss.
    /// </summary>
    public bool? LanguageCorrection { get; init; }

    /// <summary>
    /// Smallest glyph height to pay for, as a fraction of image height. Raising
    /// it speeds up OCR and removes tiny HUD noise at the cost of dropping small
    /// text.
    /// </summary>
    public double? MinTextHeight { get; init; }

    /// <summary>
    /// Languages only; Level stays Fast, so this preset trades Thai line accuracy for speed.
    /// </summary>
    public static NativeOcrOptions ThaiEnglish { get; } = new()
    {
        Languages = ["th-TH", "en-US"],
    };

    /// <summary>
    /// Thai glyphs are narrow-bodied with vertical stacking and nearly
    /// identical descender shapes — its Fast layout scanner misjoins Thai
    /// lines and drops low-contrast text over art backgrounds. Production
    /// callers set <see cref="NativeOcrLevel.Accurate"/>; Accurate keeps the
    /// detector's per-word geometry aligned to individual Thai lines.
    /// </summary>
    public static NativeOcrOptions ThaiEnglishAccurate { get; } = new()
    {
        Languages = ["th-TH", "en-US"],
        Level = NativeOcrLevel.Accurate,
    };

    /// <summary>
    /// Like the capture request, unset options are omitted so the helper's own defaults apply; only
    /// "level" is always written.
    /// </summary>
    internal void WriteTo(JsonObject o)
    {
        // An empty list is treated as null and sends no "langs" key, since an empty preference
        // list would give Vision nothing to recognise.
        if (Languages is { Count: > 0 } langs)
        {
            JsonArray arr = new();
            foreach (string l in Languages)
            {
                arr.Add(l);
            }
            o["langs"] = (JsonNode)arr;
        }

        // Any level other than Fast is written as "accurate", so a new enum member would silently
        // map there.
        o["level"] = (JsonNode)(Level == NativeOcrLevel.Fast ? "fast" : "accurate");

        if (AutoDetect is { } auto)
        {
            o["autoDetect"] = (JsonNode)auto;
        }

        // Sent as given, with no clamp to the 0.0..1.0 range.
        if (MinConfidence is { } c)
        {
            o["minConfidence"] = (JsonNode)c;
        }

        if (LanguageCorrection is { } lc)
        {
            o["languageCorrection"] = (JsonNode)lc;
        }

        // A fraction of image height, so 0.02 on a 1080-pixel image skips glyphs under about 21.6
        // pixels tall.
        if (MinTextHeight is { } min)
        {
            o["minTextHeight"] = (JsonNode)min;
        }
    }
}
