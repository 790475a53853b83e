using Avalonia.Media;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>
/// Pick an installed Thai-capable font for the overlay so Thai is DRAWN correctly —
/// not just captured. The fallback is chosen as a ranked <b>preference</b> over this
/// machine's <b>actually installed, Thai-capable</b> families, and a saved setting is
/// resolved against that installed list. The last resort is <c>Thonburi</c>.
/// </summary>
public static class MacCaptureFonts
{
    /// <summary>The fallback family ties use — and the absolute last resort when nothing
    /// installed is Thai-capable.</summary>
    public const string DefaultFamily = "Thonburi";

    /// <summary>
    /// Thai-capable families, best overlay first. Every host's actually-installed list
    /// decides what is used, so a missing entry is skipped, never substituted.
    /// </summary>
    public static readonly string[] Preferred =
    [
        DefaultFamily, "Sukhumvit Set", "Noto Sans Thai", "Noto Sans Thai Looped", "Sarabun",
        "Leelawadee UI", "Ayuthaya", "Silom", "Krungthep", "Sathu", "Tahoma"
    ];

    /// <summary>Windows-only faces a saved setting may still name; on a host where they
    /// are not installed we fall back to the installed preference instead of shipping the
    /// unusable name.</summary>
    private static readonly HashSet<string> WindowsOnly = new(StringComparer.OrdinalIgnoreCase)
        { "Leelawadee UI", "Segoe UI", "Leelawadee", "Cordia New", "Angsana New", "Browallia New" };

    /// <summary>
    /// EVERY installed font family that has Thai glyphs. ORDER: the
    /// <see cref="Preferred"/> faces first as they are actually installed, then the rest of
    /// the installed Thai-capable families A→Z. Never empty: the last resort is
    /// <c>Thonburi</c>. Nothing changes the live overlay font here — this only reports what
    /// is selectable.
    /// </summary>
    public static IReadOnlyList<string> LoadThaiCapable(Action<string>? log = null)
    {
        // Collects names first so duplicates and ordering can be handled once after enumeration.
        var installed = new List<string>();
        try
        {
            foreach (var f in FontManager.Current.SystemFonts)
            {
                var name = f.Name;
                // Families whose names start with a dot are skipped, along with blank names.
                if (string.IsNullOrWhiteSpace(name) || name.StartsWith('.')) continue;
                if (HasThai(name)) installed.Add(name);
            }
        }
        catch (Exception ex)
        {
            // A failed enumeration is only logged; the list below still ends non-empty through the
            // default.
            log?.Invoke("[mac-capture] font enumeration failed: " + ex.Message);
        }
        // Distinct plus case-insensitive sort gives the A to Z tail, e.g. "sarabun" and "Sarabun"
        // collapse to one entry.
        installed = installed.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        // Keeps Preferred order but only for installed faces, e.g. only Thonburi and Sathu
        // installed gives [Thonburi, Sathu].
        var preferred = Preferred.Where(p => installed.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
        // The rest are appended without repeating any preferred face.
        var combined = preferred.Concat(installed.Where(s => !preferred.Contains(
            s, StringComparer.OrdinalIgnoreCase))).ToList();
        // Guarantees a non-empty result even when no installed family passed the Thai check.
        if (combined.Count == 0) combined.Add(DefaultFamily);
        log?.Invoke($"[mac-capture] fonts: thai-capable={combined.Count} " +
                     $"preferred=[{string.Join(", ", preferred)}]");
        return combined;
    }

    /// <summary>
    /// Resolve a saved caption font against the LIVE installed list <paramref name="available"/>.
    /// Returns the exact installed name — or, when the saved family is empty or a
    /// Windows-only face that is NOT installed here, <c>Thonburi</c> if installed, else the
    /// first installed face.
    /// </summary>
    public static string Resolve(string? saved, IReadOnlyList<string> available)
    {
        // An exact case-insensitive match returns the installed spelling, not the saved one.
        if (!string.IsNullOrWhiteSpace(saved))
        {
            var installed = available.FirstOrDefault(f => string.Equals(f, saved, StringComparison.OrdinalIgnoreCase));
            if (installed != null) return installed;
        }
        // A saved Windows-only face no longer exists here; an empty family must not stay
        // empty. Use the known-good last resort, then any installed face.
        if (saved != null && WindowsOnly.Contains(saved) || string.IsNullOrWhiteSpace(saved))
        {
            // Thonburi is tried by name within the available list before falling back to its first
            // entry.
            var fallback = available.FirstOrDefault(f => string.Equals(f, "Thonburi", StringComparison.OrdinalIgnoreCase));
            // DefaultFamily is returned only when available is empty.
            return fallback ?? available.FirstOrDefault() ?? DefaultFamily;
        }
        // A non-empty saved family that is neither installed nor Windows-only: still pick an
        // installed Thai-capable face rather than returning an unknown string.
        return available.FirstOrDefault() ?? DefaultFamily;
    }

    /// <summary>
    /// A family counts as Thai-capable only if it maps both a Thai consonant and a tone mark to
    /// real glyphs.
    /// </summary>
    private static bool HasThai(string family)
    {
        try
        {
            var wanted = new Typeface(family);
            if (!FontManager.Current.TryGetGlyphTypeface(wanted, out var g)) return false;
            // Glyph index 0 is the missing-glyph box, so a zero index is treated as unsupported.
            return g.TryGetGlyph('ก', out var k) && k != 0 && g.TryGetGlyph('\u0E48', out var m) && m != 0;
        }
        catch { return false; }
    }
}
