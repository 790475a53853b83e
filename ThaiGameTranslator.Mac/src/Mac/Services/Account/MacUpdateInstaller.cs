using System.Diagnostics;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Mac.Services.Shell;

namespace ThaiGameTranslator.Mac.Services.Account;

/// <summary>
/// macOS client auto-update: download + install the server's update artifact.
///
/// The artifact is downloaded into the app's updates directory and SHA256-verified
/// against the hash the server supplies.
///
/// macOS install: the .dmg cannot be replaced while the app is mounted from it. So this
/// installer FIRST tries to install in place when it is safe (see
/// <see cref="LaunchAsync"/> / <see cref="CanReplace"/>): the new image is copied over
/// the running .app by a detached script after the app quits, then the app relaunches.
/// When that is not possible — ad-hoc-signed running build, translocated or
/// non-writable bundle location — it falls back to the manual path: the image is
/// opened (/usr/bin/open mounts it) and the user drags CyvoVik over their
/// Applications folder.
/// </summary>
public sealed class MacUpdateInstaller
{
    private readonly MacAppHost _host;
    private readonly UpdateDownloader _downloader;
    /// <summary>
    /// Signature kind of this running build, computed once. Every consumer (install
    /// path, dialog headline, install banner) can gate on the SAME classification, so
    /// "no in-place install" is always reported with the real reason.
    /// </summary>
    private static MacSignatureKind? _runningSignature;

    public MacUpdateInstaller(MacAppHost host)
    {
        _host = host;
        _downloader = new UpdateDownloader(host.Logger);
    }

    /// <summary>
    /// Downloads directory under the app's data folder.
    /// </summary>
    public string UpdatesDirectory => Path.Combine(_host.DataDirectory, "updates");

    /// <summary>
    /// Installer log written by the detached in-place-install script.
    /// </summary>
    public string InstallLogPath => Path.Combine(_host.DataDirectory, "logs", "update-install.log");

    /// <summary>
    /// Deterministic download target for a release, e.g. …/updates/CyvoVik-0.0.7.dmg.
    /// </summary>
    public string GetTargetPath(string downloadUrl, string version)
    {
        // Creates the updates directory as a side effect, so callers can write to the returned
        // path directly.
        Directory.CreateDirectory(UpdatesDirectory);
        // Only letters, digits, '.' and '-' survive, so a version like "1.2/../x" becomes "1.2..x"
        // and cannot leave the updates directory.
        var safeVersion = new string((version ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
        if (string.IsNullOrEmpty(safeVersion)) safeVersion = "latest";
        var extension = ".dmg";
        try
        {
            var fromUrl = Path.GetExtension(new Uri(downloadUrl).LocalPath).ToLowerInvariant();
            // Only .dmg, .pkg or .zip from the URL are kept; anything else, or an unparsable URL,
            // stays .dmg.
            if (fromUrl is ".dmg" or ".pkg" or ".zip") extension = fromUrl;
        }
        catch { /* keep .dmg */ }
        return Path.Combine(UpdatesDirectory, $"CyvoVik-{safeVersion}{extension}");
    }

    public Task<string> DownloadAsync(string url, string target, IProgress<(long bytes, long? total)>? progress, CancellationToken ct)
        => _downloader.DownloadAsync(url, target, progress, ct);

    public Task<bool> VerifyAsync(string path, string sha256, CancellationToken ct)
        => _downloader.VerifySha256Async(path, sha256 ?? string.Empty, ct);

    /// <summary>
    /// macOS install entry point. Preferred: install IN PLACE and relaunch — when the
    /// running build can be safely replaced (see <see cref="CanReplace"/>). A detached
    /// script waits for this process to exit, verifies + copies the new .app over the
    /// current one (ditto), detaches the image, and relaunches the app.
    /// Fallback (ad-hoc-signed / translocated / not writable / not an .app bundle):
    /// open the .dmg so macOS mounts it and the user drag-installs.
    /// </summary>
    public async Task<bool> LaunchAsync(string path)
    {
        if (!File.Exists(path))
        {
            Warn($"[mac-account] update launch: file missing {path}");
            return false;
        }

        // Ad-hoc check comes first so the detached script, whose signature comparison would fail,
        // is never started for such builds.
        if (RunningSignature() == MacSignatureKind.AdHoc && path.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase))
        {
            // Never run the detached installer against an ad-hoc-signed running build:
            // its signature check rejects the new image and the script would open the
            // image a second time. Open exactly ONE image and let the user drag-install.
            Info("[mac-account] update: this build is ad-hoc signed — no in-place install (the new build is signed differently); opening the image for a manual drag-install");
        }
        else if (path.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase))
        {
            var bundle = RunningBundlePath();
            // The reason from CanReplace is discarded here because CanReplace already logs it,
            // which is what "see above" in the log line refers to.
            if (bundle is not null && CanReplace(bundle, out _))
            {
                try
                {
                    var script = WriteInstallerScript();
                    StartDetached(script, Environment.ProcessId, dmg: path, bundle, relaunch: true);
                    Info($"[mac-account] update install in place: {path} → {bundle} (detached installer, log {InstallLogPath})");
                    // Returning true here means the script was started, not that the install
                    // succeeded; the script logs its own outcome.
                    return true;
                }
                catch (Exception ex)
                {
                    Warn($"[mac-account] update install in place failed to start ({ex.Message}) — opening the image instead");
                }
            }
            else
            {
                Info($"[mac-account] update: no in-place install ({(bundle is null ? "not running from an .app bundle" : "see above")}) — opening the image");
            }
        }

        // Non-.dmg artifacts (.pkg, .zip) always take this path.
        var opened = await MacSystemInfo.OpenAsync(path, Info);
        Info($"[mac-account] update launch path={path} ok={opened}");
        return opened;
    }

    /// <summary>
    /// Every log line is scrubbed first because messages include local paths.
    /// </summary>
    private void Info(string line) => _host.Logger.Info(MacLogPrivacy.Scrub(line));
    private void Warn(string line) => _host.Logger.Warn(MacLogPrivacy.Scrub(line));

    /// <summary>
    /// Classify the running build's code signature by invoking
    /// /usr/bin/codesign -dv (verbose). This decides whether an in-place replace is
    /// attempted: an ad-hoc-signed running build is never replaced in place.
    /// The result is cached for the lifetime of the process.
    /// </summary>
    public MacSignatureKind RunningSignature()
    {
        // The static cache is shared by all instances and never reset, so a signature change on
        // disk is not seen until restart.
        if (_runningSignature is { } cached) return cached;
        // NotBundled is the result when the process is not inside an .app bundle; codesign is not
        // run then.
        var kind = MacSignatureKind.NotBundled;
        var bundle = RunningBundlePath();
        if (bundle is not null)
        {
            try
            {
                var psi = new ProcessStartInfo("/usr/bin/codesign")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (var argument in new[] { "-dv", "--verbose=2", bundle })
                    psi.ArgumentList.Add(argument);
                using var process = Process.Start(psi);
                // codesign -dv writes its details to stderr, so stderr is read first and both
                // streams are concatenated for parsing.
                var text = process is null ? string.Empty : process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
                process?.WaitForExit(5000);
                kind = ParseCodesign(text);
            }
            catch (Exception ex)
            {
                Warn($"[mac-account] update: codesign -dv failed ({ex.Message})");
                // A failed probe is classified Unknown, which the dialog helpers treat like
                // ad-hoc.
                kind = MacSignatureKind.Unknown;
            }
        }
        _runningSignature = kind;
        Info($"[mac-account] update: running build signature={kind}");
        return kind;
    }

    /// <summary>
    /// Interpret `codesign -dv` output. Recognised shapes:
    ///   ad-hoc:    "…code object is not signed at all" or "Signature=adhoc"
    ///   signed:    "…\nAuthority=Developer ID Application: …"
    /// Pure function over the text so tests pin the contract without spawning codesign.
    /// </summary>
    internal static MacSignatureKind ParseCodesign(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return MacSignatureKind.Unknown;
        // Unsigned and ad-hoc checks precede the Authority checks so an ad-hoc result wins even if
        // Authority text also appears.
        if (output.Contains("code object is not signed", StringComparison.OrdinalIgnoreCase)) return MacSignatureKind.AdHoc;
        if (output.Contains("Signature=adhoc", StringComparison.OrdinalIgnoreCase)) return MacSignatureKind.AdHoc;
        // Ordinal, case-sensitive matching here, unlike the ad-hoc checks above.
        if (output.Contains("Authority=Developer ID Application", StringComparison.Ordinal)) return MacSignatureKind.DeveloperId;
        // Any other Authority line counts as a locally issued identity.
        if (output.Contains("Authority=", StringComparison.Ordinal)) return MacSignatureKind.LocalIdentity;
        return MacSignatureKind.Unknown;
    }

    /// <summary>
    /// The update dialog's messages must match what will actually happen. On ANY
    /// build whose code cannot be safely replaced in place, say that up front
    /// (install banner / manual confirm / forced headline):
    ///   - ad-hoc, unknown or unbundled running build — the image is opened for a
    ///     manual drag-install;
    ///   - running from a translocated or non-writable location — no in-place replace.
    /// Every context passes the same classification the install path uses.
    /// </summary>
    public string InstallExplanation(
        MacSignatureKind? signature = null, bool? replaceable = null, string? why = null, bool forced = false)
    {
        var finish = forced ? "เมื่อดาวน์โหลดเสร็จ" : "กดติดตั้งแล้ว";
        var sig = signature ?? RunningSignature();
        // Unknown and NotBundled are treated as ad-hoc in the messages, although LaunchAsync only
        // skips the in-place path for AdHoc.
        if (sig is MacSignatureKind.AdHoc or MacSignatureKind.Unknown or MacSignatureKind.NotBundled)
        {
            return "บน macOS: แอปรุ่นนี้ยังไม่ได้เซ็นด้วย Developer ID ของ Apple จึงติดตั้งทับให้อัตโนมัติไม่ได้ — "
                 + $"{finish}แอปจะปิดและเปิดไฟล์ .dmg ขึ้นมา ให้ลาก CyvoVik ไปวางในโฟลเดอร์ Applications (เลือก “แทนที่”) แล้วเปิดแอปใหม่\n\n"
                 + "หลังอัปเดต macOS จะนับเป็นแอปใหม่ ต้องอนุญาตสิทธิ์ “บันทึกหน้าจอ” และ “การช่วยการเข้าถึง” อีกครั้ง "
                 + "(ถ้าในตั้งค่ามีชื่อ CyvoVik ซ้ำหลายอัน ให้กด “ล้างสิทธิ์เดิมแล้วเริ่มใหม่” ในหน้าสิทธิ์ macOS)";
        }
        // When replaceable is supplied, the why passed by the caller is used as is; otherwise
        // CanReplace overwrites it.
        var canReplace = replaceable ?? (RunningBundlePath() is { } bundle && CanReplace(bundle, out why));
        if (!canReplace)
        {
            return "บน macOS: ติดตั้งทับให้อัตโนมัติไม่ได้" + (string.IsNullOrWhiteSpace(why) ? string.Empty : $" ({ThaiReason(why)})")
                 + $" — {finish}แอปจะปิดและเปิดไฟล์ .dmg ให้ลาก CyvoVik ไปวางในโฟลเดอร์ Applications เอง "
                 + "ถ้ารุ่นใหม่เซ็นด้วยตัวตนเดียวกับรุ่นนี้ สิทธิ์ macOS เดิมจะยังใช้ได้ ไม่อย่างนั้นต้องอนุญาตใหม่";
        }
        return $"บน macOS: {finish}แอปจะปิด ติดตั้งรุ่นใหม่ทับให้ แล้วเปิดขึ้นมาเอง — "
             + "สิทธิ์ macOS เดิมใช้ต่อได้ (ถ้ารุ่นใหม่เซ็นด้วยตัวตนอื่นหรือติดตั้งทับไม่สำเร็จ จะเปิดไฟล์ .dmg ให้ลากไปวางเองแทน)";
    }

    /// <summary>
    /// Headline of the forced-update modal. When the build cannot be replaced in place
    /// "Download and install" would be a false promise — the install path diverts to
    /// opening the image for a manual drag-install, so the headline says so.
    /// </summary>
    public string ForcedUpdateHeadline(MacSignatureKind? signature = null, bool? replaceable = null)
    {
        var sig = signature ?? RunningSignature();
        if (sig is MacSignatureKind.AdHoc or MacSignatureKind.Unknown or MacSignatureKind.NotBundled
            || (replaceable ?? (RunningBundlePath() is { } bundle && CanReplace(bundle, out _))) != true)
        {
            return "⚠ จำเป็นต้องอัปเดตก่อนใช้งานต่อ — แอปจะดาวน์โหลดให้อัตโนมัติ แล้วเปิดไฟล์ .dmg ให้ลากไปติดตั้งเอง";
        }
        return "⚠ จำเป็นต้องอัปเดตก่อนใช้งานต่อ — แอปจะดาวน์โหลดและติดตั้งให้อัตโนมัติ";
    }

    /// <summary>
    /// Maps the English reasons built in CanReplace to Thai by substring; these keys must stay in
    /// step with those strings, and unmatched reasons pass through in English.
    /// </summary>
    private static string ThaiReason(string reason) =>
        reason.Contains("translocated", StringComparison.Ordinal)
            ? "แอปถูกเปิดจากไฟล์ .dmg หรือโฟลเดอร์ดาวน์โหลด ยังไม่ได้ย้ายไปไว้ใน Applications"
            : reason.Contains("not writable", StringComparison.Ordinal)
                ? "โฟลเดอร์ที่วางแอปต้องใช้สิทธิ์ผู้ดูแลระบบ"
                : reason.Contains("did not answer", StringComparison.Ordinal)
                    ? "ตรวจสิทธิ์เขียนโฟลเดอร์ที่วางแอปไม่ทันเวลา"
                    : reason;

    /// <summary>The CyvoVik.app bundle containing this process, or null when not running from one.</summary>
    public static string? RunningBundlePath()
    {
        var baseDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // Expects the layout X.app/Contents/MacOS; any other base directory means not running from
        // a bundle.
        if (baseDir.Name != "MacOS" || baseDir.Parent?.Name != "Contents") return null;
        var bundle = baseDir.Parent.Parent;
        if (bundle is null || !bundle.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return null;
        return bundle.FullName;
    }

    /// <summary>
    /// Whether the running bundle can be swapped safely. Blocked for a translocated
    /// (quarantined) copy and for a bundle whose parent directory is not writable
    /// without elevation — replacing the .app in place is impossible or unsafe then.
    /// </summary>
    internal bool CanReplace(string bundle, out string reason)
    {
        reason = "ok";
        // A path containing /AppTranslocation/ marks a copy macOS runs from a randomized read-only
        // location.
        if (bundle.Contains("/AppTranslocation/", StringComparison.Ordinal))
        {
            reason = "the app runs from a translocated (quarantined) copy";
        }
        else
        {
            var parent = Path.GetDirectoryName(bundle);
            if (parent is null)
            {
                reason = "the bundle has no parent folder";
            }
            else if (!IsWritable(parent, out var timedOut))
            {
                // The write check is bounded so a protected folder cannot block the caller.
                reason = timedOut
                    ? $"{parent} did not answer a write check within {WriteProbeTimeout.TotalSeconds:0} s"
                    : parent + " is not writable without an administrator";
            }
        }
        // The sentinel "ok" doubles as the success value, so no failure reason may be exactly
        // "ok".
        if (reason != "ok") Info($"[mac-account] update: in-place install not possible — {reason}");
        return reason == "ok";
    }

    /// <summary>
    /// A probe write against <paramref name="directory"/> that cannot block the caller
    /// indefinitely: the probe runs on a background task and a probe that does not
    /// answer in <see cref="WriteProbeTimeout"/> is reported as not writable with
    /// <paramref name="timedOut"/> set.
    ///
    /// Tests can substitute the probe through <see cref="WriteProbeForTest"/>.
    /// </summary>
    private static bool IsWritable(string directory, out bool timedOut)
    {
        var probe = WriteProbeForTest ?? ProbeWrite;
        // The probe runs on a pool thread; after a timeout that thread keeps running and may still
        // create and delete the probe file later.
        var task = Task.Run(() => probe(directory));
        try
        {
            var exited = task.Wait(WriteProbeTimeout);
            timedOut = !exited;
            // task.Result rethrows a probe exception as AggregateException, which the catch
            // reports as not writable without a timeout.
            return exited && task.Result;
        }
        catch
        {
            timedOut = false;
            return false;
        }
    }

    /// <summary>Time limit for the write probe.</summary>
    internal static TimeSpan WriteProbeTimeout = TimeSpan.FromSeconds(3);
    /// <summary>Test-overridable probe body (default: `File.WriteAllText` + `File.Delete` in the parent dir).</summary>
    internal static Func<string, bool>? WriteProbeForTest;

    private static bool ProbeWrite(string directory)
    {
        try
        {
            // The file name includes the process id so concurrent instances do not collide on one
            // probe file.
            var probe = Path.Combine(directory, $".tgt-write-probe-{Environment.ProcessId}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the detached in-place installer script into the updates directory and
    /// marks it executable.
    /// </summary>
    internal string WriteInstallerScript()
    {
        Directory.CreateDirectory(UpdatesDirectory);
        var path = Path.Combine(UpdatesDirectory, "install-update.zsh");
        File.WriteAllText(path, InstallerScript);
        // Owner-only rwx (0700); the guard keeps SetUnixFileMode, which is unsupported on Windows,
        // from throwing there.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>Start the installer script with /bin/zsh.</summary>
    internal Process StartDetached(string script, int waitPid, string dmg, string bundle, bool relaunch)
    {
        // The log directory must exist before the script starts because it redirects all output
        // there with exec.
        Directory.CreateDirectory(Path.GetDirectoryName(InstallLogPath)!);
        var psi = new ProcessStartInfo("/bin/zsh")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add(script);
        // Argument order must match $1..$5 in InstallerScript: pid, dmg, target, log, relaunch.
        psi.ArgumentList.Add(waitPid.ToString());
        psi.ArgumentList.Add(dmg);
        psi.ArgumentList.Add(bundle);
        psi.ArgumentList.Add(InstallLogPath);
        psi.ArgumentList.Add(relaunch ? "1" : "0");
        // The returned process is not awaited; the app is expected to exit so the script's pid
        // wait can finish.
        return Process.Start(psi) ?? throw new InvalidOperationException("could not start /bin/zsh");
    }

    /// <summary>
    /// Detached installer: runs after the app exits. Arguments:
    ///   $1 pid  $2 dmg  $3 target .app  $4 log file  $5 relaunch (1|0)
    /// Safety: waits up to 60 s for the pid, mounts read-only at a private temp mount,
    /// verifies the new bundle codesigns, requires it to be signed by the SAME identity
    /// as the running build (refuses to swap across a signing change), refuses to
    /// delete the old app before the copy succeeds (backup + rollback), detaches the
    /// image, and relaunches. Any failure leaves the image open for a manual install.
    /// </summary>
    internal const string InstallerScript = """
        #!/bin/zsh
        # CyvoVik in-place update (written by MacUpdateInstaller).  Args: pid dmg target log relaunch
        set -u
        pid=$1; dmg=$2; target=$3; log=$4; relaunch=${5:-1}
        exec >>"$log" 2>&1
        ts() { date -u +%Y-%m-%dT%H:%M:%SZ; }
        echo "$(ts) [mac-update] start pid=$pid dmg=$dmg target=$target"
        fallback() { echo "$(ts) [mac-update] FALLBACK: $1 — opening the image for a manual install"; [[ -n "${mnt:-}" ]] && hdiutil detach "$mnt" -force -quiet 2>/dev/null; /usr/bin/open "$dmg"; exit 1; }
        for i in {1..300}; do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
        kill -0 "$pid" 2>/dev/null && fallback "the app did not quit within 60 s"
        mnt=$(mktemp -d "${TMPDIR:-/tmp}/tgt-update.XXXXXX") || fallback "mktemp failed"
        hdiutil attach -nobrowse -readonly -noautoopen -mountpoint "$mnt" "$dmg" >/dev/null || { mnt=""; fallback "hdiutil attach failed"; }
        src="$mnt/CyvoVik.app"
        [[ -d "$src" ]] || fallback "CyvoVik.app is not in the image"
        codesign --verify --deep --strict "$src" || fallback "the new app's signature does not verify"
        new_req=$(codesign -d -r- "$src" 2>&1 | grep -m1 '^designated') ; old_req=$(codesign -d -r- "$target" 2>&1 | grep -m1 '^designated')
        [[ -n "$new_req" && "$new_req" == "$old_req" ]] || fallback "the new app is signed differently (new: $new_req / old: $old_req)"
        staging="${target:h}/.CyvoVik-update-$$.app"; backup="${target:h}/.CyvoVik-old-$$.app"
        rm -rf "$staging" "$backup"
        ditto "$src" "$staging" || { rm -rf "$staging"; fallback "copy failed"; }
        hdiutil detach "$mnt" -quiet 2>/dev/null || hdiutil detach "$mnt" -force -quiet 2>/dev/null; mnt=""
        mv "$target" "$backup" || { rm -rf "$staging"; fallback "could not move the old app aside"; }
        if ! mv "$staging" "$target"; then mv "$backup" "$target"; rm -rf "$staging"; fallback "could not put the new app in place"; fi
        rm -rf "$backup"
        echo "$(ts) [mac-update] installed $(/usr/libexec/PlistBuddy -c 'Print :CFBundleShortVersionString' "$target/Contents/Info.plist" 2>/dev/null) at $target"
        if [[ "$relaunch" == "1" ]]; then /usr/bin/open "$target" && echo "$(ts) [mac-update] relaunched"; fi
        exit 0
        """;
}
