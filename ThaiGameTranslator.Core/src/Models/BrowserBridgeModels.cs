/*
 * JSON shapes with fixed snake_case field names: the result of applying translations, the mapping
 * of DOM display modes to wire strings, and an inbound live-interpreter audio command with its
 * result. The result types pair a success flag with an optional error string. The audio result
 * also carries an HTTP status that stays out of the JSON body.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Source defaults to "browser_apply". MissingBlockIds defaults to an empty array, so an unset list
/// serializes as [] rather than null.
/// </summary>
public sealed record BrowserApplyTranslationsResponse
{
    [JsonPropertyName("source")]
    public string Source { get; init; } = "browser_apply";

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("applied")]
    public int Applied { get; init; }

    [JsonPropertyName("missing_block_ids")]
    public IReadOnlyList<string> MissingBlockIds { get; init; } = Array.Empty<string>();
}

public static class BrowserDomDisplayModeWire
{
    /// <summary>
    /// Any value outside the four named members, such as an out-of-range cast integer, falls back
    /// to "inline_below_original". The result is therefore always one of four strings.
    /// </summary>
    public static string ToWireString(BrowserDomDisplayMode mode) => mode switch
    {
        BrowserDomDisplayMode.InlineBelowOriginal => "inline_below_original",
        BrowserDomDisplayMode.ReplaceOriginal => "replace_original",
        BrowserDomDisplayMode.Hidden => "hidden",
        BrowserDomDisplayMode.PanelOnly => "panel_only",
        _ => "inline_below_original"
    };
}

/// <summary>
/// The constructor defaults of 16000 for the sample rate, 1 channel and sequence 0 apply whenever a
/// caller leaves those arguments out.
/// </summary>
public sealed record BrowserBridgeLiveInterpreterInboundAudioCommand(
    [property: JsonPropertyName("audio_base64")] string AudioBase64,
    [property: JsonPropertyName("sample_rate")] int SampleRate = 16000,
    [property: JsonPropertyName("channels")] int Channels = 1,
    [property: JsonPropertyName("sequence")] long Sequence = 0,
    [property: JsonPropertyName("tab_id")] int? TabId = null,
    [property: JsonPropertyName("frame_id")] int? FrameId = null,
    [property: JsonPropertyName("page_url")] string? PageUrl = null);

public sealed record BrowserBridgeLiveInterpreterInboundAudioResult
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("accepted")]
    public bool Accepted { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>
    /// HttpStatus is marked JsonIgnore, so it travels with the object for the caller to use as a
    /// response code but never appears in the serialized body.
    /// </summary>
    [JsonIgnore]
    public int HttpStatus { get; init; } = 200;

    public static BrowserBridgeLiveInterpreterInboundAudioResult Success(bool accepted = true) =>
        new() { Ok = true, Accepted = accepted, HttpStatus = 200 };

    /// <summary>
    /// Failure always sets Accepted to false and records the given status, for example Failure(400,
    /// "bad_audio") gives HttpStatus 400.
    /// </summary>
    public static BrowserBridgeLiveInterpreterInboundAudioResult Failure(int httpStatus, string error, string? message = null) =>
        new() { Ok = false, Accepted = false, Error = error, Message = message, HttpStatus = httpStatus };
}
