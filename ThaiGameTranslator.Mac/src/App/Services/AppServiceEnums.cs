/*
 * Declares five plain enums for the app services layer: addon button kinds, authentication gate
 * stages, credit-gate error actions, and the content types and statuses of OCR corrections.
 */
namespace ThaiGameTranslator.App.Services;

public enum AddonButtonKind
{
    Buy,
    UpgradeFirst,
    PlanTooLow
}

public enum AuthGateState
{
    Anonymous,
    PendingEmailVerification,
    Authenticated
}

public enum CreditGateErrorAction
{
    ShowTopup,
    ShowPlanUpgrade,
    ShowOtp,
    ShowDisabled,
    ShowFeatureDisabled,
    ShowDeviceLimit,
    ShowGeneric
}

public enum OcrCorrectionContentType
{
    Unknown,
    Manga,
    BrowserText,
    Subtitle,
    GameUi
}

public enum OcrCorrectionStatus
{
    Active,
    Pending,
    Rejected
}
