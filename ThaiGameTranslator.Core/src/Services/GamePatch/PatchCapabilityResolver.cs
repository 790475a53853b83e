namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Pure decision helper that decides whether the active "Game Translator" tile
/// (Light / RTX HD) is allowed to invoke a destructive / file-patching operation
/// against a selected game folder.
///
/// Current scope
/// -------------
///   • TyranoScript → whole-game file patch supported.
///   • RenPy        → allowed when the <c>PATCH_RENPY_ENABLED</c> env flag is set.
///   • RPG Maker MZ → whole-game file patch supported.
///   • KiriKiri     → allowed unless the <c>PATCH_KIRIKIRI_DISABLED</c> env flag is set.
///   • Unity        → BLOCKED from file patch; hook text only when a hook producer is installed.
///   • Unreal       → file patch supported; hook text when a hook producer is installed.
///   • Everything else → per-engine entries below, or "unknown_framework".
///
/// The resolver stays a pure static function so unit tests don't need files / env
/// state beyond the optional flag arguments.
/// </summary>
public static class PatchCapabilityResolver
{
    /// <summary>
    /// Ordered from no action through runtime hooking and screen reading to rewriting files;
    /// callers read it from Capability.RecommendedMode, which defaults to None for engines that set
    /// no mode.
    /// </summary>
    public enum RecommendedRuntimeMode
    {
        None,
        HookText,
        OcrGame,
        FilePatch,
        InstallHookPlugin,
    }

    /// <param name="CanPatchWholeGame">True only when the engine can be patched at file level without a hook runtime.</param>
    /// <param name="Framework">Normalized framework name (matches the GameConfig.game_framework string).</param>
    /// <param name="Reason">Snake-case reason code suitable for log lines.</param>
    /// <param name="EnabledFeatureFlag">True when this build is allowed to perform the action (even if canPatchWholeGame is the underlying capability).</param>
    /// <param name="CanHookText">True when Thai-safe text hooks are known/recommended as a supported path.</param>
    public sealed record Capability(
        bool CanPatchWholeGame,
        string Framework,
        string Reason,
        bool EnabledFeatureFlag,
        bool CanHookText = false,
        RecommendedRuntimeMode RecommendedMode = RecommendedRuntimeMode.None);

    /// <summary>
    /// Read the <c>PATCH_RENPY_ENABLED</c> env var into a bool.
    /// Accepted truthy values: "1", "true", "yes" (case-insensitive).
    /// </summary>
    public static bool IsRenpyEnabled()
    {
        // Only "1", "true" and "yes" in any letter case count as on; any other value, including
        // "on" or "enabled", leaves RenPy patching off.
        var raw = System.Environment.GetEnvironmentVariable("PATCH_RENPY_ENABLED");
        if (string.IsNullOrEmpty(raw)) return false;
        return string.Equals(raw, "1",     System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "true",  System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "yes",   System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true unless PATCH_KIRIKIRI_DISABLED is set to a truthy value.
    /// KiriKiri text-replacement is enabled by default; set the env var to opt out.
    /// </summary>
    public static bool IsKiriKiriEnabled()
    {
        // A missing variable becomes empty and matches no truthy value, so KiriKiri stays enabled
        // unless the flag is set to "1", "true" or "yes".
        var raw = System.Environment.GetEnvironmentVariable("PATCH_KIRIKIRI_DISABLED") ?? string.Empty;
        return !(string.Equals(raw, "1",    System.StringComparison.OrdinalIgnoreCase)
              || string.Equals(raw, "true", System.StringComparison.OrdinalIgnoreCase)
              || string.Equals(raw, "yes",  System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolve a capability for a normalized framework string + the current
    /// RenPy feature flag (sourced from <see cref="IsRenpyEnabled"/>).
    /// </summary>
    public static Capability Resolve(string framework)
        => ResolveWithFlags(framework, IsRenpyEnabled(), IsKiriKiriEnabled());

    /// <summary>
    /// Both flags are read from the process environment on every call, so a change to either
    /// variable takes effect on the next resolve.
    /// </summary>
    public static Capability Resolve(string framework, bool unityUnrealHookProducerInstalled)
        => ResolveWithFlags(framework, IsRenpyEnabled(), IsKiriKiriEnabled(), unityUnrealHookProducerInstalled);

    /// <summary>
    /// Resolve capability for the concrete game folder, including producer detection.
    /// </summary>
    public static Capability ResolveForFolder(string framework, string gameFolder)
        => Resolve(framework, UnityUnrealHookProducerProbe.IsInstalledFor(framework, gameFolder));

    /// <summary>
    /// Test-friendly overload that skips env-var lookups so unit tests don't
    /// have to mutate process env (which would leak across tests in parallel).
    /// </summary>
    public static Capability ResolveWithFlags(string framework, bool renpyEnabled)
        => ResolveWithFlags(framework, renpyEnabled, kirikiriEnabled: false, unityUnrealHookProducerInstalled: false);

    /// <summary>
    /// This overload never reports an installed hook producer, so Unity always comes back
    /// recommending InstallHookPlugin and Unreal gets CanHookText false.
    /// </summary>
    public static Capability ResolveWithFlags(string framework, bool renpyEnabled, bool kirikiriEnabled)
        => ResolveWithFlags(framework, renpyEnabled, kirikiriEnabled, unityUnrealHookProducerInstalled: false);

    /// <summary>
    /// Test/runtime-friendly resolver overload. Keep the old overload for callers that
    /// predate KiriKiri support.
    /// </summary>
    public static Capability ResolveWithFlags(string framework, bool renpyEnabled, bool kirikiriEnabled, bool unityUnrealHookProducerInstalled)
    {
        // Matching below is exact and case-sensitive, so every alias has to be folded to its
        // canonical name here first; null or blank input becomes "Unknown" and lands in the
        // default arm.
        var f = NormaliseFramework(framework);
        // Only RenPy and KiriKiri change with the env flags, and only Unity and Unreal change with
        // the hook producer; every other engine returns fixed values.
        return f switch
        {
            "TyranoScript" => new Capability(
                CanPatchWholeGame:  true,
                Framework:          f,
                Reason:             "supported_framework",
                EnabledFeatureFlag: true),

            // RenPy whole-game patching is gated by the resolver-level flag.
            "RenPy" => new Capability(
                CanPatchWholeGame:  renpyEnabled,
                Framework:          f,
                Reason:             renpyEnabled
                                        ? "supported_framework_renpy_enabled"
                                        : "renpy_feature_not_enabled",
                EnabledFeatureFlag: renpyEnabled),

            "RPGMakerMZ" => new Capability(
                CanPatchWholeGame:  true,
                Framework:          f,
                Reason:             "supported_framework_rpgmaker_mz",
                EnabledFeatureFlag: true),

            // KiriKiri is enabled by default; the env flag can opt out.
            "KiriKiri" => new Capability(
                CanPatchWholeGame:  kirikiriEnabled,
                Framework:          f,
                Reason:             kirikiriEnabled
                                        ? "supported_framework_kirikiri"
                                        : "kirikiri_disabled_by_env",
                EnabledFeatureFlag: kirikiriEnabled),

            // Falcom FDK/FPAC titles pack engine files behind an .fpac archive.
            "FalcomFDK" => new Capability(
                CanPatchWholeGame:  true,
                Framework:          f,
                Reason:             "supported_framework_falcom_fdk_fpac",
                EnabledFeatureFlag: true,
                CanHookText:        false,
                RecommendedMode:    RecommendedRuntimeMode.FilePatch),

            // Handheld titles need game-specific Thai font tables / text codecs.
            "GBA" => new Capability(
                CanPatchWholeGame:  false,
                Framework:          f,
                Reason:             "gba_thai_patch_requires_game_specific_font_table",
                EnabledFeatureFlag: false),
            "PSP" => new Capability(
                CanPatchWholeGame:  false,
                Framework:          f,
                Reason:             "psp_thai_patch_requires_game_specific_text_codec",
                EnabledFeatureFlag: false),

            // GameMaker: games with .gml scripts can be patched at the file level.
            "GameMaker" => new Capability(
                CanPatchWholeGame: true,
                Framework:         f,
                Reason:            "supported_framework_gamemaker_gml",
                EnabledFeatureFlag: true,
                CanHookText: false,
                RecommendedMode: RecommendedRuntimeMode.FilePatch),

            // Unity: cannot patch at the file level from a generic adapter.
            // Hook text is available only once a hook producer is installed;
            // otherwise installing the hook plugin is recommended.
            "Unity" => new Capability(
                CanPatchWholeGame:  false,
                Framework:          f,
                Reason:             "unity_generic_file_patch_not_supported",
                EnabledFeatureFlag: false,
                CanHookText:        unityUnrealHookProducerInstalled,
                RecommendedMode:    unityUnrealHookProducerInstalled
                    ? RecommendedRuntimeMode.HookText
                    : RecommendedRuntimeMode.InstallHookPlugin),

            // Unreal: file patch is supported; hook text is available once a
            // hook producer is installed.
            "Unreal" => new Capability(
                CanPatchWholeGame:  true,
                Framework:          f,
                Reason:             "supported_framework_unreal",
                EnabledFeatureFlag: true,
                CanHookText:        unityUnrealHookProducerInstalled,
                RecommendedMode:    RecommendedRuntimeMode.FilePatch),

            // YU-RIS: whole-game file patch via the .ypf archives.
            "YuRis" => new Capability(
                CanPatchWholeGame:  true,
                Framework:          f,
                Reason:             "supported_framework_yuris_ypf",
                EnabledFeatureFlag: true,
                CanHookText:        false,
                RecommendedMode:    RecommendedRuntimeMode.FilePatch),

            "Godot" or
            "RPGMaker" or
            "NScripter" => new Capability(
                CanPatchWholeGame:  false,
                Framework:          f,
                Reason:             "framework_not_supported_for_file_patch",
                EnabledFeatureFlag: false),

            _ => new Capability(
                CanPatchWholeGame:  false,
                Framework:          string.IsNullOrEmpty(f) ? "Unknown" : f,
                Reason:             "unknown_framework",
                EnabledFeatureFlag: false),
        };
    }

    /// <summary>
    /// Passing null leaves the text-out import state unknown, which is treated like "imports
    /// present": OCR is never recommended through this overload.
    /// </summary>
    public static Capability ResolveKiriKiriRuntime(
        bool looksLikeKiriKiri,
        int xp3ArchiveCount,
        int looseKsCount,
        bool canPatchWholeGame)
        => ResolveKiriKiriRuntime(looksLikeKiriKiri, xp3ArchiveCount, looseKsCount, canPatchWholeGame, null);

    /// <summary>
    /// Full-string capture is taken as unavailable here, so a definite false for text-out imports
    /// leads to OCR rather than hooking.
    /// </summary>
    public static Capability ResolveKiriKiriRuntime(
        bool looksLikeKiriKiri,
        int xp3ArchiveCount,
        int looseKsCount,
        bool canPatchWholeGame,
        bool? engineHasTextOutImports)
        => ResolveKiriKiriRuntime(looksLikeKiriKiri, xp3ArchiveCount, looseKsCount, canPatchWholeGame, engineHasTextOutImports, false);

    /// <summary>
    /// Refines the KiriKiri answer from folder evidence; canPatchWholeGame is the flag-level result
    /// and always becomes EnabledFeatureFlag, while CanPatchWholeGame is true only when loose
    /// scripts exist or the folder is not KiriKiri.
    /// </summary>
    public static Capability ResolveKiriKiriRuntime(
        bool looksLikeKiriKiri,
        int xp3ArchiveCount,
        int looseKsCount,
        bool canPatchWholeGame,
        bool? engineHasTextOutImports,
        bool fullStringCaptureAvailable)
    {
        // Only an explicit false counts; null (not inspected) and true both keep the hook route
        // open.
        var noTextOutImports = engineHasTextOutImports == false;
        // With no text-out imports and no full-string capture no hook can see the text, so screen
        // reading is the only remaining route.
        var encryptedNoHookRequired = noTextOutImports && !fullStringCaptureAvailable;
        var noHookRequired = noTextOutImports && fullStringCaptureAvailable;

        // The caller's patch decision is passed through unchanged, and no hook or mode is
        // suggested for a folder that is not KiriKiri.
        if (!looksLikeKiriKiri)
        {
            return new Capability(
                CanPatchWholeGame: canPatchWholeGame,
                Framework: "KiriKiri",
                Reason: "kirikiri_runtime_resolver_invoked_for_non_kirikiri_folder",
                EnabledFeatureFlag: canPatchWholeGame,
                CanHookText: false,
                RecommendedMode: RecommendedRuntimeMode.None);
        }

        // Negative counts are treated the same as zero.
        var hasXp3 = xp3ArchiveCount > 0;
        var hasLooseScripts = looseKsCount > 0;

        // Archives with no loose .ks files leave nothing to rewrite directly, so file patching is
        // always off on this branch whatever the flag says.
        if (hasXp3 && !hasLooseScripts)
        {
            if (encryptedNoHookRequired)
            {
                return new Capability(
                    CanPatchWholeGame: false,
                    Framework: "KiriKiri",
                    Reason: "xp3_encrypted_no_text_out_imports_ocr_recommended",
                    EnabledFeatureFlag: canPatchWholeGame,
                    CanHookText: false,
                    RecommendedMode: RecommendedRuntimeMode.OcrGame);
            }

            return new Capability(
                CanPatchWholeGame: false,
                Framework: "KiriKiri",
                Reason: noHookRequired ? "xp3_encrypted_full_string_capture_hook_text_recommended" : "xp3_encrypted_hook_text_recommended",
                EnabledFeatureFlag: canPatchWholeGame,
                CanHookText: true,
                RecommendedMode: RecommendedRuntimeMode.HookText);
        }

        // Loose scripts come after the archive-only check, so a folder holding both archives and
        // loose scripts is still offered file patching.
        if (hasLooseScripts)
        {
            return new Capability(
                CanPatchWholeGame: canPatchWholeGame,
                Framework: "KiriKiri",
                Reason: canPatchWholeGame ? "kirikiri_loose_scripts_file_patch_preferred" : "kirikiri_loose_scripts_present_but_file_patch_disabled",
                EnabledFeatureFlag: canPatchWholeGame,
                CanHookText: !encryptedNoHookRequired,
                RecommendedMode: canPatchWholeGame
                    ? RecommendedRuntimeMode.FilePatch
                    : encryptedNoHookRequired
                        ? RecommendedRuntimeMode.OcrGame
                        : RecommendedRuntimeMode.HookText);
        }

        // No archives and no loose scripts: the same OCR fallback as the archive-only case, under
        // a different reason code.
        if (encryptedNoHookRequired)
        {
            return new Capability(
                CanPatchWholeGame: false,
                Framework: "KiriKiri",
                Reason: "kirikiri_no_text_out_imports_ocr_recommended",
                EnabledFeatureFlag: canPatchWholeGame,
                CanHookText: false,
                RecommendedMode: RecommendedRuntimeMode.OcrGame);
        }

        return new Capability(
            CanPatchWholeGame: false,
            Framework: "KiriKiri",
            Reason: noHookRequired ? "kirikiri_full_string_capture_hook_text_only" : "kirikiri_no_xp3_no_loose_scripts_hook_text_only",
            EnabledFeatureFlag: canPatchWholeGame,
            CanHookText: true,
            RecommendedMode: RecommendedRuntimeMode.HookText);
    }
    /// <summary>
    /// Map raw / normalized framework strings → known canonical names
    /// (e.g. "Renpy" → "RenPy", "Falcom" → "FalcomFDK").
    /// </summary>
    public static string NormaliseFramework(string? raw)
    {
        // Whitespace-only input is treated the same as null, and both give "Unknown" instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(raw)) return "Unknown";

        var trimmed = raw.Trim();
        // Apostrophes and inner spaces are removed so that "Ren'Py" and "Ren Py" both match
        // "Renpy", and "Game Maker" matches "GameMaker".
        var stripped = trimmed.Replace("'", string.Empty).Replace(" ", string.Empty);
        return stripped switch
        {
            var s when s.Equals("TyranoScript",       System.StringComparison.OrdinalIgnoreCase) => "TyranoScript",
            var s when s.Equals("Renpy",              System.StringComparison.OrdinalIgnoreCase) => "RenPy",
            var s when s.Equals("Unity",              System.StringComparison.OrdinalIgnoreCase) => "Unity",
            var s when s.Equals("UnityTextAsset",     System.StringComparison.OrdinalIgnoreCase) => "Unity",
            var s when s.Equals("Unreal",             System.StringComparison.OrdinalIgnoreCase) => "Unreal",
            var s when s.Equals("UnrealPak",          System.StringComparison.OrdinalIgnoreCase) => "Unreal",
            var s when s.Equals("Godot",              System.StringComparison.OrdinalIgnoreCase) => "Godot",
            var s when s.Equals("RPGMakerMZ",         System.StringComparison.OrdinalIgnoreCase) => "RPGMakerMZ",
            var s when s.Equals("RPGMaker",           System.StringComparison.OrdinalIgnoreCase) => "RPGMaker",
            var s when s.Equals("Kirikiri",           System.StringComparison.OrdinalIgnoreCase) => "KiriKiri",
            var s when s.Equals("FalcomFDK",          System.StringComparison.OrdinalIgnoreCase) => "FalcomFDK",
            var s when s.Equals("Falcom",             System.StringComparison.OrdinalIgnoreCase) => "FalcomFDK",
            var s when s.Equals("GBA",                System.StringComparison.OrdinalIgnoreCase) => "GBA",
            var s when s.Equals("GameBoyAdvance",     System.StringComparison.OrdinalIgnoreCase) => "GBA",
            var s when s.Equals("PSP",                System.StringComparison.OrdinalIgnoreCase) => "PSP",
            var s when s.Equals("PlayStationPortable", System.StringComparison.OrdinalIgnoreCase) => "PSP",
            var s when s.Equals("GameMaker",          System.StringComparison.OrdinalIgnoreCase) => "GameMaker",
            var s when s.Equals("GML",                System.StringComparison.OrdinalIgnoreCase) => "GameMaker",
            var s when s.Equals("Maybe",              System.StringComparison.OrdinalIgnoreCase) => "Unknown",
            var s when s.Equals("NScripter",          System.StringComparison.OrdinalIgnoreCase) => "NScripter",
            var s when s.Equals("YuRis",              System.StringComparison.OrdinalIgnoreCase) => "YuRis",
            var s when s.Equals("YU-RIS",             System.StringComparison.OrdinalIgnoreCase) => "YuRis",
            _ => trimmed,
        };
    }
}
