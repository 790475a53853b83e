/*
 * Manages a clip's subtitle timeline labels, the foreground "text-behind" layer, the background
 * mode and voice-over audio for the video editor. Loading a clip points `_textBehindMaskPath` at
 * that clip's sidecar mask. `RenderTextBehindMaskAsync` fills that mask with either the SAM 2.1
 * tool or Apple Vision, then turns the text-behind toggle on and refreshes the preview.
 * `_textBehindOn`, `_maskRendering`, `_maskCts` and the project's background and layer-order
 * fields are shared by the toggle handlers, `BurnMaskPath` and the foreground layer row.
 * Voice-over generation sends one TTS request per cue and writes each reply to a file, while the
 * recording handlers only decide whether to stop, refuse, start a new cue or record over the
 * selected one.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Shell;
using System.Diagnostics;
using Avalonia.Input;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Returns just the styled text when `showPill` is false; otherwise it returns a horizontal row
    /// with a style badge in front of the text. Font weight, slant and colour come from `cueStyle`,
    /// and `globalStyle` and `presets` are used only for the badge's label.
    /// </summary>
    private static Control BuildTimelineCueLabel(
        SubtitleCue cue, SubtitleStyle cueStyle, bool showPill, SubtitleStyle globalStyle, IReadOnlyList<SubtitlePreset> presets)
    {
        // Character-ellipsis trimming keeps a long cue on its single timeline row instead of
        // letting it wrap or overflow the row height.
        var text = new TextBlock
        {
            Text = SubtitleEditor.JoinManualLines(cue.Text),
            FontSize = 11,
            FontWeight = cueStyle.Bold ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal,
            FontStyle = cueStyle.Italic ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal,
            Foreground = new SolidColorBrush(ParseColor(cueStyle.TextColor)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        // Without the pill, no override or preset information is shown, only the text in the cue's
        // resolved style.
        if (!showPill)
        {
            return text;
        }

        // The badge is filled with the cue's highlight colour, and `ContrastTextFor` picks the
        // label colour from that same highlight so the label stays readable on any fill.
        var pill = new Border
        {
            Background = new SolidColorBrush(ParseColor(cueStyle.HighlightColor)),
            Padding = new Avalonia.Thickness(4, 0),
            CornerRadius = new Avalonia.CornerRadius(3),
            Margin = new Avalonia.Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            // Overridden cues stand out; the rest stay quiet so the timeline doesn't compete with the preview.
            Opacity = SubtitleCueFx.HasOverride(cue) ? 1 : 0.6,
            Child = new TextBlock
            {
                Text = SubtitleCueFx.LabelThai(globalStyle, cue, presets),
                FontSize = 9.5,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = new SolidColorBrush(ParseColor(ContrastTextFor(cueStyle.HighlightColor))),
            },
        };

        // The pill is added before the text, so the badge always sits at the left of the label.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { pill, text },
        };
    }

    // ---------------------------------------------------------------- text-behind mask

    private double TextBehindFeather() => VideoMaskFeatherSlider?.Value ?? 2;

    /// <summary>A finished mask exists for the open clip (independent of whether the toggle is on).</summary>
    private bool TextBehindMaskReady()
        => _textBehindMaskPath != null && Sam2MaskTool.IsReady(_textBehindMaskPath);

    /// <summary>The picker's current background mode — Original whenever there is no finished mask.</summary>
    private VideoBackgroundMode SelectedBackgroundMode()
        => TextBehindMaskReady() ? VideoTag(VideoBgModeComboBox, VideoBackgroundMode.Keep) : VideoBackgroundMode.Keep;

    /// <summary>The mask to burn: null while the toggle is off unless a background effect asked for it.</summary>
    private string? BurnMaskPath()
        => TextBehindMaskReady() && (_textBehindOn || SelectedBackgroundMode() != VideoBackgroundMode.Keep)
            ? _textBehindMaskPath
            : null;

    /// <summary>The open clip changed: forget any previous mask and point at this clip's sidecar.</summary>
    private void OnVideoLoadedForMask()
    {
        // Any render still running for the previous clip is signalled to stop before the mask path
        // is replaced.
        CancelMaskRender();
        // Only the sidecar path is stored here. Whether a finished mask exists is checked later by
        // `IsReady`, so a clip rendered in an earlier session shows as ready at once.
        _textBehindMaskPath = _videoPath == null ? null : Sam2MaskTool.MaskPathFor(_videoPath);
        _maskProxyCount = 0;
        // NaN compares unequal to every number, so the stored feather can never match a real
        // slider value after a clip change.
        _maskProxyFeather = double.NaN;
        ClearProxyCache();
        RefreshTextBehindUi();
    }

    private void VideoBgMode_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection events raised while the view is still being built are ignored.
        if (!_videoUiReady)
        {
            return;
        }

        // Index 0 is the only entry allowed without a finished mask. The handler leaves the combo
        // as it is and does not touch the project; `SelectedBackgroundMode` still reports Keep,
        // because it ignores the combo until a mask exists.
        if (!TextBehindMaskReady() && VideoBgModeComboBox.SelectedIndex > 0)
        {
            SetVideoProgress($"ต้องหาวัตถุด้วย {MaskEngineLabel} ให้เสร็จก่อน (ติ๊ก “ซ้อนเลเยอร์”) แล้วจึงลบพื้นหลังได้");
            return;
        }

        // With a mask ready, this is the tag of the chosen combo item; Keep is the fallback.
        var mode = SelectedBackgroundMode();
        if (_videoProject is not null)
        {
            // Storing the mode on the project lets it survive beyond this view's combo state. The
            // preview is queued whether or not a project is open.
            _videoProject.Background = mode;
        }
        QueueLivePreview();
        SetVideoProgress(mode switch
        {
            VideoBackgroundMode.Black => "ลบพื้นหลังแล้ว — เหลือวัตถุบนพื้นดำ (มีผลทั้งพรีวิวและไฟล์ที่ส่งออก)",
            VideoBackgroundMode.White => "ลบพื้นหลังแล้ว — เหลือวัตถุบนพื้นขาว",
            VideoBackgroundMode.Blur => "เบลอพื้นหลังแล้ว — วัตถุยังคมชัด",
            _ => "คงพื้นหลังเดิม",
        });
    }

    private void RefreshTextBehindUi()
    {
        // The status text block can be null before the controls are built, and the method does
        // nothing then.
        if (VideoMaskStatus == null)
        {
            return;
        }

        var ready = TextBehindMaskReady();
        VideoBgModeComboBox.IsEnabled = ready;
        // Without a mask, a previously chosen non-first entry is forced back to the first one, so
        // the disabled combo never shows an effect that cannot be applied.
        if (!ready && VideoBgModeComboBox.SelectedIndex > 0)
        {
            VideoBgModeComboBox.SelectedIndex = 0;
        }
        var tools = Sam2MaskTool.Locate();
        // The status is chosen in this order: no clip, then mask ready (toggle on or off), then
        // neither SAM tools nor Apple Vision available, then a render prompt. Because `+` binds
        // tighter than `?:`, the Apple Vision note is appended only to that last prompt. For
        // example, with no SAM tools, Vision supported and the toggle off, the status is the "not
        // rendered" prompt followed by the Vision note.
        VideoMaskStatus.Text = _videoPath == null
            ? "วางคลิปก่อน"
            : ready
                ? _textBehindOn
                    ? "พร้อมแล้ว — ซับอยู่หลังวัตถุทั้งตอนเล่น ตอนหยุด และตอนส่งออก"
                    : "Render ไว้แล้ว — ติ๊กเปิดใช้ได้เลย"
                : (tools == null && !Services.Video.MacForegroundMask.IsSupported)
                    ? $"ยังไม่ได้ติดตั้งตัวช่วย SAM 2.1 บนเครื่องนี้ — กด Render เพื่อดูวิธีติดตั้ง"
                    : (_textBehindOn
                        ? $"ต้องกด Render {MaskEngineLabel} ก่อน (ครั้งเดียวต่อคลิป) — ระหว่างนี้ซับยังอยู่หน้าภาพ"
                        : "ยังไม่ได้ Render — กดปุ่มด้านบนครั้งเดียวต่อคลิป")
                        + (tools == null
                            ? " · บน Mac หาวัตถุด้วย Apple Vision ทีละเฟรม (ในเครื่อง ไม่ต้องติดตั้งเพิ่ม)"
                            : string.Empty);
        // Once a mask exists, the button reads as a re-render of the same clip.
        VideoRenderMaskButton.Content = ready ? $"Render {MaskEngineLabel} ใหม่" : $"Render {MaskEngineLabel}";
        VideoMaskFeatherLabel.Text = $"ความนุ่มของขอบ {TextBehindFeather():0} px";
    }

    private void VideoTextBehind_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_videoUiReady)
        {
            return;
        }

        // Only an explicit `true` counts as on; an unchecked or indeterminate box turns
        // text-behind off.
        _textBehindOn = VideoTextBehindCheck.IsChecked == true;
        RefreshTextBehindUi();
        if (_videoProject is not null)
        {
            // The cue grid is rebuilt with the current selection kept, so it follows the new
            // toggle state.
            RefreshVideoCueGrid(_videoSelectedCue, false);
        }

        QueueLivePreview();
    }

    private void VideoMaskFeather_Changed(
        object? sender, global::Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The label is updated even before the view is ready, because only a null check guards it.
        if (VideoMaskFeatherLabel != null)
        {
            VideoMaskFeatherLabel.Text = $"ความนุ่มของขอบ {TextBehindFeather():0} px";
        }
        // Already baked? Re-preview instantly with the wider feather — no full-clip re-render needed.
        if (_videoUiReady && BurnMaskPath() != null)
        {
            QueueLivePreview();
        }
    }

    private async void VideoRenderMask_Click(object? sender, RoutedEventArgs e)
    {
        // The `async void` wrapper exists only to fit the click event; all the work and its error
        // handling live in `RenderTextBehindMaskAsync`.
        await RenderTextBehindMaskAsync();
    }

    private async void VideoLayerSam_Changed(object? sender, RoutedEventArgs e)
    {
        if (!_videoUiReady)
        {
            return;
        }

        // Unticking the layer turns text-behind off but keeps `_textBehindMaskPath` and the file,
        // so ticking it again can reuse the mask without a render.
        if (VideoLayerSamCheckBox.IsChecked != true)
        {
            VideoTextBehindCheck.IsChecked = false;
            _textBehindOn = false;
            RefreshTextBehindUi();
            if (_videoProject is not null)
            {
                RefreshVideoCueGrid(_videoSelectedCue, false);
            }

            QueueLivePreview();
            SetVideoProgress("ปิดเลเยอร์ฉากหน้าแล้ว — ซับอยู่หน้าภาพตามปกติ (ของที่หาไว้ยังเก็บอยู่ ติ๊กกลับได้ทันที)");
            return;
        }

        // With no clip loaded, the tick is left in place and this handler only shows a message.
        if (_videoPath == null)
        {
            SetVideoProgress("ติ๊กไว้แล้ว — จะซ้อนเลเยอร์ให้หลังเลือกไฟล์วีดีโอ");
            return;
        }

        // While another video job or a mask render is running, this handler likewise only shows a
        // message and starts nothing.
        if (_videoBusy || _maskRendering)
        {
            SetVideoProgress("ติ๊กไว้แล้ว — จะซ้อนเลเยอร์ให้เมื่องานที่ทำอยู่เสร็จ");
            return;
        }

        await MaybeRenderSamLayerAsync();
    }

    private async Task MaybeRenderSamLayerAsync()
    {
        if (VideoLayerSamCheckBox.IsChecked != true)
        {
            return;
        }

        // An existing finished mask is reused. The toggle is switched on directly and no render is
        // started.
        if (TextBehindMaskReady())
        {
            VideoTextBehindCheck.IsChecked = true;
            _textBehindOn = true;
            RefreshTextBehindUi();
            RefreshVideoCueGrid(_videoSelectedCue, false);
            return;
        }

        SetVideoProgress($"กำลังซ้อนเลเยอร์ฉากหน้า ({MaskEngineLabel}) — หาคน/สัตว์/สิ่งของทั้งคลิป...");
        await RenderTextBehindMaskAsync();
    }

    private async Task RenderTextBehindMaskAsync()
    {
        if (_videoPath == null || _textBehindMaskPath == null)
        {
            SetVideoProgress("วางคลิปก่อน");
            return;
        }

        // `_maskRendering` is set before the first await below, so a second click during a render
        // lands here instead of starting another one.
        if (_maskRendering)
        {
            SetVideoProgress("กำลังซ้อนเลเยอร์ฉากหน้าอยู่แล้ว…");
            return;
        }

        ApplyMaskEngineLabels();
        // The SAM tools are preferred whenever they are found. Apple Vision is used only when they
        // are missing, Vision is supported, ffmpeg was located and `_videoSource` is set.
        var tools = Sam2MaskTool.Locate();
        var ffmpeg = FfmpegTool.Locate();
        var useApple = tools == null && Services.Video.MacForegroundMask.IsSupported
                       && ffmpeg != null && _videoSource != null;
        // With neither engine available, the user gets the install hint and the layer tick is
        // cleared, so the UI does not claim a layer that cannot be built.
        if (tools == null && !useApple)
        {
            _ctx.Shell.ShowHint(
                "ต้องติดตั้งตัวช่วย SAM 2.1 ก่อน",
                Sam2MaskTool.MissingMessage);
            VideoLayerSamCheckBox.IsChecked = false;
            return;
        }

        // The old source is cancelled before it is disposed; `CancelMaskRender` would otherwise
        // meet a disposed source and swallow the exception.
        CancelMaskRender();
        _maskCts?.Dispose();
        _maskCts = new CancellationTokenSource();
        var token = _maskCts.Token;
        _maskRendering = true;
        SetMaskBusy(true);
        var engine = useApple ? VisionEngineLabel : SamEngineLabel;
        ShowStageBusy($"กำลังซ้อนเลเยอร์ฉากหน้า ({engine})…", 0d);
        var sw = Stopwatch.StartNew();
        // `Progress<T>` captures the synchronization context of the thread that creates it, so
        // these control updates run there. A fraction of 0.25 shows as 25 on both bars.
        var progress = new Progress<(double Fraction, string Message)>(p =>
        {
            VideoMaskProgress.Value = p.Fraction * 100;
            VideoMaskStatus.Text = p.Message;
            ShowStageBusy($"กำลังซ้อนเลเยอร์ฉากหน้า ({engine})…", p.Fraction * 100);
        });
        try
        {
            Log($"text-behind render start src={_videoPath} engine={(useApple ? "apple-vision" : "sam2")}");
            if (useApple)
            {
                await Services.Video.MacForegroundMask.RunAsync(
                    ffmpeg!, _videoSource!, _videoPath, _textBehindMaskPath, progress, Log, token);
            }
            else
            {
                // The SAM helper runs as a separate process, and adding ffmpeg's folder to PATH
                // here lets that process find ffmpeg.
                if (ffmpeg is not null)
                {
                    EnsureOnProcessPath(Path.GetDirectoryName(ffmpeg.Ffmpeg));
                }
                await Sam2MaskTool.RunAsync(tools!, _videoPath, _textBehindMaskPath, progress, token);
            }
            // Text-behind is switched on only after the engine finishes without an exception.
            VideoTextBehindCheck.IsChecked = true;
            _textBehindOn = true;
            RefreshTextBehindUi();
            VideoMaskStatus.Text = $"เสร็จใน {sw.Elapsed.TotalSeconds:0} วิ — ซับอยู่หลังวัตถุแล้ว";
            SetVideoProgress(
                $"ซ้อนเลเยอร์ฉากหน้าเสร็จแล้ว ({sw.Elapsed.TotalSeconds:0} วิ) — ซับอยู่หลังคน/สัตว์/สิ่งของ ทั้งตอนเล่นและตอนส่งออก");
            RefreshVideoCueGrid(_videoSelectedCue, false);
            QueueLivePreview();
        }
        catch (OperationCanceledException)
        {
            // On cancellation the toggle and any earlier mask are left as they were.
            VideoMaskStatus.Text = "ยกเลิกแล้ว";
            SetVideoProgress("ยกเลิกการซ้อนเลเยอร์ฉากหน้าแล้ว");
        }
        catch (Exception ex)
        {
            Log($"text-behind render failed: {ex.Message}");
            // On failure the engine error is shown to the user and the status is rebuilt from the
            // current mask state.
            _ctx.Shell.ShowHint($"Render {engine} ไม่สำเร็จ", ex.Message);
            RefreshTextBehindUi();
        }
        finally
        {
            // The `finally` block always releases the re-entry flag and the busy UI, whatever the
            // outcome. The source itself is only disposed when the next render starts.
            _maskRendering = false;
            HideStageBusy();
            SetMaskBusy(false);
        }
    }

    /// <summary>ทำให้ subprocess (python/open) เห็น ffmpeg ที่อยู่ใน .app หรือ Homebrew — macOS ไม่ให้ PATH จาก Finder มาด้วย.</summary>
    internal static void EnsureOnProcessPath(string? dir)
    {
        // Entries are split on ':' and compared ordinally, so `dir` is added at most once.
        // Appending keeps existing entries first. For example, "/usr/bin:/bin" plus
        // "/opt/homebrew/bin" becomes "/usr/bin:/bin:/opt/homebrew/bin", and an empty PATH becomes
        // just `dir`. The change affects only this process and child processes started after it.
        if (string.IsNullOrEmpty(dir))
        {
            return;
        }
        var current = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var parts = current.Split(':');
        if (parts.Contains(dir, StringComparer.Ordinal))
        {
            return;
        }
        Environment.SetEnvironmentVariable("PATH", current.Length == 0 ? dir : current + ":" + dir);
    }

    private void VideoCancelMask_Click(object? sender, RoutedEventArgs e)
    {
        CancelMaskRender();
    }

    private void CancelMaskRender()
    {
        try
        {
            // `_maskCts` may already be disposed by the next render's setup. Cancelling a disposed
            // source throws `ObjectDisposedException`, which is swallowed because nothing is left
            // to stop.
            _maskCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // ignored
        }
    }

    private void SetMaskBusy(bool busy)
    {
        // The render button is disabled while the cancel button and the progress bar are shown,
        // and the bar restarts at 0 for each render.
        VideoRenderMaskButton.IsEnabled = !busy;
        VideoCancelMaskButton.IsVisible = busy;
        VideoMaskProgress.IsVisible = busy;
        if (busy)
        {
            VideoMaskProgress.Value = 0;
        }
    }

    /// <summary>
    /// แถบ «เลเยอร์ฉากหน้า» บนไทม์ไลน์.
    /// มันไม่ใช่ซับ จึงมีแทร็กของตัวเอง — วัตถุที่หุ่น SAM หาได้ (คน/สัตว์/สิ่งของทุกอย่าง) บังตัวหนังสือ.
    /// </summary>
    private Control BuildForegroundLayerRow(double totalSec, double px, double width)
    {
        // The row uses the same label-column width and row height as the other tracks, so the
        // block lines up with the cue rows.
        var row = new Grid { Height = TimelineRowHeight, Margin = new Avalonia.Thickness(0, 0, 0, 4) };
        row.ColumnDefinitions = new ColumnDefinitions($"{TimelineLabelWidth},Auto");

        // With no project open, the foreground is treated as sitting above the subtitles.
        var foregroundAboveSubtitles = _videoProject?.ForegroundAboveSubtitles ?? true;
        // Only one move action is non-null at a time: the one that would change the current order.
        // The other arrow therefore has nothing to run.
        var label = BuildLayerLabel(
            LayerName(LayerKind.Foreground, null),
            true,
            1.0,
            foregroundAboveSubtitles ? null : () => MoveForegroundLayer(true),
            foregroundAboveSubtitles ? () => MoveForegroundLayer(false) : null,
            "ย้ายฉากหน้าขึ้นเหนือซับ (วัตถุบังตัวหนังสือ)",
            "ย้ายฉากหน้าลงใต้ซับ (ตัวหนังสืออยู่หน้าสุด)");
        HookLayerLabelDrag(label, LayerKind.Foreground, null);
        row.Children.Add(label);

        var canvas = new Canvas { Width = width, Height = TimelineRowHeight };
        // The block spans the whole clip at `px` per second with a 6-pixel minimum. For example,
        // 90 s at 4 px gives 360 px, and 1 s at 2 px is raised to 6 px.
        var block = new Border
        {
            Width = Math.Max(6, totalSec * px),
            Height = 24,
            CornerRadius = new Avalonia.CornerRadius(4),
            Background = new SolidColorBrush(Color.Parse("#22D3EE"), 0.22),
            BorderBrush = Brush.Parse("#22D3EE"),
            BorderThickness = new Avalonia.Thickness(1),
            Padding = new Avalonia.Thickness(6, 0),
            Child = new TextBlock
            {
                Text = "เลเยอร์ฉากหน้า — คน / สัตว์ / สิ่งของ บังซับทุกภาษา (บนสุด)",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            },
        };
        ToolTip.SetTip(block,
            $"เลเยอร์บนสุด: วัตถุที่ {MaskEngineLabel} ตรวจพบจะบังซับทุกภาษา · ปิด/เปิดได้ที่แท็บจัดเฟรม");
        Canvas.SetTop(block, 3);
        canvas.Children.Add(block);
        Grid.SetColumn(canvas, 1);
        row.Children.Add(canvas);
        return row;
    }

    private void MoveForegroundLayer(bool above)
    {
        if (_videoProject == null)
        {
            return;
        }

        // Moving the layer below the subtitles always turns text-behind off. Moving it above turns
        // text-behind on only if a finished mask exists.
        _videoProject.ForegroundAboveSubtitles = above;
        _textBehindOn = above && TextBehindMaskReady();
        VideoTextBehindCheck.IsChecked = _textBehindOn;
        RefreshVideoCueGrid(_videoSelectedCue, false);
        QueueLivePreview();
    }

    private double AudioPlayheadSec => _videoPlayheadSec ?? _previewAtSec ?? 0d;

    /// <summary>
    /// "wav" is tested before "ogg". A null or unrecognised MIME type falls back to ".mp3", so
    /// "audio/x-wav" gives ".wav" and "audio/mpeg" gives ".mp3".
    /// </summary>
    private static string ExtensionForMime(string? mime)
    {
        var value = (mime ?? string.Empty).ToLowerInvariant();
        return value.Contains("wav") ? ".wav" : value.Contains("ogg") ? ".ogg" : ".mp3";
    }

    private static string Bcp47For(string lang)
    {
        // A null input is treated as Thai. Unlisted codes pass through lowercased, so "FR" becomes
        // "fr".
        var code = (lang ?? "th").ToLowerInvariant();
        return code switch
        {
            "th" => "th-TH",
            "en" => "en-US",
            "ja" => "ja-JP",
            "zh" or "cmn" => "cmn-CN",
            "ko" => "ko-KR",
            _ => code,
        };
    }

    /// <summary>
    /// เจนเสียงพากย์ (TTS) ให้ทุกท่อนของ track ที่ยังไม่มีเสียง — ถามยืนยัน<em>ก่อน</em>ทุกครั้ง.
    /// </summary>
    private async Task GenerateVoiceForTrackAsync(SubtitleTrack track)
    {
        if (RefuseWhileBusy("tts"))
        {
            return;
        }
        if (!_ctx.Host.Session.IsAuthenticated)
        {
            ShowVideoError("ยังไม่ได้เข้าสู่ระบบ — เจนเสียงต้องใช้บริการหลังบ้าน");
            return;
        }

        // Only cues with text and no voice file are processed, so running this again skips cues
        // that are already voiced and charges nothing for them.
        var todo = track.Cues.Where(c => !string.IsNullOrWhiteSpace(c.Text) && string.IsNullOrWhiteSpace(c.VoiceAudioPath)).ToList();
        if (todo.Count == 0)
        {
            _ctx.Shell.ShowHint("เสียงพากย์", $"ทุกท่อนของ “{track.DisplayName}” มีเสียงแล้ว ถ้าต้องการเจนใหม่ ให้กด “ล้างเสียงพากย์” ก่อน");
            return;
        }

        // The character estimate is the sum of `Text.Length`, which counts UTF-16 units rather
        // than visible characters.
        var totalChars = todo.Sum(c => c.Text.Length);
        var confirmed = await ConfirmModalAsync(
            "เจนเสียงพากย์จากซับ",
            $"เจนเสียงพากย์ภาษา “{track.DisplayName}” จำนวน {todo.Count} ท่อน (~{totalChars:N0} ตัวอักษร)\n\n"
            + "ใช้บริการเสียงบนคลาวด์ มีค่าบริการตามจำนวนตัวอักษรจริง\n"
            + "ท่อนที่มีเสียงอยู่แล้วจะถูกข้าม ไม่คิดซ้ำ",
            "เริ่มเจนเสียง",
            danger: false);
        if (!confirmed)
        {
            return;
        }
        // ถามเสร็จ re-check: ระหว่างที่ modal เปิดอยู่ งานอื่น (mask/preview) อาจเพิ่งเริ่ม
        if (RefuseWhileBusy("tts"))
        {
            return;
        }

        SetVideoBusy(true);
        var dir = VoiceDir(_videoProject?.Name ?? "project");
        var lang = Bcp47For(track.LanguageCode);
        int done = 0, failed = 0;
        double credits = 0;
        try
        {
            // A single token covers the whole loop, and it is checked before each cue as well as
            // passed to each request and write.
            var token = _videoCts!.Token;
            foreach (var cue in todo)
            {
                token.ThrowIfCancellationRequested();
                // Progress is measured before each cue is processed. For example, 3 of 12 done
                // shows 25.
                ShowStageBusy($"กำลังเจนเสียงพากย์ {track.DisplayName}…", done * 100d / todo.Count);
                VideoProgressBar.Value = done * 100d / todo.Count;
                try
                {
                    // The voice override is read again for every cue, and a blank value means no
                    // override.
                    var voiceOverride = Environment.GetEnvironmentVariable("TGT_TTS_VOICE");
                    if (string.IsNullOrWhiteSpace(voiceOverride))
                    {
                        voiceOverride = null;
                    }
                    var resp = await _ctx.Host.ApiClient.SynthesizeTtsAsync(
                        new TtsSynthesizeRequest(cue.Text, voiceOverride, null, "chirp", "female", lang), token);
                    // A reply that is not ok, or that has no audio, counts as a failure and the
                    // loop moves on to the next cue.
                    if (!resp.Ok || string.IsNullOrEmpty(resp.AudioBase64))
                    {
                        failed++;
                        continue;
                    }
                    // Each file is named from the language code and the cue start in rounded
                    // milliseconds. For example, a "th" cue at 12.3456 s with an MP3 reply becomes
                    // "th-12346.mp3".
                    var path = Path.Combine(dir, $"{track.LanguageCode}-{(int)Math.Round(cue.StartSec * 1000)}{ExtensionForMime(resp.Mime)}");
                    await File.WriteAllBytesAsync(path, Convert.FromBase64String(resp.AudioBase64), token);
                    // The path is recorded only after the write succeeds, so a failed write leaves
                    // the cue without audio and it is retried on the next run.
                    cue.VoiceAudioPath = path;
                    cue.VoiceSource = "tts";
                    credits += resp.CreditsCharged;
                    done++;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it stops the whole loop instead of counting as
                    // one failed cue.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error for a single cue is logged with its start time and the loop
                    // continues.
                    failed++;
                    Log($"tts failed at {cue.StartSec:0.00}s: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cues finished before cancellation keep their audio.
            SetVideoProgress("ยกเลิกการเจนเสียงแล้ว");
        }
        finally
        {
            HideStageBusy();
            SetVideoBusy(false);
        }

        // These steps run after cancellation too, so the grid, credit balance and log reflect
        // whatever was actually produced. The credit refresh is started without being awaited.
        RefreshVideoCueGrid(_videoSelectedCue, false);
        _ = _ctx.Shell.RefreshCreditsAsync();
        Log($"tts track={track.LanguageCode} done={done} failed={failed} credits={credits:0.##}");
        SetVideoProgress(failed == 0
            ? $"เจนเสียงพากย์เสร็จแล้ว — {done} ท่อน • ใช้ {credits:0.##} เครดิต"
            : $"เจนเสียงพากย์ {done} ท่อน (ล้มเหลว {failed}) • ใช้ {credits:0.##} เครดิต");
    }

    /// <summary>ลบเสียงพากย์ของ track ที่เลือก (ไฟล์ใน cache + อ้างอิง) — ไม่ยุ่งของ track อื่น.</summary>
    private void ClearVoiceForTrack(SubtitleTrack track)
    {
        var cleared = 0;
        foreach (var cue in track.Cues)
        {
            if (string.IsNullOrWhiteSpace(cue.VoiceAudioPath))
            {
                continue;
            }
            // The file is deleted and the reference is cleared and counted regardless of the
            // delete's outcome.
            TryDelete(cue.VoiceAudioPath);
            cue.VoiceAudioPath = null;
            cue.VoiceSource = null;
            cleared++;
        }

        RefreshVideoCueGrid(_videoSelectedCue, false);
        SetVideoProgress($"ล้างเสียงพากย์ของ “{track.DisplayName}” แล้ว {cleared} ท่อน");
    }

    // ------------------------------------------------- recording

    private async void VideoCueRecordButton_Click(object? sender, RoutedEventArgs e)
    {
        // When a recording is already running, the same button stops it.
        if (_voiceRecorder != null)
        {
            StopVoiceRecording();
            return;
        }

        if (RefuseRecordingWhileBusy())
        {
            return;
        }
        // The recorder and busy state are checked again after the permission await, because either
        // may have changed while it was pending.
        if (!await EnsureMicrophoneForRecordingAsync() || _voiceRecorder != null || RefuseRecordingWhileBusy())
        {
            return;
        }

        var editing = SelectedCue();
        if (editing is null)
        {
            // With no cue selected, the button falls back to recording a new cue.
            StartNewCueRecording();
            return;
        }
        // The progress message appears only if the recording actually started.
        if (StartVoiceRecording(editing, false))
        {
            SetVideoProgress($"กำลังอัดเสียงท่อน {SrtSubtitleWriter.Timecode(editing.StartSec)} — กดซ้ำเพื่อหยุด");
        }
    }

    /// <summary>อัดท่อนใหม่ — ไม่เขียนทับท่อนที่เลือกไว้.</summary>
    private async void VideoRecordNewCueButton_Click(object? sender, RoutedEventArgs e)
    {
        // This button follows the same stop, busy and permission rules as the cue record button,
        // but it always starts a new cue and never records over the selected one.
        if (_voiceRecorder != null)
        {
            StopVoiceRecording();
            return;
        }

        if (RefuseRecordingWhileBusy())
        {
            return;
        }
        if (!await EnsureMicrophoneForRecordingAsync() || _voiceRecorder != null || RefuseRecordingWhileBusy())
        {
            return;
        }
        StartNewCueRecording();
    }

    // ------------------------------------------------- testing seams

    /// <summary>ทดสอบ: แทน «สถานะสิทธิ์» ไมโครโฟนที่ระบบอ่านได้.</summary>
    internal Func<ThaiGameTranslator.Mac.Services.MacPermissionState>? MicrophoneStateForTest { get; set; }

    /// <summary>ทดสอบ: แทนการขอสิทธิ์ไมโครโฟน.</summary>
    internal Func<Task<bool>>? RequestMicrophoneForTest { get; set; }

    /// <summary>ทดสอบ: แทนการเปิดหน้าตั้งค่าสิทธิ์ไมโครโฟน.</summary>
    internal Action? OpenMicrophoneSettingsForTest { get; set; }
}
