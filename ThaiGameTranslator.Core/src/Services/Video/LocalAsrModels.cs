/*
 * Downloads whisper.cpp model files and runs the whisper.cpp executable as a child process to
 * transcribe audio or detect its language. LocalAsrModels maps a model id to a download URL and to
 * a local file under the tool's data directory. It downloads through a .part file and judges a
 * model ready by its size. LocalAsrRunner builds the command line, adds the VAD model only when
 * that file already counts as ready, and returns the path of the JSON file the process writes to
 * temp. LocalAsrProgress turns log lines passed through onLine into percentages, and
 * LocalAsrLanguageProbe scans a separate run's log for the detected language.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>โมเดล whisper ที่ให้ดาวน์โหลด — ชื่อไฟล์อิง upstream ของ whisper.cpp
/// ขนาดเป็นค่าประมาณ ไม่ใช่ค่าแน่ ใช้แสดง progress</summary>
public static class LocalAsrModels
{
    private const string Base = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";
    public const string VadBase = "https://huggingface.co/ggml-org/whisper-vad/resolve/main/";

    /// <summary>
    /// Order matters: ById falls back to the first entry. ApproxBytes feeds both the 90% readiness
    /// check and download progress when the server sends no length.
    /// </summary>
    public static readonly IReadOnlyList<LocalAsrModel> Catalog =
    [
        new("small", "เร็ว (ความแม่นพอใช้)", 488_000_000L, Base + "ggml-small.bin"),
        new("medium", "สมดุล", 1_530_000_000L, Base + "ggml-medium.bin"),
        new("large-v3-turbo", "เร็ว+แม่น (แนะนำ)", 1_620_000_000L, Base + "ggml-large-v3-turbo.bin"),
        new("large-v3", "แม่นที่สุด (ช้าสุด)", 3_100_000_000L, Base + "ggml-large-v3.bin"),
    ];

    /// <summary>โมเดล VAD ตัวเดียว ขนาดเล็กมาก (~885 KB) — ใช้ตรวจจับช่วงที่มีเสียงพูด</summary>
    public static readonly LocalAsrModel VadModel = new("silero-v6.2.0", "ตรวจจับช่วงที่มีเสียงพูด", 885_098L, VadBase + "ggml-silero-v6.2.0.bin");

    /// <summary>
    /// An unrecognised or null id quietly returns Catalog[0] ("small") instead of throwing.
    /// </summary>
    public static LocalAsrModel ById(string id) =>
        Catalog.FirstOrDefault(m => m.Id == id) ?? Catalog[0];

    /// <summary>โฟลเดอร์เก็บโมเดล — อยู่ใต้ data dir ของเครื่องมือ</summary>
    public static string ModelsDir => Path.Combine(LocalAsrTool.DataDir, "models");

    /// <summary>
    /// The local file name is built from Id, not taken from the URL, so DownloadAsync and IsReady
    /// both depend on this one naming rule.
    /// </summary>
    public static string PathFor(LocalAsrModel model) =>
        Path.Combine(ModelsDir, "ggml-" + model.Id + ".bin");

    /// <summary>มีไฟล์ขนาดใหญ่พอแล้วไหม (ไฟล์ที่โหลดไม่ครบถือว่ายังไม่พร้อม)</summary>
    public static bool IsReady(LocalAsrModel model)
    {
        var p = PathFor(model);
        // Example: medium has ApproxBytes 1,530,000,000, so a file of at least 1,377,000,000 bytes
        // counts as ready.
        return File.Exists(p) && new FileInfo(p).Length >= (long)(model.ApproxBytes * 0.9);
    }

    /// <summary>ดาวน์โหลดลงไฟล์ .part ก่อน เสร็จแล้วจึงย้ายเป็นไฟล์จริง</summary>
    public static async Task DownloadAsync(LocalAsrModel model, HttpClient http,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(ModelsDir);
        var final = PathFor(model);
        var part = final + ".part";

        // ResponseHeadersRead lets the body stream through the buffer below instead of being held
        // whole in memory, which matters for files of several gigabytes.
        using var res = await http.GetAsync(model.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        // With the ApproxBytes fallback, done can pass total, which is why the reported fraction
        // is capped at 1 below.
        var total = res.Content.Headers.ContentLength ?? model.ApproxBytes;

        await using (var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var dst = File.Create(part))
        {
            var buffer = new byte[1024 * 1024];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                // Example: 810,000,000 of 1,620,000,000 bytes reports 0.5. The total > 0 check
                // avoids dividing by zero when Content-Length is 0.
                if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
            }
        }

        // File.Move without overwrite throws if the target exists, so any old file is removed
        // first. If the download fails or is cancelled, the final file is left untouched and the
        // .part is truncated on the next attempt.
        if (File.Exists(final)) File.Delete(final);
        File.Move(part, final);
    }
}

/// <summary>สั่ง whisper.cpp ถอดเสียงจากไฟล์ wav ในเครื่อง</summary>
public static class LocalAsrRunner
{
    /// <summary><paramref name="language"/> ว่าง = ให้ whisper ตรวจภาษาเอง (auto)</summary>
    public static string[] Args(string modelPath, string wavPath, string outBase, string? language,
        string? vadModelPath = null, int? threads = null)
    {
        // Default thread count is the core count clamped to 1..8: 16 cores gives 8, and 4 cores
        // gives 4.
        var t = threads ?? Math.Clamp(Environment.ProcessorCount, 1, 8);
        var list = new List<string>
        {
            "-m", modelPath,
            "-f", wavPath,
            "-ojf",                 // JSON เต็ม — มีเวลาระดับ token
            "-of", outBase,
            "-fa",
            "-np",
            "-pp",
            "-t", t.ToString(),
        };
        // ใส่ VAD เฉพาะเมื่อมีโมเดล VAD พร้อมแล้ว
        if (!string.IsNullOrWhiteSpace(vadModelPath))
        {
            // RunAsync passes a VAD path only when the VAD model file passes IsReady, so a partial
            // VAD download never reaches whisper.
            list.Add("--vad");
            list.Add("-vm"); list.Add(vadModelPath);
        }
        list.Add("-l");
        // A null, empty or whitespace language becomes "auto".
        list.Add(string.IsNullOrWhiteSpace(language) ? "auto" : language);
        return [.. list];
    }

    /// <summary>รัน whisper — คืน path ของไฟล์ JSON ผลลัพธ์ที่เขียนลง temp</summary>
    public static async Task<string> RunAsync(
        LocalAsrPaths tool, string modelPath, string wavPath, string? language,
        Action<string>? onLine = null, CancellationToken ct = default)
    {
        // A Guid keeps concurrent runs from sharing an output name. The process appends .json to
        // this base, which the check below relies on.
        var outBase = Path.Combine(Path.GetTempPath(), $"tgt-asr-{Guid.NewGuid():N}");
        var psi = new ProcessStartInfo(tool.Exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
        };

        var vad = LocalAsrModels.IsReady(LocalAsrModels.VadModel) ? LocalAsrModels.PathFor(LocalAsrModels.VadModel) : null;
        foreach (var a in Args(modelPath, wavPath, outBase, language, vad))
            psi.ArgumentList.Add(a);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("เรียก whisper ไม่ได้");
        var tail = new System.Text.StringBuilder();
        // stderr is echoed to onLine and kept as a rolling tail of about the last 4000 characters.
        // Trimming from the front keeps the newest lines for the failure message.
        proc.ErrorDataReceived += (_, e) => { if (e.Data == null) return; onLine?.Invoke(e.Data); tail.AppendLine(e.Data); if (tail.Length > 4000) tail.Remove(0, tail.Length - 4000); };
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) onLine?.Invoke(e.Data); };
        // Both pipes are drained asynchronously, and only after the handlers are attached, so the
        // child cannot stall on a full pipe.
        proc.BeginErrorReadLine();
        proc.BeginOutputReadLine();
        // Cancellation kills the process tree instead of abandoning the wait, so the method
        // returns only after the process has exited. Kill errors such as a race with a normal exit
        // are swallowed, and the token is rethrown afterwards as OperationCanceledException.
        using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } }))
            await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        var json = outBase + ".json";
        // Either a non-zero exit or a missing JSON file raises an error carrying the exit code and
        // the stderr tail. The returned temp file is not deleted here.
        if (proc.ExitCode != 0 || !File.Exists(json))
            throw new InvalidOperationException($"ถอดเสียงในเครื่องไม่สำเร็จ (exit {proc.ExitCode})\n{tail}");
        return json;
    }
}

/// <summary>แยก "progress = NN%" ออกจากบรรทัด log ของ whisper</summary>
public static class LocalAsrProgress
{
    /// <summary>
    /// Example: "progress =  45%" gives 45, and a three-digit value such as 250 is clamped to 100
    /// by Parse.
    /// </summary>
    private static readonly Regex Pct = new(@"progress\s*=\s*(\d{1,3})\s*%", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>null ถ้าไม่ใช่บรรทัด progress</summary>
    public static int? Parse(string line)
    {
        if (string.IsNullOrEmpty(line)) return null;
        var m = Pct.Match(line);
        return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? Math.Clamp(v, 0, 100) : null;
    }
}

/// <summary>ตรวจภาษาของเสียงด้วย whisper.cpp (-dl) แล้วอ่านผลจาก log</summary>
public static class LocalAsrLanguageProbe
{
    /// <summary>
    /// Captures a 2–3 letter code and a decimal probability from a log line of the form
    /// "auto-detected language: xx (p = 0.97)".
    /// </summary>
    private static readonly Regex Detected = new(
        @"auto-detected language:\s*([a-z]{2,3})\s*\(p\s*=\s*([\d.]+)\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>คืน (ภาษา, ความน่าจะเป็น) — ภาษาเป็น null ถ้าตรวจไม่ได้</summary>
    public static async Task<(string? language, double probability)> DetectAsync(
        LocalAsrPaths tool, string modelPath, string wavPath,
        Action<string>? onLine = null, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(tool.Exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
        };
        // -dl = --detect-language
        foreach (var a in new[] { "-m", modelPath, "-f", wavPath, "-dl", "-np", "-t", Math.Clamp(Environment.ProcessorCount, 1, 8).ToString() })
            psi.ArgumentList.Add(a);

        string? lang = null;
        double prob = 0;
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("เรียก whisper ไม่ได้");
        // Both streams are scanned the same way and every match overwrites the result, so the last
        // matching line wins. A probability that fails to parse leaves prob at 0.
        proc.ErrorDataReceived += (_, e) => { if (e.Data == null) return; onLine?.Invoke(e.Data); var m = Detected.Match(e.Data); if (!m.Success) return; lang = m.Groups[1].Value.ToLowerInvariant(); double.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out prob); };
        proc.OutputDataReceived += (_, e) => { if (e.Data == null) return; onLine?.Invoke(e.Data); var m = Detected.Match(e.Data); if (!m.Success) return; lang = m.Groups[1].Value.ToLowerInvariant(); double.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out prob); };
        proc.BeginErrorReadLine();
        proc.BeginOutputReadLine();
        using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { } }))
            await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        // The exit code is not examined: a run that printed no matching line returns (null, 0).
        return (lang, prob);
    }
}
