using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Services.Voice;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VoiceModeView : UserControl, IModeView, IDisposable
{
    private void OnLatestHistoryAvailable()
    {
        // Runs on the UI thread because the history list and credit badge are controls; the caller
        // may raise this from any thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // Refresh the meeting history first, then the credit badge so it
            // re-queries after the server has finished the meeting.
            RefreshMeetingHistoryAsync();
            try
            {
                // ConfigureAwait(true) keeps the log lines after the await on the UI thread; a
                // failed credit refresh is only logged and never reaches the caller.
                await _ctx.Shell.RefreshCreditsAsync().ConfigureAwait(true);
                _ctx.Host.Logger.Info("[mac-voice] [meeting] credit badge refreshed after the server finished the meeting");
            }
            catch (Exception rcEx)
            {
                _ctx.Host.Logger.Info("[mac-voice] [meeting] credit refresh failed: " + rcEx.Message);
            }
        });
    }

    /// <summary>
    /// Fetch one page of the server-saved meeting history. Returns null on any failure.
    /// </summary>
    private async Task<MeetingSessionListResponse?> FetchMeetingHistoryPageAsync(int page, int limit)
    {
        try
        {
            // Callers treat null as "no page" and must not expect an exception; every failure,
            // including cancellation, is caught here and logged.
            return await _ctx.Host.ApiClient.ListMeetingSessionsAsync(page, limit).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _ctx.Host.Logger.Info("[mac-voice] [meeting] history fetch failed: " + ex.Message);
            return null;
        }
    }
    // ── Live interpreter — filter + signal handlers ─────────────────────

    private void OnLiveInterpreterLanguageFilterChanged(object? sender, TextChangedEventArgs e)
    {
        // Skipped while _liFiltering is set, so text set during filtering does not start a second,
        // re-entrant filter pass.
        if (!_liFiltering)
        {
            FilterLiveInterpreterLanguages(LiveInterpreterLanguageFilterTextBox.Text);
        }
    }
    private void OnVoiceBillingTick(object? sender, EventArgs e)
    {
        var billing = _session.Billing;
        // Billing is null while no billed session exists; the tick then leaves the shown snapshot
        // unchanged.
        if (billing is not null)
        {
            ApplyVoiceBillingSnapshot(billing.Snapshot());
        }
    }

    private void OnMicrophoneControlChanged(object? sender, EventArgs e)
    {
        UpdateMicrophoneControlUi();
    }

    private void OnVoiceSignal(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            UpdateDebugCaptureVisibility();
            RunSpeechCacheSyncOnce();
            if (!_ctx.Host.Session.IsAuthenticated)
            {
                // Clearing _liLoaded after sign-out makes the next options load fetch again
                // instead of reusing data loaded for the previous account.
                _liLoaded = false;
            }
            // Only the mode currently shown is refreshed; the other mode's data loads when that
            // mode is selected.
            if (_modeTag == "MeetingRecord")
            {
                RefreshMeetingHistoryAsync();
            }
            if (_modeTag == "LiveInterpreter")
            {
                EnsureLiveInterpreterOptionsLoadedAsync();
            }
        });
    }

    private void OnVoiceStateChanged(Type type)
    {
        if (type == typeof(ILiveInterpreterBrowserLink))
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateLiveInterpreterSpokenAudioUi);
        }
        if (type == typeof(ICaptureTargetInfo))
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateVoiceSourceIndicator);
        }
    }

    /// <summary>
    /// Refresh the mic device list when the user opens its dropdown.
    /// </summary>
    private void OnMicrophoneDropDownOpened()
    {
        RefreshMicrophoneDeviceAsync();
    }

    /// <summary>
    /// Fires when the user clicks "เริ่ม" — hands off to <see cref="StartAsync"/>.
    /// </summary>
    private Task OnVoiceStartRequested()
    {
        return StartAsync();
    }

    /// <summary>Start/stop toggle — the single primary transport button.</summary>
    private Task OnVoiceTranslateToggleRequested()
    {
        // IsRunning decides the direction, so a second click while a session is running always
        // stops it.
        return _voiceState.IsRunning ? StopSessionAsync() : StartAsync();
    }

    /// <summary>Scan for orphan recordings and upload them.</summary>
    private Task<int> OnOrphanRecoverRequested()
    {
        // The null argument is passed through as given; the task yields the count reported by
        // RecoverOrphansAsync.
        return _session.Uploader.RecoverOrphansAsync(_session.MeetingAudioPath, null);
    }

    /// <summary>Focus/select the language filter.</summary>
    private void OnFocusLanguageFilterRequested()
    {
        LiveInterpreterLanguageFilterTextBox.Focus();
        // SelectAll after Focus lets typing replace the previous filter text at once.
        LiveInterpreterLanguageFilterTextBox.SelectAll();
    }
}
