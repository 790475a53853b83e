namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Presentation state for a per-game patch action — the Game Tools quick-action
/// header (Apply / Download / Update patch…) and its status line.
/// </summary>
/// <param name="Title">Button caption ("Apply", "Download", "Update patch…", or a
/// title pinned by a check such as an "Up to date" read).</param>
/// <param name="Body">Status line below the actions — e.g. "Found newer patch v1.3".</param>
/// <param name="IsError">Failed: the line reads as a caution.</param>
/// <param name="IsBusy">A download / apply / check / backup is running — the
/// actions are disabled.</param>
/// <param name="Progress">0–1 for a determinate download; null otherwise.</param>
/// <param name="IsInstalled">A recognized patch is in place.</param>
/// <param name="FromTracker">The patch source is the shared game-tracker rather
/// than a player's own pick.</param>
/// <param name="PillLine1">The header pill's line 1, or null when there is none.</param>
/// <param name="PillLine2">A tracked job's own pill line 2, or null when there is none.</param>
public sealed record PatchFlowStatus(
    string Title,
    string Body,
    bool IsError = false,
    bool IsBusy = false,
    double? Progress = null,
    bool IsInstalled = false,
    bool FromTracker = false,
    string? PillLine1 = null,
    string? PillLine2 = null);
