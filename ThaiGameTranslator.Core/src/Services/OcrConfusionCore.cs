using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>Glossary lookup used by the OCR text correction layer.</summary>
public interface IGlossaryProvider
{
    /// <summary>
    /// Lets a caller stop extending a match as soon as no entry begins with the text so far.
    /// </summary>
    bool HasPrefix(string surfacePrefix);

    GlossaryEntry Find(string surface);

    int Count { get; }
}

/// <summary>Table of known OCR character confusions.</summary>
public interface IOcrConfusionTable
{
    /// <summary>
    /// Looks up one surface string in the table of character confusions.
    /// </summary>
    OcrConfusionEntry Find(string surface);

    int Count { get; }
}
