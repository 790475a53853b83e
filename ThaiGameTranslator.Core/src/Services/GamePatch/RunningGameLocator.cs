using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Resolves the on-disk game root from the process the app actually attaches to
/// (the selected <see cref="TargetWindowInfo"/>), instead of cwd /
/// AppContext.BaseDirectory / a hardcoded path.
///
/// When the asar is NOT present (store/variant builds strip it, or the shell is
/// a thin Chromium launcher), this still confidently detects the game root from
/// Electron/Chromium framework markers and reports
/// <see cref="GameRootDetection.IsElectron"/>, so the UI can guide the user to
/// pick the right folder instead of refusing.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RunningGameLocator
{
    private readonly Action<string>? _log;

    public RunningGameLocator(Action<string>? log = null)
    {
        _log = log;
    }

    /// <summary>
    /// Resolve the game root from the currently selected target window, using its
    /// exe path and walking a small bounded number of ancestors. Never uses bare cwd.
    /// </summary>
    public GameRootDetection ResolveFromTarget(TargetWindowInfo? target)
    {
        if (target is null)
        {
            return GameRootDetection.NotResolved(reason: "no_target");
        }

        var exe = target.ExecutablePath;
        // A path that is set but no longer on disk is treated the same as a missing one, so the
        // pid fallback runs in both cases.
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
        {
            // ExecutablePath may be unpopulated (e.g. UI-Automation window); try pid.
            exe = ResolveExePathFromPid(target.ProcessId);
        }

        // Checked again because the pid fallback can return null.
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
        {
            _log?.Invoke($"[game-file] selectedProcessExe=<unresolved> pid={target.ProcessId}");
            return GameRootDetection.NotResolved(reason: "exe_not_found");
        }

        return ResolveFromExePath(exe);
    }

    /// <summary>
    /// Pure path-walk resolution from a known-good exe path. Walks up from the exe
    /// directory: exe dir, +1 (parent), +2 (grandparent), +3. For each candidate it
    /// checks <c>resources\app.asar</c>, then loose <c>resources\app</c>, then the
    /// framework-marker "Chromium-shell, no asar" case.
    /// </summary>
    public GameRootDetection ResolveFromExePath(string exePath)
    {
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
        {
            return GameRootDetection.NotResolved(exePath, reason: "exe_not_found");
        }

        _log?.Invoke($"[game-file] selectedProcessExe={exePath}");

        var exeDir = Path.GetDirectoryName(exePath);
        // Bounded ancestor walk: exeDir (0), parent (1), grandparent (2), great-grandparent (3).
        var candidate = exeDir;
        // Four levels at most: for C:\G\bin\x64\game.exe the candidates are C:\G\bin\x64,
        // C:\G\bin, C:\G and C:\. The loop also stops once GetDirectoryName returns null at a
        // drive root.
        for (var i = 0; i < 4 && !string.IsNullOrEmpty(candidate); i++)
        {
            var detection = TryDetectAt(exePath, candidate);
            // Only these two reasons mean "nothing here, keep climbing"; any other result,
            // including the unresolved chromium_shell_only and steam_marker_only, stops the walk
            // at this level so a nearer marker wins over a farther one.
            if (detection.ResolverReason != "no_signal_here"
                && detection.ResolverReason != "candidate_missing")
            {
                return detection;
            }

            candidate = Path.GetDirectoryName(candidate);
        }

        _log?.Invoke("[game-file] resolvedGameRoot=<none> reason=no_electron_signal");
        return GameRootDetection.NotResolved(exePath, reason: "no_electron_signal");
    }

    private GameRootDetection TryDetectAt(string exePath, string candidate)
    {
        // A missing candidate keeps the walk going rather than ending it, so one odd ancestor does
        // not hide a valid root above it.
        if (!Directory.Exists(candidate))
        {
            return GameRootDetection.NotResolved(exePath, reason: "candidate_missing");
        }

        var appAsar = Path.Combine(candidate, "resources", "app.asar");
        // The packed archive is checked before the loose folder, so when both exist the asar wins
        // and LooseAppFolder stays null.
        if (File.Exists(appAsar))
        {
            var size = SafeFileSize(appAsar);
            _log?.Invoke($"[game-file] resolvedGameRoot={candidate}");
            _log?.Invoke($"[game-file] appAsarPath={appAsar}");
            _log?.Invoke($"[game-file] appAsarExists=true appAsarSize={size}");
            return new GameRootDetection
            {
                IsResolved = true,
                ExePath = exePath,
                GameRoot = candidate,
                AppAsarPath = appAsar,
                AppAsarExists = true,
                AppAsarSize = size,
                LooseAppFolder = null,
                IsElectron = true,
                ResolverReason = "app_asar",
            };
        }

        var looseApp = Path.Combine(candidate, "resources", "app");
        if (Directory.Exists(looseApp))
        {
            _log?.Invoke($"[game-file] resolvedGameRoot={candidate} (loose-app)");
            _log?.Invoke($"[game-file] appAsarExists=false looseAppFolder={looseApp}");
            return new GameRootDetection
            {
                IsResolved = true,
                ExePath = exePath,
                GameRoot = candidate,
                AppAsarPath = null,
                AppAsarExists = false,
                AppAsarSize = 0,
                LooseAppFolder = looseApp,
                IsElectron = true,
                ResolverReason = "loose_app_folder",
            };
        }

        // Chromium-shell with NO asar: framework marker present but no content
        // archive. Detect confidently (so generic Steam isn't flagged) but report
        // the game may have been modified/disabled — asar absent.
        var hasChromiumMarker =
            File.Exists(Path.Combine(candidate, "chrome_100_percent.pak"))
            || File.Exists(Path.Combine(candidate, "chrome_200_percent.pak"))
            || File.Exists(Path.Combine(candidate, "icudtl.dat"))
            || File.Exists(Path.Combine(candidate, "snapshot_blob.bin"))
            || Directory.Exists(Path.Combine(candidate, "locales"));

        var hasSteamMarker =
            File.Exists(Path.Combine(candidate, "steam_appid"))
            || File.Exists(Path.Combine(candidate, "steam_appid.txt"));

        // Chromium markers are tested before Steam markers, so a Steam-shipped Electron shell
        // still reports IsElectron true rather than steam_marker_only.
        if (hasChromiumMarker)
        {
            _log?.Invoke($"[game-file] resolvedGameRoot={candidate} (chromium-shell-only)");
            _log?.Invoke("[game-file] appAsarExists=false (no asar; UI will offer manual pick)");
            // GameRoot is filled even though IsResolved is false, so the UI can offer this folder
            // as the starting point for a manual pick.
            return new GameRootDetection
            {
                IsResolved = false, // no patchable content archive
                ExePath = exePath,
                GameRoot = candidate,
                AppAsarPath = null,
                AppAsarExists = false,
                LooseAppFolder = null,
                IsElectron = true,
                ResolverReason = "chromium_shell_only",
            };
        }

        if (hasSteamMarker)
        {
            // Generic Steam game that is neither Electron nor our target.
            return new GameRootDetection
            {
                IsResolved = false,
                ExePath = exePath,
                GameRoot = candidate,
                IsElectron = false,
                ResolverReason = "steam_marker_only",
            };
        }

        // Uses the "no_signal_here" reason, which the caller reads as "try the parent".
        return GameRootDetection.NotResolved(exePath, "no_signal_here");
    }

    /// <summary>
    /// Fallback: resolve the executable path from a process id. Tries the process
    /// main module first, then Win32_Process (WMI) which does not require admin for
    /// most processes.
    /// </summary>
    public string? ResolveExePathFromPid(int pid)
    {
        // Zero and negative ids are refused up front, since no user process has such an id.
        if (pid <= 0)
        {
            return null;
        }

        try
        {
            // GetProcessById throws if the process has already exited; the outer catch then sends
            // the lookup on to WMI.
            using var process = Process.GetProcessById(pid);
            try
            {
                var path = process.MainModule?.FileName;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return path;
                }
            }
            catch
            {
                // MainModule can throw for other-session processes; fall through to WMI.
            }
        }
        catch
        {
            // fall through
        }

        return ResolveExePathViaWmi(pid);
    }

    private string? ResolveExePathViaWmi(int pid)
    {
        try
        {
            // pid is an int, so interpolating it into the WQL text cannot inject extra query
            // syntax.
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = {pid}");
            foreach (System.Management.ManagementBaseObject obj in searcher.Get())
            {
                // WMI can return a null ExecutablePath for processes it cannot inspect; those rows
                // are skipped and the result falls back to null.
                if (obj["ExecutablePath"] is string path && !string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return path;
                }
            }
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[game-file] wmi_resolve_failed pid={pid} err={ex.GetType().Name}: {ex.Message}");
        }

        return null;
    }

    private static long SafeFileSize(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            // An unreadable file reports size 0, the same value as an absent asar, so callers
            // cannot tell the two apart from the size alone.
            return 0;
        }
    }

    public sealed class GameRootDetection
    {
        /// <summary>True when a patchable content archive (resources/app.asar or loose resources/app) was located.</summary>
        public bool IsResolved { get; init; }

        /// <summary>Executable path the detection started from.</summary>
        public string? ExePath { get; init; }

        /// <summary>Game root folder (contains the exe and resources).</summary>
        public string? GameRoot { get; init; }

        /// <summary>Full path to resources\app.asar, or null when absent.</summary>
        public string? AppAsarPath { get; init; }

        /// <summary>Whether resources\app.asar exists.</summary>
        public bool AppAsarExists { get; init; }

        /// <summary>Byte size of resources\app.asar, or 0 when absent.</summary>
        public long AppAsarSize { get; init; }

        /// <summary>Legacy unpacked resources\app JS folder, when present (otherwise null).</summary>
        public string? LooseAppFolder { get; init; }

        /// <summary>True when Electron/Chromium framework markers are present (confident even without asar).</summary>
        public bool IsElectron { get; init; }

        /// <summary>Short machine-readable reason, e.g. app_asar, loose_app_folder, chromium_shell_only.</summary>
        public string ResolverReason { get; init; } = "no_signal";

        /// <summary>
        /// Every field other than ExePath and ResolverReason keeps its default: false, null or 0.
        /// </summary>
        public static GameRootDetection NotResolved(string? exePath = null, string reason = "no_signal")
        {
            return new GameRootDetection
            {
                IsResolved = false,
                ExePath = exePath,
                ResolverReason = reason,
            };
        }
    }
}
