using System.Globalization;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>โมเดล whisper หนึ่งตัวในรายการดาวน์โหลด (ขนาดเป็นค่าประมาณ)</summary>
public sealed record LocalAsrModel(string Id, string Label, long ApproxBytes, string Url)
{
    /// <summary>ขนาดโดยประมาณสำหรับแสดงผล เช่น "≈1.6 GB"</summary>
    public string ApproxSizeThai => ApproxBytes >= 1_000_000_000L
        ? "≈" + (ApproxBytes / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + " GB"
        : "≈" + Math.Max(1, ApproxBytes / 1_000_000L).ToString(CultureInfo.InvariantCulture) + " MB";
}

/// <summary>ตัวถอดเสียง whisper.cpp (whisper-cli) ที่พบในเครื่อง</summary>
public sealed record LocalAsrPaths(string Exe);

/// <summary>ที่อยู่ข้อมูลของเครื่องมือวิดีโอ และการหา whisper-cli ในเครื่อง</summary>
public static class LocalAsrTool
{
    public const string MissingMessage =
        "ไม่พบตัวถอดเสียงในเครื่อง (whisper-cli) — ติดตั้งด้วย brew install whisper.cpp แล้วลองใหม่";

    private static readonly string[] ExeNames = ["whisper-cli", "whisper-cpp"];

    /// <summary>โฟลเดอร์ข้อมูลของโหมดวิดีโอ (โมเดล พรีเซ็ต เสียงพากย์)</summary>
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ThaiGameTranslator", "video");

    /// <summary>หา whisper-cli จาก PATH และที่ติดตั้งของ Homebrew — null ถ้าไม่พบ</summary>
    public static LocalAsrPaths? Locate()
    {
        // PATH entries are searched first and the two Homebrew folders last, so they are still
        // found when PATH does not list them.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat(["/opt/homebrew/bin", "/usr/local/bin"]);
        // Folder order outranks name order, so whisper-cpp in an earlier folder wins over
        // whisper-cli in a later one.
        foreach (var dir in dirs)
            foreach (var name in ExeNames)
            {
                var path = Path.Combine(dir, name);
                if (File.Exists(path)) return new LocalAsrPaths(path);
            }
        return null;
    }
}
