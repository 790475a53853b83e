/*
 * Mutable classes hold pairing state as JSON: a schema version, a bridge id, a hashed and a
 * protected form of a session token, timestamp strings, and the list of paired extensions with
 * their first-paired and last-seen times. A ping record carries a command id and an issue time in
 * milliseconds, plus a fixed type tag.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

public sealed class BrowserBridgePairing
{
    /// <summary>
    /// SchemaVersion is initialised from this constant, so a freshly created pairing serializes as
    /// version 1.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("bridge_id")]
    public string BridgeId { get; set; } = string.Empty;

    [JsonPropertyName("session_token_hash")]
    public string SessionTokenHash { get; set; } = string.Empty;

    [JsonPropertyName("session_token_protected")]
    public string SessionTokenProtected { get; set; } = string.Empty;

    /// <summary>
    /// Timestamps are plain strings rather than DateTime, so whatever writes them decides the
    /// format. The JSON keys drop the "Utc" suffix that the property names carry.
    /// </summary>
    [JsonPropertyName("created_at")]
    public string CreatedAtUtc { get; set; } = string.Empty;

    [JsonPropertyName("updated_at")]
    public string UpdatedAtUtc { get; set; } = string.Empty;

    [JsonPropertyName("paired_extensions")]
    public List<BrowserBridgePairedExtension> PairedExtensions { get; set; } = new();
}

public sealed class BrowserBridgePairedExtension
{
    [JsonPropertyName("extension_id")]
    public string ExtensionId { get; set; } = string.Empty;

    [JsonPropertyName("browser")]
    public string Browser { get; set; } = string.Empty;

    [JsonPropertyName("first_paired_at")]
    public string FirstPairedAtUtc { get; set; } = string.Empty;

    [JsonPropertyName("last_seen_at")]
    public string LastSeenAtUtc { get; set; } = string.Empty;
}

public sealed record BrowserBridgePingCommand(
    [property: JsonPropertyName("command_id")] string CommandId,
    [property: JsonPropertyName("issued_at_ms")] long IssuedAtMs)
{
    /// <summary>
    /// Type is an init property outside the positional parameters. It defaults to
    /// "browser_bridge_ping" and is serialized as "type" next to command_id and issued_at_ms.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "browser_bridge_ping";
}
