using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Mac.Services.Download;

/// <summary>One download's live state.</summary>
public sealed class MacDownloadTask
{
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Url { get; init; } = "";
    public string? Sha256 { get; init; }
    public string TargetPath { get; init; } = "";
    internal CancellationTokenSource? Cts { get; set; }
    internal Task? Run { get; set; }
    public MacDownloadStatus Status { get; internal set; } = MacDownloadStatus.Queued;
    public long BytesRead { get; internal set; }
    /// <summary>Total bytes, or null when unknown.</summary>
    public long? TotalBytes { get; internal set; }
    /// <summary>Current transfer rate in bytes/s.</summary>
    public double BytesPerSec { get; internal set; }
    /// <summary>ETA in seconds, or null when unknown.</summary>
    public double? EtaSeconds { get; internal set; }
    public string? ErrorMessage { get; internal set; }
    internal bool ResumeQueued { get; set; }

    /// <summary>
    /// Clamped so a server that under-reports the size never shows more than 100 %; an unknown or
    /// zero total shows 0.
    /// </summary>
    public double Percent => TotalBytes is > 0 ? Math.Clamp((double)BytesRead / TotalBytes.Value * 100, 0, 100) : 0;

    /// <summary>"8.5 / 220.4 MiB" — total unknown → bytes-so-far only.</summary>
    public string ProgressText => TotalBytes is > 0
        ? $"{MacDownloadManager.FormatBytes(BytesRead)} / {MacDownloadManager.FormatBytes(TotalBytes.Value)}"
        : MacDownloadManager.FormatBytes(BytesRead);

    /// <summary>Formatted transfer rate.</summary>
    public string RateText => MacDownloadManager.FormatRate(BytesPerSec);

    /// <summary>Formatted remaining time.</summary>
    public string EtaText => MacDownloadManager.FormatEta(EtaSeconds);

    /// <summary>Pause is live only while downloading.</summary>
    public bool CanPause => Status == MacDownloadStatus.Downloading;

    /// <summary>Resume applies to a paused or failed download.</summary>
    public bool CanResume => Status is MacDownloadStatus.Paused or MacDownloadStatus.Failed;

    /// <summary>
    /// User-facing labels are Thai; the default arm only matters for values outside the enum.
    /// </summary>
    public string StatusText => Status switch
    {
        MacDownloadStatus.Queued => "รอคิว",
        MacDownloadStatus.Downloading => "กำลังดาวน์โหลด",
        MacDownloadStatus.Paused => "หยุดชั่วคราว",
        MacDownloadStatus.Verifying => "กำลังตรวจสอบไฟล์",
        MacDownloadStatus.Ready => "พร้อมติดตั้ง",
        MacDownloadStatus.Failed => "ล้มเหลว",
        MacDownloadStatus.Cancelled => "ยกเลิก",
        _ => ""
    };

    /// <summary>One-line summary: progress, rate and ETA while downloading; otherwise the
    /// plain "⬇ Name — status".</summary>
    public string StripText => Status == MacDownloadStatus.Downloading
        ? $"⬇ {Name} — {Percent:0}%  •  {RateText}  •  เหลือ {EtaText}"
        : $"⬇ {Name} — {StatusText}";
}
