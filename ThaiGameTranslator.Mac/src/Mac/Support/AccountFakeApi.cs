using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Local HTTP stand-in of the cloud API for one self-test: a request whose "METHOD /path" is a key
/// of the handler table is answered by that handler, any other gets 404.
/// </summary>
internal sealed class AccountFakeApi : IDisposable
{
    public delegate Task Handler(HttpListenerContext ctx, CancellationToken ct);

    private readonly HttpListener _listener = new();
    private readonly IReadOnlyDictionary<string, Handler> _handlers;
    private readonly CancellationTokenSource _cts = new();

    public AccountFakeApi(IReadOnlyDictionary<string, Handler> handlers)
    {
        _handlers = handlers;
        // HttpListener takes no port 0, so a free loopback port is found first.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _hits = new();

    /// <summary>How many requests came in for a "METHOD /path" route.</summary>
    public int Hits(string route) => _hits.GetValueOrDefault(route);

    public static async Task JsonAsync(HttpListenerContext ctx, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private async Task ServeAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            var route = ctx.Request.HttpMethod + " " + ctx.Request.Url!.AbsolutePath;
            _hits.AddOrUpdate(route, 1, (_, n) => n + 1);
            try
            {
                if (_handlers.TryGetValue(route, out var handler)) await handler(ctx, _cts.Token);
                else await JsonAsync(ctx, 404, $"{{\"error\":{{\"code\":\"NOT_FOUND\",\"message\":\"no fake route {route}\"}}}}");
            }
            catch
            {
                try { ctx.Response.Abort(); } catch { }
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Close();
    }
}
