/*
 * Classifies a game path into a capabilities record: whether it is a game, whether a BepInEx
 * loader is installed or staged, which file-patch framework applies, whether game files can be
 * patched, and which translation mode to recommend. Callers enter through DetectForPath or
 * DetectForExecutable, which resolve a file, ROM, ISO or folder and end in DetectForFolder or in a
 * single-file GBA or PSP probe. DetectForFolder runs the independent BepInEx and framework probes,
 * then layers engine-specific overrides (RPG Maker MZ layout, Unity IL2CPP and XUnity state,
 * KiriKiri loose scripts) before choosing the recommended mode. Most probes are static filesystem
 * checks that turn I/O errors into negative answers, and the instance carries the optional log
 * callback.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Unified folder probe that answers three independent boolean questions the
/// UI needs in advance:
/// <list type="bullet">
///   <item><description><b>isGame</b> — does the folder look like a game at
///     all?</description></item>
///   <item><description><b>hasBepInEx</b> — is the BepInEx loader installed,
///     or at least obviously staged?</description></item>
///   <item><description><b>canPatchGameFiles</b> — independently from
///     BepInEx, does the detected engine support patching the game files?
///     </description></item>
/// </list>
///
/// The detector is a sibling of <see cref="GameSignatureDetector"/> but
/// keeps its own verdict surface so the UI does not have to recompose the
/// answer from <c>supported</c> / <c>detectedGameFamily</c> strings.
/// Results are logged with the <c>[game-capability]</c>, <c>[patch-capability]</c> and <c>[rpgmaker-detect]</c>
/// prefixes.
/// </summary>
public sealed partial class GameTranslationCapabilityDetector
{
    /// <summary>
    /// Optional diagnostic sink; every call site uses `?.Invoke`, so constructing without a
    /// callback silently disables logging.
    /// </summary>
    private readonly System.Action<string> _log;

    public GameTranslationCapabilityDetector(System.Action<string>? log = null)
    {
        _log = log;
    }

    /// <summary>
    /// Probe the install folder of a known game executable.  Honours the
    /// <paramref name="isGame"/> verdict so the UI can pass through the
    /// existing <c>game</c> flag for the <c>isGame=true</c> branch.
    /// </summary>
    public GameTranslationCapabilities DetectForExecutable(string? executablePath, bool isGame)
    {
        // A false isGame short-circuits before any filesystem access, so callers can pass their
        // own verdict straight through and get the NotAGame result.
        if (!isGame || string.IsNullOrWhiteSpace(executablePath))
        {
            return GameTranslationCapabilities.NotAGame();
        }

        string? folder;
        // Path.GetDirectoryName can throw on malformed input; any such failure becomes NotAGame
        // rather than propagating to the UI.
        try
        {
            folder = Path.GetDirectoryName(executablePath);
        }
        catch
        {
            return GameTranslationCapabilities.NotAGame();
        }

        // GetDirectoryName yields null for a root path and an empty string for a bare file name,
        // e.g. "game.exe" gives "", so both cases end here as NotAGame.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return GameTranslationCapabilities.NotAGame();
        }

        // The executable itself is not inspected; only its folder is probed.
        return DetectForFolder(folder);
    }

    /// <summary>
    /// Accepts a file or a directory. Files are dispatched by content first (GBA ROM, PSP ISO),
    /// then by the .exe extension, and any other file falls back to probing its containing folder;
    /// directories are probed directly after stepping out of a Unity data folder.
    /// </summary>
    public GameTranslationCapabilities DetectForPath(string? gamePath, bool isGame)
    {
        if (!isGame || string.IsNullOrWhiteSpace(gamePath))
        {
            return GameTranslationCapabilities.NotAGame();
        }

        try
        {
            // GetFullPath resolves relative input against the current directory and throws on
            // invalid characters; the catch below turns that into NotAGame.
            var fullPath = Path.GetFullPath(gamePath);
            if (File.Exists(fullPath))
            {
                // ROM and ISO checks run before the .exe branch because those files are classified
                // on their own rather than by their folder; both checks also require the matching
                // extension, so an .exe never passes them.
                if (IsGbaRom(fullPath))
                {
                    return DetectForGbaRom(fullPath);
                }

                if (IsPspIso(fullPath))
                {
                    return DetectForPspIso(fullPath);
                }

                if (string.Equals(Path.GetExtension(fullPath), ".exe", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Re-enters with isGame forced true, since the caller's flag was already
                    // checked at the top.
                    return DetectForExecutable(fullPath, isGame: true);
                }

                // A non-executable file, such as an archive inside the install folder, still gets
                // its parent folder probed.
                var exeFolder = Path.GetDirectoryName(fullPath);
                return !string.IsNullOrWhiteSpace(exeFolder) && Directory.Exists(exeFolder)
                    ? DetectForFolder(exeFolder)
                    : GameTranslationCapabilities.NotAGame();
            }

            if (Directory.Exists(fullPath))
            {
                // If the user picked "<Name>_Data" inside a Unity install, the normalisation moves
                // up to the install folder so the executable, BepInEx and GameAssembly.dll are
                // found beside it.
                return DetectForFolder(NormalizeUnityDataFolder(fullPath));
            }
        }
        catch
        {
            return GameTranslationCapabilities.NotAGame();
        }

        // Reached when the path names neither an existing file nor an existing directory.
        return GameTranslationCapabilities.NotAGame();
    }

    /// <summary>
    /// Probe an already-resolved game folder.
    /// </summary>
    public GameTranslationCapabilities DetectForFolder(string? gameFolder)
    {
        // IsGame is set unconditionally: this method assumes the caller already decided the folder
        // is a game, and only the remaining fields vary.
        var caps = new GameTranslationCapabilities
        {
            IsGame = true,
            InspectedFolder = gameFolder,
        };

        // The Unity verdict is computed once and feeds both the framework probe (as its
        // last-resort Unity match) and the Unity override and recommendation logic below.
        var isUnity = IsUnityFolder(gameFolder!);
        var (bepInEx, bepInExReason) = DetectBepInEx(gameFolder!);
        caps.HasBepInEx = bepInEx;
        caps.BepInExReason = bepInExReason;
        // GameAssembly.dll in the folder root is the IL2CPP marker; it blocks the Unity file patch
        // below and also stops BepInEx from being recommended for non-Unity folders.
        caps.LooksIl2Cpp = File.Exists(Path.Combine(gameFolder!, "GameAssembly.dll"));

        var (detectedFramework, frameworkReason) = DetectPatchFramework(gameFolder!, isUnity);
        // When no framework matches, the patch fields keep their defaults and only the
        // recommendation step runs, which can still pick BepInEx.
        if (detectedFramework is not null)
        {
            caps.PatchFramework = detectedFramework;
            caps.PatchReason = frameworkReason;
            if (string.Equals(detectedFramework, "RPGMakerMZ", System.StringComparison.Ordinal))
            {
                // The layout is resolved only for the RPGMakerMZ framework and logged only when it
                // resolves; a null layout leaves RpgMakerMz null but does not change patchability.
                caps.RpgMakerMz = ResolveRpgMakerMzLayout(gameFolder!);
                if (caps.RpgMakerMz is not null)
                {
                    _log?.Invoke(
                        $"[rpgmaker-detect] engine=RPGMakerMZ " +
                        $"runtime=NWJS " +
                        $"root={caps.RpgMakerMz.GameRoot} " +
                        $"dataDir={caps.RpgMakerMz.DataDir} " +
                        $"jsDir={caps.RpgMakerMz.JsDir} " +
                        $"fontsDir={caps.RpgMakerMz.FontsDir ?? "(none)"}");
                    _log?.Invoke(
                        $"[rpgmaker-detect] patchable=True reason={frameworkReason}");
                }
            }

            // The resolver's CanPatchWholeGame is the baseline verdict; the Unity and KiriKiri
            // branches below may overwrite it, so they must stay after this line.
            var capability = PatchCapabilityResolver.Resolve(detectedFramework);
            caps.CanPatchGameFiles = capability.CanPatchWholeGame;
            // For Unity the resolver's answer is replaced: IL2CPP builds are set unpatchable,
            // while other builds are set patchable and differ only in the reason, chosen in order:
            // text dumps present, then XUnity plugin installed, else install required.
            if (isUnity)
            {
                if (caps.LooksIl2Cpp)
                {
                    caps.CanPatchGameFiles = false;
                    caps.PatchReason = "unity_il2cpp_xunity_bake_not_bundled";
                }
                else
                {
                    caps.CanPatchGameFiles = true;
                    // Example: a non-IL2CPP Unity folder with
                    // BepInEx/plugins/XUnity.AutoTranslator.Plugin.Core.dll but no key=value lines
                    // under BepInEx/Translation gets "unity_asset_scan_pending".
                    caps.PatchReason = HasXUnityTranslatableTextDumps(gameFolder!)
                        ? "unity_xunity_text_dumps_ready"
                        : HasXUnityAutoTranslator(gameFolder!)
                            ? "unity_asset_scan_pending"
                            : "unity_xunity_install_required";
                }
            }

            // KiriKiri games commonly ship `.xp3` archives. We also require at least one
            // *loose* `.ks` script, otherwise the archive is treated as encrypted and the
            // game is left to OCR / Hook Text.
            if (caps.CanPatchGameFiles
                && string.Equals(detectedFramework, "KiriKiri", System.StringComparison.Ordinal))
            {
                // This check runs only when the baseline already allowed patching, and only an
                // explicit false result downgrades it; it also applies when a Unity folder was
                // classified as KiriKiri.
                var hasLooseKs = KiriKiriGamePatchScanner.HasLooseKsScripts(gameFolder!);
                if (hasLooseKs is false)
                {
                    caps.CanPatchGameFiles = false;
                    caps.PatchReason = "kirikiri_encrypted_xp3_no_loose_ks";
                    _log?.Invoke(
                        $"[patch-capability] framework=KiriKiri canPatchWholeGame=false " +
                        $"reason=no_loose_ks_encrypted_xp3 " +
                        $"gate=ui_parity_with_hook_text (แปลไฟล์เกม hidden — no rewritable scripts; use OCR / Hook Text)");
                }
            }

            // caps.PatchReason, which holds the detection reason or an override set above, is
            // preferred over the resolver's own reason in this line.
            _log?.Invoke(
                $"[patch-capability] framework={capability.Framework} " +
                $"canPatchWholeGame={caps.CanPatchGameFiles} " +
                $"reason={caps.PatchReason ?? capability.Reason} " +
                $"enabledFeatureFlag={capability.EnabledFeatureFlag}");
        }

        // Unity only recommends the file patch when it is available. Other games prefer
        // BepInEx when it is installed and the game is not IL2CPP, then the file patch.
        if (isUnity)
        {
            // Unity never gets the BepInEx recommendation here even with BepInEx installed; the
            // mode is the file patch or nothing, so an IL2CPP Unity folder ends with no
            // recommendation.
            caps.RecommendedMode = caps.CanPatchGameFiles ? "game_file_patch" : null;
        }
        else if (caps.HasBepInEx && !caps.LooksIl2Cpp)
        {
            // For non-Unity folders a BepInEx signal outranks the file patch unless
            // GameAssembly.dll marks IL2CPP; e.g. a KiriKiri folder with a winhttp.dll and loose
            // scripts still gets "bepinex_full_game".
            caps.RecommendedMode = "bepinex_full_game";
        }
        else if (caps.CanPatchGameFiles)
        {
            caps.RecommendedMode = "game_file_patch";
        }
        else
        {
            caps.RecommendedMode = null;
        }

        // One summary line per folder probe; the BepInEx reason and framework segments are omitted
        // when they are null.
        _log?.Invoke(
            $"[game-capability] folder={gameFolder} isGame=true unity={isUnity} il2cpp={caps.LooksIl2Cpp} " +
            $"bepinex={caps.HasBepInEx}{(caps.BepInExReason is null ? "" : $" reason={caps.BepInExReason}")} " +
            $"patchable={caps.CanPatchGameFiles}{(caps.PatchFramework is null ? "" : $" framework={caps.PatchFramework} reason={caps.PatchReason}")} " +
            $"recommendedMode={caps.RecommendedMode ?? "<none>"}");

        return caps;
    }

    /// <summary>
    /// A GBA ROM is judged from its own header with no folder scan; only one specific title and
    /// game-code pair is reported patchable, and any other ROM that passed IsGbaRom gets the
    /// unsupported reason and no recommended mode.
    /// </summary>
    private GameTranslationCapabilities DetectForGbaRom(string romPath)
    {
        var detectedFolder = Path.GetDirectoryName(romPath);
        var ready = IsPokemonLeafGreenBpgeRom(romPath);
        var caps = new GameTranslationCapabilities
        {
            IsGame = true,
            InspectedFolder = string.IsNullOrWhiteSpace(detectedFolder) ? null : detectedFolder,
            CanPatchGameFiles = ready,
            PatchFramework = "GBA",
            PatchReason = ready
                ? "gba_pokemon_leafgreen_bpge_gen3_repoint_supported"
                : "gba_header_0x96_unsupported_strategy",
            RecommendedMode = ready ? "game_file_patch" : null,
        };
        _log?.Invoke(
            $"[game-capability] file={romPath} isGame=true patchable={caps.CanPatchGameFiles} " +
            $"framework={caps.PatchFramework} reason={caps.PatchReason} recommendedMode={caps.RecommendedMode ?? "<none>"}");
        return caps;
    }

    /// <summary>
    /// PSP ISOs are recognised but reported unpatchable with no recommended mode, whatever the disc
    /// contains.
    /// </summary>
    private GameTranslationCapabilities DetectForPspIso(string isoPath)
    {
        var detectedFolder = Path.GetDirectoryName(isoPath);
        var caps = new GameTranslationCapabilities
        {
            IsGame = true,
            InspectedFolder = string.IsNullOrWhiteSpace(detectedFolder) ? null : detectedFolder,
            CanPatchGameFiles = false,
            PatchFramework = "PSP",
            PatchReason = "psp_text_codec_not_cracked_image_lane_only",
            RecommendedMode = null,
        };
        _log?.Invoke(
            $"[game-capability] file={isoPath} isGame=true patchable={caps.CanPatchGameFiles} " +
            $"framework={caps.PatchFramework} reason={caps.PatchReason} recommendedMode=<none>");
        return caps;
    }

    /// <summary>
    /// Unity is inferred from any one of: the folder itself being a data folder, UnityPlayer.dll,
    /// GameAssembly.dll, or a child directory whose name ends in "_Data", the last test going by
    /// name alone without checking its contents.
    /// </summary>
    private static bool IsUnityFolder(string folder)
    {
        if (IsUnityDataFolder(folder))
        {
            return true;
        }

        if (File.Exists(Path.Combine(folder, "UnityPlayer.dll")))
        {
            return true;
        }

        if (File.Exists(Path.Combine(folder, "GameAssembly.dll")))
        {
            return true;
        }

        try
        {
            // Enumeration errors such as access denied are swallowed, leaving the answer false.
            foreach (var path in Directory.EnumerateDirectories(folder))
            {
                if (path.EndsWith("_Data", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            // best-effort only
        }

        return false;
    }

    /// <summary>
    /// Returns the parent of a validated Unity data folder, keeping the input when the parent is
    /// missing or blank; any error also returns the input unchanged.
    /// </summary>
    private static string NormalizeUnityDataFolder(string folder)
    {
        try
        {
            if (!IsUnityDataFolder(folder))
            {
                return folder;
            }

            var parent = Path.GetDirectoryName(folder);
            return !string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent)
                ? parent
                : folder;
        }
        catch
        {
            return folder;
        }
    }

    private static bool IsUnityDataFolder(string folder)
    {
        try
        {
            // Trailing separators are trimmed first because GetFileName of "C:\Game\Foo_Data\"
            // returns an empty string, which would fail the suffix test.
            var leaf = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // The "_Data" suffix alone is not enough; resources.assets, Managed or il2cpp_data
            // must also exist inside, so an unrelated folder named "Save_Data" is rejected.
            return !string.IsNullOrEmpty(leaf)
                && leaf.EndsWith("_Data", System.StringComparison.OrdinalIgnoreCase)
                && (File.Exists(Path.Combine(folder, "resources.assets"))
                    || Directory.Exists(Path.Combine(folder, "Managed"))
                    || Directory.Exists(Path.Combine(folder, "il2cpp_data")));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Look for the BepInEx runtime by checking, in order:
    /// <list type="bullet">
    ///   <item><description><c>BepInEx/core/BepInEx.dll</c> — the loader is installed.</description></item>
    ///   <item><description>a <c>BepInEx/</c> folder (with <c>plugins</c> or <c>config</c> noted
    ///     in the reason).</description></item>
    ///   <item><description><c>doorstop_config.ini</c> or a <c>winhttp.dll</c> shim next to
    ///     the executable.</description></item>
    /// </list>
    /// </summary>
    private static (bool HasBepInEx, string? Reason) DetectBepInEx(string folder)
    {
        // Checks run from strongest to weakest signal and the first hit returns, so the reason
        // names the most specific evidence; a BepInEx folder counts as present even when empty.
        if (File.Exists(Path.Combine(folder, "BepInEx", "core", "BepInEx.dll")))
        {
            return (true, "BepInEx/core/BepInEx.dll");
        }

        var bepInExRoot = Path.Combine(folder, "BepInEx");
        if (Directory.Exists(bepInExRoot))
        {
            if (Directory.Exists(Path.Combine(bepInExRoot, "plugins")))
            {
                return (true, "BepInEx/plugins folder");
            }

            if (Directory.Exists(Path.Combine(bepInExRoot, "config")))
            {
                return (true, "BepInEx/config folder");
            }

            return (true, "BepInEx folder");
        }

        // Without any BepInEx folder, a doorstop config or a winhttp.dll beside the executable is
        // still accepted as a staged loader; both are matched by file name only.
        if (File.Exists(Path.Combine(folder, "doorstop_config.ini")))
        {
            return (true, "doorstop_config.ini");
        }

        if (File.Exists(Path.Combine(folder, "winhttp.dll")))
        {
            return (true, "winhttp.dll shim");
        }

        // (false, null) is the negative outcome, and the null reason is what makes DetectForFolder
        // drop the reason from its log.
        return (false, null);
    }

    /// <summary>
    /// Independent of BepInEx, ask: which file-patch framework does this folder
    /// carry?  Checks run in a fixed order and the first match wins; a Unity
    /// folder with no other match reports Unity as not generically patchable.
    /// </summary>
    private static (string? Framework, string? Reason) DetectPatchFramework(string folder, bool isUnity)
    {
        // ── GBA ROM ───────────────────────────────────────────────────
        if (HasAnyValidGbaRom(folder))
        {
            // Single-file formats are checked first, so a folder holding a valid ROM or ISO is
            // classified by it even if it also looks like another engine.
            return (
                "GBA",
                "*.gba header 0x96");
        }

        // ── PSP ISO ───────────────────────────────────────────────────
        if (HasAnyValidPspIso(folder))
        {
            return (
                "PSP",
                "*.iso ISO9660 system id \"PSP GAME\"");
        }

        // ── Ren'Py ────────────────────────────────────────────────────
        // Ren'Py lays out a project as `<root>/game/` plus `<root>/renpy/`
        // runtime modules or rpa/rpy/rpyc files inside `game/`.
        var renpyGameFolder = Path.Combine(folder, "game");
        var renpyRuntimeFolder = Path.Combine(folder, "renpy");
        // A game folder alone is not enough; it needs the renpy runtime folder beside it or at
        // least one .rpa, .rpy or .rpyc file directly inside it.
        if (Directory.Exists(renpyGameFolder))
        {
            if (Directory.Exists(renpyRuntimeFolder)
                || HasAnyFile(renpyGameFolder, "*.rpa")
                || HasAnyFile(renpyGameFolder, "*.rpy")
                || HasAnyFile(renpyGameFolder, "*.rpyc"))
            {
                return ("Ren'Py", "game/ + rpa/rpy/renpy signal");
            }
        }

        // When the direct layout is absent, the shared detector's root lookup is consulted and any
        // non-empty result is embedded in the reason.
        var renpyParentResolved = GameSignatureDetector.TryFindRenpyRoot(folder);
        if (!string.IsNullOrEmpty(renpyParentResolved))
        {
            return ("Ren'Py", "parent walk → " + renpyParentResolved);
        }

        // ── TyranoScript ──────────────────────────────────────────────
        // TyranoScript stores its scenario scripts as plain `.ks` files
        // under `<root>/data/scenario/`.
        var tyranoScenarioFolder = Path.Combine(folder, "data", "scenario");
        // Because the Ren'Py checks run first, a folder with both game/ scripts and data/scenario
        // is reported as Ren'Py, not TyranoScript.
        if (Directory.Exists(tyranoScenarioFolder) && HasAnyFile(tyranoScenarioFolder, "*.ks"))
        {
            return ("TyranoScript", "data/scenario/*.ks");
        }

        if (Directory.Exists(Path.Combine(folder, "tyrano")))
        {
            return ("TyranoScript", "tyrano/ folder");
        }

        var tyranoResources = Path.Combine(folder, "resources");
        var tyranoAppAsar = Path.Combine(tyranoResources, "app.asar");
        // resources/app.asar is matched by existence alone, without looking inside the archive.
        if (File.Exists(tyranoAppAsar))
        {
            return (
                "TyranoScript",
                "resources/app.asar (Electron-packaged)");
        }

        // ── RPG Maker ─────────────────────────────────────────────────
        var rpgMakerMzReason = DetectRpgMakerMz(folder);
        // MZ is tested before the generic RPG Maker checks because an MZ install also has
        // data/Map*.json and js/plugins.js; this order is what lets it be reported as RPGMakerMZ
        // and get its layout resolved.
        if (rpgMakerMzReason is not null)
        {
            return ("RPGMakerMZ", rpgMakerMzReason);
        }

        var rpgMakerWwwData = Path.Combine(folder, "www", "data");
        // The www/data form is checked before the root data form; either needs at least one
        // Map*.json directly in that folder.
        if (Directory.Exists(rpgMakerWwwData) && HasAnyFile(rpgMakerWwwData, "Map*.json"))
        {
            return ("RPG Maker", "www/data/Map*.json");
        }

        var rpgMakerData = Path.Combine(folder, "data");
        if (Directory.Exists(rpgMakerData) && HasAnyFile(rpgMakerData, "Map*.json"))
        {
            return ("RPG Maker", "data/Map*.json");
        }

        // The pattern matches any top-level file whose name starts with Game.rgss, e.g.
        // Game.rgss3a.
        if (HasAnyFile(folder, "Game.rgss*"))
        {
            return ("RPG Maker", "Game.rgss*");
        }

        // A lone js/plugins.js is the weakest RPG Maker signal and comes last in this group.
        if (File.Exists(Path.Combine(folder, "js", "plugins.js")))
        {
            return ("RPG Maker", "js/plugins.js");
        }

        // ── FalcomFDK ─────────────────────────────────────────────────
        // Steam builds ship FPAC archives under `pac/steam/`.
        if (IsFalcomFdkFolder(folder))
        {
            return ("FalcomFDK", "pac/steam/script_en.pac + table_en.pac (FPAC)");
        }

        // ── KiriKiri ──────────────────────────────────────────────────
        var hasAnyXp3 = HasAnyFile(folder, "*.xp3");
        // Any top-level .xp3 selects KiriKiri here; whether it is actually patchable is decided
        // later by the loose .ks check in DetectForFolder.
        if (hasAnyXp3)
        {
            return ("KiriKiri", "*.xp3 archive");
        }

        // ── GameMaker ─────────────────────────────────────────────────
        // Require both `Maybe.toml` and `assets.zip`.
        var gameMakerMaybe = Path.Combine(folder, "Maybe.toml");
        var gameMakerAssets = Path.Combine(folder, "assets.zip");
        // Both files must sit in the folder root; either one alone does not match.
        if (File.Exists(gameMakerMaybe) && File.Exists(gameMakerAssets))
        {
            return ("GameMaker", "Maybe.toml + assets.zip (GML runtime)");
        }

        // ── Unreal Engine ─────────────────────────────────────────────
        // UE games ship `Engine/` plus one or more `Content/Paks/*.pak`, either
        // directly or under a project subfolder.
        if (Directory.Exists(Path.Combine(folder, "Engine")))
        {
            // Paths use '/' and are converted by DirectoryExistsAny; the sibling Content/Paks
            // folder only has to exist, while the nested project form must contain a .pak.
            var unrealSiblingPaks = new[] { "Content/Paks" };
            if (DirectoryExistsAny(folder, unrealSiblingPaks)
                || HasNestedContentPaks(folder))
            {
                return ("Unreal Pak", "Engine + <Project>/Content/Paks");
            }
        }

        // Without the Engine/Content/Paks layout, a top-level .pak counts only when
        // Engine/Binaries or Binaries/Win64 exists beside it.
        if (HasAnyFile(folder, "*.pak"))
        {
            if (Directory.Exists(Path.Combine(folder, "Engine", "Binaries"))
                || Directory.Exists(Path.Combine(folder, "Binaries", "Win64")))
            {
                return ("Unreal Pak", "*.pak alongside Engine/Binaries");
            }
        }

        // ── NScripter ─────────────────────────────────────────────────
        if (File.Exists(Path.Combine(folder, "nscript.dat")) || File.Exists(Path.Combine(folder, "0.txt")))
        {
            // Either file name alone is enough; only existence is checked, not content.
            return ("NScripter", "nscript.dat / 0.txt");
        }

        // ── YuRis ─────────────────────────────────────────────────────
        // YU-RIS titles keep `*.ypf` archives under `pac/`. Require a valid
        // `YPF\0` magic to avoid matching stray `.ypf` lookalikes.
        if (HasYuRisArchive(folder))
        {
            return ("YuRis", "pac/*.ypf (YU-RIS YSTB)");
        }

        // Unity with no other match: generic file patch is not supported.
        if (isUnity)
        {
            // Reached only when nothing above matched; the Unity name lets DetectForFolder apply
            // its Unity overrides, which replace this reason.
            return ("Unity", "unity_generic_file_patch_not_supported");
        }

        // (null, null) means no framework, and DetectForFolder then leaves all patch fields at
        // their defaults.
        return (null, null);
    }

    /// <summary>True if <c>&lt;folder&gt;/&lt;child&gt;/Content/Paks</c> holds at least one <c>*.pak</c>.</summary>
    private static bool HasNestedContentPaks(string folder)
    {
        try
        {
            foreach (var child in Directory.EnumerateDirectories(folder))
            {
                var paks = Path.Combine(child, "Content", "Paks");
                if (!Directory.Exists(paks))
                {
                    continue;
                }
                // The loop body returns on the first enumerated file, making this an existence
                // test that stops without listing the rest.
                foreach (var _ in Directory.EnumerateFiles(paks, "*.pak", SearchOption.TopDirectoryOnly))
                {
                    return true;
                }
            }
        }
        catch
        {
            // best-effort only
        }

        return false;
    }

    private static bool HasAnyFile(string folder, string searchPattern)
    {
        // Missing folders and enumeration errors both read as no match, so callers need no guard;
        // the loop returns at the first match, so large folders are not fully listed.
        if (!Directory.Exists(folder))
        {
            return false;
        }

        try
        {
            foreach (var _ in Directory.EnumerateFiles(folder, searchPattern, SearchOption.TopDirectoryOnly))
            {
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Top-level <c>*.ypf</c> archives under <c>pac/</c>, validated by the
    /// <c>YPF\0</c> magic in the first four bytes of each file.
    /// </summary>
    private static bool HasYuRisArchive(string folder)
    {
        var pacFolder = Path.Combine(folder, "pac");
        if (!Directory.Exists(pacFolder))
        {
            return false;
        }

        // The 4-byte buffer is reused for every candidate; a file shorter than four bytes fails
        // the read-count check and the next file is tried.
        System.Span<byte> magic = stackalloc byte[4];
        try
        {
            foreach (var file in Directory.EnumerateFiles(pacFolder, "*.ypf", SearchOption.TopDirectoryOnly))
            {
                // An error opening or reading any one .ypf, such as a locked file, ends the whole
                // probe as false rather than trying the remaining files.
                using var fs = File.OpenRead(file);
                if (fs.Read(magic) == 4
                    && magic[0] == (byte)'Y'
                    && magic[1] == (byte)'P'
                    && magic[2] == (byte)'F'
                    && magic[3] == 0)
                {
                    return true;
                }
            }
        }
        catch { return false; }

        return false;
    }

    /// <summary>Top-level *.gba files whose header carries the fixed 0x96 byte.
    ///     Probing more than one candidate avoids misclassifying a directory that also
    ///     ships a stray non-GBA .gba file.</summary>
    private static bool HasAnyValidGbaRom(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return false;
        }

        try
        {
            // The first ROM that passes the header check wins; a stray .gba that fails it is
            // skipped.
            foreach (var file in Directory.EnumerateFiles(folder, "*.gba", SearchOption.TopDirectoryOnly))
            {
                if (IsGbaRom(file))
                {
                    return true;
                }
            }
        }
        catch { return false; }

        return false;
    }

    /// <summary>Per-file GBA ROM check used by
    ///     <see cref="HasAnyValidGbaRom"/>: byte 178 of the header must equal 0x96.</summary>
    private static bool IsGbaRom(string path)
    {
        // The extension is checked first, so DetectForPath treats only .gba files as ROMs
        // regardless of content.
        if (!string.Equals(Path.GetExtension(path), ".gba", System.StringComparison.OrdinalIgnoreCase))
        { return false; }

        try
        {
            using var fs = File.OpenRead(path);
            // The file must be longer than 178 bytes for offset 178 to exist: a 178-byte file is
            // rejected, a 179-byte file has its last byte read.
            if (fs.Length <= 178)
            { return false; }
            fs.Seek(178, SeekOrigin.Begin);
            return fs.ReadByte() == 0x96;
        }
        catch { return false; }
    }

    /// <summary>Mirror of <see cref="HasAnyValidGbaRom"/> for PlayStation Portable ISOs.</summary>
    private static bool HasAnyValidPspIso(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return false;
        }

        try
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.iso", SearchOption.TopDirectoryOnly))
            {
                if (IsPspIso(file))
                {
                    return true;
                }
            }
        }
        catch { return false; }

        return false;
    }

    /// <summary>Per-file PSP ISO9660 + system id probe used by
    ///     <see cref="HasAnyValidPspIso"/>: read the first 40 bytes of the
    ///     primary volume descriptor at LBA 16 (offset 0x8000), confirm the
    ///     type 0x01 and the <c>CD001</c> signature, then confirm the 8-byte
    ///     system-id field at offset 8 equals <c>"PSP GAME"</c>.</summary>
    private static bool IsPspIso(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".iso", System.StringComparison.OrdinalIgnoreCase))
        { return false; }

        try
        {
            using var fs = File.OpenRead(path);
            // 0x8800 is the descriptor offset 0x8000 plus one 2048-byte sector, so the file must
            // extend past the whole primary volume descriptor.
            if (fs.Length <= 0x8800)
            { return false; }
            fs.Seek(0x8000, SeekOrigin.Begin);
            var buf = new byte[40];
            var n = fs.Read(buf, 0, buf.Length);
            if (n != buf.Length)
            { return false; }
            // Byte 0 is the descriptor type and bytes 1–5 the standard identifier; bytes 6 and 7
            // are not checked.
            if (buf[0] != 1)
            { return false; }
            var magic = Encoding.ASCII.GetString(buf, 1, 5);
            if (!string.Equals(magic, "CD001", System.StringComparison.Ordinal))
            { return false; }
            // Only the first eight bytes of the system identifier field are compared, so whatever
            // follows "PSP GAME" in the field does not matter.
            var systemId = Encoding.ASCII.GetString(buf, 8, 8);
            return string.Equals(systemId, "PSP GAME", System.StringComparison.Ordinal);
        }
        catch { return false; }
    }

    private static bool IsFalcomFdkFolder(string folder)
    {
        var steamPacRoot = Path.Combine(folder, "pac", "steam");
        if (!Directory.Exists(steamPacRoot))
        {
            return false;
        }

        // Both archives are required; with only one present, or one lacking the signature, the
        // folder is not FalcomFDK.
        var script = Path.Combine(steamPacRoot, "script_en.pac");
        var table = Path.Combine(steamPacRoot, "table_en.pac");
        return IsFpacArchive(script) && IsFpacArchive(table);
    }

    /// <summary>A file that starts with the "FPAC" archive signature.</summary>
    private static bool IsFpacArchive(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var fs = File.OpenRead(path);
            Span<byte> magic = stackalloc byte[4];
            // A short file returns fewer than four bytes and fails the count check before the
            // signature compare; unlike most probes here, only I/O and access errors are caught.
            return fs.Read(magic) == 4 && magic.SequenceEqual("FPAC"u8);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Reads the first 192 bytes, then requires byte 178 to be 0x96 and compares the 12-byte field
    /// at 160 and the 4-byte field at 172, after trimming trailing NULs and spaces, ordinally
    /// against fixed strings.
    /// </summary>
    private static bool IsPokemonLeafGreenBpgeRom(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            if (fs.Length < 192)
            {
                return false;
            }
            var header = new byte[192];
            var read = fs.Read(header, 0, header.Length);
            if (read < header.Length)
            {
                return false;
            }
            // All offsets lie inside the 192-byte buffer: the 4-byte field at 172 ends at 176,
            // before byte 178.
            const int ofsChecksum = 178;
            const int ofsTitle = 160;
            const int ofsGame = 172;
            if (header[ofsChecksum] != 0x96)
            {
                return false;
            }
            var title = Encoding.ASCII.GetString(header, ofsTitle, 12).TrimEnd('\0', ' ');
            var game = Encoding.ASCII.GetString(header, ofsGame, 4).TrimEnd('\0', ' ');
            return string.Equals(title, "POKEMON LEAF", System.StringComparison.Ordinal)
                   && string.Equals(game, "BPGE", System.StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each relative path has '/' replaced by the platform separator before combining; true if any
    /// of them exists as a directory.
    /// </summary>
    private static bool DirectoryExistsAny(string folder, IEnumerable<string> relatives)
        => relatives.Any(rel => Directory.Exists(Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar))));

    private static bool HasXUnityAutoTranslator(string folder)
    {
        var pluginFolder = Path.Combine(folder, "BepInEx", "plugins");
        if (!Directory.Exists(pluginFolder))
        {
            return false;
        }

        try
        {
            // The search is recursive, so a matching plugin dll in a plugins subfolder also
            // counts.
            return Directory.EnumerateFiles(pluginFolder, "XUnity.AutoTranslator.Plugin*.dll", SearchOption.AllDirectories).Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True once any translation .txt, other than the preprocessor, postprocessor and substitution
    /// files, holds a non-blank, non-comment line with '=' after its first character.
    /// </summary>
    private static bool HasXUnityTranslatableTextDumps(string folder)
    {
        var translationFolder = Path.Combine(folder, "BepInEx", "Translation");
        if (!Directory.Exists(translationFolder))
        {
            return false;
        }

        try
        {
            foreach (var txt in Directory.EnumerateFiles(translationFolder, "*.txt", SearchOption.AllDirectories))
            {
                var fileName = Path.GetFileName(txt);
                // Files whose names start with these prefixes are skipped, so entries in them do
                // not count as dumped text.
                if (fileName.StartsWith("_Preprocessors", System.StringComparison.OrdinalIgnoreCase)
                    || fileName.StartsWith("_Postprocessors", System.StringComparison.OrdinalIgnoreCase)
                    || fileName.StartsWith("_Substitutions", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var rawLine in File.ReadLines(txt))
                {
                    // Lines are trimmed first, so indented comments and whitespace-only lines are
                    // skipped too.
                    var line = rawLine.Trim();
                    if (line.Length == 0
                        || line.StartsWith("//", System.StringComparison.Ordinal)
                        || line.StartsWith("#", System.StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // IndexOf > 0 requires a non-empty key: "=value" (index 0) is ignored, while
                    // "Hello=Bonjour" counts.
                    if (line.IndexOf('=') > 0)
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            // Any read error anywhere aborts the scan as false, even if a later file would have
            // matched.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Folder probe for RPG Maker MZ, checked in the install folder and its <c>www</c> subfolder:
    ///   * <c>js/rmmz_core.js</c> alone is enough
    ///   * otherwise a <c>package.json</c> containing <c>"rmmz-game"</c>
    ///   * otherwise <c>data/Map*.json</c> + <c>js/plugins.js</c> + <c>nw.dll</c> or
    ///     <c>node.dll</c> in the install folder
    /// </summary>
    private static string? DetectRpgMakerMz(string folder)
    {
        // The install folder is tried before www for the rmmz_core.js signal; the reason string is
        // the same for either root.
        string[] candidateRoots =
        {
            folder,
            Path.Combine(folder, "www"),
        };

        foreach (var root in candidateRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            var core = Path.Combine(root, "js", "rmmz_core.js");
            if (File.Exists(core))
            {
                return $"js/rmmz_core.js";
            }
        }

        // package.json is read only from the install folder and matched as a plain substring, so
        // "rmmz-game" with its quotes anywhere in the file counts; read errors fall through to the
        // next check.
        var pkg = Path.Combine(folder, "package.json");
        if (File.Exists(pkg))
        {
            try
            {
                var pkgText = File.ReadAllText(pkg);
                if (pkgText.Contains("\"rmmz-game\"", System.StringComparison.Ordinal))
                {
                    return $"package.json name=rmmz-game";
                }
            }
            catch
            {
            }
        }

        foreach (var root in candidateRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            // Maps and plugins are looked up under the candidate root, but nw.dll or node.dll must
            // be in the install folder itself, e.g. <folder>/www/data/Map001.json +
            // <folder>/www/js/plugins.js + <folder>/nw.dll matches.
            var hasMaps = Directory.Exists(Path.Combine(root, "data"))
                && HasAnyFile(Path.Combine(root, "data"), "Map*.json");
            var hasPlugins = File.Exists(Path.Combine(root, "js", "plugins.js"));
            var hasElectron = File.Exists(Path.Combine(folder, "nw.dll"))
                || File.Exists(Path.Combine(folder, "node.dll"));
            if (hasMaps && hasPlugins && hasElectron)
            {
                return $"data/Map*.json + js/plugins.js + nw.dll";
            }
        }

        return null;
    }

    /// <summary>
    /// Resolve the runtime layout for a confirmed RPG Maker MZ folder
    /// so the UI can show which layout ("unpacked_root" /
    /// "www_wrapped") the writer will use.
    ///
    /// Signal priority (highest wins):
    ///   1. www/{data,js,js/plugins.js} — wrapped form
    ///   2. &lt;root&gt;/{data,js,js/plugins.js} — unpacked form
    /// </summary>
    public static RpgMakerMzLayout? ResolveRpgMakerMzLayout(string gameFolder)
    {
        // Order here is www first, the reverse of DetectRpgMakerMz, so when both layouts exist the
        // www-wrapped one is returned.
        var candidateRoots = new[]
        {
            Path.Combine(gameFolder, "www"),
            gameFolder,
        };

        foreach (var root in candidateRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            var dataDir = Path.Combine(root, "data");
            var jsDir = Path.Combine(root, "js");
            var pluginsJs = Path.Combine(jsDir, "plugins.js");
            // A root needs data/, js/ and js/plugins.js together; fonts/ is optional and set only
            // when present.
            if (Directory.Exists(dataDir) && Directory.Exists(jsDir) && File.Exists(pluginsJs))
            {
                var fontsDir = Path.Combine(root, "fonts");
                return new RpgMakerMzLayout(
                    GameRoot: root,
                    DataDir: dataDir,
                    JsDir: jsDir,
                    PluginsFile: pluginsJs,
                    FontsDir: Directory.Exists(fontsDir) ? fontsDir : null!,
                    DetectedFrom: root == gameFolder ? "unpacked_root" : "www_wrapped");
            }
        }

        // Null when neither root has the full layout; DetectForFolder then skips the layout log
        // but keeps the RPGMakerMZ framework.
        return null;
    }
}
