/*
 * Checks document translation end to end. A minimal .docx is written into the shell's work folder
 * before the main window is built, and two environment variables name it and a list of actions.
 * Selecting the document mode is then expected to produce a translated letter_th.docx beside it.
 * The test reads that copy's document.xml and checks both paragraphs' translations. It also checks
 * that the confirmation was asked exactly once and that the starting balance of 100 credits went
 * down.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Tests.MacServices;

namespace ThaiGameTranslator.Tests.Modes;

[Collection(MacDataFolders.Name)]
public class DocumentModeTests
{
    /// <summary>
    /// Builds the smallest package the test needs: only [Content_Types].xml and word/document.xml,
    /// with one run per paragraph. The paragraph text is inserted unescaped, so it must not contain
    /// '&lt;' or '&amp;'.
    /// </summary>
    private static string WriteDocx(string dir, params string[] paragraphs)
    {
        var path = Path.Combine(dir, "letter.docx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry's writer is disposed before the next CreateEntry, because a zip opened in
        // Create mode allows only one open entry stream at a time.
        using (var w = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open()))
            w.Write("""<?xml version="1.0" encoding="UTF-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>""");
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("""<?xml version="1.0" encoding="UTF-8"?><w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>"""
                    + string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{p}</w:t></w:r></w:p>")) + "</w:body></w:document>");
        return path;
    }

    private static string DocxText(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        using var r = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        return r.ReadToEnd();
    }

    [AvaloniaFact]
    public async Task Translates_a_docx_through_the_paid_job_and_writes_the_thai_copy_beside_it()
    {
        // The path is assigned inside the beforeWindow callback, which StartAsync runs before the
        // window exists.
        string docx = "";
        await using var shell = await ModeShell.StartAsync(beforeWindow: dir =>
        {
            docx = WriteDocx(dir, "Good morning everyone", "The meeting starts at nine");
            // The variables are set before the window is constructed, and the finally clears them,
            // so later tests in the process do not see them.
            Environment.SetEnvironmentVariable("TGT_DOC_QA_FILE", docx);
            Environment.SetEnvironmentVariable("TGT_DOC_QA_ACTIONS", "format=docx,translate=th,manage");
        });
        var view = shell.View<DocumentModeView>();
        var asked = 0;
        // The confirmation is answered yes without a dialog, and each call is counted.
        view.ConfirmForTest = () => { asked++; return true; };
        try
        {
            shell.Window.SelectMode("DocumentTranslate");
            var output = Path.Combine(shell.Dir, "letter_th.docx");
            Assert.True(await ModeShell.WaitAsync(() => File.Exists(output)), shell.LogTail());
            var text = DocxText(output);
            Assert.Contains("แปล:Good morning everyone", text);
            Assert.Contains("แปล:The meeting starts at nine", text);
            Assert.Equal(1, asked);
            // ModeShell.StartAsync defaults to 100 credits, so any charge leaves the balance below
            // 100.
            Assert.True(await shell.Host.TryGetCreditBalanceAsync() < 100);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TGT_DOC_QA_FILE", null);
            Environment.SetEnvironmentVariable("TGT_DOC_QA_ACTIONS", null);
        }
    }
}
