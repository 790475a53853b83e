/*
 * Builds the list of capture targets for the macOS picker. A virtual active-screen row comes
 * first, then per-display rows when showAll is set, then native windows that have been filtered
 * and categorized. LoadAsync gets raw windows from MacHelper and drops off-screen ones unless
 * IsListableOffScreen accepts them. It then runs HardExclude, IsLikelyUsable and Categorize to
 * decide each window's visibility and label, and lists Game windows ahead of the rest.
 * LoadIconsAsync runs afterwards on the returned rows, filling in one icon per process.
 * DescribeBrowsedGame separately summarizes engine detection for a chosen game path.
 */
using System.IO;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Services.Capture;

public static class MacCaptureTargets
{
    public const string AutoTitle = "หน้าจอที่กำลังใช้งาน";
    public const string AutoTooltip = "เหมาะสำหรับเกม Fullscreen หรือแอปที่ไม่ขึ้นในรายการ ระบบจะเลือกหน้าจอที่คุณกำลังใช้งาน แล้วให้ลากกรอบข้อความที่ต้องการแปล";
    public const string OffScreenSuffix = " — ย่อไว้/อยู่ Space อื่น";

    /// <summary>
    /// Cache filled by AppLogo. It stays null after a failed load, so the next call tries the asset
    /// again.
    /// </summary>
    private static global::Avalonia.Media.Imaging.Bitmap? _logo;

    /// <summary>
    /// Rows come back in a fixed order: the auto-screen row, then display rows (only when showAll
    /// is true), then visible windows with Game first. log gets one line per classified window and
    /// a summary at the end.
    /// </summary>
    public static async Task<IReadOnlyList<CaptureTarget>> LoadAsync(
            bool showAll, Action<string>? log, CancellationToken ct = default)
    {
        // The auto-screen row is always present and always first, however many windows are found.
        var rows = new List<CaptureTarget>
        {
            new()
            {
                Kind = CaptureTargetKind.AutoScreen,
                DisplayName = $"{CategoryLabel(WindowCategory.ScreenCapture)} {AutoTitle}",
                Tooltip = AutoTooltip,
                Icon = AppLogo(),
                IconText = "▣",
                Category = WindowCategory.ScreenCapture,
                CategoryReason = "[virtual] active_monitor"
            }
        };

        if (showAll)
        {
            // The display number is shown one-based, so Index 0 becomes "1:". An unnamed screen
            // falls back to "Display", and the primary screen gets an extra marker.
            foreach (var m in MacScreens.All())
            {
                rows.Add(new CaptureTarget
                {
                    Kind = CaptureTargetKind.Display,
                    DisplayName = $"[หน้าจอ] {m.Index + 1}: {(string.IsNullOrWhiteSpace(m.Name) ? "Display" : m.Name)} " +
                                  $"({m.Frame.Width:0}×{m.Frame.Height:0}{(m.IsPrimary ? ", หลัก" : "")})",
                    Tooltip = "แปลทั้งหน้าจอนี้ — ลากกรอบบริเวณที่ต้องการแปลตอนกดเริ่มแปล",
                    IconText = "🖥",
                    Category = WindowCategory.ScreenCapture,
                    CategoryReason = $"[virtual] display_{m.DisplayId}",
                    Screen = m
                });
            }
        }

        var all = await MacHelper.Shared.GetWindowsAsync(false, ct);
        var total = all.Count;
        int shown = 0, offScreen = 0;
        var real = new List<CaptureTarget>();
        // Per-process cache of policy and hidden flags. MacCaptureNative.AppState then runs at
        // most once per pid during this load, even when one process owns many off-screen windows.
        var appStates = new Dictionary<int, (bool Policy, bool Hidden)>();
        foreach (var w in all)
        {
            var offSpace = !w.IsOnScreen;
            // Off-screen windows, which are minimized or on another Space, are kept only if
            // IsListableOffScreen passes. On-screen windows go straight to classification.
            if (offSpace && !IsListableOffScreen(w, appStates)) continue;
            var (hardEx, hardReason) = HardExclude(w);
            var likelyDefault = !hardEx && IsLikelyUsable(w);
            WindowCategory category;
            string reason;
            // Hard-excluded windows skip Categorize and are labelled Other. This avoids its native
            // path lookups and file checks, and it means such a window can never be Game.
            if (hardEx)
            {
                category = WindowCategory.Other;
                reason = "hard_excluded";
            }
            else
            {
                (category, reason) = Categorize(w);
            }
            // Game windows show in both modes. In show-all mode, any other window shows unless it
            // is hard-excluded. In default mode, only windows that pass IsLikelyUsable show.
            var visible = category == WindowCategory.Game ? !w.IsOwnApp
                : showAll ? !hardEx
                : likelyDefault;
            // In default mode, hard-excluded windows are not logged, so the log covers only
            // windows that could be listed.
            if (!hardEx || showAll)
            {
                log?.Invoke($"[mac-capture] Window classify: id={w.Id} app=\"{w.AppName}\" bundle={w.BundleId ?? "-"} " +
                                 $"title=\"{Snip(w.Title, 50)}\" size={w.Bounds.Width:0}x{w.Bounds.Height:0} layer={w.Layer} " +
                                 $"category={category} reason={reason} visibleDefault={likelyDefault} visibleShowAll={!hardEx}" +
                                 (hardReason == null ? "" : $" excluded={hardReason}"));
            }

            if (!visible) continue;

            shown++;
            if (offSpace) offScreen++;
            real.Add(new CaptureTarget
            {
                Kind = CaptureTargetKind.Window,
                DisplayName = DisplayNameFor(category, w) + (offSpace ? OffScreenSuffix : string.Empty),
                Tooltip = offSpace
                    ? $"{w.AppName} — หน้าต่างนี้ย่อไว้หรืออยู่ Space อื่น (เต็มจอ) — กดเริ่มแปลแล้วระบบจะเปิดหน้าต่างให้ก่อนลากกรอบ"
                    : $"{w.AppName} — {MacScreens.Format(new Rect(w.Bounds.X, w.Bounds.Y, w.Bounds.Width, w.Bounds.Height))}",
                IconText = "▢",
                Category = category,
                CategoryReason = reason,
                Window = w
            });
        }
        // OrderBy is a stable sort, so games come first and each group keeps the order
        // GetWindowsAsync returned.
        rows.AddRange(real.OrderBy(r => r.Category == WindowCategory.Game ? 0 : 1));
        // The display count is taken from rows, so it is zero when showAll is false.
        log?.Invoke($"[mac-capture] Loaded {total} raw windows, {shown} shown ({(showAll ? "show-all" : "default")}), offScreen={offScreen}, " +
                         $"displays={rows.Count(r => r.Kind == CaptureTargetKind.Display)}");
        return rows;
    }

    /// <summary>
    /// Matched case-insensitively against the owning app name. A hit marks the window as a system
    /// helper in both HardExclude and IsListableOffScreen.
    /// </summary>
    static readonly HashSet<string> SystemOwners = new(StringComparer.OrdinalIgnoreCase)
    {
        "Dock", "WindowServer", "Window Server", "Control Center", "ControlCenter",
        "Notification Center", "NotificationCenter", "SystemUIServer", "Spotlight",
        "loginwindow", "TextInputMenuAgent", "Wallpaper", "WindowManager",
        "universalAccessAuthWarn", "CursorUIViewService", "screencaptureui",
        "AutoFill", "Siri", "Accessibility", "coreautha", "talagent"
    };

    /// <summary>
    /// Checked alongside SystemOwners. A null BundleId is looked up as an empty string, which is
    /// not in the set.
    /// </summary>
    static readonly HashSet<string> SystemBundles = new(StringComparer.OrdinalIgnoreCase)
    {
        "com.apple.dock", "com.apple.controlcenter", "com.apple.notificationcenterui",
        "com.apple.systemuiserver", "com.apple.Spotlight", "com.apple.loginwindow",
        "com.apple.WindowManager", "com.apple.TextInputMenuAgent", "com.apple.wallpaper.agent",
        "com.apple.screencaptureui", "com.apple.universalaccessAuthWarn",
        "com.apple.CursorUIViewService", "com.apple.siri", "com.apple.accessibility.universalAccessd",
        "com.apple.coreautha", "com.apple.talagent", "com.apple.AutoFillPanelService",
        "com.apple.PIPAgent"
    };

    /// <summary>
    /// Exact, case-insensitive bundle matches. Categorize checks this set first, so it wins over
    /// every later rule.
    /// </summary>
    static readonly HashSet<string> BrowserBundles = new(StringComparer.OrdinalIgnoreCase)
    {
        "com.google.Chrome", "com.google.Chrome.beta", "com.google.Chrome.canary",
        "com.apple.Safari", "com.apple.SafariTechnologyPreview",
        "org.mozilla.firefox", "org.mozilla.firefoxdeveloperedition",
        "com.microsoft.edgemac", "com.microsoft.edgemac.Beta",
        "com.brave.Browser", "com.operasoftware.Opera", "com.operasoftware.OperaGX",
        "com.vivaldi.Vivaldi", "company.thebrowser.Browser", "org.chromium.Chromium",
        "com.kagi.kagimacOS", "app.zen-browser.zen"
    };

    static readonly HashSet<string> TerminalBundles = new(StringComparer.OrdinalIgnoreCase)
    {
        "com.apple.Terminal", "com.googlecode.iterm2", "dev.warp.Warp-Stable",
        "net.kovidgoyal.kitty", "io.alacritty", "com.github.wez.wezterm", "com.mitchellh.ghostty"
    };

    /// <summary>
    /// Unlike the other sets, these entries are prefixes tested with StartsWith, so an entry ending
    /// in a dot covers every bundle id that starts with it.
    /// </summary>
    static readonly string[] DevBundlePrefixes =
    {
        "com.microsoft.VSCode", "com.jetbrains.", "com.apple.dt.Xcode", "com.sublimetext.",
        "com.todesktop.230313mzl4w4u92", "dev.zed.Zed", "com.visualstudio.code"
    };

    /// <summary>
    /// Checks run in order and the first reason is returned. The 40-point minimum applies to each
    /// side, so a 500×30 window is too_small. Alpha at or below 0.01 counts as transparent.
    /// </summary>
    static (bool Excluded, string? Reason) HardExclude(NativeWindow w)
    {
        if (w.IsOwnApp || w.Pid == Environment.ProcessId) return (true, "own_app");
        if (SystemOwners.Contains(w.AppName) || SystemBundles.Contains(w.BundleId ?? string.Empty))
            return (true, "system_helper");
        if (w.Alpha <= 0.01) return (true, "transparent");
        if (w.Bounds.Width < 40 || w.Bounds.Height < 40) return (true, "too_small");
        return (false, null);
    }

    /// <summary>
    /// Stricter than HardExclude: the window must be on layer 0, have a non-blank title and measure
    /// at least 120 on each side. These cheap checks run before the native AppState call. Its
    /// result is cached in appStates, which the caller owns and shares across all windows in one
    /// load.
    /// </summary>
    internal static bool IsListableOffScreen(NativeWindow w,
            Dictionary<int, (bool Policy, bool Hidden)> appStates)
    {
        if (w.IsOwnApp || w.Pid == Environment.ProcessId || w.Layer != 0 || w.Alpha <= 0.01) return false;
        if (string.IsNullOrWhiteSpace(w.Title)) return false;
        if (w.Bounds.Width < 120 || w.Bounds.Height < 120) return false;
        if (SystemOwners.Contains(w.AppName) || SystemBundles.Contains(w.BundleId ?? string.Empty)) return false;

        if (!appStates.TryGetValue(w.Pid, out var st))
            appStates[w.Pid] = st = MacCaptureNative.AppState(w.Pid);
        // The window is listable only when its app's policy flag is true and the app is not
        // hidden.
        return st.Policy && !st.Hidden;
    }

    /// <summary>
    /// Returns a summary joined with " • ", or null if detection throws. The OCR note is always
    /// appended last. The no-known-engine note appears only when no other fact was found.
    /// </summary>
    public static string? DescribeBrowsedGame(string? path)
    {
        try
        {
            var caps = new GameTranslationCapabilityDetector(null).DetectForPath(path, isGame: true);
            var bits = new List<string>();
            if (!string.IsNullOrEmpty(caps.PatchFramework)) bits.Add("เอนจิน: " + caps.PatchFramework);
            if (caps.IsRenPy) bits.Add("Ren'Py");
            if (caps.HasBepInEx) bits.Add("มี BepInEx");
            if (bits.Count == 0) bits.Add("ไม่พบเอนจินที่รู้จัก");
            bits.Add("บน macOS แปลได้ด้วย OCR เมื่อเปิดเกมแล้ว");
            return string.Join(" • ", bits);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fetches icons one at a time and once per process, including misses cached as null, so a
    /// failing pid is asked only once. Only Window rows with a positive Pid are considered. loaded
    /// fires for each row that gets an icon, including later rows that reuse a cached bitmap.
    /// Cancellation ends the loop quietly between rows.
    /// </summary>
    public static async Task LoadIconsAsync(
            IEnumerable<CaptureTarget> rows,
            Action<CaptureTarget>? loaded,
            CancellationToken ct = default)
    {
        var byPid = new Dictionary<int, global::Avalonia.Media.Imaging.Bitmap?>();
        // ToList takes a snapshot of the matching rows before any icon is assigned.
        foreach (var row in rows.Where(r => r.Kind == CaptureTargetKind.Window && r.Pid > 0).ToList())
        {
            if (ct.IsCancellationRequested) return;
            if (!byPid.TryGetValue(row.Pid, out var bmp))
            {
                try
                {
                    var png = await MacHelper.Shared.GetIconPngAsync(row.Pid, 32, null, ct);
                    // A missing file, or any exception, yields null, which is cached for that pid.
                    bmp = File.Exists(png)
                        ? new global::Avalonia.Media.Imaging.Bitmap(png)
                        : null;
                }
                catch
                {
                    bmp = null;
                }
                byPid[row.Pid] = bmp;
            }
            if (bmp == null) continue;
            row.Icon = bmp;
            loaded?.Invoke(row);
        }
    }

    /// <summary>
    /// For example, a window titled "  Foo " from app Bar with category Game yields "[Game] Foo
    /// (Bar)". A blank title becomes "(no title)".
    /// </summary>
    public static string DisplayNameFor(WindowCategory category, NativeWindow w)
    {
        var title = string.IsNullOrWhiteSpace(w.Title) ? "(no title)" : w.Title.Trim();
        return $"{CategoryLabel(category)} {title} ({w.AppName})";
    }

    /// <summary>
    /// Enum values not listed here map to "[?]".
    /// </summary>
    public static string CategoryLabel(WindowCategory c) => c switch
    {
        WindowCategory.ScreenCapture => "[อัตโนมัติ]",
        WindowCategory.Game => "[Game]",
        WindowCategory.Browser => "[Browser]",
        WindowCategory.Other => "[Other]",
        WindowCategory.Dev => "[Dev]",
        WindowCategory.Terminal => "[Terminal]",
        WindowCategory.SteamClient => "[SteamClient]",
        WindowCategory.FileExplorer => "[FileExplorer]",
        _ => "[?]",
    };

    /// <summary>
    /// Used for non-game windows in default mode. Tiny or off-layer windows fail, and untitled
    /// windows also need a width of 300 and a height of 200. An untitled 250×400 window is
    /// rejected, while a titled one of the same size is kept.
    /// </summary>
    static bool IsLikelyUsable(NativeWindow w)
    {
        if (w.Layer != 0) return false;
        if (w.Bounds.Width < 120 || w.Bounds.Height < 120) return false;
        if (string.IsNullOrWhiteSpace(w.Title) && (w.Bounds.Width < 300 || w.Bounds.Height < 200)) return false;
        return true;
    }

    /// <summary>
    /// Bundle rules are tried in a fixed order and the first match wins. Only after that are native
    /// app paths read for game evidence. Any exception in that lookup or detection leaves the
    /// window as Other.
    /// </summary>
    public static (WindowCategory Category, string Reason) Categorize(NativeWindow w)
    {
        var bundle = w.BundleId ?? string.Empty;

        if (BrowserBundles.Contains(bundle)) return (WindowCategory.Browser, "browser_bundle");
        if (TerminalBundles.Contains(bundle)) return (WindowCategory.Terminal, "terminal_bundle");
        if (DevBundlePrefixes.Any(p => bundle.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return (WindowCategory.Dev, "dev_bundle");
        if (string.Equals(bundle, "com.apple.finder", StringComparison.OrdinalIgnoreCase))
            return (WindowCategory.FileExplorer, "finder");
        if (string.Equals(bundle, "com.valvesoftware.steam", StringComparison.OrdinalIgnoreCase))
            return (WindowCategory.SteamClient, "steam_client");

        try
        {
            var (exePath, bundlePath) = MacCaptureNative.AppPaths(w.Pid);
            // The signature detector gets the executable path when it is known, otherwise the
            // bundle path.
            var filePath = exePath ?? bundlePath;
            var sig = GameSignatureDetector.Detect(w.AppName, w.Title, filePath);
            if (sig.IsGame) return (WindowCategory.Game, sig.Reason);

            // Backslashes are turned into forward slashes so the path-segment checks match
            // whichever separator the path uses.
            var root = (bundlePath ?? exePath ?? string.Empty).Replace('\\', '/');
            if (root.Contains("/steamapps/common/", StringComparison.OrdinalIgnoreCase))
                return (WindowCategory.Game, "steamapps_common");
            if (root.Contains("/CrossOver", StringComparison.OrdinalIgnoreCase)
                || root.Contains("/wine", StringComparison.OrdinalIgnoreCase))
                return (WindowCategory.Game, "wine_host");
            // Looks for a player library under Contents/Frameworks inside the app bundle.
            if (File.Exists(Path.Combine(bundlePath ?? string.Empty, "Contents", "Frameworks", "UnityPlayer.dylib")))
                return (WindowCategory.Game, "unity_player_dylib");
        }
        catch
        {
        }

        return (WindowCategory.Other, "no game evidence");
    }

    /// <summary>
    /// Loads the embedded logo asset once and returns the cached bitmap. On failure it returns null
    /// and leaves the cache empty.
    /// </summary>
    public static global::Avalonia.Media.Imaging.Bitmap? AppLogo()
    {
        if (_logo != null) return _logo;
        try
        {
            using var s = AssetLoader.Open(new Uri("avares://ThaiGameTranslator.Mac/Assets/logo.png"));
            _logo = new global::Avalonia.Media.Imaging.Bitmap(s);
        }
        catch
        {
            _logo = null;
        }
        return _logo;
    }

    /// <summary>
    /// Replaces only '\n' with a space, so '\r' stays in the text. With max 50, a 60-character
    /// title becomes its first 50 characters plus an ellipsis.
    /// </summary>
    static string Snip(string? s, int max)
    {
        var t = (s ?? string.Empty).Replace('\n', ' ');
        return t.Length <= max ? t : t[..max] + "…";
    }
}
