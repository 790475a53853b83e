/*
 * Drives LoginWindow headlessly against a local HTTP server. AuthServer answers the login path
 * with a token JSON and any other path with a 404 error JSON, and records each request. First a
 * click with an empty email is refused in the window and nothing is sent. Then, with an email set,
 * the click posts to /api/v1/auth/login. The task from ShowStandaloneAsync then completes with
 * true, the session holds the user and the refresh token is stored.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Mac;
using ThaiGameTranslator.Mac.Services;

namespace ThaiGameTranslator.Tests.Views;

public class LoginWindowTests
{
    /// <summary>An HTTP listener on a free loopback port that records "METHOD path body" and answers sign-in.</summary>
    private sealed class AuthServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly List<string> Requests = new();

        public AuthServer()
        {
            // Binding to port 0 makes the OS pick a free port. The probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The client base URL includes /api/v1/ while the prefix covers the whole port, so any
            // path reaches ServeAsync and is recorded.
            BaseUrl = $"http://127.0.0.1:{port}/api/v1/";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // The serve loop runs on the thread pool and is not awaited.
            _ = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once Dispose closes the listener, GetContextAsync throws and the catch ends the
                // loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // The lock is needed because the loop runs on another thread while the test reads
                // Requests.
                lock (Requests) Requests.Add($"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath} {body}");
                string json = ctx.Request.Url.AbsolutePath.EndsWith("/auth/login")
                    ? """{"access_token":"a1","refresh_token":"r1","token_type":"Bearer","expires_in":900,"user":{"id":"u1","email":"player@example.com","role":"user","status":"active"}}"""
                    : """{"success":false,"error":{"code":"NOT_FOUND","message":"no route"}}""";
                // The status follows the chosen body: 200 for the token JSON, 404 for the error.
                ctx.Response.StatusCode = json.StartsWith("{\"access") ? 200 : 404;
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    [AvaloniaFact]
    public async Task Login_refuses_an_empty_email_then_signs_in_through_the_api()
    {
        using var server = new AuthServer();
        var tokens = new InMemoryTokenStore();
        var host = new MacAppHost(Directory.CreateTempSubdirectory("tgt-login-").FullName,
            new ApiOptions { BaseUrl = server.BaseUrl }, tokens, null);
        var login = new LoginWindow(host);
        // The window is shown before any click. The task completes when the window closes, with
        // the sign-in outcome.
        Task<bool> closed = login.ShowStandaloneAsync();
        var submit = login.FindControl<Button>("SubmitButton")!;
        login.FindControl<TextBox>("PasswordBox")!.Text = "secret";

        // The click is raised straight on the button. The email is still empty, so the window
        // shows the Thai prompt and sends nothing.
        submit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("กรุณากรอกอีเมล", login.FindControl<TextBlock>("StatusText")!.Text);
        Assert.Empty(server.Requests);

        login.FindControl<TextBox>("EmailBox")!.Text = "player@example.com";
        submit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The 10 s delay bounds the wait, so a stuck sign-in fails the test instead of hanging it.
        Assert.Same(closed, await Task.WhenAny(closed, Task.Delay(10_000)));

        Assert.True(await closed);
        Assert.True(host.Session.IsAuthenticated);
        Assert.Equal("player@example.com", host.Session.CurrentUser?.Email);
        // The refresh token r1 from the server reply ends up in the token store passed to the
        // host.
        Assert.Equal("r1", await tokens.GetRefreshTokenAsync());
        // Exactly one request, because the first click sent none.
        var request = Assert.Single(server.Requests);
        Assert.StartsWith("POST /api/v1/auth/login", request);
        Assert.Contains("player@example.com", request);
    }
}
