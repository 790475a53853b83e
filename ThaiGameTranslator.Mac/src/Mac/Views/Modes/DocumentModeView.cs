/*
 * Hosts the document tab: picker buttons, palette entries and drops on the drop zone all funnel
 * one chosen path into SelectDocPath. The _docBusy flag gates every selection route and is checked
 * again after a picker closes, because the await lets a job start in between. A job's lifetime is
 * marked by _documentCts, set up in BeginJob and cleared in EndJob, and progress is only published
 * while it exists. Progress is always cached in _statusProgress but pushed to the shell only while
 * this tab is active, and OnActivated replays the cached value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Services.Document;
using ThaiGameTranslator.Mac.Views.Document;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// Document tab: pick or drop a document, image or folder, then convert it or
/// translate it into Thai.
/// </summary>
public sealed partial class DocumentModeView : UserControl, IModeView, IModeRunState
{
    /// <summary>
    /// Sole entry of ModeTags, and also compared with the shell's active tag to decide whether
    /// progress reaches the shell.
    /// </summary>
    private const string ModeTag = "DocumentTranslate";
    private const string Title = "แปลเอกสาร";

    private readonly ShellContext _ctx;
    private readonly bool _ready;
    /// <summary>
    /// Non-null only between BeginJob and EndJob; SetDocumentProgress treats its presence as the
    /// sign that a job is running.
    /// </summary>
    private CancellationTokenSource? _documentCts;
    /// <summary>
    /// Last published progress, null meaning no bar, kept so OnActivated can restore it when the
    /// user returns to this tab.
    /// </summary>
    private double? _statusProgress;
    private DocScanResult? _docScan;
    private string? _docFilePath;
    private string? _docFolderPath;
    private string? _docPreviewLang;
    private int _docCloudOcrCreditsUsed;
    private bool _docBusy;
    private DocumentScanner? _scanner;
    private string? _docScanSig;
    private string? _docLastFormatTag;
    private bool _docFontFamiliesLoaded;
    private bool _docMascotShown;
    /// <summary>
    /// Non-null only while the glow runs; StartDocDropGlow uses it as a guard so the stream of
    /// DragOver events never stacks extra timers.
    /// </summary>
    private DispatcherTimer? _glowTimer;
    private DateTime _glowStart;
    private bool _translating;
    private PaidPendingWrite? _docPaidPendingWrite;
    private bool _docFolderSelectionReentrancy;
    private const string MergeDragFormat = "application/x-cyvovik-doc-merge-row";
    private Point? _orderDragStart;
    private string? _orderDragPath;
    private TaskCompletionSource<bool>? _docConfirmTcs;
    private bool _loadingHiddenForConfirm;
    private Canvas? _shade;
    private int _shadeSuspended;

    public IReadOnlyList<string> ModeTags { get; } = [ModeTag];

    /// <summary>
    /// The tag argument is ignored: the busy flag is reported for any tag asked about.
    /// </summary>
    public bool IsRunning(string modeTag) => _docBusy;

    private readonly List<string> _docMergeOrder = new();

    public DocumentModeView()
    {
        // Only builds the control tree: no commands, drop zone or shade are registered and _ready
        // stays false, while _ctx is null, so anything that reaches Log, StorageProvider or
        // IsOnScreen would throw.
        _ctx = null!;
        InitializeComponent();
    }

    public DocumentModeView(ShellContext context)
    {
        _ctx = context;
        InitializeComponent();
        // MacDocFonts.Log is static, so the most recently constructed view's logger receives its
        // output.
        MacDocFonts.Log = Log;
        RegisterDropZone();
        RegisterMergeOrderDrag();
        DocPreviewImage.PropertyChanged += (_, e) =>
        {
            // Keeps the crop bands in step with the preview image's laid-out size, whatever caused
            // the resize.
            if (e.Property == Visual.BoundsProperty) UpdateDocPreviewCropBands();
        };
        // Tunnel routing lets this view see key presses before child controls such as text boxes
        // can mark them handled.
        AddHandler(KeyDownEvent, OnViewKeyDown, RoutingStrategies.Tunnel);
        CleanTextCopy.Attach(DocPreviewText);
        RegisterWindowShade();
        _ctx.Shell.RegisterCommand("document.start", "เริ่มแปล — จัดการเอกสาร", DocManageDocumentAsync);
        _ctx.Shell.RegisterCommand("document.toggle-start-stop", "เริ่ม/หยุดจัดการเอกสาร", ToggleStartStopAsync);
        // Set only after every registration above has succeeded.
        _ready = true;
        ScheduleQaStartup();
    }

    private Task ToggleStartStopAsync()
    {
        // The hotkey can start a job but never cancels one; while busy it only logs.
        if (_docBusy)
        {
            Log("[mac-doc] start/stop hotkey while a document job runs — ignored (Windows never stops document work from it)");
            return Task.CompletedTask;
        }
        return DocManageDocumentAsync();
    }

    private IStorageProvider StorageProvider => _ctx.Owner.StorageProvider;

    private void Log(string line) =>
        _ctx.Host.Logger.Info(line.StartsWith("[mac-doc]") ? line : "[mac-doc] " + line);

    public string TitleFor(string modeTag) => Title;

    public string IdleStatusFor(string modeTag) =>
        "โหมดแปลเอกสาร — เลือกไฟล์ (.docx .pdf .epub .txt) แล้วกดสแกนเอกสาร • แปลงไฟล์ฟรี • แปลเป็นไทยแจ้งราคาก่อนเหมือนโหมดแปลไฟล์เกม";

    public string HintBodyFor(string modeTag) =>
        "รองรับ .docx .pdf .xlsx .epub .txt .srt .rtf .odt .md .pages\n• แปลงไฟล์อย่างเดียว (ไม่แปลภาษา) = ฟรี\n• แปลเป็นไทย = สแกนก่อนแล้วแจ้งราคา เหมือนโหมดแปลไฟล์เกม\n• โหมดสแกนละเอียด = 1 เครดิตต่อการสแกนรูป 1 ครั้ง";

    public void OnActivated(string modeTag)
    {
        // When nothing is cached, the shell is not called, so the bar keeps whatever it showed
        // before.
        if (_statusProgress is double progress) _ctx.Shell.SetProgress(progress);
    }

    public void OnDeactivated()
    {
    }

    public bool HandleHotkey(HotkeyAction action) => false;

    public IEnumerable<PaletteCommand> PaletteCommands =>
    [
        new PaletteCommand("เริ่มแปล", "จัดการเอกสาร", DocManageDocumentAsync),
        new PaletteCommand("เลือกไฟล์…", Title, () =>
        {
            // The click handlers are async void, so the completed task returns at once without
            // waiting for the picker to close.
            DocPickFileButton_Click(this, new RoutedEventArgs());
            return Task.CompletedTask;
        }),
        new PaletteCommand("เลือกโฟลเดอร์…", Title, () =>
        {
            DocPickFolderButton_Click(this, new RoutedEventArgs());
            return Task.CompletedTask;
        }),
        new PaletteCommand("จัดการเอกสาร", Title, DocManageDocumentAsync),
    ];

    private void ModeHint_Click(object sender, RoutedEventArgs e) =>
        _ctx.Shell.ShowHint(Title, HintBodyFor(ModeTag));

    private bool IsOnScreen => _ctx.Shell.ActiveModeTag == ModeTag;

    private void SetDocumentProgress(double value)
    {
        // Progress arriving with no active job token is dropped, so late callbacks after EndJob
        // cannot redraw the bar.
        if (_documentCts != null) PublishProgress(value);
    }

    private void PublishProgress(double? value)
    {
        _statusProgress = value;
        // The value is cached even off screen, so switching back shows the current progress.
        if (IsOnScreen) _ctx.Shell.SetProgress(value);
    }

    private void BeginJob()
    {
        // Any leftover source is disposed before being replaced, so a second BeginJob does not
        // leak the first one.
        _documentCts?.Dispose();
        _documentCts = new CancellationTokenSource();
    }

    private void EndJob()
    {
        _documentCts?.Dispose();
        _documentCts = null;
        // Clearing progress with null hides the bar if this tab is showing.
        PublishProgress(null);
    }

    /// <summary>
    /// With no scanner yet, this yields an empty list rather than null.
    /// </summary>
    private List<(byte[], DocBlock)> UncertainTargets => _scanner?.UncertainTargets ?? [];

    private async void DocPickFileButton_Click(object sender, RoutedEventArgs e)
    {
        if (_docBusy) return;
        // Builds patterns such as "*.docx" from the document extensions followed by the image
        // extensions.
        var patterns = ThaiGameTranslator.Mac.Services.Document.DocTexts.SupportedExtensions
            .Concat(ThaiGameTranslator.Mac.Services.Document.DocTexts.ImageExtensions)
            .Select(x => "*" + x)
            .ToArray();
        var storage = StorageProvider;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "เลือกไฟล์เอกสารหรือรูปที่จะแปลง/แปล",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("เอกสารและรูปภาพ") { Patterns = patterns },
                new FilePickerFileType("รูปภาพ")
                {
                    Patterns = ThaiGameTranslator.Mac.Services.Document.DocTexts.ImageExtensions
                        .Select(x => "*" + x).ToArray(),
                },
                new FilePickerFileType("ทุกไฟล์") { Patterns = ["*"] },
            ],
        });
        // A picked item without a local file path is treated the same as a cancelled picker.
        var path = files.Count == 0 ? null : files[0].TryGetLocalPath();
        if (path == null) return;
        // A job may have started while the picker was open.
        if (_docBusy)
        {
            RefusedWhileBusy("pick file");
            return;
        }
        SelectDocPath(path);
    }

    private async void DocPickFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_docBusy) return;
        var storage = StorageProvider;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "เลือกโฟลเดอร์เอกสาร (โหมดจัดการไฟล์)",
            AllowMultiple = false,
        });
        var path = folders.Count == 0 ? null : folders[0].TryGetLocalPath();
        if (path == null) return;
        // Same re-check as for files: the await above may span the start of a job.
        if (_docBusy)
        {
            RefusedWhileBusy("pick folder");
            return;
        }
        SelectDocPath(path);
    }

    internal int BusyRefusals { get; private set; }

    /// <summary>
    /// Forces the busy flag on, attempts a selection, then sets the flag off whatever it was
    /// before. It returns how many refusals that attempt added and whether the file path, folder
    /// path and scan result were left untouched.
    /// </summary>
    internal (int, bool) TestSelectWhileBusy(string path)
    {
        var refusalsBefore = BusyRefusals;
        var filePath = _docFilePath;
        var folderPath = _docFolderPath;
        var scan = _docScan;
        _docBusy = true;
        try
        {
            SelectDocPath(path);
        }
        finally
        {
            _docBusy = false;
        }
        return (BusyRefusals - refusalsBefore,
            filePath == _docFilePath && folderPath == _docFolderPath && ReferenceEquals(scan, _docScan));
    }

    private void RefusedWhileBusy(string what)
    {
        // Counter read only by TestSelectWhileBusy to measure refusals.
        BusyRefusals++;
        Log("[mac-doc] " + what + " refused: a document job is running");
        SetDocProgress("กำลังทำงานอยู่ — รอให้เสร็จก่อนแล้วค่อยเลือกไฟล์ใหม่");
    }

    private void RegisterDropZone()
    {
        // Direct plus Bubble makes the handlers run whether the drag targets the zone itself or a
        // control inside it.
        const RoutingStrategies routes = RoutingStrategies.Direct | RoutingStrategies.Bubble;
        DocDropZone.AddHandler(DragDrop.DragEnterEvent, (_, _) => StartDocDropGlow(), routes);
        DocDropZone.AddHandler(DragDrop.DragOverEvent, (_, args) =>
        {
            // Only drags carrying files get the copy cursor and keep the glow going; anything else
            // shows no drop.
            var hasFiles = args.Data.Contains(DataFormats.Files);
            args.DragEffects = hasFiles ? DragDropEffects.Copy : DragDropEffects.None;
            args.Handled = true;
            if (hasFiles) StartDocDropGlow();
        }, routes);
        DocDropZone.AddHandler(DragDrop.DragLeaveEvent, (_, _) => StopDocDropGlow(), routes);
        DocDropZone.AddHandler(DragDrop.DropEvent, (_, args) =>
        {
            StopDocDropGlow();
            args.Handled = true;
            // Unlike the pickers, a drop during a job is ignored silently, with no refusal count
            // or status message.
            if (_docBusy) return;
            // Only the first dropped item is used, and one with no local path is ignored.
            var path = args.Data.GetFiles()?.FirstOrDefault()?.TryGetLocalPath();
            if (path != null) SelectDocPath(path);
        }, routes);
    }

    // Drop zone glow: while a document drags over the zone, its shadow pulses
    // cyan, the blur tracking a smooth in-out cosine.
    private void StartDocDropGlow()
    {
        if (_glowTimer != null) return;
        _glowStart = DateTime.UtcNow;
        _glowTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) =>
        {
            // The phase grows by 1 per 550 ms, so eased goes 0 → 1 at 550 ms and back to 0 at 1100
            // ms. Alpha swings between 89 (255 × 0.35) and 242 (255 × 0.95), and blur between 14
            // and 30, redrawn about 30 times a second.
            var phase = (DateTime.UtcNow - _glowStart).TotalMilliseconds / 550.0;
            var eased = (1.0 - Math.Cos(phase * Math.PI)) / 2.0;
            var alpha = (byte)(255.0 * (0.35 + 0.6 * eased));
            DocDropZone.BoxShadow = new BoxShadows(new BoxShadow
            {
                Blur = 14.0 + 16.0 * eased,
                Spread = 0.0,
                Color = Color.FromArgb(alpha, 34, 211, 238),
            });
        });
        _glowTimer.Start();
    }

    private void StopDocDropGlow()
    {
        _glowTimer?.Stop();
        _glowTimer = null;
        // Assigning the default value removes the shadow entirely instead of leaving the last
        // frame of the pulse.
        DocDropZone.BoxShadow = default;
    }
}
