/*
 * Runs the Mac game patch flows end to end against the shared StubHost backend. MacGameInspector
 * detects the engine from files written into the work folder, then a flow scans, quotes,
 * translates and installs, and Restore must give back the exact original content. Expected
 * translations are the source text prefixed with "แปล:". Every test in a class shares one
 * StubHost, so each test writes its game under its own folder name.
 */
using System.Text;
using ThaiGameTranslator.App.Services.GamePatch;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Mac.Services.Integrations;

namespace ThaiGameTranslator.Tests.MacFeatures;

// Each flow runs scan → quote → job → poll → download → install from the stand-in's patch package,
// then restores the game from the flow's backup.

public class RpgMakerPatchFlowTests(StubHost stub) : IClassFixture<StubHost>
{
    [Fact]
    public async Task An_MZ_game_is_scanned_quoted_patched_from_the_job_package_and_restored()
    {
        // Slot 0 is null, as in RPG Maker data arrays; only the name and profile carry text,
        // because the nickname is empty.
        const string actors = "[null,{\"id\":1,\"name\":\"Reid\",\"nickname\":\"\",\"profile\":\"A swordsman.\"}]";
        const string plugins = "var $plugins =\n[\n{\"name\":\"Other\",\"status\":true,\"description\":\"\",\"parameters\":{}}\n];\n";
        stub.Write("Quest/data/Actors.json", actors);
        stub.Write("Quest/js/plugins.js", plugins);
        // An empty rmmz_core.js is enough for the inspector to report the folder as RPG Maker MZ,
        // as the next assertions check.
        stub.Write("Quest/js/rmmz_core.js", "");
        var actorsPath = Path.Combine(stub.Work, "Quest", "data", "Actors.json");

        var game = new MacGameInspector(stub.Log.Add).Inspect(Path.Combine(stub.Work, "Quest"))!;
        Assert.Equal("RPG Maker MZ", game.Engine);
        var layout = game.RpgMakerMz!;
        var flow = new MacRpgMakerPatchFlow(stub.Host, stub.Log.Add);
        var seen = new List<PatchFlowStatus>();
        // Every status is collected so the test can check that a progress of 1.0 was reported
        // during the job.
        flow.StatusChanged += seen.Add;

        // LastStatus.Body is the assertion message, so a failure shows the flow's own reason.
        Assert.True(await flow.ScanAsync(layout), flow.LastStatus.Body);
        Assert.True(await flow.QuoteAsync("general"), flow.LastStatus.Body);
        // The expected count is 4 + 12 = 16: only the non-empty name and profile count.
        Assert.Equal("Reid".Length + "A swordsman.".Length, flow.Quote!.MissingChars);
        Assert.True(await flow.TranslateAndInstallAsync(), flow.LastStatus.Body);
        Assert.Contains(seen, s => s.Progress == 1.0);
        Assert.Contains("\"name\":\"แปล:Reid\"", File.ReadAllText(actorsPath));
        // Installing also adds the TGTThaiFontPatch plugin entry to plugins.js.
        Assert.Contains("TGTThaiFontPatch", File.ReadAllText(layout.PluginsFile));

        // Restore has to return both files to their exact original text, including the removed
        // plugin entry.
        Assert.False(flow.Restore(layout).IsError);
        Assert.Equal(actors, File.ReadAllText(actorsPath));
        Assert.Equal(plugins, File.ReadAllText(layout.PluginsFile));
    }

    [Fact]
    public async Task A_failed_scan_of_another_game_cannot_be_quoted_with_the_previous_games_data()
    {
        // Saga has one named actor, while Blank holds only the null slot, so a scan of Blank finds
        // nothing and fails.
        foreach (var (name, actors) in new[] { ("Saga", "[null,{\"id\":1,\"name\":\"Reid\"}]"), ("Blank", "[null]") })
        {
            stub.Write(name + "/data/Actors.json", actors);
            stub.Write(name + "/js/plugins.js", "var $plugins =\n[\n];\n");
            stub.Write(name + "/js/rmmz_core.js", "");
        }
        var inspector = new MacGameInspector(stub.Log.Add);
        var flow = new MacRpgMakerPatchFlow(stub.Host, stub.Log.Add);

        Assert.True(await flow.ScanAsync(inspector.Inspect(Path.Combine(stub.Work, "Saga"))!.RpgMakerMz!), flow.LastStatus.Body);
        // This failed scan must discard Saga's results, so the following quote has nothing to
        // price.
        Assert.False(await flow.ScanAsync(inspector.Inspect(Path.Combine(stub.Work, "Blank"))!.RpgMakerMz!));
        Assert.False(await flow.QuoteAsync("general"));
    }
}

public class AsarPatchFlowTests(StubHost stub) : IClassFixture<StubHost>
{
    [Fact]
    public async Task A_bundled_asar_game_is_patched_speaker_lines_too_restored_and_its_lines_cached()
    {
        var asar = Path.Combine(stub.Work, "Tale.app", "Contents", "Resources", "app.asar");
        Directory.CreateDirectory(Path.GetDirectoryName(asar)!);
        // Builds an app.asar holding a package.json, a tyrano script and one scenario whose first
        // line names a speaker.
        AsarWriter.WriteToFile([
            new("package.json", Encoding.UTF8.GetBytes("{\"name\":\"tale\"}")),
            new("tyrano/libs.js", Encoding.UTF8.GetBytes("//")),
            new("data/scenario/first.ks", Encoding.UTF8.GetBytes("#アキ\nこんにちは[p]\nいい天気ですね[p]\n")),
        ], asar);
        // The original bytes are kept to prove that Restore writes back the archive exactly.
        var before = File.ReadAllBytes(asar);

        var game = new MacGameInspector(stub.Log.Add).Inspect(Path.Combine(stub.Work, "Tale.app"))!;
        Assert.Equal("TyranoScript", game.Engine);
        var folder = MacAsarPatchFlow.GameFolderFor(game)!;
        Assert.Equal(game.AsarGameFolder, folder);
        var flow = new MacAsarPatchFlow(stub.Host, stub.Log.Add);

        Assert.True(await flow.ScanAndQuoteAsync(folder, "general"), flow.LastStatus?.Body);
        // On the first quote nothing is cached on the server yet, so every character counts as
        // missing.
        Assert.Equal(0, flow.Quote!.CachedChars);
        var missing = flow.Quote.MissingChars;
        Assert.True(missing > 0);
        Assert.True(await flow.TranslateAndInstallAsync("general"), flow.LastStatus?.Body);
        // The speaker after "#" and both text lines are translated, and the [p] tags stay outside
        // the translated text.
        using (var patched = new AsarInspector(asar))
            Assert.Equal("#แปล:アキ\nแปล:こんにちは[p]\nแปล:いい天気ですね[p]\n",
                Encoding.UTF8.GetString(patched.ReadFile("data/scenario/first.ks")));
        Assert.False(flow.Restore(folder).IsError);
        Assert.Equal(before, File.ReadAllBytes(asar));

        // The lines the job sent come back from the server cache on the next scan.
        Assert.True(await flow.ScanAndQuoteAsync(folder, "general"), flow.LastStatus?.Body);
        // All of the text is now cached: the missing count drops to 0 and the cached count equals
        // the earlier missing count.
        Assert.Equal((0, missing), (flow.Quote!.MissingChars, flow.Quote.CachedChars));
    }
}
