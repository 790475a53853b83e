using System.Runtime.InteropServices;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>
/// ตัดคำด้วย word break iterator ของ ICU (ไทยไม่มีช่องว่างระหว่างคำ). โหลด ICU ของระบบ
/// (libicucore บน macOS, libicuuc บน Linux) ครั้งแรกที่ใช้ — ไม่มี ICU ก็ <see cref="IsAvailable"/> = false
/// </summary>
public static unsafe class WordBreaker
{
    /// <summary>
    /// These are ICU's UBRK_WORD break type and UBRK_DONE end marker.
    /// </summary>
    private const int UbrkWord = 1;
    private const int UbrkDone = -1;

    /// <summary>
    /// ICU is probed once, when the class is first used, and a failed probe stays null for the life
    /// of the process.
    /// </summary>
    private static readonly Icu? Lib = Icu.Load();

    public static bool IsAvailable => Lib is not null;

    /// <summary>แบ่งข้อความเป็นคำ ต่อกันแล้วได้ข้อความเดิม (ช่องว่างติดไปกับคำถัดไป) — null ถ้าไม่มี ICU หรือตัดไม่ได้</summary>
    public static List<string>? Tokens(string text)
    {
        if (Lib is null || string.IsNullOrEmpty(text)) return null;
        // This is an ICU UErrorCode. Positive values are failures, and zero or negative values
        // mean success or a warning.
        int status = 0;
        nint bi;
        fixed (char* p = text)
        fixed (byte* locale = "th"u8)
            bi = Lib.Open(UbrkWord, locale, p, text.Length, &status);
        if (bi == 0 || status > 0) return null;
        var pieces = new List<string>();
        try
        {
            // ICU boundaries are UTF-16 offsets, the same units as .NET string indexes, so the
            // slice needs no conversion.
            for (int start = Lib.First(bi), end = Lib.Next(bi); end != UbrkDone; start = end, end = Lib.Next(bi))
                pieces.Add(text[start..end]);
        }
        finally { Lib.Close(bi); }

        // A whitespace run is carried onto the word after it, as " world".
        var tokens = new List<string>();
        // Leading whitespace joins the first word and trailing whitespace joins the last. A
        // whitespace-only text gives a single token.
        string pending = string.Empty;
        foreach (var piece in pieces)
        {
            if (string.IsNullOrWhiteSpace(piece)) { pending += piece; continue; }
            tokens.Add(pending + piece);
            pending = string.Empty;
        }
        if (pending.Length > 0)
        {
            if (tokens.Count > 0) tokens[^1] += pending;
            else tokens.Add(pending);
        }
        return tokens;
    }

    private sealed class Icu
    {
        public delegate* unmanaged[Cdecl]<int, byte*, char*, int, int*, nint> Open;
        public delegate* unmanaged[Cdecl]<nint, int> FirstFn;
        public delegate* unmanaged[Cdecl]<nint, int> NextFn;
        public delegate* unmanaged[Cdecl]<nint, void> CloseFn;

        public int First(nint bi) => FirstFn(bi);
        public int Next(nint bi) => NextFn(bi);
        public void Close(nint bi) => CloseFn(bi);

        public static Icu? Load()
        {
            // Linux exports versioned names (ubrk_open_72); macOS's libicucore plain ones.
            string[] libraries = OperatingSystem.IsMacOS()
                ? ["/usr/lib/libicucore.dylib", "libicucore.dylib"]
                : ["libicuuc.so", .. Enumerable.Range(50, 50).Reverse().Select(v => $"libicuuc.so.{v}")];
            foreach (var name in libraries)
            {
                if (!NativeLibrary.TryLoad(name, out var handle)) continue;
                // The plain export name is tried first, then the suffixes _99 down to _50.
                foreach (var suffix in new[] { string.Empty }.Concat(Enumerable.Range(50, 50).Reverse().Select(v => $"_{v}")))
                {
                    if (!NativeLibrary.TryGetExport(handle, "ubrk_open" + suffix, out var open)) continue;
                    // If ubrk_open exists but a sibling export doesn't, this library is abandoned
                    // and the next file name is tried.
                    if (!NativeLibrary.TryGetExport(handle, "ubrk_first" + suffix, out var first)
                        || !NativeLibrary.TryGetExport(handle, "ubrk_next" + suffix, out var next)
                        || !NativeLibrary.TryGetExport(handle, "ubrk_close" + suffix, out var close))
                        break;
                    return new Icu
                    {
                        Open = (delegate* unmanaged[Cdecl]<int, byte*, char*, int, int*, nint>)open,
                        FirstFn = (delegate* unmanaged[Cdecl]<nint, int>)first,
                        NextFn = (delegate* unmanaged[Cdecl]<nint, int>)next,
                        CloseFn = (delegate* unmanaged[Cdecl]<nint, void>)close,
                    };
                }
            }
            return null;
        }
    }
}
