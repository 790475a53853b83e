using System;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Maps a backend response (or exception) into a <see cref="DomBlockFailureReason"/>
/// and the snake-case label that flows back to the extension. Pure — no HTTP,
/// no UI dependency.
///
/// `INSUFFICIENT_CREDITS` / `PLAN_REQUIRED` / `FREE_LIMIT_EXHAUSTED` map to
/// <see cref="DomBlockFailureReason.InsufficientCredits"/>,
/// <see cref="DomBlockFailureReason.FreeFeatureBlocked"/> or
/// <see cref="DomBlockFailureReason.FreeLimitExhausted"/> — NOT a transient
/// failure.
/// </summary>
public static class DomBlockFailureClassifier
{
    /// <summary>
    /// Classify the result of a successful upstream call by inspecting the
    /// translation outcome + the credit snapshot the caller already has.
    /// </summary>
    /// <param name="source">Source produced by the engine.</param>
    /// <param name="translatedText">Final translated string (after format).</param>
    /// <param name="knownCreditBalance">
    /// Current balance if the caller knows it (super-user / paid plan / freemode remaining).
    /// Null = unknown.
    /// </param>
    public static DomBlockFailureReason Classify(
        TranslationSource source, string? translatedText, double? knownCreditBalance)
    {
        // Fallback is checked first, so a fallback result with text is never reported as
        // EmptyDraft.
        if (source == TranslationSource.Fallback)
        {
            // Fallback with a known zero balance is a credit problem;
            // otherwise it is a temporary upstream failure (recoverable).
            if (knownCreditBalance == 0)
                return DomBlockFailureReason.InsufficientCredits;
            return DomBlockFailureReason.BackendTemporaryError;
        }

        // Untranslated is excluded so that an empty untranslated result falls through to
        // BackendTemporaryError.
        if (string.IsNullOrWhiteSpace(translatedText) && source != TranslationSource.Untranslated)
            return DomBlockFailureReason.EmptyDraft;

        // PTA returned style-echo / meta sentinel marks "upstream not real".
        if (source == TranslationSource.PTA || source == TranslationSource.YijuPTA)
            return DomBlockFailureReason.EmptyDraft;

        // Any result that reaches this line, including a non-empty normal translation, is reported
        // as BackendTemporaryError; callers must not classify successes with this method.
        return DomBlockFailureReason.BackendTemporaryError;
    }

    /// <summary>Map an <see cref="ApiException"/>'s code to a failure reason.</summary>
    public static DomBlockFailureReason FromApiException(ApiException ex)
    {
        // Null codes and codes with different case or surrounding spaces are normalised, so null
        // or unknown codes map to BackendTemporaryError.
        var code = (ex.Code ?? string.Empty).Trim().ToUpperInvariant();
        return code switch
        {
            "INSUFFICIENT_CREDITS" => DomBlockFailureReason.InsufficientCredits,
            "PLAN_REQUIRED" => DomBlockFailureReason.FreeFeatureBlocked,
            "FEATURE_DISABLED" => DomBlockFailureReason.FreeFeatureBlocked,
            "FEATURE_NOT_AVAILABLE_IN_FREE_MODE" => DomBlockFailureReason.FreeFeatureBlocked,
            "FREE_LIMIT_EXHAUSTED" => DomBlockFailureReason.FreeLimitExhausted,
            "PROVIDER_UNAVAILABLE" => DomBlockFailureReason.ProviderUnavailable,
            "RATE_LIMITED" => DomBlockFailureReason.ProviderUnavailable,
            "TOO_MANY_REQUESTS" => DomBlockFailureReason.ProviderUnavailable,
            "BAD_GATEWAY" => DomBlockFailureReason.ProviderUnavailable,
            "SERVICE_UNAVAILABLE" => DomBlockFailureReason.ProviderUnavailable,
            "GATEWAY_TIMEOUT" => DomBlockFailureReason.ProviderUnavailable,
            "TEMPORARY_ERROR" => DomBlockFailureReason.BackendTemporaryError,
            _ => DomBlockFailureReason.BackendTemporaryError,
        };
    }

    /// <summary>True when retry is sensible (user adds credits, wait for quota, etc.).</summary>
    public static bool IsRetryable(DomBlockFailureReason reason) => reason switch
    {
        DomBlockFailureReason.None => false,
        DomBlockFailureReason.EmptyDraft => true,
        DomBlockFailureReason.ProviderUnavailable => true,
        DomBlockFailureReason.BackendTemporaryError => true,
        DomBlockFailureReason.InsufficientCredits => true,
        DomBlockFailureReason.FreeFeatureBlocked => false,
        DomBlockFailureReason.FreeLimitExhausted => false,
        DomBlockFailureReason.UserIgnored => false,
        _ => false,
    };

    /// <summary>
    /// Convert the reason to the snake-case status string the bridge will report
    /// back to the extension.
    /// </summary>
    public static string ToStatusLabel(DomBlockFailureReason reason) => reason switch
    {
        DomBlockFailureReason.None => "translated",
        DomBlockFailureReason.EmptyDraft => "failed_retryable",
        DomBlockFailureReason.InsufficientCredits => "failed_retryable",
        DomBlockFailureReason.ProviderUnavailable => "failed_retryable",
        DomBlockFailureReason.BackendTemporaryError => "failed_retryable",
        DomBlockFailureReason.FreeFeatureBlocked => "failed_blocked",
        DomBlockFailureReason.FreeLimitExhausted => "failed_blocked",
        DomBlockFailureReason.UserIgnored => "ignored",
        _ => "failed",
    };
}
