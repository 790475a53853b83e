/*
 * Map keeps quotes, patch jobs and a shared translation cache in dictionaries local to one Map
 * call, and every job lookup checks that the caller owns the job. A job starts from the caller's
 * own quote, only when the account has no other open job and can pay the quoted credits: 250
 * missing characters cost 3 plus a fee of 1, so 4. Uploaded batches are translated at once with
 * TextRoutes.Translate and fill the cache that cache-check reads. Cancelling an open job refunds
 * all its reserved credits; a completed local job refunds what its reported characters did not
 * use.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Services.GamePatch.Models;
using static ThaiGameTranslator.Stubs.Backend.StubBackend;

namespace ThaiGameTranslator.Stubs.Backend;

/// <summary>
/// Stand-in for the cloud API's game patch jobs: quotes (1 credit a 100 missing characters plus a
/// 10% fee), credits reserved at start, the uploaded patch map and batches kept, each poll moving
/// the job a step to ready_to_install, and a download package built from what was uploaded with
/// the stand-in translations. Local jobs (documents, video) reserve and settle credits only.
/// </summary>
public static class PatchRoutes
{
    private sealed record Segment(string? SourceText, string? JsonPath, string? Kind, string Translated);

    private sealed class Job(Account owner, GamePatchQuoteRequest quote, int credits)
    {
        public Account Owner { get; } = owner;
        public GamePatchQuoteRequest Quote { get; } = quote;
        public string Id { get; } = NewId("job");
        public int Reserved { get; } = credits;
        public int Used { get; set; }
        public int Refunded { get; set; }
        public string Status { get; set; } = "waiting_for_upload";
        public string? Engine { get; set; } = quote.Engine;
        public string? Runtime { get; set; } = quote.Runtime;
        public GamePatchJobFontPatchMeta? Font { get; set; }
        public List<GamePatchJobPatchMapFile> Files { get; } = [];
        public Dictionary<string, Segment> Segments { get; } = [];
        public int Batches { get; set; }
        public int Cached { get; set; }
        public string? ManifestId { get; set; }
        public bool Done => Status is "ready_to_install" or "installed";
        public bool Open => !Done && Status is not ("cancelled" or "failed");

        public int Progress => Status switch
        {
            "uploading" => 10, "queued" => 20, "translating" => 50, "generating_patch" => 80, "ready_to_install" or "installed" => 100, _ => 0,
        };
    }

    private sealed record LocalJob(Account Owner, int Reserved)
    {
        public string Id { get; } = NewId("local");
        public bool Open { get; set; } = true;
    }

    private static int Credits(int chars) => Math.Max(1, (int)Math.Ceiling(chars / 100.0));

    public static void Map(WebApplication app)
    {
        var quotes = new Dictionary<string, (Account Owner, GamePatchQuoteRequest Request, int Credits)>();
        var jobs = new Dictionary<string, Job>();
        // Translations the server holds, by source hash, style and language (the cache check answers from it).
        var cache = new Dictionary<(string Hash, string Style, string Lang), string>();
        Job? Find(string id, Account me) => jobs.TryGetValue(id, out var j) && j.Owner == me ? j : null;
        IResult NoJob() => Error(404, "PATCH_JOB_NOT_FOUND", "no such patch job");
        IResult NoCredits(int required, Account me) => Error(402, "INSUFFICIENT_CREDITS", "not enough credits",
            new { required, balance = me.Credits });

        app.MapPost("/game-patch/quote", (GamePatchQuoteRequest req, Account me) =>
        {
            var baseCredits = Credits(req.Scan?.MissingChars ?? 0);
            var fee = (int)Math.Ceiling(baseCredits * 0.1);
            var id = NewId("quote");
            quotes[id] = (me, req, baseCredits + fee);
            return Results.Ok(new GamePatchQuoteResponse(id, true, Iso(DateTime.UtcNow.AddMinutes(30)), baseCredits, 0.1, fee,
                baseCredits + fee, "ceil(missingChars / 100) + 10% platform fee", req.Scan?.MissingChars ?? 0, req.Scan?.CachedChars ?? 0));
        });
        app.MapPost("/game-patch/jobs/start", (GamePatchJobStartRequest req, Account me) =>
        {
            if (!quotes.TryGetValue(req.QuoteId, out var q) || q.Owner != me) return Error(404, "QUOTE_NOT_FOUND", "no such quote");
            if (jobs.Values.FirstOrDefault(j => j.Owner == me && j.Open) is { } open)
                return Error(409, "ACTIVE_PATCH_JOB_EXISTS", "a patch job is still running", new { jobId = open.Id });
            if (!me.Spend(q.Credits)) return NoCredits(q.Credits, me);
            var job = new Job(me, q.Request, q.Credits);
            jobs[job.Id] = job;
            return Results.Ok(new GamePatchJobStartResponse(true, job.Id, job.Reserved, (int)me.Credits, job.Status, true));
        });
        app.MapPost("/game-patch/jobs/{id}/patch-map/chunks", (string id, GamePatchJobPatchMapRequest req, Account me) =>
        {
            if (Find(id, me) is not { Open: true } job) return NoJob();
            job.Engine = req.Engine ?? job.Engine;
            job.Runtime = req.Runtime ?? job.Runtime;
            job.Font = req.FontPatch ?? job.Font;
            job.Files.AddRange(req.Files);
            job.Status = "uploading";
            return Results.Ok(new GamePatchJobPatchMapChunkResponse(true, req.Files.Count, job.Files.Count, job.Files.Sum(f => f.Segments.Count)));
        });
        app.MapPost("/game-patch/cache-check", (GamePatchCacheCheckRequest req) =>
        {
            var hits = req.Items.Where(i => cache.ContainsKey((i.SourceHash, req.StyleId, req.TargetLang)))
                .Select(i => new GamePatchCacheCheckHit(i.SourceHash, "tv_" + i.SourceHash, req.StyleId, i.SegmentId,
                    cache[(i.SourceHash, req.StyleId, req.TargetLang)])).ToList();
            return Results.Ok(new GamePatchCacheCheckResponse(hits,
                req.Items.Select(i => i.SourceHash).Except(hits.Select(h => h.SourceHash)).ToList()));
        });
        app.MapPost("/game-patch/jobs/{id}/cache-hits", (string id, GamePatchJobCacheHitsRequest req, Account me) =>
        {
            if (Find(id, me) is not { Open: true } job) return NoJob();
            var accepted = req.Items.Count(i => job.Segments.TryAdd(i.SegmentId, new Segment(null, null, null, i.TranslatedText)));
            job.Cached += accepted;
            return Results.Ok(new GamePatchJobCacheHitsResponse(true, accepted, req.Items.Count - accepted, job.Cached));
        });
        app.MapPost("/game-patch/jobs/{id}/batches", (string id, GamePatchJobBatchRequest req, Account me) =>
        {
            if (Find(id, me) is not { Open: true } job) return NoJob();
            foreach (var item in req.Items)
            {
                var text = TextRoutes.Translate(item.SourceText);
                job.Segments[item.SegmentId] = new Segment(item.SourceText, item.Context?.JsonPath, item.Type, text);
                cache[(item.SourceHash, job.Quote.StyleId ?? "", job.Quote.TargetLang ?? "")] = text;
            }
            job.Batches++;
            job.Status = "uploading";
            return Results.Ok(new GamePatchJobBatchResponse(true, req.BatchIndex, req.Items.Count, 0, job.Segments.Count));
        });
        app.MapPost("/game-patch/jobs/{id}/batches/complete", (string id, Account me) =>
        {
            if (Find(id, me) is not { Open: true } job) return NoJob();
            job.Status = "queued";
            return Results.Ok(new GamePatchJobBatchesCompleteResponse(true, job.Id, job.Status, job.Segments.Count, job.Batches));
        });
        // Each poll moves a queued job one step: translating, generating_patch, ready_to_install.
        app.MapGet("/game-patch/job/{id}", (string id, Account me) =>
        {
            if (Find(id, me) is not { } job) return NoJob();
            job.Status = job.Status switch { "queued" => "translating", "translating" => "generating_patch", "generating_patch" => "ready_to_install", var s => s };
            if (job.Status == "ready_to_install" && job.ManifestId is null) (job.ManifestId, job.Used) = (NewId("manifest"), job.Reserved);
            int? translated = job.Done ? job.Segments.Count : null;
            return Results.Ok(new GamePatchJobStatus(job.Id, job.Status, "patch", job.Progress, job.Reserved, job.Reserved, job.Used, job.Refunded,
                job.Files.Sum(f => f.Segments.Count), job.Cached, job.Segments.Count - job.Cached, "", translated, null,
                Phase: job.Status, GameTitle: job.Quote.DetectedTitle, Engine: job.Engine, StyleId: job.Quote.StyleId,
                OverallProgressPercent: job.Progress, TotalFiles: job.Files.Count, TotalBatches: job.Batches, UploadedBatches: job.Batches,
                TranslatedBatches: job.Done ? job.Batches : 0, TranslatedSegments: translated, PatchManifestId: job.ManifestId,
                RequiresInstallConfirmation: job.Status == "ready_to_install", Runtime: job.Runtime));
        });
        app.MapGet("/game-patch/active-job", (Account me) => Results.Ok(
            jobs.Values.FirstOrDefault(j => j.Owner == me && j.Status is not ("installed" or "cancelled" or "failed")) is { } job
                ? new GamePatchActiveJobResponse(true, new GamePatchActiveJobSummary(job.Id, job.Quote.DetectedTitle ?? "", job.Engine ?? "",
                    job.Quote.StyleId ?? "", job.Status, job.Progress, job.Done ? job.Batches : 0, job.Batches,
                    job.Done ? job.Segments.Count : 0, job.Files.Sum(f => f.Segments.Count), 0, job.Status,
                    job.ManifestId, job.Done, job.Status == "ready_to_install", JobType: "patch"))
                : new GamePatchActiveJobResponse(false)));
        app.MapPost("/game-patch/jobs/{id}/cancel", (string id, Account me) =>
        {
            if (Find(id, me) is not { } job) return NoJob();
            if (!job.Open) return Error(409, "JOB_NOT_CANCELLABLE", "this job has ended");
            me.Refund(job.Reserved);
            (job.Status, job.Refunded) = ("cancelled", job.Reserved);
            return Results.Ok(new GamePatchJobCancelResponse(true, job.Status, job.Refunded));
        });
        app.MapGet("/game-patch/download/{manifestId}", (string manifestId, Account me, HttpRequest req) =>
            jobs.Values.Any(j => j.Owner == me && j.ManifestId == manifestId)
                ? Results.Ok(new GamePatchDownloadResponse(true, true, NewId("dl"), BaseUrl(req) + $"game-patch/files/{manifestId}", ""))
                : Error(404, "MANIFEST_NOT_FOUND", "no such patch"));
        app.MapGet("/game-patch/files/{manifestId}", (string manifestId, Account me) =>
            jobs.Values.FirstOrDefault(j => j.Owner == me && j.ManifestId == manifestId) is { } job
                ? Results.File(Package(job), "application/zip", manifestId + ".tjp")
                : Error(404, "MANIFEST_NOT_FOUND", "no such patch"));
        app.MapGet("/game-patch/entitlement", (string? gameFingerprintId, string? styleId, string? targetLang, Account me) =>
            Results.Ok(jobs.Values.LastOrDefault(j => j.Owner == me && j.Done && j.Quote.GameFingerprintId == gameFingerprintId
                                                      && j.Quote.StyleId == styleId && j.Quote.TargetLang == targetLang) is { } job
                ? new ResolveEntitlementResponse(true, job.ManifestId, 1, PatchKey(job), "owned")
                : new ResolveEntitlementResponse(false, null, null, "", "not_owned")));
        app.MapPost("/game-patch/jobs/{id}/installed", (string id, Account me) =>
        {
            if (Find(id, me) is not { Done: true } job) return NoJob();
            job.Status = "installed";
            return Results.Ok(new { ok = true, jobId = job.Id, status = job.Status });
        });
        app.MapPost("/game-patch/jobs/{id}/install-failed", (string id, ReportInstallFailedRequest req, Account me) =>
            Find(id, me) is { } job
                ? Results.Ok(new ReportInstallFailedResponse(true, job.Id, job.Status, "failed"))
                : NoJob());

        MapLocal(app);
    }

    private static void MapLocal(WebApplication app)
    {
        var local = new Dictionary<string, LocalJob>();
        static int Chars(LocalPatchStartRequest r) => r.EstimatedChars ?? r.SourceTotalChars ?? r.EstimatedLines * 40;
        IResult? Closed(string id, Account me, out LocalJob job) =>
            !local.TryGetValue(id, out job!) || job.Owner != me ? Error(404, "PATCH_JOB_NOT_FOUND", "no such job")
            : !job.Open ? Error(409, "JOB_NOT_OPEN", "this job has ended") : null;

        app.MapPost("/game-patch/quote-local", (LocalPatchStartRequest req, Account me) =>
            Results.Ok(new LocalPatchQuoteResponse(true, Credits(Chars(req)), (decimal)me.Credits - Credits(Chars(req)), Chars(req), "credits")));
        app.MapPost("/game-patch/start", (LocalPatchStartRequest req, Account me) =>
        {
            var credits = Credits(Chars(req));
            if (!me.Spend(credits)) return Error(402, "INSUFFICIENT_CREDITS", "not enough credits", new { required = credits, balance = me.Credits });
            var job = new LocalJob(me, credits);
            local[job.Id] = job;
            return Results.Ok(new LocalPatchStartResponse(true, job.Id, "in_progress", credits, credits, (decimal)me.Credits, Chars(req), "credits"));
        });
        app.MapPost("/game-patch/local/{id}/complete", (string id, LocalPatchCompleteRequest req, Account me) =>
        {
            if (Closed(id, me, out var job) is { } refused) return refused;
            var used = req.TranslatedChars is { } c ? Math.Min(job.Reserved, Credits(c)) : job.Reserved;
            me.Refund(job.Reserved - used);
            job.Open = false;
            return Results.Ok(new LocalPatchCompleteResponse(true, job.Id, "completed", used, job.Reserved - used, (decimal)me.Credits));
        });
        app.MapPost("/game-patch/local/{id}/cancel", (string id, LocalPatchCancelRequest req, Account me) =>
        {
            if (Closed(id, me, out var job) is { } refused) return refused;
            me.Refund(job.Reserved);
            job.Open = false;
            return Results.Ok(new LocalPatchCancelResponse(true, job.Id, "cancelled", job.Reserved, (decimal)me.Credits));
        });
    }

    private static string PatchKey(Job job) => $"{job.Quote.GameFingerprintId}:{job.Quote.StyleId}:{job.Quote.TargetLang}";

    /// <summary>
    /// The patch package (manifest.json, patches.json, signature.json with their SHA-256 hashes) of
    /// the job's patch map and translated segments, in the package format the app's reader accepts.
    /// </summary>
    private static byte[] Package(Job job)
    {
        var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        var files = job.Files.Select(f => new TjpFileOps
        {
            Path = f.Path, OriginalFileHash = f.OriginalFileHash,
            Operations = f.Segments.Where(s => job.Segments.ContainsKey(s.SegmentId)).Select(s =>
            {
                var seg = job.Segments[s.SegmentId];
                return new TjpReplaceSegmentOp
                {
                    Type = seg.JsonPath is null ? "replace_segment" : "replace_json_segment", SegmentId = s.SegmentId,
                    ReplaceMode = s.ReplaceMode, SourceHash = s.SourceHash, AnchorBeforeHash = s.AnchorBeforeHash ?? "",
                    AnchorAfterHash = s.AnchorAfterHash ?? "", TranslatedText = seg.Translated, JsonPath = seg.JsonPath,
                    SourceText = seg.SourceText, Kind = seg.Kind,
                };
            }).ToList(),
        }).ToList();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new TjpManifest
        {
            Format = "cyvovik-patch", FormatVersion = 1, PatchKey = PatchKey(job), Filename = job.ManifestId + ".tjp",
            Game = new TjpGame
            {
                Engine = job.Engine ?? "", Runtime = job.Runtime ?? "", SourceAppAsarHash = job.Quote.AppAsarHash ?? "",
                FileListHash = job.Quote.FileListHash ?? "",
                FontPatch = job.Font is { } font ? new TjpFontPatch { Enabled = font.Enabled, FontFamily = font.FontFamily, Mode = font.Mode } : null,
            },
            Translation = new TjpTranslation { SourceLang = "auto", TargetLang = job.Quote.TargetLang ?? "th", StyleId = job.Quote.StyleId ?? "general", PromptVersion = "stand-in" },
            Patch = new TjpPatchInfo { Version = 1, SegmentCount = files.Sum(f => f.Operations.Count) },
        }, json);
        var patches = JsonSerializer.SerializeToUtf8Bytes(new TjpPatchesDocument { Files = files }, json);
        var signature = JsonSerializer.SerializeToUtf8Bytes(new TjpSignatureDocument
        {
            ManifestHash = Convert.ToHexStringLower(SHA256.HashData(manifest)), PatchHash = Convert.ToHexStringLower(SHA256.HashData(patches)),
        }, json);
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (name, bytes) in new[] { ("manifest.json", manifest), ("patches.json", patches), ("signature.json", signature) })
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(bytes);
            }
        return ms.ToArray();
    }
}
