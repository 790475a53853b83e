using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Download;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac;

// The strips above the mode card: the update/download strip with its download panel, and the
// open-file tabs.
public sealed partial class MainWindow : Window, IShell, IShellNotifier
{
    private readonly List<(string Path, Func<Task> Activate)> _fileTabs = new();
    private string? _activeFileTab;

    /// <summary>Follows the app's download manager: its progress drives the strip and the panel,
    /// and a verified download offers the install. Only the first call subscribes.</summary>
    internal void AttachDownloads()
    {
        if (_downloads != null || _released) return;
        _downloads = MacDownloadManager.For(_host);
        _downloads.Changed += OnDownloadsChanged;
        _downloads.ReadyToInstall += OnDownloadReady;
        OnDownloadsChanged();
    }

    private void DetachDownloads()
    {
        if (_downloads == null) return;
        _downloads.Changed -= OnDownloadsChanged;
        _downloads.ReadyToInstall -= OnDownloadReady;
    }

    private void OnDownloadsChanged()
    {
        RefreshUpdateStrip();
        if (ShellDownloadPanel.IsVisible) RenderDownloadPanel();
    }

    private void OnUpdateNoticeChanged() => Dispatcher.UIThread.Post(RefreshUpdateStrip);

    /// <summary>A running download shows its progress; otherwise a staged update shows "ready";
    /// with neither the strip and the download panel hide.</summary>
    private void RefreshUpdateStrip()
    {
        var task = _downloads?.Active;
        var ready = ShellUpdateNotice.Ready;
        ShellUpdateStrip.IsVisible = task != null || ready != null;
        if (task == null) ShellDownloadPanel.IsVisible = false;
        ShellUpdateStripText.Text = task?.StripText ?? ready?.StripText ?? string.Empty;
        ShellUpdateStripBar.Value = task?.Percent ?? 100;
        ShellUpdateStripBar.IsVisible = task != null;
    }

    private void ShellUpdateStrip_Click(object? sender, RoutedEventArgs e) => UpdateStripClicked();

    /// <summary>The strip while downloading opens or closes the download panel; once an update
    /// is staged it offers the install.</summary>
    internal void UpdateStripClicked()
    {
        if (_downloads?.Active != null)
        {
            ShellDownloadPanel.IsVisible = !ShellDownloadPanel.IsVisible;
            if (ShellDownloadPanel.IsVisible) RenderDownloadPanel();
            return;
        }
        if (ShellUpdateNotice.Ready != null) _ = OfferUpdateInstallAsync();
    }

    /// <summary>✕ cancels a running download (its partial file goes with it) or forgets the staged update.</summary>
    private void ShellUpdateStripClose_Click(object? sender, RoutedEventArgs e)
    {
        if (_downloads?.Active is { } task) _downloads.Cancel(task);
        else ShellUpdateNotice.Clear();
        RefreshUpdateStrip();
    }

    /// <summary>A verified download offers the install at once, or after the modal now open is answered.</summary>
    private void OnDownloadReady(MacDownloadTask task)
    {
        if (!HintModalHost.IsVisible)
        {
            _ = OfferUpdateInstallAsync();
            return;
        }
        _updatePromptDeferred = true;
        if (!_loggedUpdatePromptWait)
        {
            _loggedUpdatePromptWait = true;
            _host.Logger.Info($"[mac-shell] update {task.Version} ready — the install prompt waits for the open modal");
        }
    }

    private void ResumeDeferredUpdatePrompt()
    {
        if (!_updatePromptDeferred || HintModalHost.IsVisible) return;
        _updatePromptDeferred = false;
        _ = OfferUpdateInstallAsync();
    }

    // ----- open-file tabs -----

    /// <summary>Tab captions in order, the active one marked with "*" (test seam).</summary>
    internal IReadOnlyList<string> FileTabRows =>
        _fileTabs.Select(t => (t.Path == _activeFileTab ? "*" : string.Empty) + Path.GetFileName(t.Path)).ToList();

    public void OpenFileTab(string path, Func<Task> activate)
    {
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => OpenFileTab(path, activate)); return; }
        int index = _fileTabs.FindIndex(t => t.Path == path);
        if (index >= 0) _fileTabs[index] = (path, activate);
        else _fileTabs.Add((path, activate));
        _activeFileTab = path;
        RenderFileTabs();
    }

    public void CloseFileTab(string path)
    {
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => CloseFileTab(path)); return; }
        _fileTabs.RemoveAll(t => t.Path == path);
        if (_activeFileTab == path) _activeFileTab = _fileTabs.Count > 0 ? _fileTabs[^1].Path : null;
        RenderFileTabs();
    }

    /// <summary>What a tab click runs: the tab becomes active and its owner reopens the file; the
    /// tab already active does nothing.</summary>
    internal async Task ActivateFileTabAsync(string path)
    {
        if (path == _activeFileTab) return;
        int index = _fileTabs.FindIndex(t => t.Path == path);
        if (index < 0) return;
        _activeFileTab = path;
        RenderFileTabs();
        await _fileTabs[index].Activate();
    }

    /// <summary>The strip shows while a file is open; in the video editor, whose card already names
    /// its one clip, only from two files on.</summary>
    private void RenderFileTabs()
    {
        ShellTabStrip.Children.Clear();
        foreach (var (path, _) in _fileTabs)
        {
            var tab = new Button { Content = Path.GetFileName(path) };
            tab.Classes.Add("panelTab");
            tab.Classes.Set("on", path == _activeFileTab);
            ToolTip.SetTip(tab, path);
            tab.Click += async (_, _) =>
            {
                try { await ActivateFileTabAsync(path); }
                catch (Exception ex) { AppendPanel(ShellPanelTab.Error, "เปิดไฟล์ไม่สำเร็จ: " + ex.Message); }
            };
            var close = new Button { Content = "✕", Padding = new Avalonia.Thickness(6, 2) };
            close.Classes.Add("ghost");
            close.Click += (_, _) => CloseFileTab(path);
            ShellTabStrip.Children.Add(tab);
            ShellTabStrip.Children.Add(close);
        }
        ShellTabStrip.IsVisible = _fileTabs.Count > (_activeTag == VideoTag ? 1 : 0);
    }
}
