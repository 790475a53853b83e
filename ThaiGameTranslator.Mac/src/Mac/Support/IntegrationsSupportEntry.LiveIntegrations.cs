/*
 * Runs live checks of the integrations and reports each outcome as a named check: it waits on the
 * browser bridge for a real extension and sends it a translate-tab request, builds throwaway RPG
 * Maker MZ and Tyrano game bundles under the temp folder and runs them through the game inspector
 * and patch flows, and opens headless windows for visual inspection. Each scenario builds its own
 * fixture and waits by polling or fixed delays rather than events. The patch scenarios keep the
 * latest PatchFlowStatus from StatusChanged so its title and body go into the check details. Temp
 * roots include _marker in their names and are deleted at the end, with deletion errors ignored.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Mac.Views.Integrations;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Live checks of the integrations: a REAL browser extension over the bridge, the MZ patch
/// pipeline against a mock `.app`, and the game-integration windows rendered headless.
/// </summary>
public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    /// <summary>Real extension → find the default browser tab → translate-tab.</summary>
    async Task TabAsync(MacBrowserBridgeService bridge, int seconds)
    {
        Log($"tab waiting up to {seconds}s for a real extension url={bridge.Server.BridgeUrl}");
        // Polls every 500 ms for seconds × 2 rounds, so the wait is about the given number of
        // seconds (30 gives 60 polls). It stops early once the bridge reports a connection.
        for (var i = 0; i < seconds * 2 && !bridge.IsConnected; i++)
            await Task.Delay(500);
        if (!bridge.IsConnected)
        {
            // Without a connected extension, the translate request is never attempted.
            Result("FAIL", "tab.extension-connected", "no extension within timeout");
            return;
        }
        Log($"tab extension connected id={bridge.State.Current.ExtensionId} v={bridge.State.Current.Version}");
        // Pre-pick a known browser.
        var target = new
        {
            BundleId = MacBrowserApps.DefaultBrowserBundleId() ?? "com.brave.Browser",
            DisplayName = "Brave Browser",
            Profile = "",
        };
        // If no default browser is found, the bundle id falls back to Brave. DisplayName is "Brave
        // Browser" whatever the bundle id turns out to be, and Profile stays empty.
        var accepted = await ((IBrowserBridge)bridge).TryTranslateTabAsync(target, CancellationToken.None);
        Check(accepted, "tab.try-translate-accepted", $"target={target.BundleId}");
        // Waits up to 240 × 500 ms = 120 s for the DOM operation to clear. If nothing started, the
        // loop ends at once and the following check passes.
        for (var i = 0; i < 240 && bridge.Dom.HasActiveOperation; i++)
            await Task.Delay(500);
        Check(!bridge.Dom.HasActiveOperation, "tab.dom-run-finished",
            "see [mac-bridge] BrowserDomFullPage / BrowserDomApply lines");
        await Task.Delay(3000); // let the browser apply the restyled CSS / text
    }

    /// <summary>MZ mock: detect → scan → quote → (optionally install + restore).</summary>
    async Task MzAsync(bool install)
    {
        var root = Path.Combine(Path.GetTempPath(), "tgt-mz-" + _marker);
        var nw = Path.Combine(root, "Tiny Quest.app", "Contents", "Resources", "app.nw");
        // Lays out a minimal MZ game inside an app.nw folder under Contents/Resources: an engine
        // core stub, an empty plugin list, an index page and the data files below.
        Directory.CreateDirectory(Path.Combine(nw, "js", "plugins"));
        Directory.CreateDirectory(Path.Combine(nw, "data"));
        File.WriteAllText(Path.Combine(nw, "js", "rmmz_core.js"), "// rmmz_core stub");
        File.WriteAllText(Path.Combine(nw, "js", "plugins.js"), "var $plugins =\n[\n];\n");
        File.WriteAllText(Path.Combine(nw, "index.html"), "<html></html>");
        File.WriteAllText(Path.Combine(nw, "data", "System.json"),
            """{"gameTitle":"Tiny Quest","terms":{"basic":[],"commands":[],"params":[],"messages":{}}}""");
        // Index 0 is null in both the map list and the event list below, following RPG Maker's
        // one-based data arrays.
        File.WriteAllText(Path.Combine(nw, "data", "MapInfos.json"), """[null,{"id":1,"name":"Town"}]""");
        // One event with a message header (code 101), two text lines (code 401) and a code 0
        // terminator. These two English lines are the translatable text, and the restore check
        // later looks for the first one.
        File.WriteAllText(Path.Combine(nw, "data", "Map001.json"), JsonSerializer.Serialize(new
        {
            events = new object?[]
            {
                null,
                new
                {
                    id = 1, name = "Guard",
                    pages = new[]
                    {
                        new
                        {
                            list = new object[]
                            {
                                new { code = 101, indent = 0, parameters = new object[] { "", 0, 0, 2, "Guard" } },
                                new { code = 401, indent = 0, parameters = new object[] { "Welcome to our quiet town." } },
                                new { code = 401, indent = 0, parameters = new object[] { "The inn is to the north." } },
                                new { code = 0, indent = 0, parameters = Array.Empty<object>() },
                            },
                        },
                    },
                },
            },
        }));

        var inspector = new MacGameInspector(_host!.Logger.Info);
        var game = inspector.Inspect(Path.Combine(root, "Tiny Quest.app"));
        // Detection passes only when the game is marked for file patching and the engine string is
        // exactly "RPG Maker MZ".
        Check(game?.FilePatch == true && game.Engine == "RPG Maker MZ", "mz.detect",
            $"engine={game?.Engine} root={game?.RpgMakerMz?.GameRoot}");
        var layout = game?.RpgMakerMz;
        // Without an MZ layout, the method ends after the detect check.
        if (layout is null)
            return;

        var flow = new MacRpgMakerPatchFlow(_host!, _host!.Logger.Info);
        PatchFlowStatus? last = null;
        // The handler overwrites last on every change, so the details below show only the most
        // recent status.
        flow.StatusChanged += st => last = st;
        var scanned = await flow.ScanAsync(layout);
        Check(scanned, "mz.scan", $"{last?.Title} | {last?.Body.Replace('\n', ' ')}");
        // The quote is taken on the same flow instance after a successful scan; the order is scan,
        // then quote.
        var quoted = await flow.QuoteAsync("general");
        Check(quoted && flow.Quote is not null, "mz.quote",
            $"credits={flow.Quote?.FinalCredits} fullBuild={flow.Quote?.Pricing?.FullBuildPriceCredits} " +
            $"quoteId={flow.Quote?.QuoteId} | {last?.Body.Replace('\n', ' ')}");

        // Installing spends real work and is only attempted when the caller asked for it and the
        // quote succeeded.
        if (install && quoted)
        {
            // The credit balance is read before and after the install and logged for comparison.
            // It is not part of the pass condition.
            var before = await _host!.TryGetCreditBalanceAsync();
            scanned = await flow.TranslateAndInstallAsync();
            var ok = scanned;
            var after = await _host.TryGetCreditBalanceAsync();
            var deck = File.ReadAllText(Path.Combine(nw, "data", "Map001.json"));
            // Passes when the flow succeeded and Map001.json now holds at least one character in
            // the Thai block U+0E00–U+0E7F. Whether plugins.js mentions "TGT" is only reported in
            // the details.
            Check(ok && deck.Any(ch => ch is >= '\u0E00' and <= '\u0E7F'), "mz.install",
                $"{last?.Title} | {last?.Body.Replace('\n', ' ')} | balance {before} → {after} | plugins.js has font plugin={File.ReadAllText(Path.Combine(nw, "js", "plugins.js")).Contains("TGT", StringComparison.OrdinalIgnoreCase)}");
            if (ok)
            {
                // Restore runs only after a successful install. It passes when no error comes back
                // and the original English line is back in Map001.json.
                var restored = flow.Restore(layout);
                var restoredDeck = File.ReadAllText(Path.Combine(nw, "data", "Map001.json"));
                Check(!restored.IsError && restoredDeck.Contains("Welcome to our quiet town.", StringComparison.Ordinal),
                    "mz.restore", $"{restored.Title} | {restored.Body}");
            }
        }

        // Cleanup failures are swallowed so they cannot turn a finished run into an exception.
        try { Directory.Delete(root, true); } catch { }
    }

    /// <summary>Tyrano mock .asar game: detect → scan → quote.</summary>
    async Task TyranoAsync()
    {
        var root = Path.Combine(Path.GetTempPath(), "tgt-tyrano-" + _marker);
        var contents = Path.Combine(root, "Moon Tale.app", "Contents");
        Directory.CreateDirectory(Path.Combine(contents, "Resources"));
        Directory.CreateDirectory(Path.Combine(contents, "Frameworks", "Electron Framework.framework", "Resources"));
        // A three-byte placeholder file placed inside an Electron Framework folder of the bundle.
        File.WriteAllBytes(Path.Combine(contents, "Frameworks", "Electron Framework.framework", "Resources", "icudtl.dat"), [1, 2, 3]);
        // A small Tyrano scenario: a start label, a speaker line, and two dialogue lines each
        // ended by a [p] tag.
        var script = "*start\n[cm]\n#Akane\nThe moon looks bright tonight.[p]\n#\nShe smiled and looked at the quiet sea.[p]\n[s]\n";
        // Packs four files, including the scenario under data/scenario, into
        // Contents/Resources/app.asar.
        AsarWriter.WriteToFile(
        [
            new AsarWriter.FileToPack("package.json", Encoding.UTF8.GetBytes("{\"name\":\"moon-tale\",\"main\":\"index.js\"}")),
            new AsarWriter.FileToPack("index.html", Encoding.UTF8.GetBytes("<html><title>Moon Tale</title></html>")),
            new AsarWriter.FileToPack("tyrano/tyrano.js", Encoding.UTF8.GetBytes("// tyrano stub")),
            new AsarWriter.FileToPack("data/scenario/first.ks", Encoding.UTF8.GetBytes(script)),
        ], Path.Combine(contents, "Resources", "app.asar"));

        var inspector = new MacGameInspector(_host!.Logger.Info);
        var game = inspector.Inspect(Path.Combine(root, "Moon Tale.app"));
        // Detection here requires file patching and a resolved asar game folder. The engine name
        // is only logged.
        Check(game?.FilePatch == true && game.AsarGameFolder is not null, "tyrano.detect",
            $"engine={game?.Engine} asarFolder={game?.AsarGameFolder}");
        var folder = game?.AsarGameFolder;
        if (folder is null)
            return;

        var flow = new MacAsarPatchFlow(_host!, _host!.Logger.Info);
        PatchFlowStatus? last = null;
        flow.StatusChanged += st => last = st;
        // Scan and quote happen in one call. No install or restore is run for this engine.
        var quoted = await flow.ScanAndQuoteAsync(folder, "general");
        Check(quoted && flow.Quote is not null, "tyrano.scan-quote",
            $"credits={flow.Quote?.FinalCredits} quoteId={flow.Quote?.QuoteId} | {last?.Title} | {last?.Body.Replace('\n', ' ')}");

        try { Directory.Delete(root, true); } catch { }
    }

    /// <summary>Render one headless window showing all five ExtensionChip states, screenshot for eyeballing.</summary>
    async Task ChipUiAsync()
    {
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
        var chips = new System.Collections.Generic.List<(ExtensionChip Chip, ExtensionUiState State)>();
        // Creates one chip per enum value and pairs it with that state, so each state is applied
        // after the window exists.
        foreach (var state in Enum.GetValues<ExtensionUiState>())
        {
            var chip = new ExtensionChip();
            panel.Children.Add(chip);
            chips.Add((chip, state));
        }
        var window = new Window
        {
            Title = "TGT chip states", Width = 640, Height = 360,
            Background = Brush.Parse("#11182B"), Content = panel,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen,
        };
        // The window is shown and given 300 ms before the states are applied, then another 300 ms
        // before logging.
        window.Show();
        await Task.Delay(300);
        foreach (var (chip, state) in chips)
            chip.RenderForTest(state);
        await Task.Delay(300);
        // The labels come from the presenter's mapping with a null second argument, not from the
        // rendered chips.
        var labels = string.Join(" | ", Enum.GetValues<ExtensionUiState>()
            .Select(st => ExtensionChipPresenter.Map(st, null).Title));
        Log($"chip-ui window shown states={labels} — holding 10 s");
        // The result is always PASS after the 10 s hold; the only real check is the screenshot.
        await Task.Delay(10000);
        window.Close();
        Result("PASS", "chip-ui", "window shown (verify the screenshot)");
    }

    /// <summary>Render the game-integration windows for synthetic RenPy / MZ / Unity layouts and eyeball them.</summary>
    async Task GameUiAsync(string? renpyGame)
    {
        // The finally block releases the main window's services and closes it even if a scenario
        // throws.
        var main = new MainWindow(_host!);
        try
        {
            var ctx = main.Context;
            var inspector = new MacGameInspector(_host!.Logger.Info);
            var hook = new MacRenPyHookService(_host, _host.Logger.Info, null);

            // The RenPy window is shown only when a game path is supplied; the synthetic MZ and
            // Unity cases always run.
            if (!string.IsNullOrEmpty(renpyGame))
            {
                var realGame = inspector.Inspect(renpyGame);
                GameIntegrationWindow.Show(ctx, inspector, hook, realGame);
                Log($"game-ui renpy window shown engine={realGame?.Engine} hook={realGame?.HookText} — holding 8 s");
                await Task.Delay(8000);
            }

            var root = Path.Combine(Path.GetTempPath(), "tgt-gameui-" + _marker);
            var mzNw = Path.Combine(root, "Tiny Quest.app", "Contents", "Resources", "app.nw");
            // A sparser MZ layout than the patch test: no plugins folder and no System.json, just
            // enough for the window to be opened against.
            Directory.CreateDirectory(Path.Combine(mzNw, "js"));
            Directory.CreateDirectory(Path.Combine(mzNw, "data"));
            File.WriteAllText(Path.Combine(mzNw, "js", "rmmz_core.js"), "//");
            File.WriteAllText(Path.Combine(mzNw, "js", "plugins.js"), "var $plugins = [];");
            File.WriteAllText(Path.Combine(mzNw, "data", "Map001.json"), """{"events":[]}""");
            var mz = inspector.Inspect(Path.Combine(root, "Tiny Quest.app"));
            GameIntegrationWindow.Show(ctx, inspector, hook, mz);
            Log($"game-ui mz window shown engine={mz?.Engine} filePatch={mz?.FilePatch} — holding 8 s");
            await Task.Delay(8000);

            var unityContents = Path.Combine(root, "Unity Game.app", "Contents");
            Directory.CreateDirectory(Path.Combine(unityContents, "Frameworks"));
            Directory.CreateDirectory(Path.Combine(unityContents, "Resources", "Data", "Managed"));
            // The Unity fixture is a text file named UnityPlayer.dylib plus an empty Data/Managed
            // folder.
            File.WriteAllText(Path.Combine(unityContents, "Frameworks", "UnityPlayer.dylib"), "x");
            var unity = inspector.Inspect(Path.Combine(root, "Unity Game.app"));
            GameIntegrationWindow.Show(ctx, inspector, hook, unity);
            Log($"game-ui unity window shown engine={unity?.Engine} windowsOnly={unity?.WindowsOnlyModes.Count} — holding 8 s");
            await Task.Delay(8000);

            if (Avalonia.Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                // The list is copied first, so closing windows does not change the sequence being
                // enumerated.
                foreach (var w in lifetime.Windows.OfType<GameIntegrationWindow>().ToList())
                    w.Close();
            }
            try { Directory.Delete(root, true); } catch { }
            // Reached only if nothing above threw; like the chip test, it passes without any
            // automatic verification.
            Result("PASS", "game-ui", "windows shown (verify the screenshots)");
        }
        finally
        {
            main.ReleaseServices();
            main.Close();
        }
    }

    /// <summary>Wait (no synthetic connection) for a REAL extension to connect, then hold.</summary>
    async Task HoldAsync(MacBrowserBridgeService bridge, int seconds)
    {
        bridge.Shell = null;
        Log($"hold {seconds}s url={bridge.Server.BridgeUrl} — waiting for a real extension");
        var seen = false;
        // Counts 500 ms polls, so i / 2 gives whole seconds elapsed; for example i = 7 logs 3 s.
        for (var i = 0; i < seconds * 2; i++)
        {
            await Task.Delay(500);
            // Only the first connection is logged, and the loop keeps holding for the full
            // duration after it.
            if (!seen && bridge.IsConnected)
            {
                seen = true;
                Log($"hold extension connected id={bridge.State.Current.ExtensionId} " +
                    $"v={bridge.State.Current.Version} after={i / 2}s ui={bridge.ResolveUiState()}");
            }
        }
        // Passes if a connection was ever seen, even if the extension disconnected before the hold
        // ended.
        Check(seen, "hold.real-extension-connected",
            $"ext={bridge.State.Current.ExtensionId} state={bridge.State.Current.State}");
    }

    /// <summary>
    /// Strings longer than 220 characters are cut to their first 220 and followed by an ellipsis,
    /// so a 300-character string becomes 221.
    /// </summary>
    static string Short(string s) => s.Length <= 220 ? s : s[..220] + "…";
}
