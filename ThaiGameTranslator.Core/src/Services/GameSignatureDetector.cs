using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Heuristic detector — decides whether a foreground window
/// is a GAME rather than a desktop app / launcher / office tool. Pure
/// observation: this class never reads process memory, never injects, never
/// hooks, and never reverses a license. It only stats files next to the exe
/// and scores well-known store, engine and SDK markers.
///
/// Threshold: score >= 60 or a definitive engine marker → IsGame=true.
/// score >= 30 → IsPossibleGame=true.
/// </summary>
public static class GameSignatureDetector
{
    /// <summary>
    /// This constant is also added as a score for the steamapps/common path, for loose .ucas/.utoc
    /// files and for rpg_core.js. Changing it moves the threshold and those weights together, so
    /// each of those signals still crosses it alone.
    /// </summary>
    public const int GameThreshold = 60;
    /// <summary>
    /// This constant is also reused as the weight for the Unreal prereq/crash executables and for
    /// fmod. Changing it changes those weights as well.
    /// </summary>
    public const int PossibleGameThreshold = 30;

    /// <summary>
    /// Inspects a process name + window title + full exe path and returns a
    /// scored result. Pass the title (already UTF-16 decoded) and the exe path.
    /// </summary>
    public static GameSignatureResult Detect(string processName, string windowTitle, string exePath)
    {
        var rawSignals = new List<string>(6);
        var score = 0;
        // The first `??=` to run sets the engine label, so branch order decides it. Only the
        // dispositive markers (UnityPlayer.dll, Content/Paks, the exe-named .pck, renpy/, the
        // parent walk) overwrite it with a plain assignment. For example, a steamapps path sets
        // "steam", and a later UnityPlayer.dll replaces it with "unity".
        string engine = null;
        // The first branch that sets a reason keeps it. It is only used when the result is a game;
        // otherwise the text is rebuilt from the score.
        string reason = null;
        // Once this is set, IsGame is true regardless of score. Kirikiri sets it but labels the
        // engine with `??=`, so a Kirikiri game under a Steam path still reports "steam".
        var definitiveEngine = false;

        string exeDir = null;
        string exeNoExt = null;
        // If the path functions throw, exeDir stays null and every filesystem check below is
        // skipped. The string checks on exePath itself still run.
        try
        {
            if (!string.IsNullOrEmpty(exePath))
            {
                exeDir = Path.GetDirectoryName(exePath);
                exeNoExt = Path.GetFileNameWithoutExtension(exePath);
            }
        }
        catch
        {
            // Path is malformed — skip path-derived signals.
        }

        // ----- Path-derived signals (sync, no I/O) ---------------------
        if (!string.IsNullOrEmpty(exePath))
        {
            // Only one branch of this chain scores. A path that matches both Steam and Epic counts
            // only as Steam. A Steam path alone gives 60, which is enough for IsGame, while Epic
            // or GOG alone (25) stays below even PossibleGameThreshold.
            if (PathContains(exePath, "steamapps/common"))
            {
                Add(rawSignals, "path:steamapps/common");
                score += GameThreshold;
                engine ??= "steam";
            }
            else if (PathContains(exePath, "Epic Games"))
            {
                Add(rawSignals, "path:Epic Games");
                score += 25;
                engine ??= "epic";
            }
            else if (PathContains(exePath, "GOG Galaxy/Games") || PathContains(exePath, "GOG.com/Games"))
            {
                // Both GOG folder spellings are recorded under one signal name.
                Add(rawSignals, "path:GOG Galaxy/Games");
                score += 25;
                engine ??= "gog";
            }
            else if (PathContainsSegment(exePath, "Games"))
            {
                Add(rawSignals, "path:\\Games");
                score += 15;
            }

            // This is checked independently of the chain above, so a
            // "SteamLibrary\steamapps\common" path scores 60 + 25 = 85.
            if (PathContains(exePath, "SteamLibrary"))
            {
                Add(rawSignals, "path:SteamLibrary");
                score += 25;
                engine ??= "steam";
            }
        }

        // ----- Title / process name signals ----------------------------
        if (LooksGameishWord(processName) || LooksGameishWord(windowTitle))
        {
            Add(rawSignals, "title/process:game-like");
            score += 10;
        }

        // This is a case-insensitive substring match on the title only; the process name is not
        // checked here.
        if (TitleContains(windowTitle, "The Novel Game"))
        {
            Add(rawSignals, "title:The Novel Game");
            score += 40;
        }

        // ----- Filesystem checks ---------------------------------------
        // Detect Electron once up-front so the file-specific branches can
        // ignore loose pak/ucas/utoc files that are shipped at the app
        // bundle root rather than as real game content.
        var hasElectronSig = false;
        // This must run before the Unreal loose-file checks, which are skipped when it is set.
        if (!string.IsNullOrEmpty(exeDir) && DirectoryExistsInsensitive(exeDir))
        {
            var res = Path.Combine(exeDir, "resources");
            hasElectronSig = DirectoryExistsInsensitive(Path.Combine(res, "app"))
                || FileExistsInsensitive(res, "app.asar");
        }

        // Every check from here on only adds to the score; there is no cap. A typical Unity build
        // scores UnityPlayer 90 + Game_Data 80 + MonoBleedingEdge 50 = 220.
        if (!string.IsNullOrEmpty(exeDir) && DirectoryExistsInsensitive(exeDir))
        {
            // Steam appid file is the strongest single Steam signal.
            if (FileExistsInsensitive(exeDir, "steam_appid.txt"))
            {
                Add(rawSignals, "file:steam_appid.txt");
                score += 80;
                engine ??= "steam";
                reason ??= "game signature: steam_appid.txt";
                definitiveEngine = true;
            }
            if (FileExistsInsensitive(exeDir, "steam_api64.dll") || FileExistsInsensitive(exeDir, "steam_api.dll"))
            {
                Add(rawSignals, "file:steam_api*.dll");
                score += 70;
                engine ??= "steam";
                reason ??= "game signature: steam_api dll";
            }

            // Unity markers.
            if (FileExistsInsensitive(exeDir, "UnityPlayer.dll"))
            {
                Add(rawSignals, "file:UnityPlayer.dll");
                score += 90;
                engine = "unity"; // Unity is dispositive.
                reason ??= "game signature: Unity player";
                definitiveEngine = true;
            }
            if (FileExistsInsensitive(exeDir, "GameAssembly.dll"))
            {
                Add(rawSignals, "file:GameAssembly.dll");
                score += 70;
                engine ??= "unity";
            }
            if (DirectoryExistsInsensitive(Path.Combine(exeDir, "MonoBleedingEdge")))
            {
                Add(rawSignals, "dir:MonoBleedingEdge");
                score += 50;
                engine ??= "unity";
            }
            // Unity's data folder is conventionally named after the exe, e.g.
            // `Game_Data`; otherwise any `*_Data` folder counts. We
            // probe both forms.
            if (!string.IsNullOrEmpty(exeNoExt)
                && DirectoryExistsInsensitive(Path.Combine(exeDir, exeNoExt + "_Data")))
            {
                Add(rawSignals, "dir:" + exeNoExt + "_Data");
                score += 80;
                engine ??= "unity";
                reason ??= "game signature: Unity *_Data folder";
                definitiveEngine = true;
            }
            else if (AnyDirectoryPatternShallow(exeDir, "*_Data"))
            {
                Add(rawSignals, "dir:*_Data");
                score += 70;
                engine ??= "unity";
            }

            // Unreal markers.
            if (DirectoryExistsInsensitive(Path.Combine(exeDir, "Engine", "Binaries"))
                || DirectoryExistsInsensitive(Path.Combine(exeDir, "..", "Engine", "Binaries")))
            {
                Add(rawSignals, "dir:Engine/Binaries");
                score += 80;
                engine ??= "unreal";
                reason ??= "game signature: Unreal Engine/Binaries";
            }
            if (DirectoryExistsInsensitive(Path.Combine(exeDir, "Engine")))
            {
                Add(rawSignals, "dir:Engine");
                score += 25;
                engine ??= "unreal";
            }
            var pakDir = Path.Combine(exeDir, "Content", "Paks");
            // Only .pak files directly inside Content/Paks count; subfolders are not searched.
            if (DirectoryExistsInsensitive(pakDir) && AnyFilePatternShallow(pakDir, "*.pak"))
            {
                Add(rawSignals, "dir:Content/Paks/*.pak");
                score += 90;
                engine = "unreal";
                reason ??= "game signature: Unreal Content/Paks";
                definitiveEngine = true;
            }
            // This is gated on Electron, so an Electron app's root .pak files add nothing here.
            // The +50 Electron signal further down is scored instead.
            if (!hasElectronSig && AnyFilePatternShallow(exeDir, "*.pak"))
            {
                // Loose .pak at root could be an Electron asar companion
                // (which also ships `.pak`/`.ucas` icons); only treat it as
                // Unreal when Electron isn't in the same root.
                Add(rawSignals, "file:*.pak");
                score += 45;
                engine ??= "unreal";
            }
            if (!hasElectronSig)
            {
                if (AnyFilePatternShallow(exeDir, "*.ucas") || AnyFilePatternShallow(exeDir, "*.utoc"))
                {
                    Add(rawSignals, "file:*.ucas/utoc");
                    score += GameThreshold;
                    engine ??= "unreal";
                }
            }
            // Any one of these files adds 30. On its own that reaches IsPossibleGame only.
            if (FileExistsInsensitive(exeDir, "UE4PrereqSetup_x64.exe")
                || FileExistsInsensitive(exeDir, "UEPrereqSetup_x64.exe")
                || FileExistsInsensitive(exeDir, "CrashReportClient.exe"))
            {
                Add(rawSignals, "file:Unreal prereq/crash exe");
                score += PossibleGameThreshold;
                engine ??= "unreal";
            }

            // Godot.
            if (!string.IsNullOrEmpty(exeNoExt)
                && FileExistsInsensitive(exeDir, exeNoExt + ".pck"))
            {
                Add(rawSignals, "file:" + exeNoExt + ".pck");
                score += 80;
                engine = "godot";
                reason ??= "game signature: Godot .pck";
                definitiveEngine = true;
            }
            else if (AnyFilePatternShallow(exeDir, "*.pck"))
            {
                Add(rawSignals, "file:*.pck");
                score += 40;
                engine ??= "godot";
            }
            if (AnyFilePatternShallow(exeDir, "godot*.dll"))
            {
                Add(rawSignals, "file:godot*.dll");
                score += 40;
                engine ??= "godot";
            }

            // Ren'Py.
            if (DirectoryExistsInsensitive(Path.Combine(exeDir, "renpy")))
            {
                Add(rawSignals, "dir:renpy");
                score += 90;
                engine = "renpy";
                reason ??= "game signature: Ren'Py runtime";
                definitiveEngine = true;
            }
            // This only looks at the top level of game/; archives in deeper folders are not seen.
            var renpyDir = Path.Combine(exeDir, "game");
            if (DirectoryExistsInsensitive(renpyDir))
            {
                if (AnyFilePatternShallow(renpyDir, "*.rpa")
                    || AnyFilePatternShallow(renpyDir, "*.rpyc")
                    || AnyFilePatternShallow(renpyDir, "*.rpy"))
                {
                    Add(rawSignals, "file:game/*.rpa|rpyc|rpy");
                    score += 80;
                    engine ??= "renpy";
                    reason ??= "game signature: Ren'Py archive";
                }
            }

            // Ren'Py (parent-walk fallback): many shipped Ren'Py builds put
            // the launcher exe inside a `<name>-1.0-pc/` subfolder while
            // `renpy/` and `game/` live at the project root. Unless Ren'Py
            // was already detected, walk up the tree a few levels
            // looking for a directory that owns BOTH `renpy/` and `game/`.
            if (engine != "renpy")
            {
                var rootHit = TryFindRenpyRoot(exeDir);
                if (!string.IsNullOrEmpty(rootHit))
                {
                    Add(rawSignals, "renpy_parent_walk");
                    // Two signals are recorded here: the walk marker and the matched root path.
                    Add(rawSignals, "renpy_root:" + rootHit);
                    score += 90;
                    engine = "renpy";
                    reason ??= "game signature: Ren'Py runtime (parent walk)";
                    definitiveEngine = true;
                }
            }

            // Kirikiri.
            if (AnyFilePatternShallow(exeDir, "*.xp3"))
            {
                Add(rawSignals, "file:*.xp3");
                score += 80;
                engine ??= "kirikiri";
                reason ??= "game signature: Kirikiri archive";
                definitiveEngine = true;
            }
            if (AnyFilePatternShallow(exeDir, "krkr*.dll"))
            {
                Add(rawSignals, "file:krkr*.dll");
                score += 50;
                engine ??= "kirikiri";
            }

            // NScripter.
            if (FileExistsInsensitive(exeDir, "nscript.dat")
                || AnyFilePatternShallow(exeDir, "arc*.nsa")
                || AnyFilePatternShallow(exeDir, "*.nsa"))
            {
                Add(rawSignals, "file:nscript.dat or *.nsa");
                score += 80;
                engine ??= "nscripter";
                reason ??= "game signature: NScripter archive";
            }

            // RPG Maker MV/MZ and RGSS.
            var wwwDir = Path.Combine(exeDir, "www");
            // This is read once and reused by the nw.exe check below.
            var packageJson = FileExistsInsensitive(exeDir, "package.json");
            // www/ plus package.json gives 65, which on its own is enough for IsGame.
            if (DirectoryExistsInsensitive(wwwDir) && packageJson)
            {
                Add(rawSignals, "rpgmaker:www+package.json");
                score += 65;
                engine ??= "rpg_maker";
                reason ??= "game signature: RPG Maker MV/MZ";
            }
            if (FileExistsInsensitive(Path.Combine(exeDir, "www", "js"), "rpg_core.js"))
            {
                Add(rawSignals, "file:www/js/rpg_core.js");
                score += GameThreshold;
                engine ??= "rpg_maker";
                reason ??= "game signature: RPG Maker rpg_core.js";
            }
            if (FileExistsInsensitive(Path.Combine(exeDir, "www", "data"), "System.json")
                || FileExistsInsensitive(Path.Combine(exeDir, "data"), "System.json"))
            {
                Add(rawSignals, "file:data/System.json");
                score += 40;
                engine ??= "rpg_maker";
            }
            // nw.exe also needs package.json and either www/ or resources/ before it scores.
            if (FileExistsInsensitive(exeDir, "nw.exe") && packageJson)
            {
                if (DirectoryExistsInsensitive(wwwDir) || DirectoryExistsInsensitive(Path.Combine(exeDir, "resources")))
                {
                    Add(rawSignals, "file:nw.exe+package.json");
                    score += 50;
                    engine ??= "rpg_maker";
                }
            }
            if (AnyFilePatternShallow(exeDir, "Game.rgss*"))
            {
                Add(rawSignals, "file:Game.rgss*");
                score += 70;
                engine ??= "rpg_maker";
                reason ??= "game signature: RPG Maker RGSS";
            }

            // Electron: on its own its +50 only reaches IsPossibleGame.
            if (hasElectronSig)
            {
                Add(rawSignals, "electron:resources/app[.asar]");
                score += 50;
                engine ??= "electron";
            }

            // Other distinctive SDKs.
            if (FileExistsInsensitive(exeDir, "EOSSDK-Win64-Shipping.dll"))
            {
                Add(rawSignals, "sdk:EOS");
                score += 35;
            }
            if (FileExistsInsensitive(exeDir, "Galaxy64.dll") || FileExistsInsensitive(exeDir, "Galaxy.dll"))
            {
                Add(rawSignals, "sdk:GOG Galaxy");
                score += 35;
                engine ??= "gog";
            }
            if (FileExistsInsensitive(exeDir, "discord_game_sdk.dll"))
            {
                Add(rawSignals, "sdk:discord_game_sdk");
                score += 35;
            }
            if (FileExistsInsensitive(exeDir, "fmod.dll")
                || FileExistsInsensitive(exeDir, "fmodstudio.dll")
                || FileExistsInsensitive(exeDir, "fmodL.dll"))
            {
                Add(rawSignals, "sdk:fmod");
                score += PossibleGameThreshold;
            }
            if (FileExistsInsensitive(exeDir, "cri_ware_unity.dll"))
            {
                Add(rawSignals, "sdk:cri_ware_unity");
                score += 35;
                engine ??= "unity";
            }
            if (FileExistsInsensitive(exeDir, "xinput1_3.dll")
                || FileExistsInsensitive(exeDir, "xinput1_4.dll"))
            {
                Add(rawSignals, "sdk:xinput");
                score += 15;
            }
            // This only scores once the engine is already "renpy". It must therefore stay after
            // every Ren'Py check, including the parent walk.
            if (AnyFilePatternShallow(exeDir, "python*.dll") && engine == "renpy")
            {
                Add(rawSignals, "file:python*.dll");
                score += 10;
            }
        }

        // For example, a score of 45 with no definitive marker gives IsGame=false and
        // IsPossibleGame=true. A score of 20 gives neither.
        var isGame = definitiveEngine || (score >= GameThreshold);
        bool isPossibleGame;
        if (isGame)
        {
            // IsPossibleGame is always true when IsGame is, so callers can test it alone for "at
            // least possible".
            isPossibleGame = true;
        }
        else
        {
            isPossibleGame = score >= PossibleGameThreshold;
        }

        // Reason fallback for cases where nothing yielded engine markers but
        // score crossed a threshold through path/title signals alone.
        string finalReason;
        if (isGame)
        {
            // When the game result came from the score alone, with no branch setting a reason, the
            // text reports the score and engine instead.
            finalReason = reason ?? $"game signature: score={score} engine={engine ?? "unknown"}";
        }
        else if (isPossibleGame)
        {
            finalReason = $"possible game: score={score} signals={rawSignals.Count} engine={engine ?? "unknown"}";
        }
        else
        {
            finalReason = "no game evidence";
        }

        return new GameSignatureResult(
            IsGame: isGame,
            IsPossibleGame: isPossibleGame,
            Engine: engine,
            Score: score,
            Signals: rawSignals,
            Reason: finalReason);
    }

    /// <summary>
    /// Formats a single activity-log line. The caller is responsible for
    /// emitting it.
    /// </summary>
    public static string FormatLog(
        string processName,
        string windowTitle,
        string exePath,
        GameSignatureResult result)
    {
        // An empty list prints "(none)" so the brackets are never empty in the log.
        var sigText = result.Signals.Count == 0
            ? "(none)"
            : string.Join(",", result.Signals);
        // The title is cut to 60 characters plus an ellipsis, and a null path prints "(null)". The
        // line is not escaped, so quotes inside the title appear as they are.
        return string.Concat(
            "GameSignatureDetect: process=", processName,
            " title=\"", Truncate(windowTitle, 60), "\"",
            " exePath=", exePath ?? "(null)",
            " ", $"score={result.Score} ",
            "engine=", result.Engine ?? "none",
            " ", $"isGame={result.IsGame} ",
            $"isPossibleGame={result.IsPossibleGame} ",
            "signals=[", sigText, "] reason=", result.Reason);
    }

    // ------------------------------------------------------------------
    // Engine-folder marker helpers.
    //
    // They are pure observation: file/dir stat calls only — no process
    // memory reads, no injection, no hooks.
    // ------------------------------------------------------------------

    private const int ParentWalkMaxLevels = 3;

    /// <summary>
    /// Walks up to <see cref="ParentWalkMaxLevels"/> levels above
    /// <paramref name="exeDir"/> looking for a directory that contains BOTH
    /// <c>renpy</c> and <c>game</c> subfolders — the canonical Ren'Py
    /// install layout. Returns the absolute path of the matching root or
    /// <c>null</c> if none found.
    ///
    /// Pure observation: file/dir stat calls only — no process memory
    /// reads, no injection, no hooks. Exceptions from the FS layer end
    /// the walk with <c>null</c>.
    /// </summary>
    public static string? TryFindRenpyRoot(string? exeDir)
    {
        if (string.IsNullOrEmpty(exeDir))
        {
            return null;
        }

        var current = exeDir;
        // Level 0 tests the parent of exeDir, not exeDir itself. For "C:\a\b\c\d" this checks
        // "C:\a\b\c", "C:\a\b" and "C:\a", then stops. The loop also stops early at a root, where
        // GetDirectoryName returns null.
        for (var level = 0; level < ParentWalkMaxLevels && !string.IsNullOrEmpty(current); level++)
        {
            try
            {
                var parent = Path.GetDirectoryName(current);
                if (string.IsNullOrEmpty(parent))
                {
                    break;
                }
                var rpDir = Path.Combine(parent, "renpy");
                var gameDir = Path.Combine(parent, "game");
                if (DirectoryExistsInsensitive(rpDir)
                    && DirectoryExistsInsensitive(gameDir))
                {
                    return parent;
                }
                // Only move up after the current parent fails both checks.
                current = parent;
            }
            catch
            {
                // Path manipulation or FS stat threw — bail out so the caller
                // can fall back to a non-Ren'Py engine guess.
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Case-insensitive file existence probe — does a file with this exact
    /// name OR a case-flipped variant exist in <paramref name="dir"/>?
    /// Returns <c>false</c> on any FS error.
    /// </summary>
    public static bool FileExistsInsensitive(string? dir, string? fileName)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            if (!Directory.Exists(dir))
            {
                return false;
            }
            // File.Exists is the quick exact-name probe. The enumeration is the case-insensitive
            // fallback. fileName is passed as a search pattern, so wildcard characters in it would
            // match by pattern.
            return File.Exists(Path.Combine(dir, fileName))
                || Directory.EnumerateFiles(
                        dir,
                        fileName,
                        new EnumerationOptions
                        {
                            MatchCasing = MatchCasing.CaseInsensitive,
                            RecurseSubdirectories = false,
                            ReturnSpecialDirectories = false,
                        })
                   .Any();
        }
        catch
        {
            return false;
        }
    }

    public static bool DirectoryExistsInsensitive(string? path)
    {
        try
        {
            // Null, empty or throwing input all give false rather than an exception.
            return !string.IsNullOrEmpty(path) && Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks whether ANY file in <paramref name="dir"/> matches
    /// <paramref name="pattern"/> (wildcard, e.g. <c>*.rpyc</c>).
    /// Single-level only — never recurses into subfolders.
    /// </summary>
    public static bool AnyFilePatternShallow(string? dir, string? pattern)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(pattern))
            {
                return false;
            }
            if (!Directory.Exists(dir))
            {
                return false;
            }
            // Any() stops at the first match, so large directories are not fully listed.
            return Directory.EnumerateFiles(
                        dir,
                        pattern,
                        new EnumerationOptions
                        {
                            MatchCasing = MatchCasing.CaseInsensitive,
                            RecurseSubdirectories = false,
                            ReturnSpecialDirectories = false,
                        })
                   .Any();
        }
        catch
        {
            return false;
        }
    }

    public static bool AnyDirectoryPatternShallow(string? dir, string? pattern)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(pattern))
            {
                return false;
            }
            if (!Directory.Exists(dir))
            {
                return false;
            }
            return Directory.EnumerateDirectories(
                        dir,
                        pattern,
                        new EnumerationOptions
                        {
                            MatchCasing = MatchCasing.CaseInsensitive,
                            RecurseSubdirectories = false,
                            ReturnSpecialDirectories = false,
                        })
                   .Any();
        }
        catch
        {
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Internals.
    // ------------------------------------------------------------------

    private static bool PathContains(string path, string fragment)
    {
        // Bidirectional: callers may pass either form ("steamapps/common" or
        // "SteamLibrary/steamapps/common") regardless of slash direction.
        return path.Contains(fragment.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase)
            || path.Contains(fragment.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    private static bool PathContainsSegment(string path, string segment)
    {
        // Matches only when segment is a whole path component so "Games" in
        // "Game Studios" doesn't trigger.
        var sepKey = "\\" + segment + "\\";
        var altKey = "/" + segment + "/";
        // The separators are included in the key so that "Games" inside "Game Studios" or
        // "MyGames" does not match.
        return path.Contains(sepKey, StringComparison.OrdinalIgnoreCase)
            || path.Contains(altKey, StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksGameishWord(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }
        // This is a plain substring test, so any title containing "game", such as "Game Bar", adds
        // the +10.
        var lower = s!.ToLowerInvariant();
        return lower.Contains("game")
            || lower.Contains("unity")
            || lower.Contains("unreal")
            || lower.Contains("godot")
            || lower.Contains("renpy")
            || lower.Contains("rpg")
            || lower.Contains("novel");
    }

    private static bool TitleContains(string? title, string fragment)
    {
        return !string.IsNullOrEmpty(title)
            && title!.Contains(fragment, StringComparison.OrdinalIgnoreCase);
    }

    public sealed record GameSignatureResult(
        bool IsGame,
        bool IsPossibleGame,
        string? Engine,
        int Score,
        IReadOnlyList<string> Signals,
        string Reason);

    /// <summary>
    /// This removes duplicates by exact string, so a signal is listed once even if several branches
    /// add the same text.
    /// </summary>
    private static void Add(List<string> list, string signal)
    {
        if (!list.Contains(signal))
        {
            list.Add(signal);
        }
    }

    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }
        // Cuts by UTF-16 code units, so the cut at 60 can fall inside a surrogate pair.
        return s.Length <= max ? s : s[..max] + "…";
    }
}
