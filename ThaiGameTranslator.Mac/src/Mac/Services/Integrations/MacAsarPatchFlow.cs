/*
 * Drives the macOS translation-patch pipeline for an Electron game whose scripts live in an
 * app.asar. The stages are: a scan (through a temporary symlinked Electron-shaped folder when
 * needed), a server cache check by source hash, a quote, a job start that reserves credits, and
 * chunked uploads of the patch map, cache hits and uncached segments, followed by polling and
 * installing the downloaded .tjp and backend assets. State carries between calls in instance
 * fields: ScanAndQuoteAsync fills _scan, _quote and _cacheHits, which TranslateAndInstallAsync and
 * RecoverAsync then rely on, while ResumeAsync needs only a job id and a folder. The four async
 * entry points run through RunBusy, which counts in-process runs and turns exceptions into status
 * updates. Progress and errors reach the client through StatusChanged and LastStatus, and a job
 * owned by another process is only displayed via ApplyTrackedJob.
 */
using System.Globalization;
using System.Text;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Core.Services.GamePatch.Models;
using ThaiGameTranslator.Core.Services.GamePatch.ScanArtifacts;
using ThaiGameTranslator.App.Services.GamePatch;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Full macOS patch pipeline: scan asar → quote → server cache check → job start →
/// upload patch map + cache hits + missing segments → poll → download &amp; install.
/// Runs the Core asar engines directly on the Mac-native files.
/// </summary>
public sealed class MacAsarPatchFlow
{
    /// <summary>
    /// Supplies the API client and the credit balance lookup, and is passed to
    /// MacPatchJobs.ArtifactsRoot to locate the scan artifacts and download folders.
    /// </summary>
    private readonly MacAppHost _host;
    /// <summary>
    /// Logger wrapped in the constructor so every message carries the same prefix.
    /// </summary>
    private readonly Action<string> _log;

    /// <summary>
    /// Folder whose app.asar gets patched. It is set by a scan, by ResumeAsync or by the self-test
    /// hook. InstallAsync and InstallAssetsAsync assume it is already set when they run.
    /// </summary>
    private string? _gameFolder;
    /// <summary>
    /// Result of the last scan. Its segments, hashes and counts feed the cache check, the quote and
    /// every upload.
    /// </summary>
    private GameScanResult? _scan;
    /// <summary>
    /// Reset to null at the start of each scan, so a scan that fails partway leaves
    /// TranslateAndInstallAsync refusing to start.
    /// </summary>
    private GamePatchQuoteResponse? _quote;
    /// <summary>
    /// Server job id for the current run. It is set on job start, recovery or resume, and cleared
    /// when the job fails, is cancelled or is installed, or when ClearJob is called. ReportAsync
    /// and the installed mark are skipped while it is null.
    /// </summary>
    private string? _jobId;
    // True only when re-attaching to an existing job (ResumeAsync). Then the local asar's hash is checked
    // against the job's source_app_asar_hash before installing, so a patch can never be applied to the
    // wrong game file. False for fresh runs (the quote already pinned the hash then).
    private bool _requireExactAsar;

    /// <summary>
    /// Number of RunBusy bodies in flight, changed only through Interlocked. Because it is a
    /// counter, overlapping runs keep IsRunningLocally true until the last one finishes.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Status produced by this process. The LastStatus getter returns the tracked job's status
    /// instead while a foreign job is active.
    /// </summary>
    private PatchFlowStatus? _lastStatus;
    // The current busy job as last read from the shared job file (null if there is none).
    private MacPatchJobProgress? _tracked;

    /// <summary>The current busy job, as last read from the shared job file. Null if there is none.</summary>
    public MacPatchJobProgress? TrackedJob => System.Threading.Volatile.Read(ref _tracked);

    /// <summary>
    /// True only when the tracked job from the shared file is active and no local run is going, so
    /// a live run in this process always takes precedence over the file's view.
    /// </summary>
    private bool TrackedActive
    {
        get
        {
            if (IsRunningLocally)
            {
                // There is already a live run in THIS process.
                return false;
            }
            // Read once into a local, so the null check and IsActive see the same object even if
            // ApplyTrackedJob swaps the field between them.
            var tracked = System.Threading.Volatile.Read(ref _tracked);
            return tracked is not null && tracked.IsActive;
        }
    }

    /// <summary>
    /// Called with the job last read from the shared job file. An active job owned by another
    /// process is surfaced as status (live progress); this flow never drives it.
    /// </summary>
    internal void ApplyTrackedJob(MacPatchJobProgress? job)
    {
        // The before and after values decide whether anything is raised. Going from one inactive
        // job to another (for example null to an inactive job), or any change during a local run,
        // raises nothing, though the job is still stored.
        var hadTracked = TrackedActive;
        System.Threading.Volatile.Write(ref _tracked, job);

        var hasTrackedNow = TrackedActive;
        if (!hadTracked && !hasTrackedNow) return;

        // Active now: raise the tracked job's own status. Active before but not now: raise a
        // non-busy, non-error status built from the job's header and message, falling back to a
        // fixed title and an empty body when job is null. The last constructor flag is true here,
        // whereas Status always passes false.
        StatusChanged?.Invoke(hasTrackedNow
            ? MacPatchJobs.TrackedStatus(job!)
            : new PatchFlowStatus(
                job?.HeaderPillLine1 ?? "แปลไฟล์เกม",
                job?.Message ?? string.Empty,
                false,
                false,
                null,
                false,
                true));
    }
    /// <summary>The game folder of the most recent scan, resume or check. Null until one ran.</summary>
    public string? GameFolder => _gameFolder;

    /// <summary>
    /// Called by the client when it switches games: forgets the current job.
    /// </summary>
    public void ClearJob() => _jobId = null;

    /// <summary>True only while a run is executing *in this process*.</summary>
    public bool IsRunningLocally => System.Threading.Volatile.Read(ref _busy) > 0;

    /// <summary>True while this process runs a patch job itself, or while an active job owned by another
    /// process is being tracked.</summary>
    public bool IsBusy => IsRunningLocally || TrackedActive;

    /// <summary>
    /// Raised for every status update, including polling ticks and asar apply progress. Handlers
    /// may run on a thread-pool thread, because callers use ConfigureAwait(false) and Task.Run.
    /// </summary>
    public event Action<PatchFlowStatus>? StatusChanged;
    /// <summary>Fires after a job reserved credits or completed, so the client can refresh its balance.</summary>
    public event Action? CreditsChanged;

    /// <summary>
    /// Set as soon as the quote call succeeds, and kept even when the following balance check
    /// fails. It is cleared at the start of the next scan.
    /// </summary>
    public GamePatchQuoteResponse? Quote => _quote;
    /// <summary>
    /// Copied into the parser options on each scan, so changing it affects only later scans.
    /// </summary>
    public bool TranslateSpeakerNames { get; set; } = true;
    /// <summary>
    /// Timestamped artifacts folder of the last scan whose artifacts were written successfully. It
    /// is left unchanged when writing fails.
    /// </summary>
    public string? ScanFolder { get; private set; }
    public PatchFlowStatus? LastStatus
    {
        get => TrackedActive ? MacPatchJobs.TrackedStatus(_tracked!) : _lastStatus;
        private set => _lastStatus = value;
    }
    /// <summary>
    /// Prefers the local job id. It falls back to the tracked job's id only while that job is
    /// active and no local run is going.
    /// </summary>
    public string? ActiveJobId => _jobId ?? (TrackedActive ? _tracked!.JobId : null);

    public MacAsarPatchFlow(MacAppHost host, Action<string> log)
    {
        _host = host;
        // Adds the integrations tag to every log line this flow writes.
        _log = msg => log("[mac-integrations] " + msg);
    }

    /// <summary>
    /// Single status sink: it logs the title and error flag, stores the status in LastStatus and
    /// raises StatusChanged. The final constructor flag is always false on this path.
    /// </summary>
    private void Status(string title, string body, bool error = false, bool busy = false, double? progress = null, bool installed = false)
    {
        _log($"[patch-ui] engine=asar title=\"{title}\" error={error}");
        var status = new PatchFlowStatus(title, body, error, busy, progress, installed, false);
        LastStatus = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>Execute a local patch run behind the busy/status envelope. Failures and cancellations
    /// are surfaced as a status update instead of an unobserved task fault.</summary>
    private async Task<bool> RunBusy(Func<Task<bool>> body)
    {
        // Incremented before the body starts, so IsRunningLocally is already true when the body
        // posts its first status.
        System.Threading.Interlocked.Increment(ref _busy);
        try
        {
            return await body().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any awaited call, including the two-second polling delay, ends up
            // here. It is shown as an error status, so callers only ever see false.
            Status(
                "ยกเลิกแล้ว",
                "หยุดการทำงานแล้ว",
                error: true,
                busy: false,
                progress: null,
                installed: false);
            return false;
        }
        catch (Exception ex)
        {
            // Any other exception the body doesn't handle itself is reported with its type name
            // and message, so the returned task never faults.
            Status(
                "เกิดข้อผิดพลาด",
                $"{ex.GetType().Name}: {ex.Message}",
                error: true,
                busy: false,
                progress: null,
                installed: false);
            return false;
        }
        finally
        {
            // Decrementing in finally keeps the counter balanced on every exit path, including the
            // two catch blocks.
            System.Threading.Interlocked.Decrement(ref _busy);
        }
    }

    /// <summary>
    /// Resolve the folder to patch for a game. For an .app bundle with
    /// Contents/Resources/app.asar that is the bundle's Contents folder; otherwise the content
    /// folder or the game path, whichever holds an app.asar.
    /// </summary>
    public static string? GameFolderFor(MacGameInfo game)
    {
        // The bundle is checked first. For example, a bundle at /Games/X.app containing
        // Contents/Resources/app.asar yields /Games/X.app/Contents, where FindAppAsar later finds
        // Resources/app.asar.
        var bundle = game.BundlePath;
        if (bundle is not null
            && File.Exists(Path.Combine(bundle, "Contents", "Resources", "app.asar")))
        {
            return Path.Combine(bundle, "Contents");
        }

        // Otherwise ContentFolder is tried before Path. The first non-empty one holding
        // resources/app.asar or Resources/app.asar wins, and the result is null when neither does.
        foreach (var candidate in new[] { game.ContentFolder, game.Path })
        {
            if (!string.IsNullOrEmpty(candidate) && FindAppAsar(candidate!) is not null)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Ready-to-scan root for the patcher. A folder that already looks like an Electron install
    /// is scanned as is. Otherwise, when an app.asar is found, a temporary Electron-shaped view
    /// is prepared with a symlink to it, so the normal Core scanner runs unchanged.
    /// </summary>
    private (string SourceFolder, string? ShimRoot) ScanFolderFor(string gameFolder)
    {
        // A folder the Core scanner already accepts as an Electron install is scanned directly
        // with no shim.
        var scanner = new GamePatchScanner();
        if (scanner.LooksLikeElectronInstall(gameFolder))
        {
            return (gameFolder, null);
        }

        // Without an asar there is nothing to link, so the original folder is scanned and the
        // scanner reports the problem itself.
        var validAsar = FindAppAsar(gameFolder);
        if (validAsar is null)
        {
            return (gameFolder, null);
        }

        // Each scan gets its own temp root, named after the first eight hex characters of a new
        // GUID, so shims don't collide. The caller deletes the root after scanning.
        var shimRoot = Path.Combine(
            Path.GetTempPath(),
            "tgt-asar-shim",
            Guid.NewGuid().ToString("N")[..8]);

        try
        {
            // The shim folder is named after the bundle file without its extension, or else after
            // the folder's last segment. TrimEnd strips a trailing slash, which would otherwise
            // make GetFileName return an empty string.
            var bundleName = MacGameInspector.FindBundle(gameFolder) is { } fileName
                ? Path.GetFileNameWithoutExtension(fileName)
                : Path.GetFileName(gameFolder.TrimEnd('/'));

            var shimContents = Path.Combine(shimRoot, bundleName);
            // The resulting layout is <root>/<name>/resources/app.asar plus <name>/icudtl.dat. The
            // asar is a symlink, so no game data is copied.
            Directory.CreateDirectory(Path.Combine(shimContents, "resources"));

            File.CreateSymbolicLink(
                Path.Combine(shimContents, "resources", "app.asar"),
                validAsar);

            // Link the adjacent ICU data when it exists, otherwise write an empty placeholder.
            var icu = Path.Combine(
                gameFolder,
                "Frameworks",
                "Electron Framework.framework",
                "Resources",
                "icudtl.dat");
            if (File.Exists(icu))
            {
                File.CreateSymbolicLink(Path.Combine(shimContents, "icudtl.dat"), icu);
            }
            else File.WriteAllBytes(Path.Combine(shimContents, "icudtl.dat"), []);

            _log($"[patch-scan] macos_electron_shim folder={shimContents} asar={validAsar}");
            return (shimContents, shimRoot);
        }
        catch (Exception ex)
        {
            // Any failure while building the shim falls back to scanning the game folder directly,
            // after the partial shim has been removed.
            _log($"[patch-scan] shim_failed {ex.Message}");
            DeleteShim(shimRoot);
            return (gameFolder, null);
        }
    }

    /// <summary>
    /// Deletes the shim tree recursively; the asar and ICU entries inside are symlinks. Missing
    /// roots are ignored and delete failures are only logged.
    /// </summary>
    private void DeleteShim(string? shimRoot)
    {
        if (shimRoot is null || !Directory.Exists(shimRoot)) return;
        try
        {
            Directory.Delete(shimRoot, recursive: true);
            _log($"[patch-scan] macos_electron_shim_deleted folder={shimRoot}");
        }
        catch (Exception ex)
        {
            _log($"[patch-scan] shim_delete_failed {ex.Message}");
        }
    }

    /// <summary>Temp shim root of the most recent scan, or null when the game folder was scanned directly.</summary>
    internal string? LastShimRoot { get; private set; }

    /// <summary>`&lt;folder&gt;/resources/app.asar` (or `Resources/app.asar`) if present, else null.</summary>
    public static string? FindAppAsar(string gameFolder)
    {
        // Lowercase resources is tried before Resources. On a case-insensitive volume both paths
        // resolve to the same file, and the lowercase form is the one returned.
        foreach (var sub in new[] { "resources/app.asar", "Resources/app.asar" })
        {
            var candidate = Path.Combine(gameFolder, sub);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Public scan entry, which always quotes. RecoverAsync calls the core with quote set to false
    /// instead.
    /// </summary>
    public Task<bool> ScanAndQuoteAsync(string gameFolder, string styleId, CancellationToken ct = default)
        => RunBusy(() => ScanAndQuoteCoreAsync(gameFolder, styleId, ct, quote: true));

    private async Task<bool> ScanAndQuoteCoreAsync(
        string gameFolder, string styleId, CancellationToken ct, bool quote = true)
    {
        // Clearing the quote and the exact-asar flag up front keeps a scan that fails midway from
        // leaving a stale quote for TranslateAndInstallAsync.
        _gameFolder = gameFolder;
        _quote = null;
        _requireExactAsar = false; // fresh run, not a resume
        Status("กำลังอ่านไฟล์เกม...", "การวิเคราะห์ไฟล์เกมไม่ใช้เครดิต", busy: true);

        string? shimRoot = null;
        string scanFolder;
        try
        {
            (scanFolder, shimRoot) = ScanFolderFor(gameFolder);
            // Holds only the path; the shim folder itself is deleted in the finally below.
            LastShimRoot = shimRoot;
            // The scan runs on the thread pool. The token passed to Task.Run only prevents the
            // scan from starting; it does not stop a scan already running.
            _scan = await Task.Run(
                () => new GamePatchScanner(logger: _log).Scan(
                    scanFolder, new KsScenarioParser.ParseOptions(TranslateSpeakerNames)),
                ct);
        }
        catch (AsarReadException ex)
        {
            // Turns the reader's error code into a user message. The raw code is appended as well,
            // so unmapped codes remain visible in the status.
            var reason = ex.Code switch
            {
                "file_not_found" => "ไม่พบไฟล์ app.asar ที่โฟลเดอร์เกมนี้",
                "malformed_pickle" => "ไม่สามารถอ่าน app.asar ได้ ไฟล์อาจถูกแพ็กด้วยรูปแบบพิเศษหรือเสียหาย",
                "io_error" => "เปิดไฟล์ app.asar ไม่สำเร็จ (สิทธิ์การอ่านหรือไฟล์ถูกใช้งานอยู่)",
                _ => "อ่านไฟล์ app.asar ไม่สำเร็จ",
            };
            Status("อ่านไฟล์เกมไม่สำเร็จ", reason + "\ncode=" + ex.Code, error: true);
            return false;
        }
        catch (Exception ex)
        {
            Status("สแกนไฟล์เกมไม่สำเร็จ", ex.Message, error: true);
            return false;
        }
        finally
        {
            // Removes the shim whether the scan returned or threw, including the asar read errors
            // handled above.
            DeleteShim(shimRoot);
        }

        // A scan result outside the supported patch mode stops here, before any server call is
        // made.
        if (!_scan.PatchModeSupported)
        {
            Status("ไม่รองรับเกมนี้", "ระบบรองรับเฉพาะเกม Electron + TyranoScript ขณะนี้", error: true);
            return false;
        }
        // Zero scenario files or zero translatable segments also stop the run, since there would
        // be nothing to quote or upload.
        if (_scan.ScenarioFileCount <= 0 || _scan.TranslatableSegmentCount <= 0)
        {
            Status(
                "ไม่พบข้อความที่แปลได้ในไฟล์เกม",
                "โปรแกรมพบว่าเป็น Electron / TyranoScript แต่ยังอ่านบทพูดจากไฟล์ .ks ไม่สำเร็จ",
                error: true);
            return false;
        }
        // The write preflight runs only when quoting. A recovery rescan (quote false) skips it.
        if (quote && !EnsureAsarWritable("quote")) return false;

        // Best-effort scan artifacts for troubleshooting.
        try
        {
            // Writes the payload and patch map into a scans folder named by local time to the
            // second. Any failure here is only logged and the flow continues.
            var artifactsRoot = MacPatchJobs.ArtifactsRoot(_host, gameFolder);
            var scanDir = Path.Combine(
                artifactsRoot,
                "scans",
                DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(scanDir);
            var allSegments = _scan.ScenarioFiles.SelectMany(f => f.Segments);
            TranslationPayloadWriter.Write(
                Path.Combine(scanDir, "translation_payload.jsonl"),
                allSegments);
            PatchMapWriter.Write(
                Path.Combine(scanDir, "patch_map.json"),
                _scan.ScenarioFiles,
                _scan.ParserVersion,
                appAsarHash: _scan.AppAsarHash,
                fileListHash: _scan.FileListHash);
            ScanFolder = scanDir;
        }
        catch (Exception artifactEx)
        {
            _log($"[patch-scan-artifacts] WARN {artifactEx.Message}");
        }

        Status("กำลังตรวจสอบ cache บนเซิร์ฟเวอร์...", "ส่งเฉพาะแฮชเท่านั้น ไม่มีข้อความต้นฉบับ", busy: true);
        // The cache check sends one item per distinct SourceHash, taken from the first segment
        // with that hash, in requests of 500. For example, 1,200 distinct hashes make three
        // requests of 500, 500 and 200.
        var all = _scan.ScenarioFiles.SelectMany(f => f.Segments).ToList();
        var distinct = all.GroupBy(s => s.SourceHash, StringComparer.Ordinal).Select(g => g.First())
            .Select(s => new GamePatchCacheCheckItem(
                s.SourceHash, s.CharCount, Wire(s.Type), s.SegmentId))
            .ToList();

        // A hit may carry text, a variant id, both or neither. TryAdd keeps the first value seen
        // for each hash across all batches.
        var cachedText = new Dictionary<string, string>(StringComparer.Ordinal);
        var cachedVariant = new Dictionary<string, string>(StringComparer.Ordinal);
        var cached = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            for (var i = 0; i < distinct.Count; i += 500)
            {
                var res = await _host.ApiClient.GamePatchCacheCheckAsync(
                    new GamePatchCacheCheckRequest(
                        _scan.AppAsarHash, "th", styleId, distinct.Skip(i).Take(500).ToList()),
                    ct).ConfigureAwait(false);
                foreach (var h in res.Hits)
                {
                    cached.Add(h.SourceHash);
                    if (!string.IsNullOrEmpty(h.TranslatedText))
                        cachedText.TryAdd(h.SourceHash, h.TranslatedText);
                    if (!string.IsNullOrEmpty(h.TranslationVariantId))
                        cachedVariant.TryAdd(h.SourceHash, h.TranslationVariantId);
                }
            }
        }
        catch (Exception ex)
        {
            Status("ไม่สามารถวิเคราะห์ไฟล์เกมได้", ex.Message, error: true);
            return false;
        }

        // The counts cover every segment, duplicates included. A cached hash that appears five
        // times adds five to cachedSeg and five times its characters to cachedChars.
        var cachedSeg = 0; var cachedChars = 0; var missingSeg = 0; var missingChars = 0;
        // Rebuilt with one item per segment, so a repeated hash yields several items with
        // different SegmentIds. A hit with neither text nor variant counts as cached but produces
        // no item.
        _cacheHits = [];
        foreach (var s in all)
        {
            if (cached.Contains(s.SourceHash)) { cachedSeg++; cachedChars += s.CharCount; }
            else { missingSeg++; missingChars += s.CharCount; }

            if (cached.Contains(s.SourceHash))
            {
                cachedText.TryGetValue(s.SourceHash, out var text);
                cachedVariant.TryGetValue(s.SourceHash, out var variant);
                if (!string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(variant))
                {
                    _cacheHits.Add(new GamePatchJobCacheHitItem(
                        s.SegmentId, s.SourceHash, text ?? string.Empty,
                        string.IsNullOrEmpty(variant) ? null : variant));
                }
            }
        }

        // A recovery rescan stops here with _scan and _cacheHits ready for upload, and requests no
        // quote.
        if (!quote)
        {
            _log($"[patch-recovery-ui] rescan_done engine=asar segments={all.Count} cached={cachedSeg} missing={missingSeg}");
            return true;
        }

        Status("กำลังคำนวณเครดิต...", "ขอใบเสนอราคาจากเซิร์ฟเวอร์ (ไม่หักเครดิต)", busy: true);
        try
        {
            // The summary's final figure is raw file characters minus translatable characters,
            // floored at zero. For example, 10,000 raw and 7,500 source give 2,500.
            _quote = await _host.ApiClient.GamePatchQuoteAsync(
                new GamePatchQuoteRequest(
                    _scan.AppAsarHash, _scan.Engine, _scan.Runtime,
                    _scan.AppAsarHash, _scan.FileListHash,
                    styleId, "th", _scan.DetectedTitle, _scan.GameKey,
                    new GamePatchQuoteScanSummary(
                        _scan.ScenarioFileCount, _scan.TranslatableSegmentCount,
                        cachedSeg, missingSeg, _scan.TotalSourceChars, cachedChars,
                        missingChars, _scan.RawFileCharsTotal,
                        Math.Max(0, _scan.RawFileCharsTotal - _scan.TotalSourceChars))),
                ct).ConfigureAwait(false);
        }
        catch (ApiException ex)
        {
            // The INVALID_SCAN_HASH code gets its own title; every other API error shares a
            // generic one.
            Status(ex.Code == "INVALID_SCAN_HASH" ? "ข้อมูลสแกนไฟล์เกมไม่สมบูรณ์" : "เซิร์ฟเวอร์ตอบกลับว่าผิดพลาด", ex.Message ?? "", error: true);
            return false;
        }
        catch (Exception ex)
        {
            Status("ไม่สามารถวิเคราะห์ไฟล์เกมได้", ex.Message, error: true);
            return false;
        }

        _log($"[patch-quote] engine=asar quoteId={_quote.QuoteId} final={_quote.FinalCredits} missingChars={_quote.MissingChars} cachedChars={_quote.CachedChars}");

        // An unreadable balance (null) doesn't block the run; only a known balance below
        // FinalCredits does. For example, 900 against 1,200 fails here.
        var balance = await _host.TryGetCreditBalanceAsync(ct).ConfigureAwait(false);
        if (balance is { } bal && bal < _quote.FinalCredits)
        {
            Status("เครดิตไม่เพียงพอ",
                $"ต้องใช้ {_quote.FinalCredits:N0} เครดิต — คงเหลือ {bal:N0} เครดิต", error: true);
            return false;
        }

        var dupNote = "ยังไม่มีแพตช์โหมดนี้";
        // A locked quote states the fixed charge taken when the job starts, while an unlocked one
        // describes charging by use with the remainder returned.
        var lockNote = _quote.IsLocked
            ? $"ราคานี้ถูกล็อกแล้วหลังการวิเคราะห์\nระบบจะหัก {_quote.FinalCredits:N0} เครดิตเมื่อเริ่มสร้างแพตช์"
            : "ระบบจะหักตามการใช้งานจริง และคืนเครดิตส่วนที่เหลือให้อัตโนมัติ";
        // The quote summary is posted as a non-busy, non-error status, and returning true tells
        // the client a quote is ready to accept.
        Status(dupNote, string.Join("\n", new[]
        {
            lockNote,
            $"ไฟล์ทั้งหมด: {_scan.ScenarioFileCount:N0} ไฟล์",
            $"ข้อความที่แปลได้: {_scan.TotalSourceChars:N0} ตัวอักษร (มีในระบบแล้ว {cachedChars:N0} / ต้องแปลใหม่ {missingChars:N0})",
            $"ค่าใช้จ่าย: {_quote.FinalCredits:N0} เครดิต (พื้นฐาน {_quote.BaseCredits:N0} + ค่าบริการ {_quote.PlatformFeeCredits:N0})",
            $"ใบเสนอราคา: {_quote.QuoteId} — หมดอายุ {_quote.ExpiresAt}",
        }));
        return true;
    }

    /// <summary>
    /// Maps segment types to their wire names. Anything not listed, including Narration, is sent as
    /// narration.
    /// </summary>
    private static string Wire(Core.Services.GamePatch.Models.SegmentType t) => t switch
    {
        Core.Services.GamePatch.Models.SegmentType.SpeakerName => "speaker_name",
        Core.Services.GamePatch.Models.SegmentType.ChoiceText => "choice_text",
        Core.Services.GamePatch.Models.SegmentType.VisibleUiText => "visible_ui_text",
        Core.Services.GamePatch.Models.SegmentType.Dialogue => "dialogue",
        _ => "narration",
    };

    /// <summary>
    /// Second step after ScanAndQuoteAsync; it needs the scan, quote and folder from that call to
    /// still be set.
    /// </summary>
    public Task<bool> TranslateAndInstallAsync(string styleId, CancellationToken ct = default)
        => RunBusy(() => TranslateAndInstallCoreAsync(styleId, ct));

    private async Task<bool> TranslateAndInstallCoreAsync(string styleId, CancellationToken ct)
    {
        // A fresh run relies on the hash the quote was built from, so the post-download asar hash
        // comparison stays off.
        _requireExactAsar = false;
        // Any missing piece is treated as an expired quote, and the user is asked to analyse the
        // game again.
        if (_scan is null || _quote is null || _gameFolder is null)
        {
            Status("ใบเสนอราคาหมดอายุ", "กรุณาวิเคราะห์ไฟล์เกมใหม่อีกครั้ง", error: true);
            return false;
        }

        // The write checks must pass BEFORE any credits get reserved.
        if (!EnsureAsarWritable("before_payment")) return false;

        Status("กำลังเริ่มงานแปล...", "ระบบจะจองเครดิตและคืนส่วนที่ไม่ได้ใช้เมื่อเสร็จ", busy: true);
        try
        {
            // Starting the job from the quote id is the step that reserves credits. The returned
            // id drives every later upload and poll.
            var start = await _host.ApiClient.GamePatchJobsStartAsync(
                new GamePatchJobStartRequest(_quote.QuoteId), ct).ConfigureAwait(false);
            _jobId = start.JobId;
            _log($"[jobs-start] engine=asar jobId={_jobId} reserved={start.ReservedCredits}");
            CreditsChanged?.Invoke(); // a new job just reserved credits -- refresh the header balance
        }
        catch (ApiException ex) when (ex.Code == "ACTIVE_PATCH_JOB_EXISTS")
        {
            // An already active job on the account blocks a new one. Unlike failures after the job
            // starts, this message carries no reserved-credits note.
            Status("คุณมีงานแปลไฟล์เกมที่กำลังดำเนินการอยู่", "กรุณารอให้งานนี้เสร็จ หรือยกเลิกก่อนเริ่มเกมใหม่", error: true);
            return false;
        }
        catch (Exception ex)
        {
            Status("เริ่มงานแปลไม่สำเร็จ", ex.Message, error: true);
            return false;
        }

        return await UploadArtifactsAndPollAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Cache hits of the last scan, appended to the job after the patch map.</summary>
    private List<GamePatchJobCacheHitItem> _cacheHits = [];

    /// <summary>
    /// Re-attaches a fresh scan to an existing job: rescan without quoting, compare titles, then
    /// upload and poll exactly like a fresh run.
    /// </summary>
    public Task<bool> RecoverAsync(string jobId, string? jobGameTitle, string gameFolder, string styleId,
        CancellationToken ct = default)
        => RunBusy(async () =>
        {
            _log($"[patch-recovery-ui] enter_recovery_mode engine=asar jobId={jobId} folder={gameFolder}");
            _requireExactAsar = false;
            if (!await ScanAndQuoteCoreAsync(gameFolder, styleId, ct, quote: false).ConfigureAwait(false))
                return false;

            var scan = _scan;
            // The title check runs only when a job title is given, the scan has a game key, and
            // the titles differ ignoring case. A job title that contains the detected one still
            // passes, so "Foo Deluxe" against "Foo" is accepted, and a null detected title becomes
            // empty, which any title contains.
            if (scan is not null
                && !string.IsNullOrWhiteSpace(jobGameTitle)
                && !string.IsNullOrEmpty(scan.GameKey)
                && !string.Equals(jobGameTitle, scan.DetectedTitle, StringComparison.OrdinalIgnoreCase))
            {
                if (!jobGameTitle.Contains(scan.DetectedTitle ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    _log($"[patch-recovery-ui] game_mismatch jobGameTitle={jobGameTitle} scanDetectedTitle={scan.DetectedTitle} scanGameKey={scan.GameKey}");
                    Status("โฟลเดอร์เกมนี้ไม่ตรงกับงานแปลเดิม",
                        "กรุณาเลือกโฟลเดอร์เกมที่ใช้สร้างงานนี้",
                        error: true);
                    return false;
                }
            }

            // The job id is assigned only after the checks pass, so a mismatch leaves any earlier
            // _jobId untouched.
            _jobId = jobId;
            Status("กำลังส่งข้อมูลสำหรับงานเดิม...", "กำลังอัปโหลด patch-map", busy: true);
            _log("[patch-recovery-upload] patch_map_upload_start jobId=" + jobId);
            return await UploadArtifactsAndPollAsync(ct).ConfigureAwait(false);
        });

    /// <summary>
    /// Shared by fresh runs and recovery. It uploads the patch map, then the cache hits, then
    /// batches of uncached segments, then sends the completion call and polls. Every failure status
    /// here carries ReservedNote, because the job already exists.
    /// </summary>
    private async Task<bool> UploadArtifactsAndPollAsync(CancellationToken ct)
    {
        if (_scan is null || _jobId is null)
        {
            Status(
                "ข้อมูลสแกนไฟล์เกมไม่สมบูรณ์",
                "กรุณาวิเคราะห์ไฟล์เกมใหม่อีกครั้ง" + ReservedNote,
                error: true);
            return false;
        }

        try
        {
            // Chunk the file list (not the segments) to keep each request body small.
            const int MaxChunkBytes = 200 * 1024;
            var chunk = new List<GamePatchJobPatchMapFile>();
            var chunkBytes = 0;
            foreach (var f in _scan.ScenarioFiles)
            {
                // Request size is estimated rather than measured: 200 bytes per file plus 220 per
                // segment. A file with 100 segments counts as 22,200 bytes, so nine such files fit
                // under 200 KiB and the tenth triggers a flush.
                var approx = 200 + (f.Segments.Count * 220);
                // A flush happens only when the chunk already holds something. A single file over
                // the limit therefore goes out alone in its own chunk.
                if (chunkBytes + approx > MaxChunkBytes && chunk.Count > 0)
                {
                    await FlushChunkAsync().ConfigureAwait(false);
                }
                chunk.Add(new GamePatchJobPatchMapFile(
                    f.Path,
                    f.FileHash,
                    f.Segments.Select(
                        s => new GamePatchJobPatchMapSegment(
                            s.SegmentId,
                            s.SourceHash,
                            PatchMapWriter.ReplaceModeToWire(s.ReplaceMode),
                            s.AnchorBeforeHash,
                            s.AnchorAfterHash)).ToList()));
                chunkBytes += approx;
            }
            // Sends the last partial chunk; an empty chunk sends no request.
            await FlushChunkAsync().ConfigureAwait(false);

            async Task FlushChunkAsync()
            {
                if (chunk.Count == 0) return;
                // Sends a copy of the list, because the chunk is cleared and refilled after the
                // call returns.
                await _host.ApiClient.GamePatchJobsAppendPatchMapChunkAsync(
                    _jobId,
                    new GamePatchJobPatchMapRequest(chunk.ToList()),
                    ct).ConfigureAwait(false);
                chunk.Clear();
                chunkBytes = 0;
            }
        }
        catch (Exception ex)
        {
            Status("ส่งข้อมูลแผนที่แพตช์ไม่สำเร็จ", "ลองอีกครั้งหรือเลือกโฟลเดอร์เกมเดิมเพื่อสแกนใหม่\n" + ex.Message + ReservedNote, error: true);
            return false;
        }

        try
        {
            // Cache hits are sent in slices of 500, only after the whole patch map has been
            // uploaded.
            for (var off = 0; off < _cacheHits.Count; off += 500)
            {
                var slice = _cacheHits.Skip(off).Take(500).ToList();
                await _host.ApiClient.GamePatchJobsAppendCacheHitsAsync(
                    _jobId,
                    new GamePatchJobCacheHitsRequest(slice),
                    ct).ConfigureAwait(false);
            }
            // Segments whose hash isn't in the cache-hit set are uploaded as source text. A hash
            // the server reported as cached but with neither text nor variant has no hit item, so
            // it is uploaded here as well.
            var cachedHashes = new HashSet<string>(
                _cacheHits.Select(h => h.SourceHash),
                StringComparer.Ordinal);

            var missing = _scan.ScenarioFiles.SelectMany(f => f.Segments)
                .Where(s => !cachedHashes.Contains(s.SourceHash))
                .ToList();

            // A batch is closed before adding a segment would pass any of three limits: 500
            // segments, 4,000 characters or an estimated 256 KiB.
            const int MaxBatchSegments = 500;
            const int MaxBatchChars = 4000;
            const int MaxBatchBytes = 256 * 1024;

            var batchIndex = 0;
            var pending = new List<GamePatchJobBatchItem>();
            var pendingChars = 0;
            var pendingBytes = 0;
            var sent = 0;

            Task FlushPendingAsync() => FlushPendingCoreAsync();

            async Task FlushPendingCoreAsync()
            {
                if (pending.Count == 0) return;
                // Batches are numbered from 0 in upload order. The progress counter adds the
                // server's accepted count, not the number of items sent.
                var batchResult = await _host.ApiClient.GamePatchJobsUploadBatchAsync(
                    _jobId,
                    new GamePatchJobBatchRequest(
                        batchIndex,
                        pending.ToList(),
                        null),
                    ct).ConfigureAwait(false);
                sent += batchResult.Accepted;
                batchIndex++;
                pending.Clear();
                pendingChars = 0;
                pendingBytes = 0;
                Status("กำลังอัปโหลดข้อความที่ต้องแปล...", $"ส่งแล้ว {sent:N0}/{missing.Count:N0} บรรทัด", busy: true);
            }

            foreach (var s in missing)
            {
                // Estimated bytes are 128 plus the UTF-8 length of the text. For example, 30 Thai
                // characters take 90 bytes, giving 218.
                var approx = 128 + Encoding.UTF8.GetByteCount(s.SourceText);
                var wouldExceed =
                    pending.Count + 1 > MaxBatchSegments
                    || pendingChars + s.CharCount > MaxBatchChars
                    || pendingBytes + approx > MaxBatchBytes;
                // When pending is empty the flush returns at once, so a single segment over a
                // limit (say 5,000 characters) is still added and ends up alone in its batch.
                if (wouldExceed)
                {
                    await FlushPendingAsync().ConfigureAwait(false);
                }
                pending.Add(new GamePatchJobBatchItem(
                    s.SegmentId,
                    s.SourceHash,
                    s.SourceText,
                    s.CharCount,
                    Wire(s.Type),
                    new GamePatchAnalyzeContextDto(
                        s.Context.Speaker,
                        s.Context.File,
                        s.Context.Line,
                        null, null, null)));
                pendingChars += s.CharCount;
                pendingBytes += approx;
            }
            // Sends the final partial batch, if any.
            await FlushPendingAsync().ConfigureAwait(false);

            // Tells the server no more batches follow; polling starts only after this call
            // succeeds.
            await _host.ApiClient.GamePatchJobsBatchesCompleteAsync(_jobId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Status("ส่งข้อความที่ต้องแปลไม่สำเร็จ", ex.Message + ReservedNote, error: true);
            return false;
        }

        // Polls for up to 20 minutes, with the scanned asar hash passed as the fallback manifest
        // id.
        return await PollAndInstallAsync(TimeSpan.FromMinutes(20), _scan.AppAsarHash, ct).ConfigureAwait(false);
    }

    /// <summary>Re-attach to an existing running/ready job: polls it to completion and installs. The local
    /// app.asar must match the job's source hash before the patch is applied.</summary>
    public Task<bool> ResumeAsync(string jobId, string gameFolder, CancellationToken ct = default)
        => RunBusy(async () =>
        {
            // No scan runs here, so _scan and _cacheHits keep whatever an earlier scan left.
            _jobId = jobId;
            _gameFolder = gameFolder;
            _requireExactAsar = true; // re-attaching: the local asar MUST be byte-identical to the job's manifest
            _log("[active-job] resume engine=asar jobId=" + jobId + " folder=" + gameFolder);
            // No fallback manifest id is given, so the job itself must report one before anything
            // can be installed.
            return await PollAndInstallAsync(TimeSpan.FromMinutes(20), fallbackManifestId: null, ct).ConfigureAwait(false);
        });

    /// <param name="budget">Time budget for polling the job.</param>
    /// <param name="fallbackManifestId">Used when job.patch_manifest_id is absent.</param>
    private async Task<bool> PollAndInstallAsync(
        TimeSpan budget, string? fallbackManifestId, CancellationToken ct)
    {
        // Wall-clock deadline set on entry. The loop returns as soon as the job finishes, so
        // download and install time are not counted against it.
        var deadline = DateTime.UtcNow + budget;

        while (DateTime.UtcNow < deadline)
        {
            GamePatchJobStatus job;
            try
            {
                // Only ApiException is handled here. Other exceptions, including cancellation,
                // propagate to RunBusy.
                job = await _host.ApiClient.GetGamePatchJobAsync(_jobId!, ct).ConfigureAwait(false);
            }
            catch (ApiException ex)
            {
                Status("ขอสถานะงานไม่สำเร็จ", (ex.Message ?? "") + ReservedNote, error: true);
                return false;
            }

            // Progress is clamped to 0–100 and then scaled, so 150 becomes 1.0 and -5 becomes 0.0.
            var fraction = Math.Clamp(job.ProgressPercent, 0, 100) / 100.0;
            Status("กำลังแปลและสร้างแพตช์",
                $"แปลแล้ว {job.TranslatedCount}/{job.TotalSegments} — {job.ProgressPercent}%",
                busy: true, progress: fraction);

            // Any of the three finished states leads to download and install, and the client is
            // told to refresh its balance first.
            if (job.Status is "completed" or "ready_to_install" or "installed")
            {
                CreditsChanged?.Invoke();
                // The job's manifest id wins; the fallback is used only when the job reports none.
                var manifestId = job.PatchManifestId ?? fallbackManifestId;
                if (string.IsNullOrEmpty(manifestId))
                {
                    Status("ไม่พบรหัส manifest ของแพตช์", "กรุณาลองดาวน์โหลดอีกครั้ง", error: true);
                    return false;
                }

                var dl = await _host.ApiClient.GetGamePatchDownloadAsync(manifestId, ct).ConfigureAwait(false);
                // Continues only when entitled and there is either a patch URL or installable
                // backend assets.
                if (!dl.Entitled
                    || (dl.DownloadUrl is null
                        && !BackendGamePatchAssetInstaller.HasInstallableAssets(dl.Assets)))
                {
                    Status("ไม่มีสิทธิ์ดาวน์โหลดแพตช์ที่เพิ่งสร้าง", "ติดต่อผู้ดูแลระบบ", error: true);
                    return false;
                }

                return await InstallAsync(dl.DownloadUrl, dl.Assets, manifestId, ct).ConfigureAwait(false);
            }

            // Failed and cancelled both end the run and clear the job id. The error text prefers
            // Error, then ErrorMessage, then a default, and a refund line is added only for a
            // positive refund.
            if (job.Status == "failed")
            {
                var refundNote = job.RefundedCredits > 0
                    ? $"\nระบบคืนเครดิต {job.RefundedCredits:N0} แล้ว"
                    : string.Empty;
                Status("แปลล้มเหลว", ((job.Error ?? job.ErrorMessage) ?? "ดูรายละเอียดในประวัติงาน") + refundNote, error: true);
                _jobId = null;
                return false;
            }
            if (job.Status == "cancelled")
            {
                Status("งานแปลถูกยกเลิก", "คุณสามารถเริ่มงานแปลใหม่ได้", error: true);
                _jobId = null;
                return false;
            }

            // The delay honours the token, so cancelling between polls ends the loop through
            // RunBusy.
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }

        // Deadline reached while the job is still running: _jobId is kept, so the job stays the
        // current one.
        Status(
            "ใช้เวลาแปลนานเกินกำหนด",
            "ลองกลับมาเช็คภายหลัง" + ReservedNote,
            error: true);
        return false;
    }

    /// <summary>
    /// Download the .tjp, verify, apply, then install the backend assets.
    /// </summary>
    private async Task<bool> InstallAsync(
        string? glmsPatchUrl,
        GamePatchBackendAssetBundleDto? assets,
        string manifestId,
        CancellationToken ct)
    {
        // Looks up the asar again in the game folder rather than reusing a scan path.
        var asar = FindAppAsar(_gameFolder!);
        if (asar is null)
        {
            Status("ไม่พบไฟล์ app.asar", _gameFolder!, error: true);
            return false;
        }

        // No patch package: install the backend assets only.
        if (string.IsNullOrWhiteSpace(glmsPatchUrl))
        {
            // successState is true because installing assets is the final step when there is no
            // package.
            return await InstallAssetsAsync(assets, manifestId, successState: true, ct)
                .ConfigureAwait(false);
        }

        var svc = new AsarPatchService(logger: _log);

        // Fail-fast BEFORE downloading the patch: if the game can't be patched at
        // all, say so up front instead of after the whole job + download.
        var write = MacAsarWriteCheck.Check(asar, _gameFolder!, checkInUse: true);
        _log($"[patch-install] asar_write_check problem={write.Problem} {write.Detail}");
        if (!write.Ok)
        {
            Status(write.Title, write.Body, error: true);
            return false;
        }

        Status("กำลังดาวน์โหลดแพตช์...", "ระบบจะสำรองไฟล์เดิมก่อนติดตั้ง — สามารถกู้คืนได้", busy: true);
        byte[] data;
        try
        {
            data = await _host.ApiClient.FetchRawBytesAsync(glmsPatchUrl, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Status("ดาวน์โหลดแพตช์ไม่สำเร็จ", ex.Message, error: true);
            return false;
        }

        // Saves the package as <manifestId>.tjp under downloads, overwriting an earlier download
        // of the same manifest, and then reads it back from disk.
        var dir = Path.Combine(MacPatchJobs.ArtifactsRoot(_host, _gameFolder!), "downloads");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, manifestId + ".tjp");
        await File.WriteAllBytesAsync(path, data, ct).ConfigureAwait(false);

        var read = TjpPackageReader.Read(path, _log);
        if (!read.IsOk)
        {
            // A rejected package is reported to the server first, then shown with its read status
            // and message.
            await ReportAsync(
                read.Status == Core.Services.GamePatch.Models.TjpReadStatus.HashMismatch
                    ? "HashMismatch"
                    : read.Status.ToString(),
                read.Message, manifestId).ConfigureAwait(false);
            Status("ไฟล์แพตช์ไม่ผ่านการตรวจสอบ", $"{read.Status}: {read.Message}", error: true);
            return false;
        }

        // Resume path: verify the local asar matches the manifest's source BEFORE patching --
        // this is the safety the quote re-derivation otherwise provides on the fresh path.
        if (_requireExactAsar)
        {
            var expected = read.Manifest.Game.SourceAppAsarHash ?? string.Empty;
            // The live hash is lowercase hex SHA-256 and is compared ignoring case, so an
            // uppercase manifest hash still matches.
            var live = await Task.Run(() => Sha256File(asar), ct).ConfigureAwait(false);
            _log("[active-job] resume_asar_guard expected=" + Short(expected) + " live=" + Short(live));
            if (!string.Equals(expected, live, StringComparison.OrdinalIgnoreCase))
            {
                Status(
                    "แพตช์นี้ไม่ได้สร้างจากเกมที่เลือก",
                    "เลือกเกมเดิมที่ใช้สร้างงานนี้ (ไฟล์ app.asar ต้องตรงกัน) แล้วลองติดตั้งอีกครั้ง" + ReservedNote,
                    error: true);
                return false;
            }
        }

        // Apply runs on the thread pool and turns each progress step into a busy status.
        var result = await Task.Run(() => svc.Apply(asar, read.Manifest, read.Patches,
            onProgress: p => Status(p.ThaiMessage, p.EngMessage, busy: true)), ct).ConfigureAwait(false);

        // The failure is reported to the server, and the status says whether the original file was
        // restored automatically.
        if (!result.Success)
        {
            await ReportAsync("ApplyFailed", result.Message, manifestId).ConfigureAwait(false);
            Status("ติดตั้งแพตช์ล้มเหลว",
                "รายละเอียด: " + result.Message + (result.AutoRestored ? "\nระบบกู้ไฟล์เดิมกลับแล้ว" : ""),
                error: true);
            return false;
        }

        // Assets are installed after the asar patch with successState false, so the final success
        // status comes from below. A failure here returns false after the asar has already been
        // patched.
        if (!await InstallAssetsAsync(assets, manifestId, successState: false, ct).ConfigureAwait(false))
        {
            return false;
        }

        if (_jobId is not null)
        {
            // Marking the job installed is best effort; any error is swallowed.
            try { await _host.ApiClient.MarkPatchJobInstalledAsync(_jobId, ct).ConfigureAwait(false); }
            catch { /* best effort */ }
        }

        // The job id is cleared before the success status, which includes the backup path the
        // apply step reported.
        _jobId = null;
        Status("ติดตั้งแพตช์ภาษาไทยสำเร็จ", "สามารถเปิดเกมเพื่อใช้งานภาษาไทยได้แล้ว — สำรองไฟล์ไว้ที่ " + result.BackupPath,
            installed: true);
        return true;
    }

    /// <summary>Re-run the asar write check at an explicit point before committing an irreversible
    /// step (a credit reserve, or the quote that leads to it). A missing asar does not block here;
    /// the caller's own path reports it.</summary>
    private bool EnsureAsarWritable(string when)
    {
        // No game folder or no asar counts as passing here; checkInUse is false for this
        // preflight.
        var asar = _gameFolder is null ? null : FindAppAsar(_gameFolder);
        if (asar is null)
        {
            return true; // no asar → caller's own path produces the right not-found error
        }

        var check = MacAsarWriteCheck.Check(asar, _gameFolder!, checkInUse: false);
        _log($"[patch-preflight] engine=asar when={when} asar_write_check problem={check.Problem} {check.Detail}");
        if (check.Ok)
        {
            return true;
        }

        Status(check.Title, check.Body, error: true);
        return false;
    }

    /// <summary>Test hook for the self-test app: exercises the same pre-payment write gate as
    /// <see cref="TranslateAndInstallCoreAsync"/> against a supplied folder, without needing an API
    /// quote or a job.</summary>
    internal bool PrePaymentCheckForTest(string gameFolder)
    {
        // Sets _gameFolder as a side effect, which later runs on this instance will see.
        _gameFolder = gameFolder;
        return EnsureAsarWritable("selftest");
    }

    private static string Sha256File(string path)
    {
        // Opened read-only with FileShare.Read so other readers aren't blocked while hashing; the
        // digest is returned as lowercase hex.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Log helper that keeps the first 12 characters plus an ellipsis; strings of 12 or fewer are
    /// returned whole.
    /// </summary>
    private static string Short(string s) => s.Length <= 12 ? s : s[..12] + "…";

    /// <summary>
    /// Downloads, verifies and installs the backend asset bundle into the game folder.
    /// When <paramref name="successState"/> is set, success is reported only after the assets are installed.
    /// </summary>
    private async Task<bool> InstallAssetsAsync(
        GamePatchBackendAssetBundleDto? assets,
        string manifestId,
        bool successState,
        CancellationToken ct)
    {
        // No installable assets counts as success, so callers carry on.
        if (!BackendGamePatchAssetInstaller.HasInstallableAssets(assets))
        {
            return true;
        }

        Status(
            "กำลังติดตั้ง assets ภาษาไทย...",
            "กำลังดาวน์โหลดและตรวจสอบไฟล์จาก backend ก่อนเขียนเข้าโฟลเดอร์เกม",
            busy: true);

        var result = await new BackendGamePatchAssetInstaller(_host.ApiClient, _log)
            .InstallAsync(_gameFolder!, assets!, manifestId, ct)
            .ConfigureAwait(false);

        if (!result.Success)
        {
            Status("ติดตั้ง assets จาก backend ไม่สำเร็จ", result.Message, error: true);
            return false;
        }

        // Only the no-package path passes true; after an asar patch, InstallAsync posts the
        // success status itself.
        if (successState)
        {
            Status(
                "ติดตั้งแพตช์ภาษาไทยสำเร็จ",
                $"ติดตั้ง assets {result.InstalledCount:N0} รายการ และข้ามรายการที่มีอยู่แล้ว {result.SkippedCount:N0} รายการ",
                installed: true);
        }

        return true;
    }

    /// <summary>Restore from the most recent backup on disk (headless/self-test path).</summary>
    public PatchFlowStatus Restore(string gameFolder)
    {
        // Synchronous and outside RunBusy, so it never marks the flow busy. It restores the latest
        // backup PatchRestoreService finds for the asar.
        var asar = FindAppAsar(gameFolder);
        PatchFlowStatus status;
        if (asar is null)
        {
            status = new PatchFlowStatus("ไม่พบไฟล์ app.asar", gameFolder, true, false, null, false, false);
        }
        else
        {
            var svc = new PatchRestoreService(logger: _log);
            var r = svc.RestoreLatest(asar);
            status = r.Success
                ? new PatchFlowStatus("กู้คืนไฟล์เดิมสำเร็จ", r.Message, false, false, null, false, false)
                : new PatchFlowStatus("กู้คืนไม่สำเร็จ", r.Message, true, false, null, false, false);
        }
        LastStatus = status;
        StatusChanged?.Invoke(status);
        return status;
    }

    /// <summary>Best-effort install failure report. Never throws.</summary>
    private async Task ReportAsync(string reason, string? message, string? manifestId)
    {
        // Without a job id there is nothing to report against. CancellationToken.None lets the
        // report go out even when the run itself was cancelled, and errors are only logged.
        if (_jobId is null) return;
        try
        {
            await _host.ApiClient.ReportPatchInstallFailedAsync(
                _jobId,
                new ReportInstallFailedRequest(reason, message, manifestId, null, null, null),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log("[report-install-failed] WARN " + ex.Message);
        }
    }

    /// <summary>Suffix appended to terminal failure statuses while the job's credit reservation is
    /// still held server-side.</summary>
    internal const string ReservedNote =
        "\nเครดิตที่จองไว้ยังอยู่กับงานนี้ — กด ยกเลิกงานนี้ เพื่อคืนเครดิต หรือ ติดตามงานต่อ";
}
