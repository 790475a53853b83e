using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

// Wire format for the authenticated local browser bridge (extension ⇄ PC app).

/// <summary>Overall health of the browser bridge connection.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BrowserBridgeHealth
{
    /// <summary>
    /// With JsonStringEnumConverter these values travel as member names, so renaming a member
    /// changes the wire format, while reordering changes only the numeric value.
    /// </summary>
    NotInitialized = 0,
    Connected,
    PairedButSleeping,
    TokenInvalid,
    NotInstalled,
    Error,
}

/// <summary>Error codes for audio sent to the live interpreter over the bridge.</summary>
public static class BrowserBridgeLiveInterpreterInboundAudioError
{
    /// <summary>
    /// These strings are wire values compared by exact text; changing one breaks the peer that
    /// matches on it.
    /// </summary>
    public const string NotRunning = "not_running";
    public const string BadRequest = "bad_request";
    public const string UpstreamError = "upstream_error";
}

/// <summary>Outcome of a pairing ping.</summary>
public static class BrowserBridgePingOutcome
{
    /// <summary>
    /// Pending is the only outcome that is not final; the other five each end a ping attempt.
    /// </summary>
    public const string Pending = "pending";
    public const string Success = "success";
    public const string TokenInvalid = "token_invalid";
    public const string Timeout = "timeout";
    public const string NetworkError = "network_error";
    public const string NotInstalled = "not_installed";
}

/// <summary>Error codes for a refine request.</summary>
public static class BrowserBridgeRefineError
{
    /// <summary>
    /// Some codes repeat in other error classes ("timeout", "cancelled", "insufficient_credits"),
    /// so a code alone does not tell which request failed.
    /// </summary>
    public const string NotConnected = "not_connected";
    public const string NotYetImplemented = "not_yet_implemented";
    public const string InsufficientCredits = "insufficient_credits";
    public const string Timeout = "timeout";
    public const string Cancelled = "cancelled";
    public const string UnsupportedPage = "unsupported_page";
    public const string MissingMetadata = "missing_metadata";
    public const string ProviderError = "provider_error";
    public const string InvalidStyle = "invalid_style";
    public const string StyleNoop = "style_noop";
}

/// <summary>Reasons behind the current <see cref="BrowserBridgeHealth"/>.</summary>
public static class BrowserBridgeStateReason
{
    /// <summary>
    /// Each reason is a lowercase snake_case string sent or logged as it stands, so keep new
    /// reasons in the same form.
    /// </summary>
    public const string NotStarted = "not_started";
    public const string PingSucceeded = "ping_succeeded";
    public const string RecentlySeenNoPing = "recently_seen_no_ping";
    public const string PairedSleeping = "paired_sleeping";
    public const string TokenRejected = "token_rejected";
    public const string NoPairingNoContact = "no_pairing_no_contact";
    public const string PairedNetworkError = "paired_network_error";
}

/// <summary>Error codes for a text-to-speech request over the bridge.</summary>
public static class BrowserBridgeTtsError
{
    /// <summary>
    /// Same text as codes in other error classes; callers must know which request a code came from.
    /// </summary>
    public const string NotConnected = "not_connected";
    public const string NotAuthenticated = "not_authenticated";
    public const string InsufficientCredits = "insufficient_credits";
    public const string BadRequest = "bad_request";
    public const string UpstreamError = "upstream_error";
}

/// <summary>Error codes returned for POST /v1/ocr.</summary>
public static class BrowserOcrErrorCodes
{
    /// <summary>
    /// Every code here is a distinct snake_case string; adding a code that matches an existing one
    /// would make the two impossible to tell apart.
    /// </summary>
    public const string DebugStub = "debug_stub";
    public const string OcrNoImage = "ocr_no_image";
    public const string OcrBadImage = "ocr_bad_image";
    public const string OcrEmptyCrop = "ocr_empty_crop";
    public const string OcrFailed = "ocr_failed";
    public const string OcrEmpty = "ocr_empty";
    public const string TranslateFailed = "translate_failed";
    public const string TranslationEmpty = "translation_empty";
    public const string Cancelled = "cancelled";
    public const string OcrEngineUnavailable = "ocr_engine_unavailable";
    public const string CloudUnavailable = "cloud_unavailable";
    public const string NotAuthenticated = "not_authenticated";
    public const string QuotaExhausted = "quota_exhausted";
    public const string QuotaProbeFailed = "quota_probe_failed";
    public const string CloudOcrFailed = "cloud_ocr_failed";
    public const string TgtSelfTextRejected = "tgt_self_text_rejected";
    public const string OcrWrongScript = "ocr_wrong_script";
    public const string EnglishOcrModelUnavailable = "english_ocr_model_unavailable";
    public const string OcrUnreadableForTranslation = "ocr_unreadable_for_translation";
}

/// <summary>Local OCR quality requested for a browser OCR job.</summary>
public enum BrowserOcrLocalQuality
{
    /// <summary>
    /// This enum has no JsonStringEnumConverter, so it is serialized as its number and reordering
    /// members changes stored or sent values.
    /// </summary>
    Fast = 0,
    Auto,
    Balanced,
    Accurate,
}

/// <summary>Kind of page content the browser OCR request comes from.</summary>
public enum BrowserOcrPageHint
{
    /// <summary>
    /// Serialized by number, because no string converter is attached; append new members at the
    /// end.
    /// </summary>
    WebText = 0,
    Manga,
    Subtitle,
}

/// <summary>Image preprocessing applied before browser OCR.</summary>
public enum BrowserOcrPreprocessMode
{
    /// <summary>
    /// Serialized by number; Auto (1) and None (0) differ, so a missing value deserializes to None.
    /// </summary>
    None = 0,
    Auto,
    WebTextLight,
    WebTextDark,
    JapaneseNovel,
    SmallText,
    Raw,
    Upscale3xLight,
    ThresholdLight,
    ThresholdDark,
    WhiteTextBlackBg,
    MangaBubble,
    Subtitle,
    MangaEnglishPanel,
}

/// <summary>POST /v1/ocr (Extension → PC app) source_mode values.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BrowserSourceMode
{
    /// <summary>
    /// Probe is 0, so a request that omits source_mode reads as a probe when its number is used.
    /// </summary>
    Probe = 0,
    BrowserDomFullPage,
    BrowserDomVisiblePage,
    BrowserDomSelectedRegion,
    MixedDomAndOcr,
    AiOcrRegion,
}

/// <summary>Coordinate space of a rectangle attached to a block.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BrowserRectSpace
{
    /// <summary>
    /// Unknown is 0 so a rectangle whose space is not given does not claim a real coordinate space.
    /// </summary>
    Unknown = 0,
    Screen,
    BrowserWindow,
    Viewport,
    DomClient,
    Document,
}

/// <summary>A rectangle together with the coordinate space it is expressed in.</summary>
public partial interface IBrowserRect
{
    /// <summary>
    /// The four values are meaningful only together with Space; compare two rectangles only after
    /// converting both to the same space.
    /// </summary>
    int X { get; }
    int Y { get; }
    int Width { get; }
    int Height { get; }
    BrowserRectSpace Space { get; }
}

/// <summary>How the browser text source is chosen.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BrowserTextMode
{
    /// <summary>The default — DOM text when the page is usable, OCR otherwise.</summary>
    Auto = 0,

    /// <summary>Force DOM extraction.</summary>
    DomOnly,

    /// <summary>Force OCR.</summary>
    OcrOnly,
}

/// <summary>Which browser kind the extension detected — informational only.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BrowserKind
{
    /// <summary>
    /// Unknown is 0, the value used when nothing is detected or the field is absent.
    /// </summary>
    Unknown = 0,
    Chrome,
    Brave,
    Edge,
    Firefox,
    Opera,
}

/// <summary>How the extension renders a translation that arrives via text-DOM.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BrowserDomDisplayMode
{
    /// <summary>Leave the page's own text untouched; show results only in the extension's own panel.</summary>
    PanelOnly = 0,

    /// <summary>Insert the translation as a separate element directly under each translated block.</summary>
    InlineBelowOriginal,

    /// <summary>Replace each translated block's original text with the translation.</summary>
    ReplaceOriginal,

    /// <summary>Render nothing into the page or panel.</summary>
    Hidden,
}

/// <summary>Whether the extension asks which pipeline to use when Browser DOM Mode starts.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BrowserExtensionPromptPreference
{
    /// <summary>
    /// Ask is 0, so a preference that was never saved still asks.
    /// </summary>
    Ask = 0,

    /// <summary>Never ask again; use OCR.</summary>
    DontAskUseOcr,

    /// <summary>Never ask again; use DOM when connected.</summary>
    DontAskUseDomWhenConnected,
}

/// <summary>Credits & Billing <c>usageType</c> — what kind of request a debit was for.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BillingUsageType
{
    /// <summary>
    /// Free is 0, so an unset usage type reads as a free request.
    /// </summary>
    Free = 0,
    HookText,
    OcrGame,
    PatchGame,
}

/// <summary>When cloud Vision OCR is used.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CloudVisionMode
{
    /// <summary>
    /// Off is 0, so cloud Vision OCR stays off unless a mode is set.
    /// </summary>
    Off = 0,
    ManualOnly,
    AutoOnLocalFail,
    ShowQuotaOnly,
}

/// <summary>Whether lazily loaded DOM content is translated manually or automatically.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LazyDomMode
{
    /// <summary>
    /// Manual is 0, so lazily loaded content is not translated automatically by default.
    /// </summary>
    Manual = 0,
    Auto,
}

/// <summary>OCR strategy for manga pages.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MangaOcrStrategy
{
    /// <summary>
    /// FastLocalOnly is 0, the default when no strategy is set.
    /// </summary>
    FastLocalOnly = 0,
    Balanced,
    AccurateVisionFirst,
}
