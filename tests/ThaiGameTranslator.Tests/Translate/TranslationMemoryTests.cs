/*
 * Tests TranslationMemoryService over a fresh temporary data folder. Rows are keyed by style id
 * and normalized source text. Saving again overwrites a row and Delete removes it. Save and
 * BulkImport both refuse invalid rows. NewMemory is shared with TranslationServiceTests.
 */
using ThaiGameTranslator.Translate.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Tests.Translate;

public class TranslationMemoryTests
{
    /// <summary>
    /// Each call gets its own temp directory, so tests never see each other's rows. EnsureCreated
    /// runs before any Save or Find.
    /// </summary>
    internal static TranslationMemoryService NewMemory()
    {
        var dir = Directory.CreateTempSubdirectory("tgt-memory-").FullName;
        var memory = new TranslationMemoryService(new AppDataPathService(dir), new HashService());
        memory.EnsureCreated();
        return memory;
    }

    [Fact]
    public void Saved_row_is_found_by_style_and_normalized_text_and_missed_otherwise()
    {
        var memory = NewMemory();
        memory.Save("general", "Open the  door", "เปิดประตู", TranslationSource.Ai);

        // The saved "Open the  door" and the looked-up " Open the door\n" both normalize to "Open
        // the door".
        var hit = memory.Find("general", " Open the door\n");
        Assert.NotNull(hit);
        Assert.Equal("เปิดประตู", hit.TranslatedText);
        // The source type is stored as the enum member's name.
        Assert.Equal("Ai", hit.SourceType);
        Assert.Null(memory.Find("wuxia", "Open the door"));
        Assert.Null(memory.Find("general", "Close the door"));

        // Saving the same style and text again replaces the stored translation.
        memory.Save("general", "Open the door", "เปิดประตูเลย", TranslationSource.Ai);
        Assert.Equal("เปิดประตูเลย", memory.Find("general", "Open the door")!.TranslatedText);
        memory.Delete("general", "Open the door");
        Assert.Null(memory.Find("general", "Open the door"));
    }

    [Fact]
    public void Invalid_rows_are_never_stored()
    {
        var memory = NewMemory();
        // Three rows are refused: a translation equal to its source, one carrying the no-style
        // placeholder prefix, and one whose source is SkipGlossaryTerm.
        memory.Save("general", "Hello", "Hello", TranslationSource.Ai);
        memory.Save("general", "Bye", "[ยังไม่ได้เลือกหมวดแปล] Bye", TranslationSource.Ai);
        memory.Save("general", "Run", "วิ่ง", TranslationSource.SkipGlossaryTerm);
        Assert.Null(memory.Find("general", "Hello"));
        Assert.Null(memory.Find("general", "Bye"));
        Assert.Null(memory.Find("general", "Run"));

        // Only Sword is imported, and its empty source type is stored as "Pack". Shield has no
        // translation, Bow has no style and Axe is marked Error. The return value counts imported
        // rows.
        int imported = memory.BulkImport(new[]
        {
            new PackImportRow("general", "Sword", "ดาบ", ""),
            new PackImportRow("general", "Shield", "", "Pack"),
            new PackImportRow("", "Bow", "ธนู", "Pack"),
            new PackImportRow("general", "Axe", "ขวาน", "Error"),
        });
        Assert.Equal(1, imported);
        Assert.Equal("Pack", memory.Find("general", "Sword")!.SourceType);
        Assert.Null(memory.Find("general", "Axe"));
    }
}
