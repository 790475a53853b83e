using System;
using System.Collections.Concurrent;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>
/// Colour/shadow constants mirroring the Windows overlays' visual language, PLUS the font
/// policy that makes Thai legible on macOS.
///
/// <see cref="ResolveFont(string)"/> keeps the requested order but drops Windows-only families
/// and families THIS machine does not have, then appends the Apple Thai stack. Ask for
/// Leelawadee UI and you get Thonburi; ask for Leelawadee UI *plus* an installed Latin font and
/// you get that font first and the Apple Thai stack after it.
///
/// The decision is by family NAME, not by glyph coverage: a family either exists in the system
/// or it does not.
/// </summary>
public static class OverlayTheme
{
    /// <summary>
    /// Windows font families that are dropped from a requested stack; the Apple Thai stack
    /// takes their place.
    /// </summary>
    private static readonly string[] WindowsOnlyFamilies =
    {
        "Leelawadee UI", "Leelawadee", "Segoe UI", "Tahoma", "Microsoft Sans Serif",
        "Cordia New", "Angsana New",
    };

    /// <summary>
    /// Cache keyed case-insensitively, so "thonburi" and "Thonburi" share one lookup; concurrent so
    /// resolving from several threads is allowed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Installed =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Apple's Thai-capable families, in order of preference.
    /// </summary>
    public const string MacThaiFallback = "Thonburi, Sukhumvit Set, Ayuthaya";

    /// <summary>
    /// Builds the <see cref="FontFamily"/> for <paramref name="requested"/>: each name the
    /// machine has is kept in its given order, names it lacks (Windows fonts, stray family
    /// names) are dropped, and the Apple Thai stack is appended. Never empty — with the list
    /// exhausted the Apple Thai stack alone is used.
    /// </summary>
    public static FontFamily ResolveFont(string? requested)
    {
        // A null or blank request yields an empty list here, which falls through to the Apple Thai
        // stack alone.
        var have = (requested ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(n => !WindowsOnlyFamilies.Contains(n, StringComparer.OrdinalIgnoreCase))
            .Where(IsInstalled)
            .ToList();
        // The Apple Thai stack is always appended last, so Thai glyphs still have a source even
        // when every kept family lacks them.
        var stack = have.Count == 0 ? MacThaiFallback : string.Join(", ", have) + ", " + MacThaiFallback;
        return new FontFamily(stack);
    }

    private static bool IsInstalled(string family)
    {
        // Each family is looked up once and cached for the process.
        return Installed.GetOrAdd(family, static name =>
        {
            // A failed lookup is cached as false too, so a family missed before the font manager
            // exists stays dropped for the rest of the process.
            try
            {
                // Matches the family name only; a present family that lacks Thai glyphs still
                // counts as installed.
                return FontManager.Current.SystemFonts
                    .Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // No font manager yet (headless test host): treat the family as missing; the
                // Apple Thai stack still applies.
                return false;
            }
        });
    }

    /// <summary>
    /// Color.Parse throws on a malformed hex string, as do every helper below that parses one.
    /// </summary>
    public static Color C(string hex) => Color.Parse(hex);

    public static IBrush Solid(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>
    /// Points are relative to the brush target, so (0,0)-(1,1) runs corner to corner whatever the
    /// control size.
    /// </summary>
    public static LinearGradientBrush Linear(
        double x1, double y1, double x2, double y2,
        params (string Hex, double Offset)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(x1, y1, RelativeUnit.Relative),
            EndPoint = new RelativePoint(x2, y2, RelativeUnit.Relative),
        };
        // Stops are added in the given order; offsets are expected in 0..1.
        foreach (var (hex, offset) in stops)
            brush.GradientStops.Add(new GradientStop(Color.Parse(hex), offset));
        return brush;
    }

    /// <summary>Outer glow box-shadow, e.g. Glow("#106D28D9", 14, 0.31).</summary>
    public static BoxShadows Glow(string rgb, double blur, double opacity)
    {
        var color = Color.Parse(rgb);
        // The hex colour's own alpha is discarded and replaced by the opacity, e.g. 0.31 * 255 =
        // 79.05, rounded to 79; values outside 0..1 clamp to 0 or 255.
        var alpha = (byte)Math.Clamp(Math.Round(opacity * 255), 0, 255);
        return new BoxShadows(new BoxShadow
        {
            OffsetX = 0,
            OffsetY = 0,
            Blur = blur,
            Spread = 0,
            Color = Color.FromArgb(alpha, color.R, color.G, color.B),
        });
    }

    /// <summary>CSS text-shadow "rgb opacity 0 0 blur" as a centred drop shadow.</summary>
    public static DropShadowEffect TextGlow(string rgb, double blur, double opacity) => new()
    {
        OffsetX = 0,
        OffsetY = 0,
        BlurRadius = blur,
        Color = Color.Parse(rgb),
        Opacity = opacity,
    };

    // ---- OCR box palette (Windows OcrBoxWindow) ----
    public static IBrush OcrOuterBorder => Linear(0, 0, 1, 1,
        ("#CCEAF6FF", 0), ("#883B82F6", 0.5), ("#CCEAF6FF", 1));

    /// <summary>
    /// Each property get builds a new brush, so callers do not share one mutable instance.
    /// </summary>
    public static IBrush OcrInnerBackground => Linear(0, 0, 0, 1,
        ("#F50A1B36", 0), ("#F8071229", 0.5), ("#F5081530", 1));

    public static IBrush OcrTopAccent => Linear(0, 0, 1, 0,
        ("#003B82F6", 0), ("#FF7DD3FC", 0.5), ("#003B82F6", 1));

    // ---- Speech box shares the same visual language ----
    public static IBrush SpeechInnerBackground => OcrInnerBackground;
    /// <summary>
    /// Returns the same fresh OCR brush, so changing the OCR palette changes the speech box too.
    /// </summary>
    public static IBrush SpeechOuterBorder => OcrOuterBorder;

    // ---- Game subtitle overlay ----
    public static IBrush GameSubtitleBackground => Linear(0, 0, 0, 1,
        ("#F2050912", 0), ("#F5060A14", 1));

    /// <summary>Accent colour for the corner brackets.</summary>
    public const string CornerAccent = "#CC7DD3FC";
}
