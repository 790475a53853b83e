/*
 * Checks when the Mac version gate blocks the app, using a local HttpListener that gives one fixed
 * version-check answer. Each test runs in a fresh temp data folder from
 * MacDataFolders.InTempAsync. ProbeAsync points api_settings.json at the listener, or at a port
 * with nothing on it, then builds a new MacVersionGate and calls CheckBlockedAsync. The listener
 * records each request's path and query, so a test can check what the gate asked for. The
 * forced-answer theory probes twice in one folder: once online, then offline.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Tests.MacServices;

/// <summary>
/// xUnit runs the classes of one collection one after another, so this class never shares the data
/// folders with another test in the MacDataFolders collection at the same time.
/// </summary>
[Collection(MacDataFolders.Name)]
public class MacVersionGateTests
{
    /// <summary>
    /// Binding port 0 makes the OS pick a free loopback port, which is read back and released at
    /// once. The offline probes rely on nothing listening on that port afterwards.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A local version-check server answering every request with one status; records the query strings.</summary>
    private sealed class VersionServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public List<string> Requests { get; } = [];
        public string Prefix { get; }

        public VersionServer(string status, bool force, bool canContinue)
        {
            // HttpListener prefixes must end in '/', so the same string also serves as the root
            // that the tests add "api/" to.
            Prefix = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            // The $$ raw string only interpolates {{...}}, so the JSON braces stay literal.
            // updateAvailable is false only for status "latest", while forceUpdate and canContinue
            // echo the constructor flags. For example, ("blocked", false, false) gives
            // updateAvailable true, forceUpdate false and canContinue false.
            string body = $$"""
                {"ok":true,"platform":"mac","channel":"stable","currentVersion":"1.0.0","latestVersion":"9.9.9",
                 "status":"{{status}}","updateAvailable":{{(status == "latest" ? "false" : "true")}},
                 "forceUpdate":{{(force ? "true" : "false")}},"canContinue":{{(canContinue ? "true" : "false")}}}
                """;
            // The accept loop runs unawaited on the thread pool. Dispose closes the listener,
            // which makes GetContextAsync throw, and the catch ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); }
                    catch { return; }
                    // Requests is locked because this loop adds to it from a pool thread.
                    lock (Requests) Requests.Add(ctx.Request.Url!.PathAndQuery);
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    // Closing the response sends it; every request gets the same body.
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>Runs the read-only probe of a new host whose API address is <paramref name="baseUrl"/>.</summary>
    private static async Task<(bool Blocked, string Reason)> ProbeAsync(string baseUrl)
    {
        // A throwaway MacAppHost supplies the data directory. The settings file is written before
        // the gate's own host is constructed, so that host starts out pointed at baseUrl.
        string data = new MacAppHost().DataDirectory;
        File.WriteAllText(Path.Combine(data, "api_settings.json"), $$"""{"baseUrl":"{{baseUrl}}"}""");
        using var gate = new MacVersionGate(new MacAppHost());
        Assert.Equal("mac", gate.VersionInfo.Platform);
        return await gate.CheckBlockedAsync();
    }

    [Fact]
    public async Task A_current_build_is_not_blocked_and_the_check_names_the_mac_platform_and_arch()
    {
        await MacDataFolders.InTempAsync(async _ =>
        {
            using var server = new VersionServer("latest", force: false, canContinue: true);
            // The gate's single request must start with /api/version/check, so the check path is
            // resolved under the "api/" base given here.
            var (blocked, reason) = await ProbeAsync(server.Prefix + "api/");

            Assert.False(blocked, reason);
            string request = Assert.Single(server.Requests);
            Assert.StartsWith("/api/version/check?", request);
            Assert.Contains("platform=mac", request);
            Assert.Contains("arch=" + MacVersionGate.CurrentArch, request);
        });
    }

    [Fact]
    public async Task Offline_without_an_earlier_answer_is_not_blocked()
    {
        await MacDataFolders.InTempAsync(async _ =>
        {
            // The folder is new, so there is no earlier answer, and the closed port refuses the
            // connection; the gate must let the app run.
            var (blocked, reason) = await ProbeAsync($"http://127.0.0.1:{FreePort()}/api/");
            Assert.False(blocked, reason);
        });
    }

    [Theory]
    [InlineData("force_update_required", true, false)]
    [InlineData("blocked", false, false)]
    public async Task A_forced_answer_blocks_and_keeps_blocking_offline(string status, bool force, bool canContinue)
    {
        await MacDataFolders.InTempAsync(async _ =>
        {
            // The using block closes the listener before the second probe. That probe reaches a
            // closed port in the same data folder, so only what the gate stored there can block
            // it.
            using (var server = new VersionServer(status, force, canContinue))
            {
                var (blocked, reason) = await ProbeAsync(server.Prefix + "api/");
                Assert.True(blocked, reason);
            }

            // The server is gone: the cached answer still blocks.
            var (offline, offlineReason) = await ProbeAsync($"http://127.0.0.1:{FreePort()}/api/");
            Assert.True(offline, offlineReason);
        });
    }

    [Fact]
    public async Task An_optional_update_does_not_block()
    {
        await MacDataFolders.InTempAsync(async _ =>
        {
            // This body has updateAvailable true but forceUpdate false and canContinue true.
            using var server = new VersionServer("update_available", force: false, canContinue: true);
            var (blocked, reason) = await ProbeAsync(server.Prefix + "api/");
            Assert.False(blocked, reason);
        });
    }
}
