using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac;

// The game-file-patch pill above the mode card: the job a patch flow runs or tracks, its progress,
// and a click through to the game window.
public sealed partial class MainWindow : Window, IShell, IShellNotifier
{
    private void WatchGamePatchFlows()
    {
        MacIntegrations.MzFlow(_host).StatusChanged += OnGamePatchStatus;
        MacIntegrations.AsarFlow(_host).StatusChanged += OnGamePatchStatus;
    }

    private void UnwatchGamePatchFlows()
    {
        MacIntegrations.MzFlow(_host).StatusChanged -= OnGamePatchStatus;
        MacIntegrations.AsarFlow(_host).StatusChanged -= OnGamePatchStatus;
    }

    private void OnGamePatchStatus(PatchFlowStatus status) => Dispatcher.UIThread.Post(RefreshGamePatchProgressPill);

    /// <summary>Shows the first flow with a job under way: running with a job id (not the quote
    /// step, not a final status), or a job the tracker follows. Hidden otherwise.</summary>
    internal void RefreshGamePatchProgressPill()
    {
        var mz = MacIntegrations.MzFlow(_host);
        var asar = MacIntegrations.AsarFlow(_host);
        var status = new[] { (mz.ActiveJobId, (PatchFlowStatus?)mz.LastStatus), (asar.ActiveJobId, asar.LastStatus) }
            .Where(f => f.ActiveJobId != null && f.Item2 is { } s && (s.IsBusy || s.FromTracker))
            .Select(f => f.Item2)
            .FirstOrDefault();
        GamePatchProgressPill.IsVisible = status != null;
        if (status == null) return;
        GamePatchProgressPillLine1.Text = status.PillLine1 ?? "แปลไฟล์เกม";
        GamePatchProgressPillLine2.Text = PillLine2(status);
        ToolTip.SetTip(GamePatchProgressPill, status.Body);
    }

    /// <summary>The pill's second line: a tracked job's own line (headed when its heading is not
    /// the default one); a local run's percent, or "starting" before any progress.</summary>
    internal static string PillLine2(PatchFlowStatus status)
    {
        if (status.FromTracker)
            return status.PillLine2 ?? status.Body;
        return status.Progress is > 0 ? $"{status.Progress.Value * 100:0}%" : "กำลังเริ่มแปล...";
    }

    private async void GamePatchProgressPill_Click(object? sender, RoutedEventArgs e) =>
        await RunCommandAsync("integrations.game-modes");
}
