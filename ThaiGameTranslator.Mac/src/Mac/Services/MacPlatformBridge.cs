/*
 * Reports which macOS features the translator can use, and runs the built-in screencapture and
 * pbpaste tools. GetCapabilities reads each permission state from MacPermissions once per call.
 * Map turns each state into a capability state and Explain turns it into a Thai hint, and the
 * method returns a fixed list. Screen capture and clipboard reading both go through RunAsync,
 * which starts the tool without a shell and collects its exit code and output.
 */
using System.Diagnostics;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// One row of the capability list: a stable Id, a Thai title, its state and the hint shown to the
/// user.
/// </summary>
public sealed record MacCapability(
    string Id,
    string Title,
    MacCapabilityState State,
    string Hint);

public sealed class MacPlatformBridge
{
    /// <summary>ข้อความ Hint ของฟีเจอร์ที่ใช้ได้ทันที (ไม่ต้องขอสิทธิ์) — คงไว้ที่เดียว ให้ UI และโฮสต์ตรงกัน.</summary>
    public const string GlobalHotkeyAvailableHint =
        "ใช้ได้ทันทีโดยไม่ต้องขอสิทธิ์ — ต้องใช้ Accessibility เฉพาะคีย์ลัดที่แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน";

    /// <summary>
    /// Used in place of the Explain text for the uia row once Accessibility is granted.
    /// </summary>
    public const string UiaAvailableHint =
        "อ่านข้อความจริงของหน้าต่างแอป Mac (Accessibility) เพื่อแก้คำที่ OCR อ่านผิด";

    public IReadOnlyList<MacCapability> GetCapabilities()
    {
        // Each state is read once. The Screen Recording state feeds both screen-capture and
        // system-audio, and the Accessibility state held in systemAudioAccess feeds both
        // global-hotkey and uia.
        var screenAccess = MacPermissions.ScreenRecordingState();
        var systemAudioAccess = MacPermissions.AccessibilityState();
        var microphoneAccess = MacPermissions.MicrophoneState();
        var speechAccess = MacPermissions.SpeechRecognitionState();
        return
        [
            new("screen-capture", "แปลหน้าจอ / เลือกพื้นที่", Map(screenAccess),
                Explain(screenAccess, "Screen Recording", "แปลหน้าจอและเลือกพื้นที่")),
            new("clipboard", "แปลจาก Clipboard", MacCapabilityState.Available,
                "ใช้ clipboard ของ macOS โดยตรง"),
            new("overlay", "คำแปลแบบ Overlay", MacCapabilityState.Available,
                "แสดงคำแปลทับหน้าจอ/เกมแบบคลิกทะลุได้ รวมถึงแอปที่เปิดเต็มจอ"),
            new("microphone", "ล่ามสด / บันทึกการประชุม",
                Map(microphoneAccess),
                Explain(microphoneAccess, "Microphone", "อัดเสียงจากไมโครโฟนเพื่อถอดข้อความและแปล")),
            new("speech-to-text", "ถอดเสียงเป็นข้อความ (ในเครื่อง)",
                Map(speechAccess),
                Explain(speechAccess, "Speech Recognition", "ถอดเสียงไทยเป็นข้อความด้วยเครื่องมือของ macOS แบบฟรี")),
            new("system-audio", "เสียงจากทั้งระบบ", Map(screenAccess),
                Explain(screenAccess, "Screen Recording", "ฟังเสียงจากทั้งระบบ (ScreenCaptureKit)")),
            HotkeyTapNeedsAccessibility()
                ? new("global-hotkey", "คีย์ลัดทั่วระบบ", Map(systemAudioAccess),
                    Explain(systemAudioAccess, "Accessibility",
                        "คีย์ลัดที่ต้องใช้ทางสำรอง (แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน)"))
                : new("global-hotkey", "คีย์ลัดทั่วระบบ", MacCapabilityState.Available, GlobalHotkeyAvailableHint),
            new("uia", "อ่านข้อความจาก UI แอปอื่น",
                Map(systemAudioAccess),
                systemAudioAccess == MacPermissionState.Granted
                    ? UiaAvailableHint
                    : Explain(systemAudioAccess, "Accessibility", "อ่านข้อความจริงของหน้าต่างแอป Mac")),
            new("renpy-hook", "Hook Text เกม Ren'Py", MacCapabilityState.Available,
                "ติดตั้ง tgt_text_hook.rpy ในโฟลเดอร์ game/ ของเกม แล้วรับข้อความผ่าน 127.0.0.1 — เปิดจาก โหมดแปลเกม"),
            new("engine-hook", "Hook Text เกม Unity / Unreal / KiriKiri", MacCapabilityState.Unsupported,
                "ใช้ BepInEx รุ่น Windows (winhttp.dll), proxy DLL ของ Unreal (Win64) และการ inject DLL เข้าเกม Windows ซึ่งไม่มีบน macOS — เกมเหล่านี้แปลด้วย OCR")
        ];
    }

    /// <summary>
    /// Returns false when the delegate is unset or throws. In that case global-hotkey is listed as
    /// Available with GlobalHotkeyAvailableHint instead of depending on Accessibility.
    /// </summary>
    private static bool HotkeyTapNeedsAccessibility()
    {
        try { return MacPermissions.HotkeyTapNeedsAccessibility?.Invoke() ?? false; }
        catch { return false; }
    }

    /// <summary>
    /// Only Granted gives Available and only Restricted gives Unsupported. Every other state, such
    /// as Denied, maps to PermissionRequired.
    /// </summary>
    private static MacCapabilityState Map(MacPermissionState state) => state switch
    {
        MacPermissionState.Granted => MacCapabilityState.Available,
        MacPermissionState.Restricted => MacCapabilityState.Unsupported,
        _ => MacCapabilityState.PermissionRequired
    };

    /// <summary>
    /// The purpose text appears only in the fallback branch, for states other than Granted, Denied
    /// and Restricted. For example, Denied with "Microphone" sends the user to System Settings,
    /// because macOS will not prompt again.
    /// </summary>
    private static string Explain(MacPermissionState state, string permission, string purpose) => state switch
    {
        MacPermissionState.Granted => $"อนุญาต {permission} แล้ว",
        MacPermissionState.Denied =>
            $"เคยปฏิเสธ {permission} ไว้ — macOS จะไม่ถามซ้ำ ต้องเปิดเองที่ System Settings ▸ Privacy & Security ▸ {permission}",
        MacPermissionState.Restricted => $"เครื่องนี้ใช้ {permission} ไม่ได้ (ถูกจำกัดโดยระบบหรือผู้ดูแล)",
        _ => $"กด “ขออนุญาต” เพื่อให้ macOS แสดงคำขอ {permission} สำหรับ{purpose}"
    };

    public async Task<string?> CaptureScreenAsync(CancellationToken cancellationToken = default)
    {
        return await CaptureAsync(false, cancellationToken);
    }

    /// <summary>ให้ผู้ใช้ลากเลือกพื้นที่ เหมือน Cmd+Shift+4 (screencapture -i).</summary>
    public async Task<string?> CaptureRegionAsync(CancellationToken cancellationToken = default)
    {
        return await CaptureAsync(true, cancellationToken);
    }

    private static async Task<string?> CaptureAsync(bool interactive, CancellationToken cancellationToken)
    {
        // A fresh GUID name for each capture keeps concurrent captures from writing the same file.
        // The file is left in the temp folder for the caller.
        var output = Path.Combine(Path.GetTempPath(), $"cyvovik-{Guid.NewGuid():N}.png");
        var arguments = interactive ? "-i -x" : "-x"; // ไม่มีเสียงชัตเตอร์ตอนแปลอัตโนมัติ
        var result = await RunAsync("/usr/sbin/screencapture", arguments + " " + Quote(output), cancellationToken);
        // The path is returned only when the tool exited with 0 and actually wrote the file;
        // otherwise the result is null.
        return result.ExitCode == 0 && File.Exists(output) ? output : null;
    }

    public async Task<string> ReadClipboardAsync(CancellationToken cancellationToken = default)
    {
        // Only standard output is returned; the exit code and standard error are ignored.
        var result = await RunAsync("/usr/bin/pbpaste", "", cancellationToken);
        return result.StandardOutput;
    }

    private static async Task<ProcessResult> RunAsync(string fileName, string arguments, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        process.Start();
        // Both pipes are read before waiting for exit, so the tool cannot stall on a full output
        // buffer.
        var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
        // If the token is cancelled, this throws out of the method instead of returning a
        // ProcessResult.
        await process.WaitForExitAsync(cancellationToken);
        return new ProcessResult(process.ExitCode, await stdout, await stderr);
    }

    private static string Quote(string value)
    {
        // Wraps the value in double quotes and backslash-escapes inner quotes so a path with
        // spaces stays one argument. For example, a b"c becomes "a b\"c".
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError);
}
