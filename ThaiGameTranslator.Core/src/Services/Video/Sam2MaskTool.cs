using System.Diagnostics;
using System.Globalization;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>The SAM 2.1 helper found on this machine: its Python and the bundled matte script.</summary>
public sealed record Sam2Paths(string Python, string Script);

/// <summary>
/// The SAM 2.1 foreground matte: the bundled tools/sam2/sam2_matte.py, run by a Python that has its
/// requirements, tracks people, animals and objects through a clip and writes a grayscale mask
/// video beside it. Small per-frame pictures of the mask feed the live preview.
/// </summary>
public static class Sam2MaskTool
{
    public const string MissingMessage =
        "ยังไม่ได้ติดตั้งตัวช่วย SAM 2.1 — สร้าง Python venv แล้วติดตั้งตาม tools/sam2/requirements.txt ในแอป " +
        "จากนั้นตั้ง TGT_SAM2_PYTHON ให้ชี้ไปที่ python ของ venv นั้น (หรือวาง venv ไว้ที่ " +
        "โฟลเดอร์ข้อมูลวีดีโอของแอป/sam2-venv) แล้วกด Render อีกครั้ง";

    /// <summary>The matte script beside the app, or null when the app was built without it.</summary>
    public static string? ScriptPath()
    {
        var script = Path.Combine(AppContext.BaseDirectory, "tools", "sam2", "sam2_matte.py");
        return File.Exists(script) ? script : null;
    }

    /// <summary>TGT_SAM2_PYTHON, else the venv in the video data folder; null when either piece is missing.</summary>
    public static Sam2Paths? Locate()
    {
        var python = Environment.GetEnvironmentVariable("TGT_SAM2_PYTHON");
        if (string.IsNullOrWhiteSpace(python))
            python = Path.Combine(LocalAsrTool.DataDir, "sam2-venv", "bin", "python3");
        return File.Exists(python) && ScriptPath() is { } script ? new Sam2Paths(python, script) : null;
    }

    /// <summary>The clip's mask video, kept beside the clip.</summary>
    public static string MaskPathFor(string videoPath) => videoPath + ".tgt-mask.mkv";

    /// <summary>A finished mask: the file is there, not empty, and no render is still writing it.</summary>
    public static bool IsReady(string maskPath)
        => File.Exists(maskPath) && new FileInfo(maskPath).Length > 0 && !File.Exists(PartPath(maskPath));

    /// <summary>
    /// Runs the script over the whole clip. It prints "PROGRESS &lt;0..1&gt; &lt;message&gt;" lines; the mask is
    /// written to a part file and moved into place only when the script succeeds.
    /// </summary>
    public static async Task RunAsync(Sam2Paths tools, string videoPath, string maskPath,
        IProgress<(double Fraction, string Message)>? progress, CancellationToken ct)
    {
        var part = PartPath(maskPath);
        var psi = new ProcessStartInfo(tools.Python)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in new[] { tools.Script, "--video", videoPath, "--out", part }) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("เรียก Python ของ SAM 2.1 ไม่ได้");
        var errors = new System.Text.StringBuilder();
        proc.OutputDataReceived += (_, e) =>
        {
            var parts = e.Data?.Split(' ', 3);
            if (parts is { Length: >= 2 } && parts[0] == "PROGRESS"
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                progress?.Report((Math.Clamp(f, 0, 1), parts.Length > 2 ? parts[2] : string.Empty));
        };
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch (InvalidOperationException) { } }))
            await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        if (ct.IsCancellationRequested || proc.ExitCode != 0 || !File.Exists(part))
        {
            try { File.Delete(part); } catch (IOException) { }
            ct.ThrowIfCancellationRequested();
            throw new InvalidOperationException($"SAM 2.1 ทำงานไม่สำเร็จ (exit {proc.ExitCode})\n{errors}");
        }
        File.Move(part, maskPath, overwrite: true);
        progress?.Report((1, "เสร็จแล้ว"));
    }

    /// <summary>Folder of the small per-frame mask pictures.</summary>
    public static string ProxyDirFor(string maskPath) => maskPath + ".proxy";

    /// <summary>ffmpeg args writing one softened PNG per mask frame, <paramref name="width"/> pixels wide.</summary>
    public static string[] ProxyArgs(string maskPath, string dir, double feather, int width) =>
    [
        "-v", "error", "-y", "-i", maskPath,
        "-vf", string.Create(CultureInfo.InvariantCulture, $"scale={width}:-2,format=gray,gblur=sigma={Math.Max(0.01, feather):0.##}"),
        Path.Combine(dir, "%05d.png"),
    ];

    private static string PartPath(string maskPath) => maskPath + ".part.mkv";
}
