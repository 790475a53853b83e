/*
 * Status enums for account services: the stages of a download, Mac signature kinds, and the
 * outcomes of a session restore.
 */
namespace ThaiGameTranslator.Mac.Services.Account;

public enum MacDownloadStatus
{
    Queued,
    Downloading,
    Paused,
    Verifying,
    Ready,
    Failed,
    Cancelled
}

public enum MacSignatureKind
{
    Unknown,
    NotBundled,
    AdHoc,
    LocalIdentity,
    DeveloperId
}

public enum SessionRestoreOutcome
{
    Restored,
    NotRestored,
    ApiTimeout,
    ApiError
}
