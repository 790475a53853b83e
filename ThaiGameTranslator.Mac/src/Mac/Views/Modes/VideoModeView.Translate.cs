/*
 * Translates one subtitle track in the background under a billed local patch job. Source texts go
 * out in batches, and each answer is written into its cue and noted as billed. Progress is
 * reported after every batch. On success the job is completed with line and character counts.
 * Otherwise the finally block cancels the still-open job. Every exit path drops this run's own
 * cancellation entry and clears the progress display.
 */
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView
{
    /// <summary>
    /// This is also the step used to compute progress after each batch.
    /// </summary>
    private const int TranslateBatchCues = 20;

    /// <summary>
    /// Translates one track through a local patch job: the job is opened, the source lines go out in
    /// batches, each answer is written into its cue as it arrives, and the job is closed with what
    /// was translated (the rest is refunded). A cancel or failure cancels the job.
    /// </summary>
    private async Task TranslateTrackInBackgroundAsync(SubtitleTrack source, SubtitleTrack track, List<string> baseTexts,
        LocalPatchStartRequest startBody, CancellationToken ct)
    {
        var api = _ctx.Host.ApiClient;
        string? jobId = null;
        // The counters feed the completion request; characters are counted from the source texts.
        int translatedLines = 0, translatedChars = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // If this throws or fails, jobId stays null, so the finally block has no job to
            // cancel.
            var start = await api.GamePatchLocalStartAsync(startBody, ct);
            if (!start.Success) throw new InvalidOperationException("เริ่มงานแปลไม่สำเร็จ (เครดิตไม่พอหรือมีงานค้าง)");
            jobId = start.JobId;
            Log($"lang translate {track.LanguageCode} job={jobId} cues={baseTexts.Count}");
            // With 45 texts the batches start at 0, 20 and 40, and hold 20, 20 and 5 cues.
            for (int from = 0; from < baseTexts.Count; from += TranslateBatchCues)
            {
                // Blank source texts are skipped but keep their place: the client id "cue_{i}"
                // carries the absolute index back.
                var items = Enumerable.Range(from, Math.Min(TranslateBatchCues, baseTexts.Count - from))
                    .Where(i => !string.IsNullOrWhiteSpace(baseTexts[i]))
                    .Select(i => new TranslateBatchItemRequest($"cue_{i}", baseTexts[i], source.LanguageCode, TextSource: "game_patch"))
                    .ToList();
                if (items.Count > 0)
                {
                    var result = await api.TranslateBatchAsync(new TranslateBatchRequest(
                        startBody.StyleId, track.LanguageCode, _ctx.Host.DeviceId, items, source.LanguageCode,
                        SourceKind: "document_translation"), ct);
                    foreach (var item in result.Items)
                    {
                        // AsSpan(4) strips the "cue_" prefix. The index must fit both baseTexts
                        // and track.Cues.
                        if (item.Error is not null || string.IsNullOrWhiteSpace(item.TranslatedText)
                            || item.ClientId is not { } id || !int.TryParse(id.AsSpan(4), out var i)
                            || i < 0 || i >= baseTexts.Count || i >= track.Cues.Count) continue;
                        SubtitleEditor.SetText(track.Cues[i], item.TranslatedText);
                        NoteBilledTranslation(track, baseTexts[i], item.TranslatedText);
                        translatedLines++;
                        translatedChars += baseTexts[i].Length;
                    }
                }
                // With 45 texts this gives 44, then 88, then 133, which is clamped to 100.
                track.TranslateProgress = Math.Min(100, (from + TranslateBatchCues) * 100 / Math.Max(1, baseTexts.Count));
                OnTrackTranslationProgress(track);
            }
            // The completion ignores ct, so finished work is still reported when a cancel arrives
            // at this point.
            var done = await api.GamePatchLocalCompleteAsync(jobId!, new LocalPatchCompleteRequest(
                TranslatedLines: translatedLines,
                TranslatedChars: translatedChars,
                DurationMs: (int)clock.Elapsed.TotalMilliseconds,
                ResultSummary: $"video:{track.LanguageCode} cues={translatedLines}/{baseTexts.Count}",
                SourceTotalChars: baseTexts.Sum(t => t.Length)), CancellationToken.None);
            // Clearing the id keeps the finally block from cancelling a job that has already
            // completed.
            jobId = null;
            Log($"lang translate {track.LanguageCode} done lines={translatedLines}/{baseTexts.Count} used={done.UsedCredits} refunded={done.RefundedCredits}");
            SetVideoProgress($"แปลภาษา{track.DisplayName}เสร็จแล้ว — {translatedLines}/{baseTexts.Count} ท่อน");
            _ = _ctx.Shell.RefreshCreditsAsync();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A cancellation that ct did not request also lands here and is shown as an error.
            ShowVideoError($"แปลภาษา{track.DisplayName}ไม่สำเร็จ: {ex.Message}");
        }
        finally
        {
            // A non-null id means the job was opened but never completed. Its cancel also ignores
            // ct, and a failure there is only logged.
            if (jobId is not null)
            {
                try { await api.GamePatchLocalCancelAsync(jobId, new LocalPatchCancelRequest("video_translate_cancelled"), CancellationToken.None); }
                catch (Exception cancelEx) { Log($"lang translate {track.LanguageCode} job cancel failed: {cancelEx.Message}"); }
            }
            // Only this run's own entry is removed; a newer run for the same track keeps its own.
            if (_trackTranslations.TryGetValue(track, out var cts) && cts.Token == ct)
            {
                _trackTranslations.Remove(track);
                cts.Dispose();
            }
            // Null progress clears the track's display; this and the pill refresh run on every
            // exit path.
            track.TranslateProgress = null;
            OnTrackTranslationProgress(track);
            RefreshLangDisplayPills();
        }
    }
}
