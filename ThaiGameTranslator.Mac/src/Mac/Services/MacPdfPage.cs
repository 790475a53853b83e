/*
 * Immutable record holding one PDF page's index, text, optional size, paragraph and line boxes,
 * and an uncertainty flag.
 */
using System.Text.Json;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// Record equality compares the Paragraphs and Lines lists by reference, not by their contents.
/// </summary>
public sealed record MacPdfPage(int Index, string Text,
    double Width = 0, double Height = 0,
    IReadOnlyList<PdfTextExtractor.TextBox>? Paragraphs = null,
    bool Uncertain = false,
    IReadOnlyList<PdfTextExtractor.TextBox>? Lines = null);
