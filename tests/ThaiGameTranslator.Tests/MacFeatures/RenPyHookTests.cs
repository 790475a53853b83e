/*
 * Installs the Ren'Py text hook into an app bundle built in the work folder, using
 * MacRenPyHookService. The test then runs the installed hook file under python3 with a minimal
 * renpy namespace, so a spoken line and a menu reach the service's loopback listener and come back
 * translated. It also checks the heartbeat, the single credit charged and the runtime log, and
 * that Uninstall removes the hook file. The test needs python3 on PATH.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using ThaiGameTranslator.App.Services.RenPyHook;
using ThaiGameTranslator.Mac.Services.Integrations;

namespace ThaiGameTranslator.Tests.MacFeatures;

public class RenPyHookTests(StubHost stub) : IClassFixture<StubHost>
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

    [AvaloniaFact]
    public async Task The_hook_installed_into_a_game_sends_its_lines_to_be_translated_and_comes_out_again()
    {
        var autorun = Path.Combine(stub.Work, "Hooky.app", "Contents", "Resources", "autorun");
        // A compiled script under game plus a renpy folder is what the inspector takes as a Ren'Py
        // game whose text can be hooked.
        stub.Write(Path.Combine(autorun, "game", "script.rpyc"), "x");
        Directory.CreateDirectory(Path.Combine(autorun, "renpy"));
        var game = new MacGameInspector(stub.Log.Add).Inspect(Path.Combine(stub.Work, "Hooky.app"))!;
        Assert.True(game.HookText);
        using var service = new MacRenPyHookService(stub.Host, stub.Log.Add);
        // Lines are raised from the service's side, not the test's, so a concurrent queue collects
        // them.
        var lines = new ConcurrentQueue<(string Source, string Thai)>();
        service.LineTranslated += (source, thai) => lines.Enqueue((source, thai));

        Assert.True(await service.StartAsync(game));
        var hook = File.ReadAllText(service.HookPath!);
        // The installed hook must carry the service's loopback port.
        Assert.Contains($"127.0.0.1:{service.Port}/", hook);
        Assert.Equal(RenPyHookInstaller.ScriptVersion, RenPyHookInstaller.GetInstalledScriptVersion(game.RenPyGameFolder!));

        var script = Path.Combine(stub.Work, "game.py");
        File.WriteAllText(script, Game);
        // The script gets the hook file and the game folder as its two arguments; stderr is read
        // so a Python failure shows up as the assertion message.
        using var python = Process.Start(new ProcessStartInfo("python3", [script, service.HookPath!, game.RenPyGameFolder!])
            { RedirectStandardError = true })!;
        var err = await python.StandardError.ReadToEndAsync();
        await python.WaitForExitAsync();
        Assert.True(python.ExitCode == 0, err);
        // Waits up to 100 × 50 ms = 5 s, because the translated lines can arrive after Python has
        // exited.
        for (var i = 0; i < 100 && lines.Count < 2; i++) await Task.Delay(50);

        // The menu's two choices arrive as one line, joined by a space.
        Assert.Equal(new[] { ("Are you ready to go home?", "แปล:Are you ready to go home?"), ("Yes Not yet", "แปล:Yes Not yet") }, lines);
        Assert.True(service.IsHeartbeatReceived);
        // Two lines were translated, but only one credit is charged for the session.
        Assert.Equal(1, service.Billing.CreditsCharged);
        Assert.Contains(RenPyHookInstaller.TailRuntimeLog(game.RenPyGameFolder!), l => l.Contains("hook_loaded"));

        service.Stop("test_done");
        Assert.True(service.Uninstall(game).Ok);
        Assert.False(File.Exists(Path.Combine(game.RenPyGameFolder!, RenPyHookInstaller.HookFileName)));
    }
}
