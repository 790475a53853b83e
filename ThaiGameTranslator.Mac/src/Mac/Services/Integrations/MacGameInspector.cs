using ThaiGameTranslator.App.Services.RenPyHook;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Bundle/folder/file → <see cref="MacGameInfo"/>. Detects the game engine of the
/// selected target (Ren'Py, RPG Maker MV/MZ, TyranoScript, Electron, NW.js, Unity,
/// Godot, Unreal, GameMaker, and whatever <see cref="GameTranslationCapabilityDetector"/>
/// recognizes), then maps the result onto the model.
///
/// Windows-only game kinds (BepInEx/Unity whole-game, KiriKiri, YU-RIS, GameMaker,
/// Falcom, Unreal) still detect correctly but arrive as skip-card reasons
/// on this build rather than live rows.
/// </summary>
public sealed partial class MacGameInspector : IGameTargetInspector
{
    private readonly Action<string> _log;
    private long _generation;

    public MacGameInspector(Action<string> log)
    {
        _log = log;
    }

    /// <summary>The most recent inspection result (or null for "not a game").</summary>
    public MacGameInfo? Last { get; private set; }

    /// <summary>Raised (UI thread) whenever <see cref="Last"/> changes — drives card re-render.</summary>
    public event Action<MacGameInfo?>? LastChanged;

    /// <summary>Description used by the Patch card subtitle.</summary>
    public async Task<string?> DescribeAsync(string? path, CancellationToken ct)
    {
        var info = await RememberAsync(path, ct).ConfigureAwait(false);
        return info?.DescriptionThai;
    }

    /// <summary>
    /// Structured per-mode availability for the IGameTargetInspector contract —
    /// null when the target is not a game.
    /// </summary>
    public async Task<GameTargetModes?> InspectModesAsync(string? path, CancellationToken ct)
    {
        var info = await RememberAsync(path, ct).ConfigureAwait(false);
        if (info is null) return null;
        // Pass the specific patch-framework name (RPGMakerMZ / TyranoScript) for
        // engines with a folder patcher; otherwise the detected framework as-is.
        var patchFramework = info.RpgMakerMz is not null ? "RPGMakerMZ"
            : info.AsarGameFolder is not null ? "TyranoScript"
            : info.PatchFramework; // KiriKiri/YuRis/Falcom/UnrealEncrypted etc. when no folder patcher applies
        return new GameTargetModes(
            info.DescriptionThai,
            info.Engine,
            info.HookText,
            info.FilePatch,
            patchFramework,
            info.PatchReason,
            info.RenPyReason);
    }

    /// <summary>
    /// Mode-agnostic capability detection for the Card Translate row: runs the
    /// same <see cref="Inspect"/> and returns the info, or null for "not a game".
    /// Distinct from <see cref="DescribeAsync"/> only in intent — both delegate here.
    /// </summary>
    public Task<MacGameInfo?> RememberCardGameAsync(string? path, CancellationToken ct)
        => RememberAsync(path, ct);

    /// <summary>
    /// Inspects the target in the background and publishes the result as
    /// <see cref="Last"/>. A generation counter drops results that arrive after
    /// the target changed or <see cref="Clear"/> ran in the meantime; such a
    /// result is still returned to the caller but doesn't touch shared state.
    /// </summary>
    private async Task<MacGameInfo?> RememberAsync(string? path, CancellationToken ct)
    {
        // Every call takes a fresh generation before any await, so only the most recent caller may
        // publish to Last; an earlier call that finishes later sees a higher counter and backs
        // off.
        var generation = Interlocked.Increment(ref _generation);

        // A null/blank/whitespace path means the target is definitively a
        // non-game. Clear any prior game info so the card can't stay stale from a
        // previous .app selection.
        if (string.IsNullOrWhiteSpace(path))
        {
            if (Last is not null)
            {
                _log("[mac-integrations] [target-game] cleared (target is not a game)");
            }
            // The blank-path branch publishes null without comparing generations, so an in-flight
            // inspection for the old target is dropped when it returns.
            ClearCore();
            return null;
        }

        try
        {
            // Passing ct to Task.Run only stops a task that has not started yet. Once Inspect is
            // running it finishes; a cancellation then surfaces through the catch below and
            // returns null.
            var info = await Task.Run(() => Inspect(path!), ct).ConfigureAwait(false);
            // Read the counter again after the inspection, because Clear() or a newer
            // RememberAsync may have moved it on while Inspect ran on the pool thread.
            if (Interlocked.Read(ref _generation) != generation)
            {
                _log($"[mac-integrations] [target-game] stale inspection ignored path={path} (target changed meanwhile)");
                return info; // hand the result back to this caller, but don't touch shared state
            }
            Last = info;
            // UI refresh must happen on Avalonia's UI thread — this method can be
            // called off the UI thread.
            try
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => LastChanged?.Invoke(info));
            }
            catch
            {
                // No Avalonia application (headless tests).
            }
            return info;
        }
        catch (Exception ex)
        {
            // Any exception from Inspect is logged and reported as "not a game". Last is left as
            // it was and LastChanged does not fire.
            _log($"[mac-bridge] game-inspect failed path={path} {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Synchronously drops any prior game info and forces the generation
    /// forward, so an in-flight <see cref="RememberAsync"/> that returns
    /// after this call finds a generation mismatch and skips its own
    /// <see cref="LastChanged"/> re-fire.
    /// </summary>
    public void Clear()
    {
        Interlocked.Increment(ref _generation);
        ClearCore();
    }

    private void ClearCore()
    {
        Last = null;
        try
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => LastChanged?.Invoke(null));
        }
        catch
        {
            // No Avalonia application (headless tests) — Last is still null for subscribers.
        }
    }

    /// <summary>Pure, exposed for unit tests — maps a selected path to detected game info.</summary>
    public MacGameInfo? Inspect(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath)) return null;

        string resolvedPath;
        try
        {
            // Trailing slashes are trimmed so "Game.app/" and "Game.app" resolve the same way.
            // Malformed paths make GetFullPath throw, which is treated as "not a game".
            resolvedPath = Path.GetFullPath(rawPath.Trim().TrimEnd('/'));
        }
        catch
        {
            return null;
        }

        // A path anywhere inside an .app, such as Contents/Resources, is re-rooted at the bundle
        // so detection always starts from the bundle layout.
        var bundle = FindBundle(resolvedPath);
        var probePath = bundle ?? resolvedPath;
        // Neither a file nor a folder exists on disk, so there is nothing to probe.
        if (!File.Exists(probePath) && !Directory.Exists(probePath)) return null;

        var name = Path.GetFileNameWithoutExtension(probePath.TrimEnd('/'));
        var windowsCapabilityDetector = new GameTranslationCapabilityDetector(msg => _log("[mac-integrations] " + msg));

        string? engine = null;
        string? contentPath = null;
        string? renpyProjectPath = null;
        string? patchFramework = null;
        string? patchReason = null;
        string? renpyReason = null;
        RpgMakerMzLayout? rpgMakerMz = null;
        var windowsBuild = false;
        var windowsOnly = new List<string>();

        if (bundle is not null)
        {
            var contents = Path.Combine(bundle, "Contents");
            var resources = Path.Combine(contents, "Resources");

            // Ren'Py (.app shell): the project lives under Resources/autorun/, or
            // beside the .app itself — so also check the .app's parent folder.
            // Checked BEFORE Unity/Godot/Unreal/etc.: hook-text mode is the most
            // specific truth when a bundle carries Ren'Py files.
            foreach (var projectFolder in new[]
                     {
                         Path.Combine(resources, "autorun"),
                         Path.GetDirectoryName(bundle),      // the .app's own parent
                     })
            {
                // The first folder that detects as Ren'Py wins, so autorun/ takes priority over
                // the bundle's parent folder.
                var renpyResult = RenPyEngineDetector.Detect(projectFolder);
                if (renpyResult.IsRenPy && renpyResult.GameFolder is not null)
                {
                    engine = "Ren'Py";
                    contentPath = renpyResult.RootFolder;
                    renpyProjectPath = renpyResult.GameFolder;
                    renpyReason = renpyResult.Reason;
                    _log($"[mac-integrations] [game-engine-detect] engine=renpy confidence={renpyResult.Confidence} gameFolder={renpyResult.GameFolder} reason={renpyResult.Reason}");
                    break;
                }
            }

            // RPG Maker MV/MZ & TyranoScript NW.js packaging: Contents/Resources/app.nw/
            // is a plain folder — root the capability detector at THAT folder.
            if (engine is null && Directory.Exists(Path.Combine(resources, "app.nw")))
            {
                contentPath = Path.Combine(resources, "app.nw");
                var capabilities = windowsCapabilityDetector.DetectForFolder(contentPath);
                patchFramework = capabilities.PatchFramework;
                patchReason = capabilities.PatchReason;
                rpgMakerMz = capabilities.RpgMakerMz;
                // "RPG Maker" is reported as MV only when js/rpg_core.js is present; otherwise the
                // detector's raw name falls through the default arm. A null framework still means
                // an NW.js shell.
                engine = capabilities.PatchFramework switch
                {
                    "RPGMakerMZ" => "RPG Maker MZ",
                    "RPG Maker" when File.Exists(Path.Combine(contentPath, "js", "rpg_core.js")) => "RPG Maker MV",
                    "TyranoScript" => "TyranoScript",
                    null => "NW.js",
                    _ => capabilities.PatchFramework,
                };
            }

            // Electron packaging: Contents/Resources/app.asar is a single FILE, not a
            // folder — so this is a separate file-level check.
            if (engine is null)
            {
                var appAsar = Path.Combine(resources, "app.asar");
                if (File.Exists(appAsar))
                {
                    contentPath = resources;
                    engine = LooksLikeTyranoAsar(appAsar) ? "TyranoScript" : "Electron";
                    // patchFramework is TyranoScript even when the engine is reported as Electron,
                    // because the asar patch flow is the only file patcher for either kind.
                    patchFramework = "TyranoScript";
                    patchReason = "Contents/Resources/app.asar (Electron-packaged)";
                }
            }

            // Whole-game patch framework hints for the bundle root.
            if (engine is null
                && (File.Exists(Path.Combine(contents, "Frameworks", "UnityPlayer.dylib"))
                    || Directory.Exists(Path.Combine(resources, "Data", "Managed"))
                    || Directory.Exists(Path.Combine(resources, "Data", "il2cpp_data"))))
            {
                contentPath = Path.Combine(resources, "Data");
                // The IL2CPP marker is either the GameAssembly.dylib framework or an il2cpp_data
                // folder under Data; without either, the build is treated as Mono Unity.
                engine = File.Exists(Path.Combine(contents, "Frameworks", "GameAssembly.dylib"))
                         || Directory.Exists(Path.Combine(contentPath, "il2cpp_data"))
                    ? "Unity (IL2CPP)"
                    : "Unity";
                patchFramework = "Unity";
            }
            if (engine is null && SafeAny(resources, "*.pck"))
            {
                contentPath = resources;
                engine = "Godot";
                patchFramework = "Godot";
            }
            if (engine is null
                && (Directory.Exists(Path.Combine(contents, "UE4")) || Directory.Exists(Path.Combine(contents, "UE"))))
            {
                contentPath = contents;
                engine = "Unreal";
                patchFramework = "Unreal Pak";
            }
            if (engine is null && SafeAny(resources, "*.ios"))
            {
                contentPath = resources;
                engine = "GameMaker";
                patchFramework = "GameMaker";
            }
            // Every bundle ends up with some content folder. When nothing was detected, Contents
            // is the fallback.
            contentPath ??= contents;
        }
        else if (File.Exists(resolvedPath))
        {
            // A directly selected file: the extension decides GBA/PSP/Godot/Unreal,
            // everything else comes from the capability detector.
            var ext = Path.GetExtension(resolvedPath).ToLowerInvariant();
            // The extension arms below override the detector's engine name, but the detector's
            // patch framework, reason and MZ layout are kept for every extension.
            var capabilities = windowsCapabilityDetector.DetectForPath(resolvedPath, true);
            contentPath = capabilities.InspectedFolder ?? Path.GetDirectoryName(resolvedPath);
            patchFramework = capabilities.PatchFramework;
            patchReason = capabilities.PatchReason;
            rpgMakerMz = capabilities.RpgMakerMz;
            windowsBuild = string.Equals(ext, ".exe", StringComparison.Ordinal);
            engine = ext switch
            {
                ".gba" => "GBA",
                ".iso" => "PSP",
                ".pck" => "Godot",
                ".pak" or ".uproject" => "Unreal",
                _ => MapFramework(capabilities.PatchFramework),
            };
            // A pasted file inside a Ren'Py project: RenPyEngineDetector accepts a
            // direct file path, and its RootFolder overrides contentPath for
            // Ren'Py entries only.
            if (contentPath is not null)
            {
                // Detection runs on the file path itself, not on contentPath; the null check only
                // confirms the capability pass produced a folder.
                var renpyResult = RenPyEngineDetector.Detect(resolvedPath);
                if (renpyResult is not null && renpyResult.IsRenPy && renpyResult.GameFolder is not null)
                {
                    engine = "Ren'Py";
                    renpyProjectPath = renpyResult.GameFolder;
                    contentPath = renpyResult.RootFolder;
                    renpyReason = renpyResult.Reason;
                }
            }
        }
        else
        {
            var renpyResult = RenPyEngineDetector.Detect(resolvedPath);
            if (renpyResult.IsRenPy && renpyResult.GameFolder is not null)
            {
                engine = "Ren'Py";
                contentPath = renpyResult.RootFolder;
                renpyProjectPath = renpyResult.GameFolder;
                renpyReason = renpyResult.Reason;
            }
            else
            {
                var capabilities = windowsCapabilityDetector.DetectForPath(resolvedPath, true);
                contentPath = capabilities.InspectedFolder ?? resolvedPath;
                patchFramework = capabilities.PatchFramework;
                patchReason = capabilities.PatchReason;
                rpgMakerMz = capabilities.RpgMakerMz;

                engine = MapFramework(capabilities.PatchFramework);
                if (capabilities.HasBepInEx)
                {
                    windowsOnly.Add("แปลทั้งเกม (BepInEx) — แอปเวอร์ชัน Mac ยังไม่มีตัวโหลด BepInEx สำหรับ macOS");
                }
            }
            // For a folder, a Windows build means at least one .exe at the top level; subfolders
            // are not scanned.
            windowsBuild = SafeAny(resolvedPath, "*.exe");
        }

        // Windows-only game kinds — recognized on disk, but their translation modes
        // don't run on Mac. Each entry is the per-engine reason shown as a skip card.
        switch (engine)
        {
            case "Unity":
            case "Unity (IL2CPP)":
                windowsOnly.Add("Hook Text ของ Unity — แอปเวอร์ชัน Mac ยังไม่มีตัวโหลด BepInEx สำหรับ macOS (เกมแบบ IL2CPP ใช้ไม่ได้)");
                windowsOnly.Add("แปลทั้งเกม (XUnity bake) — ตัวช่วยแปลทั้งเกมยังไม่มีในแอปเวอร์ชัน Mac");
                break;
            case "Unreal":
                windowsOnly.Add("แปลไฟล์เกม Unreal — ตัวช่วยแปลทั้งเกมยังไม่มีในแอปเวอร์ชัน Mac (pak ที่บีบอัดแบบ Oodle ต้องใช้เครื่องมือของ Windows)");
                break;
            case "KiriKiri":
                windowsOnly.Add("Hook Text ของ KiriKiri — ต้องฉีด DLL เข้าตัวเกมที่เป็นโปรแกรม Windows (รันผ่าน Wine/CrossOver) ซึ่งแอปเวอร์ชัน Mac ยังทำไม่ได้");
                break;
            case "YU-RIS":
                windowsOnly.Add("แปลไฟล์เกม YU-RIS — ตัวช่วยแปลทั้งเกมยังไม่มีในแอปเวอร์ชัน Mac");
                break;
            case "Falcom FDK":
                windowsOnly.Add("แปลไฟล์เกม Falcom — ตัวช่วยแปลทั้งเกมยังไม่มีในแอปเวอร์ชัน Mac");
                break;
            case "GameMaker":
                windowsOnly.Add("แปลไฟล์เกม GameMaker — ตัวช่วยแปลทั้งเกมยังไม่มีในแอปเวอร์ชัน Mac");
                break;
        }

        var hookText = engine == "Ren'Py" && renpyProjectPath is not null;
        // TyranoScript's patch unit is the folder holding app.asar.
        string? asarGameFolder = null;
        if (engine == "TyranoScript")
        {
            // Inside a bundle, the patch folder is Contents because app.asar sits in
            // Contents/Resources. Otherwise FindAppAsar searches from contentPath.
            var appAsarInResources = bundle is not null ? Path.Combine(bundle, "Contents", "Resources", "app.asar") : null;
            if (appAsarInResources is not null && File.Exists(appAsarInResources))
                asarGameFolder = Path.Combine(bundle!, "Contents");
            else if (contentPath is not null && MacAsarPatchFlow.FindAppAsar(contentPath) is not null)
                asarGameFolder = contentPath;
        }
        // When a file patch is available it takes over the description, even if the engine also
        // has Windows-only skip reasons. A null engine here can only come from an MZ layout, hence
        // the "RPG Maker MZ" fallback.
        var filePatch = rpgMakerMz is not null || asarGameFolder is not null;
        var desc = filePatch
            ? $"ตรวจพบเกม {engine ?? "RPG Maker MZ"} — ใช้ แปลไฟล์เกม ได้ (Patch ข้อความจากไฟล์เกม)"
            : DescribeThai(engine, hookText, windowsBuild, windowsOnly.Count > 0);

        _log($"[mac-integrations] [target-game] path={resolvedPath} bundle={bundle ?? "(none)"} engine={engine ?? "(unknown)"} " +
            $"hookText={hookText} content={contentPath ?? "(none)"} patchFramework={patchFramework ?? "(none)"} " +
            $"windowsBuild={windowsBuild} windowsOnly={windowsOnly.Count} mz={rpgMakerMz?.GameRoot ?? "(none)"} asar={asarGameFolder ?? "(none)"}");
        var modelInfo = new MacGameInfo(
            resolvedPath,
            name,
            engine,
            contentPath,
            bundle,
            renpyProjectPath,
            hookText,
            windowsBuild,
            patchFramework,
            patchReason,
            desc,
            windowsOnly)
        {
            RpgMakerMz = rpgMakerMz,
            AsarGameFolder = asarGameFolder,
            RenPyReason = renpyReason,
        };
        return modelInfo;
    }

    private static string DescribeThai(string? engine, bool hookText, bool windowsBuild, bool hasWindowsOnly)
    {
        // With no engine found, the only mode offered is OCR; the wording depends only on whether
        // a Windows .exe was seen.
        if (engine is null)
        {
            return windowsBuild
                ? "เกมรุ่น Windows (.exe) — บน macOS แปลด้วย OCR จากหน้าต่างเกม"
                : "ไม่พบเอนจินเกมที่รู้จัก — แปลด้วย OCR จากหน้าต่างเกม";
        }
        if (hookText)
            return $"ตรวจพบเกม Ren'Py — แปลด้วย Hook Text (ดึงข้อความขณะเล่นแล้วแสดงคำแปลไทย)";
        if (!hasWindowsOnly)
            return $"ตรวจพบเกม {engine} — แปลด้วย OCR จากหน้าต่างเกม";
        return $"ตรวจพบเกม {engine} — บน macOS แปลด้วย OCR (โหมดเฉพาะของเอนจินนี้ยังไม่มีในแอปเวอร์ชัน Mac)";
    }

    /// <summary>
    /// Translates the detector's internal framework names into display names. Unknown names pass
    /// through unchanged, and null stays null.
    /// </summary>
    private static string? MapFramework(string? fw) => fw switch
    {
        "RPGMakerMZ" => "RPG Maker MZ",
        "Unreal Pak" => "Unreal",
        "FalcomFDK" => "Falcom FDK",
        "YuRis" => "YU-RIS",
        _ => fw,
    };

    /// <summary>
    /// Walks <paramref name="path"/> upward (at most 8 levels) looking for an enclosing
    /// .app directory — a path deep inside a bundle still resolves to its bundle.
    /// </summary>
    public static string? FindBundle(string path)
    {
        var p = path;
        // The walk stops after 8 ancestors or at the root, when GetDirectoryName returns null. A
        // path deeper than that below its .app is not treated as inside a bundle.
        for (int i = 0; i < 8 && !string.IsNullOrEmpty(p); i++, p = Path.GetDirectoryName(p))
        {
            // The name must end in .app and also be an existing directory, so a plain file named
            // "x.app" does not count as a bundle.
            if (p!.EndsWith(".app", StringComparison.OrdinalIgnoreCase) && Directory.Exists(p))
                return p;
        }
        return null;
    }

    /// <summary>
    /// True when the asar's whole header lists a <c>tyrano/</c> folder (TyranoScript's runtime),
    /// wherever in the header it sits. An unreadable archive is not Tyrano.
    /// </summary>
    public static bool LooksLikeTyranoAsar(string asarPath)
    {
        try
        {
            using var asar = new AsarInspector(asarPath);
            return asar.ListFiles().Any(f => f.Path.StartsWith("tyrano/", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception) { return false; }
    }

    private static bool SafeAny(string? dir, string pattern)
    {
        // Any I/O or permission error while listing counts as "no match" rather than failing the
        // whole inspection.
        try { return dir is not null && Directory.Exists(dir) && Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly).Any(); }
        catch { return false; }
    }

}
