/*
 * Request and response shapes for a meeting-recording API: a positional record for creating a
 * session, and mutable classes for creation, batch upload, heartbeat, session detail and paginated
 * listing. Non-nullable strings default to empty, so an object deserialized from a payload without
 * that field holds an empty string rather than null. Nullable members mark values that may be
 * absent. Detail and list items nest smaller DTOs for the transcript preview, error, audio
 * metadata and download links.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Positional record, so all four values are constructor parameters exposed as init-only
/// properties. Two requests with equal strings compare equal by value.
/// </summary>
public sealed record MeetingSessionCreateRequest(
    string Title,
    string SourceType,
    string SourceLanguage,
    string TargetLanguage);

public sealed class MeetingSessionCreateResponse
{
    public string Id { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? UploadUrl { get; set; }
    public string? CreatedAt { get; set; }
}

public sealed class MeetingBatchUploadResponse
{
    public string Id { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int BatchIndex { get; set; }
    public int Batches { get; set; }
}

public sealed class MeetingHeartbeatResponse
{
    public string Status { get; set; } = string.Empty;
    public bool RecordingComplete { get; set; }
    public bool Finalized { get; set; }
}

public sealed class MeetingTranscriptPreviewDto
{
    public string Original { get; set; } = string.Empty;
    public string Thai { get; set; } = string.Empty;
}

public sealed class MeetingSessionErrorDto
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Step { get; set; } = string.Empty;
}

public sealed class MeetingSessionDetailResponse
{
    public string Id { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public bool TranscriptionIsMock { get; set; }
    public string TranscriptionProvider { get; set; } = string.Empty;
    public int CreditsCharged { get; set; }
    /// <summary>
    /// Null when the response carries no preview; unlike the string fields, it is not defaulted to
    /// an empty object.
    /// </summary>
    public MeetingTranscriptPreviewDto? TranscriptPreview { get; set; }
    public MeetingSessionErrorDto? Error { get; set; }
}

public sealed class MeetingSessionAudioDto
{
    public bool HasFile { get; set; }
    public string? OriginalFileName { get; set; }
    public string? MimeType { get; set; }
    public long SizeBytes { get; set; }
}

public sealed class MeetingDownloadUrlsDto
{
    public string? Audio { get; set; }
    public string? TranscriptOriginal { get; set; }
    public string? TranscriptTh { get; set; }
}

public sealed class MeetingSessionListItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string SourceType { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public string? StartedAt { get; set; }
    public string? CreatedAt { get; set; }
    public MeetingSessionAudioDto? Audio { get; set; }
    public MeetingDownloadUrlsDto? DownloadUrls { get; set; }
}

public sealed class MeetingSessionListResponse
{
    /// <summary>
    /// Starts as an empty list through the collection expression, so code can enumerate Items
    /// without a null check when the payload omits it.
    /// </summary>
    public List<MeetingSessionListItem> Items { get; set; } = [];
    public int Page { get; set; }
    public int Limit { get; set; }
    public int Total { get; set; }

    /// <summary>
    /// This is the only member in the file with an explicit JSON name, so it is always read and
    /// written as total_pages. Every other property follows whatever naming policy the serializer
    /// is configured with.
    /// </summary>
    [JsonPropertyName("total_pages")]
    public int TotalPages { get; set; }
}
