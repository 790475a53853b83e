#nullable enable

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Orchestrates the full translation pipeline for a single segment:
///
/// 1. ITranslationMemoryService.Find    → Memory (Thai only)
/// 2. TextNormalizer.Normalize          (always)
/// 3. LockedTermMatcher.TryMatchExact   → ExactLockedTerm (Thai only)
/// 4. CommonUiDictionary.TryLookup      → LocalDictionary (Thai only)
/// 5. IAiTranslationProvider.TranslateAsync (if configured)
///    → pass through LockedTermPostProcessor → Ai
///    On AI failure: fall through to TermReplacement
/// 6. LockedTermMatcher.ApplyTermReplacements → TermReplacement
/// 7. Error fallback
///
/// Backward compatibility:
///   - The no-arg constructor creates the service with no memory store,
///     no AI provider, and no dictionary, so existing code continues to work.
/// </summary>
public sealed class TranslationService : ITranslationService
{
    private readonly TextNormalizer _normalizer;
    private readonly LockedTermMatcher _matcher;
    private readonly ITranslationMemoryService? _memory;

    // ---------------------------------------------------------------- //
    // Pipeline (v1.2)                                                    //
    // ---------------------------------------------------------------- //

    /// <summary>Optional AI provider.  Null means no AI translation.</summary>
    private readonly IAiTranslationProvider? _aiProvider;

    /// <summary>Post-processor that enforces locked terms in AI output.</summary>
    private readonly LockedTermPostProcessor _postProcessor;

    /// <summary>Common UI dictionary.  Null means no local dictionary.</summary>
    private readonly CommonUiDictionary? _commonDict;

    // ---------------------------------------------------------------- //
    // Constructors                                                       //
    // ---------------------------------------------------------------- //

    /// <summary>
    /// Full constructor with memory store, AI provider, post-processor, dictionary.
    /// </summary>
    public TranslationService(
        TextNormalizer normalizer,
        LockedTermMatcher matcher,
        ITranslationMemoryService? memory           = null,
        IAiTranslationProvider?    aiProvider       = null,
        LockedTermPostProcessor?   postProcessor    = null,
        CommonUiDictionary?        commonDict       = null)
    {
        _normalizer   = normalizer;
        _matcher      = matcher;
        _memory       = memory;
        _aiProvider   = aiProvider;
        _postProcessor = postProcessor ?? new LockedTermPostProcessor();
        _commonDict   = commonDict;
    }

    /// <summary>Convenience constructor with no memory, AI provider or dictionary.</summary>
    public TranslationService()
        : this(new TextNormalizer(), new LockedTermMatcher())
    {
    }

    // ---------------------------------------------------------------- //
    // ITranslationService                                                //
    // ---------------------------------------------------------------- //

    public async Task<TranslationResult> TranslateAsync(
        TranslationRequest request,
        CancellationToken ct = default)
    {
        // A null source is treated as empty, so empty input falls through to the Error result with
        // an empty translation.
        var source = request.SourceText ?? string.Empty;
        StyleProfile? style = request.StyleProfile;

        // ---- No style: return the mock fallback immediately ---- //
        if (style is null)
        {
            // Without a style the result is an AiMock placeholder carrying the source after the
            // prefix; SaveMemorySafe and the memory guards both reject that prefix, so it is never
            // cached.
            return new TranslationResult
            {
                SourceText     = source,
                TranslatedText = string.IsNullOrWhiteSpace(source)
                    ? string.Empty
                    : "[ยังไม่ได้เลือกหมวดแปล] " + source,
                StyleId        = string.Empty,
                Source         = TranslationSource.AiMock,
            };
        }

        // Any missing, blank or "auto" target means Thai; only "th" enables memory, locked terms,
        // the UI dictionary, term replacement and write-back.
        var target = NormaliseTargetLang(request.TargetLang);
        var nonThai = target != "th";

        // ── Step 1: Translation memory (EXACT match) ──────────────────────
        if (!nonThai && _memory is not null && !string.IsNullOrWhiteSpace(source))
        {
            try
            {
                // Memory is looked up with the raw source, before normalisation, so it matches
                // exactly what Save was given.
                TranslationMemoryEntry? cached = _memory.Find(style.Id, source);
                if (cached is not null && !string.IsNullOrEmpty(cached.TranslatedText))
                {
                    return new TranslationResult
                    {
                        SourceText     = source,
                        TranslatedText = cached.TranslatedText,
                        StyleId        = style.Id,
                        Source         = TranslationSource.Memory,
                    };
                }
            }
            catch { /* best-effort cache read */ }
        }

        // ── Step 2: Normalize ──────────────────────────────────────────────
        var normalised = _normalizer.Normalize(source);

        // ── Step 3: Locked-term EXACT match (Thai only) ───────────────────
        if (!nonThai &&
            _matcher.TryMatchExact(normalised, style, out LockedTerm? exactTerm) &&
            exactTerm is not null)
        {
            var exactResult = new TranslationResult
            {
                SourceText     = source,
                TranslatedText = exactTerm.Target,
                StyleId        = style.Id,
                Source         = TranslationSource.ExactLockedTerm,
                MatchedTerms   = new[] { exactTerm },
            };
            // Save is called with the raw source, not the normalised text, so later lookups of the
            // same raw input hit this row.
            SaveMemorySafe(style.Id, source, exactResult.TranslatedText,
                           exactResult.Source, isPreview: request.IsPreview,
                           targetLang: "th");
            return exactResult;
        }

        // ── Step 4: Common UI dictionary (Thai only) ───────────────────────
        if (!nonThai &&
            _commonDict is not null &&
            _commonDict.TryLookup(source, out string? dictTranslation))
        {
            var dictResult = new TranslationResult
            {
                SourceText     = source,
                TranslatedText = dictTranslation!,
                StyleId        = style.Id,
                Source         = TranslationSource.LocalDictionary,
            };
            SaveMemorySafe(style.Id, source, dictResult.TranslatedText,
                           dictResult.Source, isPreview: request.IsPreview,
                           targetLang: "th");
            return dictResult;
        }

        // ── Step 5: AI translation (for all langs if configured) ──────────
        if (_aiProvider is not null &&
            _aiProvider.IsConfigured &&
            !string.IsNullOrWhiteSpace(source))
        {
            // Glossary terms are gathered before the try so the same list feeds both the AI prompt
            // and the post-processor.
            var glossary = _matcher.FindMatchingTerms(source, style);

            try
            {
                string? sourceLangResolved = NormaliseSourceLang(request.SourceLang);
                var aiRequest = new AiTranslationRequest(
                    SourceText:    source,
                    Style:         style,
                    TermGlossary:  glossary,
                    SourceLang:    sourceLangResolved,
                    TargetLang:    target,
                    RubyPairs:     request.RubyPairs,
                    IsPreview:     request.IsPreview,
                    IsBrowserDom:  request.IsBrowserDom,
                    DomRequestId:  request.DomRequestId);

                var aiResult = await _aiProvider.TranslateAsync(aiRequest, ct)
                                                .ConfigureAwait(false);

                if (aiResult.Success && !string.IsNullOrWhiteSpace(aiResult.TranslatedText))
                {
                    string processed = _postProcessor.Enforce(
                        aiResult.TranslatedText, source, style, glossary);

                    // An AI answer equal to the source after trimming is treated as a failure and
                    // falls through, because such a row would be rejected by memory anyway.
                    if (!string.Equals(processed.Trim(), source.Trim(), StringComparison.Ordinal))
                    {
                        var aiTranslationResult = new TranslationResult
                        {
                            SourceText     = source,
                            TranslatedText = processed,
                            StyleId        = style.Id,
                            Source         = TranslationSource.Ai,
                            MatchedTerms   = glossary,
                        };

                        SaveMemorySafe(style.Id, source, aiTranslationResult.TranslatedText,
                                       aiTranslationResult.Source, isPreview: request.IsPreview,
                                       targetLang: target);
                        return aiTranslationResult;
                    }
                }
                // AI failed or returned unchanged — fall through to term replacement
            }
            catch
            {
                // AI threw — fall through to term replacement
            }
        }

        // ── Step 6: Term replacement fallback ─────────────────────────────
        var replaced = _matcher.ApplyTermReplacements(source, style,
            out IReadOnlyList<LockedTerm> matchedTerms);

        // Non-Thai targets never use term replacement; when no AI result is accepted they always
        // end as Error with empty text.
        TranslationResult fallbackResult;
        if (!nonThai && matchedTerms.Count > 0)
        {
            fallbackResult = new TranslationResult
            {
                SourceText     = source,
                TranslatedText = replaced,
                StyleId        = style.Id,
                Source         = TranslationSource.TermReplacement,
                MatchedTerms   = matchedTerms,
            };
        }
        else
        {
            // Error results have empty text, so SaveMemorySafe drops them and they never reach
            // memory.
            fallbackResult = new TranslationResult
            {
                SourceText      = source,
                TranslatedText  = string.Empty,
                StyleId         = style.Id,
                Source          = TranslationSource.Error,
            };
        }

        // ── Step 7: Write-back to memory ──────────────────────────────────
        SaveMemorySafe(style.Id, source, fallbackResult.TranslatedText,
                       fallbackResult.Source, isPreview: request.IsPreview,
                       targetLang: target);

        return fallbackResult;
    }

    /// <summary>
    /// Synchronous compatibility method — calls the async pipeline and
    /// blocks (safe here because all awaitable operations use
    /// ConfigureAwait(false) and do not need the captured context).
    /// </summary>
    public TranslationResult Translate(TranslationRequest request)
        => TranslateAsync(request, CancellationToken.None).GetAwaiter().GetResult();

    // ---------------------------------------------------------------- //
    // Private helpers                                                    //
    // ---------------------------------------------------------------- //

    /// <summary>
    /// Writes to memory best-effort; never throws.
    /// Silently skips:
    /// - Memory service unavailable
    /// - Empty or missing source text / translated text
    /// - Skip sentinels and AiMock results
    /// - Preview requests (no memory pollution from preview runs)
    /// - Results that are not Thai translations (target != "th")
    /// </summary>
    private void SaveMemorySafe(
        string styleId,
        string source,
        string translated,
        TranslationSource sourceType,
        bool   isPreview  = false,
        string targetLang = "th")
    {
        // v1.3: Only cache Thai translations — non-Thai results
        // must never pollute the translation memory used for future runs.
        if (targetLang != "th") return;

        // Preview requests are passive — never write to memory.
        if (isPreview) return;

        // A null memory store or blank source ends here, so fallback write-back is harmless when
        // either is missing.
        if (_memory is null || string.IsNullOrWhiteSpace(source)) return;

        // SkipGlossaryTerm: glossary terms must never be stored — they must always
        // be restored by value at runtime, never short-circuited from cache.
        // SkipCodeOrPath: code/path strings have no literary value; skip storing them.
        bool mustSkip = sourceType == TranslationSource.AiMock
                      || sourceType == TranslationSource.SkipGlossaryTerm
                      || sourceType == TranslationSource.SkipCodeOrPath;
        // Error results are not listed here; they are stopped by the empty-translation check below
        // and by the memory service guards.
        if (mustSkip) return;

        // Empty or whitespace-only translations must never be stored.
        if (string.IsNullOrWhiteSpace(translated)) return;

        // No-op rows (translated == source) must never be stored.
        if (string.Equals(translated.Trim(), source.Trim(), StringComparison.Ordinal)) return;

        // Do not store AI mock / unconfigured-provider placeholders.
        if (IsInvalidMockTranslation(translated)) return;

        try
        {
            _memory.Save(styleId, source, translated, sourceType);
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Empty text counts as invalid, so callers reject it before any prefix check.
    /// </summary>
    private static bool IsInvalidMockTranslation(string text)
    {
        if (string.IsNullOrEmpty(text)) return true;
        return text.StartsWith("[AI จะแปลตามหมวด:", StringComparison.Ordinal)
            || text.StartsWith("[ยังไม่ได้เลือกหมวดแปล]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves a raw target-lang string to a lower-case language code.
    /// Missing, empty or "auto" values fall back to "th" (backward compat).
    /// </summary>
    private static string NormaliseTargetLang(string? raw)
    {
        var s = (raw ?? string.Empty).Trim().ToLowerInvariant();
        // Example: " TH " becomes "th", and "Auto" also becomes "th".
        return s.Length != 0 && s != "auto" ? s : "th";
    }

    /// <summary>
    /// Resolves a raw source-lang string.  Missing, "auto", "und", or "unknown"
    /// return null so the provider receives no source hint.
    /// </summary>
    private static string? NormaliseSourceLang(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim().ToLowerInvariant();
        // The empty-string case cannot occur after the whitespace check but is harmless.
        return s is "" or "auto" or "und" or "unknown" ? null : s;
    }
}
