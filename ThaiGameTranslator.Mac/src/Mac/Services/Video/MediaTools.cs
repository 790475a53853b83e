using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Media;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Services.Video;

/// <summary>macOS media tools: ffmpeg preflight, whisper-cli location, Thai font defaults.</summary>
public static class MediaTools
{
    private static readonly object Gate = new();
    private static string? _probedFfmpeg;
    private static bool _probedLibass;
    private static HashSet<string>? _installed;

    /// <summary>Probes the ffmpeg filter list once per ffmpeg path and remembers whether
    /// this ffmpeg has the libass filter needed to burn subtitles.</summary>
    public static bool CanBurnSubtitles(FfmpegPaths tools)
    {
        // Only the fast path takes the lock; the probe runs outside it, so two callers may both
        // probe, and the last one to finish wins.
        lock (Gate)
            if (_probedFfmpeg == tools.Ffmpeg) return _probedLibass;

        var has = false;
        try
        {
            var info = new ProcessStartInfo(tools.Ffmpeg, "-hide_banner -filters")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(info);
            if (proc != null)
            {
                // Stderr is drained at the same time as stdout, so a full stderr pipe cannot block
                // ffmpeg while stdout is read to the end.
                var err = proc.StandardError.ReadToEndAsync();
                var outText = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit(10000);
                _ = err.Result;
                // The filter list shows the libass subtitle filter as a row named "ass" between
                // spaces, so a plain substring match finds it.
                has = outText.Contains(" ass ", StringComparison.Ordinal);
            }
        }
        catch (Exception)
        {
            has = false;
        }

        lock (Gate)
        {
            _probedFfmpeg = tools.Ffmpeg;
            _probedLibass = has;
        }
        return has;
    }

    /// <summary>
    /// Locate the whisper-cli binary: the one shipped next to the app, else whatever
    /// LocalAsrTool.Locate finds.
    /// </summary>
    public static LocalAsrPaths LocateWhisper()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "whisper-cli");
        return File.Exists(bundled) ? new LocalAsrPaths(bundled) : LocalAsrTool.Locate();
    }

    /// <summary>Unused on Mac; always null.</summary>
    public static string? FontsDir => null;

    /// <summary>
    /// Pick a default Thai font for macOS. We look for known Thai-capable system fonts in
    /// priority order and fall back to the first installed family, so the picker never opens
    /// already pointing at a missing name.
    /// </summary>
    public static string DefaultThaiFont(IReadOnlyCollection<string> installed)
    {
        foreach (var candidate in new[] { "Sukhumvit Set", "Thonburi", "Noto Sans Thai", "Ayuthaya" })
            if (installed.Contains(candidate)) return candidate;
        // With an empty list this still returns "Thonburi", so callers always get a name.
        return installed.FirstOrDefault() ?? "Thonburi";
    }

    /// <summary>The families this Mac currently has installed, for the font picker.</summary>
    public static IReadOnlyCollection<string> InstalledFonts()
    {
        // Cached for the life of the process; fonts installed later are not seen, and two first
        // callers may each build the set.
        if (_installed != null) return _installed;
        try
        {
            _installed = FontManager.Current.SystemFonts
                .Select(f => f.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n) && !n.StartsWith('.'))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            _installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        return _installed;
    }

    /// <summary>
    /// A saved style may name a font that isn't installed on this Mac; it is swapped for the
    /// default Thai font. Checked against the live font list, not a fixed set of names.
    /// </summary>
    public static SubtitleStyle MapFontForMac(SubtitleStyle style)
    {
        var installed = InstalledFonts();
        // An empty list means fonts could not be read, so the style is kept rather than swapped
        // for a guess.
        if (installed.Count == 0 || installed.Contains(style.FontFamily)) return style;

        // The style is cloned so the caller's saved style is left as it was.
        var copy = style.Clone();
        copy.FontFamily = DefaultThaiFont(installed);
        return copy;
    }
}
