/*
 * Pages through meeting-session metadata using the injected fetch delegate and turns each list
 * item into a row whose three cache paths all sit under one cache root. GoToPageAsync is the only
 * method that updates the page counters and replaces Rows. RefreshAsync, NextPageAsync and
 * PrevPageAsync all go through it, and Next and Prev do nothing at the ends. A failed fetch is
 * swallowed and shows up as an empty page. DownloadArtifactAsync is static and works only from a
 * row's precomputed cache paths, so it expects rows built by MapRow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// Pagination + cache helper สำหรับ "ประวัติการประชุม" — fetch ทีละ
/// <see cref="PageSize"/> รายการผ่าน delegate ที่ส่งเข้ามา แล้ว map เป็น
/// <see cref="MeetingHistoryRow"/> พร้อมพาธ cache 3 ไฟล์/รายการ
/// (th/original/audio)
/// </summary>
public sealed class MeetingHistoryStore
{
    /// <summary>
    /// Receives (page, pageSize), with page already clamped to at least 1 by GoToPageAsync.
    /// </summary>
    private readonly Func<int, int, Task<MeetingSessionListResponse>> _fetch;
    private readonly string _cacheRoot;

    public ObservableCollection<MeetingHistoryRow> Rows { get; } = new();

    /// <param name="fetch">
    /// delegate เรียกหน้า (page, pageSize) — ส่งคืน
    /// <see cref="MeetingSessionListResponse"/>
    /// </param>
    /// <param name="cacheRoot">
    /// override root ของ cache — default = โฟลเดอร์ <c>_server</c> ใต้ root ของ transcript writer
    /// </param>
    public MeetingHistoryStore(
        Func<int, int, Task<MeetingSessionListResponse>> fetch,
        int pageSize = 5,
        string? cacheRoot = null)
    {
        _fetch = fetch;
        // A zero or negative size becomes 1, so the fetch is never asked for empty pages.
        PageSize = Math.Max(1, pageSize);
        _cacheRoot = cacheRoot
            ?? System.IO.Path.Combine(ThaiGameTranslator.App.Services.VoiceTranscriptWriter.Paths.Root(), "_server");
    }

    /// <summary>จำนวนรายการต่อหน้า (default 5)</summary>
    public int PageSize { get; }

    /// <summary>
    /// 1-based, and kept between 1 and TotalPages by GoToPageAsync.
    /// </summary>
    public int CurrentPage { get; private set; } = 1;
    /// <summary>จำนวนหน้าจาก response (อย่างน้อย 1)</summary>
    public int TotalPages { get; private set; } = 1;
    /// <summary>จำนวนรายการทั้งหมดจาก response</summary>
    public int TotalCount { get; private set; }

    /// <summary>
    /// Set true when a page request starts and false once Rows has been rebuilt; the class raises
    /// no change notification for it.
    /// </summary>
    public bool IsLoading { get; private set; }

    /// <summary>cache root ที่ใช้งานจริง</summary>
    public string CacheRoot => _cacheRoot;

    /// <summary>โหลดใหม่จากหน้า 1</summary>
    public Task RefreshAsync() => GoToPageAsync(1);

    /// <summary>ล้างรายการและรีเซ็ตตัวนับหน้า</summary>
    public void Clear()
    {
        Rows.Clear();
        TotalCount = 0;
        TotalPages = 1;
        CurrentPage = 1;
    }

    /// <summary>
    /// Compares against TotalPages from the last response, so on the last page this returns at once
    /// without fetching.
    /// </summary>
    public Task NextPageAsync()
        => CurrentPage >= TotalPages ? Task.CompletedTask : GoToPageAsync(CurrentPage + 1);

    public Task PrevPageAsync()
        => CurrentPage <= 1 ? Task.CompletedTask : GoToPageAsync(CurrentPage - 1);

    /// <summary>
    /// When the fetch throws, resp stays null and the code below treats it like a response with no
    /// items.
    /// </summary>
    public async Task GoToPageAsync(int page)
    {
        IsLoading = true;
        MeetingSessionListResponse? resp = null;
        try
        {
            resp = await _fetch(Math.Max(1, page), PageSize);
        }
        catch
        {
            // network/parse error → แสดงเป็นรายการว่าง
        }

        // With a null response, TotalCount falls back to items.Count (0) and TotalPages to 1.
        var items = resp?.Items ?? new List<MeetingSessionListItem>();
        TotalCount = resp?.Total ?? items.Count;
        TotalPages = Math.Max(1, resp?.TotalPages ?? 1);
        // Requesting page 9 when the response reports 3 pages records CurrentPage as 3.
        CurrentPage = Math.Min(Math.Max(1, page), TotalPages);
        // Rows is cleared only after the await, so the previous page stays visible while loading.
        Rows.Clear();
        foreach (var it in items)
            Rows.Add(MapRow(it));
        IsLoading = false;
    }

    /// <summary>
    /// ดาวน์โหลด artifact (th/original/audio) ลงพาธ cache ของแถว แล้วคืนพาธนั้น —
    /// ไฟล์เสียงที่มีอยู่บน disk แล้วจะไม่ดาวน์โหลดซ้ำ
    /// </summary>
    public static async Task<string> DownloadArtifactAsync(
        ThaiTranslatorApiClient api,
        MeetingHistoryRow row,
        string kind,
        Action<string>? onDownloading = null,
        CancellationToken ct = default)
    {
        // Escaped because the id goes into a URL path; the cache paths use the raw Id.
        string id = Uri.EscapeDataString(row.Id);
        // Any kind other than "th" or "original", including unknown strings, is treated as audio.
        var (cachePath, link) = kind switch
        {
            "th" => (row.ThCachePath, $"meeting-sessions/{id}/transcript/th/download"),
            "original" => (row.OriginalCachePath, $"meeting-sessions/{id}/transcript/original/download"),
            _ => (row.AudioCachePath, $"meeting-sessions/{id}/audio/download"),
        };
        // cache-before-download: Play ไม่ต้องยิง API ซ้ำทุกครั้ง
        if (kind != "audio" || !System.IO.File.Exists(cachePath))
        {
            // Transcripts are always re-fetched and overwritten. Only audio reuses an existing
            // file, and this callback fires only when a fetch will actually happen.
            onDownloading?.Invoke(cachePath);
            var bytes = await api.FetchRawBytesAsync(link, ct).ConfigureAwait(false);
            var dir = System.IO.Path.GetDirectoryName(cachePath);
            // Creates the cache root on first download; a bare file name has no directory part and
            // skips this.
            if (!string.IsNullOrEmpty(dir))
                System.IO.Directory.CreateDirectory(dir);
            await System.IO.File.WriteAllBytesAsync(cachePath, bytes, ct).ConfigureAwait(false);
        }
        return cachePath;
    }

    /// <summary>ข้อความ 「หน้า N/M (ทั้งหมด X)」 สำหรับ label ใน UI</summary>
    public string PageInfo => TotalCount == 0
        ? "ยังไม่มีประวัติ"
        : $"หน้า {CurrentPage}/{TotalPages} (ทั้งหมด {TotalCount} รายการ)";

    /// <summary>
    /// HasAudio needs both the server's file flag and a download link. For Id "abc" the paths are
    /// abc.th.txt, abc.original.txt and abc plus the audio extension.
    /// </summary>
    private MeetingHistoryRow MapRow(MeetingSessionListItem it)
    {
        var dl = it.DownloadUrls;
        return new MeetingHistoryRow
        {
            Id = it.Id,
            // ชื่อว่าง → fallback "การประชุม"
            Title = string.IsNullOrWhiteSpace(it.Title) ? "การประชุม" : it.Title,
            StartedAt = ParseDate(it.StartedAt ?? it.CreatedAt),
            Status = it.Status,
            // มีเสียงเมื่อ server มีไฟล์และมีลิงก์ดาวน์โหลด
            HasAudio = (it.Audio?.HasFile ?? false)
                && !string.IsNullOrEmpty(dl?.Audio),
            HasTranscript = !string.IsNullOrEmpty(dl?.TranscriptTh),
            HasOriginal = !string.IsNullOrEmpty(dl?.TranscriptOriginal),
            ThCachePath = System.IO.Path.Combine(_cacheRoot, it.Id + ".th.txt"),
            OriginalCachePath = System.IO.Path.Combine(_cacheRoot, it.Id + ".original.txt"),
            // นามสกุลไฟล์เสียงอิงชื่อไฟล์/MIME; default .mp3
            AudioCachePath = System.IO.Path.Combine(_cacheRoot, it.Id + AudioExt(it.Audio)),
        };
    }

    /// <summary>
    /// A string without an offset is taken as UTC and then shown in local time. A missing or
    /// unparsable value becomes the time the page was loaded.
    /// </summary>
    private static DateTime ParseDate(string? iso)
    {
        if (!string.IsNullOrWhiteSpace(iso)
            && DateTime.TryParse(iso!, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
        {
            return dt.ToLocalTime();
        }
        return DateTime.Now;
    }

    /// <summary>
    /// The file name's extension is kept as written, so "rec.WAV" gives ".WAV". A name without an
    /// extension falls through to the MIME type, which is lowercased, so "Audio/X-WAV" gives
    /// ".wav".
    /// </summary>
    private static string AudioExt(MeetingSessionAudioDto? audio)
    {
        // นามสกุลจากชื่อไฟล์ต้นฉบับก่อน แล้วค่อยอิง MIME
        var name = audio?.OriginalFileName;
        if (!string.IsNullOrWhiteSpace(name) && Path.GetExtension(name) is { Length: > 0 } ext)
            return ext;
        return (audio?.MimeType ?? string.Empty).ToLowerInvariant() switch
        {
            "audio/mpeg" or "audio/mp3" => ".mp3",
            "audio/wav" or "audio/x-wav" => ".wav",
            "audio/webm" => ".webm",
            "audio/mp4" or "audio/x-m4a" => ".m4a",
            "audio/aac" => ".aac",
            "audio/ogg" => ".ogg",
            _ => ".mp3",
        };
    }
}
