/*
 * Talks to a backend's speech-cache HTTP endpoints to resolve audio fingerprints to a cached
 * result, check installed cache versions for updates or disablement, post feedback about one
 * cache, and download package bytes. Each call builds a fresh request against the API base and
 * sends it through one shared HttpClient. A non-success status throws through
 * EnsureSuccessStatusCode before any body is read. Update entries from the sync check carry
 * package URLs that DownloadPackageAsync accepts, and it returns the bytes only after their
 * SHA-256 matches the checksum header the server sent. The lookup, sync and feedback calls always
 * attach the Bearer token, while the download attaches it only for the API's own origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Speech.Models;

namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Backend-routed speech-cache HTTP client. Sends requests to the backend
/// per-cache endpoints; every call to the API's own server ships a Bearer token.
///
/// Methods:
/// <list type="bullet">
///   <item><see cref="LookupAsync"/> — hash→cache routed resolve.</item>
///   <item><see cref="SyncCheckAsync"/> — installed-version update/disable manifest.</item>
///   <item><see cref="ReportFeedbackAsync"/> — per-cache feedback report.</item>
///   <item><see cref="DownloadPackageAsync"/> — package fetch with checksum verify.</item>
/// </list>
/// </summary>
public sealed class BackendSpeechCacheClient
{
    /// <summary>
    /// Created here when the caller passes none, then reused for every request; this class does not
    /// implement IDisposable and never disposes it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _authToken;
    private readonly Uri _apiBase;

    /// <summary>
    /// Lookup request shape.
    /// </summary>
    public sealed class LookupRequest
    {
        public required IReadOnlyList<string> AudioFingerprints { get; init; }
        public string? TitleHint { get; init; }
        public long? DurationMs { get; init; }
        /// <summary>
        /// These defaults are sent as-is unless the caller overrides them with an initializer.
        /// </summary>
        public string TargetLang { get; init; } = "th";
        public string Provider { get; init; } = "soniox";
        public string Model { get; init; } = "stt-rt-v4";
    }

    /// <summary>
    /// A null base or a null, empty or whitespace-only token fails here, so every later call can
    /// assume both are set.
    /// </summary>
    public BackendSpeechCacheClient(Uri apiBase, string authToken, HttpClient? http = null)
    {
        _apiBase = apiBase ?? throw new ArgumentNullException(nameof(apiBase));
        if (string.IsNullOrWhiteSpace(authToken))
            throw new ArgumentException("auth token required", nameof(authToken));
        _authToken = authToken;
        _http = http ?? new HttpClient();
    }

    public async Task<SpeechCacheLookupResponse> LookupAsync(LookupRequest request, CancellationToken ct = default)
    {
        var uri = new Uri(_apiBase, "/speech-cache/lookup");
        using var req = new HttpRequestMessage(HttpMethod.Post, uri);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
        // The anonymous members are already lowercase snake_case, so they become the JSON keys as
        // written; a null TitleHint or DurationMs is sent as an explicit null.
        req.Content = JsonContent.Create(new
        {
            audio_fingerprints = request.AudioFingerprints,
            title_hint = request.TitleHint,
            duration_ms = request.DurationMs,
            target_lang = request.TargetLang,
            provider = request.Provider,
            model = request.Model,
        });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<SpeechCacheLookupResponse>(ct).ConfigureAwait(false);
        // A JSON null body is turned into a miss rather than returned as null.
        return body ?? new SpeechCacheLookupResponse { Hit = false };
    }

    /// <summary>Sync-check response.</summary>
    public sealed record SyncCheckResult(
        IReadOnlyList<SyncUpdate> Updates,
        IReadOnlyList<string> Disabled);

    public sealed record SyncUpdate(
        string CacheId,
        int LatestVersion,
        string? PackageUrl);

    /// <summary>
    /// Each tuple becomes one {cache_id, installed_version} entry; an empty list still posts an
    /// empty items array.
    /// </summary>
    public async Task<SyncCheckResult> SyncCheckAsync(
        IReadOnlyList<(string CacheId, int InstalledVersion)> items,
        CancellationToken ct = default)
    {
        var uri = new Uri(_apiBase, "/speech-cache/sync/check");
        using var req = new HttpRequestMessage(HttpMethod.Post, uri);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
        req.Content = JsonContent.Create(new
        {
            items = items.Select(i => new { cache_id = i.CacheId, installed_version = i.InstalledVersion }).ToArray(),
        });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var dto = await resp.Content.ReadFromJsonAsync<SyncCheckDto>(ct).ConfigureAwait(false);
        // Entries without a cache_id or package_url are dropped, so every returned update is
        // downloadable; {cache_id:"a", latest_version:3, package_url:null} is removed.
        var updates = (dto?.Updates ?? new List<SyncCheckUpdateDto>())
            .Where(u => !string.IsNullOrEmpty(u.CacheId) && u.PackageUrl is not null)
            .Select(u => new SyncUpdate(u.CacheId!, u.LatestVersion, u.PackageUrl))
            .ToList();
        // Absent lists become empty lists, never null, and blank ids are filtered out.
        var disabled = (dto?.Disabled ?? new List<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
        return new SyncCheckResult(updates, disabled);
    }

    public async Task ReportFeedbackAsync(
        string cacheId,
        string kind,
        string? note = null,
        string? deviceId = null,
        CancellationToken ct = default)
    {
        // Escaping keeps the id inside one path segment: "a/b" becomes "a%2Fb".
        var uri = new Uri(_apiBase, $"/speech-cache/{Uri.EscapeDataString(cacheId)}/feedback");
        using var req = new HttpRequestMessage(HttpMethod.Post, uri);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
        // A null note or deviceId is posted as a JSON null rather than omitted.
        req.Content = JsonContent.Create(new { kind, note, device_id = deviceId });
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The response body is ignored; success means only a 2xx status.
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Result of downloading a package by URL (absolute or server-relative),
    /// verified against the announced SHA-256 hex before the bytes are returned.
    /// </summary>
    public sealed record DownloadResult(byte[] Bytes, string PackageChecksum, int? PackageVersion);

    public async Task<DownloadResult> DownloadPackageAsync(string packageUrl, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(packageUrl))
            throw new ArgumentException("packageUrl required", nameof(packageUrl));
        // Allow either absolute URL or server-relative path.
        var uri = packageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? new Uri(packageUrl, UriKind.Absolute)
            : new Uri(_apiBase, packageUrl);
        // A relative path resolves against the API base, while an absolute http or https URL is
        // used unchanged.
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // The token is only sent when the package lives on the API's own scheme, host and port.
        if (Uri.Compare(uri, _apiBase, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
        // ResponseHeadersRead lets the checksum and version headers be read first; the whole body
        // is still buffered in memory below.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // A missing header becomes an empty string, and the method throws once the bytes have been
        // read.
        var announced = ReadFirstHeader(resp, "X-Checksum-SHA256") ?? string.Empty;
        var versionHeader = ReadFirstHeader(resp, "X-Package-Version");
        // A missing or non-numeric version header yields null instead of failing the download.
        int? version = int.TryParse(versionHeader, out var v) ? v : (int?)null;
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

        // SHA-256 verification — refuse to return if the server announced a
        // checksum that doesn't match the bytes. Both MUST be present.
        if (string.IsNullOrEmpty(announced))
            throw new InvalidDataException("server did not announce X-Checksum-SHA256");
        var computed = Sha256Hex(bytes);
        // The comparison ignores case, so an uppercase hex digest from the server still matches
        // the lowercase computed one.
        if (!string.Equals(computed, announced, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                $"package checksum mismatch: server announced {announced}, computed {computed}");

        // The checksum is normalized to lowercase, so it equals what Sha256Hex produces for the
        // same bytes.
        return new DownloadResult(bytes, announced.ToLowerInvariant(), version);
    }

    /// <summary>
    /// Custom headers can land in either the response or the content header collection, so both are
    /// checked with response headers first; for a repeated header, the first value wins.
    /// </summary>
    private static string? ReadFirstHeader(HttpResponseMessage resp, string name)
    {
        if (resp.Headers.TryGetValues(name, out var hv))
            return hv.FirstOrDefault();
        if (resp.Content.Headers.TryGetValues(name, out var cv))
            return cv.FirstOrDefault();
        return null;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters from the 32-byte digest, two per byte, so 0x0A becomes
    /// "0a".
    /// </summary>
    private static string Sha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(bytes);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    // ---- DTO classes (private, kept tight to keep intent obvious) ---------

    private sealed class SyncCheckDto
    {
        [JsonPropertyName("updates")]
        public List<SyncCheckUpdateDto>? Updates { get; set; }
        [JsonPropertyName("disabled")]
        public List<string>? Disabled { get; set; }
    }

    private sealed class SyncCheckUpdateDto
    {
        [JsonPropertyName("cache_id")]
        public string? CacheId { get; set; }
        /// <summary>
        /// Non-nullable, so an update with no latest_version deserializes as 0 rather than failing.
        /// </summary>
        [JsonPropertyName("latest_version")]
        public int LatestVersion { get; set; }
        [JsonPropertyName("package_url")]
        public string? PackageUrl { get; set; }
    }
}
