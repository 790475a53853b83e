/*
 * Voice sessions and meetings live in dictionaries that Map creates, and the lookups return a
 * session only to the account that owns it, so another account's id gets a 404. An account can
 * have only one unstopped voice session. That session bills nothing until speech-detected, which
 * takes one credit and opens unit 0 for 45 s. Each tick then takes one credit for every unit end
 * already passed: a tick 100 s after speech charges units 1 and 2. A 402 for a short balance keeps
 * the charges made before it. A meeting gets either one whole upload through audio, which replaces
 * any parts, or batches up to finalize. Its status moves only when GET polls it, from transcribing
 * to translating to completed. The poll that leaves translating charges ceil(duration in minutes),
 * at least 1 (150000 ms costs 3), or marks the meeting failed. Transcripts and their links need
 * completed, and each part gives one mock line.
 */
using System.Text;
using System.Text.Json;
using ThaiGameTranslator.Api.Models;
using static ThaiGameTranslator.Stubs.Backend.StubBackend;

namespace ThaiGameTranslator.Stubs.Backend;

/// <summary>
/// Stand-in for the cloud API's voice billing sessions (one credit for each 45 s unit from the
/// first speech on) and meeting sessions (uploads kept, transcription marked as mock: each
/// uploaded part becomes a transcript line that describes it, with its stand-in translation).
/// </summary>
public static class VoiceRoutes
{
    private const int UnitSeconds = 45;

    private sealed class VoiceSession(Account owner)
    {
        public Account Owner { get; } = owner;
        public string Id { get; } = NewId("vs");
        public bool Stopped { get; set; }
        public DateTime? SpeechAt { get; set; }
        public int Unit { get; set; } = -1;
        public DateTime UnitEnds { get; set; }
        public int Charged { get; set; }
        public string? UnitEndsIso => Unit < 0 ? null : Iso(UnitEnds);
    }

    private sealed record Part(long StartMs, long DurationMs, string FileName, string Mime, byte[] Bytes);

    private sealed class Meeting(Account owner, MeetingSessionCreateRequest req)
    {
        public Account Owner { get; } = owner;
        public MeetingSessionCreateRequest Request { get; } = req;
        public string Id { get; } = NewId("mtg");
        public DateTime Created { get; } = DateTime.UtcNow;
        public string Status { get; set; } = "recording";
        public List<Part> Parts { get; } = [];
        public long DurationMs { get; set; }
        public int Charged { get; set; }
        public MeetingSessionErrorDto? Error { get; set; }
        public bool Finalized => Status != "recording";

        public List<(Part Part, string Original, string Thai)> Lines() => Parts.Select((p, i) =>
        {
            var original = $"(mock transcript) part {i + 1}: {p.Bytes.Length:N0} bytes of {p.Mime}, " +
                           $"{TimeSpan.FromMilliseconds(p.StartMs):mm\\:ss}-{TimeSpan.FromMilliseconds(p.StartMs + p.DurationMs):mm\\:ss}";
            return (p, original, TextRoutes.Translate(original));
        }).ToList();
    }

    private sealed record FinalizeBody(long DurationMs, string? StoppedAt);

    public static void Map(WebApplication app)
    {
        var voice = new Dictionary<string, VoiceSession>();
        VoiceSession? Voice(string id, Account me) => voice.TryGetValue(id, out var s) && s.Owner == me ? s : null;
        IResult NoCredits() => Error(402, "INSUFFICIENT_CREDITS_DURING_VOICE", "not enough credits for the next voice unit");
        IResult NoSession() => Error(404, "VOICE_SESSION_NOT_FOUND", "no such voice session");

        app.MapPost("/voice/session/start", (VoiceSessionStartRequest req, Account me) =>
        {
            if (voice.Values.FirstOrDefault(s => s.Owner == me && !s.Stopped) is { } open)
                return Error(409, "VOICE_SESSION_ALREADY_ACTIVE", "a voice session is still open", new { existingSessionId = open.Id });
            var s = new VoiceSession(me);
            voice[s.Id] = s;
            return Results.Ok(new VoiceSessionStartResponse(s.Id, false, false, 0, UnitSeconds, me.Credits));
        });
        app.MapPost("/voice/session/{id}/speech-detected", (string id, Account me) =>
        {
            if (Voice(id, me) is not { Stopped: false } s) return NoSession();
            if (s.SpeechAt is null)
            {
                if (!me.Spend(1)) return NoCredits();
                (s.SpeechAt, s.Unit, s.UnitEnds, s.Charged) = (DateTime.UtcNow, 0, DateTime.UtcNow.AddSeconds(UnitSeconds), 1);
            }
            return Results.Ok(new VoiceSpeechDetectedResponse(true, new VoiceSpeechDetectedData(true, s.Charged, s.Unit, s.UnitEndsIso!, me.Credits)));
        });
        app.MapPost("/voice/session/{id}/tick", (string id, Account me) =>
        {
            if (Voice(id, me) is not { Stopped: false } s) return NoSession();
            while (s.SpeechAt is not null && DateTime.UtcNow >= s.UnitEnds)
            {
                if (!me.Spend(1)) return NoCredits();
                (s.Unit, s.UnitEnds, s.Charged) = (s.Unit + 1, s.UnitEnds.AddSeconds(UnitSeconds), s.Charged + 1);
            }
            return Results.Ok(new VoiceTickResponse(s.Charged, Math.Max(0, s.Unit), s.UnitEndsIso ?? "", me.Credits));
        });
        app.MapPost("/voice/session/{id}/stop", (string id, Account me) =>
        {
            if (Voice(id, me) is not { } s) return NoSession();
            s.Stopped = true;
            var after = s.SpeechAt is { } at ? (int)(DateTime.UtcNow - at).TotalSeconds : 0;
            return Results.Ok(new VoiceSessionStopResponse(true, new VoiceSessionStopData(s.Id, s.SpeechAt is not null, s.SpeechAt is not null,
                after, UnitSeconds, s.Charged, me.Credits, null)));
        });

        MapMeetings(app);
    }

    private static void MapMeetings(WebApplication app)
    {
        var meetings = new Dictionary<string, Meeting>();
        Meeting? Find(string id, Account me) => meetings.TryGetValue(id, out var m) && m.Owner == me ? m : null;
        IResult NotFound() => Error(404, "MEETING_SESSION_NOT_FOUND", "no such meeting session");

        async Task<Part> ReadPart(HttpRequest req, long startMs, string durationField)
        {
            var form = await req.ReadFormAsync();
            var file = form.Files["file"] ?? throw new BadHttpRequestException("file is required");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            return new Part(startMs, long.TryParse(form[durationField], out var d) ? d : 0, file.FileName,
                file.ContentType ?? "application/octet-stream", ms.ToArray());
        }

        app.MapPost("/meeting-sessions", (MeetingSessionCreateRequest req, Account me) =>
        {
            if (me.Credits < 1) return Error(402, "INSUFFICIENT_CREDITS", "cloud transcription needs credits");
            var m = new Meeting(me, req);
            meetings[m.Id] = m;
            return Results.Ok(new MeetingSessionCreateResponse { Id = m.Id, Status = m.Status, CreatedAt = Iso(m.Created) });
        });
        app.MapPost("/meeting-sessions/{id}/audio", async (string id, HttpRequest req, Account me) =>
        {
            if (Find(id, me) is not { } m) return NotFound();
            var part = await ReadPart(req, 0, "durationMs");
            m.Parts.Clear();
            m.Parts.Add(part);
            (m.DurationMs, m.Status) = (part.DurationMs, "transcribing");
            return Results.Ok(new { id = m.Id, status = m.Status });
        });
        app.MapPost("/meeting-sessions/{id}/batches", async (string id, HttpRequest req, Account me) =>
        {
            if (Find(id, me) is not { Finalized: false } m) return NotFound();
            var form = await req.ReadFormAsync();
            var part = await ReadPart(req, long.TryParse(form["startMs"], out var s) ? s : 0, "durationMs");
            m.Parts.Add(part);
            return Results.Ok(new MeetingBatchUploadResponse
            {
                Id = m.Id, Status = m.Status, BatchIndex = int.TryParse(form["segmentIndex"], out var i) ? i : m.Parts.Count - 1,
                Batches = m.Parts.Count,
            });
        });
        app.MapPost("/meeting-sessions/{id}/finalize", (string id, FinalizeBody body, Account me) =>
        {
            if (Find(id, me) is not { } m) return NotFound();
            (m.DurationMs, m.Status) = (body.DurationMs, "transcribing");
            return Results.Ok(new { id = m.Id, status = m.Status });
        });
        app.MapPost("/meeting-sessions/{id}/heartbeat", (string id, Account me) => Find(id, me) is { } m
            ? Results.Ok(new MeetingHeartbeatResponse { Status = m.Status, RecordingComplete = m.Finalized, Finalized = m.Finalized })
            : NotFound());
        // Each poll moves a finalized session one step: transcribing, translating, completed.
        app.MapGet("/meeting-sessions/{id}", (string id, Account me) =>
        {
            if (Find(id, me) is not { } m) return NotFound();
            if (m.Status == "translating")
            {
                var cost = Math.Max(1, (int)Math.Ceiling(m.DurationMs / 60_000.0));
                if (me.Spend(cost)) (m.Status, m.Charged) = ("completed", cost);
                else (m.Status, m.Error) = ("failed", new MeetingSessionErrorDto { Code = "INSUFFICIENT_CREDITS", Message = "not enough credits", Step = "billing" });
            }
            else if (m.Status == "transcribing") m.Status = "translating";
            var lines = m.Lines();
            return Results.Ok(new MeetingSessionDetailResponse
            {
                Id = m.Id, Status = m.Status, Title = m.Request.Title, DurationMs = m.DurationMs, TranscriptionIsMock = true,
                TranscriptionProvider = "stand-in", CreditsCharged = m.Charged, Error = m.Error,
                TranscriptPreview = m.Status == "completed"
                    ? new MeetingTranscriptPreviewDto { Original = string.Join("\n", lines.Select(l => l.Original)), Thai = string.Join("\n", lines.Select(l => l.Thai)) }
                    : null,
            });
        });
        app.MapGet("/meeting-sessions", (int? page, int? limit, string? sourceType, Account me, HttpRequest req) =>
        {
            var (p, l) = (Math.Max(1, page ?? 1), Math.Clamp(limit ?? 20, 1, 100));
            var mine = meetings.Values.Where(m => m.Owner == me && (sourceType is null || m.Request.SourceType == sourceType))
                .OrderByDescending(m => m.Created).ToList();
            return Results.Ok(new MeetingSessionListResponse
            {
                Items = mine.Skip((p - 1) * l).Take(l).Select(m =>
                {
                    var done = m.Status == "completed";
                    var link = BaseUrl(req) + $"meeting-sessions/{m.Id}/";
                    return new MeetingSessionListItem
                    {
                        Id = m.Id, Title = m.Request.Title, Status = m.Status, SourceType = m.Request.SourceType, DurationMs = m.DurationMs,
                        StartedAt = Iso(m.Created), CreatedAt = Iso(m.Created),
                        Audio = new MeetingSessionAudioDto
                        {
                            HasFile = m.Parts.Count > 0, OriginalFileName = m.Parts.FirstOrDefault()?.FileName,
                            MimeType = m.Parts.FirstOrDefault()?.Mime, SizeBytes = m.Parts.Sum(x => (long)x.Bytes.Length),
                        },
                        DownloadUrls = new MeetingDownloadUrlsDto
                        {
                            Audio = m.Parts.Count > 0 ? link + "audio/download" : null,
                            TranscriptOriginal = done ? link + "transcript/original/download" : null,
                            TranscriptTh = done ? link + "transcript/th/download" : null,
                        },
                    };
                }).ToList(),
                Page = p, Limit = l, Total = mine.Count, TotalPages = (mine.Count + l - 1) / l,
            });
        });

        IResult Completed(string id, Account me, Func<Meeting, IResult> answer) =>
            Find(id, me) is not { } m ? NotFound()
            : m.Status != "completed" ? Error(409, "TRANSCRIPT_NOT_READY", "the transcript is not ready")
            : answer(m);
        IResult Text(IEnumerable<string> lines) => Results.Text(string.Join("\n", lines), "text/plain", Encoding.UTF8);
        app.MapGet("/meeting-sessions/{id}/transcript/original/download", (string id, Account me) =>
            Completed(id, me, m => Text(m.Lines().Select(l => l.Original))));
        app.MapGet("/meeting-sessions/{id}/transcript/th/download", (string id, Account me) =>
            Completed(id, me, m => Text(m.Lines().Select(l => l.Thai))));
        app.MapGet("/meeting-sessions/{id}/segments/download", (string id, Account me) => Completed(id, me, m =>
            Results.Text(JsonSerializer.Serialize(new
            {
                segments = m.Lines().Select((l, i) => new
                {
                    index = i, start = l.Part.StartMs / 1000.0, end = (l.Part.StartMs + l.Part.DurationMs) / 1000.0,
                    text = l.Original, thai = l.Thai,
                }),
            }), "application/json", Encoding.UTF8)));
        app.MapGet("/meeting-sessions/{id}/audio/download", (string id, Account me) => Find(id, me) is { Parts.Count: > 0 } m
            ? Results.File(m.Parts.SelectMany(p => p.Bytes).ToArray(), m.Parts[0].Mime)
            : NotFound());
    }
}
