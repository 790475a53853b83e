/*
 * Sets up the app for one mode test. It creates temporary XDG config and data folders plus a work
 * folder, starts the StubBackend web app on a random port with one account and a credit balance,
 * and signs a MacAppHost in against it. It then shows a MainWindow in probe mode. DisposeAsync
 * undoes this in reverse: it closes the window, stops the backend, restores the saved XDG
 * variables and deletes the temp tree.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ThaiGameTranslator.Mac;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Stubs.Backend;

namespace ThaiGameTranslator.Tests.Modes;

/// <summary>
/// The program as it runs for one test: the backend stand-in, a host in temp data folders signed in
/// against it, and the main window whose shell context the mode views were built with.
/// </summary>
internal sealed class ModeShell : IAsyncDisposable
{
    private readonly WebApplication _backend;
    private readonly string _root;
    /// <summary>
    /// These hold the variables' earlier values, or null when unset; setting null on dispose
    /// removes the variable again.
    /// </summary>
    private readonly (string? Config, string? Data) _before;

    public MacAppHost Host { get; }
    public MainWindow Window { get; }
    public string Dir { get; }

    /// <summary>
    /// Dir is always the "work" folder under the temp root.
    /// </summary>
    private ModeShell(WebApplication backend, string root, (string?, string?) before, MacAppHost host, MainWindow window)
        => (_backend, _root, _before, Host, Window, Dir) = (backend, root, before, host, window, Path.Combine(root, "work"));

    public static async Task<ModeShell> StartAsync(int credits = 100, Action<string>? beforeWindow = null)
    {
        string root = Directory.CreateTempSubdirectory("tgt-modes-").FullName;
        // The old values are captured before they are overwritten.
        var before = (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        Directory.CreateDirectory(Path.Combine(root, "work"));

        // Port 0 lets the server choose a port. The bound address is only known after StartAsync,
        // and Single requires exactly one.
        var backend = StubBackend.Build(["--port", "0", "--account", "demo@example.com:secret", "--credits", credits.ToString()]);
        await backend.StartAsync();
        string url = backend.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single() + "/";
        // api_settings.json is written into the data folder under the new XDG_DATA_HOME before the
        // real host is constructed.
        File.WriteAllText(Path.Combine(new MacAppHost().DataDirectory, "api_settings.json"), $$"""{"baseUrl":"{{url}}"}""");
        var host = new MacAppHost();
        await host.Session.LoginAsync("demo@example.com", "secret");
        // The callback gets the work folder after sign-in but before the window is constructed.
        beforeWindow?.Invoke(Path.Combine(root, "work"));
        var window = new MainWindow(host) { ProbeMode = true };
        window.Show();
        return new ModeShell(backend, root, before, host, window);
    }

    /// <summary>
    /// Single throws unless exactly one of the window's views has the type.
    /// </summary>
    public T View<T>() => Window.Views.OfType<T>().Single();

    /// <summary>The app log's last lines, for a failure message.</summary>
    public string LogTail(int lines = 40) => string.Join("\n", Directory.EnumerateFiles(_root, "*.log", SearchOption.AllDirectories)
        .SelectMany(f => { using var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); return r.ReadToEnd().Split('\n'); })
        .TakeLast(lines));

    /// <summary>Polls <paramref name="done"/> on the UI thread until it holds or the time runs out.</summary>
    public static async Task<bool> WaitAsync(Func<bool> done, int seconds = 30)
    {
        // done is checked every 100 ms. A final check after the deadline still counts a condition
        // that became true during the last delay.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(100))
            if (done()) return true;
        return done();
    }

    public async ValueTask DisposeAsync()
    {
        Window.Close();
        await _backend.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _before.Config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _before.Data);
        // Only IOException is ignored, so a file still held open leaves the temp tree behind
        // instead of failing the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}
