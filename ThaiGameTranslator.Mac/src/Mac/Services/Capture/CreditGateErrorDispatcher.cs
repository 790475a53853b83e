using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>What to show for a server error code that gates translation on credits or entitlement.</summary>
public sealed record CreditGateErrorDecision(
    string Code, CreditGateErrorAction Action, string Title, string Body, bool IsRecognisedCreditGateError);

/// <summary>Maps the server's credit-gate error codes to the dialog that resolves them.</summary>
public static class CreditGateErrorDispatcher
{
    /// <param name="code">The server's error code, in any case.</param>
    /// <param name="message">The server's own message; replaces the default body when given.</param>
    /// <param name="feature">The billed feature (speech, tts, ocr) for the out-of-credit text.</param>
    public static CreditGateErrorDecision Dispatch(string? code, string? message = null, string? feature = null)
    {
        string normalized = (code ?? string.Empty).Trim().ToUpperInvariant();
        (CreditGateErrorAction action, string title, string body, bool recognised) = normalized switch
        {
            "INSUFFICIENT_CREDITS" => (CreditGateErrorAction.ShowTopup, CreditErrorMessages.InsufficientCreditsTitle,
                CreditErrorMessages.ForCode(normalized, feature), true),
            "PLAN_REQUIRED" => (CreditGateErrorAction.ShowPlanUpgrade, CreditErrorMessages.PlanRequiredTitle,
                CreditErrorMessages.PlanRequiredBody, true),
            "EMAIL_NOT_VERIFIED" => (CreditGateErrorAction.ShowOtp, CreditErrorMessages.EmailNotVerifiedTitle,
                CreditErrorMessages.EmailNotVerifiedBody, true),
            "ACCOUNT_DISABLED" => (CreditGateErrorAction.ShowDisabled, CreditErrorMessages.AccountDisabledTitle,
                CreditErrorMessages.AccountDisabledBody, true),
            "FEATURE_DISABLED" => (CreditGateErrorAction.ShowFeatureDisabled, CreditErrorMessages.FeatureDisabledTitle,
                CreditErrorMessages.FeatureDisabledBody, true),
            "DEVICE_LIMIT_EXCEEDED" => (CreditGateErrorAction.ShowDeviceLimit, CreditErrorMessages.DeviceLimitTitle,
                CreditErrorMessages.DeviceLimitBody, true),
            "CREDIT_DEBIT_FAILED" => (CreditGateErrorAction.ShowGeneric, CreditErrorMessages.CreditDebitFailedTitle,
                CreditErrorMessages.CreditDebitFailedBody, true),
            _ => (CreditGateErrorAction.ShowGeneric, CreditErrorMessages.GenericErrorTitle,
                CreditErrorMessages.GenericErrorBody, false),
        };
        return new CreditGateErrorDecision(normalized, action, title,
            string.IsNullOrWhiteSpace(message) ? body : message, recognised);
    }
}
