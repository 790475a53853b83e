/*
 * Shared xUnit fixture for the Mac feature tests. InitializeAsync starts StubBackend on port 0
 * with one account and 40 credits, reads back the address it bound, and builds a MacAppHost whose
 * data folder sits under a fresh temp work folder, then signs in. DisposeAsync stops the server
 * and deletes the work folder. Services log through Log.Add into one shared list.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Stubs.Backend;

namespace ThaiGameTranslator.Tests.MacFeatures;

/// <summary>The app's host, signed in to the backend stand-in on a free loopback port, with its
/// data folder and a work folder under a fresh temp folder.</summary>
public sealed class StubHost : IAsyncLifetime
{
    private WebApplication _server = null!;

    public MacAppHost Host { get; private set; } = null!;
    public string Work { get; } = Directory.CreateTempSubdirectory("mac-feat-").FullName;
    public List<string> Log { get; } = [];

    public async Task InitializeAsync()
    {
        _server = StubBackend.Build(["--port", "0", "--account", "demo@example.com:secret", "--credits", "40"]);
        await _server.StartAsync();
        // With port 0 the OS picks the port; the single bound address plus a trailing slash
        // becomes the API base URL.
        var url = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single() + "/";
        Host = new MacAppHost(Path.Combine(Work, "data"), new ApiOptions { BaseUrl = url }, new InMemoryTokenStore(), null);
        await Host.Session.LoginAsync("demo@example.com", "secret");
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(Work, true);
    }

    public void Write(string relative, string text)
    {
        var path = Path.Combine(Work, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
