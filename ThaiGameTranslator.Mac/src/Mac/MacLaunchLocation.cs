/*
 * Classifies where the running bundle was launched from and shows a move-to-Applications notice
 * once per kind, recording the kinds already shown in a marker file under the host's data
 * directory. ShowNoticeIfNeededAsync runs Detect, then ShouldShow, logs the result, waits for
 * other owned windows to close, shows the dialog and only then calls MarkShown. If anything fails
 * before MarkShown, the notice shows again on a later launch. Exceptions are caught or logged, so
 * the caller never sees one.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Views.Account;

namespace ThaiGameTranslator.Mac;

/// <summary>
/// Detects a launch from outside /Applications — App Translocation (the .app run from a random read-only
/// path) or a read-only .dmg volume — where in-app updates can't install and granted permissions may not
/// stick, so a one-time notice asks the user to move the app.
/// </summary>
internal static class MacLaunchLocation
{
    /// <summary>
    /// These kind strings are also the lines written to the marker file, so renaming one makes a
    /// notice the user already dismissed appear again.
    /// </summary>
    public const string Translocated = "translocated";
    public const string DiskImage = "disk-image";
    internal const string NoticeTitle = "ย้าย CyvoVik ไปไว้ในโฟลเดอร์ Applications";

    /// <summary>
    /// POSIX access with mode 2 (W_OK) asks whether this process may write to the path; a return of
    /// 0 means yes.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int access(string path, int mode);

    /// <summary>
    /// Translocation is checked before the volume prefix. For example, "/Applications/X.app"
    /// returns null, and "/Volumes/X/X.app" returns DiskImage when "/Volumes/X" is read-only. Any
    /// path not ending in .app returns null.
    /// </summary>
    public static string? Detect(string bundlePath, Func<string, bool>? isWritable = null)
    {
        if (string.IsNullOrWhiteSpace(bundlePath) || !bundlePath.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            return null;
        if (bundlePath.Contains("/AppTranslocation/", StringComparison.Ordinal))
            return Translocated;
        if (bundlePath.StartsWith("/Volumes/", StringComparison.Ordinal))
        {
            // Writable parent (e.g. a dev .dmg mount) is a sanctioned workflow — no nag.
            var parent = Path.GetDirectoryName(bundlePath) ?? bundlePath;
            return (isWritable ?? IsWritable)(parent) ? null : DiskImage;
        }
        return null;
    }

    /// <summary>
    /// Any kind other than DiskImage gets the translocation wording.
    /// </summary>
    public static string NoticeText(string kind) =>
        (kind == DiskImage
            ? "ตอนนี้ CyvoVik เปิดจากไฟล์ .dmg โดยตรง"
            : "ตอนนี้ CyvoVik เปิดจากสำเนาชั่วคราวที่ macOS สร้างให้ เพราะแอปยังไม่ได้อยู่ในโฟลเดอร์ Applications")
        + " — สิทธิ์ที่อนุญาตไว้อาจไม่ติด และอัปเดตในแอปจะติดตั้งทับให้ไม่ได้\n"
        + "ปิดแอป แล้วลาก CyvoVik ไปวางในโฟลเดอร์ Applications จากนั้นเปิดจาก Applications\n"
        + "(ถ้าอยู่ใน Applications แล้วยังเห็นข้อความนี้ ให้ทำตามขั้นที่ 2 ใน “อ่านก่อน — วิธีติดตั้ง”)";

    /// <summary>
    /// The marker holds one kind per line, so each kind is tracked separately. If the read fails,
    /// this returns false and the notice is suppressed rather than repeated.
    /// </summary>
    public static bool ShouldShow(string markerFile, string kind)
    {
        try
        {
            return !File.Exists(markerFile) || !File.ReadAllLines(markerFile).Contains(kind, StringComparer.Ordinal);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Write failures are ignored, which leaves the notice due to show again next time.
    /// </summary>
    public static void MarkShown(string markerFile, string kind)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(markerFile)!);
            File.AppendAllLines(markerFile, [kind]);
        }
        catch (Exception) { }
    }

    public static string MarkerFile(MacAppHost host) =>
        Path.Combine(host.DataDirectory, "notices", "move-to-applications");

    public static async Task ShowNoticeIfNeededAsync(MacAppHost host, Window owner)
    {
        try
        {
            var bundle = MacPermissions.BundlePath;
            var kind = Detect(bundle);
            if (kind == null) return;
            var marker = MarkerFile(host);
            var shouldShow = ShouldShow(marker, kind);
            host.Logger.Info($"[mac-account] launch location kind={kind} bundle={MacLogPrivacy.Scrub(bundle)} " +
                             $"notice={(shouldShow ? "show" : "already shown")}");
            if (!shouldShow) return;
            // After the delay, this polls every 500 ms while any owned window is visible, for up
            // to 600000 ms (1200 polls). Once that limit is reached, the notice shows anyway.
            await Task.Delay(1200);
            var waited = 0;
            while (waited < 600000 && owner.OwnedWindows.Any(w => w.IsVisible))
            {
                await Task.Delay(500);
                waited += 500;
            }
            // If the main window is hidden, the dialog opens with no owner.
            await MacModalDialog.InfoAsync(owner.IsVisible ? owner : null, NoticeTitle, NoticeText(kind), "รับทราบ");
            MarkShown(marker, kind);
        }
        catch (Exception e) { host.Logger.Info("[mac-account] launch location notice failed: " + e.Message); }
    }

    private static bool IsWritable(string folder)
    {
        // If the native call itself throws, the folder counts as writable, so no notice appears.
        try { return access(folder, 2) == 0; }
        catch (Exception) { return true; }
    }
}
