using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac;

public sealed partial class MainWindow : Window, IShell, IShellNotifier
{
    /// <summary>Reads the download panel as the strings a player sees — the task text blocks AND the pause/resume/cancel labels.</summary>
    internal IReadOnlyList<string> DownloadPanelRows =>
        ShellDownloadPanelBody.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? string.Empty)
            .Concat(ShellDownloadPanelBody.GetLogicalDescendants().OfType<Button>().Select(b => "[" + b.Content + "]"))
            .ToList();

    /// <summary>One row per download, rebuilt on every tick: name, status, a progress bar, percent/speed/ETA and the per-task controls.</summary>
    private void RenderDownloadPanel()
    {
        Button Mini(string text, System.Action run)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Avalonia.Thickness(8, 3),
                Margin = new Avalonia.Thickness(4, 0, 0, 0),
                FontSize = 12,
                Classes = { "chip" },
            };
            button.Click += (_, _) => run();
            return button;
        }

        // Rows are rebuilt from scratch each time, so controls keep no state between renders.
        ShellDownloadPanelBody.Children.Clear();
        // With no download service the panel stays empty rather than failing.
        if (_downloads == null) return;

        foreach (var task in _downloads.Tasks)
        {
            // Captures the task per row so each button's lambda acts on its own download.
            var t = task;
            var row = new StackPanel();
            var bar = new DockPanel();
            var status = new TextBlock { Text = t.StatusText, FontSize = 11, Foreground = Brush.Parse("#94A3B8") };
            DockPanel.SetDock(status, Dock.Right);
            bar.Children.Add(status);
            bar.Children.Add(new TextBlock { Text = t.Name, FontWeight = FontWeight.SemiBold, FontSize = 13, Foreground = Brush.Parse("#E2E8F0") });
            row.Children.Add(bar);

            row.Children.Add(new ProgressBar
            {
                Height = 8,
                MinHeight = 8,
                Margin = new Avalonia.Thickness(0, 6),
                Minimum = 0,
                Maximum = 100,
                Value = t.Percent,
                IsIndeterminate = t.Status == MacDownloadStatus.Verifying,
                Background = Brush.Parse("#0B1020"),
                Foreground = Brush.Parse("#22D3EE"),
            });

            var actions = new DockPanel();
            var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            DockPanel.SetDock(buttons, Dock.Right);
            // Buttons call through _downloads? because the field may be null by the time the
            // player clicks a row built earlier.
            if (t.CanPause) buttons.Children.Add(Mini("หยุด", () => _downloads?.Pause(t)));
            if (t.CanResume) buttons.Children.Add(Mini("ต่อ", () => _downloads?.Resume(t)));
            // Cancel is offered in every state; pause and resume appear only when the task allows
            // them.
            buttons.Children.Add(Mini("ยกเลิก", () => _downloads?.Cancel(t)));
            actions.Children.Add(buttons);
            actions.Children.Add(new TextBlock { Text = $"{t.ProgressText}  •  {t.RateText}  •  เหลือ {t.EtaText}", FontSize = 11, Foreground = Brush.Parse("#94A3B8"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            row.Children.Add(actions);

            if (!string.IsNullOrEmpty(t.ErrorMessage))
                row.Children.Add(new ThaiTextBlock { Text = t.ErrorMessage, FontSize = 11, Foreground = Brush.Parse("#EF4444"), Margin = new Avalonia.Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });

            ShellDownloadPanelBody.Children.Add(new Border { Background = Brush.Parse("#0E1422"), CornerRadius = new Avalonia.CornerRadius(6), Padding = new Avalonia.Thickness(10), Margin = new Avalonia.Thickness(0, 0, 0, 6), Child = row });
        }
    }

    /// <summary>
    /// The player clicked "ติดตั้งอัปเดต" — offer to install the downloaded .dmg now. Confirming launches the installer and closes the app.
    /// </summary>
    internal async Task OfferUpdateInstallAsync()
    {
        // This offer is the player's own answer: any earlier, still-pending deferral
        // is moot and must not replay the prompt over a screen they have moved on to.
        _updatePromptDeferred = false;
        _loggedUpdatePromptWait = false;

        var ready = ShellUpdateNotice.Ready;
        // Nothing downloaded and verified means there is nothing to offer; the prompt is skipped.
        if (ready == null) return;

        var installer = new MacUpdateInstaller(_host);
        // The explanation is built off the UI thread so the window stays responsive while it is
        // computed.
        var explanation = await Task.Run(() => installer.InstallExplanation(null, null, null, false));
        LastUpdatePromptBody =
            "ดาวน์โหลด " + ready.Name + " เสร็จและตรวจสอบไฟล์แล้ว\n\nพร้อมติดตั้ง — ปิดแอปเพื่อติดตั้งตอนนี้?\n\n" + explanation;
        if (!await ConfirmAsync("พร้อมติดตั้งอัปเดต", LastUpdatePromptBody, "ติดตั้งเลย (แอปจะปิด)", "ภายหลัง"))
            return;

        // Only a successful launch clears the notice and shuts down; on failure the app stays open
        // and shows the file path for a manual install.
        if (await installer.LaunchAsync(ready.Path))
        {
            ShellUpdateNotice.Clear();
            (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        else
            ShowHint("ติดตั้งไม่สำเร็จ", "เปิดตัวติดตั้งไม่สำเร็จ — เปิดไฟล์เองได้ที่:\n" + ready.Path);
    }

    /// <summary>Opens the hint/guide modal. Informational — no answer buttons.</summary>
    public void ShowHint(string title, string body)
    {
        // Calls from other threads are reposted to the UI thread, since only it may touch the
        // modal controls.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ShowHint(title, body));
            return;
        }

        // Showing a hint also answers any open question with "no", since the hint replaces the
        // shared modal and the old buttons disappear.
        ResolveModal(false);

        RenderHintModal(title, body);
        HintModalActions.IsVisible = false;
        HintModalLegend.IsVisible = true;
        HintModalHost.IsVisible = true;
    }

    /// <summary>Yes/no modal — destructive steps ("ล้าง…") must go through this, never a silent action.</summary>
    public Task<bool> ConfirmAsync(string title, string body, string ok = "ตกลง", string cancel = "ยกเลิก") =>
        ShowAnswerModalAsync(title, body, ok, cancel, false);

    /// <summary>As <see cref="ConfirmAsync(string,string,string,string)"/>, rendering the confirm button red (<c>danger</c>) for irreversible or paid steps.</summary>
    public Task<bool> ConfirmAsync(string title, string body, string ok, string cancel, bool danger) =>
        ShowAnswerModalAsync(title, body, ok, cancel, danger);

    /// <summary>One button only — for outcomes that still need a human acknowledgement.</summary>
    public Task ShowMessageAsync(string title, string body) =>
        ShowAnswerModalAsync(title, body, "รับทราบ", null, false);

    private Task<bool> ShowAnswerModalAsync(string title, string body, string ok, string cancel, bool danger)
    {
        // Off the UI thread the call is marshalled over and its inner task is returned, so the
        // caller still awaits the player's answer.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => ShowAnswerModalAsync(title, body, ok, cancel, danger));

        // A new question supersedes any unanswered one — the older caller is unblocked
        // with a "no" rather than left awaiting a modal the player can no longer see.
        ResolveModal(false);

        // Continuations run asynchronously so an awaiting caller does not resume inside
        // ResolveModal or a click handler while the modal state is half updated.
        var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        RenderHintModal(title, body);
        _modalAnswer = source;
        HintModalConfirmButton.Content = ok;
        // Exactly one of danger or primary is set, so reusing the modal never leaves both styles
        // on the button.
        HintModalConfirmButton.Classes.Set("danger", danger);
        HintModalConfirmButton.Classes.Set("primary", !danger);
        // A null cancel hides the second button, leaving a single acknowledgement button; the
        // label fallback only fills the hidden button.
        HintModalCancelButton.Content = cancel ?? "ยกเลิก";
        HintModalCancelButton.IsVisible = cancel != null;
        HintModalActions.IsVisible = true;
        HintModalLegend.IsVisible = false;
        HintModalHost.IsVisible = true;
        return source.Task;
    }

    /// <summary>
    /// Settles any pending question with the given answer; a pending choice gets null unless confirmed, so dismissing never counts as consent.
    /// </summary>
    private void ResolveModal(bool value)
    {
        // Fields are cleared before TrySetResult so a second resolve, or a new modal opened from a
        // continuation, never sees the already-answered source.
        var pending = _modalAnswer;
        _modalAnswer = null;
        pending?.TrySetResult(value);

        var chosen = _chooseAnswer;
        _chooseAnswer = null;
        // A pending choice maps true to true and false to null, so backdrop, close and cancel all
        // read as "dismissed", never as the alt answer; only HintModalAlt_Click yields false.
        chosen?.TrySetResult(value ? true : null);

        HintModalAltButton.IsVisible = false;
    }

    /// <summary>
    /// A question with three real outcomes — e.g. create a profile / start a game blank / cancel — where collapsing it into two buttons would make the choice wrong.
    /// Returns null when the player dismisses the modal: an abandoned choice is neither yes nor no.
    /// </summary>
    public Task<bool?> ChooseAsync(string title, string body, string ok, string alt, string cancel = "ยกเลิก", bool danger = false)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => ChooseAsync(title, body, ok, alt, cancel, danger));

        // The call first settles any older question with "no" or null, then shows the shared
        // modal; its own bool task is dropped because the answer for this call comes through
        // _chooseAnswer, set just after.
        ShowAnswerModalAsync(title, body, ok, cancel, danger);
        var source = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _chooseAnswer = source;
        HintModalAltButton.Content = alt;
        HintModalAltButton.IsVisible = true;
        return source.Task;
    }

    private void HintModalAlt_Click(object sender, RoutedEventArgs e)
    {
        // The choice source is taken and cleared before CloseHintModal runs, so ResolveModal finds
        // nothing pending and cannot settle it with null first; the plain bool answer from the
        // same modal still resolves to false.
        var source = _chooseAnswer;
        _chooseAnswer = null;
        CloseHintModal(false);
        source?.TrySetResult(false);
    }

    private void CloseHintModal(bool answer)
    {
        HintModalHost.IsVisible = false;
        HintModalActions.IsVisible = false;
        HintModalLegend.IsVisible = true;
        // The modal is hidden before answers are settled; a continuation that opens a new modal
        // runs later and is not undone by these visibility changes.
        ResolveModal(answer);
        // Runs after the answer is settled, so a deferred update prompt appears only once the
        // player has finished with this modal.
        ResumeDeferredUpdatePrompt();
    }

    private void HintClose_Click(object sender, RoutedEventArgs e) => CloseHintModal(false);
    private void HintModalCancel_Click(object sender, RoutedEventArgs e) => CloseHintModal(false);
    private void HintModalConfirm_Click(object sender, RoutedEventArgs e) => CloseHintModal(true);
    private void HintBackdrop_PointerPressed(object sender, PointerPressedEventArgs e) => CloseHintModal(false);
    private void HintCard_PointerPressed(object sender, PointerPressedEventArgs e) => e.Handled = true; // clicks inside the card don't reach the backdrop

    /// <summary>Render modal body text: a short first line that is no price or list item becomes a bold heading, every other line a wrapping paragraph; price lines get a free/paid pill.</summary>
    private void RenderHintModal(string title, string text)
    {
        HintModalTitle.Text = title;
        HintModalBody.Children.Clear();
        var first = true;
        // Carriage returns are removed so CRLF and LF text split into the same lines.
        foreach (var raw in text.Replace("\r", string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            // A blank line becomes a 6-pixel spacer and does not count as the first line.
            if (line.Length == 0) { HintModalBody.Children.Add(new Border { Height = 6 }); continue; }

            var kind = PriceLineClassifier.Classify(line);
            // Only the first non-blank line can be a heading, and only if it is short (48
            // characters at most), not a price line and not a bullet; e.g. a 60-character first
            // line stays a paragraph.
            var isHeading = first && kind == null && line.Length <= 48 && !line.StartsWith('•') && !line.StartsWith('-');
            first = false;

            var paragraph = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = isHeading ? 13.5 : 12.5,
                LineHeight = 20,
                FontWeight = isHeading ? FontWeight.Bold : FontWeight.Normal,
                Foreground = Brush.Parse("#E2E8F0"),
            };
            AppendPriceRuns(paragraph, line);

            // A price line is laid out in two columns — what it is and whether it is free — because the two facts have to stay readable side by side at any width.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(0, 0, 0, 6) };
            row.Children.Add(paragraph);
            if (kind is { } k)
            {
                var isFree = k == PriceLineKind.Free;
                var pill = new Border
                {
                    Background = Brush.Parse(isFree ? "#224CD964" : "#22FF5252"),
                    BorderBrush = Brush.Parse(isFree ? "#4CD964" : "#FF5252"),
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(4),
                    Padding = new Avalonia.Thickness(7, 1),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                    Margin = new Avalonia.Thickness(10, 2, 0, 0),
                    Child = new TextBlock { Text = isFree ? "ฟรี" : "เสียเครดิต", FontSize = 10.5, FontWeight = FontWeight.Bold, Foreground = Brush.Parse(isFree ? "#4CD964" : "#FF5252") },
                };
                Grid.SetColumn(pill, 1);
                row.Children.Add(pill);
            }
            HintModalBody.Children.Add(row);
        }
    }

    /// <summary>
    /// Renders price tokens bold in green (free) or red (paid). All text goes through <see cref="ThaiTextBreaks.ForDisplay"/> so a long Thai
    /// line wraps at word positions.
    /// </summary>
    private static void AppendPriceRuns(TextBlock block, string line)
    {
        // Inlines may be null on a new TextBlock, so a collection is created before runs are
        // appended.
        var inlines = block.Inlines ?? (block.Inlines = new Avalonia.Controls.Documents.InlineCollection());
        var pos = 0;
        foreach (Match m in PriceLineClassifier.Price.Matches(line))
        {
            // Text between price matches is kept as plain runs, so the whole line is rendered in
            // its original order.
            if (m.Index > pos) inlines.Add(new Avalonia.Controls.Documents.Run(ThaiTextBreaks.ForDisplay(line[pos..m.Index])));
            // A match without the "free" group counts as paid and is colored red.
            var color = m.Groups["free"].Success ? "#4CD964" : "#FF5252";
            inlines.Add(new Avalonia.Controls.Documents.Run(ThaiTextBreaks.ForDisplay(m.Value)) { FontWeight = FontWeight.Bold, Foreground = Brush.Parse(color) });
            // pos moves to the end of each match; e.g. a match at index 5 with length 4 leaves pos
            // at 9, and the remaining tail is added after the loop.
            pos = m.Index + m.Length;
        }
        if (pos < line.Length) inlines.Add(new Avalonia.Controls.Documents.Run(ThaiTextBreaks.ForDisplay(line[pos..])));
    }
}
