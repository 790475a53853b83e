using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Cross-platform drop-in for the slice of <see cref="System.Net.HttpListener"/> that
/// <see cref="GlobalApiHttpServer"/> uses. It relies only on <see cref="TcpListener"/> + HTTP/1.1
/// framing, which behaves the same on Windows, macOS, and Linux.
///
/// The shim handles one HTTP/1.1 request per TCP connection with a fully buffered body, no
/// streaming. It does not aim to be a general-purpose web server — malformed or oversized
/// requests yield no context and the connection is dropped.
/// </summary>
internal sealed class HttpListenerContext
{
    private HttpListenerContext(HttpListenerRequest request, HttpListenerResponse response)
    {
        Request = request;
        Response = response;
    }

    public HttpListenerRequest Request { get; }
    public HttpListenerResponse Response { get; }

    private const int MaxHeaderBytes = 64 * 1024;
    private const long MaxBodyBytes = 64 * 1024 * 1024; // safety cap; whitelisted endpoints should be far smaller

    /// <summary>Per-read idle timeout while draining the body. A client that sends headers + a
    /// partial body and then stalls would otherwise pin the thread and hold the body buffer.</summary>
    internal static TimeSpan BodyIdleTimeout { get; set; } = TimeSpan.FromSeconds(60);

    internal static int BodyTimeouts;

    /// <summary>Read a single HTTP/1.1 request from the client stream. Returns null on EOF / malformed input.</summary>
    internal static async Task<HttpListenerContext?> ReadAsync(TcpClient client, CancellationToken ct)
    {
        // Disables Nagle so the single buffered response in Close goes out without waiting to
        // coalesce with further writes.
        client.NoDelay = true;
        var stream = client.GetStream();

        // Headers: bounded by MaxHeaderBytes so a hostile client can't drive us into unbounded memory use.
        // Header reading is bounded by a header-read timeout (SLOWLORIS): a connection that trickles
        // bytes would otherwise pin a thread inside ReadAsync forever.
        using var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 30 second cap covers the whole header phase, not each read, so a client trickling
        // one byte at a time still gets cut off.
        headerTimeout.CancelAfter(TimeSpan.FromSeconds(30));
        var buffer = new byte[8192];
        var head = new MemoryStream();
        var headerEnd = -1;
        while (headerEnd < 0)
        {
            var n = await stream.ReadAsync(buffer, headerTimeout.Token).ConfigureAwait(false);
            if (n <= 0) return null;
            head.Write(buffer, 0, n);
            // Rescans the whole accumulated buffer each read, so a terminator split across two
            // reads is still found.
            headerEnd = IndexOfHeaderEnd(head.GetBuffer(), (int)head.Length);
            // Checked after the terminator search, so a request whose headers end inside a read
            // that pushes the total just past 64 KiB is still dropped.
            if (head.Length > MaxHeaderBytes) return null;
        }
        var headBytes = head.GetBuffer();
        var headText = Encoding.ASCII.GetString(headBytes, 0, headerEnd);
        var lines = headText.Split("\r\n", StringSplitOptions.None);
        // A request line like "GET /path HTTP/1.1" splits into method, target and version; only
        // the first two are required.
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length < 2) return null;

        var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var idx = line.IndexOf(':');
            // Skips lines with no colon or an empty name, including the empty lines after the
            // terminator.
            if (idx <= 0) continue;
            headers.Add(line[..idx].Trim(), line[(idx + 1)..].Trim());
        }

        // Body — bounded to MaxBodyBytes. Decode chunked framing if the client used
        // Transfer-Encoding: chunked; otherwise read up to the announced Content-Length.
        var leftover = new MemoryStream();
        // Skips the four bytes of \r\n\r\n; e.g. headerEnd 100 means the body starts at offset
        // 104.
        var headerLen = headerEnd + 4;
        // Bytes read past the headers in the same read already belong to the body and must be
        // kept.
        leftover.Write(headBytes, headerLen, (int)head.Length - headerLen);

        using var bodyIdle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        byte[] body;
        try
        {
            if (string.Equals(headers["Transfer-Encoding"], "chunked", StringComparison.OrdinalIgnoreCase))
                body = await ReadChunkedAsync(stream, leftover, bodyIdle).ConfigureAwait(false);
            else
            {
                // A missing or unparsable Content-Length counts as zero, so only the bytes already
                // buffered are taken.
                var length = long.TryParse(headers["Content-Length"], out var declared) ? declared : 0;
                if (length > MaxBodyBytes) return null; // reject up-front; client got no chance to send more than that.

                var bodyStream = new MemoryStream();
                leftover.Position = 0;
                leftover.CopyTo(bodyStream);
                while (bodyStream.Length < length)
                {
                    // CancelAfter resets the timer on the same source, so the limit is per read,
                    // not for the whole body.
                    bodyIdle.CancelAfter(BodyIdleTimeout); // refreshed per read so it stays an idle timeout
                    var n = await stream.ReadAsync(buffer, bodyIdle.Token).ConfigureAwait(false);
                    // EOF before the declared length yields a shorter body rather than failing the
                    // request.
                    if (n <= 0) break;
                    bodyStream.Write(buffer, 0, n);
                }
                body = bodyStream.ToArray();
                // Extra bytes past Content-Length, such as a pipelined second request, are cut off
                // because only one request per connection is served.
                if (body.Length > length) Array.Resize(ref body, (int)length);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Interlocked.Increment(ref BodyTimeouts);
            return null; // idle timeout while draining the body — drop the connection
        }

        // Without a Host header the URI falls back to loopback on the listening port, so relative
        // targets still parse.
        var host = headers["Host"] ?? $"127.0.0.1:{((IPEndPoint)client.Client.LocalEndPoint!).Port}";
        var target = requestLine[1];
        // Absolute-form targets are used as they are; origin-form targets like "/x" are joined to
        // the host.
        var uri = !target.StartsWith('/') && Uri.TryCreate(target, UriKind.Absolute, out var absolute) ? absolute : new Uri("http://" + host + target);
        var req = new HttpListenerRequest(requestLine[0], uri, headers, body, (IPEndPoint)client.Client.RemoteEndPoint!);
        var resp = new HttpListenerResponse(client, stream);
        return new HttpListenerContext(req, resp);
    }

    private static int IndexOfHeaderEnd(byte[] data, int length)
    {
        // Returns the index of the leading \r of the \r\n\r\n terminator, or -1 if not yet seen.
        for (var i = 3; i < length; i++)
        {
            // 13 and 10 are CR and LF.
            if (data[i - 3] == 13 && data[i - 2] == 10 && data[i - 1] == 13 && data[i] == 10)
                return i - 3;
        }
        return -1;
    }

    private static async Task<byte[]> ReadChunkedAsync(NetworkStream stream, MemoryStream leftover, CancellationTokenSource idle)
    {
        var raw = new MemoryStream();
        leftover.Position = 0;
        leftover.CopyTo(raw);
        var buffer = new byte[8192];
        // Reads until the buffer ends with the zero-length last chunk "0\r\n\r\n"; a request with
        // trailers after that chunk would not match and waits for EOF, the idle timeout or the
        // size cap.
        while (!EndsWithTerminator(raw))
        {
            idle.CancelAfter(BodyIdleTimeout);
            var n = await stream.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
            if (n <= 0) break;
            raw.Write(buffer, 0, n);
            // Past the cap the loop stops and decodes what it has, so an oversized chunked body is
            // truncated, not rejected.
            if (raw.Length > MaxBodyBytes) break;
        }

        // Decode chunked framing into a raw body byte buffer.
        var data = raw.ToArray();
        var body = new MemoryStream();
        var pos = 0;
        while (pos < data.Length)
        {
            // parse hex length up to \r\n
            var lineEnd = Array.IndexOf(data, (byte)10, pos);
            if (lineEnd < 0) break;
            var lenText = Encoding.ASCII.GetString(data, pos, lineEnd - pos).Trim();
            // Chunk extensions after ';' are ignored; e.g. "1a;x=y" gives length 26.
            if (!int.TryParse(lenText.Split(';')[0], System.Globalization.NumberStyles.HexNumber, null, out var chunkLen)) break;
            if (chunkLen == 0) break; // terminator
            var chunkStart = lineEnd + 1;
            // A chunk whose data is not fully present ends decoding, leaving only the complete
            // chunks.
            if (chunkStart + chunkLen > data.Length) break;
            body.Write(data, chunkStart, chunkLen);
            pos = chunkStart + chunkLen + 2; // skip trailing \r\n
        }
        return body.ToArray();
    }

    private static bool EndsWithTerminator(MemoryStream s)
    {
        if (s.Length < 5) return false;
        var d = s.GetBuffer();
        var i = (int)s.Length;
        return d[i - 5] == (byte)'0' && d[i - 4] == 13 && d[i - 3] == 10 && d[i - 2] == 13 && d[i - 1] == 10;
    }
}

/// <summary>HttpListenerRequest-shaped DTO. Only the fields the GlobalApiHttpServer touches today.</summary>
internal sealed class HttpListenerRequest
{
    internal HttpListenerRequest(string method, Uri url, NameValueCollection headers, byte[] body, IPEndPoint remote)
    {
        HttpMethod = method;
        Url = url;
        Headers = headers;
        BodyBytes = body;
        // The stream wraps the same array as BodyBytes and is read-only.
        InputStream = new MemoryStream(body, writable: false);
        ContentLength64 = body.Length;
        RemoteEndPoint = remote;
        var ctParams = (headers["Content-Type"] ?? string.Empty).Split(';');
        var charsetParam = ctParams.Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("charset=", StringComparison.OrdinalIgnoreCase))?["charset=".Length..].Trim('"');
        // An unknown charset name makes GetEncoding throw, so it falls back to UTF-8.
        try { ContentEncoding = string.IsNullOrEmpty(charsetParam) ? Encoding.UTF8 : Encoding.GetEncoding(charsetParam); }
        catch { ContentEncoding = Encoding.UTF8; }
    }

    public string HttpMethod { get; }
    public Uri Url { get; }
    internal byte[] BodyBytes { get; }
    public NameValueCollection Headers { get; }
    public Stream InputStream { get; }
    public Encoding ContentEncoding { get; }
    public long ContentLength64 { get; }
    public bool HasEntityBody => ContentLength64 > 0;
    public IPEndPoint RemoteEndPoint { get; }
    public string? UserAgent => Headers["User-Agent"];
    public string? ContentType => Headers["Content-Type"];
}

/// <summary>HttpListenerResponse-shaped DTO with a buffered body. The full response is written
/// synchronously in <see cref="Close"/>, matching how the existing handlers behave.</summary>
internal sealed class HttpListenerResponse
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private int _closed;

    public int StatusCode { get; set; } = 200;
    public long ContentLength64 { get; set; } = -1;
    public string? ContentType { get; set; }
    public NameValueCollection Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    private readonly BodyStream _body = new();

    internal HttpListenerResponse(TcpClient client, NetworkStream stream)
    {
        _client = client;
        _stream = stream;
    }

    public Stream OutputStream => _body;

    public void AddHeader(string name, string value) => Headers[name] = value;

    public void AppendHeader(string name, string value) => Headers.Add(name, value);

    public void Close()
    {
        // Only the first call writes; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        try
        {
            var payload = _body.ToArray();
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(StatusCode).Append(' ').Append(Reason(StatusCode)).Append("\r\n");
            if (!string.IsNullOrEmpty(ContentType)) sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            // Content-Length is always computed from the buffered body, so a handler's
            // ContentLength64 or header value is ignored.
            sb.Append("Content-Length: ").Append(payload.Length).Append("\r\n");
            foreach (string? key in Headers.AllKeys)
            {
                if (key is null) continue;
                if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.Equals("Connection", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var value in Headers.GetValues(key) ?? Array.Empty<string>())
                    sb.Append(key).Append(": ").Append(value).Append("\r\n");
            }
            // Connection is always close because the shim serves one request per connection.
            sb.Append("Connection: close\r\n\r\n");
            var head = Encoding.UTF8.GetBytes(sb.ToString());
            _stream.Write(head, 0, head.Length);
            if (payload.Length > 0) _stream.Write(payload, 0, payload.Length);
            _stream.Flush();
        }
        catch { /* client gone — swallow */ }
        finally
        {
            // Runs even if the write failed, so the socket is always released.
            try { _client.Client.Shutdown(SocketShutdown.Both); } catch { }
            try { _client.Dispose(); } catch { }
        }
    }

    private sealed class BodyStream : MemoryStream
    {
        /// <summary>
        /// Handlers may dispose OutputStream before calling Close; ignoring dispose keeps the bytes
        /// readable for the write.
        /// </summary>
        protected override void Dispose(bool disposing) { /* keep buffer alive so Close() can read it */ }
        public override void Close() { /* defer */ }
    }

    private static string Reason(int code) => code switch
    {
        200 => "OK",
        201 => "Created",
        202 => "Accepted",
        204 => "No Content",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        408 => "Request Timeout",
        409 => "Conflict",
        413 => "Payload Too Large",
        429 => "Too Many Requests",
        500 => "Internal Server Error",
        502 => "Bad Gateway",
        503 => "Service Unavailable",
        504 => "Gateway Timeout",
        _ => "Status",
    };
}

/// <summary>HttpListener-shaped loopback server: the first prefix names the address and port, every
/// connection is read on its own task (a stalled client never holds up the next one), and each
/// complete request is queued for <see cref="GetContextAsync"/>.</summary>
internal sealed class HttpListener : IDisposable
{
    private readonly System.Threading.Channels.Channel<HttpListenerContext> _ready =
        System.Threading.Channels.Channel.CreateUnbounded<HttpListenerContext>();
    private TcpListener? _tcp;
    private CancellationTokenSource? _cts;

    /// <summary>Sees the path and body of every request read, before its handler runs.</summary>
    internal static event Action<string, byte[]>? RequestObserver;

    public List<string> Prefixes { get; } = [];
    public bool IsListening => _tcp is not null;

    public void Start()
    {
        var uri = new Uri(Prefixes.FirstOrDefault() ?? throw new InvalidOperationException("no prefix"));
        var tcp = new TcpListener(IPAddress.TryParse(uri.Host, out var ip) ? ip : IPAddress.Loopback, uri.Port);
        try { tcp.Start(); }
        catch (SocketException ex) { throw new HttpListenerException(ex.ErrorCode, ex.Message); }
        _tcp = tcp;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => AcceptLoopAsync(tcp, _cts.Token));
    }

    public async Task<HttpListenerContext> GetContextAsync()
    {
        try { return await _ready.Reader.ReadAsync().ConfigureAwait(false); }
        catch (System.Threading.Channels.ChannelClosedException) { throw new ObjectDisposedException(nameof(HttpListener)); }
    }

    public void Stop()
    {
        _cts?.Cancel();
        _tcp?.Stop();
        _tcp = null;
        _ready.Writer.TryComplete();
    }

    public void Close() => Stop();

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync(TcpListener tcp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await tcp.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                HttpListenerContext? ctx = null;
                try { ctx = await HttpListenerContext.ReadAsync(client, ct).ConfigureAwait(false); }
                catch (Exception) { }
                if (ctx is null) { client.Dispose(); return; }
                try { RequestObserver?.Invoke(ctx.Request.Url.AbsolutePath, ctx.Request.BodyBytes); }
                catch (Exception) { }
                if (!_ready.Writer.TryWrite(ctx)) ctx.Response.Close();
            });
        }
    }
}
