/*
 * Backs three voice modes (window audio, meeting recording and live interpreter) with one control
 * that is rearranged per mode tag rather than rebuilt. The main constructor creates a
 * MacVoiceSession and subscribes to its events. It binds the voice, meeting-history and language
 * lists, and restores any microphone volume left changed by a crash. It then loads saved settings
 * into the controls, publishes the session state and the start/stop commands to the shell, and
 * applies the "Audio" layout. ApplyMode then switches panels, timers and data loads for each tag,
 * and Dispose unhooks the hotkey, stops the timers, disposes the session and restores microphone
 * volumes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Speech.Services;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// The real-time voice translation mode — audio from the chosen window, meeting recording, and the
/// live interpreter: start / stop a voice session, the live subtitle, the credit-balance countdown,
/// the live-interpreter language picker, the microphone control, the meeting-record history and
/// post-status panels, and the voice transcript history.
///
/// The SAME class backs three tags — Audio/MeetingRecord/LiveInterpreter — toggling visibility per
/// tag (NOT one window per tag).
/// </summary>
public sealed partial class VoiceModeView : UserControl, IModeView, IDisposable
{
    private const string AutoTargetDisplayName = "[อัตโนมัติ] หน้าจอที่กำลังใช้งาน";
    private readonly ShellContext _ctx;
    private readonly MacVoiceSession _session;
    private readonly VoiceSessionState _voiceState;
    /// <summary>
    /// Its Rows collection is bound to VoiceHistoryList in the constructor.
    /// </summary>
    private readonly VoiceHistoryStore _history = new(300, null);

    private bool _cancelViewStart;

    private readonly MeetingHistoryStore _meetingHistory;
    /// <summary>
    /// Each tick copies the session's current billing snapshot into the countdown UI, and does
    /// nothing while the session has no billing object.
    /// </summary>
    private readonly DispatcherTimer _billingUiTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// ApplyMode starts this only for tags that use the microphone; it is stopped for other tags,
    /// on deactivation and on dispose.
    /// </summary>
    private readonly DispatcherTimer _microphoneUiTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// True only while the constructor copies saved RealtimeSpeech settings into the controls.
    /// </summary>
    private bool _loading;
    private bool _meetingMascotActive;
    /// <summary>
    /// Set by ApplyMode. The session-changed handler reads it to reload only the current mode's
    /// data, and PaletteCommands reads it to pick labels.
    /// </summary>
    private string _modeTag = "Audio";
    private bool _speechCacheSynced;
    /// <summary>
    /// Cleared when the login session becomes unauthenticated, so the language options are treated
    /// as not loaded again.
    /// </summary>
    private bool _liLoaded;
    /// <summary>
    /// While true, text changes in the language filter box do not re-run
    /// FilterLiveInterpreterLanguages.
    /// </summary>
    private bool _liFiltering;
    private CancellationTokenSource? _liLoadCts;
    private List<LiveInterpreterLanguage> _liAll = [];
    /// <summary>
    /// Bound as the language list's ItemsSource, so only its contents are displayed.
    /// </summary>
    private readonly ObservableCollection<LiveInterpreterLanguage> _liVisible = [];

    /// <summary>The live-interpreter hint text shown in the mode's help body.</summary>
    private string _liHint = "เลือกภาษาปลายทาง แล้วพูดไทยเพื่อแปลเป็น subtitle และเสียงตามตัวเลือก";

    // The capture target the voice-source line tracks.
    private ICaptureTargetInfo? _targetInfo;

    // Microphone control state.
    private bool _micPermissionDenied;
    private bool _micUiUpdating;
    private bool _volumeMuteHeld;
    private string? _appMuteDeviceKey;
    private uint _appMuteDeviceId;

    /// <summary>The refusal shown when a screen translation is already running.</summary>
    internal const string CaptureRunningRefusal = "กำลังแปลหน้าจออยู่ — กดหยุดก่อน แล้วค่อยเริ่มแปลเสียง";

    /// <summary>The last copied history row and when it was copied.</summary>
    private VoiceHistoryRow? _lastCopiedRow;
    private DateTime _lastCopiedAtUtc;

    /// <summary>
    /// Defaults to the real device snapshot and can be swapped through the internal setter.
    /// </summary>
    internal Func<MacMicrophoneSnapshot> MicSnapshotForTest { get; set; } = MacMicrophoneDeviceControl.GetSnapshot;

    /// <summary>
    /// OnHotkeyObserved checks the shell's active tag against this list to decide whether this view
    /// is the one on screen.
    /// </summary>
    public IReadOnlyList<string> ModeTags { get; } = ["Audio", "MeetingRecord", "LiveInterpreter"];

    /// <summary>
    /// Creates only the controls: the context is null and no session, stores, timers or
    /// subscriptions are set up.
    /// </summary>
    public VoiceModeView()
    {
        _ctx = null!;
        InitializeComponent();
    }

    public VoiceModeView(ShellContext context)
    {
        _ctx = context;
        InitializeComponent();

        // The logging callback scrubs each line through MacLogPrivacy before writing it. The
        // browser link is fetched by a lambda at call time, so a service registered after
        // construction is still found.
        _session = new MacVoiceSession(
            _ctx.Host,
            line => _ctx.Host.Logger.Info(MacLogPrivacy.Scrub(line)),
            null,
            null,
            () => _ctx.Get<ILiveInterpreterBrowserLink>(),
            null,
            null);
        _session.StatusChanged += text => _ctx.Shell.SetStatus(text);
        _session.AlertRequested += alert => ShowAlertAsync(alert);
        _session.SegmentCommitted += OnSegmentCommitted;
        _session.BillingChanged += OnBillingChanged;
        _session.TranscriptChanged += OnTranscriptChanged;
        _session.MeetingRecordingChanged += OnMeetingRecordingChanged;
        _session.MeetingPostStatus += SetMeetingPostStatus;
        _session.RunningChanged += OnRunningChanged;
        // Ready segments are queued for speech only when LiveInterpreterTts is non-null; otherwise
        // the null-conditional call drops them.
        _session.SpeechToSpeechSegmentReady += segment => _session.LiveInterpreterTts?.Queue(segment);
        _session.Finished += _ => _ctx.Shell.RefreshCreditsAsync();
        // Uploader events are posted to the UI thread before they touch controls.
        _session.Uploader.Status += text => Dispatcher.UIThread.Post(() => SetMeetingPostStatus(text));
        // After the server changes the meeting history, the list is reloaded and then the credit
        // badge is refreshed. The catch keeps a failed refresh from escaping the posted async
        // callback and only logs it.
        _session.Uploader.HistoryChanged += () => Dispatcher.UIThread.Post(async () =>
        {
            RefreshMeetingHistoryAsync();
            try
            {
                await _ctx.Shell.RefreshCreditsAsync();
                _ctx.Host.Logger.Info("[mac-voice] [meeting] credit badge refreshed after the server finished the meeting");
            }
            catch (Exception ex)
            {
                _ctx.Host.Logger.Info("[mac-voice] [meeting] credit refresh failed: " + ex.Message);
            }
        });

        VoiceHistoryList.ItemsSource = _history.Rows;

        // A failed page fetch is logged and yields null instead of throwing into the store.
        _meetingHistory = new MeetingHistoryStore(
            async (page, limit) =>
            {
                try
                {
                    return await _ctx.Host.ApiClient.ListMeetingSessionsAsync(page, limit, null, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _ctx.Host.Logger.Info("[mac-voice] [meeting] history fetch failed: " + ex.Message);
                    return null!;
                }
            },
            5,
            null);
        MeetingHistoryList.ItemsSource = _meetingHistory.Rows;

        LiveInterpreterLanguageListBox.ItemsSource = _liVisible;
        LiveInterpreterLanguageListBox.ItemTemplate = LiveInterpreterLanguageItemTemplate;
        LiveInterpreterLanguageListBox.SelectionChanged += LiveInterpreterLanguageList_SelectionChanged;
        LiveInterpreterLanguageFilterTextBox.TextChanged += (_, _) =>
        {
            if (!_liFiltering)
            {
                FilterLiveInterpreterLanguages(LiveInterpreterLanguageFilterTextBox.Text);
            }
        };
        LiveInterpreterLanguageFilterTextBox.KeyDown += LiveInterpreterLanguageFilter_KeyDown;

        // Reads the session's Billing on every tick, so a billing object created later is picked
        // up without re-subscribing.
        _billingUiTimer.Tick += (_, _) =>
        {
            var billing = _session.Billing;
            if (billing != null)
            {
                ApplyVoiceBillingSnapshot(billing.Snapshot());
            }
        };
        _microphoneUiTimer.Tick += (_, _) => UpdateMicrophoneControlUi();

        // Points the device control at a file in the app's data directory before the crash
        // restore. RestoreVolumeAfterCrash returns a message only when it restored something, and
        // any exception is logged so construction continues.
        MacMicrophoneDeviceControl.VolumeRestoreFile = Path.Combine(_ctx.Host.DataDirectory, "microphone-volume-mute.txt");
        try
        {
            string? restored = MacMicrophoneDeviceControl.RestoreVolumeAfterCrash();
            if (restored != null)
            {
                _ctx.Host.Logger.Info("[mac-voice] microphone " + restored);
            }
        }
        catch (Exception ex)
        {
            _ctx.Host.Logger.Info("[mac-voice] microphone crash-restore failed: " + ex.Message);
        }

        _loading = true;
        RealtimeSpeechSettings settings = _ctx.Host.Settings.RealtimeSpeech;
        SaveTranscriptFileCheckBox.IsChecked = settings.SaveTranscriptFile;
        // These control updates run while _loading is true.
        SelectLiveInterpreterVoiceGender(settings.LiveInterpreterVoiceGender);
        LiveInterpreterSpokenAudioToggle.IsChecked = settings.LiveInterpreterSpokenAudioEnabled;
        _loading = false;

        // Runs after _loading is cleared, so the UI reflects the values just loaded.
        UpdateLiveInterpreterSpokenAudioUi();
        UpdateLiveInterpreterLanguageSelectionDisplay(null);
        ApplyVoiceBillingIdleUi();

        // On every login change: posted to the UI thread, re-runs the debug and speech-cache
        // steps, and reloads only the data of the current tag.
        _ctx.Host.Session.SessionChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            UpdateDebugCaptureVisibility();
            RunSpeechCacheSyncOnce();
            if (!_ctx.Host.Session.IsAuthenticated)
            {
                _liLoaded = false;
            }
            if (_modeTag == "MeetingRecord")
            {
                RefreshMeetingHistoryAsync();
            }
            if (_modeTag == "LiveInterpreter")
            {
                EnsureLiveInterpreterOptionsLoadedAsync();
            }
        });
        // Services registered after construction refresh the parts of the UI that depend on them:
        // the spoken-audio UI for the browser link and the voice-source line for the capture
        // target.
        _ctx.ServiceRegistered += type =>
        {
            if (type == typeof(ILiveInterpreterBrowserLink))
            {
                Dispatcher.UIThread.Post(UpdateLiveInterpreterSpokenAudioUi);
            }
            if (type == typeof(ICaptureTargetInfo))
            {
                Dispatcher.UIThread.Post(UpdateVoiceSourceIndicator);
            }
        };

        RunSpeechCacheSyncOnce();
        _ctx.Shell.PermissionsChanged += () => RefreshMicrophoneDeviceAsync();
        _ctx.Hotkeys.HotkeyFired += OnHotkeyObserved;

        // The wrapped state is registered so other code can query the running voice session. The
        // toggle command picks stop or start from its IsRunning at invocation time.
        _voiceState = new VoiceSessionState(_session);
        _ctx.Register<IVoiceSessionState>(_voiceState);
        _ctx.Shell.RegisterCommand("voice.start", "เริ่มแปลเสียง", () => StartAsync());
        _ctx.Shell.RegisterCommand("voice.stop", "หยุดแปลเสียง", StopSessionAsync);
        _ctx.Shell.RegisterCommand("voice.toggle-start-stop", "เริ่ม/หยุดแปลเสียง",
            () => _voiceState.IsRunning ? StopSessionAsync() : StartAsync());

        // Sets the initial layout, so the constructor always leaves the control in Audio mode.
        ApplyMode("Audio");
    }

    /// <summary>
    /// Any tag other than MeetingRecord or LiveInterpreter, including "Audio", gets the
    /// window-audio title.
    /// </summary>
    public string TitleFor(string modeTag) => modeTag switch
    {
        "MeetingRecord" => "บันทึกการประชุม",
        "LiveInterpreter" => "แปลล่ามสด",
        _ => "เสียงจากหน้าต่างที่เลือก",
    };

    public string IdleStatusFor(string modeTag) => modeTag switch
    {
        "MeetingRecord" => "โหมดบันทึกการประชุม — แปลเสียงเป็นไทย พร้อมบันทึกไฟล์เสียงจากไมค์ แล้วกดเริ่มแปล",
        "LiveInterpreter" => "โหมดแปลล่ามสด — พูดไทย แล้วระบบจะเล่นเสียงภาษาปลายทางพร้อม subtitle",
        _ => "โหมดแปลเสียง — เลือกหน้าต่างเป้าหมาย แล้วกดเริ่มแปล",
    };

    /// <summary>
    /// Paragraphs are joined with a blank line between them. The LiveInterpreter body embeds the
    /// current _liHint and the rate note from VoiceBillingMessages, while the other two bodies
    /// state the 45-second credit rate directly.
    /// </summary>
    public string HintBodyFor(string modeTag) => modeTag switch
    {
        "LiveInterpreter" => string.Join("\n\n",
            "พูดไทยเข้าไมค์ ระบบเล่นเสียงภาษาปลายทาง พร้อม subtitle ให้ตรวจ",
            _liHint,
            VoiceBillingMessages.RateNoteFor(true),
            VoiceNotes),
        "MeetingRecord" => string.Join("\n\n",
            "อัดเสียงการประชุมจากไมโครโฟน ถอดเสียงและแปลเป็นภาษาไทยโดยอัตโนมัติ ระบบจะบันทึกไฟล์เสียงและไฟล์ข้อความไว้ให้ เปิดย้อนหลังได้จาก \"บันทึกการประชุม\" ด้านขวา",
            "โหมดแปลเสียงใช้ 1 เครดิตต่อ 45 วินาที",
            "ระบบจะบันทึกคำแปลเสียงเป็นไฟล์ transcript ให้อัตโนมัติ โดยไม่คิดเครดิตเพิ่ม",
            VoiceNotes),
        _ => string.Join("\n\n",
            "โหมดนี้จะแปลจากเสียงที่ได้ยินโดยอัตโนมัติ ไม่จำเป็นต้องเลือกหน้าต่างเกมหรือแอป หากต้องการแปลจากภาพหรือข้อความบนหน้าจอ ให้เปลี่ยนกลับไปใช้ OCR",
            "โหมดแปลเสียงใช้ 1 เครดิตต่อ 45 วินาที",
            "ระบบจะบันทึกคำแปลเสียงเป็นไฟล์ transcript ให้อัตโนมัติ โดยไม่คิดเครดิตเพิ่ม",
            VoiceNotes),
    };

    public void OnActivated(string modeTag)
    {
        ApplyMode(modeTag);
    }

    /// <summary>
    /// Only the microphone UI timer stops here; a running session and the billing timer keep going.
    /// </summary>
    public void OnDeactivated()
    {
        _microphoneUiTimer.Stop();
    }

    /// <summary>
    /// Handles only Stop. With a session running it stops the session and returns true to consume
    /// the key. Otherwise it stops speech output, reads IsSpeaking first inside a catch-all, and
    /// returns false so the key passes on.
    /// </summary>
    public bool HandleHotkey(HotkeyAction action)
    {
        if (action != HotkeyAction.Stop)
        {
            return false;
        }
        if (_voiceState.IsRunning)
        {
            _ = StopSessionAsync();
            return true;
        }

        bool speaking = false;
        try
        {
            speaking = _ctx.Speech.IsSpeaking;
        }
        catch
        {
        }
        _ctx.Speech.Stop();
        if (speaking)
        {
            _ctx.Shell.SetStatus("หยุดแล้ว");
        }
        _ctx.Host.Logger.Info($"[mac-voice] GlobalHotkey: triggered action=Stop op=NoVoiceSession speaking={speaking} → passed on (capture run behind, if any)");
        return false;
    }

    /// <summary>
    /// Stops a running voice session when Stop fires while some other mode is active. It returns
    /// early when one of this view's own tags is active, so it acts only while another mode is on
    /// screen.
    /// </summary>
    private void OnHotkeyObserved(MacHotkeyBinding binding)
    {
        if (binding.Action != MacHotkeyAction.Stop || !_voiceState.IsRunning)
        {
            return;
        }

        string activeTag = _ctx.Shell.ActiveModeTag;
        if (ModeTags.Contains(activeTag))
        {
            return;
        }
        _ctx.Host.Logger.Info($"[mac-voice] {binding.Display} while \"{activeTag}\" is on screen — stopping the running {_session.Kind} session");
        _ = StopSessionAsync();
    }

    /// <summary>
    /// Rebuilt on every read, so the titles and the folder label follow the current _modeTag.
    /// </summary>
    public IEnumerable<PaletteCommand> PaletteCommands =>
    [
        new PaletteCommand("เริ่มแปล", TitleFor(_modeTag), StartAsync),
        new PaletteCommand("หยุด", TitleFor(_modeTag), StopSessionAsync),
        new PaletteCommand(
            _modeTag == "MeetingRecord" ? "เปิดโฟลเดอร์บันทึกการประชุม" : "เปิดโฟลเดอร์บันทึกเสียงแปล",
            TitleFor(_modeTag),
            OpenTranscriptFolderAsync),
        new PaletteCommand("ล้างประวัติ", "ประวัติการแปลเสียง", () =>
        {
            ClearHistory();
            return Task.CompletedTask;
        }),
    ];

    /// <summary>
    /// Unhooks the hotkey, stops both timers and disposes the session; the null-conditional covers
    /// the parameterless constructor. RestoreAllVolumes returns a device count, which is logged
    /// only when above zero, and a failure is logged rather than thrown.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _ctx.Hotkeys.HotkeyFired -= OnHotkeyObserved;
        }
        catch
        {
        }
        _billingUiTimer.Stop();
        _microphoneUiTimer.Stop();
        _session?.Dispose();
        try
        {
            int restored = MacMicrophoneDeviceControl.RestoreAllVolumes();
            if (restored > 0)
            {
                _ctx.Host.Logger.Info($"[mac-voice] microphone volume restored on exit devices={restored}");
            }
        }
        catch (Exception ex)
        {
            _ctx.Host.Logger.Info("[mac-voice] microphone volume restore failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Every tag switch passes through here, so each panel, timer and data load is reset to match
    /// the new tag.
    /// </summary>
    private void ApplyMode(string modeTag)
    {
        _modeTag = modeTag;
        bool isMeeting = modeTag == "MeetingRecord";
        bool isLive = modeTag == "LiveInterpreter";

        VoiceModeTitle.Text = TitleFor(modeTag);
        ToolTip.SetTip(VoiceHintButton, "ดูคำอธิบายโหมดนี้");
        UpdateVoiceSourceIndicator();
        SpeechSourceLanguageText.Text = isLive ? "ไทย" : "ออโต้";
        OpenVoiceTranscriptFolderText.Text = StripFolderGlyph(isMeeting ? "📁 เปิดโฟลเดอร์บันทึกการประชุม" : "📁 เปิดโฟลเดอร์บันทึกเสียงแปล");

        // Meeting recording and live interpreter both use the microphone; window audio does not.
        bool usesMicrophone = isMeeting | isLive;
        MicrophoneControlPanel.IsVisible = usesMicrophone;
        LiveInterpreterOptionsPanel.IsVisible = isLive;
        if (usesMicrophone)
        {
            RefreshMicrophoneDeviceAsync();
            _microphoneUiTimer.Start();
            UpdateMicrophoneControlUi();
        }
        else
        {
            _microphoneUiTimer.Stop();
        }

        MeetingHistoryPanel.IsVisible = isMeeting;
        // Meeting mode splits the right column into two equal star rows with a 12-pixel gap. Other
        // tags give the top row its natural height with no gap and leave the rest to the next row.
        RightColumn.RowDefinitions = isMeeting ? new RowDefinitions("*,12,*") : new RowDefinitions("Auto,0,*");
        ApplyLiveInterpreterSessionLockUi();
        UpdateDebugCaptureVisibility();
        // Replays the current running state so buttons and panels match a session that started
        // under another tag.
        OnRunningChanged(_voiceState.IsRunning);

        if (isLive)
        {
            EnsureLiveInterpreterOptionsLoadedAsync();
        }
        if (isMeeting)
        {
            RefreshMeetingHistoryAsync();
            if (_ctx.Host.Session.IsAuthenticated)
            {
                // Fire-and-forget recovery of leftover meeting audio, run off the UI thread and
                // only for an authenticated user.
                _ = Task.Run(() => _session.Uploader.RecoverOrphansAsync(_session.MeetingAudioPath, null));
            }
        }
    }
}
