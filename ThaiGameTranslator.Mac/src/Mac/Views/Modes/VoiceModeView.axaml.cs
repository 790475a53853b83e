/*
 * Drives the live interpreter and meeting side of the voice translation screen. It runs the
 * target-language picker with search filtering, and it handles the voice gender and local playback
 * switches, which are saved to Host.Settings.RealtimeSpeech and saved at once. It also runs the
 * paged meeting history list, opens the files recorded for a meeting, and tracks meeting
 * post-processing status with the mascot. Two flags are shared across methods: _liFiltering is
 * raised around programmatic changes to the language list and filter box, and _loading is raised
 * while the voice gender combo box is reverted in code. Background status updates reach the UI
 * through PostMeetingStatus, which posts SetMeetingPostStatus onto the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System.Linq;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Shell;
using ThaiGameTranslator.Speech.Services;
using Avalonia.Threading;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// Voice translation mode: mic/system capture → ASR → translation → overlay.
/// </summary>
public sealed partial class VoiceModeView : UserControl, IModeView, IDisposable
{
    private static readonly string VoiceNotes = "หมายเหตุ\nโหมดแปลเสียงจะแปลเมื่อมีประโยคที่สมบูรณ์พอ เพื่อลดการกระพริบและประหยัดเครดิต\nระบบจะคิดเครดิตเมื่อมีการแปลข้อความเสียงที่ถูกยืนยันแล้ว ไม่คิดจากคำสั้น ๆ ที่ยังไม่สมบูรณ์\nผลแปลที่ซ้ำอาจใช้ Smart Cache เพื่อลดการใช้งานเครดิต";

    /// <summary>
    /// Rebuilds _liVisible from _liAll for the given query and then restores the previous selection
    /// if it is still visible. For example, the query " TH " becomes "th" and keeps every language
    /// whose SearchText contains "th", ignoring case.
    /// </summary>
    private void FilterLiveInterpreterLanguages(string query)
    {
        // The code to keep is read before the list is rebuilt, from the current selection or else
        // from the saved target language.
        var selectedCode = (LiveInterpreterLanguageListBox.SelectedItem as LiveInterpreterLanguage)?.Code
            ?? _ctx.Host.Settings.RealtimeSpeech.LiveInterpreterTargetLanguage;
        var normalized = (query ?? string.Empty).Trim().ToLowerInvariant();
        // A blank query shows the full _liAll list without copying it.
        var filtered = string.IsNullOrWhiteSpace(normalized)
            ? _liAll
            : _liAll.Where(l => l.SearchText.Contains(normalized, StringComparison.OrdinalIgnoreCase)).ToList();

        // The flag stays raised for the whole rebuild, and the finally block lowers it even if a
        // step throws.
        _liFiltering = true;
        try
        {
            _liVisible.Clear();
            foreach (var option in filtered)
                _liVisible.Add(option);
            // If the kept code is filtered out, the selection is left as the rebuilt list has it
            // rather than being set.
            if (!string.IsNullOrWhiteSpace(selectedCode))
            {
                var match = filtered.FirstOrDefault(l => string.Equals(l.Code, selectedCode, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    LiveInterpreterLanguageListBox.SelectedItem = match;
            }
        }
        finally
        {
            _liFiltering = false;
        }
    }

    private void SetLiveInterpreterFilterText(string text)
    {
        // Identical text (ordinal comparison) is a no-op, so no change is raised.
        if (string.Equals(LiveInterpreterLanguageFilterTextBox.Text, text, StringComparison.Ordinal))
            return;
        _liFiltering = true;
        try
        {
            LiveInterpreterLanguageFilterTextBox.Text = text;
        }
        finally
        {
            _liFiltering = false;
        }
    }

    /// <summary>
    /// Returns false for a blank or unknown code, otherwise selects the language and refreshes the
    /// label. The code is trimmed and compared ignoring case, so " FR " finds "fr".
    /// </summary>
    private bool SelectLiveInterpreterLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return false;

        var match = _liAll.FirstOrDefault(l => string.Equals(l.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match == null)
            return false;

        // When the current filter hides the language, the visible list is rebuilt unfiltered so
        // the item can be selected. The filter text box itself is not touched.
        if (!_liVisible.Any(l => string.Equals(l.Code, match.Code, StringComparison.OrdinalIgnoreCase)))
            FilterLiveInterpreterLanguages(string.Empty);

        var visibleMatch = _liVisible.FirstOrDefault(l => string.Equals(l.Code, match.Code, StringComparison.OrdinalIgnoreCase));
        // Visible items come from _liAll, so visibleMatch is normally the same object as match.
        // Falling back to match keeps a selection either way.
        var selected = visibleMatch ?? match;
        _liFiltering = true;
        try
        {
            LiveInterpreterLanguageListBox.SelectedItem = selected;
        }
        finally
        {
            _liFiltering = false;
        }
        UpdateLiveInterpreterLanguageSelectionDisplay(match);
        return true;
    }

    /// <summary>
    /// The order of precedence is the list selection, then the saved setting matched in _liAll
    /// (which gives the list's own casing), then the saved value trimmed and lower-cased, then
    /// "en". For example, a saved " DE " that is not in the list returns "de", and a blank saved
    /// value returns "en".
    /// </summary>
    private string SelectedLiveInterpreterLanguageCode()
    {
        if (LiveInterpreterLanguageListBox.SelectedItem is LiveInterpreterLanguage option)
            return option.Code;

        var saved = _ctx.Host.Settings.RealtimeSpeech.LiveInterpreterTargetLanguage;
        return _liAll.FirstOrDefault(l => string.Equals(l.Code, saved, StringComparison.OrdinalIgnoreCase))?.Code
            ?? (string.IsNullOrWhiteSpace(saved) ? "en" : saved.Trim().ToLowerInvariant());
    }

    private string SelectedLiveInterpreterLanguageDisplay()
    {
        var code = SelectedLiveInterpreterLanguageCode();
        // Falls back to the raw code when no language in the list has it.
        return _liAll.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? code;
    }

    private void UpdateLiveInterpreterLanguageSelectionDisplay(LiveInterpreterLanguage? option = null)
    {
        var saved = _ctx.Host.Settings.RealtimeSpeech.LiveInterpreterTargetLanguage;
        // With no option passed in, the saved language is used, or else the first language in the
        // list. The text fallbacks below only apply when _liAll is empty.
        option ??= _liAll.FirstOrDefault(l => string.Equals(l.Code, saved, StringComparison.OrdinalIgnoreCase))
            ?? _liAll.FirstOrDefault();

        LiveInterpreterLanguageSelectedText.Text = option?.DisplayName ?? saved ?? "en";
        LiveInterpreterLanguageSelectedCodeText.Text = option?.Code ?? (string.IsNullOrWhiteSpace(saved) ? "en" : saved.Trim().ToLowerInvariant());
    }

    private string SelectedLiveInterpreterVoiceGender()
    {
        var tag = (LiveInterpreterVoiceGenderComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
        // Any tag other than "male", including no selection at all, counts as "female".
        return string.Equals(tag, "male", StringComparison.OrdinalIgnoreCase) ? "male" : "female";
    }

    private void SelectLiveInterpreterVoiceGender(string gender)
    {
        var normalized = string.Equals(gender, "male", StringComparison.OrdinalIgnoreCase) ? "male" : "female";
        foreach (var item in LiveInterpreterVoiceGenderComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag as string, normalized, StringComparison.OrdinalIgnoreCase))
            {
                LiveInterpreterVoiceGenderComboBox.SelectedItem = item;
                return;
            }
        }
        // If no item carries the normalized tag, the first item is selected instead.
        LiveInterpreterVoiceGenderComboBox.SelectedIndex = 0;
    }

    private void LiveInterpreterVoiceGender_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || _ctx is null)
            return;
        // While the options are locked, the change is undone by reselecting the saved gender.
        // _loading is raised so the resulting selection change returns at the top of this handler,
        // and nothing is saved.
        if (IsLiveInterpreterTargetOptionsLocked())
        {
            _loading = true;
            SelectLiveInterpreterVoiceGender(_ctx.Host.Settings.RealtimeSpeech.LiveInterpreterVoiceGender);
            _loading = false;
            _ctx.Shell.SetStatus("หยุดแปลก่อนเปลี่ยนเสียงพูดปลายทาง");
            return;
        }

        _ctx.Host.Settings.RealtimeSpeech.LiveInterpreterVoiceGender = SelectedLiveInterpreterVoiceGender();
        _ctx.Host.SaveSettings();
    }

    /// <summary>
    /// Local "play translated speech aloud" toggle. Flipping it during an
    /// active live interpreter session is passed on to the running session.
    /// </summary>
    private void LiveInterpreterSpokenAudioToggle_Changed(object? sender, RoutedEventArgs e)
    {
        if (_loading || _ctx is null)
            return;
        var enabled = LiveInterpreterSpokenAudioToggle.IsChecked == true;
        // The setting is saved whether or not a session is running. Only a running LiveInterpreter
        // session is told about the change.
        _ctx.Host.Settings.RealtimeSpeech.LiveInterpreterSpokenAudioEnabled = enabled;
        UpdateLiveInterpreterSpokenAudioUi();
        _ctx.Host.SaveSettings();

        if (_modeTag != "LiveInterpreter" || !_session.IsRunning)
            return;

        _session.OnLocalPlaybackToggled(enabled);
        _ctx.Shell.SetStatus(enabled ? "เปิดฟังเสียงปลายทางในเครื่องแล้ว"
            : (HasBrowserLink ? "ปิดฟังเสียงในเครื่องแล้ว แต่ยังส่งเสียงแปลเข้าไมค์" : "ปิดฟังเสียงในเครื่องแล้ว"));
    }

    /// <summary>
    /// Having a browser link means translated speech still goes to the browser's mic even with
    /// local playback off, which changes the status and tooltip wording.
    /// </summary>
    private bool HasBrowserLink => _ctx.Get<ILiveInterpreterBrowserLink>() is not null;

    /// <summary>
    /// Reflects whether local speech playback is enabled.
    /// </summary>
    private void UpdateLiveInterpreterSpokenAudioUi()
    {
        var hasLink = HasBrowserLink;
        LiveInterpreterSpokenAudioStatusText.Text = LiveInterpreterSpokenAudioToggle.IsChecked == true
            ? "ฟังเสียงปลายทางในเครื่อง"
            : (hasLink ? "ไม่ฟังในเครื่อง แต่ยังส่งเข้าไมค์" : "ไม่ฟังในเครื่อง");
        ToolTip.SetTip(LiveInterpreterSpokenAudioToggle,
            hasLink
                ? "เปิดเพื่อฟังเสียงปลายทางในเครื่อง ปิดแล้วยังส่งเสียงแปลเข้าไมค์ของ browser"
                : "ปิดเพื่อไม่เล่นเสียงแปลออกลำโพงของเครื่องนี้ (subtitle และไฟล์บันทึกยังทำงานตามปกติ)");
    }

    private async Task RefreshMeetingHistoryAsync()
    {
        // When signed out, the history is cleared and not fetched, so the pager shows an empty
        // state.
        if (!_ctx!.Host.Session.IsAuthenticated)
        {
            _meetingHistory.Clear();
            UpdateMeetingHistoryPagerUi();
            return;
        }
        await _meetingHistory.RefreshAsync();
        UpdateMeetingHistoryPagerUi();
    }

    private void UpdateMeetingHistoryPagerUi()
    {
        MeetingHistoryPageInfo.Text = _meetingHistory.PageInfo;
        // Prev is enabled from page 2 on, and Next while the current page is below TotalPages. The
        // empty message shows only when TotalCount is 0.
        MeetingHistoryPrevButton.IsEnabled = _meetingHistory.CurrentPage > 1;
        MeetingHistoryNextButton.IsEnabled = _meetingHistory.CurrentPage < _meetingHistory.TotalPages;
        MeetingHistoryEmptyText.IsVisible = _meetingHistory.TotalCount == 0;
    }

    private async void MeetingHistoryRefresh_Click(object? sender, RoutedEventArgs e)
        => await RefreshMeetingHistoryAsync();

    private async void MeetingHistoryPrev_Click(object? sender, RoutedEventArgs e)
    {
        await _meetingHistory.PrevPageAsync();
        UpdateMeetingHistoryPagerUi();
    }

    private async void MeetingHistoryNext_Click(object? sender, RoutedEventArgs e)
    {
        await _meetingHistory.NextPageAsync();
        UpdateMeetingHistoryPagerUi();
    }

    private async void MeetingOpenAudio_Click(object? sender, RoutedEventArgs e)
        => await OpenMeetingArtifactAsync(sender, "audio");

    private async void MeetingOpenTranscript_Click(object? sender, RoutedEventArgs e)
        => await OpenMeetingArtifactAsync(sender, "th");

    private async void MeetingOpenOriginal_Click(object? sender, RoutedEventArgs e)
        => await OpenMeetingArtifactAsync(sender, "original");

    private async void MeetingOpenFolder_Click(object? sender, RoutedEventArgs e)
    {
        // Needs a history row as the button's DataContext with at least one recorded artifact.
        if (sender is not Button { DataContext: MeetingHistoryRow item } || !(item.HasAudio || item.HasTranscript || item.HasOriginal))
        {
            _ctx!.Shell.SetStatus("ไม่มีโฟลเดอร์บันทึกการประชุมให้เปิด");
            return;
        }

        var dir = item.Folder;
        // If the row's folder is gone, the directory of the audio path is tried, then that of the
        // Thai transcript path.
        if (!Directory.Exists(dir))
            dir = Path.GetDirectoryName(item.AudioCachePath) ?? Path.GetDirectoryName(item.ThCachePath) ?? dir;

        if (Directory.Exists(dir) && await MacFolderOpener.OpenAsync(dir, _ctx!.Host.Logger.Info))
        {
            _ctx!.Shell.SetStatus("โฟลเดอร์บันทึกการประชุม: " + Path.GetFileName(dir));
            return;
        }

        // As a last resort, the audio cache path itself is handed to the opener.
        await MacFolderOpener.OpenAsync(item.AudioCachePath, _ctx!.Host.Logger.Info);
    }

    private async Task OpenArtifactAsync(object? sender, string kind)
    {
        if (sender is not Button { DataContext: MeetingHistoryRow item })
            return;
        // An unknown kind maps to an empty path, which ends in the not-found status below.
        var path = kind switch
        {
            "audio" => item.AudioCachePath,
            "th" => item.ThCachePath,
            "original" => item.OriginalCachePath,
            _ => ""
        };
        // The path may name a file or a directory; either is opened.
        if (string.IsNullOrWhiteSpace(path)
            || (!File.Exists(path) && !Directory.Exists(path)))
        {
            _ctx!.Shell.SetStatus("ไม่พบไฟล์ (เซิร์ฟเวอร์อาจกำลังประมวลผล)");
            return;
        }
        await MacFolderOpener.OpenAsync(path, _ctx.Host.Logger.Info);
    }

    /// <summary>
    /// Touches controls, so it must run on the UI thread; background callers use PostMeetingStatus.
    /// </summary>
    private void SetMeetingPostStatus(string text)
    {
        MeetingPostProcessText.IsVisible = true;
        MeetingPostProcessText.Text = text;
        _ctx!.Shell.SetStatus("บันทึกการประชุม: " + text);

        // Keep the mascot up for the whole upload → transcribe → translate → save
        // pipeline, swapping the short caption per phase; it stands down 6s after
        // a terminal phase.
        ShowMeetingMascot(MeetingMascotPhrase(text));
        if (IsTerminalMeetingStatus(text))
        {
            // Each terminal status schedules its own one-shot hide 6 seconds later.
            DispatcherTimer.RunOnce(() => HideMeetingMascot("ปิดการทำงาน"), TimeSpan.FromSeconds(6));
        }
    }

    /// <summary>
    /// Classifies a status by Thai keyword substrings, so any status text containing one of them
    /// counts as final.
    /// </summary>
    internal static bool IsTerminalMeetingStatus(string text)
        => text.Contains("เสร็จ") || text.Contains("ล้มเหลว") || text.Contains("ว่างเปล่า")
           || text.Contains("ยังประมวลผล") || text.Contains("กู้คืน");

    /// <summary>
    /// Checks run in order and the first keyword found wins. A status holding both the restore
    /// keyword and the done keyword therefore gets the restore phrase.
    /// </summary>
    internal static string MeetingMascotPhrase(string text)
    {
        if (text.Contains("กู้คืน")) return "กู้คืนบันทึกประชุมแล้ว ✓";
        if (text.Contains("ว่างเปล่า") || text.Contains("ไม่ได้รับเสียง")) return "ยังไม่มีเสียงพูด 😶";
        if (text.Contains("อัปโหลด")) return "กำลังอัปโหลดไฟล์เสียง...";
        if (text.Contains("ถอดเสียง")) return "กำลังถอดเสียง...";
        if (text.Contains("แปล")) return "กำลังแปลเป็นไทย...";
        if (text.Contains("เสร็จ")) return "บันทึกประชุมเสร็จ ✓";
        if (text.Contains("ล้มเหลว")) return "ประมวลผลล้มเหลว ⚠";
        if (text.Contains("บันทึกเสียงแล้ว")) return "กำลังเริ่มประมวลผล...";
        return "กำลังประมวลผล...";
    }

    private void ShowMeetingMascot(string shortStatus)
    {
        _meetingMascotActive = true;
        _ctx!.Mascot.Hold(shortStatus);
    }

    private void HideMeetingMascot(string finalStatus)
    {
        // The flag makes Release happen only once per Hold, so a second pending hide does nothing.
        if (!_meetingMascotActive)
            return;
        _meetingMascotActive = false;
        _ctx!.Mascot.Release(finalStatus);
    }

    private async void DebugCapture_Click(object? sender, RoutedEventArgs e)
    {
        _ctx.Host.Logger.Info("[ui] voice debug capture clicked");
        // Runs the debug capture through the shell's command name, then points the user to the log
        // strip.
        await _ctx.Shell.RunCommandAsync("capture.debug-capture");
        _ctx.Shell.SetStatus("บันทึก log แล้ว — ดูที่แถบล่างจอ");
    }

    private void LogAppRoute(string line)
    {
        // The line is scrubbed by MacLogPrivacy before it reaches the logger.
        _ctx.Host.Logger.Info(MacLogPrivacy.Scrub(line));
    }

    private ILiveInterpreterBrowserLink? GetLiveInterpreterBrowserLink()
        => _ctx.Get<ILiveInterpreterBrowserLink>();

    private void SetStatus(string text)
    {
        _ctx.Shell.SetStatus(text);
    }

    private void ShowAlert(VoiceAlert alert)
    {
        // Fire-and-forget: the alert task is started but not awaited, so callers are not blocked.
        _ = ShowAlertAsync(alert);
    }

    private void QueueLiveInterpreterTtsSegment(VoiceCommittedSegment seg)
    {
        // Does nothing when the session has no live interpreter TTS.
        _session.LiveInterpreterTts?.Queue(seg);
    }

    private void RefreshHostCreditsAfterVoiceSession(VoiceSessionSummary summary)
    {
        // The summary is not read; only the host's credit display is refreshed, without waiting
        // for it.
        _ = _ctx!.Shell.RefreshCreditsAsync();
    }

    private void PostMeetingStatus(string text)
    {
        // Lets status updates arrive from any thread by posting them to the UI thread.
        Dispatcher.UIThread.Post(() => SetMeetingPostStatus(text));
    }
}
