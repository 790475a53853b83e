/*
 * Contract for translation memory that creates storage, finds, saves or deletes entries by style
 * and source text, and bulk imports rows.
 */
using ThaiGameTranslator.Translate.Models;

namespace ThaiGameTranslator.Translate.Services;

public interface ITranslationMemoryService
{
    void EnsureCreated();
    /// <summary>
    /// The return type is nullable, so a lookup may yield no entry.
    /// </summary>
    TranslationMemoryEntry? Find(string styleId, string sourceText);
    void Save(string styleId, string sourceText, string translatedText, TranslationSource sourceType);
    void Delete(string styleId, string sourceText);
    int BulkImport(IEnumerable<PackImportRow> rows);
}
