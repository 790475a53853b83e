/*
 * Covers voice billing sessions and meeting sessions, each addressed by a session id escaped into
 * the route. Voice-session calls post an empty JSON object to the tick, speech-detected and stop
 * routes. Meeting audio goes up as multipart forms built by FileForm, either as the whole
 * recording at once or as numbered segments followed by a finalize call. The form is built inside
 * a factory handed to SendAsync, so each retry opens the file again and sends a fresh stream.
 */
using System.Net.Http.Headers;
using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.Api.Services;

/// <summary>Voice billing sessions and meeting (cloud transcription) sessions.</summary>
public sealed partial class ThaiTranslatorApiClient
{
    public Task<VoiceSessionStartResponse> StartVoiceSessionAsync(VoiceSessionStartRequest request, CancellationToken ct = default)
        => PostAsync<VoiceSessionStartResponse>("voice/session/start", request, ct);

    /// <summary>
    /// One POST per tick with {} as body; the session id in the route picks the session.
    /// </summary>
    public Task<VoiceTickResponse> TickVoiceSessionAsync(string sessionId, CancellationToken ct = default)
        => PostAsync<VoiceTickResponse>($"voice/session/{Esc(sessionId)}/tick", new { }, ct);

    public Task<VoiceSpeechDetectedResponse> MarkVoiceSpeechDetectedAsync(string sessionId, CancellationToken ct = default)
        => PostAsync<VoiceSpeechDetectedResponse>($"voice/session/{Esc(sessionId)}/speech-detected", new { }, ct);

    public Task<VoiceSessionStopResponse> StopVoiceSessionAsync(string sessionId, CancellationToken ct = default)
        => PostAsync<VoiceSessionStopResponse>($"voice/session/{Esc(sessionId)}/stop", new { }, ct);

    public Task<MeetingSessionCreateResponse> CreateMeetingSessionAsync(string title, string captureSource, string sourceLang,
        string targetLang, CancellationToken ct = default)
        => PostAsync<MeetingSessionCreateResponse>("meeting-sessions",
            new MeetingSessionCreateRequest(title, captureSource, sourceLang, targetLang), ct);

    /// <summary>POST meeting-sessions/{id}/audio: the whole recording as one multipart upload.</summary>
    public async Task UploadMeetingAudioAsync(string sessionId, string filePath, string contentType, string fileName,
        long durationMs, string captureSource, CancellationToken ct = default)
    {
        // durationMs and captureSource go as text parts before the file, and the file part carries
        // the caller's file name.
        using var _ = await SendAsync(HttpMethod.Post, $"meeting-sessions/{Esc(sessionId)}/audio",
            () => FileForm(filePath, contentType, fileName,
                ("durationMs", durationMs.ToString()), ("captureSource", captureSource)), ct).ConfigureAwait(false);
    }

    /// <summary>POST meeting-sessions/{id}/batches: one segment of a recording that is sent in parts.</summary>
    public async Task<MeetingBatchUploadResponse> UploadMeetingBatchAsync(string sessionId, string filePath, string mimeType,
        int segmentIndex, long startMs, long durationMs, CancellationToken ct = default)
    {
        // Unlike the whole-file upload, the part's file name comes from the path, e.g.
        // /tmp/seg3.webm gives seg3.webm.
        using var resp = await SendAsync(HttpMethod.Post, $"meeting-sessions/{Esc(sessionId)}/batches",
            () => FileForm(filePath, mimeType, Path.GetFileName(filePath), ("segmentIndex", segmentIndex.ToString()),
                ("startMs", startMs.ToString()), ("durationMs", durationMs.ToString())), ct).ConfigureAwait(false);
        // Read through ReadAsync directly because PostAsync only sends JSON bodies, not multipart
        // forms.
        return (await ReadAsync<MeetingBatchUploadResponse>(resp, ct).ConfigureAwait(false))!;
    }

    /// <summary>POST meeting-sessions/{id}/finalize: all batches are in; the server joins and transcribes them.</summary>
    public async Task FinalizeMeetingSessionAsync(string sessionId, long durationMs, string stoppedAt, CancellationToken ct = default)
    {
        // stoppedAt is sent as the caller's string unchanged; the answer body is ignored.
        using var _ = await SendAsync(HttpMethod.Post, $"meeting-sessions/{Esc(sessionId)}/finalize",
            () => JsonBody(new { durationMs, stoppedAt }), ct).ConfigureAwait(false);
    }

    public Task<MeetingHeartbeatResponse> MeetingHeartbeatAsync(string sessionId, CancellationToken ct = default)
        => PostAsync<MeetingHeartbeatResponse>($"meeting-sessions/{Esc(sessionId)}/heartbeat", new { }, ct);

    public Task<MeetingSessionDetailResponse> GetMeetingSessionAsync(string sessionId, CancellationToken ct = default)
        => GetAsync<MeetingSessionDetailResponse>($"meeting-sessions/{Esc(sessionId)}", ct);

    /// <summary>GET meeting-sessions?page=&amp;limit= (and sourceType= when given), newest first.</summary>
    public Task<MeetingSessionListResponse> ListMeetingSessionsAsync(int page, int limit, string? sourceType = null,
        CancellationToken ct = default)
        => GetAsync<MeetingSessionListResponse>(
            $"meeting-sessions?page={page}&limit={limit}" + (sourceType is null ? "" : "&sourceType=" + Esc(sourceType)), ct);

    /// <summary>
    /// Builds one multipart form: the named text fields first, then the file under the part name
    /// "file".
    /// </summary>
    private static MultipartFormDataContent FileForm(string filePath, string contentType, string fileName,
        params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        // The file is opened when the factory runs; disposing the request disposes the form, its
        // parts and this stream, and a missing file throws from inside the send.
        var file = new StreamContent(File.OpenRead(filePath));
        // The caller's value is parsed as a media type, so a malformed one throws FormatException
        // here.
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(file, "file", fileName);
        return form;
    }
}
