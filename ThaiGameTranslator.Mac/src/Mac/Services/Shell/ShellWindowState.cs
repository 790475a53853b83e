using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ThaiGameTranslator.Mac.Services.Shell;

/// <summary>Minimal persisted window state for the native shell (mac-shell-state.json), so
/// the panel opens where the user left it instead of always resetting to the default corner.
/// X/Y are Avalonia Screen-WorkingArea device pixels (the space Window.Position/PixelPoint
/// uses); ClampSize keeps a restored size within a different display's work area.
/// Null until the user has actually moved/resized the panel once.
///
/// PermissionsPromptedFor is the set of quiet-launch bundle paths that have
/// already consumed the one-shot permission prompt; empty means "not yet asked."</summary>
public sealed record ShellWindowState
{
    public const string FileName = "mac-shell-state.json";
    /// <summary>
    /// The same options serve Load and Save, so property names round-trip as written by Save.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public double? X { get; init; }
    public double? Y { get; init; }
    public double? PanelHeight { get; init; }
    public IReadOnlyList<string> PermissionsPromptedFor { get; init; }

    /// <summary>Reads prior state, or a fresh instance if the file is missing, unreadable, or
    /// corrupt — a damaged state file must never block the shell from starting.</summary>
    public static ShellWindowState Load(string dataDirectory, Action<string> log = null)
    {
        var path = Path.Combine(dataDirectory, FileName);
        try
        {
            if (!File.Exists(path)) return new ShellWindowState();
            // A file containing JSON null deserializes to null and falls back to defaults.
            return JsonSerializer.Deserialize<ShellWindowState>(File.ReadAllText(path), Json) ?? new ShellWindowState();
        }
        catch (Exception error)
        {
            log?.Invoke("[mac-shell] window state unreadable (" + error.Message + ") — using defaults");
            return new ShellWindowState();
        }
    }

    /// <summary>Atomic-ish write (temp + move) so a crash mid-save can't leave a half-written
    /// file that fails the next Load and silently loses placement.</summary>
    public void Save(string dataDirectory, Action<string> log = null)
    {
        var path = Path.Combine(dataDirectory, FileName);
        try
        {
            // Creating the directory first lets the first save succeed on a fresh install.
            Directory.CreateDirectory(dataDirectory);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            // The overwriting move replaces the old file in one step; a crash before it leaves
            // only the .tmp file and the previous state intact.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception error)
        {
            log?.Invoke("[mac-shell] window state not saved: " + error.Message);
        }
    }

    /// <summary>Clamps a saved panel size into [minimum, screen work area] so a value persisted
    /// on a larger display can't restore the panel off-screen after the user unplugs/changes
    /// resolution.</summary>
    public static (double Width, double Height) ClampSize(double width, double height,
        double minWidth, double minHeight, double areaWidth, double areaHeight)
        => (Math.Max(minWidth, Math.Min(width, areaWidth)), Math.Max(minHeight, Math.Min(height, areaHeight)));
}
