/*
 * Decides whether an OCR translation may be stored in the cache. Rules are checked in a fixed
 * order, and the first failing rule returns Reject with its reason code; only input that passes
 * every rule gets Allow "ok".
 */
using System;

namespace ThaiGameTranslator.Core.Services;

public static class OcrCacheGuardPolicy
{
    public enum Decision
    {
        Allow,
        Reject,
    }

    public sealed record GuardInput(
        double SourceConfidence,
        double? SidecarQualityScore,
        int StabilityCount,
        bool IsTechnicalIdentifier,
        bool IsDictionaryHit,
        string Provider,
        string TranslationText);

    public sealed record GuardResult(Decision Decision, string Reason);

    public const double MinConfidenceForCache = 0.75;
    public const int MinStableCount = 2;

    public static GuardResult Evaluate(GuardInput input)
    {
        if (string.IsNullOrEmpty(input.TranslationText))
        {
            return new GuardResult(Decision.Reject, "empty_translation");
        }

        // A missing sidecar score skips this rule. Only a present score at or below 0.0001
        // rejects.
        if (input.SidecarQualityScore is { } score && score <= 0.0001)
        {
            return new GuardResult(Decision.Reject, "sidecar_quality_zero");
        }

        // This provider name is compared case-insensitively, so "Model_Explanation" is rejected
        // too.
        if (string.Equals(input.Provider, "model_explanation", StringComparison.OrdinalIgnoreCase))
        {
            return new GuardResult(Decision.Reject, "provider_unstable");
        }

        // The rule applies only to confidence above 0, so a value of 0 or less never triggers it.
        // For example, 0.6 is rejected unless the entry is a dictionary hit or a technical
        // identifier, both of which bypass this rule.
        if (input.SourceConfidence > 0 && input.SourceConfidence < MinConfidenceForCache)
        {
            if (!input.IsDictionaryHit && !input.IsTechnicalIdentifier)
            {
                return new GuardResult(Decision.Reject, "low_confidence");
            }
        }

        // This rule still applies to dictionary hits. An entry seen only once, with a
        // StabilityCount of 1, is rejected even at high confidence.
        if (input.StabilityCount < MinStableCount)
        {
            return new GuardResult(Decision.Reject, "not_stable_enough");
        }

        return new GuardResult(Decision.Allow, "ok");
    }
}
