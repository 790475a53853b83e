/*
 * Runs App.RunStartupAsync in a headless session, with a splash window as main and a proxy desktop
 * lifetime. The API is a loopback listener answering a few routes, or a port with nothing on it.
 * Each test drives the windows the start opens through a callback, such as the login form or the
 * connection-failure dialog. It then waits for the start to finish and checks the window left as
 * main, whether a shutdown was asked for, the account state, and the recorded API calls in order.
 * The three cases are sign-in at start, cancelled login, and a saved session with the API down
 * that is opened offline.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Mac;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Tests.MacServices;

namespace ThaiGameTranslator.Tests.Start;

/// <summary>The program's start as App runs it after the splash opens; the cloud API is a loopback listener
/// (or a closed port) and the windows are driven as a user would.</summary>
[Collection(MacDataFolders.Name)]
public class StartupTests
{
    /// <summary>Answers the start's routes; any other route is a 404 error answer. Records "METHOD path".</summary>
    private sealed class Api : IDisposable
    {
        /// <summary>
        /// Keys are "METHOD path", matched against AbsolutePath, so a query string is ignored; e.g.
        /// a GET to /version/check?platform=mac matches "GET /version/check". The licence answer is
        /// inactive and the balance is 7, which the sign-in test asserts as a free plan with 7
        /// credits.
        /// </summary>
        private static readonly Dictionary<string, string> Answers = new()
        {
            ["GET /version/check"] = """{"ok":true,"platform":"mac","channel":"stable","currentVersion":"1.0.0","latestVersion":"1.0.0","status":"latest","updateAvailable":false,"forceUpdate":false,"canContinue":true}""",
            ["POST /auth/login"] = """{"access_token":"a1","refresh_token":"r1","token_type":"Bearer","expires_in":900,"user":{"id":"u1","email":"demo@example.com","role":"user","status":"active"}}""",
            ["GET /license/status"] = """{"active":false,"license":null,"devices":null,"evaluated_at":"2026-01-01T00:00:00Z"}""",
            ["GET /credits/balance"] = """{"balance":7}""",
        };

        private readonly HttpListener _listener = new();
        public List<string> Seen { get; } = [];
        public string BaseUrl { get; }

        /// <param name="up">False leaves the port closed: the API is down.</param>
        public Api(bool up)
        {
            // The port is found as in the other listener tests. When up is false nothing binds it,
            // so every call is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            if (!up) return;
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    string key = $"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath}";
                    lock (Seen) Seen.Add(key);
                    bool known = Answers.TryGetValue(key, out var json);
                    // Any route not in Answers gets a 404 with an error body, but it is still
                    // recorded in Seen.
                    ctx.Response.StatusCode = known ? 200 : 404;
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                        json ?? """{"success":false,"error":{"code":"NOT_FOUND","message":"no route"}}"""));
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// The listener is only closed when it was started; with up false it never was.
        /// </summary>
        public void Dispose() { if (_listener.IsListening) _listener.Close(); }
    }

    /// <summary>The desktop lifetime the start is handed. Avalonia's own stops the dispatcher when it shuts down,
    /// which would end the headless session, so this one (its interface is not for user code) records the exit code.</summary>
    public class Desktop : DispatchProxy
    {
        public Window? MainWindow { get; private set; }
        public int? ExitCode { get; private set; }
        public IClassicDesktopStyleApplicationLifetime Lifetime => (IClassicDesktopStyleApplicationLifetime)(object)this;

        /// <summary>
        /// DispatchProxy.Create returns an object that implements the lifetime interface and sends
        /// every call to Invoke. The cast through object reaches the Desktop fields behind it.
        /// </summary>
        public static Desktop Create() => (Desktop)(object)Create<IClassicDesktopStyleApplicationLifetime, Desktop>();

        /// <summary>
        /// Calls are routed by method name. Property accessors arrive as get_/set_ methods.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case "get_MainWindow": return MainWindow;
                case "set_MainWindow": MainWindow = (Window?)args![0]; return null;
                // ??= keeps the first exit code asked for. TryShutdown gets true so the caller
                // sees the shutdown as accepted.
                case "Shutdown" or "TryShutdown": ExitCode ??= (int)args![0]!; return method.ReturnType == typeof(bool) ? true : null;
                // Other members do nothing. A value-type return gets its default, e.g. false or 0,
                // and void or reference returns get null.
                default: return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }
    }

    /// <summary>Runs the start with a splash on screen, as App does once the splash opens; <paramref name="drive"/>
    /// acts on the windows meanwhile. Hands the host, whether the app shut down, and the window left as main.</summary>
    private static Task<(MacAppHost Host, bool Exited, Window? Main)> StartAsync(Api api, bool savedSession,
        Func<Desktop, Task> drive) => MacDataFolders.InTempAsync(async config =>
    {
        var tokens = new MacKeychainTokenStore();
        // A saved session is modelled by tokens stored before the host is built.
        if (savedSession) await tokens.SetTokensAsync("a0", "r0");
        var host = new MacAppHost(Path.Combine(config, "CyvoVik"), new ApiOptions { BaseUrl = api.BaseUrl }, tokens, null);
        var desktop = Desktop.Create();
        var splash = new MacPreloadWindow();
        // The splash is the main window when the start begins, as App sets it up.
        desktop.Lifetime.MainWindow = splash;
        splash.Show();
        // The start runs unawaited, so drive can answer the windows it opens meanwhile.
        Task run = Mac.App.RunStartupAsync(host, desktop.Lifetime, splash);
        await drive(desktop);
        // If the start has not finished within 30 seconds, WhenAny returns the delay and
        // Assert.Same fails.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(30_000)));
        Window? main = desktop.MainWindow;
        bool exited = desktop.ExitCode is not null;
        main?.Close();
        return (host, exited, main);
    });

    /// <summary>Waits for <paramref name="find"/> to hand a shown window.</summary>
    private static async Task<Window> WindowAsync(Func<Window?> find)
    {
        // The loop polls every 50 ms for up to 20 seconds, and only a visible window counts.
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; await Task.Delay(50))
            if (find() is { IsVisible: true } window) return window;
        throw new TimeoutException("the window did not open");
    }

    /// <summary>
    /// First throws if no button matches; the click is raised directly on the button.
    /// </summary>
    private static void Click(Window window, Func<Button, bool> which) =>
        window.GetLogicalDescendants().OfType<Button>().First(which).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Sign_in_at_start_runs_the_licence_gate_as_free_loads_credits_and_opens_the_main_window()
    {
        using var api = new Api(up: true);
        var (host, exited, main) = await StartAsync(api, savedSession: false, async desktop =>
        {
            // The login form is expected to become the lifetime's main window.
            var login = (LoginWindow)await WindowAsync(() => desktop.MainWindow as LoginWindow);
            login.FindControl<TextBox>("EmailBox")!.Text = "demo@example.com";
            login.FindControl<TextBox>("PasswordBox")!.Text = "secret";
            Click(login, b => b.Name == "SubmitButton");
        });

        Assert.False(exited);
        var window = Assert.IsType<MainWindow>(main);
        Assert.Equal(7, window.FindControl<ListBox>("ModeList")!.ItemCount);
        var account = MacAccountService.For(host);
        Assert.False(account.StartedOffline);
        Assert.False(account.Plan.IsPaid);
        Assert.Equal(7, account.Credits.CurrentBalance);
        // The version check must come first, then the login; the licence call only has to appear
        // somewhere after.
        Assert.Equal(["GET /version/check", "POST /auth/login"], api.Seen.Take(2));
        Assert.Contains("GET /license/status", api.Seen);
    }

    [AvaloniaFact]
    public async Task Login_cancelled_at_start_exits_without_the_licence_gate()
    {
        using var api = new Api(up: true);
        var (_, exited, main) = await StartAsync(api, savedSession: false, async desktop =>
            Click(await WindowAsync(() => desktop.MainWindow as LoginWindow), b => b.Name == "CancelButton"));

        Assert.True(exited);
        Assert.IsNotType<MainWindow>(main);
        // Cancelling leaves only the version check, so the licence, credit and login routes are
        // never called.
        Assert.Equal(["GET /version/check"], api.Seen);
    }

    [AvaloniaFact]
    public async Task Saved_session_with_the_api_down_offers_retry_offline_exit_and_offline_opens_the_main_window()
    {
        using var api = new Api(up: false);
        string[]? offered = null;
        var (host, exited, main) = await StartAsync(api, savedSession: true, async desktop =>
        {
            // The dialog is found by title among the windows owned by whatever is main at the
            // time.
            var dialog = await WindowAsync(() => desktop.MainWindow?.OwnedWindows.FirstOrDefault(w => w.Title == "เชื่อมต่อเซิร์ฟเวอร์ไม่ได้"));
            offered = dialog.GetLogicalDescendants().OfType<Button>().Select(b => (string)b.Content!).ToArray();
            Click(dialog, b => (string?)b.Content == "เปิดแอปก่อน (ออฟไลน์)");
        });

        // The buttons are compared in their logical-tree order.
        Assert.Equal(["ปิดแอป", "เปิดแอปก่อน (ออฟไลน์)", "ลองอีกครั้ง"], offered);
        Assert.False(exited);
        Assert.IsType<MainWindow>(main);
        Assert.True(MacAccountService.For(host).StartedOffline);
        // The offline start leaves the session unauthenticated even though tokens were saved.
        Assert.False(host.Session.IsAuthenticated);
    }
}
