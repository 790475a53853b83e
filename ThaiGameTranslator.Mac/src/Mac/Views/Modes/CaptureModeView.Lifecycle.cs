/*
 * Holds the capture mode's lifecycle and test helpers. It includes a test setter for advanced
 * settings and a one-time pack sync that reports progress to the shell status bar. It also
 * disposes the preview timer and run loop, deletes files best-effort, and refreshes buttons when
 * enabled state changes.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class CaptureModeView : UserControl, IModeView, IDisposable, IModeRunState
{
    private static readonly string[] OcrTargetLangs = ["th", "en", "ja", "zh", "ko"];
    private static readonly TranslationMode[] PickerModes =
    [
        TranslationMode.GeneralFree, TranslationMode.Smart, TranslationMode.CloudSmart
    ];

    /// <summary>Test hook — whether the capture run loop is active.</summary>
    internal bool CaptureRunActive => _run.IsRunning;

    internal void SetAdvancedFieldForTest(string field, string value)
    {
        // Unknown field names are silently ignored.
        switch (field)
        {
            case "ocrScale":
                OcrScaleCombo.SelectedItem = value;
                break;
            case "quality":
                // First throws if no item's Tag matches the value.
                TranslationQualityCombo.SelectedItem = TranslationQualityCombo.Items
                    .OfType<ComboBoxItem>().First(i => (string?)i.Tag == value);
                break;
            case "polish":
                PostProcessModeCombo.SelectedItem = PostProcessModeCombo.Items
                    .OfType<ComboBoxItem>().First(i => (string?)i.Tag == value);
                break;
            case "ignoreToolbar":
                // Only the exact lowercase "true" checks the box; any other value unchecks it.
                OcrIgnoreBrowserCheckBox.IsChecked = value == "true";
                break;
        }
    }

    private void MaybeStartPackSync()
    {
        // Once a sync has run this is a no-op. Unauthenticated calls return without marking
        // anything, so a later call can still start it.
        if (_packs.HasRun) return;
        if (!_ctx.Host.Session.IsAuthenticated) return;
        // The sync is fire-and-forget. Each message is posted to the UI thread before it touches
        // the shell.
        _ = _packs.RunOnceAsync(msg => Dispatcher.UIThread.Post(() =>
        {
            // Sync text is shown only while idle and active, so it never replaces run status or
            // another mode's status.
            if (!_run.IsRunning && _ctx.Shell.ActiveModeTag == ModeTag)
                _ctx.Shell.SetStatus(msg);
        }));
    }

    // Stops the preview timer + run loop.
    public void Dispose()
    {
        if (_ctx is null) return; // ctor hasn't finished, skip cleanup
        // Separate try blocks let the run loop be disposed even if stopping the preview throws.
        try { _previewTimer.Stop(); _previewCts?.Cancel(); } catch { }
        try { _run.Dispose(); } catch { }
    }

    private static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { File.Delete(path); } catch { }
    }

    internal static bool ShellGatesStopProbe => true;

    /// <summary>
    /// The tag argument is ignored.
    /// </summary>
    public bool IsRunning(string modeTag) => CaptureRunActive;

    private void OnControlPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Avalonia.Input.InputElement.IsEnabledProperty)
        {
            UpdateButtons();
        }
    }
}
