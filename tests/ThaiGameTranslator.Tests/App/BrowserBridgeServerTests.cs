/*
 * Runs the browser bridge as a real loopback HTTP server, with its pairing file in a throwaway
 * folder. The tests cover the hello, session-check, poll and result round trip, routing when a
 * query string is present, and how the pairing store persists and replaces its token. A second
 * class checks which OCR engine the relay picks when a request names no tier.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Tests.MacServices;

namespace ThaiGameTranslator.Tests.App;

public class BrowserBridgeServerTests
{
    [Fact]
    public async Task Bridge_answers_on_loopback_and_hands_a_command_to_the_extension_and_back()
    {
        // Each test gets its own folder, deleted in finally, so a pairing file never carries over
        // between tests.
        var dir = Directory.CreateTempSubdirectory("tgt-bridge-");
        try
        {
            var store = new BrowserBridgePairingStore(Path.Combine(dir.FullName, "pairing.json"), new NoopPairingTokenProtector());
            using var server = new BrowserBridgeServer(store);
            // BridgeUrl, BridgeId and SessionToken are read only after the server has started.
            await server.StartAsync();
            using var http = new HttpClient { BaseAddress = new Uri(server.BridgeUrl) };

            // Hello answers without the session header.
            var hello = JsonDocument.Parse(await http.GetStringAsync("/browser-bridge/hello")).RootElement;
            Assert.True(hello.GetProperty("ok").GetBoolean());
            Assert.Equal(server.BridgeId, hello.GetProperty("bridgeId").GetString());
            Assert.False(string.IsNullOrEmpty(server.BridgeId));

            // Without the session token nothing past /hello and /auto-pair answers.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/browser-bridge/poll")).StatusCode);

            // With the header set, poll answers 204 while no command is queued.
            http.DefaultRequestHeaders.Add("X-TGT-Session", server.SessionToken);
            Assert.Equal(HttpStatusCode.NoContent, (await http.GetAsync("/browser-bridge/poll")).StatusCode);

            // The queued command is handed out by the next poll with the same commandId.
            var id = server.QueueExtractCommand(new BrowserSelectionRect { X = 1, Y = 2, Width = 30, Height = 40 });
            var cmd = JsonDocument.Parse(await http.GetStringAsync("/browser-bridge/poll")).RootElement;
            Assert.Equal(id, cmd.GetProperty("commandId").GetString());

            // The extension's reply uses command_id. The server matches it to the waiting command
            // by that id.
            var result = JsonSerializer.Serialize(new
            {
                command_id = id,
                payload = new { ok = true, url = "https://example.test/", blocks = new[] { new { id = "b1", text = "Hello" } } },
            });
            var post = await http.PostAsync("/browser-bridge/result", new StringContent(result, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, post.StatusCode);

            // The five-second limit keeps the test from hanging if the posted result is never
            // matched.
            var response = await server.WaitForResultAsync(id, TimeSpan.FromSeconds(5));
            Assert.NotNull(response);
            Assert.True(response!.Ok);
            // Blocks is the payload's blocks array, here one block with the text Hello.
            Assert.Equal("Hello", Assert.Single(response.Blocks).Text);
            await server.StopAsync();
        }
        finally { dir.Delete(recursive: true); }
    }

    [Fact]
    public async Task Bridge_routes_a_request_that_carries_a_query_string()
    {
        var dir = Directory.CreateTempSubdirectory("tgt-bridge-");
        try
        {
            using var server = new BrowserBridgeServer(new BrowserBridgePairingStore(Path.Combine(dir.FullName, "pairing.json"), new NoopPairingTokenProtector()));
            await server.StartAsync();
            using var http = new HttpClient { BaseAddress = new Uri(server.BridgeUrl) };
            // The "?v=1" must not stop the route from matching, so routing goes by the path alone.
            var hello = JsonDocument.Parse(await http.GetStringAsync("/browser-bridge/hello?v=1")).RootElement;
            Assert.Equal(server.BridgeId, hello.GetProperty("bridgeId").GetString());
            await server.StopAsync();
        }
        finally { dir.Delete(recursive: true); }
    }

    [Fact]
    public void Pairing_store_keeps_the_token_across_loads_but_never_in_plain_text()
    {
        var dir = Directory.CreateTempSubdirectory("tgt-pairing-");
        try
        {
            var path = Path.Combine(dir.FullName, "pairing.json");
            // The XOR protector changes every byte, so the plain token can't appear in the saved
            // file.
            var protector = new XorProtector();
            var first = new BrowserBridgePairingStore(path, protector).LoadOrCreate();
            Assert.True(first.WasCreated);
            Assert.DoesNotContain(first.PlainToken, File.ReadAllText(path));

            // A new store on the same file loads the saved pairing rather than creating one.
            var store = new BrowserBridgePairingStore(path, protector);
            var again = store.LoadOrCreate();
            Assert.False(again.WasCreated);
            Assert.Equal(first.PlainToken, again.PlainToken);
            // Recording an extension already recorded returns false and adds no second entry, as
            // the Single check after reloading shows.
            Assert.True(store.RecordExtensionSeen(again.Pairing, "ext", "chrome"));
            Assert.False(store.RecordExtensionSeen(again.Pairing, "ext", "chrome"));
            Assert.Single(store.LoadOrCreate().Pairing.PairedExtensions);

            // A token that no longer matches its hash is replaced by a new pairing.
            File.WriteAllText(path, File.ReadAllText(path).Replace(again.Pairing.SessionTokenHash, "00"));
            // The stored hash no longer matches the token, so the load creates a new pairing with
            // a new token.
            var replaced = store.LoadOrCreate();
            Assert.True(replaced.WasCreated);
            Assert.NotEqual(first.PlainToken, replaced.PlainToken);
        }
        finally { dir.Delete(recursive: true); }
    }

    /// <summary>
    /// XOR with one fixed byte undoes itself, so Unprotect is the same operation as Protect.
    /// </summary>
    private sealed class XorProtector : IPairingTokenProtector
    {
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] ciphertext) => Protect(ciphertext);
    }
}

/// <summary>
/// xUnit runs the tests of one collection one at a time, so this class doesn't run in parallel with
/// the others in that collection.
/// </summary>
[Collection(MacDataFolders.Name)]
public class BrowserRelayTierTests
{
    /// <summary>A request that names no tier runs at the app's tier, which here reads with Cloud OCR.</summary>
    [Fact]
    public async Task A_relay_request_without_a_tier_takes_the_ocr_route_of_the_app_tier()
    {
        await MacDataFolders.InTempAsync(async _ =>
        {
            var host = new MacAppHost();
            // The request sets only BoxId, so the tier comes from this mode, and CloudSmart is
            // expected to take the cloud_vision route.
            host.Settings.TranslationMode = TranslationMode.CloudSmart;
            // The second argument is a callback that does nothing here.
            var relay = new MacBrowserRelayHandlers(host, _ => { });
            var resp = await relay.OcrAsync(new BrowserOcrRequest { BoxId = "b1" }, default);
            Assert.Equal("cloud_vision", resp.OcrEngine);
        });
    }
}
