/*
 * Records microphone audio into a mono, 16 kHz, 16-bit integer WAV file by sending raw Objective-C
 * messages through MacObjc. Start checks the framework and microphone permission, stops any
 * earlier recording, builds a settings dictionary with CreateSettings, then creates and starts a
 * recorder and keeps its handle in _recorder. IsRecording, Elapsed and Level query that handle
 * only while it is non-zero. Stop sends stop and release, clears the handle and CurrentFile, and
 * returns the file only if it exists on disk. Dispose runs Stop once, and NewRecordingPath
 * supplies timestamped file names under the user's application data folder.
 */
using System.Globalization;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// บันทึกเสียงจากไมโครโฟน → 16 kHz ช่องเดียว (PCM = ตรงตามที่ Groq STT รับเป็น WAV เลย ไม่ต้องแปลง)
/// ใช้ AVAudioRecorder ผ่าน objc runtime เหมือน <see cref="MacAppKit"/> — ไม่ผูก Binding
/// ต้องมี entitlement com.apple.security.device.audio-input ใน entitlements
/// </summary>
public sealed class MacAudioRecorder : IDisposable
{
    // kAudioFormatLinearPCM = 'lpcm'
    private const int LinearPcmFormatId = 0x6C70636D;
    private const int SampleRate = 16000;

    // AVFoundation ยังไม่ถูกโหลดเสมอไป — บังคับโหลดก่อนอัด ไม่เช่นนั้น objc_getClass("AVAudioRecorder") = 0
    // แล้วผู้ใช้ได้แค่ “เครื่องนี้อัดเสียงไม่ได้”
    private readonly Lazy<bool> _avFoundation = new(() => MacObjc.TryLoadFramework("AVFoundation"));

    /// <summary>
    /// Reading this forces the lazy framework load once, and the AVAudioRecorder class lookup can
    /// only succeed after that load.
    /// </summary>
    public bool IsSupported => _avFoundation.Value && MacObjc.objc_getClass("AVAudioRecorder") != 0;
    /// <summary>
    /// Retained native recorder handle, where 0 means no recorder; Start sets it only after record
    /// succeeds, and Stop resets it after release.
    /// </summary>
    private nint _recorder;
    public string? CurrentFile { get; private set; }
    /// <summary>
    /// Asks the native recorder itself, so a recorder that has stopped on its own reads false even
    /// while its handle is still held.
    /// </summary>
    public bool IsRecording => _recorder != 0 && MacObjc.SendBool(_recorder, MacObjc.Sel("isRecording")) != 0;
    public double Elapsed => _recorder != 0 ? MacObjc.SendDouble(_recorder, MacObjc.Sel("currentTime")) : 0;

    /// <summary>ระดับเสียง 0–1 (ใช้กับ progress) — ต้อง updateMeters ก่อนถึงอ่านได้ (AVAudioRecorder metering)</summary>
    public double Level
    {
        get
        {
            if (_recorder == 0)
            {
                return 0;
            }

            // Meter values change only when updateMeters is called, so Level calls it on every
            // read; they exist only because Start enabled metering.
            MacObjc.Send(_recorder, MacObjc.Sel("updateMeters"));
            // Channel 0 is the only channel, because the settings request mono.
            float db = MacObjc.SendFloatLong(_recorder, MacObjc.Sel("averagePowerForChannel:"), 0);
            // ช่วง -60 dB..0 dB (0 คือเสียงดังเต็ม) → 0..1 แบบเส้นตรง
            if (double.IsNaN(db) || db <= -60)
            {
                return 0;
            }

            // Example: -30 dB gives (-30 + 60) / 60 = 0.5, and 0 dB gives 1; any positive reading
            // is clamped to 1.
            return Math.Clamp((db + 60) / 60.0, 0, 1);
        }
    }

    /// <summary>เริ่มอัดลง <paramref name="path"/> (WAV 16-bit PCM) — null = สำเร็จ</summary>
    public string? Start(string path)
    {
        if (!IsSupported)
        {
            return "เครื่องนี้โหลด AVFoundation ไม่ได้ จึงอัดเสียงไม่ได้";
        }

        // ตรวจสิทธิ์ไมค์ก่อน เพราะถ้า OS ปฏิเสธ การอัดจะล้มเงียบ ๆ โดยผู้ใช้ไม่เห็นอะไรเลย
        if (MacPermissions.MicrophoneState() != MacPermissionState.Granted)
        {
            return "ยังไม่ได้รับสิทธิ์ไมโครโฟน — กด “สิทธิ์ macOS” แล้วอนุญาต Microphone ก่อน";
        }

        // Releases any recorder still held, so calling Start twice does not leak the earlier
        // native object; the earlier file stays on disk.
        Stop();
        // Any autoreleased objects made during setup are drained by the matching pop in finally,
        // on every exit path including the early returns.
        nint pool = MacObjc.objc_autoreleasePoolPush();
        nint settings = 0;
        try
        {
            // Creates the target folder first so the recorder can create its file there.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            settings = CreateSettings();
            if (settings == 0)
            {
                return "สร้างค่าตั้งต้นของตัวอัดเสียงไม่สำเร็จ";
            }

            nint alloc = MacObjc.Send(MacObjc.objc_getClass("AVAudioRecorder"), MacObjc.Sel("alloc"));
            // The error out-parameter is passed as 0, so failure is seen only as a zero return.
            nint recorder = MacObjc.SendPtrPtrPtr(alloc, MacObjc.Sel("initWithURL:settings:error:"),
                MacObjc.FileUrl(path), settings, 0);
            if (recorder == 0)
            {
                return "เปิดตัวอัดเสียงไม่สำเร็จ";
            }

            MacObjc.SendVoidBool(recorder, MacObjc.Sel("setMeteringEnabled:"), 1);
            if (MacObjc.SendBool(recorder, MacObjc.Sel("record")) == 0)
            {
                // This recorder was never stored in _recorder, so it must be released here or
                // nothing else would release it.
                MacObjc.Send(recorder, MacObjc.Sel("release"));
                return "macOS ปฏิเสธการเริ่มอัดเสียง — ตรวจว่ามีไมโครโฟนต่ออยู่และแอปอื่นไม่ได้ยึดไว้";
            }

            _recorder = recorder;
            CurrentFile = path;
            return null;
        }
        catch (Exception ex)
        {
            // Any managed exception becomes a message, which keeps the contract that only a null
            // return means success.
            return "อัดเสียงไม่สำเร็จ: " + ex.Message;
        }
        finally
        {
            if (settings != 0)
            {
                // The dictionary made by CreateSettings is released on every path once the
                // recorder has been created from it.
                MacObjc.CFRelease(settings);
            }

            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>หยุดแล้วคืน path ไฟล์ที่อัด (null = ไม่มีอะไรอัด)</summary>
    public string? Stop()
    {
        if (_recorder == 0)
        {
            return null;
        }

        string? file = CurrentFile;
        // Native failures during stop or release are swallowed so that the handle and CurrentFile
        // are still cleared below.
        try
        {
            MacObjc.Send(_recorder, MacObjc.Sel("stop"));
            MacObjc.Send(_recorder, MacObjc.Sel("release"));
        }
        catch
        {
        }

        _recorder = 0;
        CurrentFile = null;
        return file is not null && File.Exists(file) ? file : null;
    }

    private static nint CreateSettings()
    {
        // Keys and values are paired by index, so both arrays must keep the same length and order.
        nint[] keys =
        [
            MacObjc.GlobalObject("AVFormatIDKey"),
            MacObjc.GlobalObject("AVSampleRateKey"),
            MacObjc.GlobalObject("AVNumberOfChannelsKey"),
            MacObjc.GlobalObject("AVLinearPCMBitDepthKey"),
            MacObjc.GlobalObject("AVLinearPCMIsFloatKey"),
            MacObjc.GlobalObject("AVLinearPCMIsBigEndianKey"),
        ];
        nint[] values =
        [
            MacObjc.NumberFromInt(LinearPcmFormatId),
            MacObjc.NumberFromDouble(SampleRate),
            MacObjc.NumberFromInt(1),
            MacObjc.NumberFromInt(16),
            MacObjc.NumberFromBool(false),
            MacObjc.NumberFromBool(false),
        ];
        return MacObjc.CreateDictionary(keys, values);
    }

    public static string NewRecordingPath()
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CyvoVik", "recordings");
        Directory.CreateDirectory(dir);
        // The invariant-culture timestamp keeps its digits and calendar the same whatever the
        // user's locale.
        return Path.Combine(dir, "mic-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".wav");
    }

    public void Dispose()
    {
        // Makes Dispose safe to call more than once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Stop();
    }

    private bool _disposed;
}
