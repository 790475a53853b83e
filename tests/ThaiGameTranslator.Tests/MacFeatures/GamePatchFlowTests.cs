using System.Text;
using System.Text.Json;
using ThaiGameTranslator.App.Services.GamePatch;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;
using ThaiGameTranslator.Mac.Services.Integrations;

namespace ThaiGameTranslator.Tests.MacFeatures;

// The stand-in's patch package carries no product format name, so the app's package check refuses
// it: each flow runs scan → quote → job → poll → download and stops at that check, game untouched.

public class RpgMakerPatchFlowTests(StubHost stub) : IClassFixture<StubHost>
{
    [Fact]
    public async Task An_MZ_game_is_scanned_quoted_sent_as_a_job_and_restored_after_a_patch()
    {
        const string actors = "[null,{\"id\":1,\"name\":\"Reid\",\"nickname\":\"\",\"profile\":\"A swordsman.\"}]";
        const string plugins = "var $plugins =\n[\n{\"name\":\"Other\",\"status\":true,\"description\":\"\",\"parameters\":{}}\n];\n";
        stub.Write("Quest/data/Actors.json", actors);
        stub.Write("Quest/js/plugins.js", plugins);
        stub.Write("Quest/js/rmmz_core.js", "");
        var actorsPath = Path.Combine(stub.Work, "Quest", "data", "Actors.json");

        var game = new MacGameInspector(stub.Log.Add).Inspect(Path.Combine(stub.Work, "Quest"))!;
        Assert.Equal("RPG Maker MZ", game.Engine);
        var layout = game.RpgMakerMz!;
        var flow = new MacRpgMakerPatchFlow(stub.Host, stub.Log.Add);
        var seen = new List<PatchFlowStatus>();
        flow.StatusChanged += seen.Add;

        Assert.True(await flow.ScanAsync(layout), flow.LastStatus.Body);
        Assert.True(await flow.QuoteAsync("general"), flow.LastStatus.Body);
        Assert.Equal("Reid".Length + "A swordsman.".Length, flow.Quote!.MissingChars);
        Assert.False(await flow.TranslateAndInstallAsync());
        Assert.Contains(seen, s => s.Progress == 1.0);
        Assert.Equal("ไฟล์แพตช์ MZ ไม่ผ่านการตรวจสอบ", flow.LastStatus.Title);
        Assert.Equal(actors, File.ReadAllText(actorsPath));

        // The patch the install step applies from the scan's patch map, then the flow's restore.
        var map = JsonSerializer.Deserialize<RpgMakerPayloadWriter.PatchMapDocument>(
            File.ReadAllText(Path.Combine(flow.ScanFolder!, RpgMakerPayloadWriter.PatchMapFileName)))!;
        var apply = new RpgMakerPatchService().Apply(new RpgMakerPatchService.ApplyOptions(layout.GameRoot, map,
            map.Entries.ToDictionary(e => e.SegmentId, e => "ไทย " + e.SourceText), RpgMakerFontPluginTemplate.Render(flow.FontFamily, 0, null), flow.FontFamily));
        Assert.True(apply.Success, apply.FailedMessage);
        Assert.Contains("ไทย Reid", File.ReadAllText(actorsPath));

        Assert.False(flow.Restore(layout).IsError);
        Assert.Equal(actors, File.ReadAllText(actorsPath));
        Assert.Equal(plugins, File.ReadAllText(layout.PluginsFile));
    }
}

public class AsarPatchFlowTests(StubHost stub) : IClassFixture<StubHost>
{
    [Fact]
    public async Task A_bundled_asar_game_round_trips_its_lines_through_the_server_cache()
    {
        var asar = Path.Combine(stub.Work, "Tale.app", "Contents", "Resources", "app.asar");
        Directory.CreateDirectory(Path.GetDirectoryName(asar)!);
        AsarWriter.WriteToFile([
            new("package.json", Encoding.UTF8.GetBytes("{\"name\":\"tale\"}")),
            new("tyrano/libs.js", Encoding.UTF8.GetBytes("//")),
            new("data/scenario/first.ks", Encoding.UTF8.GetBytes("#アキ\nこんにちは[p]\nいい天気ですね[p]\n")),
        ], asar);
        var before = File.ReadAllBytes(asar);

        var game = new MacGameInspector(stub.Log.Add).Inspect(Path.Combine(stub.Work, "Tale.app"))!;
        Assert.Equal("TyranoScript", game.Engine);
        var folder = MacAsarPatchFlow.GameFolderFor(game)!;
        Assert.Equal(game.AsarGameFolder, folder);
        var flow = new MacAsarPatchFlow(stub.Host, stub.Log.Add);

        Assert.True(await flow.ScanAndQuoteAsync(folder, "general"), flow.LastStatus?.Body);
        Assert.Equal(0, flow.Quote!.CachedChars);
        var missing = flow.Quote.MissingChars;
        Assert.True(missing > 0);
        Assert.False(await flow.TranslateAndInstallAsync("general"));
        Assert.Equal("ไฟล์แพตช์ไม่ผ่านการตรวจสอบ", flow.LastStatus!.Title);
        Assert.Equal(before, File.ReadAllBytes(asar));

        // The lines the job sent come back from the server cache on the next scan.
        Assert.True(await flow.ScanAndQuoteAsync(folder, "general"), flow.LastStatus?.Body);
        Assert.Equal((0, missing), (flow.Quote!.MissingChars, flow.Quote.CachedChars));
        Assert.True(flow.Restore(folder).IsError);
    }
}
