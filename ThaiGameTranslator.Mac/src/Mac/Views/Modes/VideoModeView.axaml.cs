/*
 * Holds the state of the video translation mode view as fields and constants, grouped by concern:
 * the loaded source and project, busy and cancellation state, the audio panel selection, timeline
 * block dragging, dock layout, the export licence limits, live playback, dragging text on the
 * preview, style presets, text behind objects, and voice recording. Several booleans are
 * re-entrancy guards, as their comments state. They stay true while values are written into
 * controls, so change handlers can ignore updates made by code rather than by the user. Each
 * CancellationTokenSource field covers one kind of background work, so each can be cancelled
 * without touching the others.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Video;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Video;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// โหมด "แปลวีดีโอ".
/// </summary>
public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    private const string ModeTag = "VideoTranslate";
    private const string Title = "แปลวีดีโอ";

    /// <summary>
    /// This text repeats the 299 baht price, the 40 second trial and the 720p cap as literals, so
    /// changing VideoLicensePriceThb, VideoFreeExportSec or VideoFreeMaxShortSide does not update
    /// what users read here.
    /// </summary>
    internal const string VideoPricingHintThai =
        "ค่าบริการโหมดแปลวีดีโอ\n" +
        "• ถอดเสียงคลาวด์: 1 เครดิต / 45 วินาทีที่มีเสียงพูด คิดตามจริงหลังถอดเสร็จ ช่วงเงียบไม่คิด (หน่วยเดียวกับโหมดเสียงจากหน้าต่างที่เลือก) · ถอดในเครื่อง = ฟรี\n" +
        "• แปลเป็นไทย: คิดตามตัวอักษรเหมือนโหมดแปลเอกสาร\n" +
        "• ภาษาอื่นนอกจากไทย: คิดตามตัวอักษร\n" +
        "• ส่งออกวีดีโอ: ไลเซนส์จัดการวีดีโอ 299฿ (จ่ายครั้งเดียว ใช้ถาวร) ปลดล็อกความยาวเต็ม ความละเอียดเต็ม ไม่ติดลายน้ำ\n" +
        "  ยังไม่ซื้อ: ส่งออกได้ 40 วินาทีแรก สูงสุด 720p และติดลายน้ำ cyvovik.com";
    private readonly ShellContext _ctx;

    private string? _videoPath;
    private VideoSourceInfo? _videoSource;
    private VideoProject? _videoProject;
    private bool _videoBusy;
    private bool _videoUiReady;
    /// <summary>
    /// Cancels the current video job; it is kept apart from _proxyCts and _maskCts, so stopping one
    /// kind of work leaves the others running.
    /// </summary>
    private CancellationTokenSource? _videoCts;
    private int _videoSttCredits;
    private string? _lastStageKey;
    private bool _disposed;

    private object? _fileTabLoad;
    /// <summary>
    /// A nullable bool result lets the modal finish in three ways: true, false or null.
    /// </summary>
    private TaskCompletionSource<bool?>? _modalTcs;   // modal ที่เปิดอยู่ของโหมดนี้

    // ---------- เสียง (panel เสียงในแท็บแปล) ----------
    private AudioSel _audioSelKind = AudioSel.None;
    private SubtitleCue? _audioSelCue;                 // ระดับคลิป (Overlay/Cue)
    private SubtitleTrack? _audioSelTrack;             // Overlay: เสียงพากย์ไทยอยู่แทร็กไหน
    private bool _audioVolumePushing;                  // กัน ValueChanged ลูกโซ่ระหว่าง PushAudioToEditor

    // ---------- เอฟเฟกต์ทรานสิชันเฟด ----------
    private bool _fadeEditing;

    private const double FadeRowHeight = 84;
    private const double FadePointHitPx = 9; // รัศมีคลิกกลุ่มมือจับ (px)
    private const double TimelineLabelWidth = 124; // ป้ายซ้ายแถวแทร็ก
    private const double TimelineRowHeight = 30; // ความสูงแถวแทร็ก
    /// <summary>
    /// Guard flag, by the same pattern as the other guards, for while the edit track rows are being
    /// filled.
    /// </summary>
    private bool _populatingEditTracks;

    // ---------- inline edit ของแทร็กงาน ----------
    private bool _inlineEditPending;
    private TextBox? _inlineEditBox;                   // กล่อง inline ที่แทนเนื้อ cue บน track แถวนั้น

    /// <summary>
    /// Marks that a refresh of the translation view has been put off.
    /// </summary>
    private bool _translationRefreshDeferred;

    // ---------- ตัวเล่น preview ----------
    private double? _videoPlayheadSec;                // หัว timeline
    // ---------- ลากบล็อกบนไทม์ไลน์ ----------
    private const double EdgeGrabPx = 6;               // ขอบซ้าย/ขวา
    private TimelineDragKind _dragKind;
    private TimelineDragKind _dragArmed;
    private SubtitleCue? _dragCue;
    /// <summary>
    /// These three values hold the pointer X position and the cue's start and end from when a drag
    /// began.
    /// </summary>
    private double _dragOriginX;
    private double _dragOriginStart;
    private double _dragOriginEnd;
    private Control? _dragBlock;
    private SubtitleTrack? _dragTrack;

    // ---------- กล่องขวา (สไตล์/การส่งออก) ----------
    private bool _loadingCueEditor;                   // true ระหว่าง LoadCueEditor ใส่ค่า — กัน handler ดีดกลับ

    // ---------- undo/redo ----------
    private const int VideoUndoDepth = 50;            // ย้อนกลับได้ 50 ระดับ
    private string? _undoNote;

    // ---------- แผง dock ----------
    private bool _videoLeftCollapsed, _videoRightCollapsed;          // ย่อแผงซ้าย/ขวา
    private bool _videoBottomCollapsed;                              // ย่อแถบด้านล่าง
    private bool _applyingLayout;                                    // กัน handler ลูกโซ่ระหว่าง ApplyDockLayout
    private bool _layoutFitted;

    // ---------- ไลเซนส์ "จัดการวีดีโอ" (299฿ ครั้งเดียว) + รั้ว 40 วิ/720p ----------
    private const int VideoLicensePriceThb = 299;
    /// <summary>
    /// Stored as a double, so it can be compared directly with timeline positions in seconds.
    /// </summary>
    private const double VideoFreeExportSec = 40.0;   // ทดลอง 40 วินาทีแรก
    private const int VideoFreeMaxShortSide = 720;    // ทดลอง 720p (ด้านสั้น)
    /// <summary>
    /// Feature identifier for the video editor licence, kept separate from the display price above.
    /// </summary>
    private const string VideoLicenseFeatureId = "video_editor";
    private ILicenseInfo? _hookedLicenseInfo;
    /// <summary>
    /// Command identifier for buying the video licence directly.
    /// </summary>
    private const string BuyVideoLicenseDirectCommand = "account.buy-video-license-direct";

    private string? _videoProjectPath;               // พาธโปรเจ็กต์ล่าสุด
    private bool _syncingLangChips;                  // กัน handler ลูกโซ่ตอน sync ชิปภาษา
    private long _billedSeq;                         // กันตัดเครดิตถอดเสียงซ้ำ

    // ---------- ย้ายแทร็กชั้น (ลากบน preview) ----------
    private LayerKind? _layerDragKind;
    private SubtitleTrack? _layerDragTrack;
    /// <summary>
    /// Records whether the layer drag handlers are already attached, so they are not attached
    /// twice.
    /// </summary>
    private bool _layerDragHooked;

    // หมุนเฟรม
    private int _videoRotation;

    private Bitmap? _previewBitmap;

    internal const string SamEngineLabel = "SAM 2.1";
    internal const string VisionEngineLabel = "Apple Vision";
    /// <summary>
    /// Static, so one label is shared by every VideoModeView instance instead of being stored for
    /// each view.
    /// </summary>
    private static string? _maskEngineLabel;
    internal const string VisionNote = "บน Mac นี้ใช้ Apple Vision หาวัตถุทีละเฟรมในเครื่อง (ไม่ต้องติดตั้งเพิ่ม) — ไม่ติดตามวัตถุต่อเนื่องทั้งคลิปแบบ SAM 2.1 ขอบวัตถุจึงอาจกะพริบบ้าง";

    /// <summary>
    /// PlayIcon and PauseIcon hold path geometry markup for the play/pause button's two icons.
    /// </summary>
    private const string PlayIcon = "M8,5V19L19,12L8,5Z";
    private const string PauseIcon = "M14,19H18V5H14M6,19H10V5H6V19Z";

    // =====================================================================
    // Live preview — MacVideoPlayer + ซับไทยสด
    // =====================================================================
    private MacVideoPlayer? _player;
    private bool _playerReady;
    private bool _videoPlaying;
    private DispatcherTimer? _playTimer;
    private SubtitleOverlayScene? _liveScene;
    private Border? _playerBox;
    private Image? _playerImage;
    private Canvas? _liveSubLayer;
    private MacVoicePreviewMixer? _voicePreview;         // ฟังพรีวิวเสียงพากย์
    private int _liveOutW, _liveOutH;                    // ขนาด preview จริง
    private CancellationTokenSource? _proxyCts;
    private int _proxyPercent;
    /// <summary>
    /// Null when no playback proxy of any Kind is in use.
    /// </summary>
    private MacPlaybackProxy.Kind? _playingProxy;
    private const string PlayTip = "เล่น / หยุด (Space) — ตอนเล่นซับวาดสดจากจังหวะเสียง หยุดแล้วเฟรมเป็นของจริงจาก ffmpeg";
    /// <summary>
    /// Tooltip shown instead of PlayTip when the file cannot be played continuously.
    /// </summary>
    private const string NotPlayableTip = "ไฟล์นี้เล่นต่อเนื่องในแอปไม่ได้ (ตัวถอดรหัสของ macOS ไม่รองรับ) — ใช้แถบเลื่อนเฟรมแทน";
    private Image? _cutoutImage;
    private int _maskProxyCount;
    private bool _maskProxyBuilding;
    /// <summary>
    /// Lets a failure to load the cutout image be logged once instead of every time it fails.
    /// </summary>
    private bool _cutoutLoadFailureLogged;
    private bool _awaitingFirstPlayFrame;
    private int _firstPlayFrameWaitTicks;
    private SubtitleStyle? _liveStyle;
    private string? _liveStyleCues;
    private bool _aspectPillSyncing;
    private double? _previewAtSec;
    /// <summary>
    /// Guard flag, like the others, for while the player position is being synced.
    /// </summary>
    private bool _playerSyncing;
    private DispatcherTimer? _livePreviewTimer;
    private bool _previewRendering;
    /// <summary>
    /// _previewRendering and _previewPending together let at most one preview render run, with at
    /// most one further render queued behind it.
    /// </summary>
    private bool _previewPending;

    // ---------- ตำแหน่งข้อความ (ลากบน preview) ----------
    private double? _videoPosX;
    /// <summary>
    /// Nullable, like _videoPosX, so a position that was never set can be told apart from 0.
    /// </summary>
    private double? _videoPosY;
    private bool _posDragging;
    private bool _posSnapped;
    private Point _posDragStart;
    private double _posDragX0;
    private double _posDragY0;
    /// <summary>
    /// A fraction, not a pixel count like the other distance constants.
    /// </summary>
    private const double CenterSnapFrac = 0.02;
    private const string PosGuideTag = "pos-guide";

    // ---------- สไตล์/พรีเซ็ต ----------
    private bool _stylePushing;
    private bool _userPresetsLoaded;
    private DispatcherTimer? _galleryTimer;
    private string? _activePresetId;
    /// <summary>
    /// Length in seconds of one loop of the gallery animation.
    /// </summary>
    private const double GalleryLoopSec = 2.6;

    // ---------- ข้อความหลังวัตถุ ----------
    private bool _textBehindOn;
    private string? _textBehindMaskPath;
    private CancellationTokenSource? _maskCts;
    private bool _maskRendering;
    /// <summary>
    /// Mask feather amount used when no other value is given.
    /// </summary>
    private const double DefaultMaskFeather = 2;

    // ---------- อัดเสียงพากย์ ----------
    private MacAudioRecorder? _voiceRecorder;
    private SubtitleCue? _voiceRecordingCue;
    private bool _voiceRecordNewCue;
    /// <summary>
    /// Measures elapsed time during a voice recording.
    /// </summary>
    private Stopwatch? _voiceRecordWatch;
}
