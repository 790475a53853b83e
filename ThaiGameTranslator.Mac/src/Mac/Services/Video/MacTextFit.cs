using Avalonia;
using Avalonia.Media;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Views.Video;

namespace ThaiGameTranslator.Mac.Services.Video;

/// <summary>
/// Measures how wide the resolved subtitle font actually draws a character, for Thai
/// and for Latin text, relative to the font size.
///
/// The sample strings are laid out at the size libass uses for the typeface (font size
/// divided by the libass spacing of <see cref="SubtitleOverlayScene.LibassFit"/>), and
/// the measured width is divided by the visual character count and the font size.
/// A result outside a sane range, or any failure, falls back to the core advance 0.45.
/// Results are cached per family, weight and slant.
/// </summary>
public static class MacTextFit
{
    private const string ThaiSample = "สวัสดีครับวันนี้เราจะมาทดสอบการแปลวีดีโอระบบถอดเสียงภาษาไทยทำงานได้ดีมากขอบคุณที่รับชม";
    private const string LatinSample = "Today we are testing the video translation feature and the weather is very nice";

    private static readonly Dictionary<string, (double Thai, double Latin)> Cache = new();

    /// <summary>
    /// Results are cached per family, weight and slant only, so a size change reuses the entry; the
    /// dictionary has no lock, so calls are expected from one thread.
    /// </summary>
    public static (double Thai, double Latin) GlyphFactors(SubtitleStyle style)
    {
        var key = $"{style.FontFamily}|{style.Bold}|{style.Italic}";
        if (Cache.TryGetValue(key, out var hit)) return hit;
        // 0.45 is the core advance per font-size unit; 0.455 in ForRender sits just above it so a
        // factor equal to the core never shrinks a style.
        double core = 0.45;
        var result = (core, core);
        try
        {
            var typeface = new Typeface(new FontFamily(style.FontFamily),
                style.Italic ? FontStyle.Italic : FontStyle.Normal,
                style.Bold ? FontWeight.Bold : FontWeight.Normal);
            var (spacing, _) = SubtitleOverlayScene.LibassFit(typeface);
            const double fontSize = 100;
            double Measure(string sample)
            {
                // Laid out at fontSize / spacing so the width matches what libass draws; with
                // spacing 1.25 the text is shaped at 80 while ratios stay relative to 100.
                var ft = new FormattedText(sample, new System.Globalization.CultureInfo("th-TH"), FlowDirection.LeftToRight, typeface, fontSize / spacing, Brushes.White);
                // Dividing by the visual length, not the UTF-16 length, keeps Thai combining marks
                // from lowering the per-character width; Math.Max guards an empty sample.
                double r = ft.WidthIncludingTrailingWhitespace / Math.Max(1, SubtitleCueBuilder.VisualLength(sample)) / fontSize;
                // Only a sane ratio is trusted, otherwise this script keeps its core.
                return double.IsFinite(r) && r is > 0.2 and < 1.5 ? r : core;
            }
            result = (Measure(ThaiSample), Measure(LatinSample));
        }
        catch (Exception)
        {
            // A font that cannot be resolved or shaped keeps the core for both scripts, and that
            // fallback is cached too.
            result = (core, core);
        }
        Cache[key] = result;
        return result;
    }

    /// <summary>
    /// Returns a style whose MaxCharsPerLine fits the safe area of an output of
    /// <paramref name="outW"/> x <paramref name="outH"/> (scaled to a 1080 px height)
    /// with the measured glyph width of the scripts the tracks actually contain.
    /// A style that already fits, or whose measured width is not above the core
    /// advance, is returned unchanged; otherwise a copy with a smaller budget
    /// (at least 8 chars) is returned.
    /// </summary>
    public static SubtitleStyle ForRender(SubtitleStyle style, int outW, int outH,
        IEnumerable<SubtitleTrack> tracks)
    {
        if (outW <= 0 || outH <= 0) return style;

        var (thaiF, latinF) = GlyphFactors(style);
        bool hasThai = false, hasLatin = false;
        foreach (var track in tracks)
            foreach (var c in track.Cues)
            {
                foreach (var ch in c.Text)
                    if (ch is >= '\u0E00' and <= '\u0E7F') hasThai = true;
                    else if (char.IsLetter(ch)) hasLatin = true;
                if (hasThai && hasLatin) break;
            }
        // A track with no letters at all counts as Latin, so the Latin factor still applies; mixed
        // text takes the wider of the two.
        double f = Math.Max(hasThai ? thaiF : 0, hasLatin || !hasThai ? latinF : 0);
        if (f <= 0.455) return style;

        // The width is rescaled to a 1080 px height, e.g. 1920x1080 gives 1920 and a 1080x1920
        // portrait output gives 608.
        int ps = (int)Math.Round(1080.0 * outW / outH);
        var (left, _, right, _) = style.SafeRect(ps, 1080);
        // With ps 1920, margins 60, a safe rect 1800 wide, FontSizePx 48 and f 0.6, the budget is
        // floor(1800 / 28.8) = 62.
        int fit = (int)Math.Floor(Math.Min(ps - 2.0 * style.MarginHorizontalPx, right - left) /
                                  Math.Max(1, style.FontSizePx * f));
        // Only a smaller budget than the wrapper's own fit causes a copy; the caller's style is
        // never mutated.
        if (fit >= SubtitleLineWrapper.FitCharsPerLine(style, ps)) return style;

        var copy = style.Clone();
        // Eight characters is the floor so a very narrow output still wraps into readable lines.
        copy.MaxCharsPerLine = Math.Max(8, fit);
        return copy;
    }
}
