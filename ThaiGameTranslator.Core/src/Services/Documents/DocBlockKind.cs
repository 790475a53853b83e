/*
 * Tags a document block as text, image or table, numbered explicitly.
 */
namespace ThaiGameTranslator.Core.Services.Documents;

public enum DocBlockKind
{
    Text = 0,
    Image = 1,
    Table = 2,
}
