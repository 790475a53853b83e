/*
 * A language detection contract with a name, an availability flag and an async detect call that
 * can be cancelled, plus the script kinds that text can be classified into.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.Ocr.Services;

public interface ILanguageDetectionService
{
    string Name { get; }

    bool IsAvailable { get; }

    Task<LanguageDetectionResult> DetectAsync(string text, CancellationToken ct = default);
}

public enum ScriptKind
{
    Unknown,
    Thai,
    JapaneseKana,
    CjkUnified,
    Korean,
    Latin
}
