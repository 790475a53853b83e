/*
 * Drives the video mode's bottom panel, its resizable side panels and its video-license chip.
 * Bottom tabs switch between the timeline host and one shared list area, which RenderVideoLog
 * fills either from the project's first track or from the shell's panel entries, hiding entries
 * older than a per-tab clear mark. Panel widths, bottom height and collapse flags are kept in
 * fields: ApplyEditorLayout loads them from a JSON file, splitter drags and toggles update them,
 * ClampVideoPanels fits them to the current size, and RememberPanelState writes them back. The
 * license getter checks several sources in turn. The chip button refreshes that status, then
 * either confirms ownership or offers a purchase through a shell command or a checkout order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Core.Services.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    private void VideoBottomTab_Checked(object? sender, RoutedEventArgs e)
    {
        // Acts only when a RadioButton becomes checked and carries a string tag, so the unchecked
        // event of the previous tab is ignored. It also returns while VideoTimelineHost is still
        // null.
        if (sender is not RadioButton { IsChecked: true, Tag: string tab } || VideoTimelineHost is null) return;
        _videoBottomTab = tab;
        // Every tag other than "timeline" shares the single log host, so each control's visibility
        // flips on this one flag.
        var timeline = tab == "timeline";
        VideoTimelineHost.IsVisible = timeline;
        VideoLogHost.IsVisible = !timeline;
        VideoTimelineTools.IsVisible = timeline;
        VideoTimelineTrackPicker.IsVisible = timeline;
        VideoLogClearButton.IsVisible = !timeline;
        VideoEditWarnText.IsVisible = timeline;
        // The shared list body serves four tabs, so it is rebuilt on every switch to a
        // non-timeline tab.
        if (!timeline) RenderVideoLog();
        // Picking any tab also re-expands a collapsed bottom panel.
        if (_videoBottomCollapsed) SetVideoBottomCollapsed(false);
    }
    private void VideoBottomTab_Click(object? sender, RoutedEventArgs e)
    {
        // Clicking the tab that is already checked raises no Checked event, so this Click handler
        // is what lets that click reopen a collapsed panel.
        if (_videoBottomCollapsed) SetVideoBottomCollapsed(false);
    }

    /// <summary>
    /// Public entry point that forwards to OpenVideoBottomTab.
    /// </summary>
    public void OpenBottomTab(string tab) => OpenVideoBottomTab(tab);

    /// <summary>เปิดแท็บไทม์ไลน์/บันทึก โดยใช้พฤติกรรมการคลิกเดียวกับ UI จริง</summary>
    private void OpenVideoBottomTab(string tag)
    {
        // Unknown tags fall back to the timeline tab; for example, "foo" opens the timeline.
        var target = tag switch
        {
            "queue" => VideoBottomTabQueue,
            "log" => VideoBottomTabLog,
            "transcript" => VideoBottomTabTranscript,
            "error" => VideoBottomTabError,
            _ => VideoBottomTabTimeline,
        };
        // Setting IsChecked to true on a button that is already checked raises no event. The
        // handler is therefore called directly, so the list still re-renders and a collapsed panel
        // still reopens.
        if (target.IsChecked == true) VideoBottomTab_Checked(target, new RoutedEventArgs());
        else target.IsChecked = true;
    }

    /// <summary>แผงแท็บล่างใช้ Id เดียวกับแผงกลาง (ShellPanelTab) — แท็บที่ไม่ตรง = บันทึก</summary>
    private static ShellPanelTab PanelTabFor(string tab) => tab switch
    {
        "queue" => ShellPanelTab.Queue,
        "transcript" => ShellPanelTab.Transcript,
        "error" => ShellPanelTab.Error,
        _ => ShellPanelTab.Log,
    };

    private void OnPanelChanged(ShellPanelTab tab)
    {
        // The explicit timeline check matters because PanelTabFor maps "timeline" to Log. Without
        // it, every Log change would re-render a hidden list.
        if (_videoBottomTab != "timeline" && PanelTabFor(_videoBottomTab) == tab) RenderVideoLog();
    }

    /// <summary>เรนเดอร์แท็บล่าง (คิว/บันทึก/ข้อความที่ถอดได้/ข้อผิดพลาด) จากแหล่งข้อมูลร่วม</summary>
    private void RenderVideoLog()
    {
        // The body is rebuilt from scratch on each call. The rows list first collects (time, text)
        // pairs from one of two sources, and only then are controls created.
        VideoLogBody.Children.Clear();
        var tab = PanelTabFor(_videoBottomTab);
        var rows = new List<(string time, string text)>();
        if (tab == ShellPanelTab.Transcript)
        {
            // งานจริงทีละบรรทัด: timecode + ข้อความ (SRT) ไม่ใช่บันทึกการทำงาน
            var cues = _videoProject?.Tracks.FirstOrDefault()?.Cues;
            // Cues come only from the project's first track. A null project, a project with no
            // tracks, or an empty cue list all leave rows empty.
            if (cues is { Count: > 0 })
            {
                // At most 300 cues are shown, followed by one summary row with the remaining
                // count. For example, 450 cues give 300 rows plus one row for 150 more.
                foreach (var cue in cues.Take(300))
                {
                    var tc = SrtSubtitleWriter.Timecode(cue.StartSec); // HH:MM:SS,mmm
                    // Timecode yields HH:MM:SS,mmm and [..^4] drops the trailing ",mmm", so
                    // 01:02:03,456 is shown as 01:02:03.
                    rows.Add((tc[..^4], cue.Text));
                }
                if (cues.Count > 300) rows.Add((string.Empty, $"… และอีก {cues.Count - 300} ท่อน (ดูครบในแผงซ้าย)"));
            }
        }
        // A transcript tab with no cues falls back to the shell's own Transcript entries. Every
        // other tab always uses shell entries.
        if (tab != ShellPanelTab.Transcript || rows.Count == 0)
        {
        var entries = _ctx.Shell.PanelEntries(tab);
        // The clear mark is the entry count at the moment Clear was pressed. Math.Min guards
        // against a list that has since shrunk: a mark of 50 with 30 entries skips all 30 instead
        // of running past the end.
        var from = _logClearedAt.TryGetValue(tab, out var cleared) ? Math.Min(cleared, entries.Count) : 0;
        foreach (var entry in entries.Skip(from))
        {
            // Each entry is split at its first double space into time and text. If there is no
            // double space, or it sits at index 0, the whole entry becomes the text and the time
            // is empty.
            var split = entry.IndexOf("  ", StringComparison.Ordinal);
            rows.Add(split > 0 ? (entry[..split], entry[(split + 2)..]) : (string.Empty, entry));
        }
        // Non-transcript entries are reversed so the newest is on top. Transcript rows, whether
        // from cues or from the fallback, keep their order.
        if (tab != ShellPanelTab.Transcript) rows.Reverse(); // ใหม่สุดอยู่บน
        }
        // With no rows, a single tab-specific placeholder message is shown instead of any grid.
        if (rows.Count == 0)
        {
            VideoLogBody.Children.Add(new TextBlock
            {
                Text = tab switch
                {
                    ShellPanelTab.Queue => "ยังไม่มีงานในคิว",
                    ShellPanelTab.Error => "ไม่มีข้อผิดพลาด",
                    ShellPanelTab.Transcript => "ยังไม่มีข้อความที่ถอดได้",
                    _ => "ยังไม่มีบันทึก",
                },
                Foreground = Brush.Parse("#A9B4C6"),
                FontSize = 13,
            });
            return;
        }
        foreach (var (time, text) in rows)
        {
            // Each row is a two-column grid: a fixed 72-pixel monospaced time column and a
            // wrapping, selectable text column, tinted red on the Error tab.
            var row = new Grid { ColumnDefinitions = new("72,*"), Margin = new Thickness(0, 0, 0, 3) };
            row.Children.Add(new TextBlock
            {
                Text = time,
                FontFamily = new FontFamily("Menlo"),
                FontSize = 11,
                Foreground = Brush.Parse("#64748B"),
            });
            var label = new SelectableTextBlock
            {
                Text = text,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush.Parse(tab == ShellPanelTab.Error ? "#FB7185" : "#E2E8F0"),
            };
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            VideoLogBody.Children.Add(row);
        }
    }

    private void VideoLogClear_Click(object? sender, RoutedEventArgs e)
    {
        var tab = PanelTabFor(_videoBottomTab);
        // Clearing stores the current entry count as a mark instead of deleting the shared
        // entries. RenderVideoLog then skips only what existed at this moment, and later entries
        // still appear.
        _logClearedAt[tab] = _ctx.Shell.PanelEntries(tab).Count;
        RenderVideoLog();
    }

    // ----- แผงทั้งสอง: ยืดหด/ย่อ/จำบนอุปกรณ์ (VS Code/CapCut-style) -----
    private ColumnDefinition VideoLeftCol => VideoBodyGrid.ColumnDefinitions[0];
    /// <summary>
    /// ClampVideoPanels budgets two 5-pixel handles and a 320-pixel centre between column 0 and
    /// column 4.
    /// </summary>
    private ColumnDefinition VideoRightCol => VideoBodyGrid.ColumnDefinitions[4];
    private RowDefinition VideoBottomRow => VideoWorkspaceRoot.RowDefinitions[3];

    /// <summary>
    /// Layout is stored as JSON under LocalAsrTool.DataDir, so it is remembered on this device
    /// only.
    /// </summary>
    private static string LayoutPath => Path.Combine(LocalAsrTool.DataDir, "video-editor-layout.json");

    private void ApplyEditorLayout()
    {
        EditorLayoutState? saved = null;
        try
        {
            // A missing, unreadable or malformed file leaves saved null, and the current field
            // defaults stay in effect.
            if (File.Exists(LayoutPath))
                saved = JsonSerializer.Deserialize<EditorLayoutState>(File.ReadAllText(LayoutPath));
        }
        catch (Exception) { } // ไฟล์พังก็ใช้ค่าตั้งต้น

        if (saved is null) return;
        // This flag makes RememberPanelState do nothing while the collapse setters below run, so
        // loading never rewrites the file from half-applied state. The finally block clears the
        // flag even if a step throws.
        _applyingLayout = true;
        try
        {
            // Saved sizes are clamped to the ranges used everywhere else: left 200–520, right
            // 280–560, bottom 120–480. For example, a saved left width of 900 becomes 520.
            _videoLeftWidth = Math.Clamp(saved.LeftWidth, 200, 520);
            _videoRightWidth = Math.Clamp(saved.RightWidth, 280, 560);
            _videoBottomHeight = Math.Clamp(saved.BottomHeight, 120, 480);
            VideoLeftCol.Width = new GridLength(_videoLeftWidth);
            VideoRightCol.Width = new GridLength(_videoRightWidth);
            VideoBottomRow.Height = new GridLength(_videoBottomHeight);
            // Only true flags are applied; a false flag leaves the panel in whatever state it
            // already has.
            if (saved.LeftCollapsed) SetVideoLeftCollapsed(true);
            if (saved.InspectorCollapsed) SetVideoRightCollapsed(true);
            if (saved.BottomCollapsed) SetVideoBottomCollapsed(true);
        }
        finally { _applyingLayout = false; }
    }

    /// <summary>จำความกว้าง/ความสูงหลังผู้ใช้ลากเส้นแบ่งแผงเอง</summary>
    private void OnSplitterDragCompleted(GridSplitter? splitter)
    {
        // Sizes are recorded only for expanded panels with absolute sizes. This keeps a collapsed
        // panel's 22-pixel width or Auto height from overwriting the remembered size.
        if (splitter == VideoLeftSplitter && !_videoLeftCollapsed && VideoLeftCol.Width.IsAbsolute)
            _videoLeftWidth = Math.Clamp(VideoLeftCol.Width.Value, 200, 520);
        if (splitter == VideoRightSplitter && !_videoRightCollapsed && VideoRightCol.Width.IsAbsolute)
            _videoRightWidth = Math.Clamp(VideoRightCol.Width.Value, 280, 560);
        if (splitter == VideoBottomSplitter && !_videoBottomCollapsed && VideoBottomRow.Height.IsAbsolute)
            _videoBottomHeight = Math.Clamp(VideoBottomRow.Height.Value, 120, 480);
        // State is saved after any drag completion, even when the splitter matched none of the
        // three.
        RememberPanelState();
    }

    private void RememberPanelState()
    {
        // Skips saving during ApplyEditorLayout and until _videoUiReady is set, so early collapse
        // calls do not write to disk.
        if (_applyingLayout || !_videoUiReady) return;
        try
        {
            // Creates the data directory if it is absent. Any I/O or serialisation failure is only
            // logged.
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutPath)!);
            File.WriteAllText(LayoutPath, JsonSerializer.Serialize(new EditorLayoutState
            {
                LeftWidth = _videoLeftWidth,
                RightWidth = _videoRightWidth,
                BottomHeight = _videoBottomHeight,
                LeftCollapsed = _videoLeftCollapsed,
                InspectorCollapsed = _videoRightCollapsed,
                BottomCollapsed = _videoBottomCollapsed,
            }));
        }
        catch (Exception ex) { Log("layout save failed: " + ex.Message); }
    }

    /// <summary>แผงข้างต้องไม่กินพื้นที่คอลัมน์กลาง (*) จนหาย</summary>
    private void ClampVideoPanels()
    {
        // Side columns are shrunk so the star-sized centre keeps 320 pixels after two 5-pixel
        // handles. This is skipped while the grid is 100 pixels wide or less.
        var total = VideoBodyGrid.Bounds.Width;
        const double handles = 2 * 5, center = 320;
        if (total > 100)
        {
            var budget = total - handles - center;
            // A collapsed side counts as its 22-pixel strip.
            var left = _videoLeftCollapsed ? 22 : _videoLeftWidth;
            var right = _videoRightCollapsed ? 22 : _videoRightWidth;
            var over = left + right - budget;
            // The right panel gives way first, down to its 280 minimum, then the left down to 200.
            // Any overflow left after both minimums is accepted. Example: a total of 1000 gives a
            // budget of 670; left 300 plus right 500 is 130 over, so right becomes 370.
            if (over > 0 && !_videoRightCollapsed)
            {
                var shrink = Math.Min(over, right - 280);
                if (shrink > 0) { right -= shrink; over -= shrink; }
            }
            if (over > 0 && !_videoLeftCollapsed)
            {
                var shrink = Math.Min(over, left - 200);
                if (shrink > 0) left -= shrink;
            }
            // Columns are set to the computed widths whenever they differ by more than half a
            // pixel. A wider grid therefore restores the remembered widths, and the fields
            // themselves never change here.
            if (!_videoLeftCollapsed && Math.Abs(VideoLeftCol.Width.Value - left) > 0.5)
                VideoLeftCol.Width = new GridLength(left);
            if (!_videoRightCollapsed && Math.Abs(VideoRightCol.Width.Value - right) > 0.5)
                VideoRightCol.Width = new GridLength(right);
        }

        var workspaceHeight = VideoWorkspaceRoot.Bounds.Height;
        if (workspaceHeight < 100) return;
        // The bottom row's maximum leaves 36 + 5 + 220 pixels for the rest of the workspace, but
        // is never below 120. For example, a height of 700 allows 439.
        var maxBottom = Math.Max(120, workspaceHeight - 36 - 5 - 220);
        VideoBottomRow.MaxHeight = maxBottom;
        // MaxHeight is updated even while collapsed. Height is set only when expanded, using the
        // remembered height capped by maxBottom, without altering _videoBottomHeight.
        if (_videoBottomCollapsed) return;
        var wanted = Math.Min(_videoBottomHeight, maxBottom);
        if (Math.Abs(VideoBottomRow.Height.Value - wanted) > 0.5)
            VideoBottomRow.Height = new GridLength(wanted);
    }

    /// <summary>ปรับให้พอดีหน้าต่างครั้งแรก: แผงล่างไม่เกิน 25% ของความสูงหน้าต่าง</summary>
    private void FitLayoutToWindowOnce()
    {
        // Runs only once, after the owner window is visible and at least 300 pixels tall. Until
        // then, each workspace size change retries.
        if (_layoutFitted || _ctx.Owner is not { IsVisible: true } w || w.Bounds.Height < 300) return;
        _layoutFitted = true;
        // The target is a quarter of the window height, at least 120, and it can only lower the
        // remembered height. An 800-pixel window caps the bottom at 200, while a remembered 160 is
        // kept.
        var target = Math.Max(120, w.Bounds.Height * 0.25);
        if (_videoBottomHeight > target)
        {
            _videoBottomHeight = target;
            if (!_videoBottomCollapsed) VideoBottomRow.Height = new GridLength(target);
        }
        ClampVideoPanels();
    }

    /// <summary>
    /// Clamping is wired to both containers' size changes; the workspace handler tries the one-time
    /// fit first.
    /// </summary>
    private void HookPanelClamp()
    {
        VideoBodyGrid.SizeChanged += (_, _) => ClampVideoPanels();
        VideoWorkspaceRoot.SizeChanged += (_, _) =>
        {
            FitLayoutToWindowOnce();
            ClampVideoPanels();
        };
    }

    // Toggle buttons + reopen tabs collapse/expand the panels (CapCut/VS Code style)
    private void VideoToggleLeft_Click(object? sender, RoutedEventArgs e)
        => SetVideoLeftCollapsed(!_videoLeftCollapsed);
    private void VideoToggleRight_Click(object? sender, RoutedEventArgs e)
        => SetVideoRightCollapsed(!_videoRightCollapsed);
    private void VideoTimelineCollapse_Click(object? sender, RoutedEventArgs e)
        => SetVideoBottomCollapsed(!_videoBottomCollapsed);

    /// <summary>
    /// Collapsing drops MinWidth to 0 and shrinks the column to a 22-pixel strip that shows the
    /// reopen tab. Expanding restores the clamped remembered width, leaving _videoLeftWidth
    /// untouched.
    /// </summary>
    private void SetVideoLeftCollapsed(bool collapsed)
    {
        _videoLeftCollapsed = collapsed;
        VideoLeftCol.MinWidth = collapsed ? 0 : 200;
        VideoLeftCol.Width = collapsed ? new GridLength(22)
            : new GridLength(Math.Clamp(_videoLeftWidth, 200, 520));
        VideoLeftPanel.IsVisible = !collapsed;
        VideoLeftReopenTab.IsVisible = collapsed;
        VideoLeftSplitter.IsVisible = !collapsed;
        VideoToggleLeftButton.Opacity = collapsed ? 0.45 : 1;
        if (_videoUiReady) ClampVideoPanels();
        RememberPanelState();
    }
    /// <summary>
    /// Same pattern as the left panel, with the inspector, its reopen tab and a 280–560 range.
    /// </summary>
    private void SetVideoRightCollapsed(bool collapsed)
    {
        _videoRightCollapsed = collapsed;
        VideoRightCol.MinWidth = collapsed ? 0 : 280;
        VideoRightCol.Width = collapsed ? new GridLength(22)
            : new GridLength(Math.Clamp(_videoRightWidth, 280, 560));
        VideoInspector.IsVisible = !collapsed;
        VideoRightReopenTab.IsVisible = collapsed;
        VideoRightSplitter.IsVisible = !collapsed;
        VideoToggleRightButton.Opacity = collapsed ? 0.45 : 1;
        if (_videoUiReady) ClampVideoPanels();
        RememberPanelState();
    }
    /// <summary>
    /// Collapsing sets the bottom row to Auto and gives row 1 of the bottom grid zero height.
    /// Expanding restores the clamped remembered height and a star-sized row.
    /// </summary>
    private void SetVideoBottomCollapsed(bool collapsed)
    {
        _videoBottomCollapsed = collapsed;
        VideoBottomRow.MinHeight = collapsed ? 0 : 120;
        VideoBottomRow.Height = collapsed ? GridLength.Auto
            : new GridLength(Math.Clamp(_videoBottomHeight, 120, 480));
        VideoToggleBottomButton.Opacity = collapsed ? 0.45 : 1;
        VideoBottomSplitter.IsVisible = !collapsed;
        VideoBottomGrid.RowDefinitions[1].Height = collapsed
            ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        ToolTip.SetTip(VideoTimelineCollapseButton, collapsed ? "กางแผงล่าง" : "พับแผงล่าง");
        VideoTimelineCollapseIcon.Data = Geometry.Parse(collapsed
            ? "M7.41,15.41L12,10.83L16.59,15.41L18,14L12,8L6,14L7.41,15.41Z"
            : "M7.41,8.58L12,13.17L16.59,8.58L18,10L12,16L6,10L7.41,8.58Z");
        if (_videoUiReady) ClampVideoPanels();
        RememberPanelState();
    }

    /// <summary>
    /// Checks run in order and the first match wins: LicenseOverride if set; false when signed out;
    /// true for admin, ceo or superadmin roles (case-insensitive); then ILicenseInfo's flag; then
    /// the host's last-status limits; and finally its license features.
    /// </summary>
    private bool VideoLicenseOwned
    {
        get
        {
            if (LicenseOverride is { } forced) return forced;
            if (!_ctx.Host.Session.IsAuthenticated) return false;
            var role = _ctx.Host.Session.CurrentUser?.Role;
            if (!string.IsNullOrWhiteSpace(role)
                && (role.Equals("admin", StringComparison.OrdinalIgnoreCase)
                    || role.Equals("ceo", StringComparison.OrdinalIgnoreCase)
                    || role.Equals("superadmin", StringComparison.OrdinalIgnoreCase)))
                return true;
            if (_ctx.Get<ILicenseInfo>()?.OwnsVideoEditor == true) return true;
            var status = _ctx.Host.License.LastStatus;
            if (status?.Limits?.VideoEditor == true) return true;
            return status?.License?.Features?.VideoEditor == true;
        }
    }

    private void HookLicenseInfo()
    {
        var info = _ctx.Get<ILicenseInfo>();
        // Hooks each ILicenseInfo instance at most once. A newly registered instance is hooked as
        // well, and the chip is refreshed immediately.
        if (info is null || ReferenceEquals(info, _hookedLicenseInfo)) return;
        _hookedLicenseInfo = info;
        info.Changed += RefreshVideoLicenseChip;
        RefreshVideoLicenseChip();
    }

    private void OnServiceRegistered(Type type)
    {
        // Hooking updates chip controls, so it is posted to the UI thread instead of running on
        // the caller's thread.
        if (type == typeof(ILicenseInfo)) Dispatcher.UIThread.Post(HookLicenseInfo);
    }

    private async Task RefreshLicenseQuietlyAsync()
    {
        if (!_ctx.Host.Session.IsAuthenticated) return;
        var now = DateTime.UtcNow;
        // Refreshes are throttled to one per minute. The timestamp is set before awaiting, so
        // overlapping calls return early, and a failed refresh still counts.
        if (now - _licenseRefreshedAt < TimeSpan.FromMinutes(1)) return;
        _licenseRefreshedAt = DateTime.UtcNow;
        try
        {
            var info = _ctx.Get<ILicenseInfo>();
            // Prefers ILicenseInfo when it is registered, otherwise the host's license service.
            // The log line records which source was used.
            if (info is not null) await info.RefreshAsync();
            else await _ctx.Host.License.RefreshStatusAsync("video_mode");
            Log($"licence video_editor={VideoLicenseOwned} source={(_ctx.Get<ILicenseInfo>() is null ? "host" : "account-lane")}");
        }
        catch (Exception ex) { Log("licence refresh failed: " + ex.Message); }
        // The chip is redrawn whether the refresh succeeded or failed.
        RefreshVideoLicenseChip();
    }

    private void RefreshVideoLicenseChip()
    {
        if (VideoLicenseChipText is null) return;
        var owned = VideoLicenseOwned;
        VideoLicenseChipText.Text = owned ? "ไลเซนส์วีดีโอ: ซื้อแล้ว" : $"ไลเซนส์วีดีโอ: ยังไม่ซื้อ · {VideoLicensePriceThb}฿";
        VideoLicenseChipDot.Fill = Brush.Parse(owned ? "#34D399" : "#FACC15");
        ToolTip.SetTip(VideoLicenseChipButton, owned
            ? "ซื้อไลเซนส์จัดการวีดีโอแล้ว — ส่งออกได้เต็มความยาว ความละเอียดเต็ม ไม่ติดลายน้ำ"
            : $"ยังไม่ได้ซื้อไลเซนส์จัดการวีดีโอ ({VideoLicensePriceThb}฿ จ่ายครั้งเดียว ใช้ถาวร)\n"
              + $"ตอนนี้ส่งออกได้ {VideoFreeExportSec:0} วินาทีแรก · สูงสุด {VideoFreeMaxShortSide}p · ติดลายน้ำ\nกดเพื่อดูรายละเอียด");
    }

    private async void VideoLicenseChipButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!VideoLicenseOwned && _ctx.Host.Session.IsAuthenticated)
        {
            // Resetting the timestamp bypasses the one-minute throttle, so a click always
            // refetches before a purchase is offered.
            _licenseRefreshedAt = DateTime.MinValue; // กดเอง = ขอยอดใหม่แน่นอน
            await RefreshLicenseQuietlyAsync();
            // Counts how many click-triggered refreshes happened before a purchase offer; exposed
            // internally through the property below.
            LicenseRefreshesBeforeOffer++;
        }
        // Ownership is checked again after the refresh, so a purchase that just completed shows a
        // hint instead of the offer.
        if (VideoLicenseOwned)
        {
            _ctx.Shell.ShowHint("ไลเซนส์จัดการวีดีโอ", "ซื้อแล้ว — ส่งออกวีดีโอได้เต็มความยาว ความละเอียดเต็ม และไม่ติดลายน้ำ");
            return;
        }
        var confirmed = await ConfirmModalAsync(
            "ไลเซนส์จัดการวีดีโอ",
            $"ไลเซนส์จัดการวีดีโอ {VideoLicensePriceThb} บาท (จ่ายครั้งเดียว ใช้ถาวร)\n\n"
            + "ยังไม่ซื้อ ตอนนี้ใช้ได้แบบจำกัด:\n"
            + $"• ส่งออกได้แค่ {VideoFreeExportSec:0} วินาทีแรกของคลิป\n"
            + $"• ความละเอียดสูงสุด {VideoFreeMaxShortSide}p\n"
            + "• วีดีโอที่ส่งออกติดลายน้ำ\n\n"
            + "ซื้อแล้วปลดล็อกทั้งหมด (แก้ซับ ถอดเสียง แปลภาษา ใช้ได้ตามปกติอยู่แล้ว)",
            $"ซื้อ {VideoLicensePriceThb} บาท",
            false);
        if (!confirmed) return;
        await BuyVideoLicenseAsync();
    }

    internal int LicenseRefreshesBeforeOffer { get; private set; }

    /// <summary>ซื้อ "ไลเซนส์จัดการวีดีโอ": ใช้คำสั่ง account.buy-video-license-direct ถ้ามี
    /// ไม่เช่นนั้นสร้างคำสั่งซื้อเอง (QR พร้อมเพย์ หรือเปิดหน้าชำระเงินบนเว็บ)</summary>
    private async Task BuyVideoLicenseAsync()
    {
        if (!_ctx.Host.Session.IsAuthenticated)
        {
            ShowVideoError("ยังไม่ได้เข้าสู่ระบบ — กรุณาเข้าสู่ระบบก่อนซื้อไลเซนส์");
            return;
        }
        // If the shell lists the direct purchase command, the shell handles the whole purchase.
        // Both chips are then redrawn, and a false result is shown as an error.
        if (_ctx.Shell.Commands.Any(c => c.Item1 == BuyVideoLicenseDirectCommand))
        {
            Log("licence purchase → account.buy-video-license-direct");
            var ran = await _ctx.Shell.RunCommandAsync(BuyVideoLicenseDirectCommand);
            RefreshVideoLicenseChip();
            RefreshAsrChip();
            Log($"licence purchase returned ran={ran} owned={VideoLicenseOwned}");
            if (!ran)
                ShowVideoError("เริ่มการชำระเงินไม่สำเร็จ กรุณาลองใหม่อีกครั้ง");
            return;
        }
        var label = $"ไลเซนส์จัดการวีดีโอ ({VideoLicensePriceThb}฿ จ่ายครั้งเดียว)";
        try
        {
            ShowStageBusy("กำลังเตรียมการชำระเงิน…");
            CheckoutResponse resp;
            try
            {
                // Requests a feature checkout with the promptpay method and an app return URI. The
                // busy overlay is hidden in finally, whether the request succeeds or throws.
                resp = await _ctx.Host.ApiClient.CreateCheckoutAsync(
                    "feature", VideoLicenseFeatureId, null, "promptpay", "thaigametranslator://billing/return");
            }
            finally { HideStageBusy(); }
            Log($"licence checkout order={resp.OrderId} status={resp.Status} qr={(resp.QrCodeUri != null ? "yes" : "no")}");
            // A QR code takes priority. Otherwise an authorize URL is opened externally, with a
            // hint to click the chip again after paying. If neither is present, an error is shown.
            if (!string.IsNullOrEmpty(resp.QrCodeUri))
            {
                await ShowPromptPayAsync(resp, label);
            }
            else if (!string.IsNullOrEmpty(resp.AuthorizeUri))
            {
                OpenExternal(resp.AuthorizeUri);
                SetVideoProgress("เปิดหน้าชำระเงินแล้ว — จ่ายเสร็จกดชิป \"ไลเซนส์วีดีโอ\" อีกครั้งเพื่อตรวจสิทธิ์");
            }
            else
            {
                ShowVideoError("ระบบส่ง URL ชำระเงินมาว่าง — กรุณาติดต่อทีมงาน");
            }
        }
        catch (ThaiGameTranslator.Api.Exceptions.ApiException apiEx)
        {
            Log($"licence checkout_error code={apiEx.Code} status={apiEx.StatusCode} owned={IsAlreadyOwned(apiEx)} message={apiEx.Message}");
            // An already-owned error counts as success: license state is refreshed instead of
            // showing an error.
            if (IsAlreadyOwned(apiEx))
            {
                await RefreshVideoLicenseAfterPurchaseAsync(true);
                return;
            }
            ShowVideoError("เริ่มการชำระเงินไม่สำเร็จ กรุณาลองใหม่อีกครั้ง");
        }
        catch (Exception ex)
        {
            Log("licence checkout_error kind=" + ex.GetType().Name + " message=" + ex.Message);
            ShowVideoError("เริ่มการชำระเงินไม่สำเร็จ กรุณาลองใหม่อีกครั้ง");
        }
    }

    /// <summary>ตรวจว่าข้อผิดพลาดจาก API หมายถึงบัญชีนี้ซื้อไลเซนส์ไปแล้ว</summary>
    private static bool IsAlreadyOwned(ThaiGameTranslator.Api.Exceptions.ApiException ex)
    {
        // Ownership is detected by a matching error code, by any Details value containing that
        // code, or by a 400 response whose message contains one of two fixed Thai phrases.
        if (string.Equals(ex.Code, "FEATURE_ALREADY_OWNED", StringComparison.OrdinalIgnoreCase)) return true;
        if (ex.Details != null)
        {
            foreach (var kv in ex.Details)
                if (kv.Value.ToString().Contains("FEATURE_ALREADY_OWNED", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return ex.StatusCode == 400
               && (ex.Message.Contains("ซื้อไลเซนส์นี้ไปแล้ว", StringComparison.Ordinal)
                   || ex.Message.Contains("ใช้ฟีเจอร์นี้ได้อยู่แล้ว", StringComparison.Ordinal));
    }
}
