/*
 * Reads and requests the macOS privacy permissions the app depends on: Screen Recording,
 * Accessibility, Microphone, Speech Recognition and Input Monitoring. CoreGraphics,
 * ApplicationServices and IOKit are called directly, and AVFoundation and Speech are reached
 * through the Objective-C runtime. ReadAll builds fresh MacPermissionStatus rows on every call,
 * and the state readers answer Restricted when a library or entry point cannot be loaded.
 * Microphone and Speech requests hand macOS a cached native block whose callback completes a
 * TaskCompletionSource parked in a static slot, while the other requests return the native call's
 * immediate bool. The remaining members open System Settings panes, read the main bundle, and run
 * tccutil and open as child processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.Mac.Services;

public static partial class MacPermissions
{
    // ── What macOS calls each of these in the Privacy pane ──
    public const string ScreenRecordingId     = "screen-recording";
    /// <summary>
    /// These ids are the switch keys shared by Read, RequestAsync, OpenSettingsAsync and
    /// TccServiceName, so a new row needs a case in each of them.
    /// </summary>
    public const string AccessibilityId       = "accessibility";
    public const string MicrophoneId          = "microphone";
    public const string SpeechRecognitionId   = "speech-recognition";
    public const string InputMonitoringId     = "input-monitoring";

    // ── Response slots ──
    private static TaskCompletionSource<bool>? _microphoneRequest;
    /// <summary>
    /// Each slot holds the request waiting for macOS's answer; the callback swaps it to null before
    /// completing it, so only one answer lands per request.
    /// </summary>
    private static TaskCompletionSource<bool>? _speechRequest;
    /// <summary>
    /// Zero means the block has not been built yet; MicrophoneBlock and SpeechBlock build it once
    /// and keep reusing the pointer.
    /// </summary>
    private static nint _microphoneBlock;
    private static nint _speechBlock;

    /// <summary>Apple's <c>kIOHIDRequestTypeListenEvent</c> — the Input Monitoring check and request type.</summary>
    private const uint HidRequestTypeListenEvent = 1;

    /// <summary>
    /// The shown code treats 0 as granted and 1 as denied; any other answer falls through to
    /// NotDetermined in InputMonitoringState.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    private static extern uint IOHIDCheckAccess(uint requestType);

    /// <summary>
    /// I1 marshals the return as the one-byte C bool; the default bool marshalling reads four bytes
    /// and could pick up stray bits.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool IOHIDRequestAccess(uint requestType);

    // ── Accessibility is in the ApplicationServices umbrella.
    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrusted();

    /// <summary>
    /// RequestAccessibility passes a CFDictionary here carrying the prompt option, which is what
    /// makes macOS show its dialog.
    /// </summary>
    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrustedWithOptions(nint options);

    // ── CoreGraphics: CGPreflightScreenCaptureAccess / CGRequestScreenCaptureAccess and
    // CGPreflightListenEventAccess / CGRequestListenEventAccess are macOS 10.15.

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGPreflightScreenCaptureAccess();

    /// <summary>Fires the one macOS dialog. It returns at once — the answer lands later.</summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGRequestScreenCaptureAccess();

    /// <summary>
    /// This is the first of the three checks InputMonitoringState tries, and the cheapest way to
    /// reach Granted.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGPreflightListenEventAccess();

    /// <summary>Fires the Input Monitoring dialog. Returns at once — the answer lands later.</summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGRequestListenEventAccess();

    /// <summary>
    /// True when the hotkey layer has to watch the keyboard through the Accessibility-gated
    /// event tap; the Accessibility and Input Monitoring rows are then required instead of
    /// optional. Left unset (null), the answer is <c>false</c>.
    /// </summary>
    public static System.Func<bool>? HotkeyTapNeedsAccessibility { get; set; }

    /// <summary>
    /// If the callback is unset, or throws, the result is false, so ReadAll cannot fail because of
    /// the hotkey layer.
    /// </summary>
    private static bool TapNeedsAccessibility()
    {
        try { return HotkeyTapNeedsAccessibility?.Invoke() ?? false; }
        catch { return false; }
    }

    // ────────────────────────────── Reading ──────────────────────────────

    /// <summary>What to show in the pane: the four Privacy rows, read fresh.</summary>
    public static IReadOnlyList<MacPermissionStatus> ReadAll()
    {
        // The value is read once so the Accessibility and Input Monitoring rows agree on required
        // or optional within a single ReadAll.
        var tapNeedsAccessibility = TapNeedsAccessibility();
        // Rows come out in this order: Screen Recording, Accessibility, Microphone, Input
        // Monitoring; Speech Recognition is left out and is read by ReadSpeechRecognition.
        return new[]
        {
            Describe(ScreenRecordingId,  "บันทึกหน้าจอ (Screen Recording)",  ScreenRecordingState(),
                "จำเป็นสำหรับโหมดแปลหน้าจอ เลือกพื้นที่ และพูดเสียงตามหน้าจอ · ติ๊กใน System Settings แล้วยังขึ้นว่ายังไม่อนุญาต = ปกติ ต้องปิดแอปแล้วเปิดใหม่ macOS ส่งคำตอบใหม่ให้เฉพาะ process ที่เปิดหลังจากติ๊ก"),
            Describe(AccessibilityId,    "การช่วยการเข้าถึง (Accessibility)",  AccessibilityState(),
                (tapNeedsAccessibility
                    ? "จำเป็นตอนนี้ — มีคีย์ลัดที่ต้องใช้ทางสำรองซึ่งอ่านปุ่มผ่านสิทธิ์นี้ (แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน) · "
                    : "ไม่บังคับ — คีย์ลัดทั่วระบบใช้ได้ทันทีโดยไม่ต้องอนุญาตข้อนี้ (ต้องใช้เฉพาะคีย์ลัดที่แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน) · ")
                + "ใช้อ่านข้อความจริงของแอป Mac เพื่อแก้คำที่ OCR อ่านผิด และดึงหน้าต่างเป้าหมายที่ย่ออยู่กลับมาก่อนเลือกพื้นที่ · ติ๊กข้อนี้แล้วข้อ 4 (Input Monitoring) จะผ่านตามไปเองโดยไม่ต้องทำอะไรเพิ่ม",
                promptsUser: true, optional: !tapNeedsAccessibility, optionalBadge: "ไม่บังคับ"),
            Describe(MicrophoneId,       "ไมโครโฟน (Microphone)",              MicrophoneState(),
                "ไม่บังคับ — ใช้เฉพาะโหมดล่ามสดและบันทึกการประชุม (เสียงไมค์ของคุณ) · ไม่ต้องกดตอนนี้: macOS จะถามเองตอนเริ่มโหมดนั้นครั้งแรก",
                promptsUser: true, optional: true),
            Describe(InputMonitoringId,  "ตรวจจับปุ่มกด (Input Monitoring)",   InputMonitoringState(),
                (tapNeedsAccessibility
                    ? "จำเป็นตอนนี้ — ทางสำรองของคีย์ลัด (แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน) อ่านปุ่มผ่านสิทธิ์นี้ · "
                    : "ไม่บังคับ — ใช้เฉพาะทางสำรองของคีย์ลัด (แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน) · ")
                + "ไม่ต้องกดอะไรแยกสำหรับข้อนี้: พอข้อ 2 (Accessibility) ถูกติ๊ก macOS ถือว่าข้อนี้ผ่านไปด้วยทันที และจะไม่มีหน้าต่างเด้งถามสิทธิ์นี้เลย — ไม่ใช่แอปมีปัญหา · ปุ่มด้านขวามีไว้เผื่อกรณีที่อยากให้ชื่อ CyvoVik โผล่ในรายการ Input Monitoring แยกต่างหากจริง ๆ (ถ้าไม่เห็นชื่อ กด + แล้วเลือกแอปจากปุ่ม “เปิดตำแหน่งแอป”)",
                promptsUser: false, optional: !tapNeedsAccessibility, optionalBadge: "ไม่บังคับ"),
        };
    }

    /// <summary>
    /// The row is built with the same Describe shape as ReadAll's rows, so Read can return it for
    /// SpeechRecognitionId.
    /// </summary>
    public static MacPermissionStatus ReadSpeechRecognition() =>
        Describe(SpeechRecognitionId, "รู้จำเสียงพูด (Speech Recognition)", SpeechRecognitionState(),
            "ใช้เฉพาะตัวถอดเสียงสำรองของ macOS — แอปจะถามเองตอนใช้ครั้งแรก",
            promptsUser: true, optional: true);

    /// <summary>
    /// Asks for speech recognition when macOS has not decided yet; true when it ends up granted.
    /// </summary>
    public static async Task<bool> EnsureSpeechRecognitionAsync(CancellationToken cancellationToken = default)
    {
        // Only NotDetermined can still bring up a dialog; Denied and Restricted return false
        // without prompting.
        var state = SpeechRecognitionState();
        if (state == MacPermissionState.Granted) return true;
        if (state != MacPermissionState.NotDetermined) return false;
        // The bool from the request is ignored. If it is cancelled or superseded, the re-read
        // below usually still finds NotDetermined and answers false.
        await RequestSpeechRecognitionAsync(cancellationToken).ConfigureAwait(false);
        // The result comes from macOS's stored state after the callback, not from the callback's
        // own value.
        return SpeechRecognitionState() == MacPermissionState.Granted;
    }

    /// <summary>A single row by id.</summary>
    public static MacPermissionStatus Read(string id) => id switch
    {
        // Speech recognition is not one of ReadAll's rows, so it is read on its own.
        SpeechRecognitionId => ReadSpeechRecognition(),
        _ => ReadAll().First(x => x.Id == id),
    };

    /// <summary>The rows that are not optional.</summary>
    public static IReadOnlyList<MacPermissionStatus> ReadRequired() =>
        ReadAll().Where(x => !x.Optional).ToList();

    /// <summary>
    /// The why text becomes the row's Detail. The optional flag and badge go into init-only
    /// properties because the record constructor does not take them.
    /// </summary>
    private static MacPermissionStatus Describe(string id, string title, MacPermissionState state,
        string why, bool promptsUser = true, bool optional = false, string? optionalBadge = null)
    {
        var row = new MacPermissionStatus(id, title, state, why, promptsUser) { Optional = optional };
        // A null badge keeps the record's default badge. Otherwise `with` copies the row and
        // replaces only OptionalBadge.
        return optionalBadge is null ? row : row with { OptionalBadge = optionalBadge };
    }

    // ── 1. Screen Recording ──────────────────────────────────
    // CGPreflightScreenCaptureAccess: no prompt.

    public static MacPermissionState ScreenRecordingState() => Guard(() =>
        CGPreflightScreenCaptureAccess() ? MacPermissionState.Granted : MacPermissionState.NotDetermined);

    /// <summary>
    /// This never yields Denied: an untrusted process reads as NotDetermined, and a missing library
    /// reads as Restricted through Guard.
    /// </summary>
    public static MacPermissionState AccessibilityState() => Guard(() =>
        AXIsProcessTrusted() ? MacPermissionState.Granted : MacPermissionState.NotDetermined);

    // ── 3. Microphone ────────────────────────────────────────
    // Do NOT treat anything but .authorized as granted.
    public static MacPermissionState MicrophoneState()
    {
        // If AVFoundation cannot be loaded, the answer is Restricted, which makes CanRequest false
        // for this prompting row.
        if (!AvFoundation.Value) return MacPermissionState.Restricted;
        return Guard(() =>
        {
            // The media type is a framework global string object; if it cannot be found, the state
            // cannot be asked for, so the answer is Restricted.
            var type = MacObjc.GlobalObject("AVMediaTypeAudio");
            if (type == nint.Zero) return MacPermissionState.Restricted;
            var status = MacObjc.SendLongPtr(
                MacObjc.objc_getClass("AVCaptureDevice"),
                MacObjc.Sel("authorizationStatusForMediaType:"),
                type);
            // This follows AVAuthorizationStatus, where 1 is restricted and 2 is denied. Values it
            // does not know fall back to NotDetermined.
            return status switch { 0 => MacPermissionState.NotDetermined,
                                   1 => MacPermissionState.Restricted,
                                   2 => MacPermissionState.Denied,
                                   3 => MacPermissionState.Granted,
                                   _ => MacPermissionState.NotDetermined };
        });
    }

    // ── 5. Speech Recognition ────────────────────────────────
    // Restricted is a hard stop, no dialog will ever appear.
    public static MacPermissionState SpeechRecognitionState()
    {
        // If the Speech framework cannot be loaded, the answer is Restricted, the same way
        // MicrophoneState handles a missing AVFoundation.
        if (!SpeechFramework.Value) return MacPermissionState.Restricted;
        return Guard(() =>
        {
            // A zero class pointer means the runtime has no SFSpeechRecognizer, so the answer is
            // Restricted.
            var cls = MacObjc.objc_getClass("SFSpeechRecognizer");
            if (cls == nint.Zero) return MacPermissionState.Restricted;
            var status = MacObjc.SendLong(cls, MacObjc.Sel("authorizationStatus"));
            // SFSpeechRecognizerAuthorizationStatus orders 1 and 2 the other way from
            // AVFoundation: 1 is denied and 2 is restricted, so the two switches are not
            // interchangeable.
            return status switch { 0 => MacPermissionState.NotDetermined,
                                   1 => MacPermissionState.Denied,
                                   2 => MacPermissionState.Restricted,
                                   3 => MacPermissionState.Granted,
                                   _ => MacPermissionState.NotDetermined };
        });
    }

    // ── 4. Input Monitoring ──────────────────────────────────

    public static MacPermissionState InputMonitoringState() => Guard(() =>
        // Listening counts as allowed when ANY of three checks says so:
        //   1. CGPreflightListenEventAccess — the documented ListenEvent check;
        //   2. IOHIDCheckAccess == Granted (0);
        //   3. AXIsProcessTrusted — a trusted process may create a listen-only event tap.
        // Denied is reported only when IOHIDCheckAccess answers Denied (1) and the others say no.
        CGPreflightListenEventAccess() ? MacPermissionState.Granted
            : IOHIDCheckAccess(HidRequestTypeListenEvent) is 0
                ? MacPermissionState.Granted
            : AXIsProcessTrusted() ? MacPermissionState.Granted
            : IOHIDCheckAccess(HidRequestTypeListenEvent) is 1 ? MacPermissionState.Denied
                : MacPermissionState.NotDetermined);

    /// <summary>The raw answers of every check behind <see cref="InputMonitoringState"/>, for the log.</summary>
    public static string InputMonitoringDiagnostics() => Guard(() =>
        $"input-monitoring raw: IOHIDCheckAccess={IOHIDCheckAccess(HidRequestTypeListenEvent)} " +
        $"CGPreflightListenEventAccess={CGPreflightListenEventAccess()} " +
        $"accessibility={AXIsProcessTrusted()}", "input-monitoring raw: unavailable");

    /// <summary>Fires the request that belongs to a row id; unknown ids answer <c>false</c>.</summary>
    public static Task<bool> RequestAsync(string id, CancellationToken cancellationToken = default) => id switch
    {
        ScreenRecordingId => Task.FromResult(RequestScreenRecording()),
        AccessibilityId => Task.FromResult(RequestAccessibility()),
        MicrophoneId => RequestMicrophoneAsync(cancellationToken),
        SpeechRecognitionId => RequestSpeechRecognitionAsync(cancellationToken),
        InputMonitoringId => Task.FromResult(RequestInputMonitoring()),
        _ => Task.FromResult(false),
    };

    /// <summary>
    /// The bool is what the native call returns at once, not the user's later choice; a missing
    /// CoreGraphics yields false.
    /// </summary>
    public static bool RequestScreenRecording() =>
        Guard(CGRequestScreenCaptureAccess, false);

    /// <summary>
    /// The return value is the current trust, so it stays false while the dialog is still open;
    /// callers have to re-read AccessibilityState later.
    /// </summary>
    public static bool RequestAccessibility() => Guard(() =>
    {
        // If either global is missing, options is zero and the call receives no dictionary.
        var options = CreateAccessibilityPromptOptions();
        // The finally releases the dictionary this method owns, and skips a zero pointer because
        // CFRelease must not receive NULL.
        try { return AXIsProcessTrustedWithOptions(options); }
        finally { if (options != nint.Zero) MacObjc.CFRelease(options); }
    }, false);

    /// <summary>
    /// Both native requests run before their results are combined, so the IOKit request is sent
    /// even when CoreGraphics already answers true.
    /// </summary>
    public static bool RequestInputMonitoring() => Guard(() =>
    {
        // CoreGraphics' own request.
        var cgRequested = CGRequestListenEventAccess();
        // IOKit's twin; both are always fired.
        var ioRequested = IOHIDRequestAccess(HidRequestTypeListenEvent);
        // The result is true when either framework reports access, for example CG false and IOKit
        // true gives true.
        return cgRequested || ioRequested;
    }, false);

    // ── 3/5. The two Objective-C requests ──

    /// <summary>
    /// Fires the genuine dialog and returns the <b>user's</b> answer, or <c>false</c> when
    /// the framework is absent or the request cannot be sent.
    /// </summary>
    public static Task<bool> RequestMicrophoneAsync(CancellationToken cancellationToken = default)
    {
        // This returns false without touching the runtime when AVFoundation cannot be loaded.
        if (!AvFoundation.Value) return Task.FromResult(false);
        var mediaType = MacObjc.GlobalObject("AVMediaTypeAudio");
        var cls = MacObjc.objc_getClass("AVCaptureDevice");
        // The media type and the class are both needed for the selector send, so a missing one
        // fails the request at once.
        if (mediaType == nint.Zero || cls == nint.Zero) return Task.FromResult(false);

        // The slot is passed by ref so RunBlockRequestAsync can swap the shared static field that
        // the callback later reads.
        return RunBlockRequestAsync(
            ref _microphoneRequest,
            handler => MacObjc.SendVoidPtrPtr(cls,
                MacObjc.Sel("requestAccessForMediaType:completionHandler:"), mediaType, handler),
            MicrophoneBlock,
            cancellationToken);
    }

    /// <summary>
    /// This has the same shape as RequestMicrophoneAsync, but requestAuthorization: is a class
    /// method that takes only the block.
    /// </summary>
    public static Task<bool> RequestSpeechRecognitionAsync(CancellationToken cancellationToken = default)
    {
        if (!SpeechFramework.Value) return Task.FromResult(false);
        var cls = MacObjc.objc_getClass("SFSpeechRecognizer");
        if (cls == nint.Zero) return Task.FromResult(false);

        // The completion lands in OnSpeechAnswered through SpeechBlock and _speechRequest.
        return RunBlockRequestAsync(
            ref _speechRequest,
            handler => MacObjc.SendVoidPtr(cls,
                MacObjc.Sel("requestAuthorization:"), handler),
            SpeechBlock,
            cancellationToken);
    }

    // ────────────────────────────── System Settings & bundle ──────────────────────────────

    /// <summary>Opens the Privacy & Security pane that belongs to a row id.</summary>
    public static Task OpenSettingsAsync(string id, CancellationToken cancellationToken = default)
    {
        // An unknown id falls back to the general Privacy anchor instead of failing.
        var pane = id switch
        {
            ScreenRecordingId => "Privacy_ScreenCapture",
            AccessibilityId => "Privacy_Accessibility",
            MicrophoneId => "Privacy_Microphone",
            SpeechRecognitionId => "Privacy_SpeechRecognition",
            InputMonitoringId => "Privacy_ListenEvent",
            _ => "Privacy",
        };
        // For example, MicrophoneId opens
        // "x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone" through
        // /usr/bin/open.
        return OpenAsync("x-apple.systempreferences:com.apple.preference.security?" + pane, cancellationToken);
    }

    /// <summary>
    /// A fixed identifier is used when the main bundle reports none or blank, and the tccutil
    /// resets use that value.
    /// </summary>
    public static string BundleIdentifier =>
        ReadBundleString("bundleIdentifier") ?? "com.cyvovik.desktop";

    /// <summary>The running .app bundle, or null when not running from one.</summary>
    public static string? BundlePath
    {
        // This reads mainBundle's bundlePath each time, with no caching.
        get
        {
            var path = ReadBundleString("bundlePath");
            // A path without the .app suffix (compared case-insensitively) yields null, so
            // RevealInFinderAsync and RelaunchForPermissionsAsync return false.
            if (path is null || !path.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return null;
            return path;
        }
    }

    private static string? ReadBundleString(string selector)
    {
        // The push and pop bracket the calls so any autoreleased objects they return are drained;
        // the finally pops even after an exception.
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var bundle = MacObjc.Send(MacObjc.objc_getClass("NSBundle"), MacObjc.Sel("mainBundle"));
            // Blank strings become null so callers' null checks and ?? fallbacks take effect.
            var value = MacObjc.ToManaged(MacObjc.Send(bundle, MacObjc.Sel(selector)));
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception) { return null; }
        finally { MacObjc.objc_autoreleasePoolPop(pool); }
    }

    /// <summary>
    /// These are tccutil service names and differ from the pane anchors, for example
    /// InputMonitoringId maps to ListenEvent; unknown ids give null.
    /// </summary>
    private static string? TccServiceName(string id) => id switch
    {
        ScreenRecordingId => "ScreenCapture",
        AccessibilityId => "Accessibility",
        MicrophoneId => "Microphone",
        SpeechRecognitionId => "SpeechRecognition",
        InputMonitoringId => "ListenEvent",
        _ => null,
    };

    /// <summary>Clears macOS's stored answer for one row through tccutil.</summary>
    public static async Task<(bool, string)> ResetAsync(string id, CancellationToken cancellationToken = default)
    {
        // An id with no service name returns a failure message and does not start tccutil.
        var service = TccServiceName(id);
        if (service is null) return (false, "ไม่รู้จักสิทธิ์นี้");

        // This runs "tccutil reset <service> <bundle id>", which clears the stored answer only for
        // this bundle identifier.
        var (exitCode, output) = await RunAsync("/usr/bin/tccutil",
            new[] { "reset", service, BundleIdentifier }, cancellationToken);
        if (exitCode == 0) return (true, "ล้างสถานะเดิมของสิทธิ์นี้แล้ว");
        // When tccutil's output contains -10814, the message asks the user to move the app into
        // Applications; otherwise the exit code and raw output are shown.
        return (false, output.Contains("-10814")
            ? "macOS หาแอปตัวที่ลงทะเบียนไว้ไม่เจอ — ย้าย CyvoVik ไปที่โฟลเดอร์ Applications ก่อน"
            : $"tccutil ตอบกลับ {exitCode}: {output}");
    }

    public static async Task<bool> RevealInFinderAsync(CancellationToken cancellationToken = default)
    {
        // This needs a .app bundle; without one nothing is started and the answer is false.
        var path = BundlePath;
        if (path is null) return false;
        // "open -R" selects the bundle in Finder instead of launching it, and only a zero exit
        // code counts as success.
        var (exitCode, _) = await RunAsync("/usr/bin/open", new[] { "-R", path }, cancellationToken);
        return exitCode == 0;
    }

    /// <summary>Clears every stored answer macOS holds for this app.</summary>
    public static async Task<(bool, string)> ResetAllAsync(CancellationToken cancellationToken = default)
    {
        // "All" clears every service at once for this bundle identifier instead of the single
        // service ResetAsync targets.
        var (exitCode, output) = await RunAsync("/usr/bin/tccutil",
            new[] { "reset", "All", BundleIdentifier }, cancellationToken);
        return exitCode == 0
            ? (true, "ล้างสิทธิ์เดิมของ CyvoVik ออกจาก macOS แล้ว")
            : (false, $"tccutil ตอบกลับ {exitCode}: {output}");
    }

    /// <summary>Starts a new instance of the bundle straight into the permissions page.</summary>
    public static async Task<bool> RelaunchForPermissionsAsync(CancellationToken cancellationToken = default)
    {
        // Without a .app bundle there is nothing to relaunch, so the answer is false.
        var path = BundlePath;
        if (path is null) return false;
        // -n starts a new instance even while this one is running, and everything after --args
        // reaches that instance as its command line.
        var (exitCode, _) = await RunAsync("/usr/bin/open",
            new[] { "-n", path, "--args", "--permissions" }, cancellationToken);
        return exitCode == 0;
    }

    /// <summary>
    /// This never throws: any failure, including cancellation, becomes an exit code of -1 with the
    /// exception message.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunAsync(
        string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        try
        {
            // UseShellExecute must be false for stream redirection and for ArgumentList to be
            // honoured.
            var startInfo = new ProcessStartInfo(fileName)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Each ArgumentList entry reaches the child as one argument, so a bundle path with
            // spaces is not split.
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

            using var process = Process.Start(startInfo);
            // Process.Start can return null, which is reported as -1 with a message naming the
            // file.
            if (process is null) return (-1, "เรียก " + fileName + " ไม่ได้");

            // Both streams are read before waiting, so a child that fills a pipe cannot stall
            // while this waits for it to exit.
            var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
            // Cancellation throws here and is caught below, so the caller gets (-1, message), not
            // an exception.
            await process.WaitForExitAsync(cancellationToken);
            var exitCode = process.ExitCode;
            var error = await stderr;
            var output = await stdout;
            // stderr comes before stdout in the combined text, and the result is trimmed.
            return (exitCode, (error + output).Trim());
        }
        catch (Exception e)
        {
            return (-1, e.Message);
        }
    }

    /// <summary>
    /// Unlike RunAsync, this catches nothing, so start failures and cancellation reach the caller.
    /// A null process returns without waiting.
    /// </summary>
    public static async Task OpenAsync(string url, CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, CreateNoWindow = true };
        startInfo.ArgumentList.Add(url);
        using var process = Process.Start(startInfo);
        if (process != null) await process.WaitForExitAsync(cancellationToken);
    }

    // ── Completion blocks, one per request ──

    private static unsafe nint MicrophoneBlock => _microphoneBlock != 0 ? _microphoneBlock
        : _microphoneBlock = MacObjc.GlobalBlock((nint)(delegate* unmanaged<nint, byte, void>)&OnMicrophoneAnswered);

    /// <summary>
    /// The block is built on first use around OnSpeechAnswered and then reused, so every speech
    /// request shares it and the answer is routed through _speechRequest.
    /// </summary>
    private static unsafe nint SpeechBlock => _speechBlock != 0 ? _speechBlock
        : _speechBlock = MacObjc.GlobalBlock((nint)(delegate* unmanaged<nint, nint, void>)&OnSpeechAnswered);

    /// <summary>
    /// Native code calls this with the block and a byte. The exchange takes the pending source and
    /// empties the slot, and any non-zero byte means granted.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnMicrophoneAnswered(nint block, byte granted)
        => System.Threading.Interlocked.Exchange(ref _microphoneRequest, null)?.TrySetResult(granted != 0);

    /// <summary>
    /// Only status 3 completes with true; any other status completes with false.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnSpeechAnswered(nint block, nint status)
        // SFSpeechRecognizerAuthorizationStatusAuthorized = 3
        => System.Threading.Interlocked.Exchange(ref _speechRequest, null)?.TrySetResult(status == 3);

    /// <summary>
    /// This is the shared engine for the two block-based requests; the returned task finishes on
    /// the user's answer, on cancellation, when a newer request replaces it, or when the send
    /// throws.
    /// </summary>
    private static Task<bool> RunBlockRequestAsync(
        ref TaskCompletionSource<bool>? slot,
        Action<nint> invoke,
        nint handler,
        CancellationToken cancellationToken)
    {
        // If the block could not be built, the request is never sent and the answer is false.
        if (handler == nint.Zero) return Task.FromResult(false);

        // RunContinuationsAsynchronously keeps awaiting code from running inline on the native
        // callback thread inside TrySetResult.
        var pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Retake the slot: a second tap while the first dialog is still up supersedes the
        // earlier request rather than racing it for the same block.
        System.Threading.Interlocked.Exchange(ref slot, pending)?.TrySetResult(false);

        // Cancellation completes the task with false but leaves it in the slot; a late callback
        // then finds it already completed and its TrySetResult does nothing.
        if (cancellationToken.CanBeCanceled)
            cancellationToken.Register(() => pending.TrySetResult(false));

        // The handler is handed to the selector send; macOS calls it later, possibly after this
        // method has returned.
        try { invoke(handler); }
        catch { pending.TrySetResult(false); }   // a stale selector must never wedge the caller

        // The caller receives the task, not the slot, so replacing the slot later does not change
        // which task the caller holds.
        return pending.Task;
    }

    // ────────────────────────────── Helpers ──────────────────────────────

    // The caller owns the returned dictionary and releases it after the call.
    private static nint CreateAccessibilityPromptOptions()
    {
        // Both globals are looked up by name, and a zero from either means no dictionary can be
        // built.
        var key = MacObjc.GlobalObject("kAXTrustedCheckOptionPrompt");
        var value = MacObjc.GlobalObject("kCFBooleanTrue");
        if (key == nint.Zero || value == nint.Zero) return nint.Zero;
        // The dictionary holds the single entry prompt = true, and RequestAccessibility releases
        // it.
        return MacObjc.CreateDictionary(new[] { key }, new[] { value });
    }

    /// <summary>
    /// A missing library or entry point answers <paramref name="fallback"/> instead of throwing.
    /// </summary>
    private static T Guard<T>(System.Func<T> read, T fallback)
    {
        // Only missing-library and missing-entry-point exceptions become the fallback; any other
        // exception still reaches the caller.
        try { return read(); }
        catch (DllNotFoundException) { return fallback; }
        catch (EntryPointNotFoundException) { return fallback; }
    }

    /// <summary>
    /// For state readers, an unloadable framework counts as Restricted, which turns off CanRequest.
    /// </summary>
    private static MacPermissionState Guard(System.Func<MacPermissionState> read) =>
        Guard(read, MacPermissionState.Restricted);

    /// <summary>
    /// Lazy loads the framework once on first use; later MicrophoneState and RequestMicrophoneAsync
    /// calls reuse the stored bool.
    /// </summary>
    private static readonly System.Lazy<bool> AvFoundation =
        new(() => MacObjc.TryLoadFramework("AVFoundation"));

    /// <summary>
    /// The Speech framework load is cached the same way and checked by both speech members before
    /// any runtime call.
    /// </summary>
    private static readonly System.Lazy<bool> SpeechFramework =
        new(() => MacObjc.TryLoadFramework("Speech"));
}
