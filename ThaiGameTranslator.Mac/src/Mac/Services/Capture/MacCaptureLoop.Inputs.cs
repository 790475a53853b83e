using System.Buffers;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>
/// A single capture cycle's geometry, captured at the moment the screenshot
/// was taken — NOT read back later via the live window frame. The capture loop
/// is async, so the source window can move between capture and the OnRegions
/// callback; the OWNER must project using this snapshot.
/// </summary>
public sealed record CaptureCycleGeometry(Rect SourceGlobal, double Scale, int PixelWidth, int PixelHeight)
{
    /// <summary>
    /// Local capture-pixel rectangle -> global logical coordinates, using the
    /// SNAPSHOT source window and this cycle's scale/size.
    /// </summary>
    public Rect ToGlobal(int x, int y, int w, int h) =>
        new(SourceGlobal.X + x / Scale, SourceGlobal.Y + y / Scale, w / Scale, h / Scale);
}

/// <summary>A verified UX signal for the live Region path. The owner turns these into calm status/help text.</summary>
public sealed record MacRegionOcrUxEvent(
    string Code,
    string Message,
    int RawCount = 0,
    int PrefilteredCount = 0,
    int PassedCount = 0,
    int StableCount = 0,
    int TranslatedCount = 0);

/// <summary>Snapshot of capture settings per run (avoids UI --&gt; worker mid-frame).</summary>
public sealed class MacCaptureLoopInputs
{
    /// <summary>
    /// Providers are read by the worker on each cycle, so they must be safe to call off the UI
    /// thread.
    /// </summary>
    public required Func<NativeCaptureRequest> RequestProvider { get; init; }
    public required Func<StyleProfile> StyleProvider { get; init; }
    public required Func<string> TargetLangProvider { get; init; }
    /// <summary>
    /// The interval is read through a function, so a change can take effect without rebuilding the
    /// inputs.
    /// </summary>
    public required Func<int> IntervalProvider { get; init; }
    public required Func<WindowCategory> CategoryProvider { get; init; }
    /// <summary>
    /// Null means no region is selected.
    /// </summary>
    public required Func<SelectedFrameRect?> SelectedRegionProvider { get; init; }
    public required Func<TranslationMode> ModeProvider { get; init; }
    /// <summary>
    /// Optional providers are null when the feature is not wired; the loop must treat null as off.
    /// </summary>
    public Func<bool>? VerboseSkippedProvider { get; init; }
    public Func<bool>? SaveDebugFilesProvider { get; init; }
    /// <summary>Whether to persist the requested crop — distinct from
    /// <see cref="SaveDebugFilesProvider"/>.</summary>
    public Func<bool>? SaveCaptureProvider { get; init; }
    public string? DebugDirectory { get; init; }

    public Func<IReadOnlyList<ITextSource>>? TextSources { get; init; }
    public Func<bool>? UseClipboardProvider { get; init; }
    public Func<bool>? UseAppTextProvider { get; init; }
    /// <summary>
    /// Target process id of the captured window; zero when there is none.
    /// </summary>
    public int TargetPid { get; init; }

    /// <summary>Translate a browser-region text selection (separate from the OCR frame).</summary>
    public Func<Rect, CancellationToken, Task<BrowserRegionTextResult>>? BrowserRegionTextProvider { get; init; }

    /// <summary>How Browser — Region reads a text selection (UI text / real browser text).</summary>
    public Func<BrowserTextMode>? BrowserTextModeProvider { get; init; }
    public Func<bool>? MangaRegionProvider { get; init; }

    /// <summary>OCR <b>Save OCR JSON</b> debug bundle gate.</summary>
    public Func<bool>? SaveOcrJsonProvider { get; init; }

    /// <summary>UTC time at which this run's inputs were created.</summary>
    public DateTime RunStartedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Capture pixels per logical point; the default of 2 means a 200 pixel crop spans 100 logical
    /// units.
    /// </summary>
    public double BackingScale { get; init; } = 2.0;
}

/// <summary>Callbacks invoked from the capture worker (caller must marshal to UI thread if needed).</summary>
public sealed class MacCaptureLoopCallbacks
{
    /// <summary>
    /// Invoked on the capture worker, so handlers touching the UI must marshal to the UI thread.
    /// </summary>
    public required Action<string> OnStatus { get; init; }
    /// <summary>
    /// The geometry passed with the regions is the snapshot from that cycle and should be used for
    /// placement, not the live window frame.
    /// </summary>
    public required Action<IReadOnlyList<TranslatedRegion>, CaptureCycleGeometry> OnRegions { get; init; }

    /// <summary>
    /// Every translated capture row, BEFORE engagement filtering/tracking — so the
    /// diagnostics/history grid records EVERYTHING the post-OCR pipeline handled
    /// (passed -&gt; translated/cache/error, tracker-suppressed, and failures). <see cref="OnRegions"/> only
    /// receives the tracker-stable overlay subset (persistent/engaged), which legitimately
    /// filters; this hook is how no row is lost between "recognized" and "shown". Owner
    /// draws everything; it must NOT push tracker-suppressed rows to the overlay.
    /// </summary>
    public Action<IReadOnlyList<TranslatedOcrRegion>>? OnPostTranslate { get; init; }

    /// <summary>Non-prose UX signal; ownership stays in the capture loop, not the Avalonia shell.</summary>
    public Action<MacRegionOcrUxEvent>? OnUx { get; init; }
    public Action<CreditGateErrorDecision>? OnCreditGate { get; init; }
    /// <summary>
    /// The string argument and the bool result are defined by the capture loop that calls this.
    /// </summary>
    public Func<string, bool>? OnTargetLost { get; init; }
    public Action<string>? OnPermissionDenied { get; init; }
    /// <summary>
    /// The integer is a queue count reported by the loop.
    /// </summary>
    public Action<int>? OnQueue { get; init; }
    public Action? OnCloudCall { get; init; }
    public Action? OnNoNewText { get; init; }
}
