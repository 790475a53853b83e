/*
 * Runs text recognition on an image through the macOS Vision framework by sending Objective-C
 * messages through libobjc P/Invoke. The file-path overload loads the bytes and defaults the
 * languages to Thai plus English. The byte overload serializes every call through a one-slot
 * semaphore and hands the work to Run. It retries once with Vision's own default languages when
 * the chosen ones fail and produce no lines. Run builds the handler and request inside an
 * autorelease pool, performs accurate recognition, takes the top candidate of each observation
 * with its box and confidence, and orders the lines top to bottom, then left to right. Failures
 * come back as a MacOcrResult with Ok false and a message rather than as exceptions.
 */
using System.Runtime.InteropServices;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>OCR ผ่าน Vision framework ของ macOS — ใช้ `VNRecognizeTextRequest`
/// ผ่าน objc runtime โดยตรง (no NuGet)</summary>
public static class MacVisionOcr
{
    /// <summary>
    /// Lazy means the framework load is tried once, the first time IsSupported is read, and its
    /// outcome is reused after that.
    /// </summary>
    private static readonly Lazy<bool> VisionLoaded = new(() => MacObjc.TryLoadFramework("Vision"));

    /// <summary>บอกว่าเครื่องนี้อ่าน Vision ได้ไหม (framework + class ครบ)</summary>
    public static bool IsSupported
        => VisionLoaded.Value && MacObjc.objc_getClass("VNRecognizeTextRequest") != nint.Zero;

    /// <summary>ภาษาที่เหมาะกับ source — ภาษาที่ใช้ร่วม en กันจะช่วยจับได้แม่น</summary>
    public static string[] LanguagesFor(string lang) => lang switch
    {
        "th" => ["th-TH", "en-US"],
        "en" => ["en-US"],
        "ja" => ["ja-JP", "en-US"],
        "zh" => ["zh-Hans", "zh-Hant", "en-US"],
        "ko" => ["ko-KR", "en-US"],
        _ => []
    };

    /// <summary>อ่านรูปไฟล์เดียว (คู่กับ ocrImage ของ Windows)</summary>
    public static MacOcrResult Read(string imagePath, params string[] languages)
    {
        if (!IsSupported)
            return new MacOcrResult(false, string.Empty, "เครื่องนี้ไม่มี Vision framework");
        if (!File.Exists(imagePath))
            return new MacOcrResult(false, string.Empty, "ไม่พบไฟล์รูป");
        // A null or empty languages array falls back to th-TH and en-US, so this overload always
        // names languages explicitly and turns auto-detection off.
        return Read(File.ReadAllBytes(imagePath), languages is { Length: > 0 } ? languages : ["th-TH", "en-US"],
            autoDetect: false);
    }

    /// <param name="languages">ภาษาที่จะใช้จดจำ (ส่งว่าง = ใช้ภาษาเริ่มต้นของ Vision แทน)</param>
    public static MacOcrResult Read(byte[] imageBytes, IReadOnlyList<string> languages, bool autoDetect)
    {
        if (!IsSupported)
            return new MacOcrResult(false, string.Empty, "เครื่องนี้ไม่มี Vision framework");
        if (imageBytes.Length == 0)
            return new MacOcrResult(false, string.Empty, "ไม่มีข้อมูลรูป");

        // A null list becomes an empty array; an empty array forces autoDetect on in the first
        // Run.
        var langs = languages?.ToArray() ?? [];
        // The gate is held across both Run calls, so the fallback attempt happens inside the same
        // serialized slot as the first try.
        Gate.Wait();
        try
        {
            // For example, langs of ["th-TH", "en-US"] with autoDetect false runs with those two
            // languages and no detection, while langs of [] runs with detection on.
            var result = Run(imageBytes, langs, autoDetect || langs.Length == 0);
            // ภาษาที่ระบุไม่ทำงานเลย ลองภาษาเริ่มต้นของ Vision
            if (!result.Ok && result.LineCount == 0 && langs.Length > 0)
            {
                var fallback = Run(imageBytes, [], autoDetect: true);
                // A successful fallback is returned with a note appended to its Detail; otherwise
                // the first result and its failure message are kept.
                return fallback.Ok ? fallback with { Detail = fallback.Detail + " (ใช้ภาษาเริ่มต้นของ Vision)" } : result;
            }
            return result;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>ทำ request หนึ่งครั้ง (ต้องถือ lock อยู่)</summary>
    private static MacOcrResult Run(byte[] imageBytes, string[] languages, bool autoDetect)
    {
        // The pool is popped in finally, so the autoreleased NSData, dictionary, handler, request
        // and strings live until after the results have been copied into managed strings.
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var handlerClass = MacObjc.objc_getClass("VNImageRequestHandler");
            var requestClass = MacObjc.objc_getClass("VNRecognizeTextRequest");
            if (handlerClass == nint.Zero || requestClass == nint.Zero)
                return new MacOcrResult(false, string.Empty, "Vision ใช้ไม่ได้บนเครื่องนี้");

            var data = NsData(imageBytes);
            if (data == nint.Zero)
                return new MacOcrResult(false, string.Empty, "อ่านข้อมูลรูปไม่ได้");

            // VNImageRequestHandler *handler = [[VNImageRequestHandler alloc] initWithData:data options:@{}];
            var handler = MacObjc.SendPtrPtr(MacObjc.Send(handlerClass, MacObjc.Sel("alloc")),
                MacObjc.Sel("initWithData:options:"), data, EmptyDictionary());
            // VNRecognizeTextRequest *request = [[VNRecognizeTextRequest alloc] init];
            var request = MacObjc.Send(MacObjc.Send(requestClass, MacObjc.Sel("alloc")), MacObjc.Sel("init"));
            if (handler == nint.Zero || request == nint.Zero)
                return new MacOcrResult(false, string.Empty, "สร้างคำขอ OCR ไม่สำเร็จ");

            // object จาก alloc/init เป็นของเรา — autorelease ให้ pool ปล่อยให้ตอนจบ
            MacObjc.Send(handler, MacObjc.Sel("autorelease"));
            MacObjc.Send(request, MacObjc.Sel("autorelease"));

            // LevelAccurate (0) selects the slower, more accurate recognition path.
            MacObjc.SendVoidLong(request, MacObjc.Sel("setRecognitionLevel:"), LevelAccurate);
            // The byte 1 is Objective-C YES, which turns on language correction.
            MacObjc.SendVoidBool(request, MacObjc.Sel("setUsesLanguageCorrection:"), 1);

            if (languages.Length > 0)
            {
                var array = MacObjc.CreateArray(languages.Select(MacObjc.ToNsString).ToArray());
                if (array != nint.Zero)
                {
                    MacObjc.SendVoidPtr(request, MacObjc.Sel("setRecognitionLanguages:"), array);
                    // The array from CreateArray is released once it has been passed to the
                    // request; Run does not touch it again.
                    MacObjc.CFRelease(array);
                }
            }
            // setAutomaticallyDetectsLanguage: มีเฉพาะ macOS รุ่นใหม่ — ตรวจ respondsToSelector ก่อนเรียก
            var autoSelector = MacObjc.Sel("setAutomaticallyDetectsLanguage:");
            // Sending a selector the object does not implement would raise, so on systems without
            // this setter auto-detection is simply left at its default.
            if (MacObjc.SendBoolPtr(request, MacObjc.Sel("respondsToSelector:"), autoSelector) != 0)
                MacObjc.SendVoidBool(request, autoSelector, (byte)(autoDetect ? 1 : 0));

            var requests = MacObjc.CreateArray([request]);
            if (requests == nint.Zero)
                return new MacOcrResult(false, string.Empty, "สร้างคำขอ OCR ไม่สำเร็จ");

            // A zero error pointer means no NSError comes back; only the boolean outcome is kept
            // to choose the message when there are no results.
            var performed = MacObjc.SendBoolPtrPtr(handler,
                MacObjc.Sel("performRequests:error:"), requests, nint.Zero) != 0;
            MacObjc.CFRelease(requests);

            // การอ่าน text จาก results ต้องอยู่ใน autorelease pool เพราะ NSString อัตโนมัติ
            var results = MacObjc.Send(request, MacObjc.Sel("results"));
            if (results == nint.Zero)
                return new MacOcrResult(false, string.Empty, performed ? "ไม่พบข้อความในรูป" : "Vision อ่านรูปนี้ไม่สำเร็จ");

            var lines = new List<MacOcrLine>();
            // The loop indexes from 0 to count - 1 with objectAtIndex:, and observations or
            // candidates that come back null are skipped.
            var count = MacObjc.SendLong(results, MacObjc.Sel("count"));
            var objectAt = MacObjc.Sel("objectAtIndex:");
            var topCandidates = MacObjc.Sel("topCandidates:");
            var stringSel = MacObjc.Sel("string");
            var confidence = MacObjc.Sel("confidence");
            var boundingBox = MacObjc.Sel("boundingBox");

            for (nint i = 0; i < count; i++)
            {
                var observation = MacObjc.SendPtrLong(results, objectAt, i);
                if (observation == nint.Zero) continue;
                // Asking topCandidates: for 1 returns at most the single best reading of each
                // observation.
                var candidates = MacObjc.SendPtrLong(observation, topCandidates, 1);
                if (candidates == nint.Zero || MacObjc.SendLong(candidates, MacObjc.Sel("count")) == 0) continue;
                var top = MacObjc.SendPtrLong(candidates, objectAt, 0);
                var text = MacObjc.ToManaged(MacObjc.Send(top, stringSel));
                if (string.IsNullOrWhiteSpace(text)) continue;
                // Confidence is read through the float-returning objc_msgSend binding, because the
                // return type must match the native float.
                var conf = SendFloat(top, confidence);
                var box = MacObjc.SendRect(observation, boundingBox);
                // A NaN or infinite confidence becomes 1.0; anything else is clamped into [0, 1],
                // for example 1.2 becomes 1 and -0.1 becomes 0.
                lines.Add(new MacOcrLine(text.Trim(), box.X, box.Y, box.Width, box.Height,
                    double.IsFinite(conf) ? Math.Clamp(conf, 0f, 1f) : 1.0));
            }

            // Vision ให้ bounding box เป็น normalized (origin ล่างซ้าย) → เรียงบน→ล่าง ซ้าย→ขวา
            lines = lines
                .OrderByDescending(l => Math.Round(l.Y + l.Height, 2))
                .ThenBy(l => l.X)
                .ToList();

            // The ordering above rounds each top edge (Y + Height) to two decimals, so lines whose
            // tops are 0.803 and 0.801 both sort as 0.80 and fall into one row ordered by X; the
            // text is then joined with newlines in that order.
            return lines.Count == 0
                ? new MacOcrResult(false, string.Empty, "ไม่พบข้อความในรูป")
                : new MacOcrResult(true, string.Join('\n', lines.Select(l => l.Text)),
                    $"อ่านด้วย Vision ของ macOS ({lines.Count} บรรทัด)", lines.Count, lines);
        }
        catch (Exception ex)
        {
            // Any exception from the native calls is turned into a failed result, with its message
            // after the prefix.
            return new MacOcrResult(false, string.Empty, "OCR ไม่สำเร็จ: " + ex.Message);
        }
        finally
        {
            MacObjc.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>NSData จาก byte[] — `dataWithBytes:length:` คัดลอกข้อมูลเข้า NSData จึงปล่อย GC handle แล้วได้</summary>
    private static nint NsData(byte[] bytes)
    {
        // Pinning keeps the GC from moving the array while native code reads from its address;
        // Read rejects zero-length input before this point.
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            return SendDataBytes(MacObjc.objc_getClass("NSData"), MacObjc.Sel("dataWithBytes:length:"),
                handle.AddrOfPinnedObject(), (nuint)bytes.Length);
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Returns an autoreleased empty dictionary, used as the handler's options argument.
    /// </summary>
    private static nint EmptyDictionary()
        => MacObjc.Send(MacObjc.objc_getClass("NSDictionary"), MacObjc.Sel("dictionary"));

    /// <summary>
    /// objc_msgSend has to be declared with the exact native return type, so the float getter needs
    /// its own binding.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern float SendFloat(nint receiver, nint selector);

    /// <summary>
    /// Matches dataWithBytes:length:, which takes a byte pointer and an unsigned length (nuint for
    /// NSUInteger).
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendDataBytes(nint receiver, nint selector, nint bytes, nuint length);

    /// <summary>ระดับ VNRequestTextRecognitionLevelAccurate = 0</summary>
    private const nint LevelAccurate = 0;

    /// <summary>Vision request ไม่ thread-safe — เรียง request เดี่ยว ๆ ทีละอัน</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
}
