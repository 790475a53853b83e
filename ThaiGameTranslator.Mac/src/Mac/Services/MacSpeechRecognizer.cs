/*
 * Transcribes an audio file on macOS by calling the Speech framework through Objective-C runtime
 * messages, and also lists supported locales and sums up recognizer status. TranscribeFileAsync
 * checks framework support, that the file exists and permission, then parks a TaskCompletionSource
 * in the static _pending slot and starts a native recognition task. The result-block handle for
 * that task is stored as the task's AsyncState. OnResult is called from native code, matches its
 * block against the slot's AsyncState, and completes the request through Settle, which also frees
 * the slot. Because _pending is static, only one transcription across all instances is awaited at
 * a time, and a newer call displaces the older one with a failure result.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ThaiGameTranslator.Core;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// ถอดเสียงไฟล์เสียงบนเครื่องด้วย <c>SFSpeechURLRecognitionRequest</c> ของ macOS
/// คืน <see cref="MacTranscription"/> เสมอ ไม่โยน exception
/// </summary>
public sealed partial class MacSpeechRecognizer
{
    /// <summary>
    /// ข้อความเมื่อ macOS ปิดสวิตช์ <c>Dictation</c> อยู่ — การอนุญาตสิทธิ์ในแอปหรือการเพิ่มภาษาอย่างเดียวไม่พอ
    /// </summary>
    public const string DictationDisabledMessage =
        "ถอดเสียงไม่ได้เพราะ macOS ปิดสวิตช์ Dictation อยู่\n" +
        "ตัวถอดเสียงของ macOS ทำงานได้ต่อเมื่อเปิด Dictation ให้ทั้งเครื่อง การกดอนุญาตสิทธิ์ในแอปอย่างเดียวไม่พอ (แอปเห็นว่าสิทธิ์ผ่านแล้วก็จริง แต่ระบบยังไม่ยอมให้เริ่ม)\n\n" +
        "วิธีเปิด: System Settings ▸ Keyboard ▸ Dictation\n" +
        "1. เปิด **สวิตช์ Dictation** ตัวบนสุด — นี่คือตัวที่ขาด\n" +
        "2. แล้วค่อยเพิ่มภาษาไทยในรายการภาษา\n\n" +
        "การเพิ่มภาษาอย่างเดียวไม่พอ: ภาษาไทยจะถูกดาวน์โหลดมาเรียบร้อยแต่ยังถอดเสียงไม่ได้ ถ้าสวิตช์ตัวบนยังไม่ติด\nเปิดแล้วกลับมากดใหม่ได้เลย ไม่ต้องเปิดแอปใหม่";

    /// <summary>
    /// The framework load runs once per instance, the first time IsSupported is read. After that
    /// the cached result is reused and the load is not tried again.
    /// </summary>
    private readonly Lazy<bool> _speech = new(() => MacObjc.TryLoadFramework("Speech"));

    /// <summary>มี Speech framework หรือไม่</summary>
    public bool IsSupported => _speech.Value && MacObjc.objc_getClass("SFSpeechRecognizer") != nint.Zero;

    /// <summary>
    /// ภาษาทั้งหมดที่ macOS นี้เสนอให้ถอดเสียงได้ (เช่น <c>th-TH</c>, <c>ja-JP</c>) เรียงตามตัวอักษร
    /// คืนรายการว่างเมื่อไม่มี Speech framework หรืออ่านไม่ได้
    /// </summary>
    public IReadOnlyList<string> SupportedLocales()
    {
        if (!IsSupported) return Array.Empty<string>();
        // The pool brackets every runtime call below, so autoreleased objects made here are
        // released in finally on the success, early-return and catch paths alike.
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var cls = MacObjc.objc_getClass("SFSpeechRecognizer");
            var set = MacObjc.Send(cls, MacObjc.Sel("supportedLocales")); // NSSet<NSLocale>
            var all = MacObjc.Send(set, MacObjc.Sel("allObjects"));       // NSArray<NSLocale>
            var count = MacObjc.SendLong(all, MacObjc.Sel("count"));
            var objectAt = MacObjc.Sel("objectAtIndex:");
            var identifier = MacObjc.Sel("localeIdentifier");

            // count comes from the NSArray and sets the list capacity. A zero count gives an empty
            // list, which is still sorted and returned.
            var locales = new List<string>((int)count);
            for (nint i = 0; i < count; i++)
            {
                // NSString ที่ได้เป็น autoreleased — อ่านออกมาเก็บเป็น managed string ก่อน pool จะ pop
                var locale = MacObjc.SendPtr(all, objectAt, i);
                locales.Add(MacObjc.ToManaged(MacObjc.Send(locale, identifier)));
            }
            // Case-insensitive ordinal order, so "en-US" comes before "ja-JP", which comes before
            // "th-TH".
            locales.Sort(StringComparer.OrdinalIgnoreCase);
            return locales;
        }
        catch (Exception) { return Array.Empty<string>(); }
        finally { MacObjc.objc_autoreleasePoolPop(pool); }
    }

    /// <summary>ภาษานี้อยู่ใน <see cref="SupportedLocales"/> ของเครื่อง (ไม่สนตัวพิมพ์)</summary>
    public bool SupportsLocale(string locale)
        => SupportedLocales().Any(x => string.Equals(x, locale, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// สรุปสถานะตัวถอดเสียงของ locale นี้เป็นข้อความบรรทัดเดียว: สิทธิ์, ความพร้อม,
    /// การถอดเสียงบนเครื่อง และจำนวนภาษาที่รองรับ
    /// </summary>
    public string Diagnostics(string locale = "th-TH")
    {
        // Returns before touching the Objective-C runtime when the framework or class is missing,
        // so no pool is pushed on that path.
        if (!IsSupported) return "speech: ไม่มี Speech framework";
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var cls = MacObjc.objc_getClass("SFSpeechRecognizer");
            // 0 notDetermined, 1 denied, 2 restricted, 3 authorized
            var status = MacObjc.SendLong(cls, MacObjc.Sel("authorizationStatus"));
            // alloc ของ locale ที่ไม่รองรับคืน nil
            var locale2 = MacObjc.SendPtr(MacObjc.objc_getClass("NSLocale"), MacObjc.Sel("localeWithLocaleIdentifier:"), MacObjc.ToNsString(locale));
            var alloced = MacObjc.SendPtr(MacObjc.Send(cls, MacObjc.Sel("alloc")), MacObjc.Sel("initWithLocale:"), locale2);
            // When the locale is unsupported, the summary stops here and reports only the
            // authorization status, without availability or on-device flags.
            if (alloced == nint.Zero)
                return $"speech: locale {locale} ไม่รองรับ (authorizationStatus={status})";

            // SendBool gives the Objective-C BOOL as a number, and any nonzero value counts as
            // YES.
            var available = MacObjc.SendBool(alloced, MacObjc.Sel("isAvailable")) != 0;
            var onDevice = MacObjc.SendBool(alloced, MacObjc.Sel("supportsOnDeviceRecognition")) != 0;
            // A typical line reads "speech: locale=th-TH authorizationStatus=3 isAvailable=True
            // supportsOnDeviceRecognition=True supportedLocales=…". SupportedLocales pushes and
            // pops its own nested pool here.
            return $"speech: locale={locale} authorizationStatus={status} isAvailable={available} "
                + $"supportsOnDeviceRecognition={onDevice} supportedLocales={SupportedLocales().Count}";
        }
        catch (Exception ex) { return "speech: อ่านสถานะไม่ได้ (" + ex.Message + ")"; }
        finally { MacObjc.objc_autoreleasePoolPop(pool); }
    }

    /// <summary>ตัวแทนการขอสิทธิ์การรู้จำเสียงพูด สำหรับเทสต์</summary>
    internal static Func<CancellationToken, Task<bool>>? EnsurePermissionForTest { get; set; }
    /// <summary>
    /// Test override for the permission state. It is read only after permission is refused, to pick
    /// the refusal message.
    /// </summary>
    internal static Func<MacPermissionState>? PermissionStateForTest { get; set; }

    /// <summary>
    /// Denied and Restricted each get their own guidance. Any other state, such as not yet
    /// determined, gets the ask-again message.
    /// </summary>
    internal static string PermissionRefusal(MacPermissionState state) => state switch
    {
        MacPermissionState.Denied     => "ยังไม่ได้อนุญาตการรู้จำเสียงพูด (Speech Recognition) — เปิดได้ที่ System Settings › ความเป็นส่วนตัวและความปลอดภัย › การรู้จำเสียงพูด แล้วเปิดสวิตช์ของ CyvoVik",
        MacPermissionState.Restricted => "เครื่องนี้ถูกจำกัดการรู้จำเสียงพูด (Speech Recognition) — ใช้ตัวถอดเสียงสำรองของ macOS ไม่ได้",
        _                             => "ยังไม่ได้อนุญาตการรู้จำเสียงพูด (Speech Recognition) — ลองอีกครั้งแล้วกดอนุญาตเมื่อ macOS ถาม",
    };

    /// <summary>
    /// The checks run in order: framework, file, permission, then native setup. Each precheck that
    /// fails returns before the static slot is taken, so a failed precheck never displaces a
    /// transcription already in progress.
    /// </summary>
    public async Task<MacTranscription> TranscribeFileAsync(string path, string locale = "th-TH", CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
            return new MacTranscription(false, "", "เครื่องนี้ไม่มี Speech framework");
        if (!System.IO.File.Exists(path))
            return new MacTranscription(false, "", "ไม่พบไฟล์เสียงที่จะถอด");

        // ขอสิทธิ์การรู้จำเสียงพูดก่อนเสมอ — อนุญาตไม่ได้ = ถอดไม่ได้
        var ensure = EnsurePermissionForTest ?? MacPermissions.EnsureSpeechRecognitionAsync;
        // The state is read only when ensure returns false, so the message matches the state after
        // the permission prompt.
        if (!await ensure(cancellationToken).ConfigureAwait(false))
            return new MacTranscription(false, "", PermissionRefusal((PermissionStateForTest ?? MacPermissions.SpeechRecognitionState)()));

        // Continuations run asynchronously so that setting the result from the native callback or
        // the cancellation registration does not run the awaiting caller's code on that thread.
        // Each request carries its own result block as the task's state, so a late callback from
        // an earlier request cannot settle this one.
        var pending = new TaskCompletionSource<MacTranscription>(NewResultBlock(), TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one transcription can be outstanding because the native result blocks report into a
        // single static slot; a newer call takes the slot and the displaced caller gets a failure
        // result instead of waiting forever.
        var displaced = Interlocked.Exchange(ref _pending, pending);
        // displaced is null when no earlier request was waiting. Otherwise the earlier caller gets
        // a failure result, not the current one.
        displaced?.TrySetResult(new MacTranscription(false, "", "มีงานถอดเสียงใหม่เข้ามาแทน"));

        // Cancellation completes the task with a timed-out result instead of throwing
        // OperationCanceledException. The registration is disposed when the method returns.
        using var _ = cancellationToken.Register(() => pending.TrySetResult(new MacTranscription(false, "", "ถอดเสียงนานเกินไป — ยกเลิกแล้ว")));

        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var cls = MacObjc.objc_getClass("SFSpeechRecognizer");
            var nsLocale = MacObjc.objc_getClass("NSLocale");
            var localeObj = MacObjc.SendPtr(nsLocale, MacObjc.Sel("localeWithLocaleIdentifier:"), MacObjc.ToNsString(locale));
            // initWithLocale: yields nil for a locale the recognizer does not accept, which is
            // checked just below.
            var recognizer = MacObjc.SendPtr(MacObjc.Send(cls, MacObjc.Sel("alloc")), MacObjc.Sel("initWithLocale:"), localeObj);
            // Settle both completes pending and returns the same result, so each early exit here
            // also releases the slot when it still holds this request.
            if (recognizer == nint.Zero)
                return Settle(pending, new MacTranscription(false, "", "macOS ไม่รองรับการถอดเสียงภาษา " + locale));
            if (MacObjc.SendBool(recognizer, MacObjc.Sel("isAvailable")) == 0)
                return Settle(pending, new MacTranscription(false, "", "ตัวถอดเสียงของ macOS ยังไม่พร้อม (ลองต่ออินเทอร์เน็ตหรือรอสักครู่)"));

            var url = MacObjc.FileUrl(path);
            var request = MacObjc.SendPtr(MacObjc.Send(MacObjc.objc_getClass("SFSpeechURLRecognitionRequest"), MacObjc.Sel("alloc")), MacObjc.Sel("initWithURL:"), url);
            if (request == nint.Zero)
                return Settle(pending, new MacTranscription(false, "", "สร้างคำขอถอดเสียงไม่สำเร็จ"));
            // Partial results are turned off. OnResult still ignores any result that is not final,
            // so the caller gets a single answer.
            MacObjc.SendVoidBool(request, MacObjc.Sel("setShouldReportPartialResults:"), 0);
            // On-device recognition is required only when the recognizer reports it supports it.
            // Otherwise the request keeps its default setting.
            if (MacObjc.SendBool(recognizer, MacObjc.Sel("supportsOnDeviceRecognition")) != 0)
                MacObjc.SendVoidBool(request, MacObjc.Sel("setRequiresOnDeviceRecognition:"), 1);

            // The block handle passed here is the same AsyncState value that OnResult compares
            // against, which ties each native callback to this request.
            MacObjc.SendPtrPtr(recognizer, MacObjc.Sel("recognitionTaskWithRequest:resultHandler:"), request, (nint)pending.Task.AsyncState!);
        }
        catch (Exception ex)
        {
            // A failure during native setup completes the request with the exception message
            // rather than leaving the caller waiting.
            return Settle(pending, new MacTranscription(false, "", "ถอดเสียงไม่สำเร็จ: " + ex.Message));
        }
        finally
        {
            // The pool is popped before the await below, so it is not held while waiting for the
            // callback.
            MacObjc.objc_autoreleasePoolPop(pool);
        }

        // Completes when OnResult settles the request, a newer call displaces it, or the token
        // fires, whichever comes first.
        return await pending.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// CompareExchange clears _pending only while it still holds this request, so a newer call's
    /// slot is left alone. TrySetResult does nothing if the task is already complete, for example
    /// after cancellation, yet the given result is still returned.
    /// </summary>
    private static MacTranscription Settle(TaskCompletionSource<MacTranscription> pending, MacTranscription result)
    {
        // ปล่อยช่องงานที่ค้างอยู่เฉพาะเมื่อยังเป็นงานนี้ แล้วส่งผลให้ผู้รอ
        Interlocked.CompareExchange(ref _pending, null, pending);
        pending.TrySetResult(result);
        return result;
    }

    /// <summary>
    /// แปลข้อความผิดพลาดของ <c>SFSpeechRecognizer</c>: ถ้าพูดถึง Siri หรือ Dictation
    /// ให้คืน <see cref="DictationDisabledMessage"/> แทน
    /// </summary>
    public static string Explain(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return "ถอดเสียงไม่สำเร็จ";
        // The matching is case-insensitive, so an error text such as "Siri and Dictation are
        // disabled" becomes the guidance message. Any other text is passed through unchanged.
        if (message.Contains("Dictation", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Siri", StringComparison.OrdinalIgnoreCase))
            return DictationDisabledMessage;
        return message;
    }

    /// <summary>เปิด System Settings ▸ Keyboard ▸ Dictation ตรง</summary>
    public static Task OpenDictationSettingsAsync(CancellationToken cancellationToken = default)
        => MacPermissions.OpenAsync("x-apple.systempreferences:com.apple.Keyboard-Settings.extension", cancellationToken);

    /// <summary>
    /// Returns an empty list when the transcription or its segments array is nil. The caller always
    /// gets a list, never null.
    /// </summary>
    private static List<MacTranscriptionSegment> ReadSegments(nint transcription)
    {
        var segments = new List<MacTranscriptionSegment>();
        if (transcription == nint.Zero) return segments;
        var all = MacObjc.Send(transcription, MacObjc.Sel("segments"));
        if (all == nint.Zero) return segments;
        var count = MacObjc.SendLong(all, MacObjc.Sel("count"));
        var objectAt = MacObjc.Sel("objectAtIndex:");
        var substring = MacObjc.Sel("substring");
        var timestamp = MacObjc.Sel("timestamp");
        var duration = MacObjc.Sel("duration");
        for (nint i = 0; i < count; i++)
        {
            var seg = MacObjc.SendPtrLong(all, objectAt, i);
            if (seg == nint.Zero) continue;
            var text = MacObjc.ToManaged(MacObjc.Send(seg, substring));
            // Segments with blank text are skipped, so the output can have fewer items than count.
            if (string.IsNullOrWhiteSpace(text)) continue;
            var start = MacObjc.SendDouble(seg, timestamp);
            var len = MacObjc.SendDouble(seg, duration);
            // Times are in seconds, and a segment always spans at least 0.08. For example,
            // timestamp 1.5 with duration 0 gives an end of 1.58, and duration 0.3 gives an end of
            // 1.8.
            segments.Add(new MacTranscriptionSegment(text, start, start + System.Math.Max(len, 0.08)));
        }
        return segments;
    }

    // ---------- callback จาก block native ----------
    private static TaskCompletionSource<MacTranscription>? _pending;

    /// <summary>
    /// Wraps OnResult as an unmanaged function pointer in a block. The returned handle becomes the
    /// task's AsyncState and serves as the request's identity.
    /// </summary>
    private static unsafe nint NewResultBlock()
        => MacObjc.GlobalBlock((nint)(delegate* unmanaged<nint, nint, nint, void>)&OnResult);

    /// <summary>
    /// Native code calls this method directly, so the body catches exceptions itself instead of
    /// letting them cross back into native code.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe void OnResult(nint block, nint result, nint error)
    {
        // ไม่มีงานรออยู่แล้ว หรือเป็นผลของงานก่อนหน้า (block คนละตัว) — ผลที่มาทีหลังไม่ต้องทำอะไร
        var mine = Volatile.Read(ref _pending);
        // A callback from a displaced or finished request finds a different or empty slot and
        // returns without touching the current request.
        if (mine is null || (nint)mine.Task.AsyncState! != block) return;
        try
        {
            // On an error, the caller gets the explained message, and the raw domain, code and
            // description are kept as a separate detail string.
            if (error != nint.Zero)
            {
                var msg = MacObjc.ToManaged(MacObjc.Send(error, MacObjc.Sel("localizedDescription")));
                var domain = MacObjc.ToManaged(MacObjc.Send(error, MacObjc.Sel("domain")));
                var code = MacObjc.SendLong(error, MacObjc.Sel("code"));
                // Settle clears the slot only while it still holds this request's task.
                Settle(mine, new MacTranscription(false, "", Explain(msg), null, $"{domain} {code}: {msg}"));
                return;
            }
            // A nil result without an error is ignored, and the request keeps waiting for a later
            // callback.
            if (result == nint.Zero) return;
            // รับเฉพาะผลสุดท้าย
            if (MacObjc.SendBool(result, MacObjc.Sel("isFinal")) == 0) return;

            var transcription = MacObjc.Send(result, MacObjc.Sel("bestTranscription"));
            var text = MacObjc.ToManaged(MacObjc.Send(transcription, MacObjc.Sel("formattedString")));
            var segs = ReadSegments(transcription);
            // A final result with blank formatted text counts as failure, "no speech found", even
            // when segments were read.
            Settle(mine, string.IsNullOrWhiteSpace(text)
                ? new MacTranscription(false, "", "ไม่พบคำพูดในไฟล์เสียง")
                : new MacTranscription(true, text, "ถอดเสียงด้วยตัวถอดเสียงของ macOS", segs));
        }
        catch (Exception ex)
        {
            // Any exception while reading the native result still settles the request, so the
            // awaiting caller is not left hanging.
            Settle(mine, new MacTranscription(false, "", "ถอดเสียงไม่สำเร็จ: " + ex.Message));
        }
    }
}
