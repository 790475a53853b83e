using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Text of a Mac app's own controls read through the Accessibility API (AX): static texts, fields
/// and titles of the target window whose on-screen box lies at least 60% inside the capture region.
/// Used to correct OCR rows, never instead of a capture. Reads are bounded in time and only ever
/// touch the one window the run captures; without the Accessibility grant, or with
/// TGT_AX_TEXT_SOURCE=0, the source is unavailable.
/// </summary>
public sealed class MacAccessibilityTextSource : ITextSource
{
    public sealed record ReadResult(int Windows, IReadOnlyList<TextSourceResult> Results, string Skipped, long Ms);

    private const string AppServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    private const double KeepInsideFraction = 0.6;
    private const int MaxNodes = 4000;
    private static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(1200);

    [DllImport(AppServices)] private static extern byte AXIsProcessTrusted();
    [DllImport(AppServices)] private static extern nint AXUIElementCreateApplication(int pid);
    [DllImport(AppServices)] private static extern int AXUIElementCopyAttributeValue(nint element, nint attribute, out nint value);
    [DllImport(AppServices)] private static extern int _AXUIElementGetWindow(nint element, out uint windowId);
    [DllImport(AppServices)] private static extern byte AXValueGetValue(nint value, int type, out CGPoint point);
    [DllImport(AppServices, EntryPoint = "AXValueGetValue")] private static extern byte AXValueGetSize(nint value, int type, out CGSize size);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] private static extern nint CFGetTypeID(nint cf);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] private static extern nint CFStringGetTypeID();

    private const int CGPointType = 1, CGSizeType = 2;
    private readonly Action<string>? _log;

    public MacAccessibilityTextSource(Action<string>? log) => _log = log;

    public TextSourceType Type => TextSourceType.UiAutomation;
    public int Priority => (int)TextSourceType.UiAutomation;

    public bool IsAvailable
    {
        get
        {
            if (Environment.GetEnvironmentVariable("TGT_AX_TEXT_SOURCE") == "0") return false;
            try { return AXIsProcessTrusted() != 0; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Only a window run (window id set) of a known process with a region.</summary>
    public bool CanProvide(TextSourceContext context) =>
        context.WindowId != 0 && context.TargetPid > 0 && context.SelectedRegion is not null && IsAvailable;

    public Task<IReadOnlyList<TextSourceResult>> ProvideAsync(TextSourceContext context, CancellationToken ct)
    {
        if (!CanProvide(context)) return Task.FromResult<IReadOnlyList<TextSourceResult>>([]);
        return Task.Run(() => Read(context.TargetPid, context.WindowId, context.SelectedRegion!.Value).Results, ct);
    }

    /// <summary>Share of <paramref name="node"/>'s area inside <paramref name="region"/> (0 for an empty node).</summary>
    public static double InsideFraction(Rect node, Rect region)
    {
        var area = node.Width * node.Height;
        if (area <= 0) return 0;
        var overlap = node.Intersect(region);
        return overlap.Width * overlap.Height / area;
    }

    /// <summary>Texts of window <paramref name="windowId"/> of process <paramref name="pid"/> inside
    /// <paramref name="region"/> (screen points).</summary>
    public ReadResult Read(int pid, long windowId, Rect region)
    {
        var sw = Stopwatch.StartNew();
        var results = new List<TextSourceResult>();
        nint app = 0;
        try
        {
            app = AXUIElementCreateApplication(pid);
            var window = FindWindow(app, windowId);
            if (window == 0) return new ReadResult(0, results, "no_matching_window", sw.ElapsedMilliseconds);
            var visited = 0;
            var skipped = Walk(window, region, results, sw, ref visited) ? string.Empty : "budget";
            DocNative.Release(window);
            _log?.Invoke($"[mac-capture] AX read pid={pid} window={windowId} texts={results.Count} nodes={visited} ms={sw.ElapsedMilliseconds}");
            return new ReadResult(1, results, skipped, sw.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new ReadResult(0, results, "ax_unavailable", sw.ElapsedMilliseconds);
        }
        finally { DocNative.Release(app); }
    }

    /// <summary>The app's AX window whose window number matches; retained, or zero.</summary>
    private static nint FindWindow(nint app, long windowId)
    {
        var windows = Copy(app, "AXWindows");
        if (windows == 0) return 0;
        try
        {
            for (nint i = 0; i < DocNative.CFArrayGetCount(windows); i++)
            {
                var window = DocNative.CFArrayGetValueAtIndex(windows, i);
                if (_AXUIElementGetWindow(window, out var id) == 0 && id == windowId)
                    return DocNative.CFRetain(window);
            }
            return 0;
        }
        finally { DocNative.Release(windows); }
    }

    /// <summary>Depth-first over AXChildren; false when the time or node budget ran out.</summary>
    private static bool Walk(nint element, Rect region, List<TextSourceResult> results, Stopwatch sw, ref int visited)
    {
        if (sw.Elapsed > Budget || ++visited > MaxNodes) return false;
        var text = StringAttribute(element, "AXValue") ?? StringAttribute(element, "AXTitle");
        if (!string.IsNullOrWhiteSpace(text) && Bounds(element) is { } box && InsideFraction(box, region) >= KeepInsideFraction)
            results.Add(new TextSourceResult
            {
                SourceType = TextSourceType.UiAutomation,
                Text = text.Trim(),
                BoundingBox = new TextBounds((int)Math.Round(box.X), (int)Math.Round(box.Y), (int)Math.Round(box.Width), (int)Math.Round(box.Height)),
                Confidence = 0.95,
                CanOverlay = true,
            });
        var children = Copy(element, "AXChildren");
        if (children == 0) return true;
        try
        {
            for (nint i = 0; i < DocNative.CFArrayGetCount(children); i++)
                if (!Walk(DocNative.CFArrayGetValueAtIndex(children, i), region, results, sw, ref visited)) return false;
            return true;
        }
        finally { DocNative.Release(children); }
    }

    private static Rect? Bounds(nint element)
    {
        var position = Copy(element, "AXPosition");
        var size = Copy(element, "AXSize");
        try
        {
            if (position == 0 || size == 0
                || AXValueGetValue(position, CGPointType, out var p) == 0
                || AXValueGetSize(size, CGSizeType, out var s) == 0) return null;
            return new Rect(p.X, p.Y, s.Width, s.Height);
        }
        finally { DocNative.Release(position); DocNative.Release(size); }
    }

    private static string? StringAttribute(nint element, string name)
    {
        var value = Copy(element, name);
        try { return value != 0 && CFGetTypeID(value) == CFStringGetTypeID() ? DocNative.FromCfString(value) : null; }
        finally { DocNative.Release(value); }
    }

    /// <summary>An attribute's value (owned by the caller), or zero when the element has none.</summary>
    private static nint Copy(nint element, string attribute)
    {
        var name = DocNative.CfString(attribute);
        try { return AXUIElementCopyAttributeValue(element, name, out var value) == 0 ? value : 0; }
        finally { DocNative.Release(name); }
    }
}
