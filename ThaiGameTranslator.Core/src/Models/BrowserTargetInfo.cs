
namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Information about a detected browser window.
/// </summary>
public sealed record BrowserTargetInfo
{
    /// <summary>
    /// Kind, ProcessName, ExePath, WindowTitle and Hwnd are required, so every instance must set
    /// them at construction; the remaining members fall back to their defaults.
    /// </summary>
    public required BrowserKind Kind { get; init; }
    public required string ProcessName { get; init; }
    public required string ExePath { get; init; }
    public required string WindowTitle { get; init; }
    public required IntPtr Hwnd { get; init; }

    /// <summary>
    /// Whether this browser is supported for extension-based OCR.
    /// </summary>
    public bool IsSupportedForExtension { get; init; }

    /// <summary>
    /// The URL to navigate to for the extension management page.
    /// </summary>
    public string ExtensionsPageUrl { get; init; } = string.Empty;

    /// <summary>
    /// User-friendly display name.
    /// </summary>
    public string DisplayName { get; init; } = "Browser";
}
