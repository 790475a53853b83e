using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ThaiGameTranslator.Api.Services;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// Splits the recorded WAV into ≤5-minute parts, compresses each locally with the
/// native <c>afconvert</c> (AAC, 32 kbps) and uploads them to the server.
///
/// Each part is uploaded as soon as it is compressed (batch endpoint). When the first
/// batch upload fails, the whole recording is uploaded in a single shot instead.
/// </summary>
public sealed class MacMeetingUploader
{
    private const int SegmentMs = 5 * 60 * 1000;

    /// <summary>
    /// Folder under the recovery root that the orphan scan never descends into.
    /// </summary>
    internal const string ServerCacheFolder = "_server";

    /// <summary>Test seam: pins the root folder scanned for orphans so tests never read the
    /// real meeting-voice folder. Null in production → unchanged path resolution.</summary>
    internal string DefaultRootForTest { get; set; }

    /// <summary>Diagnostic/test seam: how many orphan scans have started.</summary>
    internal int OrphanScansStarted => Volatile.Read(ref _orphanScansStarted);

    private readonly ThaiTranslatorApiClient _api;
    private readonly Action<string> _log;
    // Re-entrancy guard for RecoverOrphansAsync (interlocked).
    private int _orphanRecoveryState;
    private int _orphanScansStarted;    // diagnostic: scans that actually began (test seam)

    public event Action<string>? Status;

    /// <summary>Fires after a meeting is finalized etc. → shell dashboard auto-refresh.</summary>
    public event Action? HistoryChanged;

    public string? LastSessionId { get; private set; }
    public ThaiGameTranslator.Api.Models.MeetingSessionDetailResponse? LastCompleted { get; private set; }

    public MacMeetingUploader(ThaiGameTranslator.Api.Services.ThaiTranslatorApiClient api, Action<string> log)
    {
        _api = api;
        _log = log;
    }

    /// <summary>
    /// Creates the server session, writes a <c>.session.json</c> marker next to the WAV,
    /// uploads the audio part by part and (optionally) polls until the meeting is
    /// transcribed and translated. On completion the transcripts are saved locally and the
    /// marker is deleted; on failure the WAV and its marker are left for
    /// <see cref="RecoverOrphansAsync"/>.
    /// </summary>
    public async Task UploadAsync(string audioPath, string? title, string sourceLang, bool pollToCompletion = true,
        bool deleteOnSuccess = false)
    {
        long durationMs = 0;
        try
        {
            // 16 kHz mono 16-bit WAV: 32,000 bytes/s of audio past the 44-byte header.
            long bytes = new FileInfo(audioPath).Length - 44;
            // Integer division truncates to whole seconds: 9,600,044 bytes gives 9,600,000 /
            // 32,000 = 300 s = 300,000 ms. Any failure leaves durationMs at 0 and the upload still
            // goes ahead.
            if (bytes > 0) durationMs = bytes / (16000L * 2) * 1000L;
        }
        catch { }

        string? tempDir = null;
        List<string> tempFiles = new List<string>();
        System.Threading.Timer? heartbeatTimer = null;
        try
        {
            SetStatus("กำลังเตรียมไฟล์เสียงเป็นช่วง ๆ ก่อนอัปโหลด...");
            var createdResp = await _api.CreateMeetingSessionAsync(
                title, captureSource: "microphone",
                sourceLang: string.IsNullOrWhiteSpace(sourceLang) ? "auto" : sourceLang,
                targetLang: "th").ConfigureAwait(false);
            LastSessionId = createdResp.Id;
            _log($"[mac-voice] [meeting] server session created id={createdResp.Id} title=\"{title}\" durationMs={durationMs}");

            // Keeps the session alive on the server while segments encode/upload.
            heartbeatTimer = new System.Threading.Timer(async _ =>
            {
                try { await _api.MeetingHeartbeatAsync(createdResp.Id).ConfigureAwait(false); } catch { }
            }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));

            // Marker next to the WAV so an interrupted upload can be recovered later.
            try
            {
                string markerPath = Path.ChangeExtension(audioPath, ".session.json");
                // A failed marker write is ignored, so that upload can no longer be found by
                // RecoverOrphansAsync if it later fails.
                await File.WriteAllTextAsync(markerPath,
                    JsonSerializer.Serialize(new { sessionId = createdResp.Id })).ConfigureAwait(false);
            }
            catch { }

            tempDir = Path.Combine(Path.GetTempPath(), "tgt-meeting-" + Guid.NewGuid().ToString("N"));
            var segments = await Task.Run(() => SplitWav(audioPath, SegmentMs, tempDir)).ConfigureAwait(false);
            _log($"[mac-voice] [meeting] split {Path.GetFileName(audioPath)} into {segments.Count} segment(s) @ {SegmentMs}ms");
            if (segments.Count == 0)
            {
                SetStatus("กำลังอัปโหลดไฟล์เสียงการประชุม...");
                await _api.UploadMeetingAudioAsync(createdResp.Id,
                    filePath: audioPath, contentType: "audio/wav",
                    fileName: Path.GetFileName(audioPath),
                    durationMs: durationMs, captureSource: "microphone").ConfigureAwait(false);
            }
            else
            {
                int uploadedBatches = 0;
                bool fullUploadUsed = false;
                for (int i = 0; i < segments.Count; i++)
                {
                    var seg = segments[i];
                    // Track for cleanup first, so the split output is removed whatever happens below.
                    tempFiles.Add(seg.Path);
                    SetStatus($"กำลังอัปโหลดช่วงที่ {i + 1}/{segments.Count} ...");
                    var (uploadPath, mimeType) = await CompressAsync(seg.Path, tempFiles).ConfigureAwait(false);
                    try
                    {
                        await _api.UploadMeetingBatchAsync(
                            createdResp.Id, uploadPath, mimeType,
                            segmentIndex: i,
                            startMs: seg.StartMs,
                            durationMs: seg.DurationMs).ConfigureAwait(false);
                        uploadedBatches++;
                        _log($"[mac-voice] [meeting] batch {i} uploaded mime={mimeType} bytes={new FileInfo(uploadPath).Length}");
                    }
                    catch (Exception srvEx)
                    {
                        // The fallback is taken only when no part has landed yet; once a part has,
                        // the session is finalized with whatever the server already holds.
                        if (uploadedBatches == 0)
                        {
                            // Batch endpoint not usable: upload the whole recording in one shot.
                            _log($"[mac-voice] [meeting] batch endpoint unavailable, single-shot fallback: {srvEx.Message}");
                            SetStatus("กำลังอัปโหลดไฟล์เสียงการประชุม...");
                            // Compressing the whole original here can take up to the two-minute
                            // afconvert limit, during which the heartbeat keeps the session alive.
                            var (fullPath, fullMime) = await CompressAsync(audioPath, tempFiles).ConfigureAwait(false);
                            await _api.UploadMeetingAudioAsync(createdResp.Id,
                                fullPath, fullMime, Path.GetFileName(fullPath),
                                durationMs: durationMs, captureSource: "microphone").ConfigureAwait(false);
                            fullUploadUsed = true;
                            break;
                        }
                        // Some batches already landed: keep what the server holds and finalize it.
                        _log($"[mac-voice] [meeting] batch {i} failed (partial transcript): {srvEx.Message}");
                        break;
                    }
                }
                // A full-file upload finalizes on the server side itself, so finalizing again is
                // skipped.
                if (uploadedBatches > 0 && !fullUploadUsed)
                {
                    SetStatus("อัปโหลดครบทุกช่วงแล้ว — กำลังรวมและถอดเสียง...");
                    await _api.FinalizeMeetingSessionAsync(createdResp.Id,
                        durationMs: durationMs,
                        stoppedAt: DateTime.UtcNow.ToString("o")).ConfigureAwait(false);
                }
            }

            // The heartbeat stops once uploading ends; polling below does not need it. It is
            // disposed again in finally for the exception path.
            try { heartbeatTimer?.Dispose(); } catch { }
            heartbeatTimer = null;

            if (!pollToCompletion)
            {
                SetStatus("กู้คืนบันทึกการประชุมแล้ว — กำลังประมวลผลบนเซิร์ฟเวอร์");
                HistoryChanged?.Invoke();
                return;
            }

            SetStatus("กำลังถอดเสียงและแปลเป็นภาษาไทย...");
            // 240 polls at 2.5 s wait about 10 minutes before giving up; the marker then stays, so
            // a later recovery checks the server again.
            for (int i = 0; i < 240; i++)
            {
                await Task.Delay(2500).ConfigureAwait(false);
                ThaiGameTranslator.Api.Models.MeetingSessionDetailResponse? detail;
                try { detail = await _api.GetMeetingSessionAsync(createdResp.Id).ConfigureAwait(false); }
                catch { continue; }
                switch (detail.Status)
                {
                    case "transcribing":
                        SetStatus("กำลังถอดเสียง...");
                        break;
                    case "translating":
                        SetStatus("กำลังแปลเป็นภาษาไทย...");
                        break;
                    case "completed":
                        // Persist the transcript locally before the marker goes away.
                        await SaveBackendTranscriptLocallyAsync(createdResp.Id, audioPath).ConfigureAwait(false);

                        try
                        {
                            string markerPath = Path.ChangeExtension(audioPath, ".session.json");
                            if (File.Exists(markerPath))
                                File.Delete(markerPath);
                        }
                        catch { }
                        // The recording is dropped only once the server holds the finished meeting.
                        if (deleteOnSuccess)
                            try { File.Delete(audioPath); } catch { }
                        LastCompleted = detail;
                        _log($"[mac-voice] [meeting] completed id={createdResp.Id} creditsCharged={detail.CreditsCharged} durationMs={detail.DurationMs}");
                        SetStatus("บันทึกการประชุมเสร็จสิ้น ✓ (ดูผลในประวัติด้านล่าง)");
                        HistoryChanged?.Invoke();
                        return;
                    case "failed":
                        SetStatus($"ประมวลผลล้มเหลว: {detail.Error?.Message ?? "ไม่ทราบสาเหตุ"}");
                        // A failed server result leaves the marker, so the next recovery pass asks
                        // the server again and uploads again while it is not completed.
                        return;
                }
            }
            SetStatus("ยังประมวลผลอยู่ — สามารถกลับมาดูผลภายหลังได้ที่ Dashboard บนเว็บ");
        }
        catch (Exception ex)
        {
            _log($"[mac-voice] [meeting] background upload failed: {ex.Message}");
            SetStatus($"อัปโหลด/ประมวลผลล้มเหลว: {ex.Message}");
            // The WAV and its .session.json marker are left behind for RecoverOrphansAsync.
        }
        finally
        {
            try { heartbeatTimer?.Dispose(); } catch { }
            foreach (var f in tempFiles)
                try { if (File.Exists(f)) File.Delete(f); } catch { }
            try { if (tempDir != null && Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Scans the meeting-voice folder (default: Documents/ทุกจอไทย/meeting-voice) for
    /// <c>.session.json</c> markers left by uploads that did not complete and retries them.
    /// The recording still in progress and the server cache folder are skipped; a marker
    /// whose audio is gone is deleted. Returns how many meetings were recovered.
    /// </summary>
    public async Task<int> RecoverOrphansAsync(string? recordingInProgress, string? root = null)
    {
        // Re-entrancy: a second concurrent caller skips instead of racing the in-flight scan.
        if (Interlocked.CompareExchange(ref _orphanRecoveryState, 1, 0) != 0) { _log("[mac-voice] [orphan] recovery busy — skipping"); return 0; }
        try
        {
            Interlocked.Increment(ref _orphanScansStarted);
            var r = root;
            // Test seam: pin the root so tests never touch the real meeting-voice folder.
            if (string.IsNullOrEmpty(r) && !string.IsNullOrWhiteSpace(DefaultRootForTest)) r = DefaultRootForTest!;
            if (string.IsNullOrEmpty(r))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                r = Path.Combine(home, "ทุกจอไทย", "meeting-voice");
            }
            if (!Directory.Exists(r)) { _log($"[mac-voice] [orphan] recover skipped — root missing: {r}"); return 0; }

            // Never descend into the server cache folder.
            string serverCache = Path.Combine(r!, ServerCacheFolder);
            var markers = Directory.EnumerateFiles(r!, "*.session.json", SearchOption.AllDirectories)
                .Where(f => !Path.GetFullPath(f).StartsWith(serverCache, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (markers.Count == 0) { _log($"[orphan] recover skipped — no session markers under {r}"); return 0; }
            // Newest-first.
            markers = markers.OrderByDescending(f => { try { return File.GetLastWriteTimeUtc(f); } catch { return DateTime.MinValue; } }).ToList();

            SetStatus("กู้คืนบันทึกการประชุมเก่าก่อนเริ่มครับ...");
            int recovered = 0;
            foreach (var marker in markers)
            {
                try
                {
                    var audio = marker[..^".session.json".Length] + ".wav";
                    // Ordinal comparison means recordingInProgress must be given in the same form
                    // as the enumerated path or the live recording could be uploaded.
                    if (string.Equals(audio, recordingInProgress, StringComparison.Ordinal)) continue;
                    if (!File.Exists(audio))
                    {
                        _log($"[mac-voice] [orphan] {Path.GetFileName(marker)} marker GC (audio gone)");
                        try { File.Delete(marker); } catch { }
                        continue;
                    }

                    // A marker carrying a session id: ask the server first so a finished
                    // meeting is not uploaded again.
                    string? markerSessionId = TryReadSessionId(marker);
                    if (!string.IsNullOrEmpty(markerSessionId))
                    {
                        // A lookup error goes to the catch below and skips this marker entirely,
                        // so it is retried on the next scan rather than uploaded twice.
                        var detail = await _api.GetMeetingSessionAsync(markerSessionId).ConfigureAwait(false);
                        if (detail.Status == "completed")
                        {
                            await SaveBackendTranscriptLocallyAsync(markerSessionId, audio).ConfigureAwait(false);
                            try { File.Delete(marker); } catch { }
                            LastCompleted = detail;
                            recovered++;
                            continue;
                        }
                    }

                    _log($"[orphan] recovering audio={Path.GetFileName(audio)} marker={Path.GetFileName(marker)}");
                    // The retry creates a new server session and overwrites the marker with its
                    // id; without polling, the marker remains until a later scan sees it
                    // completed.
                    await UploadAsync(audio, "กู้คืน", "auto",
                        pollToCompletion: false).ConfigureAwait(false);
                    recovered++;
                    // The short pause spaces consecutive re-uploads so they do not hit the server
                    // back to back.
                    await Task.Delay(500).ConfigureAwait(false);
                }
                catch (Exception ex) { _log($"[orphan] recover failed for {(ex.GetType().FullName ?? "?")}: {ex.Message}"); }
            }
            if (recovered > 0) SetStatus($"กู้คืน {recovered} บันทึกการประชุมเก่า — สถานะล่าสุดตรวจได้ที่ Dashboard บนเว็บ");
            return recovered;
        }
        finally
        {
            Interlocked.Exchange(ref _orphanRecoveryState, 0);
        }
    }

    /// <summary>
    /// Every error is logged and swallowed so a failed download never fails the caller.
    /// </summary>
    private async Task SaveBackendTranscriptLocallyAsync(string sessionId, string audioPath)
    {
        try
        {
            string escapedId = Uri.EscapeDataString(sessionId);
            Encoding encUtf8 = Encoding.UTF8;
            string orig = encUtf8.GetString(
                await _api.FetchRawBytesAsync($"meeting-sessions/{escapedId}/transcript/original/download").ConfigureAwait(false));
            Encoding encUtf8Th = Encoding.UTF8;
            string th = encUtf8Th.GetString(
                await _api.FetchRawBytesAsync($"meeting-sessions/{escapedId}/transcript/th/download").ConfigureAwait(false));
            string dir = Path.GetDirectoryName(audioPath) ?? string.Empty;
            string stem = Path.Combine(dir, Path.GetFileNameWithoutExtension(audioPath));
            await File.WriteAllTextAsync(
                stem + ".original.txt",
                "ทุกจอไทย — บันทึกการประชุม (ต้นฉบับ)\r\n--------------------------------------------------\r\n" + orig + "\r\n",
                Encoding.UTF8).ConfigureAwait(false);
            await File.WriteAllTextAsync(
                stem + ".th.txt",
                "ทุกจอไทย — บันทึกการประชุม (แปลไทย)\r\n--------------------------------------------------\r\n" + th + "\r\n",
                Encoding.UTF8).ConfigureAwait(false);
            try
            {
                // The older single-file transcript is removed once the split files exist, so only
                // one format sits beside the audio.
                string oldSingle = stem + ".txt";
                if (File.Exists(oldSingle))
                    File.Delete(oldSingle);
            }
            catch { }
            _log(
                $"[mac-voice] [meeting] transcript saved {stem}.th.txt ({th.Length} chars) + .original.txt ({orig.Length} chars)");
        }
        catch (Exception ex)
        {
            _log("[mac-voice] [meeting] save backend transcript locally failed: " + ex.Message);
        }
    }

    /// <summary>Read <c>sessionId</c> out of a <c>.session.json</c> marker; null when
    /// unreadable or absent.</summary>
    private static string? TryReadSessionId(string markerPath)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(markerPath));
            // A sessionId that is not a JSON string makes GetString throw, which is caught and
            // reported as null.
            return doc.RootElement.TryGetProperty("sessionId", out var s) ? s.GetString() : null;
        }
        catch { return null; }
    }

    private void SetStatus(string text) => Status?.Invoke(text);

    /// <summary>
    /// Split the WAV into <paramref name="segmentMs"/>-sized .wav pieces on a frame
    /// boundary so a segment never splits a sample in two.
    /// Reads 1 MB chunks so memory stays flat even for very long recordings.
    /// </summary>
    public static IReadOnlyList<Segment> SplitWav(string wavPath, int segmentMs, string outDir)
    {
        var segments = new List<Segment>();
        using var input = new FileStream(wavPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        byte[] header = new byte[44];
        // Fewer than 44 bytes yields an empty list, which makes UploadAsync send the original file
        // whole instead of in parts.
        if (input.Read(header, 0, 44) < 44)            // malformed/truncated → empty
            return segments;
        // WAV header layout: NumChannels u16 @22, SampleRate u32 @24, BitsPerSample u16 @34.
        int sampleRate = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(24));
        // The header is read blindly at fixed offsets, so a WAV whose data chunk does not start at
        // byte 44 is split with the extra chunks treated as audio.
        short channels = BinaryPrimitives.ReadInt16LittleEndian(header.AsSpan(22));
        short bits = BinaryPrimitives.ReadInt16LittleEndian(header.AsSpan(34));
        // A zero or negative field would make blockAlign zero and break the modulo below, so such
        // a header also returns no segments.
        if (sampleRate <= 0 || channels <= 0 || bits <= 0) return segments;
        int blockAlign = channels * bits / 8;          // bytes per frame (one sample across all channels)
        // Integer division floors bytes per millisecond; for 16 kHz mono 16-bit this is 16000 * 2
        // / 1000 = 32, so a 5-minute segment is 32 * 300000 = 9,600,000 bytes.
        long bytesPerMs = Math.Max(1L, sampleRate * blockAlign / 1000L);
        long segmentBytes = bytesPerMs * segmentMs;
        // Trimming to a multiple of blockAlign keeps every later segment starting on a frame;
        // without it a stereo or 24-bit split could shift channels or bytes.
        segmentBytes -= segmentBytes % blockAlign;     // align to a full frame boundary

        Directory.CreateDirectory(outDir);
        byte[] buffer = new byte[1048576];
        int idx = 0;
        long startMs = 0;
        while (true)
        {
            string seg = Path.Combine(outDir, $"segment-{idx:D4}.wav");
            long written = 0;
            using (var output = new FileStream(seg, FileMode.Create, FileAccess.Write))
            {
                output.Write(header);
                while (written < segmentBytes)
                {
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, segmentBytes - written));
                    if (read <= 0) break;
                    output.Write(buffer, 0, read);
                    written += read;
                }
                // Finalize the RIFF header on THIS segment so it's a valid standalone WAV:
                // ChunkSize (offset 4) = file size − 8, data chunk size (offset 40) = PCM bytes.
                output.Seek(0, SeekOrigin.Begin);
                var finalHeader = (byte[])header.Clone();
                // The casts to int cap a segment at about 2 GB of PCM; 5 minutes of 16 kHz mono is
                // far below that.
                BinaryPrimitives.WriteInt32LittleEndian(finalHeader.AsSpan(4), (int)(36 + written));
                BinaryPrimitives.WriteInt32LittleEndian(finalHeader.AsSpan(40), (int)written);
                output.Write(finalHeader);
            }
            // No audio left for this segment: drop the empty split.
            if (written <= 0) { try { File.Delete(seg); } catch { } break; }
            // A short tail rounds down, so the summed durations can fall slightly under the real
            // length; startMs follows these rounded values, not the file offset.
            long durationMs = written / bytesPerMs;
            segments.Add(new Segment(seg, startMs, durationMs));
            startMs += durationMs;
            idx++;
            // A partial segment means input is exhausted, so the loop stops without creating
            // another empty file.
            if (written < segmentBytes) break;
        }
        return segments;
    }

    /// <summary>
    /// Compress a WAV to AAC .m4a via the native macOS <c>afconvert</c> tool (32 kbps).
    /// Falls back to the raw WAV if the tool fails or runs longer than 2 minutes
    /// (the child is killed then) — a bigger file is better than nothing at all.
    /// </summary>
    internal async Task<(string Path, string MimeType)> CompressAsync(string wavPath, List<string> tempFiles)
    {
        // Placing the m4a beside its input means the whole-file fallback writes into the recording
        // folder, not tempDir; tempFiles still removes it.
        string m4a = Path.ChangeExtension(wavPath, ".upload.m4a");
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/afconvert")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            string[] args = { "-f", "m4af", "-d", "aac", "-b", "32000", wavPath, m4a };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Start both drains before the wait so the child never blocks on a full pipe.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
            {
                try { await p.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    // The whole process tree is killed on timeout so no encoder keeps running and
                    // writing after the WAV is returned.
                    try { p.Kill(entireProcessTree: true); } catch { }
                    _log("[mac-voice] [meeting] afconvert timed out after 2 min, uploading wav");
                    return (wavPath, "audio/wav");
                }
            }
            string err = (await errTask.ConfigureAwait(false)).Trim();
            await outTask.ConfigureAwait(false);

            // A zero exit alone is not trusted; an empty or missing m4a also falls back to the
            // WAV.
            if (p.ExitCode == 0 && File.Exists(m4a) && new FileInfo(m4a).Length > 0)
            {
                tempFiles.Add(m4a);
                return (m4a, "audio/mp4");
            }
            _log($"[mac-voice] [meeting] afconvert exit={p.ExitCode} {err}, uploading wav");
        }
        catch (Exception ex)
        {
            _log("[mac-voice] [meeting] batch compress failed, uploading wav: " + ex.Message);
        }
        return (wavPath, "audio/wav");
    }

    public sealed record Segment(string Path, long StartMs, long DurationMs);
}
