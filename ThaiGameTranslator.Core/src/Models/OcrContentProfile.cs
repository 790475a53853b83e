/*
 * Content-profile hints for OCR; the converter serializes each member by name, so renaming changes
 * JSON.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>Client-supplied OCR content-profile hint.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OcrContentProfile
{
    GameSubtitle = 0,

    VisualNovelDialogue,

    GameMenuSmallFont,

    MangaBubble,
}
