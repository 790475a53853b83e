using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Which browsers can host the extension: supported bundle ids, the default browser lookup, and
/// launch helpers that go through /usr/bin/open.
/// </summary>
public static class MacBrowserApps
{
    public static bool IsSupportedBundleId(string? bundleId)
    {
        // Prefix match, so suffixed ids such as com.google.Chrome.beta or com.google.Chrome.canary
        // are accepted, as is any other id starting with a listed one.
        return !string.IsNullOrWhiteSpace(bundleId) && Supported.Any(s =>
            bundleId.StartsWith(s.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Bundle-less title fallback: the app name may be an exe name. Match the same
    /// supported brand families as <see cref="IsSupportedBundleId"/> instead of fixed bare names so
    /// Beta/Dev/Canary/Nightly builds are recognised too.
    /// </summary>
    public static bool IsSupportedBrowser(string? bundleId, string? appName)
    {
        if (IsSupportedBundleId(bundleId)) return true;
        if (string.IsNullOrWhiteSpace(appName)) return false;
        var n = appName.Trim().ToLowerInvariant();
        // Both suffixes are stripped in turn, so "chrome.app.exe" also reduces to "chrome".
        if (n.EndsWith(".app", StringComparison.Ordinal)) n = n[..^4];
        if (n.EndsWith(".exe", StringComparison.Ordinal)) n = n[..^4];
        return n is "google chrome" or "brave browser" or "chrome" or "msedge"
            or "google chrome beta" or "brave browser beta" or "microsoft edge dev"
            or "google chrome canary" or "brave" or "brave browser nightly"
            or "microsoft edge" or "microsoft edge beta" or "chromium";
    }

    private static readonly (string Id, string Name)[] Supported =
    {
        ("com.google.Chrome", "Google Chrome"),
        ("com.brave.Browser", "Brave"),
        ("com.microsoft.edgemac", "Microsoft Edge"),
        ("org.chromium.Chromium", "Chromium"),
    };

    private static readonly (string Id, string Name)[] Unsupported =
    {
        ("com.apple.Safari", "Safari"),
        ("org.mozilla.firefox", "Firefox"),
        ("org.mozilla.nightly", "Firefox Nightly"),
        ("com.operasoftware.Opera", "Opera"),
        ("com.vivaldi.Vivaldi", "Vivaldi"),
        ("company.thebrowser.Browser", "Arc"),
        ("app.zen-browser.zen", "Zen"),
    };

    public static string DisplayName(string? bundleId)
    {
        if (string.IsNullOrWhiteSpace(bundleId)) return string.Empty;
        // Supported entries are checked first; the first prefix match wins, and an unknown id is
        // returned unchanged as its own display name.
        foreach (var (id, name) in Supported.Concat(Unsupported))
        {
            if (bundleId.StartsWith(id, StringComparison.OrdinalIgnoreCase)) return name;
        }
        return bundleId;
    }

    /// <summary>The bundle id of the user's default browser for web links.</summary>
    public static string? DefaultBrowserBundleId()
    {
        try
        {
            // AppKit is loaded first so NSWorkspace resolves even when the process has not linked
            // it yet.
            MacObjc.TryLoadFramework("AppKit");
            // The pool drains the autoreleased NSURL, bundle and string objects on every return
            // path, including the early nulls.
            var pool = MacObjc.objc_autoreleasePoolPush();
            try
            {
                var workspace = MacObjc.Send(MacObjc.objc_getClass("NSWorkspace"), MacObjc.Sel("sharedWorkspace"));
                // Any https URL works; the lookup asks which app would open web links, not
                // anything about this page.
                var url = MacObjc.SendPtr(MacObjc.objc_getClass("NSURL"), MacObjc.Sel("URLWithString:"),
                    MacObjc.ToNsString("https://chromewebstore.google.com/"));
                if (workspace == IntPtr.Zero || url == IntPtr.Zero) return null;
                var app = MacObjc.SendPtr(workspace, MacObjc.Sel("URLForApplicationToOpenURL:"), url);
                if (app == IntPtr.Zero) return null;
                var bundle = MacObjc.SendPtr(MacObjc.objc_getClass("NSBundle"), MacObjc.Sel("bundleWithURL:"), app);
                if (bundle == IntPtr.Zero) return null;
                var id = MacObjc.ToManaged(MacObjc.Send(bundle, MacObjc.Sel("bundleIdentifier")));
                return string.IsNullOrWhiteSpace(id) ? null : id;
            }
            finally { MacObjc.objc_autoreleasePoolPop(pool); }
        }
        catch { return null; }
    }

    /// <summary>True when the default browser supports the extension (or can't be determined).</summary>
    public static bool DefaultBrowserSupportsExtension(out string? bundleId)
    {
        bundleId = DefaultBrowserBundleId();
        // An undeterminable default browser counts as supported, so callers never block the user
        // on a failed lookup.
        return bundleId == null || IsSupportedBundleId(bundleId);
    }

    /// <summary>Open a URL in a specific browser bundle, or in the default browser when none is given.</summary>
    public static bool OpenUrl(string url, string? bundleId = null)
    {
        var args = new List<string>();
        // Without -b, open hands the URL to the default browser.
        if (!string.IsNullOrWhiteSpace(bundleId)) { args.Add("-b"); args.Add(bundleId); }
        args.Add(url);
        return RunOpen(args, 10000);
    }

    /// <summary>Bring a browser to front by its bundle id.</summary>
    public static bool Activate(string bundleId) =>
        RunOpen(new[] { "-b", bundleId }, 5000);

    public static Task<bool> ActivateAsync(string bundleId) => Task.Run(() => Activate(bundleId));

    internal static bool RunOpen(IReadOnlyList<string> args, int waitMs)
    {
        // On the UI thread only launch errors are reported; waiting for `open` to exit runs in the
        // background so the UI never blocks. Other callers wait and report the exit code.
        Process? p;
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            p = Process.Start(psi);
            if (p is null) return false;
            // On the UI thread the result is true as soon as open starts, even if open later exits
            // with an error.
            if (OnUiThread())
            {
                // The background task owns the process object and disposes it after the wait, so
                // it must not be disposed here.
                _ = Task.Run(() => { try { p.WaitForExit(waitMs); } catch { } finally { p.Dispose(); } });
                return true;
            }
            using (p)
            {
                p.WaitForExit(waitMs);
                // A timed-out wait reports false even if open would later succeed.
                return p.HasExited && p.ExitCode == 0;
            }
        }
        catch { return false; }
    }

    private static bool OnUiThread()
    {
        // Any failure to reach the dispatcher is treated as off the UI thread, so the caller waits
        // synchronously.
        try { return Dispatcher.UIThread.CheckAccess(); }
        catch { return false; }
    }

    /// <summary>Reveal a file (or open a folder) in Finder.</summary>
    public static void RevealInFinder(string path)
    {
        try
        {
            // A folder is opened itself; a file is shown selected inside its enclosing Finder
            // window via -R.
            var args = Directory.Exists(path) ? new[] { path } : new[] { "-R", path };
            // The process handle is released at once; open's outcome is not awaited or reported.
            using var _ = Process.Start(new ProcessStartInfo("/usr/bin/open", args) { UseShellExecute = false, CreateNoWindow = true });
        }
        catch { }
    }

    /// <summary>Chromium user-data roots for the supported browsers (profiles live in folders beneath them).</summary>
    public static IEnumerable<string> UserDataRoots()
    {
        // Order here is the search order of the local extension scan, which stops at the first
        // match.
        var support = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support");
        yield return Path.Combine(support, "Google", "Chrome");
        yield return Path.Combine(support, "Google", "Chrome Beta");
        yield return Path.Combine(support, "Google", "Chrome Canary");
        yield return Path.Combine(support, "BraveSoftware", "Brave-Browser");
        yield return Path.Combine(support, "BraveSoftware", "Brave-Browser-Beta");
        yield return Path.Combine(support, "BraveSoftware", "Brave-Browser-Nightly");
        yield return Path.Combine(support, "Microsoft Edge");
        yield return Path.Combine(support, "Microsoft Edge Beta");
        yield return Path.Combine(support, "Chromium");
    }

    /// <summary>
    /// Local, no-network check: some Chromium profile has an Extensions/&lt;id&gt; folder with a version
    /// directory that contains manifest.json.
    /// </summary>
    public static bool IsExtensionInstalledLocally(Action<string>? log = null, string? extensionId = null)
    {
        var id = string.IsNullOrWhiteSpace(extensionId) ? "YOUR_CHROME_EXTENSION_ID" : extensionId;
        foreach (var root in UserDataRoots())
        {
            if (!Directory.Exists(root)) continue;
            IEnumerable<string> profiles;
            // Every subfolder of a root is treated as a possible profile; unreadable roots are
            // skipped rather than failing the scan.
            try { profiles = Directory.EnumerateDirectories(root); } catch { continue; }
            foreach (var profile in profiles)
            {
                var store = Path.Combine(profile, "Extensions", id);
                if (!Directory.Exists(store)) continue;
                IEnumerable<string> versions;
                try { versions = Directory.EnumerateDirectories(store); } catch { continue; }
                foreach (var ver in versions)
                {
                    // A version folder without manifest.json, such as a half-finished update, does
                    // not count as installed.
                    if (File.Exists(Path.Combine(ver, "manifest.json")))
                    {
                        log?.Invoke($"[mac-bridge] folder-scan match root={root} profile={Path.GetFileName(profile)} version={Path.GetFileName(ver)}");
                        return true;
                    }
                }
            }
        }
        return false;
    }
}
