using System.Security.Cryptography;
using System.Text;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Shared rules and wording for whole-game patch jobs on the server: which statuses need the
/// game folder again, which are finished, how a job reads on the Game Tools card, and where a
/// game's local scan/download artifacts live.
/// </summary>
public static class MacPatchJobs
{
    /// <summary>Per-game artifact folder under the app data: the game folder's name plus a short
    /// hash of its full path, so two copies of one game never share scans.</summary>
    public static string ArtifactsRoot(MacAppHost host, string gameRoot)
    {
        var full = Path.GetFullPath(gameRoot).TrimEnd('/');
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..10].ToLowerInvariant();
        var name = new string(Path.GetFileName(full).Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        var root = Path.Combine(host.DataDirectory, "game-patch", $"{name}-{hash}");
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>The server still waits for this app to upload the game's text.</summary>
    public static bool NeedsRecovery(string status) => status is "waiting_for_upload" or "uploading";

    public static bool IsUploadPhase(string status) => status is "pending" or "waiting_for_upload" or "uploading";

    public static bool IsReadyToInstall(string status) => status == "ready_to_install";

    public static bool IsTerminal(string status) => status is "installed" or "cancelled" or "failed" or "expired";

    /// <summary>Status of a job owned by the tracker (another run or process) for the flow's header.</summary>
    public static PatchFlowStatus TrackedStatus(MacPatchJobProgress job) => new(
        job.HeaderPillLine1,
        string.IsNullOrWhiteSpace(job.Message) ? job.HeaderPillLine2 : job.Message,
        IsError: job.Status == "failed",
        IsBusy: job.IsActive && !IsReadyToInstall(job.Status),
        Progress: job.OverallProgressPercent / 100.0,
        FromTracker: true,
        PillLine1: job.HeaderPillLine1,
        PillLine2: job.ShellLine2);

    /// <summary>Title and body of the active-job card.</summary>
    public static (string Title, string Body) Describe(GamePatchActiveJobSummary job)
    {
        if (NeedsRecovery(job.Status))
            return ("งานนี้ยังไม่ได้ส่งข้อความแปลขึ้นระบบ", "กรุณาเลือกโฟลเดอร์เกมเดิมเพื่อสแกนและส่งต่อ");
        return job.Status switch
        {
            "queued" or "pending" => ("งานแปลไฟล์เกมรอคิว", "ระบบจะเริ่มแปลให้อัตโนมัติเมื่อถึงคิว"),
            "translating" => ("กำลังแปลไฟล์เกม", $"{job.OverallProgressPercent}% • {MacPatchJobProgress.FormatEtaThai(job.EtaSeconds)}"),
            "generating_patch" => ("กำลังสร้างแพตช์", "แปลครบแล้ว — กำลังรวมเป็นแพตช์"),
            "ready_to_install" => ("แพตช์พร้อมติดตั้ง", "กด ติดตั้งแพตช์ เพื่อติดตั้งลงเกม (ไฟล์เดิมจะถูกสำรองไว้)"),
            "installing" => ("กำลังติดตั้งแพตช์", "กรุณาอย่าเปิดเกมระหว่างติดตั้ง"),
            "failed" => ("แปลไฟล์เกมล้มเหลว", job.ErrorMessage ?? job.Message),
            _ => ("งานแปลไฟล์เกม", job.Message),
        };
    }

    /// <summary>Detail lines under the card: game, engine, progress.</summary>
    public static string Rows(GamePatchActiveJobSummary job)
    {
        var rows = new List<string>
        {
            $"เกม: {(string.IsNullOrWhiteSpace(job.GameTitle) ? "-" : job.GameTitle)}",
            $"เอนจิน: {job.Engine}",
            $"ความคืบหน้า: {job.OverallProgressPercent}%" +
                (job.TotalSegments > 0 ? $" ({job.TranslatedSegments:N0}/{job.TotalSegments:N0} ข้อความ)" : string.Empty),
        };
        if (job.RefundedCredits is > 0) rows.Add($"คืนเครดิตแล้ว: {job.RefundedCredits:N0}");
        return string.Join("\n", rows);
    }

    /// <summary>The account's active job, or null when there is none or the call failed.</summary>
    public static async Task<GamePatchActiveJobSummary?> GetActiveAsync(MacAppHost host, Action<string> log,
        CancellationToken ct = default)
    {
        try
        {
            var active = await host.ApiClient.GetActivePatchJobAsync(ct).ConfigureAwait(false);
            return active.HasActiveJob ? active.Job : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log($"[mac-integrations] [active-job] lookup failed {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Cancels a job on the server (reserved credits come back). A job the server no longer
    /// knows counts as cleared.</summary>
    public static async Task<(bool Ok, string Message)> CancelAsync(MacAppHost host, string jobId, Action<string> log)
    {
        try
        {
            var res = await host.ApiClient.GamePatchJobCancelAsync(jobId).ConfigureAwait(false);
            log($"[mac-integrations] [patch-cancel] jobId={jobId} ok={res.Ok} status={res.Status} refunded={res.RefundedCredits}");
            return res.Ok
                ? (true, res.RefundedCredits > 0 ? $"ยกเลิกงานแล้ว — คืน {res.RefundedCredits:N0} เครดิต" : "ยกเลิกงานแล้ว")
                : (false, "ยกเลิกงานไม่สำเร็จ (สถานะ " + res.Status + ")");
        }
        catch (ApiException ex) when (ex.StatusCode == 404)
        {
            log($"[mac-integrations] [patch-cancel] jobId={jobId} not_found — cleared");
            return (true, "ไม่พบงานนี้บนระบบแล้ว");
        }
        catch (Exception ex)
        {
            log($"[mac-integrations] [patch-cancel] jobId={jobId} failed {ex.GetType().Name}: {ex.Message}");
            return (false, "ยกเลิกงานไม่สำเร็จ: " + ex.Message);
        }
    }

    /// <summary>Extra confirm text when the patched files sit inside an .app bundle.</summary>
    public static string BundleSignatureNote(string gameFolder) => MacGameInspector.FindBundle(gameFolder) is null
        ? string.Empty
        : "\nการแก้ไฟล์ในแอปเกม (.app) ทำให้ลายเซ็นดิจิทัลของแอปไม่ตรงเดิม — ถ้า macOS ไม่ยอมเปิดเกม ให้กด คืนไฟล์เดิม";
}
