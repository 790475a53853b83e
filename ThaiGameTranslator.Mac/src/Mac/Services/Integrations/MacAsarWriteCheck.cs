/*
 * Checks, before the patcher writes anything, whether files can be created beside app.asar and
 * whether app.asar itself can be opened for writing, and returns a user-facing title and body plus
 * a diagnostic detail. Check runs the cheapest tests first: existence, then the volume's read-only
 * flag, then a throwaway create, then a shared read-write open of app.asar, and only when asked, a
 * running-process lookup and an exclusive open. Each failed step goes through Classify, which maps
 * errno values and exception types to an AsarWriteProblem. Result then turns that problem into the
 * matching message text.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ThaiGameTranslator.Mac.Services.Integrations;

public sealed record AsarWriteCheckResult(AsarWriteProblem Problem, string Title, string Body, string Detail)
{
    /// <summary>
    /// Only AsarWriteProblem.None counts as success; every other problem carries message text for
    /// the user.
    /// </summary>
    public bool Ok => Problem == AsarWriteProblem.None;
}

/// <summary>
/// Pre-flight for writing the patcher's files next to app.asar. A real create+write is probed first,
/// and the result says exactly why a write can't happen.
/// </summary>
public static class MacAsarWriteCheck
{
    /// <summary>
    /// These are Darwin errno numbers, compared against what ErrnoOf pulls out of an exception.
    /// </summary>
    private const int Eperm = 1, Eacces = 13, Erofs = 30, Ewouldblock = 35;

    /// <summary>Actionable first step when macOS App Management blocks writes inside an app bundle.</summary>
    public const string AppManagementHint =
        "macOS อาจไม่อนุญาตให้เขียนไฟล์ในแอปเกม: เปิด System Settings ▸ Privacy & Security ▸ App Management แล้วอนุญาต CyvoVik";

    public const string InUseTitle = "กรุณาปิดเกมก่อนติดตั้งแพตช์";
    public const string InUseBody = "ไฟล์ app.asar ถูกใช้งานโดยกระบวนการอื่นอยู่";
    public const string BlockedTitle = "ติดตั้งแพตช์ในตำแหน่งนี้ไม่ได้";

    public static AsarWriteCheckResult Check(string? asarPath, string? gameFolder, bool checkInUse)
    {
        if (string.IsNullOrWhiteSpace(asarPath) || !File.Exists(asarPath))
            return new AsarWriteCheckResult(AsarWriteProblem.NotFound, "ไม่พบไฟล์ app.asar", gameFolder ?? asarPath!, "file_not_found");
        var dir = Path.GetDirectoryName(asarPath)!;
        if (IsReadOnlyVolume(dir)) return Result(AsarWriteProblem.ReadOnlyVolume, "statvfs ST_RDONLY");
        // The name is cut to 28 characters: 17 for the prefix plus 11 hex digits of the GUID,
        // which keeps collisions with existing files unlikely.
        var probe = Path.Combine(dir, $".tgt-write-probe-{Guid.NewGuid():N}"[..28]);
        try
        {
            // A real create+write. Create-new never touches unrelated user files.
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
        }
        catch (Exception ex) { return Classify(ex, asarPath, "create_temp"); }
        finally { try { if (File.Exists(probe)) File.Delete(probe); } catch { } }
        // FileShare.ReadWrite tests write permission on app.asar without conflicting with anyone
        // else who has it open.
        try { using (new FileStream(asarPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) { } }
        catch (Exception ex) { return Classify(ex, asarPath, "open_asar_rw"); }
        if (checkInUse)
        {
            int? running = null;
            // A failing process lookup is ignored, so the check falls through to the exclusive
            // open.
            try { running = ProcessUnder(gameFolder ?? dir); } catch { }
            if (running is int p) return Result(AsarWriteProblem.InUse, $"running pid={p}");
            try { using (new FileStream(asarPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch (Exception ex)
            {
                var r = Classify(ex, asarPath, "exclusive_open");
                // An exclusive-open failure that Classify cannot attribute to a known cause is
                // still reported as InUse, because the shared open just above succeeded.
                return r.Problem == AsarWriteProblem.Other ? Result(AsarWriteProblem.InUse, r.Detail) : r;
            }
        }
        return new AsarWriteCheckResult(AsarWriteProblem.None, "", "", "writable");
    }

    internal static int? ErrnoOf(Exception ex)
    {
        for (Exception? x = ex; x is not null; x = x.InnerException)
        {
            // Walks the inner-exception chain and returns the first IOException whose HResult lies
            // in 1..199, treating that value as an errno.
            if (x is IOException && x.HResult is > 0 and < 200 and var err) return err;
        }
        return null;
    }

    /// <summary>
    /// Splits on both separator kinds. For example,
    /// "/Applications/Game.app/Contents/Resources/app.asar" matches because of the "Game.app"
    /// segment.
    /// </summary>
    internal static bool InsideAppBundle(string path) =>
        path.Replace('\\', '/').Split('/').Any(part => part.EndsWith(".app", StringComparison.OrdinalIgnoreCase));

    /// <summary>A denial (EPERM or a framework access error) inside an .app bundle means App Management;
    /// EACCES or a denial outside a bundle means plain file permissions. Everything else stays a generic
    /// failure with its detail.</summary>
    internal static AsarWriteCheckResult Classify(Exception ex, string asarPath, string step)
    {
        var errno = ErrnoOf(ex);
        var detail = $"step={step} {ex.GetType().Name} errno={errno?.ToString() ?? "-"}: {ex.Message}";
        // Read-only and lock errors are checked before denial, so they are never reported as
        // permission problems.
        if (errno == Erofs) return Result(AsarWriteProblem.ReadOnlyVolume, detail);
        if (errno == Ewouldblock) return Result(AsarWriteProblem.InUse, detail);
        bool denied = ex is UnauthorizedAccessException || errno is Eperm or Eacces;
        if (denied)
        {
            // With errno 13, the result is NoPermission even inside a bundle. An
            // UnauthorizedAccessException with no errno inside a .app becomes AppManagement.
            return InsideAppBundle(asarPath) && errno != Eacces
                ? Result(AsarWriteProblem.AppManagement, detail)
                : Result(AsarWriteProblem.NoPermission, detail);
        }
        return new AsarWriteCheckResult(AsarWriteProblem.Other, BlockedTitle, "เขียนไฟล์ในโฟลเดอร์เกมไม่สำเร็จ: " + ex.Message, detail);
    }

    private static AsarWriteCheckResult Result(AsarWriteProblem problem, string detail)
    {
        return problem switch
        {
            AsarWriteProblem.ReadOnlyVolume => new AsarWriteCheckResult(problem, BlockedTitle,
                "โฟลเดอร์เกมอยู่บนไดรฟ์ที่อ่านได้อย่างเดียว (เช่น ไฟล์ .dmg ที่เปิดค้างไว้) — ย้ายเกมไปไว้ในเครื่อง เช่น โฟลเดอร์ Applications แล้วเลือกเกมใหม่อีกครั้ง", detail),
            AsarWriteProblem.AppManagement => new AsarWriteCheckResult(problem, BlockedTitle,
                AppManagementHint + " จากนั้นลองใหม่อีกครั้ง", detail),
            AsarWriteProblem.NoPermission => new AsarWriteCheckResult(problem, BlockedTitle,
                "CyvoVik ไม่มีสิทธิ์เขียนไฟล์ในโฟลเดอร์เกมนี้ — ตรวจสิทธิ์ของโฟลเดอร์ (Get Info ▸ Sharing & Permissions) หรือย้ายเกมไปไว้ในโฟลเดอร์ของคุณ แล้วลองใหม่อีกครั้ง", detail),
            AsarWriteProblem.InUse => new AsarWriteCheckResult(problem, InUseTitle, InUseBody, detail),
            _ => new AsarWriteCheckResult(problem, BlockedTitle, detail, detail),
        };
    }

    /// <summary>
    /// Any failure, whether statvfs returning nonzero or an exception, answers false. The write
    /// probe then makes the final decision.
    /// </summary>
    internal static bool IsReadOnlyVolume(string path)
    {
        try
        {
            byte[] buf = new byte[128];
            if (statvfs(path, buf) != 0) return false;
            ulong flags = BitConverter.ToUInt64(buf, 48); // Darwin struct statvfs: f_flag at offset 48 (ST_RDONLY = 1)
            return (flags & 1UL) != 0;
        }
        catch { return false; }
    }

    [DllImport("/usr/lib/libSystem.dylib", SetLastError = true)]
    private static extern int statvfs([MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] buf);

    /// <summary>
    /// The process lookup is a settable delegate, so Check's in-use step can be redirected. It
    /// returns a pid, or null when nothing is running under the folder.
    /// </summary>
    internal static Func<string, int?> ProcessUnder { get; set; } = MacProcesses.FindUnder;
}
