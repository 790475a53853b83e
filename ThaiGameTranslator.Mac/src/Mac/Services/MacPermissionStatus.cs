namespace ThaiGameTranslator.Mac.Services;

public sealed record MacPermissionStatus(string Id, string Title, MacPermissionState State, string Detail, bool PromptsUser = true)
{
    /// <summary>
    /// Only an explicit Granted counts; Denied, Restricted and NotDetermined all read as not
    /// granted.
    /// </summary>
    public bool Granted => State == MacPermissionState.Granted;

    /// <summary>
    /// A row can prompt only while macOS has made no decision; after any answer the dialog never
    /// returns.
    /// </summary>
    public bool CanPrompt => State == MacPermissionState.NotDetermined;

    public bool Optional { get; init; }

    public string OptionalBadge { get; init; } = "ไม่บังคับ · ขอเมื่อใช้";

    // Rows that never prompt can still be requested until granted, unless macOS restricts them.
    public bool CanRequest => PromptsUser
        ? State == MacPermissionState.NotDetermined
        : State != MacPermissionState.Granted && State != MacPermissionState.Restricted;
}
