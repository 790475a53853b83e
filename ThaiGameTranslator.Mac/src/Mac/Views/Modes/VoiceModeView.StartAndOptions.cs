/*
 * Part of the voice mode view: it builds the item layout for the interpreter language list, loads
 * interpreter language options on demand, starts a voice session for the current mode, and handles
 * the debug capture and meeting history buttons. StartAsync maps the mode tag to a session kind.
 * For the live interpreter it awaits the language load, then adds the target language, display
 * name and voice gender to the request it passes to the session. The language load caches its
 * result through _liLoaded, replaces any earlier cancellation source, and reports progress or
 * failure through _liHint. ViewStarting and _cancelViewStart are shared state covering the window
 * while a start is still pending.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using ThaiGameTranslator.Api;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VoiceModeView : UserControl, IModeView, IDisposable
{
    /// <summary>Item layout for the live-interpreter language list: flag, display name and code.</summary>
    private static readonly IDataTemplate LiveInterpreterLanguageItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildLiveInterpreterLanguageItem());

    private static void InitializeComponent(VoiceModeView view) => AvaloniaXamlLoader.Load(view);

    /// <summary>
    /// Builds a fresh row for each item. It binds by name to FlagEmoji, DisplayName and Code, so
    /// any item object with those properties fills it. The template ignores both of its arguments.
    /// </summary>
    private static Control BuildLiveInterpreterLanguageItem()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 3, 0, 3),
        };

        var flag = new TextBlock
        {
            FontSize = 18,
            Width = 28,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 8, 0),
        };
        flag.Bind(TextBlock.TextProperty, new Binding("FlagEmoji"));
        row.Children.Add(flag);

        var names = new StackPanel();

        var displayName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
        };
        displayName.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        names.Children.Add(displayName);

        var code = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF94A3B8),
            FontSize = 12,
        };
        code.Bind(TextBlock.TextProperty, new Binding("Code"));
        names.Children.Add(code);

        row.Children.Add(names);
        return row;
    }

    private async void OnDebugCaptureClick(object? sender, RoutedEventArgs e)
    {
        // The button stays disabled while the command runs, so repeated clicks cannot start more
        // captures; the finally block re-enables it however the command ends.
        DebugCaptureButton.IsEnabled = false;
        try
        {
            _ctx.Host.Logger.Info($"[mac-voice] Debug Capture ({_modeTag}) → capture.debug-capture");
            if (!await _ctx.Shell.RunCommandAsync("capture.debug-capture"))
            {
                _ctx.Shell.SetStatus("Debug Capture ไม่สำเร็จ — ดูรายละเอียดในแท็บข้อผิดพลาด");
            }
        }
        finally
        {
            DebugCaptureButton.IsEnabled = true;
        }
    }

    private async Task EnsureLiveInterpreterOptionsLoadedAsync()
    {
        // Once loaded, later calls return at once, so the list is not fetched again while
        // _liLoaded stays true.
        if (_liLoaded)
        {
            return;
        }

        // Without a signed-in session only the hint changes; _liLoaded stays false, so a call
        // after sign-in tries again.
        if (!_ctx.Host.Session.IsAuthenticated)
        {
            _liHint = "เข้าสู่ระบบเพื่อโหลดรายการภาษาที่ระบบรองรับ";
            return;
        }

        try
        {
            // Cancels and disposes the previous load's source before replacing it; any exception
            // from these calls is ignored so the new load can proceed.
            _liLoadCts?.Cancel();
            _liLoadCts?.Dispose();
        }
        catch
        {
        }

        // The new source cancels itself after 10 seconds, which bounds the wait for the options
        // request.
        _liLoadCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var token = _liLoadCts.Token;

        try
        {
            _liHint = "กำลังโหลดรายการภาษา...";
            var options = await _ctx.Host.ApiClient.GetSonioxOptionsAsync(token);
            // Rebuilds the full list from each returned language's code, name and Thai name, then
            // clears the filter so every language is shown.
            _liAll = LiveInterpreterLanguage.FromDtos(options.Languages.Select(l => (l.Code, l.Name, l.ThaiName)));
            FilterLiveInterpreterLanguages(string.Empty);
            // Selection falls back in order: the saved target from settings, then "en", then the
            // first loaded language. For example, if the saved code is missing and "en" is absent
            // too, nothing is selected, so _liAll[0] is chosen.
            if (!SelectLiveInterpreterLanguage(_ctx.Host.Settings.RealtimeSpeech.LiveInterpreterTargetLanguage))
            {
                SelectLiveInterpreterLanguage("en");
            }

            if (LiveInterpreterLanguageListBox.SelectedItem is null && _liAll.Count > 0)
            {
                SelectLiveInterpreterLanguage(_liAll[0].Code);
            }

            // Set only after a successful fetch and selection, so a failed or cancelled load
            // leaves it false and the next call retries.
            _liLoaded = true;
            _ctx.Host.Logger.Info($"[mac-voice] [live-interpreter] languages loaded count={_liAll.Count}");
            // While the session locks the target options, the lock UI owns the display; otherwise
            // the hint names the selected language.
            if (IsLiveInterpreterTargetOptionsLocked())
            {
                ApplyLiveInterpreterSessionLockUi();
            }
            else
            {
                _liHint = "พร้อมแปลล่ามสดเป็น " + SelectedLiveInterpreterLanguageDisplay();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A cancellation whose token was requested (the timeout or a replacing load) is
            // dropped without touching the hint; any other error is logged and sets a retry hint.
            _ctx.Host.Logger.Info("[mac-voice] Live interpreter language load failed: " + ex.Message);
            _liHint = "โหลดรายการภาษาไม่สำเร็จ กรุณาลองเปิดโหมดนี้ใหม่อีกครั้ง";
        }
    }

    private async void OnMeetingOpenFolderClick(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks whose sender's DataContext is not a history row with a folder path.
        if ((sender as Control)?.DataContext is not MeetingHistoryRow row || string.IsNullOrEmpty(row.Folder))
        {
            return;
        }

        try
        {
            // Creates the folder before opening it; a creation error is ignored and the open is
            // still attempted.
            Directory.CreateDirectory(row.Folder);
        }
        catch
        {
        }

        await MacFolderOpener.OpenAsync(row.Folder, _ctx.Host.Logger.Info);
    }

    private async Task OpenMeetingArtifactAsync(object? sender, string kind)
    {
        if ((sender as Control)?.DataContext is not MeetingHistoryRow row || string.IsNullOrEmpty(row.Id))
        {
            return;
        }

        try
        {
            var downloaded = false;
            // The progress callback marks that a download happened and posts a status update
            // through the UI dispatcher.
            var path = await MeetingHistoryStore.DownloadArtifactAsync(
                _ctx.Host.ApiClient,
                row,
                kind,
                _ =>
                {
                    downloaded = true;
                    Dispatcher.UIThread.Post(() => _ctx.Shell.SetStatus("กำลังดาวน์โหลดไฟล์การประชุม..."));
                },
                CancellationToken.None);

            // The success status appears only if the callback ran; otherwise the path is opened
            // with no status change.
            if (downloaded)
            {
                _ctx.Shell.SetStatus("ดาวน์โหลดสำเร็จ");
            }

            // The line carries the row id and local path, so it passes through MacLogPrivacy.Scrub
            // before being logged.
            _ctx.Host.Logger.Info(MacLogPrivacy.Scrub($"[mac-voice] [meeting] open artifact ({kind}) id={row.Id} path={path}"));
            // A path that does not exist is logged but not opened.
            if (File.Exists(path))
            {
                await MacFolderOpener.OpenAsync(path, _ctx.Host.Logger.Info);
            }
        }
        catch (Exception ex)
        {
            _ctx.Host.Logger.Info($"[mac-voice] [meeting] download artifact ({kind}) failed: {ex.Message}");
            _ctx.Shell.SetStatus("ดาวน์โหลดไม่สำเร็จ: " + ex.Message);
        }
    }

    private async Task StartAsync()
    {
        // A running session makes Start a no-op.
        if (_voiceState.IsRunning)
        {
            return;
        }

        // While a capture run is active, the start is refused, counted in StartRefusals, and
        // reported with CaptureRunningRefusal.
        if (CaptureRunActive())
        {
            _ctx.Host.Logger.Info("[mac-voice] start refused: the capture run is going (Windows: one Start for both flows)");
            StartRefusals++;
            _ctx.Shell.SetStatus(CaptureRunningRefusal);
            return;
        }

        // Any tag other than the two named ones gives an Audio session.
        var kind = _modeTag switch
        {
            "MeetingRecord" => VoiceSessionKind.MeetingRecord,
            "LiveInterpreter" => VoiceSessionKind.LiveInterpreter,
            _ => VoiceSessionKind.Audio,
        };

        // The buttons are set before any await so Stop is usable during startup. Clearing
        // _cancelViewStart keeps an earlier cancel from ending this start. ViewStarting marks the
        // pending start and is cleared in finally.
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        _cancelViewStart = false;
        _voiceState.ViewStarting = true;
        try
        {
            try
            {
                var request = new VoiceSessionRequest
                {
                    Kind = kind,
                    TitleHint = CurrentTitleHint(),
                };

                if (kind == VoiceSessionKind.LiveInterpreter)
                {
                    await EnsureLiveInterpreterOptionsLoadedAsync();
                    // Checked after the await because the flag can be set while languages load; if
                    // it is set, the view reports not running and no request is sent.
                    if (_cancelViewStart)
                    {
                        _ctx.Host.Logger.Info("[mac-voice] start cancelled by หยุด while the interpreter languages were loading");
                        OnRunningChanged(false);
                        return;
                    }

                    // The with expression makes a copy of the request that carries the interpreter
                    // target read from the current list selection.
                    request = request with
                    {
                        TargetLanguage = SelectedLiveInterpreterLanguageCode(),
                        TargetLanguageDisplay = SelectedLiveInterpreterLanguageDisplay(),
                        VoiceGender = SelectedLiveInterpreterVoiceGender(),
                    };
                }

                // A false result resyncs the UI from the session's actual running state; a true
                // result leaves the UI unchanged here.
                if (!await _session.StartAsync(request))
                {
                    OnRunningChanged(_session.IsRunning);
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged, and its message is shown both in the status bar
                // and on the error panel.
                _ctx.Host.Logger.Info("[mac-voice] start failed: " + ex);
                _ctx.Shell.SetStatus("เริ่มแปลเสียงไม่สำเร็จ: " + ex.Message);
                _ctx.Shell.AppendPanel(ShellPanelTab.Error, "เริ่มแปลเสียงไม่สำเร็จ: " + ex.Message);
                OnRunningChanged(_session.IsRunning);
            }
        }
        finally
        {
            _voiceState.ViewStarting = false;
        }
    }
}
