/*
 * Describes a candidate window by handle, process, size and classification results, and builds a
 * one-line label from its category, title and process name.
 */
using System;
namespace ThaiGameTranslator.Core.Models;

public sealed class TargetWindowInfo
{
    public string Title { get; init; } = string.Empty;
    public IntPtr Hwnd { get; init; }
    public int ProcessId { get; init; }
    public string ProcessName { get; init; } = string.Empty;
    public string ExecutablePath { get; init; } = string.Empty;
    public int Width { get; init; }
    public int Height { get; init; }
    public WindowCategory Category { get; init; } = WindowCategory.Other;
    public int Score { get; init; }
    public bool IsHardExcluded { get; init; }
    public bool IsLikelyUsable { get; init; }
    public bool IsGameCandidate { get; init; }
    public string? ExclusionReason { get; init; }
    public string? CategoryReason { get; init; }

    public string DisplayName
    {
        get
        {
            var badge = CategoryLabel(Category);
            // Appends .exe to the process name, and a blank name leaves out the parentheses
            // entirely.
            var proc = string.IsNullOrWhiteSpace(ProcessName) ? string.Empty : $" ({ProcessName}.exe)";
            // For example, category Game, an empty title and process name foo give "[Game] (no
            // title) (foo.exe)".
            var title = string.IsNullOrWhiteSpace(Title) ? "(no title)" : Title;
            return $"{badge} {title}{proc}";
        }
    }

    /// <summary>
    /// Display and ToString both return DisplayName, so all three show the same text.
    /// </summary>
    public string Display => DisplayName;

    public override string ToString() => DisplayName;

    /// <summary>
    /// ScreenCapture gets a Thai label while the other categories use English names, and any
    /// unlisted value prints [?].
    /// </summary>
    private static string CategoryLabel(WindowCategory c) => c switch
    {
        WindowCategory.ScreenCapture => "[อัตโนมัติ]",
        WindowCategory.Game => "[Game]",
        WindowCategory.Browser => "[Browser]",
        WindowCategory.Dev => "[Dev]",
        WindowCategory.Terminal => "[Terminal]",
        WindowCategory.SteamClient => "[SteamClient]",
        WindowCategory.FileExplorer => "[FileExplorer]",
        WindowCategory.Other => "[Other]",
        _ => "[?]",
    };
}
