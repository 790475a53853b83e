using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Ocr.Models;
using ThaiGameTranslator.Ocr.Services;
using ThaiGameTranslator.Translate.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Desktop OCR translation pipeline.
///
/// Flow per frame:
///   1. Merge regions into lines, then filter them through OcrCandidateClassifier.
///   2. Collapse the remaining regions into unique normalized texts.
///   3. When the cloud is configured, send the unique texts in batches
///      (max 10 unique texts per request) via CloudTranslator.TranslateBatchAsync.
///   4. Expand the cloud map back to the OCR order, building one
///      TranslatedOcrRegion per region with the matching provider label.
///   5. Without a configured cloud, translate each region through the translation service.
/// </summary>
public sealed class OcrTranslationPipeline
{
    /// <summary>Maximum unique texts per cloud batch.</summary>
    private const int MaxBatchSize = 10;

    /// <summary>Per-chunk timeout used on debug-capture cloud calls.</summary>
    private static readonly TimeSpan DebugCaptureChunkTimeout = TimeSpan.FromSeconds(25);

    private readonly ITranslationService _translationService;
    private readonly CloudTranslator _cloud;
    private readonly OcrCandidateClassifier _classifier;
    private readonly OcrRegionMerger _merger;
    private readonly ILanguageDetectionService? _languageDetector;

    public OcrTranslationPipeline(ITranslationService translationService,
        CloudTranslator? cloud = null,
        OcrCandidateClassifier? classifier = null,
        OcrRegionMerger? merger = null,
        ILanguageDetectionService? languageDetector = null)
    {
        _translationService = translationService;
        // Stored with a null-forgiving operator, so a missing cloud is held as null; every use is
        // guarded by the null check in TranslateAllAsync.
        _cloud = cloud!;
        _classifier = classifier ?? new OcrCandidateClassifier();
        _merger = merger ?? new OcrRegionMerger();
        _languageDetector = languageDetector;
    }

    /// <summary>
    /// Translate a list of OCR regions into TranslatedOcrRegion results.
    /// Returns one result per (merged) region, in the same order,
    /// including skipped vs translated items so the renderer can decide whether to draw.
    /// </summary>
    public async Task<IReadOnlyList<TranslatedOcrRegion>> TranslateAllAsync(
        IReadOnlyList<OcrTextRegion> regions,
        StyleProfile styleProfile,
        CancellationToken ct = default)
    {
        // An empty input returns an empty array without touching the merger, classifier or cloud.
        if (regions.Count == 0)
            return Array.Empty<TranslatedOcrRegion>();

        // Merge fragment regions into line-level paragraphs BEFORE classification;
        // on failure the raw regions are used.
        if (regions.Count > 1)
        {
            // Merging is best effort: any exception leaves the unmerged regions in place, so
            // indices below refer to whichever list survives.
            try
            {
                regions = _merger.MergeIntoLines(regions);
            }
            catch
            {
            }
        }

        // A null style profile becomes an empty style id, which is stamped on every output region.
        var styleId = styleProfile?.Id ?? string.Empty;

        // 1) Classify all regions.
        var output = new TranslatedOcrRegion[regions.Count];
        // Decisions are kept per index so the translation steps can reuse each NormalizedText
        // without classifying again.
        var decisions = new OcrCandidateDecision[regions.Count];
        var validIndices = new List<int>(regions.Count);
        for (var i = 0; i < regions.Count; i++)
        {
            var decision = _classifier.Decide(regions[i]);
            decisions[i] = decision;
            // Every index lands in exactly one place: the valid list, or a skipped entry written
            // now. Valid slots stay null until step 3 fills them.
            if (decision.ShouldTranslate)
                validIndices.Add(i);
            else
                output[i] = BuildSkippedRegion(regions[i], decision, styleId);
        }

        // If everything was skipped, no detector, cloud or translation call is made.
        if (validIndices.Count == 0)
            return output;

        // 2) Collapse duplicates.
        var uniqueToIndices = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        // Grouping uses ordinal comparison of the normalized text. Three regions that all
        // normalize to "OK" become one key with three indices, so the cloud sees "OK" once.
        foreach (var idx in validIndices)
        {
            var key = decisions[idx].NormalizedText;
            if (!uniqueToIndices.TryGetValue(key, out var group))
                uniqueToIndices[key] = group = new List<int>();
            group.Add(idx);
        }

        // 3) Cloud batches via CloudTranslator, otherwise per-region translation.
        if (_cloud is not null && _cloud.IsConfigured)
        {
            // The cloud path translates each unique key once. The local path below translates
            // every valid region separately, so it does not collapse duplicates.
            await TranslateUniqueViaCloudAsync(uniqueToIndices, regions, decisions, output, styleId, ct)
                .ConfigureAwait(false);
        }
        else
        {
            await TranslateValidPerRegionAsync(validIndices, regions, decisions, output, styleProfile, styleId, ct)
                .ConfigureAwait(false);
        }

        return output;
    }

    private async Task TranslateUniqueViaCloudAsync(
        Dictionary<string, List<int>> uniqueToIndices,
        IReadOnlyList<OcrTextRegion> regions,
        OcrCandidateDecision[] decisions,
        TranslatedOcrRegion[] output,
        string styleId,
        CancellationToken ct)
    {
        // Detect the source language per unique key so the cloud request carries
        // the detected language code, confidence and ambiguity flag. Detector
        // failures (other than cancellation) leave the key without a result.
        var uniqueKeys = uniqueToIndices.Keys.ToList();
        // A key maps to null when detection threw. Without a detector the dictionary stays empty,
        // and the lookups below yield null fields.
        var langByKey = new Dictionary<string, LanguageDetectionResult?>(StringComparer.Ordinal);
        if (_languageDetector is not null)
        {
            foreach (var key in uniqueKeys)
            {
                LanguageDetectionResult? det = null;
                try
                {
                    // Detection runs one key at a time. Only cancellation escapes; any other
                    // failure is swallowed so one bad key cannot stop the batch.
                    det = await _languageDetector.DetectAsync(key, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch { det = null; }
                langByKey[key] = det;
            }
        }

        // Build cloud batch items — one per unique text.
        var cloudItems = new List<CloudTranslationItem>(uniqueKeys.Count);
        for (var ci = 0; ci < uniqueKeys.Count; ci++)
        {
            var key = uniqueKeys[ci];
            langByKey.TryGetValue(key, out var det);
            // The first region of the group supplies the OCR confidence for the whole key.
            var firstIndex = uniqueToIndices[key].Count > 0 ? uniqueToIndices[key][0] : 0;
            var region = firstIndex < regions.Count ? regions[firstIndex] : null;
            // OCR confidence of zero or below is sent as null rather than 0.
            var detectedConf = (region?.Confidence ?? 0) > 0 ? region!.Confidence : (double?)null;
            // ClientId "ocr-{ci}" encodes the position in uniqueKeys; the mapping loop rebuilds
            // the same id to find each result.
            cloudItems.Add(new CloudTranslationItem(
                ClientId: $"ocr-{ci}",
                SourceText: key,
                NormalizedSourceText: key,
                SourceLang: det?.LanguageCode,
                SourceLangConfidence: det?.Confidence,
                IsSourceLangAmbiguous: det?.IsAmbiguous,
                TextSourceType: "debug_capture_ocr",
                OcrConfidence: detectedConf,
                IsTranslatable: true,
                ContextHint: InferDebugContextHint(key)));
        }

        // Send in chunks of MaxBatchSize via CloudTranslator.
        var byClientId = (await SendInChunksAsync(cloudItems, styleId, ct).ConfigureAwait(false))
            .ToDictionary(r => r.ClientId);

        for (var ci = 0; ci < uniqueKeys.Count; ci++)
        {
            // A result missing from the response leaves res null. It then gets an empty label, the
            // Mock source and "-" as its text.
            byClientId.TryGetValue($"ocr-{ci}", out var res);
            var providerLabel = MapProviderLabel(res?.Provider);
            var src = MapSource(res?.Provider, res?.Cache);
            // Invalid provider markers and empty translations both render as "-". The text of a
            // timeout fallback is therefore hidden here even though it carries the source text.
            var translatedText = IsInvalidProvider(res?.Provider)
                ? "-"
                : string.IsNullOrEmpty(res?.TranslatedText) ? "-" : res!.TranslatedText;

            var key = uniqueKeys[ci];
            // The single result is copied to every region in the group, and each output keeps its
            // own text, box and confidence.
            foreach (var idx in uniqueToIndices[key])
            {
                var r = regions[idx];
                output[idx] = new TranslatedOcrRegion
                {
                    OriginalText = r.Text,
                    NormalizedText = decisions[idx].NormalizedText,
                    SourceText = r.Text,
                    TranslatedText = translatedText,
                    X = r.X, Y = r.Y, Width = r.Width, Height = r.Height,
                    Confidence = r.Confidence,
                    TranslationSource = src,
                    StyleId = styleId,
                    IsSkipped = false,
                    SkipReason = string.Empty,
                    ProviderLabel = providerLabel,
                    Provider = res?.Provider ?? string.Empty,
                    Cache = res?.Cache ?? string.Empty
                };
            }
        }
    }

    /// <summary>
    /// Translate each valid region through the translation service. A failed call keeps
    /// the source text and marks the region as Mock; cancellation propagates.
    /// </summary>
    private async Task TranslateValidPerRegionAsync(
        List<int> validIndices,
        IReadOnlyList<OcrTextRegion> regions,
        OcrCandidateDecision[] decisions,
        TranslatedOcrRegion[] output,
        StyleProfile styleProfile,
        string styleId,
        CancellationToken ct)
    {
        foreach (var idx in validIndices)
        {
            // Cancellation is checked before each region, so regions already translated are kept
            // only until the exception leaves this method.
            ct.ThrowIfCancellationRequested();
            var region = regions[idx];

            string translatedText;
            TranslationSource src;
            try
            {
                // This path sends the raw region text, not the normalized key that the cloud path
                // uses.
                var result = await _translationService.TranslateAsync(new TranslationRequest
                {
                    SourceText = region.Text,
                    StyleProfile = styleProfile
                }, ct).ConfigureAwait(false);
                translatedText = result.TranslatedText;
                src = result.Source;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // On failure the region shows its own source text, marked as Mock.
                translatedText = region.Text;
                src = TranslationSource.AiMock;
            }

            output[idx] = new TranslatedOcrRegion
            {
                OriginalText = region.Text,
                NormalizedText = decisions[idx].NormalizedText,
                SourceText = region.Text,
                TranslatedText = translatedText,
                X = region.X, Y = region.Y, Width = region.Width, Height = region.Height,
                Confidence = region.Confidence,
                TranslationSource = src,
                StyleId = styleId,
                IsSkipped = false,
                SkipReason = string.Empty,
                ProviderLabel = MapEnumToLabel(src),
                Provider = string.Empty,
                Cache = string.Empty
            };
        }
    }

    /// <summary>
    /// Client-side timeout fallback: one result per input item, in the same order, with
    /// the source text as the translated text and the "timeout" / "none" markers.
    /// </summary>
    public static IReadOnlyList<CloudTranslationResult> BuildTimeoutFallback(
        IReadOnlyList<CloudTranslationItem> items)
    {
        // Ids and order match the input one-to-one, so callers can look results up by ClientId.
        var list = new List<CloudTranslationResult>(items.Count);
        foreach (var item in items)
        {
            list.Add(new CloudTranslationResult(
                ClientId: item.ClientId,
                SourceText: item.SourceText,
                TranslatedText: item.SourceText,
                Provider: "timeout",
                Cache: "none",
                SaveLocal: false));
        }
        return list;
    }

    /// <summary>
    /// Send the items via CloudTranslator: lists up to MaxBatchSize go as one batch,
    /// larger lists in chunks of MaxBatchSize with results combined in order.
    /// On external cancellation the missing items get the timeout fallback.
    /// </summary>
    private async Task<IReadOnlyList<CloudTranslationResult>> SendInChunksAsync(
        List<CloudTranslationItem> items,
        string styleId,
        CancellationToken ct)
    {
        // An empty list short-circuits without any cloud call.
        if (items.Count == 0) return Array.Empty<CloudTranslationResult>();

        // Ten items or fewer go out as one request; eleven items go out as two chunks of 10 and 1.
        if (items.Count <= MaxBatchSize)
        {
            // Single request for small lists.
            try
            {
                // Each call gets its own 25-second timeout and is also tied to the caller's token.
                return await _cloud.TranslateBatchAsync(
                    items,
                    styleId: styleId,
                    perChunkTimeout: DebugCaptureChunkTimeout,
                    ct: ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The fallback replaces the result only when the caller's token is cancelled. An
                // OperationCanceledException caused only by the per-call timeout passes this
                // filter by and propagates.
                return BuildTimeoutFallback(items);
            }
        }

        // Chunked: send in batches, combine results in the same order.
        var combined = new List<CloudTranslationResult>(items.Count);
        for (var offset = 0; offset < items.Count; offset += MaxBatchSize)
        {
            // Cancellation is checked between chunks as well as during them, so a cancel after
            // chunk 1 still yields a result for every item.
            if (ct.IsCancellationRequested)
            {
                // Backfill the remaining tail with the timeout fallback so every
                // input item has a result.
                for (var i = offset; i < items.Count; i++)
                {
                    var itemSafe = items[i];
                    combined.Add(new CloudTranslationResult(
                        ClientId: itemSafe.ClientId,
                        SourceText: itemSafe.SourceText,
                        TranslatedText: itemSafe.SourceText,
                        Provider: "timeout",
                        Cache: "none",
                        SaveLocal: false));
                }
                return combined;
            }

            // The last chunk may be short: 23 items give chunks of 10, 10 and 3.
            var chunkSize = Math.Min(MaxBatchSize, items.Count - offset);
            var chunk = items.GetRange(offset, chunkSize);
            try
            {
                var chunkResults = await _cloud.TranslateBatchAsync(
                    chunk,
                    styleId: styleId,
                    perChunkTimeout: DebugCaptureChunkTimeout,
                    ct: ct).ConfigureAwait(false);
                // Results are appended in response order. The caller looks them up by ClientId, so
                // order only matters for the count.
                combined.AddRange(chunkResults);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Client-side cancellation; preserve any chunks we already received and
                // synthesize fallback for the rest so the caller's mapping loop has
                // entries for every input item.
                for (var i = offset; i < items.Count; i++)
                {
                    var itemSafe = items[i];
                    // The chunk that was in flight and every later chunk get fallback entries.
                    // Chunks that already finished keep their real results.
                    combined.Add(new CloudTranslationResult(
                        ClientId: itemSafe.ClientId,
                        SourceText: itemSafe.SourceText,
                        TranslatedText: itemSafe.SourceText,
                        Provider: "timeout",
                        Cache: "none",
                        SaveLocal: false));
                }
                return combined;
            }
        }
        return combined;
    }

    /// <summary>
    /// Cheap heuristic: text ending in sentence punctuation is "dialogue",
    /// short text is "ui", everything else "unknown".
    /// </summary>
    private static string InferDebugContextHint(string text)
    {
        // Null or empty text is "unknown" rather than "ui", even though it is short.
        if (string.IsNullOrEmpty(text)) return "unknown";
        // Inspect the LAST non-space char so the suffix check works against
        // padded sentences (e.g. "I can't believe I'm here! ").
        for (var i = text.Length - 1; i >= 0; i--)
        {
            var ch = text[i];
            // Trailing whitespace is skipped; only the last visible character decides the dialogue
            // case.
            if (char.IsWhiteSpace(ch)) continue;
            // Both ASCII and full-width terminators count, so CJK sentence endings are also
            // treated as dialogue.
            bool isTerminal = ch == '.' || ch == '!' || ch == '?' || ch == '。' ||
                              ch == '！' || ch == '？';
            if (isTerminal) return "dialogue";
            // Any other last character stops the scan at once; earlier punctuation is never
            // considered.
            break;
        }
        // Length-based UI fallback.
        if (text.Length < 30) return "ui";
        return "unknown";
    }

    /// <summary>Build a skipped placeholder TranslatedOcrRegion.</summary>
    private static TranslatedOcrRegion BuildSkippedRegion(
        OcrTextRegion region,
        OcrCandidateDecision decision,
        string styleId) => new()
    {
        OriginalText = region.Text,
        NormalizedText = decision.NormalizedText,
        SourceText = region.Text,
        TranslatedText = string.Empty,
        X = region.X, Y = region.Y, Width = region.Width, Height = region.Height,
        Confidence = region.Confidence,
        TranslationSource = TranslationSource.AiMock,
        StyleId = styleId,
        IsSkipped = true,
        SkipReason = decision.Reason,
        ProviderLabel = string.Empty,
        Provider = string.Empty,
        Cache = string.Empty
    };

    // ── Mapping helpers ────

    /// <summary>
    /// Provider markers for results that carry no usable translation (skip, fallback,
    /// identity and error states). Such results are rendered as "-".
    /// </summary>
    internal static bool IsInvalidProvider(string? provider)
        => provider is "skip" or "error" or "empty" or "invalid_identity" or "untranslated"
            or "rate_limited" or "timeout" or "missing" or "pending" or "fallback"
            or "cloud_limit_skipped"
            || (provider is not null && provider.StartsWith("error:", StringComparison.Ordinal));

    /// <summary>
    /// Maps a backend provider marker to the label shown as the source of a
    /// translated result. Unknown providers are returned as they are.
    /// </summary>
    internal static string MapProviderLabel(string? provider)
    {
        // Null or empty gives an empty label, which is the same as a region with no result.
        if (string.IsNullOrEmpty(provider)) return string.Empty;

        // Local sources.
        if (provider == "local_dictionary") return "LocalDictionary";
        // The Pack prefix must be tested before the generic "local:" prefix, or packs would be
        // labelled LocalMemory.
        if (provider.StartsWith("local:Pack:", StringComparison.Ordinal)) return "LocalPack";
        if (provider.StartsWith("local:Cloud:", StringComparison.Ordinal)) return "LocalMemory";
        if (provider.StartsWith("local:", StringComparison.Ordinal)) return "LocalMemory";

        // Server cache layers — MUST stay distinct from local cache.
        if (provider is "cache" or "redis" or "mongo") return "ServerCache";

        // Live cloud providers (concrete + multi).
        if (provider == "deepl") return "CloudDeepL";
        // Provider names are matched exactly and case-sensitively, so a name in a different case
        // falls through to the raw-value return.
        if (provider == "gemini") return "CloudGemini";
        if (provider is "opentyphoon" or "typhoon") return "CloudOpenTyphoon";
        // Here provider is already known to be non-empty because of the check at the top.
        if (provider == "openai" || provider == "gpt" || provider!.StartsWith("gpt-", StringComparison.Ordinal)) return "CloudGPT";
        if (provider == "deepl+gemini") return "Cloud";

        // Canonical / dictionary.
        if (provider == "locked_term") return "LockedTerm";

        // Skipped sources.
        if (provider == "skip") return "Skipped";

        // Error states.
        if (provider == "error" || provider.StartsWith("error:", StringComparison.Ordinal)) return "Error";
        if (provider == "untranslated") return "Untranslated";
        if (provider == "invalid_identity") return "InvalidIdentity";
        if (provider == "timeout") return "Timeout";
        if (provider == "rate_limited") return "RateLimited";

        // Missing/empty/fallback.
        if (provider is "missing" or "fallback" or "empty") return "Fallback";

        // Pack-level skip (cloud budget hit).
        if (provider == "cloud_limit_skipped") return "CloudLimitSkipped";

        // Pending — caller still in flight.
        if (provider == "pending") return "Pending";

        // Unknown providers pass through unchanged, so new backend markers show up as raw labels.
        return provider;
    }

    // Label for results of the per-region translation path.
    internal static string MapEnumToLabel(TranslationSource src) => src switch
    {
        TranslationSource.LocalDictionary => "LocalDictionary",
        TranslationSource.Memory => "LocalMemory",
        TranslationSource.ExactLockedTerm => "LockedTerm",
        TranslationSource.TermReplacement => "LockedTerm",
        TranslationSource.Ai => "Cloud",
        TranslationSource.AiMock => "Mock",
        TranslationSource.InvalidIdentity => "InvalidIdentity",
        TranslationSource.Error => "Error",
        _ => string.Empty
    };

    internal static TranslationSource MapSource(string? provider, string? cache)
    {
        // A missing result counts as Mock, matching the "-" text shown for it.
        if (provider is null) return TranslationSource.AiMock;

        if (provider == "local_dictionary") return TranslationSource.LocalDictionary;

        // Local memory entries, including "local:Pack:" and "local:Cloud:", all count as Cache
        // here even though their labels differ.
        if (provider.StartsWith("local:", StringComparison.Ordinal)) return TranslationSource.Memory;
        if (provider == "locked_term") return TranslationSource.ExactLockedTerm;

        // Server cache layers (redis/mongo).
        if (provider == "cache" || cache is "redis" or "mongo") return TranslationSource.Memory;

        // Identity / error states must NEVER map to a normal translation source.
        if (provider == "invalid_identity") return TranslationSource.InvalidIdentity;
        if (provider == "error" || provider.StartsWith("error:", StringComparison.Ordinal))
            return TranslationSource.Error;
        if (provider == "untranslated") return TranslationSource.Error;

        // Timeout/rate-limit must NOT masquerade as a successful cloud translation.
        if (provider == "timeout" || provider == "rate_limited")
            return TranslationSource.Error;

        // Skip / fallback should never count as a successful translation — return
        // Mock. The skip marker is checked BEFORE the cloud fallback so a "skip"
        // result cannot collapse into Cloud.
        if (provider == "skip") return TranslationSource.AiMock;
        if (provider is "fallback" or "missing" or "empty") return TranslationSource.AiMock;

        // Anything not matched above is treated as a cloud translation, including unknown markers
        // and "cloud_limit_skipped" and "pending".
        return TranslationSource.Ai;
    }
}
