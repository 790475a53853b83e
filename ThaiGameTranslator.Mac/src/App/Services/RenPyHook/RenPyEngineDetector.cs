namespace ThaiGameTranslator.App.Services.RenPyHook;

using System;
using System.IO;

/// <summary>
/// สแกน folder ของเกมเพื่อตรวจว่าเป็น Ren'Py game หรือไม่.
///
/// ใช้ heuristic นับ marker:
///   game/ — folder ของเกม
///   lib/windows-* (หรือ py3-windows-*, py2-windows-*) — Ren'Py bundled Python runtime
///   renpy/ — folder ของ engine
///   game/*.rpa (Ren'Py Archive) — compiled assets
///   game/*.rpyc — compiled scripts
///
/// Detection level (ตามจำนวน marker ที่พบ):
///   High    = ตั้งแต่ 3 ขึ้นไป
///   Medium  = 2
///   Low     = 1
///   None    = ไม่ใช่ Ren'Py
/// IsRenPy = true เมื่อพบ marker ตั้งแต่ 2 ขึ้นไป
///
/// ปลอดภัย: catch ทุก exception → return None
/// </summary>
public static class RenPyEngineDetector
{
    public enum Confidence
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
    }

    /// <summary>
    /// ลอง detect จาก exe path หรือ folder path. ไฟล์ขึ้นไป 3 ระดับเพื่อ find
    /// Ren'Py markers (เคสเกมที่ exe อยู่ลึกเล็กน้อย เช่น &lt;root&gt;\bin\&lt;game&gt;.exe).
    /// </summary>
    public static Result Detect(string exePath)
    {
        try
        {
            if (string.IsNullOrEmpty(exePath)) return Negative("exe_path_empty");

            var startDir = File.Exists(exePath)
                ? Path.GetDirectoryName(exePath)
                : (Directory.Exists(exePath) ? exePath : null);
            if (string.IsNullOrEmpty(startDir)) return Negative("dir_not_found");

            // walk up to 3 levels: typical layouts
            //   <root>\<game>.exe         (level 0)
            //   <root>\bin\<game>.exe     (level 1)
            //   <root>\game\<...>\<game>.exe   (level 2, rare)
            string? dir = startDir;
            for (int level = 0; level < 3 && dir != null; level++)
            {
                // The first directory with even one marker wins, so a Low result nearer the exe
                // stops the walk before a stronger match higher up is seen.
                var result = Probe(dir);
                if (result != null) return result;
                // GetDirectoryName returns null at the drive root, which ends the loop early
                // instead of probing the same root again.
                dir = Path.GetDirectoryName(dir);
            }
            return Negative("no_renpy_markers_within_3_levels");
        }
        catch (Exception ex)
        {
            // Any unexpected IO or path error becomes a negative result with the exception type as
            // its reason, so Detect never throws.
            return Negative("exception:" + ex.GetType().Name);
        }
    }

    private static Result? Probe(string root)
    {
        var gameFolder = Path.Combine(root, "game");
        bool hasGameDir = SafeDirExists(gameFolder);
        bool hasLibDir  = SafeDirExists(Path.Combine(root, "lib"));
        bool hasRenpyDir = SafeDirExists(Path.Combine(root, "renpy"));

        // Ren'Py bundled Python presence (strong signal)
        bool hasLibPython = false;
        try
        {
            if (hasLibDir)
            {
                // Only direct subfolders of lib are checked. A lib folder alone adds nothing to
                // the score; it counts only when a windows- style runtime folder sits inside it.
                var libSub = Directory.EnumerateDirectories(Path.Combine(root, "lib"));
                foreach (var sub in libSub)
                {
                    var name = Path.GetFileName(sub) ?? "";
                    if (name.StartsWith("windows-", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("py3-windows-", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("py2-windows-", StringComparison.OrdinalIgnoreCase))
                    {
                        hasLibPython = true; break;
                    }
                }
            }
        }
        catch { /* ignore */ }

        // *.rpa / *.rpyc présence in game/
        bool hasRpa = false, hasRpyc = false;
        if (hasGameDir)
        {
            // Only the top level of game/ is searched, so archives or compiled scripts kept in
            // subfolders are not counted.
            hasRpa  = SafeAnyFile(gameFolder, "*.rpa");
            hasRpyc = SafeAnyFile(gameFolder, "*.rpyc");
        }

        int score = 0;
        if (hasGameDir) score++;
        if (hasLibPython) score++;
        if (hasRenpyDir) score++;
        if (hasRpa) score++;
        if (hasRpyc) score++;

        // Null rather than Negative lets Detect keep walking up to the parent directory.
        if (score == 0) return null;

        // Five markers are possible, so 3, 4 and 5 all map to High. For example, game/, renpy/ and
        // *.rpyc present gives a score of 3 and High.
        var confidence = score >= 3 ? Confidence.High
                       : score == 2 ? Confidence.Medium
                       : Confidence.Low;

        var reason = $"markers=gameDir:{hasGameDir} lib:{hasLibPython} renpyDir:{hasRenpyDir} " +
                     $"rpa:{hasRpa} rpyc:{hasRpyc}";

        return new Result(
            IsRenPy: score >= 2,
            Confidence: confidence,
            GameFolder: hasGameDir ? gameFolder : null,
            RootFolder: root,
            Reason: reason);
    }

    private static bool SafeDirExists(string path)
    {
        try { return Directory.Exists(path); }
        catch { return false; }
    }

    private static bool SafeAnyFile(string dir, string pattern)
    {
        try
        {
            // Returns on the first match, so a large folder is not fully enumerated.
            foreach (var _ in Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly))
                return true;
        }
        catch { /* ignore */ }
        return false;
    }

    private static Result Negative(string reason) =>
        new(IsRenPy: false, Confidence: Confidence.None, GameFolder: null, RootFolder: null, Reason: reason);

    /// <summary>
    /// Result ของ detection run.
    /// </summary>
    public sealed record Result(
        bool IsRenPy,
        Confidence Confidence,
        string? GameFolder,
        string? RootFolder,
        string Reason);
}
