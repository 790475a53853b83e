using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace ThaiGameTranslator.Mac.Services.Overlay;

/// <summary>
/// Inserts ZERO WIDTH SPACE (U+200B) at Thai word-break points so the renderer can line-wrap.
///
/// Thai writes no spaces between words, so a Thai string without explicit break opportunities
/// cannot be wrapped. Word boundaries come from CoreFoundation's CFStringTokenizer with a Thai locale.
///
/// Results for display are cached in a bounded dictionary keyed by the original text.
/// </summary>
public static class ThaiTextBreaks
{
    private const char ZeroWidthSpace = '\u200B';

    /// kCFStringTokenizerUnitWordBoundary. Fixed by CoreFoundation's ABI; see the enum in
    /// CFStringTokenizer.h. Using a different unit silently changes the segmentation.
    private const nuint WordBoundary = 4;

    private static nint _thaiLocale;

    // Bounded: the cache is cleared when it reaches the cap.
    private const int DisplayCacheLimit = 512;
    private static readonly ConcurrentDictionary<string, string> DisplayCache =
        new(StringComparer.Ordinal);

    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [StructLayout(LayoutKind.Sequential)] private struct CFRange { public nint Location; public nint Length; }

    [DllImport(CoreFoundation, CharSet = CharSet.Unicode)]
    private static extern nint CFStringCreateWithCharacters(nint alloc, string chars, nint numChars);

    [DllImport(CoreFoundation)]
    private static extern nint CFLocaleCreate(nint alloc, nint localeIdentifier);

    [DllImport(CoreFoundation)]
    private static extern nint CFStringTokenizerCreate(nint alloc, nint str, CFRange range, nuint options, nint locale);

    [DllImport(CoreFoundation)]
    private static extern nuint CFStringTokenizerAdvanceToNextToken(nint tokenizer);

    [DllImport(CoreFoundation)]
    private static extern CFRange CFStringTokenizerGetCurrentTokenRange(nint tokenizer);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint obj);

    /// <summary>
    /// Returns <paramref name="text"/> with ZERO WIDTH SPACE inserted after every Thai word.
    /// Text without Thai is returned unchanged (no string walk beyond the scan, no allocation).
    /// </summary>
    public static string InsertBreakOpportunities(string text)
    {
        // The OS check comes last so strings without Thai return before any platform test; off
        // macOS the text is returned unchanged rather than tokenized.
        if (string.IsNullOrEmpty(text) || !ContainsThai(text) || !OperatingSystem.IsMacOS())
            return text ?? string.Empty;

        try
        {
            var ends = WordBoundaries(text);
            if (ends.Count == 0)
                return text;

            // A break is only inserted strictly inside the string and between two Thai characters.
            var output = new StringBuilder(text.Length + ends.Count);
            int cursor = 0;
            foreach (var end in ends)
            {
                // Skips boundaries that do not advance (duplicates or overlaps) and the final one
                // at the string's end, so no break is ever appended after the last character.
                if (end <= cursor || end >= text.Length)
                    continue;
                output.Append(text, cursor, end - cursor);
                // A boundary next to a space, digit or Latin letter gets no ZERO WIDTH SPACE;
                // those already wrap or must not split. Example: in "กิน ข้าว" the boundary before
                // the space adds nothing.
                if (IsThai(text[end - 1]) && IsThai(text[end]))
                    output.Append(ZeroWidthSpace);
                cursor = end;
            }
            // Copies the tail after the last accepted boundary; with no accepted boundary this is
            // the whole string.
            output.Append(text, cursor, text.Length - cursor);
            return output.ToString();
        }
        catch
        {
            // CoreFoundation unavailable or the tokenizer refused the string. The text then
            // renders as-is.
            return text;
        }
    }

    /// <summary>Cached <see cref="InsertBreakOpportunities"/> for the display path where the input is a
    /// long-lived string.</summary>
    public static string ForDisplay(string text)
    {
        if (string.IsNullOrEmpty(text) || !ContainsThai(text))
            return text ?? string.Empty;

        // Keys compare ordinally, so strings differing only in normalization are cached
        // separately.
        if (DisplayCache.TryGetValue(text, out var cached))
            return cached;

        var inserted = InsertBreakOpportunities(text);
        // Clearing everything at the cap keeps memory bounded at 512 entries without tracking age;
        // after a clear, every string is recomputed once. Concurrent callers may both compute and
        // store the same value, which is harmless because the result is deterministic.
        if (DisplayCache.Count >= DisplayCacheLimit)
            DisplayCache.Clear();
        DisplayCache[text] = inserted;
        return inserted;
    }

    /// <summary>Removes every ZERO WIDTH SPACE so a wrapped copy compares equal to the original.</summary>
    public static string Strip(string text)
        => string.IsNullOrEmpty(text) ? text ?? string.Empty : text.Replace(ZeroWidthSpace.ToString(), string.Empty);

    public static bool ContainsThai(string text)
        => text.Any(IsThai);

    /// <summary>
    /// U+0E00..U+0E7F is the Thai Unicode block; Thai characters outside it do not count.
    /// </summary>
    private static bool IsThai(char c) => c >= '\u0E00' && c <= '\u0E7F';

    /// <summary>End offset (exclusive, UTF-16) of every token of <paramref name="text"/>.</summary>
    private static List<int> WordBoundaries(string text)
    {
        var offsets = new List<int>();
        var str = CFStringCreateWithCharacters(IntPtr.Zero, text, text.Length);
        if (str == IntPtr.Zero)
            return offsets;
        try
        {
            // The locale is created once and kept for the process lifetime; it is never released.
            // Two threads racing here can each create one, and one is then overwritten.
            if (_thaiLocale == IntPtr.Zero)
            {
                var tag = CFStringCreateWithCharacters(IntPtr.Zero, "th", 2);
                _thaiLocale = CFLocaleCreate(IntPtr.Zero, tag);
                CFRelease(tag);
            }

            var tokenizer = CFStringTokenizerCreate(
                IntPtr.Zero, str, new CFRange { Location = 0, Length = text.Length }, WordBoundary, _thaiLocale);
            if (tokenizer == IntPtr.Zero)
                return offsets;
            try
            {
                while (CFStringTokenizerAdvanceToNextToken(tokenizer) != 0)
                {
                    var range = CFStringTokenizerGetCurrentTokenRange(tokenizer);
                    // Only end offsets are kept; starts are implied by the previous end. Ranges
                    // are UTF-16 units, matching C# string indexing.
                    offsets.Add((int)(range.Location + range.Length));
                }
            }
            finally { CFRelease(tokenizer); }
        }
        finally { CFRelease(str); }
        return offsets;
    }
}
