/*
 * Models one item of a batch translation result as a JSON record, with a converter that accepts a
 * loosely shaped warnings field. On reading, the converter flattens each warning to a string,
 * whether it arrives as a plain string or as an object. On writing, it emits a plain string array,
 * so reading and then writing again turns object warnings into text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record TranslateBatchItemResult(
    [property: JsonPropertyName("client_id")] string ClientId,
    [property: JsonPropertyName("source_text")] string SourceText,
    [property: JsonPropertyName("translated_text")] string TranslatedText,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("cache")] string Cache,
    [property: JsonPropertyName("save_local")] bool SaveLocal,
    [property: JsonPropertyName("error")] TranslateBatchItemError? Error = null,
    [property: JsonPropertyName("skip_reason")] string? SkipReason = null,
    [property: JsonPropertyName("source_lang")] string? SourceLang = null,
    [property: JsonPropertyName("normalized_text")] string? NormalizedText = null,
    [property: JsonPropertyName("hit_source")] string? HitSource = null,
    [property: JsonPropertyName("quality")] double? Quality = null,
    [property: JsonPropertyName("warnings")]
    [property: JsonConverter(typeof(TranslateWarningListConverter))]
    IReadOnlyList<string>? Warnings = null);

/// <summary>
/// Coerces the response `warnings` field to List&lt;string&gt;. Entries may be
/// strings or objects ({code, message, message_th}).
/// </summary>
public sealed class TranslateWarningListConverter : JsonConverter<IReadOnlyList<string>?>
{
    public override IReadOnlyList<string>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null stays null rather than becoming an empty list, so it can be told apart from
        // an empty array.
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        var list = new List<string>();
        // Any other non-array value is skipped whole and gives an empty list instead of failing
        // the item.
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            reader.Skip();
            return list;
        }

        // The loop ends on the matching EndArray, which leaves the reader where System.Text.Json
        // expects a converter to stop.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    list.Add(reader.GetString() ?? "");
                    break;
                case JsonTokenType.StartObject:
                {
                    // ParseValue consumes the whole object and leaves the reader on its EndObject,
                    // so the next Read moves on to the following element.
                    using var doc = JsonDocument.ParseValue(ref reader);
                    var root = doc.RootElement;
                    var code = TryString(root, "code");
                    // The Thai message takes precedence over the plain message when both are
                    // strings.
                    var msg = TryString(root, "message_th") ?? TryString(root, "message");
                    // For example, {"code":"X","message":"m"} gives "X: m". Code alone gives "X",
                    // and message alone gives "m". With neither, the result is the object's raw
                    // JSON text.
                    list.Add(string.IsNullOrEmpty(code)
                        ? msg ?? root.GetRawText()
                        : string.IsNullOrEmpty(msg) ? code! : $"{code}: {msg}");
                    break;
                }
                default:
                    // Numbers, booleans, nulls and nested arrays are dropped. Skip on a nested
                    // StartArray passes over its whole contents.
                    reader.Skip();
                    break;
            }
        }

        return list;
    }

    public override void Write(Utf8JsonWriter writer, IReadOnlyList<string>? value, JsonSerializerOptions options)
    {
        if (value is null) { writer.WriteNullValue(); return; }
        writer.WriteStartArray();
        foreach (var s in value)
            writer.WriteStringValue(s);
        writer.WriteEndArray();
    }

    /// <summary>
    /// A missing property or a non-string value, such as a numeric code, counts as absent.
    /// </summary>
    private static string? TryString(JsonElement root, string name)
        => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;
}
