namespace ThaiGameTranslator.Mac.Shell;

public interface IBrowserBridge
{
    bool IsConnected { get; }
    event Action? StateChanged;

    /// <summary>
    /// Returns whether a translation of the given tab was started; target is an untyped handle the
    /// implementation interprets.
    /// </summary>
    Task<bool> TryTranslateTabAsync(object target, CancellationToken ct);

    // Drag a crop region over a page; null = cancelled, live update via LastCropStatus
    Task<Avalonia.Rect?> SelectCropRegionAsync(object target, CancellationToken ct)
        => Task.FromResult<Avalonia.Rect?>(null);

    /// <summary>
    /// Default implementations let bridges without crop support still satisfy the contract.
    /// </summary>
    string? LastCropStatus => null;

    // True when the most recent start error was a user cancel (overlay button or picker close),
    // not a failure — callers that would retry unattended must check this first.
    bool LastStartCancelled => false;

    // ---- continuous page translation / region text reads ----

    bool HasActivePageTranslation => false;

    /// <summary>
    /// Default returns false, meaning nothing was stopped.
    /// </summary>
    Task<bool> StopPageTranslationAsync(string reason) => Task.FromResult(false);

    /// <summary>
    /// The default returns null despite the non-nullable type, so callers of a bridge that does not
    /// override this must handle null.
    /// </summary>
    Task<BrowserRegionTextResult> ReadRegionTextAsync(
        Avalonia.Rect globalBox,
        double backingScale,
        string browserName,
        CancellationToken ct)
        => Task.FromResult<BrowserRegionTextResult>(null!);

    Task<bool> ApplyMangaOverlaysAsync(
        string? groupId,
        Avalonia.Rect boxGlobal,
        double backingScale,
        IReadOnlyList<BrowserMangaOverlayRow> rows,
        CancellationToken ct)
        => Task.FromResult(false);
}

// ---- region text reads and overlay rows ----

public sealed record BrowserRegionTextBlock(
    string Text,
    Avalonia.Rect Global,
    double Confidence = 1d);

/// <summary>
/// QueryError separates a failed query from an empty or unreadable region.
/// </summary>
public sealed record BrowserRegionTextResult(
    bool Ok,
    string? Error,
    IReadOnlyList<BrowserRegionTextBlock> Blocks,
    string Url,
    bool QueryError = false);

public sealed record BrowserMangaOverlayRow(
    string SourceText,
    string TranslatedText,
    Avalonia.Rect Global);
