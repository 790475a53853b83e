/*
 * Checks the game-patching paths end to end on temp folders: packing and reading back an asar
 * archive, parsing KiriKiri and TyranoScript scenario files into segments and writing translations
 * back, and scanning, patching and restoring an RPG Maker project with its plugins.js entry. The
 * order parse then apply matters, because every apply operation carries the segment id and source
 * hash the parser produced, and a hash that does not match is counted as a failed operation.
 * KiriKiri output goes to a patch folder while the source file stays as it was; the RPG Maker
 * patch edits files in place and the restore service puts the originals back. Tests compare text
 * or bytes before and after to prove both.
 */
using System.Text;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Core.Services.GamePatch.Models;
using ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;
using ThaiGameTranslator.Core.Services.GamePatch.ScanArtifacts;

namespace ThaiGameTranslator.Tests.Core;

public class GamePatchTests
{
    /// <summary>
    /// Each call creates a new, uniquely named temp folder under the system temp path.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("tgt-patch-").FullName;

    [Fact]
    public void Asar_written_by_the_writer_reads_back_file_for_file()
    {
        var path = Path.Combine(TempDir(), "app.asar");
        var files = new List<AsarWriter.FileToPack>
        {
            new("package.json", Encoding.UTF8.GetBytes("{\"name\":\"demo\"}")),
            new("data/scenario/first.ks", Encoding.UTF8.GetBytes("#アキ\nこんにちは[p]\n")),
        };
        AsarWriter.WriteToFile(files, path);
        var head = File.ReadAllBytes(path);
        // The uint32 at offset 8 must equal the uint32 at offset 4 less 4; BitConverter reads both
        // in the machine's byte order.
        Assert.Equal(BitConverter.ToUInt32(head, 4) - 4, BitConverter.ToUInt32(head, 8)); // the header pickle's payload size

        using var asar = new AsarInspector(path);
        // Both listings are sorted before comparing, so only the set of paths matters, not the
        // order the writer stored them in.
        Assert.Equal(files.Select(f => f.Path).Order(), asar.ListFiles().Select(e => e.Path).Order());
        foreach (var f in files) Assert.Equal(f.Bytes, asar.ReadFile(f.Path));
        // ValidateFile must throw AsarReadException for the .zip sibling path, which was never
        // created.
        Assert.Throws<AsarReadException>(() => AsarInspector.ValidateFile(Path.ChangeExtension(path, ".zip")));
    }

    [Fact]
    public void KiriKiri_scenario_is_parsed_and_patched_into_the_overlay_keeping_tags()
    {
        var game = TempDir();
        // The script holds a label, a command line, a bracketed speaker name, an indented dialogue
        // line with inline tags, and an iscript block whose code must not be read as text.
        var ks = "*start\n[cm]\n【太郎】\n　おはよう[l][r]\n[iscript]\nvar x = 1;\n[endscript]\n";
        File.WriteAllText(Path.Combine(game, "first.ks"), ks, new UTF8Encoding(false));

        var segs = KiriKiriKagLineParser.Parse("first.ks", File.ReadAllBytes(Path.Combine(game, "first.ks")));
        // Only the speaker and the dialogue become segments; the bracket pair is held as prefix
        // and suffix, and the dialogue segment records the speaker from the line before.
        Assert.Equal(new[] { "太郎", "おはよう" }, segs.Select(s => s.SourceText));
        Assert.Equal(("【", "】"), (segs[0].Prefix, segs[0].Suffix));
        Assert.Equal("太郎", segs[1].Context.Speaker);

        // Each operation echoes the segment's id, source hash and replace mode from the parse, and
        // picks its Thai text by segment type.
        var ops = segs.Select(s => new KiriKiriPatchApplier.ApplyOp(s.SegmentId, s.SourceHash,
            s.Type == SegmentType.SpeakerName ? "ทาโร่" : "อรุณสวัสดิ์", s.ReplaceMode)).ToList();
        var result = new KiriKiriPatchApplier().Apply(game,
            [new KiriKiriPatchApplier.ApplyFileBatch("first.ks", KiriKiriKagLineParser.SourceEncoding.Unknown, ops)]);

        // The patched copy under patch keeps the full-width indent, the brackets and the [l][r]
        // tags around the new text, and the source first.ks is left byte for byte as written.
        Assert.Equal(1, result.FilesPatched);
        Assert.Equal("*start\n[cm]\n【ทาโร่】\n　อรุณสวัสดิ์[l][r]\n[iscript]\nvar x = 1;\n[endscript]\n",
            File.ReadAllText(Path.Combine(game, "patch", "first.ks")));
        Assert.Equal(ks, File.ReadAllText(Path.Combine(game, "first.ks")));
    }

    [Fact]
    public void TyranoScript_scenario_is_parsed_and_patched_by_segment_with_hash_guard()
    {
        // Holds a comment, a speaker line with a ':smile' suffix, a text line, and a macro
        // definition whose body must be skipped.
        var ks = Encoding.UTF8.GetBytes("; comment\n#アキ:smile\nこんにちは[p]\n[macro name=\"x\"]\nno[endmacro]\n[endmacro]\n*label\n");
        var segs = KsScenarioParser.Parse("data/scenario/first.ks", ks);
        Assert.Equal(new[] { "アキ", "こんにちは" }, segs.Select(s => s.SourceText));

        // After the two real operations, one more is appended with an id and hash 00 that match
        // nothing parsed, so it becomes the single failed operation.
        var file = new TjpFileOps { Path = "data/scenario/first.ks", Operations = segs.Select(s => new TjpReplaceSegmentOp
        {
            SegmentId = s.SegmentId, SourceHash = s.SourceHash,
            ReplaceMode = s.Type == SegmentType.SpeakerName ? "speaker_line_after_hash" : "line_text_preserve_inline_tags",
            TranslatedText = s.Type == SegmentType.SpeakerName ? "อากิ" : "สวัสดี [ครับ]",
        }).Append(new TjpReplaceSegmentOp { SegmentId = "first:000009#1", SourceHash = "00", TranslatedText = "x" }).ToList() };

        var applied = new TyranoPatchApplier().ApplyToFile(ks, file);

        // Success stays true even though one operation failed.
        Assert.True(applied.Success);
        Assert.Equal((2, 1), (applied.OpsApplied, applied.OpsFailed));
        // The speaker is replaced between '#' and ':smile'; in the text line the translated '['
        // comes out as '[[' and the original [p] tag stays after the new text.
        Assert.Equal("; comment\n#อากิ:smile\nสวัสดี [[ครับ][p]\n[macro name=\"x\"]\nno[endmacro]\n[endmacro]\n*label\n",
            Encoding.UTF8.GetString(applied.PatchedBytes!));
    }

    [Fact]
    public void Script_and_macro_blocks_opened_by_at_commands_yield_no_segments()
    {
        // The same block markers written as @-commands instead of bracket tags must hide the
        // script and macro bodies from both parsers.
        var ks = Encoding.UTF8.GetBytes("@iscript\nvar x = 1;\n@endscript\n@macro name=x\nbody\n@endmacro\nhello\n");
        Assert.Equal(new[] { "hello" }, KiriKiriKagLineParser.Parse("a.ks", ks).Select(s => s.SourceText));
        Assert.Equal(new[] { "hello" }, KsScenarioParser.Parse("a.ks", ks).Select(s => s.SourceText));
    }

    [Fact]
    public void KiriKiri_non_utf8_scenario_falls_back_to_utf8_without_a_code_page_provider()
    {
        // The first two bytes are not valid UTF-8; with no code page provider registered, the
        // parser still decodes the rest as UTF-8, so the last segment reads hi.
        var segs = KiriKiriKagLineParser.Parse("a.ks", [0x82, 0xA0, 0x0A, 0x68, 0x69, 0x0A]);
        Assert.Equal("hi", segs[^1].SourceText);
        // Encoding to ShiftJis falls back the same way, yielding the plain bytes of ASCII text.
        Assert.Equal("hi"u8.ToArray(), KiriKiriKagLineParser.Encode("hi", KiriKiriKagLineParser.SourceEncoding.ShiftJis));
    }

    [Fact]
    public void RpgMaker_project_is_scanned_patched_and_restored()
    {
        var root = TempDir();
        Directory.CreateDirectory(Path.Combine(root, "data"));
        Directory.CreateDirectory(Path.Combine(root, "js"));
        // Actors.json holds a leading null and one actor whose name and profile carry text and
        // whose nickname is empty.
        var actors = "[null,{\"id\":1,\"name\":\"Reid\",\"nickname\":\"\",\"profile\":\"A swordsman.\"}]";
        var plugins = "var $plugins =\n[\n{\"name\":\"Other\",\"status\":true,\"description\":\"\",\"parameters\":{}}\n];\n";
        File.WriteAllText(Path.Combine(root, "data", "Actors.json"), actors);
        File.WriteAllText(Path.Combine(root, "js", "plugins.js"), plugins);

        // Only the data folder is scanned; plugins.js is changed later by the apply step.
        var scan = new RpgMakerPatchScanner().Scan(Path.Combine(root, "data"));
        Assert.Contains(scan.Segments, s => s.SourceText == "Reid");

        var outDir = Path.Combine(root, "scan");
        var written = new RpgMakerPayloadWriter().Write(scan.Segments, outDir, root,
            new RpgMakerFontPlan(true, "Noto Sans Thai", "system"));
        var map = System.Text.Json.JsonSerializer.Deserialize<RpgMakerPayloadWriter.PatchMapDocument>(File.ReadAllText(written.PatchMapPath))!;
        // The payload file holds one line per scanned segment.
        Assert.Equal(scan.Segments.Count, File.ReadAllLines(written.PayloadPath).Length);

        // Every entry other than Reid gets the same Thai word, which is enough to show that each
        // write lands.
        var thai = map.Entries.ToDictionary(e => e.SegmentId, e => e.SourceText == "Reid" ? "เรด" : "นักดาบ");
        // ApplyOptions takes the game root, the patch map, the translations keyed by segment id,
        // the font plugin script and the font name.
        var apply = new RpgMakerPatchService().Apply(new RpgMakerPatchService.ApplyOptions(
            root, map, thai, "(function(){ var font = \"Noto Sans Thai\"; })();", "Noto Sans Thai"));

        Assert.True(apply.Success, apply.FailedMessage);
        Assert.Contains("\"name\":\"เรด\"", File.ReadAllText(Path.Combine(root, "data", "Actors.json")));
        Assert.Contains("\"name\":\"TGTThaiFontPatch\"", File.ReadAllText(Path.Combine(root, "js", "plugins.js")));

        // Restore needs only the game root and must return both files to their exact original text
        // and delete the plugin script it added.
        var restore = new RpgMakerPatchRestoreService().RestoreFromGameRoot(root);
        Assert.True(restore.Success, restore.Message);
        Assert.Equal(actors, File.ReadAllText(Path.Combine(root, "data", "Actors.json")));
        Assert.Equal(plugins, File.ReadAllText(Path.Combine(root, "js", "plugins.js")));
        Assert.False(File.Exists(Path.Combine(root, "js", "plugins", "TGTThaiFontPatch.js")));
    }

    [Fact]
    public void RpgMaker_restore_without_a_plugins_js_backup_still_removes_the_plugin_entry()
    {
        var root = TempDir();
        // Parent of the new plugins folder is www/js, so this test uses the www layout rather than
        // js at the root.
        var js = Directory.CreateDirectory(Path.Combine(root, "www", "js", "plugins")).Parent!.FullName;
        var plugins = "var $plugins =\n[\n{\"name\":\"Other\",\"status\":true,\"description\":\"\",\"parameters\":{}}\n];\n";
        // plugins.js already holds the inserted entry, yet no backup of it exists, so restore has
        // to strip the entry by editing the file.
        File.WriteAllText(Path.Combine(js, "plugins.js"), PluginsJsEditor.InsertPluginEntry(plugins).PatchedText);
        var pluginFile = Path.Combine(js, "plugins", "TGTThaiFontPatch.js");
        File.WriteAllText(pluginFile, "");
        Directory.CreateDirectory(Path.Combine(root, ".thaigamepatch"));
        // The install manifest names a backup folder that was never created and the plugin file to
        // remove.
        File.WriteAllText(Path.Combine(root, ".thaigamepatch", "install.json"), System.Text.Json.JsonSerializer.Serialize(
            new RpgMakerInstallManifest { GameRoot = root, BackupDir = Path.Combine(root, "backup"), PluginFile = pluginFile }));

        Assert.True(new RpgMakerPatchRestoreService().RestoreFromGameRoot(root).Success);
        Assert.DoesNotContain(PluginsJsEditor.PluginName, File.ReadAllText(Path.Combine(js, "plugins.js")));
        Assert.False(File.Exists(pluginFile));
    }

    [Fact]
    public void Patch_map_created_at_is_a_gregorian_year_under_the_thai_locale()
    {
        var path = Path.Combine(TempDir(), "patch_map.json");
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The th-TH culture uses the Buddhist calendar, whose year runs 543 ahead, so the check
        // fails if createdAt is formatted through the current culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        // Culture is put back in finally so a failing write cannot leave later tests running under
        // th-TH.
        try { PatchMapWriter.Write(path, [], "v2", "sha256:a", "sha256:b"); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        Assert.StartsWith(DateTime.UtcNow.Year + "-", System.Text.Json.JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("createdAt").GetString());
    }

    [Fact]
    public void Plugins_js_editor_adds_once_and_removes_only_its_entry()
    {
        // The plugin's parameters hold a ']' inside a string, which must not be taken for the end
        // of the plugins array.
        var original = "var $plugins =\n[\n{\"name\":\"A\",\"status\":true,\"parameters\":{\"x\":\"]\"}}\n];\n";
        var added = PluginsJsEditor.InsertPluginEntry(original);
        Assert.True(added.Added);
        // A second insert is refused with already_present rather than adding a duplicate, and
        // removal gives back the original text exactly.
        Assert.Equal("already_present", PluginsJsEditor.InsertPluginEntry(added.PatchedText).Reason);
        Assert.Equal(original, PluginsJsEditor.RemovePluginEntry(added.PatchedText).PatchedText);
        // Text without a $plugins array is rejected with a reason instead of being changed.
        Assert.Equal("no_plugins_array", PluginsJsEditor.InsertPluginEntry("var x = [];").Reason);
    }
}
