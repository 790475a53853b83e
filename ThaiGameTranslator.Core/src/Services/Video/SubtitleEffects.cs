namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>
/// Visual state of a whole TEXT CUE at a time t: alpha, vertical offset and
/// scale. Shared by the subtitle renderers so they can never drift apart.
/// </summary>
public readonly record struct CueVisual(double Alpha, double OffsetY, double ScaleX, double ScaleY)
{
    public static readonly CueVisual Plain = new(1, 0, 1, 1);
}

/// <summary>
/// Visual state of the CURRENT WORD at a time t: opacity/scale/colour-fill/
/// box/glow. The karaoke/typewriter fill is a progress value, not a yes/no.
/// </summary>
public readonly record struct WordVisual(
    double Alpha,       // 0..1 character opacity
    double Scale,       // multiplier, 1 = no change
    double Fill,        // 0..1 progress across the word (karaoke sweep)
    bool Active,        // word highlight on
    double BoxAlpha,    // 0..1 highlight-box strength
    double Glow)        // 0..1 outer halo strength
{
    public static readonly WordVisual Plain = new(1, 1, 0, false, 0, 0);
}

/// <summary>
/// Time-domain evaluation of the subtitle effect library. Pure
/// (no drawing, no shared state) — the constants live in
/// <see cref="SubtitleEffectTiming"/> so all renderers stay on the same
/// numbers.
/// </summary>
public static class SubtitleEffectEvaluator
{
    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    private static double EaseOut(double t)
    {
        t = Clamp01(t);
        return 1 - (1 - t) * (1 - t);
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * Clamp01(t);

    /// <summary>
    /// Whole-cue visual for the whole-cue animations only (FadeIn / SlideUp
    /// / BounceDown). Anything else returns <see cref="CueVisual.Plain"/>
    /// — the word animations act per word, not per cue.
    /// </summary>
    public static CueVisual EvaluateCue(SubtitleStyle style, SubtitleCue cue, double tSec)
    {
        var elapsedMs = (tSec - cue.StartSec) * 1000;
        double anim = SubtitleEffectTiming.AnimMs(style.Speed);
        var durMs = cue.DurationSec * 1000;

        switch (style.Animation)
        {
            case SubtitleAnimation.FadeIn:
            {
                // In a cue shorter than two AnimMs, the fade-in branch wins until elapsed reaches
                // anim, so the fade-out starts late and the alpha can jump. Clamp01 bounds the
                // result to 0..1.
                var alpha = elapsedMs < anim ? elapsedMs / anim
                    : (durMs - elapsedMs) < anim ? (durMs - elapsedMs) / anim : 1;
                return new(Clamp01(alpha), 0, 1, 1);
            }
            case SubtitleAnimation.SlideUp:
            {
                // The offset eases out, but alpha rises linearly over the same span. Before the
                // cue starts, both clamp, giving the full 40px offset and alpha 0.
                var e = EaseOut(elapsedMs / anim);
                var offset = SubtitleEffectTiming.SlideUpPx * (1 - e);
                return new(Clamp01(elapsedMs / anim), offset, 1, 1);
            }
            case SubtitleAnimation.BounceDown:
            {
                var drop = anim;
                // With normal speed (250ms), the drop lasts 0–250ms, the squash runs to 375ms and
                // the settle to 500ms. Both squash phases are at least 60ms.
                var rise = anim + Math.Max(60, anim / 2);
                var settle = rise + Math.Max(60, anim / 2);
                if (elapsedMs < drop)
                    return new(1, -SubtitleEffectTiming.BounceDropPx * (1 - elapsedMs / drop), 1, 1);
                if (elapsedMs < rise)
                {
                    var t = (elapsedMs - drop) / (rise - drop);
                    return new(1, 0, Lerp(1, SubtitleEffectTiming.BounceSquashX, t), Lerp(1, SubtitleEffectTiming.BounceSquashY, t));
                }
                if (elapsedMs < settle)
                {
                    var t = (elapsedMs - rise) / (settle - rise);
                    return new(1, 0, Lerp(SubtitleEffectTiming.BounceSquashX, 1, t), Lerp(SubtitleEffectTiming.BounceSquashY, 1, t));
                }
                return CueVisual.Plain;
            }
            default:
                return CueVisual.Plain;
        }
    }

    /// <summary>
    /// Visual state of one word given its cue's timing. Word animations
    /// only kick in for wordwise styles (<see cref="SubtitleStyle.IsWordwise"/>);
    /// otherwise the word is left plain and the cue-level
    /// <see cref="EvaluateCue"/> result is used instead.
    /// </summary>
    public static WordVisual EvaluateWord(SubtitleStyle style, SubtitleCue cue, SubtitleWord word, double tSec)
    {
        if (!style.IsWordwise)
            return WordVisual.Plain;

        var activeStart = word.StartSec;
        var activeEnd = word.EndSec;
        // The 1ms floor keeps the fill division finite for zero-length words.
        var wordDur = Math.Max(0.001, activeEnd - activeStart);
        var active = tSec >= activeStart && tSec < activeEnd;
        var beyond = tSec >= activeEnd;
        var riseS = SubtitleEffectTiming.RiseMs(style.Speed) / 1000.0;
        var fallS = SubtitleEffectTiming.FallMs(style.Speed) / 1000.0;

        // The rise eases in over RiseMs and the fall decays linearly over FallMs after the word
        // ends. With Normal, that is 125ms and 83ms.
        double activeK = tSec < activeStart ? 0
            : tSec < activeStart + riseS ? EaseOut((tSec - activeStart) / riseS)
            : tSec < activeEnd ? 1
            : tSec < activeEnd + fallS ? 1 - (tSec - activeEnd) / fallS
            : 0;
        activeK = Clamp01(activeK);

        var highlightScale = 1 + (style.HighlightScale - 1) * activeK;
        var box = style.HighlightBox ? activeK : 0;
        var glow = style.Animation == SubtitleAnimation.Glow ? activeK : 0;

        switch (style.Animation)
        {
            case SubtitleAnimation.KaraokeSweep:
            case SubtitleAnimation.Typewriter:
            {
                var fill = beyond ? 1.0 : active ? Clamp01((tSec - activeStart) / wordDur) : 0;
                // Only Typewriter hides words that haven't started, and KaraokeSweep shows them
                // unfilled.
                var visible = !(style.Animation == SubtitleAnimation.Typewriter && tSec < activeStart);
                return new(visible ? 1 : 0, highlightScale, fill, active, box, glow);
            }
            case SubtitleAnimation.WordHighlight:
                return new(1, highlightScale, active ? 1 : 0, active, box, glow);
            case SubtitleAnimation.Glow:
                return new(1, highlightScale, style.HighlightBox && active ? 1 : 0, active, box, glow);
            case SubtitleAnimation.WordPop:
            {
                var popMs = SubtitleEffectTiming.AnimMs(style.Speed) / 1000.0;
                // The settle lasts half the pop duration, with a floor of 60ms. With Normal, that
                // is 250ms of growth from 0.7 to 1.18, then 125ms back to 1.
                var settle = Math.Max(0.06, popMs / 2);
                if (tSec < activeStart)
                    return new(0, SubtitleEffectTiming.PopStartScale, 0, false, 0, 0);
                var t = tSec - activeStart;
                var scale = t < popMs ? Lerp(SubtitleEffectTiming.PopStartScale, SubtitleEffectTiming.PopPeakScale, t / popMs)
                    : t < popMs + settle ? Lerp(SubtitleEffectTiming.PopPeakScale, 1, (t - popMs) / settle)
                    : 1;
                return new(1, scale, active ? 1 : 0, active, box, glow);
            }
            case SubtitleAnimation.SpringPop:
            {
                if (tSec < activeStart)
                    return new(0, SubtitleEffectTiming.SpringScales[0], 0, false, 0, 0);
                var punchS = SubtitleEffectTiming.AnimMs(style.Speed) / 1000.0;
                var t = tSec - activeStart;
                // The scale defaults to the tail value 1.0 and is used once all phases have
                // elapsed. SpringScales must hold one more entry than SpringPhases, because phase
                // i reads SpringScales[i + 1].
                var springScale = SubtitleEffectTiming.SpringScales[^1];
                double cursor = 0;
                for (var i = 0; i < SubtitleEffectTiming.SpringPhases.Length; i++)
                {
                    // With Normal (250ms), the phases last 125, 87.5, 75 and 62.5ms, so the spring
                    // settles 350ms after the word starts.
                    var phaseLen = punchS * SubtitleEffectTiming.SpringPhases[i];
                    if (t < cursor + phaseLen)
                    {
                        springScale = Lerp(SubtitleEffectTiming.SpringScales[i], SubtitleEffectTiming.SpringScales[i + 1], (t - cursor) / phaseLen);
                        break;
                    }
                    cursor += phaseLen;
                }
                return new(1, springScale, active ? 1 : 0, active, box, glow);
            }
            default:
                return WordVisual.Plain;
        }
    }
}
