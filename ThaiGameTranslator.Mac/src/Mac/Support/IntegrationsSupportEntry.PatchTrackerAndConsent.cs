#if DEBUG
namespace ThaiGameTranslator.Mac.Support;

using Avalonia;
using Avalonia.Threading;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// มาโครควบคุม `--support integrations [marker] [port]` — ตรวจ flow ฟีเจอร์พิเศษ
/// ของ macOS:
///
/// 1. การติดตาม job แพตช์เกมต่อข้าม restart ผ่าน `GET /api/job/active`
/// 2. ข้อความ header pill ของงานที่ติดตาม (คืบหน้า / ค้าง / พร้อมติดตั้ง / ล้มเหลว)
/// 3. Adaptive OCR Learning (เรียนรู้จากผล cloud)
/// 4. การขอความยินยอมก่อนฝัง hook ครั้งแรก
/// 5. DOM-only ต้องยกเลิกการเริ่มแปลเมื่อหา editor ไม่เจอ
/// </summary>
public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    /// <summary>
    /// เส้นทาง 1+2 ของมาโครนี้ — tracker รับคำตอบปลอมจากคิว แล้วตรวจผลทีละ poll
    /// </summary>
    private async Task PatchTrackerAsync()
    {
        var active = new Queue<object>();
        var jobs = new Queue<object>();
        var activeCalls = 0;
        var jobCalls = 0;
        var now = DateTime.UtcNow;
        var tracker = new MacGamePatchJobTracker(
            _ =>
            {
                activeCalls++;
                return Task.FromResult((GamePatchActiveJobResponse)active.Dequeue());
            },
            (_, __) =>
            {
                jobCalls++;
                var next = jobs.Dequeue();
                return next is Exception error
                    ? Task.FromException<GamePatchJobStatus>(error)
                    : Task.FromResult((GamePatchJobStatus)next);
            },
            () => true,
            _host.Logger.Info) { UtcNow = () => now };
        var changes = 0;
        tracker.Changed += _ => changes++;

        // 1) แอปเปิดใหม่ระหว่างมีงานอยู่ ⇒ `GET /api/job/active` เจองาน
        // และ tracker สร้างข้อความ pill ได้ทันที
        active.Enqueue(new GamePatchActiveJobResponse(
            true,
            ActiveJobSummary("job-a", "translating", 42, 180, "RPGMakerMZ")));
        await tracker.PollOnceAsync(CancellationToken.None);
        var job = tracker.CurrentJob;
        var restartTracks = job is { JobId: "job-a", IsActive: true }
            && job.HeaderPillLine1 == "แปลไฟล์เกม"
            && job.HeaderPillLine2 == "42% • เหลือประมาณ 3 นาที"
            && activeCalls == 1;
        Check(restartTracks, "patch-tracker.restart-finds-job",
            $"job={job?.JobId} pill=\"{job?.HeaderPillText}\" activeCalls={activeCalls}");

        // การ์ด MZ รับสถานะจาก tracker และ pill ของหน้าต่างหลักแสดงบรรทัดเดียวกัน
        var mz = MacIntegrations.MzFlow(_host);
        var asar = MacIntegrations.AsarFlow(_host);
        var mzEvents = new List<PatchFlowStatus>();
        mz.StatusChanged += mzEvents.Add;
        try
        {
            MacIntegrations.ProjectTrackedJob(job);
            var shellLine2 = mz.LastStatus is { } shellStatus ? MainWindow.PillLine2(shellStatus) : "(none)";
            var projected = MacIntegrations.PatchBusy && mz.IsBusy && !asar.IsBusy
                && mz.ActiveJobId == "job-a"
                && mz.LastStatus is { IsBusy: true, FromTracker: true }
                && shellLine2 == "42% • เหลือประมาณ 3 นาที"
                && mzEvents.Count == 1
                && !mz.IsRunningLocally
                && !MacIntegrations.PatchRunningLocally;
            Check(projected, "patch-tracker.pill-projection",
                $"PatchBusy={MacIntegrations.PatchBusy} mzBusy={mz.IsBusy} " +
                $"asarBusy={asar.IsBusy} activeJob={mz.ActiveJobId} shellLine2=\"{shellLine2}\" " +
                $"events={mzEvents.Count} runningLocally={MacIntegrations.PatchRunningLocally}");

            // 2) ความคืบหน้าไม่ขยับ 61 วิ ⇒ pill แสดง "งานค้างอยู่ — คลิกเพื่อจัดการ"
            jobs.Enqueue(LiveJobStatus("job-a", "uploading", 5, 0, "RPGMakerMZ", 30));
            await tracker.PollOnceAsync(CancellationToken.None);
            now = now.AddSeconds(61);
            jobs.Enqueue(LiveJobStatus("job-a", "uploading", 5, 0, "RPGMakerMZ", 30));
            await tracker.PollOnceAsync(CancellationToken.None);
            job = tracker.CurrentJob;
            MacIntegrations.ProjectTrackedJob(job);
            var stuckPill = mz.LastStatus is { } stuckStatus ? MainWindow.PillLine2(stuckStatus) : "(none)";
            var stuck = job is { IsStuck: true } && stuckPill == "งานค้างอยู่ — คลิกเพื่อจัดการ";
            Check(stuck, "patch-tracker.stuck-cta",
                $"status={job?.Status} secondsSinceProgress={job?.SecondsSinceLastProgress} pill=\"{stuckPill}\"");

            // 2.5) ค้างที่ขั้น translating นานเกินขอบ stalled (นาฬิกาปลอม)
            // ⇒ ข้อความเดียวกัน
            jobs.Enqueue(LiveJobStatus("job-a", "translating", 50, 60, "RPGMakerMZ", 30));
            await tracker.PollOnceAsync(CancellationToken.None);
            now = now.AddSeconds(181);
            jobs.Enqueue(LiveJobStatus("job-a", "translating", 50, 60, "RPGMakerMZ", 30));
            await tracker.PollOnceAsync(CancellationToken.None);
            job = tracker.CurrentJob;
            var stalled = job is { IsStalledInProgress: true }
                && job.HeaderPillLine2 == "งานค้างอยู่ — คลิกเพื่อจัดการ";
            Check(stalled, "patch-tracker.stalled-cta",
                $"status={job?.Status} secondsSinceProgress={job?.SecondsSinceLastProgress} " +
                $"line2=\"{job?.HeaderPillLine2}\"");

            // 3) `ready_to_install` + manifest ⇒ การ์ด MZ "พร้อมติดตั้ง" และยังไม่ว่าง
            jobs.Enqueue(LiveJobStatus("job-a", "ready_to_install", 100, 0, "RPGMakerMZ", 30)
                with { PatchManifestId = "man-1" });
            await tracker.PollOnceAsync(CancellationToken.None);
            job = tracker.CurrentJob;
            MacIntegrations.ProjectTrackedJob(job);
            var readyPill = mz.LastStatus is { } readyStatus ? MainWindow.PillLine2(readyStatus) : "(none)";
            var ready = job is { IsActive: true, PatchManifestId: "man-1" }
                && readyPill == "แพตช์พร้อมติดตั้ง • คลิกเพื่อติดตั้ง"
                && mz.IsBusy;
            Check(ready, "patch-tracker.ready-to-install",
                $"pill=\"แปลไฟล์เกม\" / \"{readyPill}\" manifest={job?.PatchManifestId} busy={mz.IsBusy}");

            // 4) งานล้ม ⇒ หยุด poll, การ์ดว่าง, pill ของการ์ดหาย
            jobs.Enqueue(LiveJobStatus("job-a", "failed", 60, 0, "RPGMakerMZ", 30)
                with { Error = "worker crashed" });
            var continueFailed = await tracker.PollOnceAsync(CancellationToken.None);
            job = tracker.CurrentJob;
            MacIntegrations.ProjectTrackedJob(job);
            var failedHidden = !continueFailed && job is { Status: "failed" } && !job.IsActive
                && !mz.IsBusy && mz.ActiveJobId is null && !MacIntegrations.PatchBusy
                && job.HeaderPillLine1 == "แปลไฟล์เกมล้มเหลว";
            Check(failedHidden, "patch-tracker.failed-hides-pill",
                $"keepPolling={continueFailed} status={job?.Status} mzBusy={mz.IsBusy} " +
                $"PatchBusy={MacIntegrations.PatchBusy} line1=\"{job?.HeaderPillLine1}\"");

            // 5) active endpoint ให้ job ใหม่ของ TyranoScript ⇒ ย้ายไป Asar flow
            // โดยไม่ถามสถานะ job เดิมอีก
            var callsBeforeStale = jobCalls;
            active.Enqueue(new GamePatchActiveJobResponse(
                true,
                ActiveJobSummary("job-b", "queued", 0, 0, "TyranoScript")));
            await tracker.PollOnceAsync(CancellationToken.None);
            job = tracker.CurrentJob;
            MacIntegrations.ProjectTrackedJob(job);
            var switched = job is { JobId: "job-b" }
                && jobCalls == callsBeforeStale               // ไม่ probe job เดิม
                && asar.IsBusy && !mz.IsBusy && asar.ActiveJobId == "job-b";
            Check(switched, "patch-tracker.next-job-to-asar-flow",
                $"job={job?.JobId} line2=\"{job?.HeaderPillLine2}\" asarBusy={asar.IsBusy} mzBusy={mz.IsBusy}");

            // 5.5) สถานะ job ตอบ 404 ⇒ ถาม active endpoint แล้วติดตาม job เดิมต่อ
            jobs.Enqueue(new ApiException("NOT_FOUND", "not found", 404, null, null));
            active.Enqueue(new GamePatchActiveJobResponse(
                true,
                ActiveJobSummary("job-b", "translating", 20, 90, "TyranoScript")));
            await tracker.PollOnceAsync(CancellationToken.None);
            var recovered = tracker.CurrentJob;
            Check(recovered is { JobId: "job-b", Status: "translating" }, "patch-tracker.404-recovered-via-active",
                $"job={tracker.CurrentJob?.JobId} status={tracker.CurrentJob?.Status}");

            // 6) installed ⇒ tracker ล้างงาน และไม่รับคำตอบ active ค้างเก่าของ job เดิม
            jobs.Enqueue(LiveJobStatus("job-b", "installed", 100, 0, "TyranoScript", 30));
            await tracker.PollOnceAsync(CancellationToken.None);
            var afterInstall = tracker.CurrentJob;
            active.Enqueue(new GamePatchActiveJobResponse(
                true,
                ActiveJobSummary("job-b", "ready_to_install", 100, 0, "TyranoScript")));   // active ค้างเก่า
            await tracker.PollOnceAsync(CancellationToken.None);
            MacIntegrations.ProjectTrackedJob(tracker.CurrentJob);
            var installedMemo = afterInstall is null
                && tracker.CurrentJob is null
                && !MacIntegrations.PatchBusy;
            Check(installedMemo, "patch-tracker.installed-terminal-memo",
                $"afterInstall={afterInstall?.JobId ?? "(none)"} " +
                $"afterStaleActive={tracker.CurrentJob?.JobId ?? "(none)"} PatchBusy={MacIntegrations.PatchBusy}");

            // ข้อความ ETA และสัดส่วน % 15/70/15 ตรงกับ Windows
            Check(MacPatchJobProgress.FormatEtaThai(0) == "ใกล้เสร็จแล้ว"
                    && MacPatchJobProgress.FormatEtaThai(45) == "เหลือน้อยกว่า 1 นาที"
                    && MacPatchJobProgress.FormatEtaThai(3900) == "เหลือประมาณ 1 ชม. 5 นาที"
                    && MacGamePatchJobTracker.ComputeOverallPercentFallback(
                        "translating", 10, 5, 10, 0) == 50
                    && MacGamePatchJobTracker.ComputeOverallPercentFallback(
                        "generating_patch", 10, 10, 10, 100) == 100,
                "patch-tracker.copy", "ETA 0/45/3900 s and the 15/70/15 % phase split match Windows");
        }
        finally
        {
            mz.StatusChanged -= mzEvents.Add;
            MacIntegrations.ProjectTrackedJob(null);
            tracker.Dispose();
        }
        Log($"patch-tracker changes={changes} activeCalls={activeCalls} jobCalls={jobCalls}");
        await Task.CompletedTask;
    }

    // ------------------------------------------------------------------
    // สเปก 3: Adaptive OCR Learning
    // ------------------------------------------------------------------

    private async Task OcrLearningAsync()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tgt-learn-" + _marker);
        Directory.CreateDirectory(dir);
        try
        {
            var learning = new MacAdaptiveOcrLearning(dir, _host.Logger.Info);

            // ก. ผล cloud ที่ไม่มีผล local ให้เทียบ ⇒ ไม่เรียน
            var noLocal = await learning.LearnFromCloudAsync(
                "box-none", "https://example-manga.test/chapter-12",
                "Of course I will help you find the key.", 0.98, CancellationToken.None);
            Check(!noLocal.Applied && noLocal.Reason == "no_cached_local_attempt",
                "ocr-learning.no-local-attempt", $"reason={noLocal.Reason}");

            // ข. หน้าละเอียดอ่อน ⇒ ข้าม ไม่เรียน
            learning.RecordLocalAttempt(
                "box-bank", "Ofcourse I willhelp you findthe key.", "en",
                "https://mybank.test/login", 0.61);
            var sensitive = await learning.LearnFromCloudAsync(
                "box-bank", "https://mybank.test/login",
                "Of course I will help you find the key.", 0.98, CancellationToken.None);
            Check(!sensitive.Applied && sensitive.Reason == "sensitive_page_url",
                "ocr-learning.sensitive-page-skipped", $"reason={sensitive.Reason}");

            // ค. ผล local ที่ช่องว่างหาย + ผล cloud ที่ถูก ⇒ เรียนและบันทึกลงไฟล์
            learning.RecordLocalAttempt(
                "box-1", "Ofcourse I willhelp you findthe key.", "en",
                "https://example-manga.test/chapter-12", 0.61);
            var learned = await learning.LearnFromCloudAsync(
                "box-1", "https://example-manga.test/chapter-12",
                "Of course I will help you find the key.", 0.98, CancellationToken.None);
            var files = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Check(learned.Applied && learned.Summary == "ใช้ผลลัพธ์นี้ช่วยปรับปรุง OCR ครั้งถัดไปแล้ว"
                    && files.Length > 0,
                "ocr-learning.cloud-teaches-local",
                $"applied={learned.Applied} reason={learned.Reason} summary=\"{learned.Summary}\" files={string.Join(",", files)}");

            // ง. คู่เดิมซ้ำ (ไม่มีผล local ใหม่) ⇒ ไม่สอนซ้ำ
            var repeat = await learning.LearnFromCloudAsync(
                "box-1", "https://example-manga.test/chapter-12",
                "Of course I will help you find the key.", 0.98, CancellationToken.None);
            Check(!repeat.Applied && repeat.Reason == "no_cached_local_attempt",
                "ocr-learning.one-record-per-pair", $"reason={repeat.Reason}");

            // จ. โหลดใหม่จากไฟล์ ⇒ ใช้สิ่งที่เรียนมาซ่อมผล OCR local ภาษาอังกฤษ
            var reloaded = new MacAdaptiveOcrLearning(dir, _host.Logger.Info);
            var repair = await reloaded.RepairLocalAsync(
                "Ofcourse I willhelp you findthe key.", "en", true, CancellationToken.None);
            Check(repair.Applied && repair.MemoryApplied
                    && repair.ForTranslation.Contains("will help", StringComparison.Ordinal)
                    && repair.ForTranslation.Contains("find the", StringComparison.Ordinal),
                "ocr-learning.memory-repairs-local",
                $"applied={repair.Applied} memory={repair.MemoryApplied} hits={repair.MemoryHits} " +
                $"\"Ofcourse I willhelp you findthe key.\" → \"{repair.ForTranslation}\"");
            var nonEnglish = await reloaded.RepairLocalAsync(
                "สวัสดีครับ", "th", true, CancellationToken.None);
            Check(!nonEnglish.Applied && nonEnglish.ForTranslation == "สวัสดีครับ",
                "ocr-learning.non-english-untouched", $"applied={nonEnglish.Applied}");

            // relay อ่าน Learning พร้อมกัน 32 thread ⇒ ต้องได้ instance เดียวกัน
            var relays = new MacBrowserRelayHandlers(_host, _host.Logger.Info);
            var seen = new System.Collections.Concurrent.ConcurrentBag<MacAdaptiveOcrLearning>();
            using (var gate = new ManualResetEventSlim())
            {
                var work = Enumerable.Range(0, 32).Select(_ => Task.Run(() =>
                {
                    gate.Wait();
                    seen.Add(relays.Learning);
                })).ToArray();
                gate.Set();
                await Task.WhenAll(work);
            }
            var distinctCount = seen.Distinct(ReferenceEqualityComparer.Instance).Count();
            Check(seen.Count == 32 && distinctCount == 1, "ocr-learning.relay-single-instance",
                $"parallel first reads={seen.Count} distinct learning instances={distinctCount}");
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    // ------------------------------------------------------------------
    // สเปก 4: hook install consent
    // ------------------------------------------------------------------

    private async Task HookConsentAsync()
    {
        // เกม Ren'Py จำลอง (Contents/Resources/autorun/game/script.rpyc
        // + renpy/__init__.py)
        var root = Path.Combine(Path.GetTempPath(), "tgt-consent-" + _marker);
        try
        {
            var app = Path.Combine(root, "Harbor Tales.app");
            Directory.CreateDirectory(Path.Combine(app, "Contents", "MacOS"));
            var gameDir = Path.Combine(app, "Contents", "Resources", "autorun", "game");
            Directory.CreateDirectory(gameDir);
            var renpyDir = Path.Combine(app, "Contents", "Resources", "autorun", "renpy");
            Directory.CreateDirectory(renpyDir);
            File.WriteAllText(Path.Combine(app, "Contents", "MacOS", "Harbor Tales"), "#!");
            File.WriteAllText(Path.Combine(gameDir, "script.rpyc"), "x");
            File.WriteAllText(Path.Combine(renpyDir, "__init__.py"), "x");

            var game = new MacGameInspector(_host.Logger.Info).Inspect(app);

            // ครั้งแรก (ยังไม่มี hook): ต้องถามก่อน 1 ครั้ง — ผู้ใช้กดยกเลิก
            var asked = new List<string>();
            Task<bool> Ask(string title, string message, string primary, string secondary)
            {
                asked.Add($"{title}|{primary}|{secondary}");
                return Task.FromResult(false);
            }
            var proceed = game is not null && await MacIntegrations.ConfirmHookInstallAsync(
                game,
                Ask,
                _host.Logger.Info);
            var firstTimeAsked = game is not null
                && game.HookText
                && !proceed
                && asked.Count == 1
                && asked[0] == "ติดตั้ง Hook Text|ติดตั้ง Hook Text|ยกเลิก"
                && "Hook Text จะเขียนไฟล์ tgt_text_hook.rpy ลงในแอปเกม (.app)\nทำให้ลายเซ็นดิจิทัลของแอปไม่ตรงเดิม — ถ้า macOS ไม่ยอมเปิดเกม (แจ้งว่าแอปเสียหาย)\nให้กด ถอด Hook Text ในหน้าต่างโหมดแปลเกม เพื่อคืนเกมเป็นแบบเดิม"
                    .Contains("ถอด Hook Text", StringComparison.Ordinal);
            Check(firstTimeAsked, "hook-consent.asks-before-first-install",
                $"hookText={game?.HookText} bundle={game?.BundlePath} " +
                $"asked=[{string.Join(";", asked)}] proceed={proceed}");

            // ฝัง hook แล้ว (มี tgt_text_hook.rpy): ไม่ถามอีก
            File.WriteAllText(
                Path.Combine(game!.RenPyGameFolder!, "tgt_text_hook.rpy"),
                "# hook");
            asked.Clear();
            var installedProceed = await MacIntegrations.ConfirmHookInstallAsync(
                game,
                Ask,
                _host.Logger.Info);
            var installedSilent = installedProceed && asked.Count == 0;
            Check(installedSilent, "hook-consent.not-asked-when-installed",
                $"proceed={installedProceed} asked={asked.Count}");
        }
        finally
        {
            try { Directory.Delete(root, true); }
            catch { }
        }
    }

    // ------------------------------------------------------------------
    // สเปก 5: DOM-only ต้องยกเลิกการเริ่มแปลเมื่อหา editor ไม่เจอ
    //   - DOM-only → accepted=false + startCancelled + reason จากการ probe, probes=2
    //   - อัตโนมัติ → fallback ไป OCR (accepted=false, startCancelled=false)
    // ------------------------------------------------------------------
    private async Task DomProbeAsync(MacBrowserBridgeService bridge)
    {
        var ext = new FakeExtension();
        try
        {
            if (!await ext.PairAsync(bridge.Server.Port))
            {
                Result("FAIL", "dom-probe.pair", "could not pair");
                return;
            }
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var settings = _host.Settings;
            var savedMode = settings.BrowserTextMode;
            var probe = new ProbeRouteContext { ext = ext, cts = cts, settings = settings, bridge = bridge, savedMode = savedMode };
            var loop = Task.Run(probe.RunProbeExtensionAsync);
            try
            {
                var domOnly = await probe.TranslateWithModeAsync(BrowserTextMode.DomOnly);
                Check(!domOnly.Result.Accepted && domOnly.Result.StartCancelled
                        && domOnly.Probes == 2
                        && domOnly.Result.Reason == "probe_unsupported_url_after_retry_dom_only",
                    "dom-probe.domonly-cancels-start",
                    $"accepted={domOnly.Result.Accepted} startCancelled={domOnly.Result.StartCancelled} reason={domOnly.Result.Reason} " +
                    $"probes={domOnly.Probes} ms={domOnly.Ms}");
                var auto = await probe.TranslateWithModeAsync(BrowserTextMode.Auto);
                Check(!auto.Result.Accepted && !auto.Result.StartCancelled
                        && auto.Probes == 2
                        && auto.Result.Reason == "probe_unsupported_url_after_retry",
                    "dom-probe.auto-falls-back-to-ocr",
                    $"accepted={auto.Result.Accepted} startCancelled={auto.Result.StartCancelled} reason={auto.Result.Reason} " +
                    $"probes={auto.Probes} ms={auto.Ms}");
                Check(!bridge.HasActivePageTranslation, "dom-probe.no-active-translation",
                    $"active={bridge.HasActivePageTranslation}");
            }
            finally
            {
                // คืนโหมดเดิม แล้วหยุด loop
                await Dispatcher.UIThread.InvokeAsync(() => settings.BrowserTextMode = savedMode);
                cts.Cancel();
                try { await loop; }
                catch { }
            }
        }
        finally
        {
            ext.Dispose();
        }
    }

}
#endif
