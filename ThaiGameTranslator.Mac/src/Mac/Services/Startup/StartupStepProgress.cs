namespace ThaiGameTranslator.Mac.Services.Account;

/// <summary>
/// One ordered startup step and its progress.
/// </summary>
public sealed record StartupStepProgress(
    string StepId, string Title, string Description, int Percent,
    StartupStepState State, bool IsCritical, long ElapsedMs, string? Message);
