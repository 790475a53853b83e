using System.Text.Json.Nodes;

namespace ThaiGameTranslator.Mac.Services.Native;

/// <summary>Global Quartz points, top-left origin.</summary>
public readonly record struct NativeRect(double X, double Y, double Width, double Height)
{
    internal JsonObject ToJson() => new() { ["x"] = X, ["y"] = Y, ["w"] = Width, ["h"] = Height };
}

public sealed record NativeDisplay(
    uint Id, NativeRect Bounds, NativeRect? Visible, double Scale, bool IsMain,
    string? Name, int PixelsW, int PixelsH);

public sealed record NativeWindow(
    long Id, int Pid, string? BundleId, string AppName, string Title, NativeRect Bounds,
    int Layer = 0, double Alpha = 1, bool IsOnScreen = true, bool IsOwnApp = false);

/// <summary>WindowId and Bounds are null when no window of the front app is in front (e.g. the desktop).</summary>
public sealed record NativeFrontmost(
    int Pid, string? BundleId, string AppName, long? WindowId, string Title, NativeRect? Bounds, string Source);
