using System.Collections.Concurrent;
using System.Diagnostics;
using ThaiGameTranslator.App.Services.RenPyHook;

namespace ThaiGameTranslator.Tests.MacFeatures;

public class RenPyHookTests
{
    // Runs the installed hook's init block under python3 (Ren'Py 8's Python) with the few renpy
    // names it touches, then says a line and shows a menu as a game would.
    private const string Game = """
        import sys, time, types
        body = open(sys.argv[1], encoding="utf-8").read().split("init -999 python:\n", 1)[1]
        exports = types.SimpleNamespace(say=lambda who, what, *a, **k: None, display_menu=lambda items, *a, **k: None)
        renpy = types.SimpleNamespace(exports=exports, version_only="8.3.0", substitute=lambda s: s)
        exec("\n".join(l[4:] for l in body.splitlines()), {"renpy": renpy, "config": types.SimpleNamespace(gamedir=sys.argv[2])})
        Sylvie = types.SimpleNamespace(name="Sylvie")
        renpy.exports.say(Sylvie, "Are you ready to go home?")
        renpy.exports.display_menu([("Yes", 1), ("Not yet", 2)])
        time.sleep(1.5)
        """;

    [Fact]
    public async Task The_hook_installed_into_a_game_folder_sends_its_lines_to_the_listener()
    {
        var game = Directory.CreateTempSubdirectory("renpy-game-").FullName;
        using var coordinator = new RenPyHookCoordinator();
        var lines = new BlockingCollection<RenPyHookCoordinator.HookText>();
        coordinator.OnTextReady += (_, t) => lines.Add(t);
        try
        {
            Assert.True(coordinator.Start(game));
            var hook = File.ReadAllText(coordinator.InstalledHookPath!);
            Assert.Contains($"127.0.0.1:{coordinator.Port}/", hook);
            Assert.Contains($"\"{coordinator.Token}\"", hook);
            Assert.Equal(RenPyHookInstaller.ScriptVersion, RenPyHookInstaller.GetInstalledScriptVersion(game));

            var script = Path.Combine(game, "game.py");
            File.WriteAllText(script, Game);
            using var python = Process.Start(new ProcessStartInfo("python3", [script, coordinator.InstalledHookPath!, game])
                { RedirectStandardError = true })!;
            var err = await python.StandardError.ReadToEndAsync();
            await python.WaitForExitAsync();
            Assert.True(python.ExitCode == 0, err);

            Assert.True(lines.TryTake(out var said, 3000));
            Assert.Equal(("dialogue", "Sylvie", "Are you ready to go home?"), (said.Kind, said.Speaker, said.Text));
            Assert.True(lines.TryTake(out var menu, 3000));
            Assert.Equal(("screen_text", "Yes Not yet"), (menu.Kind, menu.Text));
            Assert.True(coordinator.IsHeartbeatReceived);
            Assert.Contains(RenPyHookInstaller.TailRuntimeLog(game), l => l.Contains("hook_loaded"));
        }
        finally
        {
            coordinator.Stop();
            Assert.True(coordinator.Uninstall().Ok);
            Assert.False(RenPyHookInstaller.IsInstalled(game));
            Directory.Delete(game, true);
        }
    }
}
