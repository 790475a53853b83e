using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services.Integrations;

namespace ThaiGameTranslator.Mac.Views.Integrations;

/// <summary>
/// Shown when a Browser window is selected and no extension is connected. Offers the
/// setup steps, then waits up to 60s with a timer for the extension to connect.
/// </summary>
public sealed partial class BrowserExtensionPromptWindow : Window
{
    /// <summary>
    /// Result defaults to UseOcr, so closing the window by its title bar without pressing any
    /// button reports UseOcr, not Cancel.
    /// </summary>
    public enum Outcome { Connect, UseOcr, DontAsk, Cancel }
    public Outcome Result { get; private set; } = Outcome.UseOcr;

    private readonly MacBrowserBridgeService? _bridge;
    private readonly string? _bundleId;
    private readonly Action<string>? _log;
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(60);
    private DispatcherTimer? _timer;
    private DateTime _waitStartedUtc;
    private bool _askingAfterTimeout;

    /// <summary>Parameterless constructor for the XAML loader.</summary>
    public BrowserExtensionPromptWindow() => InitializeComponent();

    public BrowserExtensionPromptWindow(
        MacBrowserBridgeService bridge,
        string? bundleId,
        string? browserName,
        Action<string>? log)
    {
        _bridge = bridge;
        _bundleId = bundleId;
        _log = log;
        InitializeComponent();

        BrowserNameText.Text = string.IsNullOrWhiteSpace(browserName) ? "-" : browserName;
        // The URL and token stay blank while the bridge server is not running.
        BridgeUrlBox.Text = bridge.Server.IsRunning ? bridge.Server.BridgeUrl : string.Empty;
        SessionTokenBox.Text = bridge.Server.IsRunning ? bridge.Server.SessionToken : string.Empty;
        OpenExtensionsPageButton.IsEnabled = MacBrowserApps.IsSupportedBundleId(bundleId) || bundleId == null;

        var extensionFolder = ExtensionFolder();
        OpenExtensionFolderButton.IsEnabled = extensionFolder != null;
        ToolTip.SetTip(OpenExtensionFolderButton,
            extensionFolder ?? "แอปรุ่นติดตั้งไม่มีโฟลเดอร์ Extension — ติดตั้งจาก Chrome Web Store");

        // Stops the timer on any close, including the title bar, so no tick touches a closed
        // window.
        Closed += (_, _) => StopTimer();
    }

    /// <summary>
    /// The extensions management page for the browser with the given bundle id; the
    /// "Developer mode" toggle and "Load unpacked" button live on that page.
    /// </summary>
    public static string ExtensionsPageUrl(string? bundleId)
        => (bundleId ?? string.Empty).StartsWith("com.brave.Browser", StringComparison.OrdinalIgnoreCase)
            ? "brave://extensions"
            : (bundleId ?? string.Empty).StartsWith("com.microsoft.edgemac", StringComparison.OrdinalIgnoreCase)
                ? "edge://extensions"
                : "chrome://extensions";

    /// <summary>Absolute path to the source-tree extension folder, or null when the
    /// app was installed from a build that does not ship it.</summary>
    public static string? ExtensionFolder()
    {
        // In a dev tree the extension source folder lives at the repo root; an
        // installed .app does not ship sources. Walk up from the bundle so both work.
        var dir = AppContext.BaseDirectory;
        // Walks at most 10 parents; TrimEnd('/') makes GetDirectoryName step to the real parent
        // when the path ends in a slash, and the loop ends once it returns null at the root.
        for (var i = 0; i < 10 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir.TrimEnd('/')))
        {
            // "browser-extension" is tried before "tools/browser-bridge" in each directory, and
            // the nearest directory wins.
            foreach (var candidate in new[] { "browser-extension", Path.Combine("tools", "browser-bridge") })
            {
                var path = Path.Combine(dir!, candidate);
                if (File.Exists(Path.Combine(path, "manifest.json")))
                    return path;
            }
        }
        return null;
    }

    private async void CopyToken_Click(object? sender, RoutedEventArgs e)
    {
        if (Clipboard is { } clipboard)
            await clipboard.SetTextAsync(SessionTokenBox.Text ?? string.Empty);
        _log?.Invoke("[mac-bridge] BrowserExtensionPrompt: token copied");
    }

    private async void OpenExtensionsPage_Click(object? sender, RoutedEventArgs e)
    {
        await OpenExtensionsPageAsync();
    }

    /// <summary>
    /// Open the extensions page in the browser and also put its URL on the clipboard,
    /// so at worst the user pastes it.
    /// </summary>
    private async System.Threading.Tasks.Task OpenExtensionsPageAsync()
    {
        var url = ExtensionsPageUrl(_bundleId);
        var opened = MacBrowserApps.OpenUrl(url, _bundleId);

        // The URL goes on the clipboard even when OpenUrl succeeded, because browsers may refuse
        // to open internal pages from outside.
        if (Clipboard is { } clipboard)
            await clipboard.SetTextAsync(url);

        WaitStatusText.Text = $"คัดลอก {url} แล้ว — วางในแถบที่อยู่ของเบราว์เซอร์ แล้วเปิด Developer mode ▸ Load unpacked";

        _log?.Invoke($"[mac-bridge] BrowserExtensionSetup: open url={url} browser={_bundleId ?? "(default)"} opened={opened}");
    }

    private void OpenExtensionFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folder = ExtensionFolder();
        if (folder != null)
        {
            MacBrowserApps.RevealInFinder(folder);
            _log?.Invoke($"[mac-bridge] BrowserExtensionSetup: open extensionFolder={folder}");
        }
    }

    private async void Connect_Click(object? sender, RoutedEventArgs e)
    {
        // Open the page and reveal the folder, then wait for the extension — the user
        // needs both anyway. Awaited so the page is requested before the countdown starts.
        await OpenExtensionsPageAsync();

        var folder = ExtensionFolder();
        if (folder != null)
            MacBrowserApps.RevealInFinder(folder);

        EnterWaitState();
    }

    private void EnterWaitState()
    {
        HelperButtonsPanel.IsVisible = false;
        DecisionButtonsPanel.IsVisible = false;
        WaitPanel.IsVisible = true;
        WaitElapsedText.Text = "0 / 60 วินาที";

        _log?.Invoke($"[mac-bridge] BrowserBridge: waitingForExtension timeout={(int)WaitTimeout.TotalMilliseconds}ms");
        // Start time is taken after the extensions page and folder were opened, so their delay
        // does not count against the 60s.
        _waitStartedUtc = DateTime.UtcNow;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // Runs one tick at once so an already connected extension closes the dialog without
        // waiting the first 500 ms.
        Tick();
    }

    private void Tick()
    {
        // Connection is checked before the timeout, so an extension that connects on the same tick
        // the 60s run out still yields Connect.
        if (_bridge?.IsConnected == true)
        {
            StopTimer();
            _log?.Invoke("[mac-bridge] BrowserBridge: extensionConnected=True (prompt)");
            Finish(Outcome.Connect);
            return;
        }

        var elapsed = DateTime.UtcNow - _waitStartedUtc;
        // After the timeout the decision row comes back with only Use OCR left; Don't ask and
        // Connect are hidden, and Cancel stays in the wait panel, so the choice is OCR or Cancel.
        if (elapsed >= WaitTimeout)
        {
            StopTimer();
            _log?.Invoke("[mac-bridge] BrowserBridge: extensionConnectTimeout");
            // Lets Cancel log whether it came from the timeout question or from cancelling while
            // still waiting.
            _askingAfterTimeout = true;
            WaitStatusText.Text = "ยังเชื่อมต่อไม่ได้ ต้องการใช้ OCR ต่อไหม?";
            WaitElapsedText.Text = "Extension ไม่ได้เชื่อมต่อ";
            DecisionButtonsPanel.IsVisible = true;
            DontAskButton.IsVisible = false;
            ConnectButton.IsVisible = false;
            return;
        }

        // Whole seconds only, so at 500 ms ticks each value shows about twice; the "60" matches
        // WaitTimeout and must change with it.
        WaitElapsedText.Text = $"{(int)elapsed.TotalSeconds} / 60 วินาที";
    }

    private void UseOcr_Click(object? sender, RoutedEventArgs e) => Finish(Outcome.UseOcr);
    private void DontAsk_Click(object? sender, RoutedEventArgs e) => Finish(Outcome.DontAsk);

    private void CancelWait_Click(object? sender, RoutedEventArgs e)
    {
        StopTimer();
        _log?.Invoke(_askingAfterTimeout
            ? "[mac-bridge] BrowserExtensionPrompt: timeout → user chose Cancel"
            : "[mac-bridge] BrowserExtensionPrompt: wait cancelled by user");
        Finish(Outcome.Cancel);
    }

    private void Finish(Outcome outcome)
    {
        Result = outcome;
        // Finish stops the timer itself, so callers that already stopped it just repeat a harmless
        // no-op.
        StopTimer();
        Close(outcome);
    }

    private void StopTimer()
    {
        _timer?.Stop();
        _timer = null;
    }
}
