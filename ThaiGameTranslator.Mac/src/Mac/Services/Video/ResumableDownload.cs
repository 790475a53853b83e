/*
 * Fetches a speech model file into a .part file beside its final path and renames it only after a
 * full read. Each attempt measures the .part size, asks the server to continue from there with a
 * Range header, and appends or restarts according to the reply. I/O and HTTP failures are retried
 * with a growing pause, while cancellation always propagates.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Services.Video;

/// <summary>
/// Downloads a model into a .part file with a Range resume and retries, giving up after five
/// attempts in a row that add no bytes; the last error is then thrown.
/// </summary>
public static class ResumableDownload
{
    public static async Task DownloadModelAsync(
        LocalAsrModel model, HttpClient http, IProgress<double>? progress, Action<string>? log, CancellationToken ct)
    {
        Directory.CreateDirectory(LocalAsrModels.ModelsDir);
        var final = LocalAsrModels.PathFor(model);
        var part = final + ".part";

        Exception? last = null;
        var fruitless = 0;
        // Stops after five failed attempts in a row that added no bytes, or after 200 attempts
        // overall, whichever comes first.
        for (var attempt = 1; fruitless < 5 && attempt <= 200; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // The existing .part length is the resume point; startedAt keeps it to judge whether
            // this attempt made progress.
            var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
            var startedAt = have;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, model.Url);
                if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);

                using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
                // The server rejects the resume point, so the partial file is discarded and the
                // next pass starts from zero; this path does not count as fruitless.
                if (res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have > 0)
                {
                    File.Delete(part);
                    continue;
                }
                res.EnsureSuccessStatusCode();

                // A 200 reply to a Range request carries the whole file, so the download restarts
                // and the .part file is overwritten.
                var resumed = have > 0 && res.StatusCode == HttpStatusCode.PartialContent;
                if (!resumed) have = 0;
                // With 1,000 bytes held and a Content-Length of 9,000 the total is 10,000; without
                // a length it falls back to the model's approximate size.
                var total = have + (res.Content.Headers.ContentLength ?? Math.Max(0, model.ApproxBytes - have));
                log?.Invoke($"asr download {model.Id} attempt={attempt} from={have} total={total} resumed={resumed}");

                // Append only when the server confirmed a partial reply; otherwise Create
                // truncates the old partial data.
                await using (var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await using (var dst = new FileStream(part,
                                 resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
                                 1024 * 1024))
                {
                    var buffer = new byte[1024 * 1024];
                    long done = have;
                    while (true)
                    {
                        // A fresh 45-second timer per read, linked to the caller's token, detects
                        // a connection that stays open but sends nothing.
                        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        stall.CancelAfter(TimeSpan.FromSeconds(45));
                        int read;
                        try
                        {
                            read = await src.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // Only the stall timer fired, so it becomes an IOException and is
                            // retried like a dropped connection.
                            throw new IOException("ไม่มีข้อมูลเข้ามา 45 วินาที");
                        }
                        if (read <= 0) break;
                        await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        done += read;
                        if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
                    }
                }

                // Any older copy at the final path is removed so the move can complete.
                if (File.Exists(final)) File.Delete(final);
                File.Move(part, final);
                return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is IOException || ex is HttpRequestException)
            {
                last = ex;
                var after = File.Exists(part) ? new FileInfo(part).Length : 0L;
                // Any growth resets the streak; an attempt that fails with no new bytes adds one
                // toward the limit of five.
                fruitless = after > startedAt ? 0 : fruitless + 1;
                log?.Invoke($"asr download {model.Id} attempt={attempt} dropped at {(File.Exists(part) ? new FileInfo(part).Length : 0L)} bytes: {ex.Message}");
                // Short, growing pause before the next Range request.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(10, 2 * attempt)), ct).ConfigureAwait(false);
            }
        }

        // Reached only when retries run out; the last recorded error is rethrown, or a generic
        // IOException if none was recorded.
        throw last ?? new IOException("ดาวน์โหลดไม่สำเร็จ");
    }
}
