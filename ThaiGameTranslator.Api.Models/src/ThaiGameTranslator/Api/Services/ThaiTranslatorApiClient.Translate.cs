/*
 * Each method sends one request through the shared JSON helpers, and every call is signed in.
 * Batch translation, speech synthesis and character gender take an optional timeout. SendAsync
 * applies it to that call only, on top of the HttpClient's own timeout, and turns it into a
 * TimeoutException when it fires. Lookup, post-processing, Soniox, line-chain and cloud OCR calls
 * use only the caller's token and the client-wide timeout.
 */
using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.Api.Services;

/// <summary>Translation, post-processing, speech, line prediction and cloud OCR.</summary>
public sealed partial class ThaiTranslatorApiClient
{
    /// <summary>POST translate/batch; <paramref name="timeout"/> bounds this one call.</summary>
    public Task<TranslateBatchResponse> TranslateBatchAsync(TranslateBatchRequest request, CancellationToken ct = default,
        TimeSpan? timeout = null)
        => PostAsync<TranslateBatchResponse>("translate/batch", request, ct, timeout: timeout);

    /// <summary>POST translate/lookup: cache and dictionary hits only, no fresh translation.</summary>
    public Task<TranslateLookupResponse> TranslateLookupAsync(TranslateLookupRequest request, CancellationToken ct = default)
        => PostAsync<TranslateLookupResponse>("translate/lookup", request, ct);

    /// <summary>GET packs/manifest: the translation-memory packs to download (each entry's url is fetched raw).</summary>
    public Task<PacksManifest> GetPacksManifestAsync(CancellationToken ct = default)
        => GetAsync<PacksManifest>("packs/manifest", ct);

    public Task<PostProcessApiResponse> PostProcessAsync(PostProcessApiRequest request, CancellationToken ct = default)
        => PostAsync<PostProcessApiResponse>("translate/post-process", request, ct);

    /// <summary>
    /// A null timeout leaves only the HttpClient's Timeout and the caller's token in force.
    /// </summary>
    public Task<TtsSynthesizeResponse> SynthesizeTtsAsync(TtsSynthesizeRequest request, CancellationToken ct = default,
        TimeSpan? timeout = null)
        => PostAsync<TtsSynthesizeResponse>("tts/synthesize", request, ct, timeout: timeout);

    /// <summary>
    /// Same timeout handling as translation and synthesis: the limit covers token reads, sending
    /// and reading this one answer.
    /// </summary>
    public Task<CharacterGenderResponse> ResolveCharacterGenderAsync(CharacterGenderRequest request,
        CancellationToken ct = default, TimeSpan? timeout = null)
        => PostAsync<CharacterGenderResponse>("tts/character-gender", request, ct, timeout: timeout);

    /// <summary>
    /// A bodiless GET; the options come back as the parsed answer.
    /// </summary>
    public Task<SonioxOptionsResponse> GetSonioxOptionsAsync(CancellationToken ct = default)
        => GetAsync<SonioxOptionsResponse>("soniox/options", ct);

    public Task<SonioxTtsResponse> SynthesizeSonioxTtsAsync(SonioxTtsRequest request, CancellationToken ct = default)
        => PostAsync<SonioxTtsResponse>("soniox/tts", request, ct);

    public Task<LineChainObserveResponse> ObserveLineChainAsync(LineChainObserveRequest request, CancellationToken ct = default)
        => PostAsync<LineChainObserveResponse>("line-chain/observe", request, ct);

    public Task<LineChainNextResponse> NextLinesAsync(LineChainNextRequest request, CancellationToken ct = default)
        => PostAsync<LineChainNextResponse>("line-chain/next", request, ct);

    /// <summary>
    /// A bodiless GET; in the answer record Remaining and Plan are null when the server leaves them
    /// out.
    /// </summary>
    public Task<CloudVisionQuotaResponse> GetCloudVisionQuotaAsync(CancellationToken ct = default)
        => GetAsync<CloudVisionQuotaResponse>("ocr/cloud-vision/quota", ct);

    /// <summary>
    /// An empty read is still a success status with ok=false, so it is returned rather than thrown;
    /// error statuses throw ApiException as usual.
    /// </summary>
    public Task<CloudVisionOcrResponse> PostCloudVisionOcrAsync(CloudVisionOcrRequest request, CancellationToken ct = default)
        => PostAsync<CloudVisionOcrResponse>("ocr/cloud-vision", request, ct);
}
