using System.Runtime.CompilerServices;
using System.Diagnostics;
using Avalonia.Threading;
using ThaiGameTranslator.Api;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Services.Download;

namespace ThaiGameTranslator.Mac.Services.Account;

/// <summary>
/// All downloads are owned by the shell, not by the window that asked for them — the installer
/// and the app updater must survive their window closing, and must surface in the "ดาวน์โหลด"
/// panel regardless of which module is open.
/// </summary>
public sealed class MacDownloadManager
{
    public static MacDownloadManager For(MacAppHost host)
    {
        // An update replaces the host wholesale; the manager follows the host it was built for.
        return ByHost.GetValue(host, h => new MacDownloadManager(new MacUpdateInstaller(h), h.Logger.Info));
    }

    /// <summary>
    /// Weak keys let a replaced host and its manager be collected together.
    /// </summary>
    private static readonly ConditionalWeakTable<MacAppHost, MacDownloadManager> ByHost = new();

    /// <summary>Test seam: replaces the real streaming download with a scripted one, so the
    /// manager's state machine, every status transition and the ready-to-install handoff can be
    /// exercised without a network or a multi-gigabyte disk write.</summary>
    internal Func<MacDownloadTask, IProgress<(long Read, long? Total)>, CancellationToken, Task<bool>>? TransferOverride { get; set; }

    private readonly List<MacDownloadTask> _tasks = new();

    internal MacDownloadManager(MacUpdateInstaller installer, Action<string> log)
    {
        _installer = installer;
        _log = log;
    }

    private readonly MacUpdateInstaller _installer;
    private readonly Action<string> _log;

    /// <summary>Every writer — the real transfer and the test seam alike — logs through here, so
    /// no queue/status line ships an absolute path in any build.</summary>
    private void LogScrubbed(string line) => _log?.Invoke(MacLogPrivacy.Scrub(line));

    /// <summary>
    /// Returns a snapshot, so callers can enumerate while tasks are added or removed.
    /// </summary>
    public IReadOnlyList<MacDownloadTask> Tasks => _tasks.ToList();

    public event Action? Changed;

    /// <summary>Fired once a task finishes and verifies. The host routes it to the installer — the
    /// manager itself never swaps the running bundle out from under the app.</summary>
    public event Action<MacDownloadTask>? ReadyToInstall;

    /// <summary>
    /// Prefers a running transfer, then one being verified, then any tracked task; null when the
    /// list is empty.
    /// </summary>
    public MacDownloadTask? Active => _tasks.FirstOrDefault(t => t.Status == MacDownloadStatus.Downloading)
                                      ?? _tasks.FirstOrDefault(t => t.Status == MacDownloadStatus.Verifying)
                                      ?? _tasks.FirstOrDefault();

    /// <summary>
    /// Queues an auto-update download. Idempotent: if a task for the same resolved target path is
    /// already Downloading/Verifying, that task is returned instead of spawning a duplicate. A
    /// known byte total is stamped into the task up front so the ring draws real progress rather
    /// than an indeterminate wheel while the headers race ahead of bytes.
    /// </summary>
    public MacDownloadTask? StartUpdate(string url, string version, string? sha256, long? sizeBytes)
    {
        // Tasks and events are handled on the UI thread; a call from another thread blocks until
        // the UI thread has run it and returns that task.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => StartUpdate(url, version, sha256, sizeBytes)).GetAwaiter().GetResult();

        var tag = string.IsNullOrWhiteSpace(version) ? "latest" : version!;
        var target = _installer.GetTargetPath(url, tag);

        // Two URLs that resolve to the same target file share one task. The comparison ignores
        // case.
        var existing = _tasks.FirstOrDefault(t => string.Equals(t.TargetPath, target, StringComparison.OrdinalIgnoreCase));
        if (existing != null && existing.Status is MacDownloadStatus.Downloading or MacDownloadStatus.Verifying)
            return existing;

        // A Paused or Failed task for the same target is restarted in place rather than
        // duplicated, and its original URL, hash and size are kept.
        var task = existing ?? new MacDownloadTask
        {
            Name = "CyvoVik " + tag,
            Version = tag,
            Url = url,
            TargetPath = target,
            Sha256 = sha256,
            TotalBytes = sizeBytes is > 0 ? sizeBytes : null,
        };
        if (existing == null)
            _tasks.Add(task);

        LogScrubbed("[mac-account] [dl-manager] start name=" + task.Name + " target=" + task.TargetPath);
        StartRun(task);
        return task;
    }

    public void Pause(MacDownloadTask task)
    {
        if (task.Status != MacDownloadStatus.Downloading) return;
        // Pausing and cancelling both end in the same OperationCanceledException; the catch in
        // RunAsync keeps Paused only because the status is already set when the token fires.
        task.Status = MacDownloadStatus.Paused;   // BEFORE Cancel so the catch reads the right value
        try { task.Cts?.Cancel(); } catch { }
        LogScrubbed($"[mac-account] [dl-manager] pause name={task.Name} bytes={task.BytesRead}");
        RaiseChanged();
    }

    public void Resume(MacDownloadTask task)
    {
        if (!task.CanResume) return;
        // A second click while the previous run is still unwinding must not launch a duplicate.
        if (task.ResumeQueued) return;
        LogScrubbed($"[mac-account] [dl-manager] resume name={task.Name} from={task.BytesRead}");
        StartRun(task);
    }

    /// <summary>
    /// Starts the transfer, or queues it behind the one already running. Pausing cancels asynchronously:
    /// the transfer's await can still be unwinding when the user clicks Resume, and the installer
    /// rejects a second concurrent download — which used to surface as "การดาวน์โหลดถูกยกเลิก" on a
    /// download the user had paused, resumed and never cancelled. Serialize here, in the layer that
    /// owns the task: the next run starts only after the previous one has fully stopped, and it
    /// resumes from the same temp file.
    /// </summary>
    private void StartRun(MacDownloadTask task)
    {
        // Run is the only handle on the transfer in flight; a second RunAsync while it unwinds
        // would reuse the same target path and temp file.
        var previous = task.Run;
        if (previous != null && !previous.IsCompleted)
        {
            // At most one queued resume per task; further clicks while it waits are absorbed here.
            if (task.ResumeQueued)
                return;
            task.ResumeQueued = true;
            LogScrubbed($"[mac-account] [dl-manager] resume queued name={task.Name} — the previous transfer is still unwinding");
            _ = StartAfterAsync(task, previous);
            return;
        }
        task.Run = RunAsync(task);
    }

    /// <summary>
    /// The queued resume waits for the previous transfer to stop, then starts from the same temp file.
    /// Bails out if the task was cancelled or deleted while it waited — a cancelled task must not be
    /// quietly resurrected into a download the user just removed.
    /// </summary>
    private async Task StartAfterAsync(MacDownloadTask task, Task previous)
    {
        // Awaiting the previous run only to learn that it stopped; its exceptions were already
        // turned into a status by RunAsync, so they are dropped here.
        try { await previous; } catch { /* the previous run owns its own outcome */ }
        // Cleared before the status check, so a later Resume click can queue again even when this
        // wait decides not to start.
        task.ResumeQueued = false;

        // Only resume a task the user still holds and that is not already running, finished or
        // cancelled — anything else must not be quietly resurrected.
        if (!_tasks.Contains(task) || task.Status is MacDownloadStatus.Downloading or MacDownloadStatus.Verifying
                or MacDownloadStatus.Ready or MacDownloadStatus.Cancelled)
        {
            RaiseChanged();
            return;
        }
        StartRun(task);
    }

    public void Cancel(MacDownloadTask task)
    {
        // Status must be Cancelled before the token fires; see the OperationCanceledException
        // catch in RunAsync.
        task.Status = MacDownloadStatus.Cancelled;
        try { task.Cts?.Cancel(); } catch { }
        // The delete can race a transfer that is still unwinding; a failure is only logged, and
        // the task is removed anyway.
        try { if (File.Exists(task.TargetPath)) File.Delete(task.TargetPath); }
        catch (Exception ex) { LogScrubbed("[mac-account] [dl-manager] cancel_delete_failed " + ex.Message); }
        // A cancelled task is no longer tracked — there is nothing left to pause or resume.
        _tasks.Remove(task);
        LogScrubbed("[mac-account] [dl-manager] cancel name=" + task.Name);
        RaiseChanged();
    }

    private async Task RunAsync(MacDownloadTask task)
    {
        // Each run gets a fresh token source; the old one was cancelled by Pause and cannot be
        // reused.
        task.Cts?.Dispose();
        task.Cts = new CancellationTokenSource();
        var ct = task.Cts.Token;
        task.ErrorMessage = null;
        task.Status = MacDownloadStatus.Downloading;
        RaiseChanged();

        var sw = Stopwatch.StartNew();
        // Starts from the bytes already on disk, so a resumed run measures only the new bytes and
        // not the whole file over this run's short elapsed time.
        var lastBytes = task.BytesRead;
        var lastSec = 0.0;
        var ema = 0.0;

        var progress = new Progress<(long Read, long? Total)>(p =>
        {
            task.BytesRead = p.Read;
            if (p.Total is > 0) task.TotalBytes = p.Total;

            var now = sw.Elapsed.TotalSeconds;
            var delta = now - lastSec;
            // Samples closer than a quarter second apart are not used for speed, which avoids huge
            // rates from tiny time deltas; BytesRead and Changed still update on every report.
            if (delta >= 0.25)
            {
                // Speed is derived from per-sample byte deltas (forward progress only) rather than
                // from a whole-file average, so a resumed transfer does not report bogus throughput.
                var inst = (p.Read - lastBytes) / delta;
                // Exponential moving average with weight 0.3 on the newest sample. Example: ema
                // 1,000,000 B/s and a sample of 2,000,000 B/s gives 1,300,000 B/s. The first
                // sample seeds it directly.
                ema = ema <= 0 ? inst : ema * 0.7 + inst * 0.3;
                lastBytes = p.Read;
                lastSec = now;
                task.BytesPerSec = ema;
                task.EtaSeconds = ComputeEtaSeconds(task.BytesRead, task.TotalBytes, ema);
            }
            RaiseChanged();
        });

        try
        {
            bool verified;
            if (TransferOverride != null)
            {
                verified = await TransferOverride(task, progress, ct);
            }
            else
            {
                // Transfer + verify at one definition of done: a task cannot become Ready while its
                // hash check is still running.
                await Task.Run(() => _installer.DownloadAsync(task.Url, task.TargetPath, progress, ct), ct);
                // Cancellation that arrives just as the transfer finishes must still count as a
                // pause and not move on to Verifying.
                ct.ThrowIfCancellationRequested();
                task.Status = MacDownloadStatus.Verifying;
                RaiseChanged();
                verified = await _installer.VerifyAsync(task.TargetPath, task.Sha256, ct);
            }
            // Covers the test seam and a verify that returned just after cancellation, so neither
            // path can reach Ready after a pause or cancel.
            ct.ThrowIfCancellationRequested();

            if (!verified)
            {
                // A file that fails the hash is deleted and the counter reset to zero, so a retry
                // starts from scratch and never resumes onto corrupt bytes.
                try { File.Delete(task.TargetPath); } catch { }
                task.BytesRead = 0;
                task.Status = MacDownloadStatus.Failed;
                task.ErrorMessage = "SHA-256 ไม่ตรง — ไฟล์อาจเสียหายหรือถูกแก้ไข";
                task.BytesPerSec = 0;
                LogScrubbed("[mac-account] [dl-manager] sha256_mismatch name=" + task.Name);
                RaiseChanged();
                return;
            }

            task.BytesPerSec = 0;
            task.EtaSeconds = 0;
            task.Status = MacDownloadStatus.Ready;
            // Ready means downloaded, hash-checked, and ready to install. Once the installer
            // claims it, the task leaves this list and reappears as the shell install notice.
            _tasks.Remove(task);
            LogScrubbed("[mac-account] [dl-manager] ready name=" + task.Name + " path=" + task.TargetPath);
            // The shell-level notice must outlive this manager — it is what brings the user back
            // for "พร้อมติดตั้ง" after the download panel has been closed.
            ShellUpdateNotice.SetReady(task.TargetPath, task.Version);
            RaiseChanged();

            // Kick off the install while the user is reading "พร้อมติดตั้ง". A handler failure must
            // not masquerade as a completed transfer — log it loudly instead of swallowing it.
            try { ReadyToInstall?.Invoke(task); }
            catch (Exception handlerEx) { LogScrubbed("[mac-account] [dl-manager] ReadyToInstall handler threw: " + handlerEx.Message); }
        }
        catch (OperationCanceledException)
        {
            // Cancel sets Cancelled before it cancels the token, so only a pause or an unowned
            // cancellation lands here as Paused; a cancelled task keeps its status.
            if (task.Status != MacDownloadStatus.Cancelled)
                task.Status = MacDownloadStatus.Paused;
            task.BytesPerSec = 0;
            RaiseChanged();
        }
        catch (Exception ex)
        {
            task.Status = MacDownloadStatus.Failed;
            task.ErrorMessage = ex.Message;
            task.BytesPerSec = 0;
            LogScrubbed($"[mac-account] [dl-manager] failed name={task.Name}: {ex.GetType().Name}: {ex.Message}");
            RaiseChanged();
        }
    }

    private void RaiseChanged()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Progress callbacks and RunAsync continuations may arrive on pool threads; Changed
            // always fires on the UI thread.
            Dispatcher.UIThread.Post(RaiseChanged);
            return;
        }
        try { Changed?.Invoke(); }
        catch (Exception ex) { LogScrubbed("[mac-account] [dl-manager] Changed handler threw: " + ex.Message); }
    }

    // ---------- Pure helpers (static so unit tests can hit them directly) ----------

    /// <summary>ETA = remaining bytes ÷ smoothed speed; null when the total is unknown or speed is 0.</summary>
    public static double? ComputeEtaSeconds(long bytesRead, long? totalBytes, double bytesPerSec)
    {
        if (totalBytes is null or <= 0 || bytesPerSec <= 0) return null;
        var remaining = totalBytes.Value - bytesRead;
        // Bytes past the known total give an ETA of 0 rather than a negative value.
        return remaining <= 0 ? 0 : remaining / bytesPerSec;
    }

    public static string FormatRate(double bytesPerSec)
        => bytesPerSec <= 0 ? "—" : FormatBytes((long)bytesPerSec) + "/s";

    public static string FormatEta(double? seconds)
    {
        if (seconds is null or < 0 || double.IsInfinity(seconds.Value)) return "—";
        // Under one second reads as done rather than "0ว".
        if (seconds < 1) return "เสร็จแล้ว";
        var s = TimeSpan.FromSeconds(seconds.Value);
        // Whole hours can exceed 24; TotalHours is used so days are never dropped.
        if (s.TotalHours >= 1) return $"{(int)s.TotalHours}ชม {s.Minutes}น";
        if (s.TotalMinutes >= 1) return $"{s.Minutes}น {s.Seconds}ว";
        return $"{s.Seconds}ว";
    }

    public static string FormatBytes(long bytes)
    {
        // Binary units with 1024 steps. Example: 1,610,612,736 bytes gives "1.50 GB".
        if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824.0:0.00} GB";
        if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:0.0} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes} B";
    }
}
