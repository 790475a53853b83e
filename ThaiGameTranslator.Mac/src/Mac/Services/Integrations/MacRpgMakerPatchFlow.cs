/*
 * Drives an RPG Maker MZ translation patch from a game folder to installed files, using the
 * backend API client held by the host. The public steps run in order: a scan writes a payload and
 * a patch map and computes build hashes, a quote prices them, a job start reserves credits and
 * uploads the map and text batches, polling waits for a terminal status, and an install downloads
 * and applies the signed package. Each step reads fields that an earlier step filled, so a step
 * called out of order reports an error status instead of throwing. Every outcome is published
 * through StatusChanged and kept in LastStatus. When nothing runs here, a job tracked from
 * elsewhere can stand in for the local status.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ThaiGameTranslator.Api;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Services.GamePatch;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Core.Services.GamePatch.Models;
using ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;

namespace ThaiGameTranslator.Mac.Services.Integrations;

public sealed class MacRpgMakerPatchFlow
{
    private readonly MacAppHost _host;
    private readonly Action<string> _log;

    /// <summary>
    /// These fields hold the results of the last scan and quote. ScanCoreAsync clears the quote,
    /// the hashes and both paths before refilling them, and the three counts feed the scan summary
    /// in the quote request and the status messages.
    /// </summary>
    private RpgMakerMzLayout? _layout;
    private RpgMakerBuildHashes.BuildHashes? _hashes;
    private string? _payloadPath;
    private string? _patchMapPath;
    private int _segments;
    private int _chars;
    private int _files;
    private GamePatchQuoteResponse? _quote;

    /// <summary>
    /// Backend job id for the job this instance started, resumed or recovered. It is cleared after
    /// a successful install and on a failed or cancelled terminal status.
    /// </summary>
    private string? _jobId;

    /// <summary>
    /// Counts the RunBusy calls in flight and is changed only through Interlocked, so overlapping
    /// calls keep it exact; any value above zero means a local run.
    /// </summary>
    private int _busy;
    private PatchFlowStatus _lastStatus;
    /// <summary>
    /// Job progress pushed in through ApplyTrackedJob. It is read and written with Volatile so each
    /// read sees the latest reference.
    /// </summary>
    private MacPatchJobProgress? _tracked;

    public MacRpgMakerPatchFlow(MacAppHost host, Action<string> log)
    {
        _host = host;
        // Prefixes every log message from this instance with a fixed integration tag.
        _log = m => log("[mac-integrations] " + m);
    }

    public event Action<PatchFlowStatus>? StatusChanged;

    public GamePatchQuoteResponse? Quote => _quote;
    public string? ScanFolder { get; private set; }
    public string? BackupDir { get; private set; }

    /// <summary>
    /// True while a step runs here or, failing that, while a tracked job reports itself active. The
    /// two never count at the same time, because TrackedActive returns false during a local run.
    /// </summary>
    public bool IsBusy => IsRunningLocally || TrackedActive;

    public PatchFlowStatus LastStatus
    {
        // An active tracked job's status overrides the stored one; otherwise the last status set
        // by Status or Restore is returned.
        get => TrackedActive ? MacPatchJobs.TrackedStatus(_tracked) : _lastStatus;
        private set => _lastStatus = value;
    }

    /// <summary>
    /// The locally held id wins. The tracked job's id is used only while that job is active and
    /// nothing runs locally.
    /// </summary>
    public string? ActiveJobId => _jobId ?? (TrackedActive ? _tracked!.JobId : null);

    public bool IsRunningLocally => Volatile.Read(ref _busy) > 0;

    public MacPatchJobProgress? TrackedJob => Volatile.Read(ref _tracked);

    /// <summary>
    /// Local work takes priority: during a local run a tracked job is ignored even if it reports
    /// active, so it cannot mask local status updates.
    /// </summary>
    private bool TrackedActive
    {
        get
        {
            if (IsRunningLocally) return false;
            var job = Volatile.Read(ref _tracked);
            return job is not null && job.IsActive;
        }
    }

    public string? GameRoot => _layout?.GameRoot;

    public string FontFamily { get; set; } = "Thonburi";

    /// <summary>Clears the active job id without cancelling the backend job.</summary>
    public void ClearJob() => _jobId = null;

    /// <summary>
    /// Raises StatusChanged only when the tracked job is active before or after the swap. While a
    /// tracked job is active, its own status is forwarded. When the swap leaves no active tracked
    /// job, a non-error, non-busy status is built from the job's header and message, with default
    /// text when the job is null or a field is missing, so listeners see the tracked run end.
    /// </summary>
    internal void ApplyTrackedJob(MacPatchJobProgress job)
    {
        var wasTracked = TrackedActive;
        Volatile.Write(ref _tracked, job);
        var isTracked = TrackedActive;
        if (!wasTracked && !isTracked) return;
        StatusChanged?.Invoke(isTracked
            ? MacPatchJobs.TrackedStatus(job)
            : new PatchFlowStatus(job?.HeaderPillLine1 ?? "แปลไฟล์เกม", job?.Message ?? "", false, false, null, false, true));
    }

    /// <summary>
    /// Single path for local status changes: it logs the title and flags, stores the status as
    /// LastStatus, and then notifies listeners.
    /// </summary>
    private void Status(string title, string body, bool error = false, bool busy = false,
        double? progress = null, bool installed = false)
    {
        _log($"[patch-ui] title=\"{title}\" error={error} busy={busy}");
        var st = new PatchFlowStatus(title, body, error, busy, progress, installed);
        LastStatus = st;
        StatusChanged?.Invoke(st);
    }

    /// <summary>
    /// Wraps each public step. The busy counter is raised before the body runs and lowered in
    /// finally, so IsBusy stays true for the whole await even if the body throws. Cancellation
    /// becomes a cancelled error status, and any other escaped exception becomes an error status
    /// with its type name and message. Both return false, so callers of the steps get a bool rather
    /// than an exception.
    /// </summary>
    private async Task<bool> RunBusy(Func<Task<bool>> body)
    {
        Interlocked.Increment(ref _busy);
        try
        {
            return await body().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Status("ยกเลิกแล้ว", "หยุดการทำงานแล้ว", error: true);
            return false;
        }
        catch (Exception ex)
        {
            Status("เกิดข้อผิดพลาด", $"{ex.GetType().Name}: {ex.Message}", error: true);
            return false;
        }
        finally
        {
            Interlocked.Decrement(ref _busy);
        }
    }

    // Step 1: real-file scan — reads the game's data JSON files and writes the packed backend payload.
    public Task<bool> ScanAsync(RpgMakerMzLayout layout, CancellationToken ct = default) =>
        RunBusy(() => ScanCoreAsync(layout, ct));

    /// <summary>
    /// The layout is stored before any check, so later steps and GameRoot refer to the game being
    /// scanned even when this scan fails.
    /// </summary>
    private async Task<bool> ScanCoreAsync(RpgMakerMzLayout layout, CancellationToken ct)
    {
        _layout = layout;
        // The old quote and scan data are dropped first so a new scan can never be paired with
        // stale data.
        _quote = null;
        _hashes = null;
        _payloadPath = null;
        _patchMapPath = null;

        Status("ตรวจสอบ: RPG Maker MZ / NW.js", "พบไฟล์ data JSON สำหรับ Patch เกม", busy: true);

        // The font plan is resolved from the current FontFamily before scanning. It is passed to
        // the payload writer and echoed in the success message.
        var fontPlan = RpgMakerFontPlanFactory.Resolve(useSelectedFont: true, FontFamily, FontFamily, _log);

        RpgMakerPatchScanner.ScanResult scan;
        // Task.Run keeps the file scan off the caller's thread, and the token only stops the work
        // from starting. Any exception here, cancellation included, becomes a scan-failed status
        // instead of reaching RunBusy.
        try
        {
            scan = await Task.Run(() => new RpgMakerPatchScanner(_log).Scan(layout.DataDir), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Status("สแกนไฟล์ RPG Maker MZ ไม่สำเร็จ", $"{ex.GetType().Name}: {ex.Message}", error: true);
            return false;
        }

        // A scan with zero segments is an error. No payload is written.
        if (scan.Segments.Count == 0)
        {
            Status("ไม่พบข้อความที่แปลได้ในไฟล์เกม MZ",
                "data/*.json ของเกมนี้อาจไม่มี Show Text / Choices หรือข้อความ database ที่รองรับ",
                error: true);
            return false;
        }

        // Output goes under the game's artifact root, in a scans folder named by the UTC time
        // formatted with the invariant culture, so folder names sort by time. The paths and
        // ScanFolder are set only after the writer returns, so a failed write leaves the paths
        // null and the later steps refuse to run.
        try
        {
            var scanRoot = MacPatchJobs.ArtifactsRoot(_host, layout.GameRoot);
            var stamp = Path.Combine("scans", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
            var dir = Path.Combine(scanRoot, stamp);
            Directory.CreateDirectory(dir);

            var w = await Task.Run(() => new RpgMakerPayloadWriter(_log).Write(scan.Segments, dir, layout.GameRoot, fontPlan), ct)
                .ConfigureAwait(false);
            _payloadPath = w.PayloadPath;
            _patchMapPath = w.PatchMapPath;
            ScanFolder = dir;
        }
        catch (Exception ex)
        {
            Status("บันทึกไฟล์สแกนไม่สำเร็จ",
                ex.Message + "\nmacOS อาจไม่อนุญาตให้เขียนไฟล์ในแอปเกม: เปิด System " +
                "Settings ▸ Privacy & Security ▸ App Management แล้วอนุญาต CyvoVik",
                error: true);
            return false;
        }

        // Counts are stored only once a payload exists; they drive the quote's scan summary and
        // the messages.
        _segments = scan.Segments.Count;
        _chars = scan.TotalChars;
        _files = scan.FilesScanned;

        // A hash failure is logged and leaves _hashes null rather than failing the scan. The scan
        // still reports success, but QuoteCoreAsync stops with its incomplete-data status until a
        // rescan computes the hashes.
        try
        {
            _hashes = await Task.Run(() => RpgMakerBuildHashes.Compute(layout), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log($"[rpgmaker-scan] build_hashes_failed {ex.Message}");
            _hashes = null;
        }

        _log($"[patch-state] engine=RPGMakerMZ state=ScanReady segments={_segments} chars={_chars} files={_files} fingerprint={_hashes?.GameFingerprintId}");
        Status("สแกนไฟล์เกมสำเร็จ",
            $"พบ {_segments:N0} ข้อความ ({_chars:N0} ตัวอักษร) พร้อมประเมินราคา\n" +
            $"ไฟล์ที่สแกน: {_files} ไฟล์\n" +
            $"ใช้ฟอนต์: {fontPlan.FontFamily} ({fontPlan.Mode})\n" +
            $"บันทึก payload + patch_map ไว้ที่ {ScanFolder}");
        return true;
    }

    // Step 2: preflight quote — real backend call, no translation, no credit deduction.
    public Task<bool> QuoteAsync(string? styleId, CancellationToken ct = default) =>
        RunBusy(() => QuoteCoreAsync(styleId, ct));

    private async Task<bool> QuoteCoreAsync(string? styleId, CancellationToken ct)
    {
        // Needs both a scanned layout and build hashes, because the hashes carry the fingerprint
        // and build identifiers sent in the request.
        if (_layout is null || _hashes is null)
        {
            Status("ข้อมูลสแกน RPG Maker MZ ไม่สมบูรณ์", "ไม่พบ build fingerprint hash — กรุณาสแกนใหม่อีกครั้ง", error: true);
            return false;
        }

        var gameTitle = GameTitleFor(_layout);

        Status("กำลังคำนวณเครดิต...", "ขอใบเสนอราคาจากเซิร์ฟเวอร์ (ไม่หักเครดิต)", busy: true);
        try
        {
            // The linked source adds a 30-second limit on top of the caller's token. A timeout or
            // a caller cancellation surfaces as an OperationCanceledException, which the general
            // catch below turns into a quote-failed status rather than the cancelled status
            // RunBusy would show.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            // The scan summary claims no cached segments, so the missing segments and chars equal
            // the scan totals. The game key is the title lower-cased under the invariant culture.
            _quote = await _host.ApiClient.GamePatchQuoteAsync(new GamePatchQuoteRequest(
                GameFingerprintId: _hashes.GameFingerprintId,
                Engine: "RPGMakerMZ",
                Runtime: "NWJS",
                AppAsarHash: _hashes.AppAsarHash,
                FileListHash: _hashes.FileListHash,
                StyleId: styleId,
                TargetLang: "th",
                DetectedTitle: gameTitle,
                GameKey: gameTitle.ToLowerInvariant(),
                Scan: new GamePatchQuoteScanSummary(
                    TotalFiles: _files,
                    TotalSegments: _segments,
                    CachedSegments: 0,
                    MissingSegments: _segments,
                    BillableChars: _chars,
                    CachedChars: 0,
                    MissingChars: _chars)), cts.Token).ConfigureAwait(false);
        }
        catch (ApiException ax)
        {
            _log($"[patch-quote] failed engine=RPGMakerMZ status={ax.StatusCode} code={ax.Code} reason={ax.Message}");
            Status("เซิร์ฟเวอร์ตอบกลับว่าผิดพลาด", ax.Message ?? "เกิดข้อผิดพลาดในการขอใบเสนอราคา", error: true);
            return false;
        }
        catch (Exception ex)
        {
            Status("ขอใบเสนอราคาไม่สำเร็จ", ex.Message, error: true);
            return false;
        }

        _log($"[patch-quote] result engine=RPGMakerMZ chars={_chars} credits={_quote.FinalCredits} quoteId={_quote.QuoteId}");

        // The quote text has two layouts. Without a pricing breakdown, only the totals are shown.
        // With one, each fee is listed and the ready-patch discount rate is shown as a whole
        // percent: a rate of 0.25 gives 25, and 0.125 gives 12 because Math.Round rounds half to
        // even.
        var p = _quote.Pricing;
        var lines = p is null
            ? new[]
            {
                $"เกม: {gameTitle}",
                $"ข้อความที่ต้องแปล: {_chars:N0} ตัวอักษร ({_segments:N0} ข้อความ)",
                $"ค่าใช้จ่าย: {_quote.FinalCredits} เครดิต (พื้นฐาน {_quote.BaseCredits} + ค่าบริการ {_quote.PlatformFeeCredits})",
                "ใบเสนอราคา: " + _quote.QuoteId + " — หมดอายุ " + _quote.ExpiresAt,
            }
            : new[]
            {
                $"เกม: {gameTitle}",
                $"จำนวนไฟล์: {_files:N0}",
                $"จำนวนข้อความ: {_segments:N0}",
                $"จำนวนตัวอักษร: {_chars:N0}",
                "",
                "สรุปค่าใช้จ่าย",
                $"ค่าบริการแปล: {p.BaseTranslationCredits:N0} เครดิต",
                $"ค่าจัดการระบบ: {p.StorageManagementFeeCredits:N0} เครดิต",
                $"ค่าประมวลผลแพตช์: {p.ServerProcessingFeeCredits:N0} เครดิต",
                $"รวมสร้างแพตช์ใหม่: {p.FullBuildPriceCredits:N0} เครดิต",
                $"ถ้ามีแพตช์พร้อมใช้: ลด {(int)Math.Round(p.ReadyPatchDiscountRate * 100)}% เหลือ {p.ReadyPatchPriceCredits:N0} เครดิต",
                "",
                "ระบบพบคำแปลบางส่วน ช่วยให้สร้างแพตช์ได้เร็วขึ้น แต่ไม่ลดราคาผู้ใช้",
                "ใบเสนอราคา: " + _quote.QuoteId + " — หมดอายุ " + _quote.ExpiresAt,
            };
        Status("ใบเสนอราคา RPG Maker MZ", string.Join("\n", lines));
        return true;
    }

    /// <summary>
    /// Takes the app bundle path when one is found, else the game root, strips trailing slashes,
    /// and drops a .app suffix in any letter case. For example, /Games/Foo.app/ gives Foo, while
    /// /Games/Bar gives Bar.
    /// </summary>
    public static string GameTitleFor(RpgMakerMzLayout layout)
    {
        var titleRoot = TitleRoot(layout).TrimEnd('/');
        return titleRoot.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileNameWithoutExtension(titleRoot)
            : Path.GetFileName(titleRoot);
    }

    // Step 3: start a real job (the backend reserves credits), upload the patch_map + payload batches,
    // then poll until the patch is ready.
    public Task<bool> TranslateAndInstallAsync(CancellationToken ct = default) =>
        RunBusy(() => TranslateAndInstallCoreAsync(ct));

    /// <summary>
    /// A resume is refused when the job's title differs from this game's title, ignoring case and
    /// outer spaces. Hashes are recomputed when none are cached or the game root changed, and a
    /// failure there is logged but not fatal.
    /// </summary>
    public Task<bool> ResumeAsync(string jobId, string? jobGameTitle,
        RpgMakerMzLayout layout, CancellationToken ct = default) => RunBusy(async () =>
    {
        // The title check runs before any field changes, so a refused resume leaves the current
        // job, layout and hashes untouched.
        var gameTitle = GameTitleFor(layout);
        if (!string.IsNullOrWhiteSpace(jobGameTitle) &&
            !string.Equals(jobGameTitle.Trim(), gameTitle, StringComparison.OrdinalIgnoreCase))
        {
            Status("แพตช์นี้ไม่ได้สร้างจากเกมที่เลือก",
                $"งานนี้เป็นของเกม {jobGameTitle} — เลือกเกมเดิมแล้วลองอีกครั้ง\nเครดิตที่จองไว้ยังอยู่กับงานนี้ — กด ยกเลิกงานนี้ เพื่อคืนเครดิต หรือ ติดตามงานต่อ", error: true);
            return false;
        }
        // sameGame is taken before _layout is overwritten. In the other order, the new root would
        // be compared with itself and stale hashes would be kept.
        var sameGame = string.Equals(_layout?.GameRoot, layout.GameRoot, StringComparison.Ordinal);
        _jobId = jobId;
        _layout = layout;
        if (_hashes is null || !sameGame)
        {
            try
            {
                _hashes = await Task.Run(() => RpgMakerBuildHashes.Compute(layout), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log($"[rpgmaker-scan] build_hashes_failed {ex.Message}");
                _hashes = null;
            }
        }
        _log($"[active-job] resume engine=RPGMakerMZ jobId={jobId} root={layout.GameRoot}");
        // Resuming skips scanning and uploading and goes straight to polling the existing job.
        return await PollAndInstallAsync(ct).ConfigureAwait(false);
    });

    private async Task<bool> TranslateAndInstallCoreAsync(CancellationToken ct)
    {
        // All scan and quote outputs must exist, including both files on disk. Any missing piece
        // is reported with the expired-quote status, and nothing is sent to the backend.
        if (_layout is null || _quote is null || _patchMapPath is null || _payloadPath is null ||
            !File.Exists(_patchMapPath) || !File.Exists(_payloadPath))
        {
            Status("ใบเสนอราคา RPG Maker MZ หมดอายุ", "กรุณาขอใบเสนอราคาใหม่อีกครั้ง", error: true);
            return false;
        }

        Status("กำลังเริ่มงานแปล RPG Maker MZ...", "ระบบจะจองเครดิตและคืนส่วนที่ไม่ได้ใช้เมื่อเสร็จ", busy: true);

        try
        {
            // Starting the job is where credits are reserved, so CreditsChanged fires right after
            // the job id is stored. A failure here leaves _jobId as it was.
            var start = await _host.ApiClient.GamePatchJobsStartAsync(new GamePatchJobStartRequest(_quote.QuoteId), ct)
                .ConfigureAwait(false);
            _jobId = start.JobId;
            _log($"[jobs-start] engine=RPGMakerMZ jobId={_jobId} reserved={start.ReservedCredits} balanceAfter={start.BalanceAfter}");
            CreditsChanged?.Invoke();
        }
        catch (ApiException axStart) when (axStart.Code == "RPGMAKER_MZ_DISABLED")
        {
            Status("RPG Maker MZ patch ถูกปิดด้วย feature flag", axStart.Message ?? "ติดต่อทีมงานเพื่อเปิดใช้งาน", error: true);
            return false;
        }
        catch (ApiException axStart)
        {
            Status("Backend ยังไม่รองรับ RPG Maker MZ: " + (axStart.Code ?? axStart.StatusCode?.ToString()),
                axStart.Message ?? string.Empty, error: true);
            return false;
        }
        catch (Exception ex)
        {
            Status("ติดต่อเซิร์ฟเวอร์ไม่สำเร็จ", ex.Message, error: true);
            return false;
        }

        return await UploadArtifactsAndPollAsync(ct).ConfigureAwait(false);
    }

    public Task<bool> RecoverAsync(string jobId, string? jobGameTitle, RpgMakerMzLayout layout, CancellationToken ct = default) =>
        RunBusy(async () =>
        {
            var gameTitle = GameTitleFor(layout);
            _log($"[patch-recovery-ui] enter_recovery_mode engine=RPGMakerMZ jobId={jobId} root={layout.GameRoot}");
            // The recovery title check is looser than the resume check. A job title that equals
            // the game title, ignoring case and outer spaces, or merely contains it is accepted;
            // for example, a job titled Foo Deluxe matches a game titled Foo.
            if (!string.IsNullOrWhiteSpace(jobGameTitle) &&
                !string.Equals(jobGameTitle.Trim(), gameTitle, StringComparison.OrdinalIgnoreCase) &&
                !jobGameTitle.Contains(gameTitle, StringComparison.OrdinalIgnoreCase))
            {
                _log($"[patch-recovery-ui] game_mismatch jobGameTitle={jobGameTitle} scanDetectedTitle={gameTitle}");
                Status("โฟลเดอร์เกมนี้ไม่ตรงกับงานแปลเดิม", "กรุณาเลือกโฟลเดอร์เกมที่ใช้สร้างงานนี้",
                    error: true);
                return false;
            }

            // Recovery rescans the folder to rebuild the payload and patch map, which also clears
            // any held quote. The scan core is called directly within this RunBusy, and the job id
            // is set only after a successful scan, so a failed scan leaves the previous id.
            if (!await ScanCoreAsync(layout, ct).ConfigureAwait(false))
            {
                return false;
            }

            _jobId = jobId;
            Status("กำลังส่งข้อมูลสำหรับงานเดิม...", "กำลังอัปโหลด patch-map", busy: true);
            _log($"[patch-recovery-upload] patch_map_upload_start jobId={jobId}");
            return await UploadArtifactsAndPollAsync(ct).ConfigureAwait(false);
        });

    private async Task<bool> UploadArtifactsAndPollAsync(CancellationToken ct)
    {
        // Shared by the fresh-start and recovery paths. Every failure from here on leaves the
        // started job and its reserved credits on the backend.
        if (_jobId is null || _patchMapPath is null || _payloadPath is null ||
            !File.Exists(_patchMapPath) || !File.Exists(_payloadPath))
        {
            Status("ข้อมูลสแกน RPG Maker MZ ไม่สมบูรณ์", "กรุณาสแกนเกมใหม่อีกครั้ง\nเครดิตที่จองไว้ยังอยู่กับงานนี้ — กด ยกเลิกงานนี้ เพื่อคืนเครดิต หรือ ติดตามงานต่อ", error: true);
            return false;
        }

        RpgMakerPayloadWriter.PatchMapDocument? map;
        try
        {
            var patchMapText = await File.ReadAllTextAsync(_patchMapPath, ct).ConfigureAwait(false);
            map = JsonSerializer.Deserialize<RpgMakerPayloadWriter.PatchMapDocument>(patchMapText);
        }
        catch (Exception ex)
        {
            Status("อ่านไฟล์ patch_map.json ไม่สำเร็จ", ex.Message + "\nเครดิตที่จองไว้ยังอยู่กับงานนี้ — กด ยกเลิกงานนี้ เพื่อคืนเครดิต หรือ ติดตามงานต่อ", error: true);
            return false;
        }

        // A null document or an empty entry list stops here, before anything is sent.
        if (map?.Entries is not { Count: > 0 })
        {
            Status("ไฟล์ patch_map.json ว่างเปล่า", "กรุณาสแกนเกมใหม่อีกครั้ง\nเครดิตที่จองไว้ยังอยู่กับงานนี้ — กด ยกเลิกงานนี้ เพื่อคืนเครดิต หรือ ติดตามงานต่อ", error: true);
            return false;
        }

        // Font metadata is taken from the map only when present, and it is sent once, with the
        // first chunk.
        var font = map.FontPatch is null
            ? null
            : new GamePatchJobFontPatchMeta(map.FontPatch.Enabled, map.FontPatch.FontFamily, map.FontPatch.Mode);
        // Entries are grouped per data file with case-insensitive names, keeping their order
        // within each group. Each group's file is hashed from disk under the map's game root, with
        // backslashes turned into forward slashes. A missing or unreadable file gets FileSha256's
        // fallback string instead of throwing.
        var files = map.Entries.GroupBy(e => e.File, StringComparer.OrdinalIgnoreCase)
            .Select(g => new GamePatchJobPatchMapFile(
                g.Key,
                FileSha256(Path.Combine(map.GameRoot, g.Key.Replace('\\', '/'))),
                g.Select(e => new GamePatchJobPatchMapSegment(e.SegmentId, e.SourceHash)).ToList()))
            .ToList();

        try
        {
            // Files go up in chunks of 50, and only the first chunk names the engine, runtime and
            // font. For example, 120 files make chunks of 50, 50 and 20 at offsets 0, 50 and 100.
            for (var i = 0; i < files.Count; i += 50)
            {
                var chunk = files.Skip(i).Take(50).ToList();
                var mapRes = await _host.ApiClient.GamePatchJobsAppendPatchMapChunkAsync(_jobId,
                    new GamePatchJobPatchMapRequest(chunk, i == 0 ? "RPGMakerMZ" : null, i == 0 ? "NWJS" : null,
                        i == 0 ? font : null), ct).ConfigureAwait(false);
                _log($"[patch-upload] patch_map_chunk files={mapRes.AcceptedFiles} totalFiles={mapRes.FileCount} totalSegments={mapRes.SegmentCount}");
            }
        }
        catch (Exception ex)
        {
            Status("ส่งข้อมูลแผนที่แพตช์ไม่สำเร็จ", ex.Message + "\nเครดิตที่จองไว้ยังอยู่กับงานนี้ — กด ยกเลิกงานนี้ เพื่อคืนเครดิต หรือ ติดตามงานต่อ", error: true);
            return false;
        }

        try
        {
            // Batch state shared with the local FlushAsync: the index numbers batches from 0, and
            // the char and byte totals track the pending batch.
            var batchIndex = 0;
            var pending = new List<GamePatchJobBatchItem>();
            var pendingChars = 0;
            var pendingBytes = 0;

            // Sends the pending items as one batch, then advances the index and resets the totals;
            // with nothing pending it does nothing. The request gets a copy of the list, so
            // clearing pending afterwards does not empty what was sent.
            async Task FlushAsync()
            {
                if (pending.Count == 0) return;
                var batchRes = await _host.ApiClient.GamePatchJobsUploadBatchAsync(_jobId,
                    new GamePatchJobBatchRequest(batchIndex, pending.ToList()), ct).ConfigureAwait(false);
                _log($"[patch-upload] translation_batch index={batchIndex} items={pending.Count} accepted={batchRes.Accepted}");
                batchIndex++;
                pending.Clear();
                pendingBytes = pendingChars = 0;
            }

            // The payload is read as JSON Lines: blank lines are skipped, and each other line is
            // parsed and disposed on its own.
            var payloadLines = await File.ReadAllLinesAsync(_payloadPath, ct).ConfigureAwait(false);
            foreach (var raw in payloadLines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                static string S(string n, JsonElement r) =>
                    r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                static int? I(string n, JsonElement r) =>
                    r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

                var sid = S("segmentId", root);
                var sh = S("sourceHash", root);
                var src = S("sourceText", root);
                // Lines without an id, a hash or source text are dropped silently. The char count
                // falls back to the source text's length in UTF-16 units when the line has none.
                if (sid.Length == 0 || sh.Length == 0 || src.Length == 0) continue;
                var charCount = I("charCount", root) ?? src.Length;
                var item = new GamePatchJobBatchItem(
                    SegmentId: sid,
                    SourceHash: sh,
                    SourceText: src,
                    CharCount: charCount,
                    Type: S("kind", root) is { Length: > 0 } kind ? kind : null,
                    Context: new GamePatchAnalyzeContextDto(
                        Speaker: null,
                        File: S("file", root),
                        Line: null,
                        JsonPath: S("jsonPath", root) is { Length: > 0 } p ? p : null,
                        EventId: I("eventId", root),
                        CommandIndex: I("commandIndex", root) ?? I("eventId", root)));

                // Each item is costed at 128 bytes plus its UTF-8 size. The pending batch is
                // flushed before adding an item that would pass 500 items, 4,000 chars or 262,144
                // bytes. For example, with 3,990 chars pending, a 20-char item makes 4,010, so the
                // 3,990 go first and the item starts the next batch. An item that passes a limit
                // on its own meets an empty batch, the flush does nothing, and it is sent by
                // itself.
                var bytes = 128 + Encoding.UTF8.GetByteCount(src);
                if (pending.Count + 1 > 500 || pendingChars + charCount > 4000 || pendingBytes + bytes > 262_144)
                    await FlushAsync().ConfigureAwait(false);

                pending.Add(item);
                pendingChars += charCount;
                pendingBytes += bytes;
            }

            // The last partial batch is sent, and completion is signalled to the backend only
            // after every batch call has returned.
            await FlushAsync().ConfigureAwait(false);

            var complete = await _host.ApiClient.GamePatchJobsBatchesCompleteAsync(_jobId, ct).ConfigureAwait(false);
            _log($"[jobs-batches-complete] jobId={_jobId} status={complete.Status} totalSegments={complete.TotalSegments} totalBatches={complete.TotalBatches}");
        }
        catch (Exception ex)
        {
            Status("ส่งข้อความสำหรับแปลไม่สำเร็จ", ex.Message + "\nเครดิตที่จองไว้ยังอยู่กับงานนี้ — กด ยกเลิกงานนี้ เพื่อคืนเครดิต หรือ ติดตามงานต่อ", error: true);
            return false;
        }

        return await PollAndInstallAsync(ct).ConfigureAwait(false);
    }

    private async Task<bool> PollAndInstallAsync(CancellationToken ct)
    {
        // Polls every 2 seconds for up to 30 minutes, so there are at most about 900 polls. An API
        // error stops polling at once; other exceptions, including cancellation during the delay,
        // propagate to RunBusy.
        var deadline = DateTime.UtcNow.AddMinutes(30);
        while (DateTime.UtcNow < deadline)
        {
            GamePatchJobStatus status;
            try
            {
                // Each caller sets _jobId before reaching this loop: the upload path checks it,
                // and resume assigns it.
                status = await _host.ApiClient.GetGamePatchJobAsync(_jobId!, ct).ConfigureAwait(false);
            }
            catch (ApiException axPoll)
            {
                Status("ขอสถานะงานไม่สำเร็จ", (axPoll.Message ?? string.Empty) + "\nเครดิตที่จองไว้ยังอยู่กับงานนี้ — กด ยกเลิกงานนี้ เพื่อคืนเครดิต หรือ ติดตามงานต่อ", error: true);
                return false;
            }

            // Overall progress is preferred over the plain percent. It is clamped for the progress
            // bar, so 150 becomes 1.0 and -5 becomes 0, while the text shows the raw number.
            var pct = status.OverallProgressPercent ?? status.ProgressPercent;
            Status("กำลังแปลและสร้างแพตช์", $"กำลังแปลและสร้างแพตช์: {status.Status} {pct}%",
                busy: true, progress: Math.Clamp(pct, 0, 100) / 100.0);

            // Any of three statuses counts as done, and CreditsChanged fires before installing.
            // When the status carries no manifest id, the entitlement lookup for the fingerprint,
            // with the general style and the Thai target, supplies the latest valid one.
            if (status.Status is "ready_to_install" or "installed" or "completed")
            {
                CreditsChanged?.Invoke();
                var manifestId = status.PatchManifestId;
                if (string.IsNullOrEmpty(manifestId))
                {
                    var res = await _host.ApiClient.ResolveEntitlementAsync(_hashes?.GameFingerprintId ?? "", "general", "th", ct).ConfigureAwait(false);
                    manifestId = res?.LatestValidManifestId;
                }

                if (string.IsNullOrEmpty(manifestId))
                {
                    Status("ไม่พบรหัส manifest ของแพตช์ MZ", "กรุณาลองดาวน์โหลดอีกครั้ง", error: true);
                    return false;
                }

                return await InstallAsync(manifestId, ct).ConfigureAwait(false);
            }

            if (status.Status == "failed")
            {
                // The failure message lists the failed stage and the error code when present, a
                // cause taken from the first non-null message field, and the refund when it is
                // above zero.
                var lines = new List<string>();
                if (!string.IsNullOrEmpty(status.FailedStage))
                    lines.Add("ขั้นตอน: " + status.FailedStage);
                if (!string.IsNullOrEmpty(status.ErrorCode))
                    lines.Add("รหัสข้อผิดพลาด: " + status.ErrorCode);
                lines.Add("สาเหตุ: " + (status.ErrorMessage ?? status.Error ?? status.Message ?? "ดูรายละเอียดในประวัติงาน"));
                if (status.RefundedCredits > 0)
                    lines.Add($"ระบบคืนเครดิต {status.RefundedCredits:N0} แล้ว");
                Status("สร้างแพตช์ไม่สำเร็จ", string.Join("\n", lines), error: true);
                _jobId = null; // don't resume a failed job on next scan
                return false;
            }

            if (status.Status == "cancelled")
            {
                // Cancellation clears the job id in the same way as a failure.
                Status("งานแปลถูกยกเลิก", "คุณสามารถเริ่มงานแปลใหม่ได้", error: true);
                _jobId = null;
                return false;
            }

            await Task.Delay(2000, ct).ConfigureAwait(false);
        }

        Status("ใช้เวลาแปลนานเกินกำหนด", "ลองกลับมาตรวจสอบสถานะภายหลัง\nเครดิตที่จองไว้ยังอยู่กับงานนี้ — กด ยกเลิกงานนี้ เพื่อคืนเครดิต หรือ ติดตามงานต่อ", error: true);
        return false;
    }

    /// <summary>
    /// Raised when the credit balance may have changed: after a job start reserves credits, and
    /// when polling sees a finished job.
    /// </summary>
    public event Action? CreditsChanged;

    // Step 4: download the signed .tjp, replace the translated segments in the game's data files,
    // install the font plugin and any backend assets, then mark the job installed.
    public async Task<bool> InstallAsync(string manifestId, CancellationToken ct = default)
    {
        // The layout is read once into a local, so the rest of the install works on that snapshot.
        var layout = _layout;
        if (layout is null)
        {
            Status("ไม่พบ layout RPG Maker MZ", "กรุณาเปิดเกมแล้วลองใหม่อีกครั้ง", error: true);
            return false;
        }

        Status("กำลังดาวน์โหลดแพตช์ RPG Maker MZ...", "ระบบจะสำรองไฟล์ data/*.json เดิมก่อนติดตั้ง", busy: true);

        GamePatchBackendAssetBundleDto? assets;
        byte[] bytes;
        try
        {
            // The download needs an entitled response with a URL. The asset bundle from that
            // response is kept for the asset step that follows the data patch.
            var download = await _host.ApiClient.GetGamePatchDownloadAsync(manifestId, ct).ConfigureAwait(false);
            if (!download.Entitled || string.IsNullOrEmpty(download.DownloadUrl))
            {
                Status("ไม่มีสิทธิ์ดาวน์โหลดแพตช์ MZ", "ติดต่อทีมงาน", error: true);
                return false;
            }

            assets = download.Assets;
            bytes = await _host.ApiClient.FetchRawBytesAsync(download.DownloadUrl, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Status("ดาวน์โหลดแพตช์ MZ ไม่สำเร็จ", ex.Message, error: true);
            return false;
        }

        // The package is written to a downloads folder under the game's artifact root and named by
        // manifest id, so a repeat install of the same manifest overwrites the earlier file. It is
        // then read back for verification.
        var dlDir = Path.Combine(MacPatchJobs.ArtifactsRoot(_host, layout.GameRoot), "downloads");
        Directory.CreateDirectory(dlDir);
        var tjpPath = Path.Combine(dlDir, manifestId + ".tjp");
        await File.WriteAllBytesAsync(tjpPath, bytes, ct).ConfigureAwait(false);

        // TjpPackageReader decides validity. On failure, its status, message and optional detail
        // are shown, and nothing in the game folder is changed.
        var tjp = TjpPackageReader.Read(tjpPath, _log);
        if (!tjp.IsOk)
        {
            var reason = "ไฟล์แพตช์ MZ ไม่ผ่านการตรวจสอบ";
            Status(reason, $"{tjp.Status}: {tjp.Message}{(string.IsNullOrEmpty(tjp.Detail) ? "" : "\n" + tjp.Detail)}", error: true);
            return false;
        }

        var manifest = tjp.Manifest!;
        // Ordinal comparison, so only the exact engine and runtime strings are accepted.
        if (manifest.Game.Engine != "RPGMakerMZ" || manifest.Game.Runtime != "NWJS")
        {
            Status("ไฟล์แพตช์ระบุ engine/runtime ไม่ตรงกับ RPG Maker MZ",
                "engine=" + manifest.Game.Engine + " runtime=" + manifest.Game.Runtime, error: true);
            return false;
        }

        // Builds two views of the package: translated maps each segment id to its text, keeping
        // the last text when an id repeats, and entries rebuild a patch map for the apply service.
        // Operations without a segment id are skipped, a null translation becomes an empty string,
        // and an empty kind becomes text.
        var translated = new Dictionary<string, string>(StringComparer.Ordinal);
        var entries = new List<RpgMakerPayloadWriter.PatchMapEntry>();

        foreach (var fileOps in tjp.Patches.Files)
        {
            foreach (var op in fileOps.Operations)
            {
                if (string.IsNullOrEmpty(op.SegmentId))
                    continue;

                translated[op.SegmentId] = op.TranslatedText ?? string.Empty;
                // The JSON path comes from the operation's path, else its attribute, else
                // everything after the first colon of the segment id, else empty. For example, an
                // id a:b:c with neither field gives b:c.
                var part = op.JsonPath is { Length: > 0 }
                    ? op.JsonPath
                    : op.Attribute is { Length: > 0 }
                        ? op.Attribute
                        : op.SegmentId.Contains(':')
                            ? op.SegmentId[(op.SegmentId.IndexOf(':') + 1)..]
                            : string.Empty;

                entries.Add(new RpgMakerPayloadWriter.PatchMapEntry(
                    SegmentId: op.SegmentId,
                    File: fileOps.Path,
                    JsonPath: part ?? string.Empty,
                    Kind: string.IsNullOrEmpty(op.Kind) ? "text" : op.Kind,
                    SourceHash: op.SourceHash,
                    SourceText: op.SourceText ?? string.Empty));
            }
        }

        var font = manifest.Game.FontPatch;
        // The manifest's font name is percent-decoded and trimmed, falling back to FontFamily when
        // it is absent or empty. On systems other than Windows, the three listed Windows font
        // names are swapped for FontFamily.
        var fontFamily = font?.FontFamily is { Length: > 0 } ff ? Uri.UnescapeDataString(ff).Trim() : FontFamily;
        if (!OperatingSystem.IsWindows() &&
            (fontFamily == "Leelawadee UI" ||
             fontFamily == "Leelawadee" ||
             fontFamily == "Tahoma"))
        {
            fontFamily = FontFamily;
        }
        // A missing or non-positive size stays 0, which the success message reports as the game
        // default. Other sizes are clamped to 14 to 28, so 10 becomes 14, 32 becomes 28 and 20
        // stays 20.
        var declaredSize = font?.FontSize ?? 0;
        var fontSize = declaredSize <= 0 ? 0 : Math.Clamp(declaredSize, 14, 28);
        var fontPlan = RpgMakerFontPlanFactory.Resolve(useSelectedFont: true, fontFamily, FontFamily, _log);
        var pluginJs = RpgMakerFontPluginTemplate.Render(fontFamily, fontSize, _log);

        // The rebuilt document always enables the font patch, with the chosen family, the plan
        // mode and the size.
        var doc = new RpgMakerPayloadWriter.PatchMapDocument(
            "RPGMakerMZ", "NWJS", layout.GameRoot, entries.Count,
            new RpgMakerPayloadWriter.FontPatchMetadata(true, fontFamily, fontPlan.Mode, fontSize, 1.0),
            entries);

        RpgMakerPatchService.ApplyResult result;
        try
        {
            // Apply runs off the caller's thread. A thrown exception is reported to the backend as
            // rpgmaker_apply before the error status is shown. An unsuccessful result is reported
            // under its failed stage, or under post_install_validation when none is given.
            result = await Task.Run(() => new RpgMakerPatchService(_log).Apply(
                new RpgMakerPatchService.ApplyOptions(layout.GameRoot, doc, translated, pluginJs, fontFamily, fontSize)), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await ReportFailedAsync("rpgmaker_apply", ex.Message, manifestId).ConfigureAwait(false);
            Status("ติดตั้งแพตช์ MZ ไม่สำเร็จ", ex.Message, error: true);
            return false;
        }

        if (!result.Success)
        {
            await ReportFailedAsync(result.FailedStage ?? "post_install_validation",
                result.FailedFile + ": " + result.FailedMessage, manifestId)
                .ConfigureAwait(false);
            // The message says whether the service's rollback restored the original files.
            Status("ติดตั้งแพตช์ไม่สำเร็จ",
                "ไฟล์: " + (result.FailedFile ?? "(unknown)") +
                "\nสาเหตุ: " + (result.FailedMessage ?? $"replacements={result.TotalReplacements}") +
                (result.RollbackOk ? "\nระบบคืนค่าไฟล์เกมเดิมแล้ว" : "\n(การคืนค่าไฟล์เดิมล้มเหลวบางส่วน — โปรดตรวจสอบโฟลเดอร์เกม)"),
                error: true);
            return false;
        }

        // BackupDir is set only after a successful apply.
        BackupDir = result.BackupDir;

        // Backend assets are installed only after the data files are patched. An asset failure
        // returns false before the job is marked installed.
        if (BackendGamePatchAssetInstaller.HasInstallableAssets(assets))
        {
            var assetResult = await new BackendGamePatchAssetInstaller(_host.ApiClient, _log).InstallAsync(
                layout.GameRoot,
                assets,
                manifestId,
                ct).ConfigureAwait(false);
            if (!assetResult.Success)
            {
                Status("ติดตั้ง assets จาก backend ไม่สำเร็จ", assetResult.Message, error: true);
                return false;
            }
        }

        // Marking the job installed is best effort: a failure is logged as a warning, and the
        // install still counts as a success. The job id is cleared afterwards either way.
        if (_jobId is not null)
        {
            try { await _host.ApiClient.MarkPatchJobInstalledAsync(_jobId, ct).ConfigureAwait(false); }
            catch (Exception mx) { _log("[mark-installed] WARN " + mx.Message); }
        }

        _log($"[patch-install] success jobId={_jobId ?? "(none)"} engine=RPGMakerMZ replacements={result.TotalReplacements}");
        _jobId = null;

        Status("ติดตั้งแพตช์ RPG Maker MZ สำเร็จ",
            $"แทนที่ข้อความ {result.TotalReplacements:N0} จุด — backup ที่ {result.BackupDir}\n" +
            $"ใช้ฟอนต์ในเกม: {fontFamily}\n" +
            $"ขนาดตัวอักษรในเกม: {(fontSize <= 0 ? "(ค่าเริ่มต้นของเกม)" : fontSize.ToString())}",
            installed: true);
        return true;
    }

    /// <summary>
    /// Runs synchronously, outside RunBusy, and uses only the given layout's root. The result is
    /// stored and published as Status does, then returned to the caller.
    /// </summary>
    public PatchFlowStatus Restore(RpgMakerMzLayout layout)
    {
        var restore = new RpgMakerPatchRestoreService(_log).RestoreFromGameRoot(layout.GameRoot);
        var st = restore.Success
            ? new PatchFlowStatus("กู้คืนไฟล์เดิมสำเร็จ", $"{restore.Message} ({restore.FilesRestored} ไฟล์)")
            : new PatchFlowStatus("กู้คืนไม่สำเร็จ", restore.Message, IsError: true);
        LastStatus = st;
        StatusChanged?.Invoke(st);
        return st;
    }

    /// <summary>
    /// Best effort, and a no-op without a job id. Errors are logged rather than thrown, so they
    /// never replace the install error shown to the user.
    /// </summary>
    private async Task ReportFailedAsync(string reason, string message, string manifestId)
    {
        if (_jobId is null) return;
        try
        {
            await _host.ApiClient.ReportPatchInstallFailedAsync(_jobId,
                new ReportInstallFailedRequest(reason, message, manifestId, null, null, null)).ConfigureAwait(false);
        }
        catch (Exception ex) { _log("[mark-install-failed] WARN " + ex.Message); }
    }

    /// <summary>
    /// Prefers the app bundle found from the game root, so a game inside a bundle is titled by the
    /// bundle.
    /// </summary>
    private static string TitleRoot(RpgMakerMzLayout layout) =>
        MacGameInspector.FindBundle(layout.GameRoot) ?? layout.GameRoot;

    /// <summary>
    /// Returns the lower-case hex SHA-256 of the file's contents. A missing file or any read error
    /// yields a fixed string of 64 zero characters instead of an exception, so one bad file does
    /// not stop the patch-map upload.
    /// </summary>
    private static string FileSha256(string path)
    {
        try
        {
            if (!File.Exists(path)) return new string('0', 64);
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch { return new string('0', 64); }
    }
}
