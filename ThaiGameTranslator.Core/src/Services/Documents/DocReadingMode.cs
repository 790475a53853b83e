/*
 * Reading orders for documents; Document, the zero value, is the default.
 */
namespace ThaiGameTranslator.Core.Services.Documents;

public enum DocReadingMode
{
    Document = 0,   // normal top->bottom flow

    MangaRtl,
    WebtoonTtb,
    ComicLtr,
}
