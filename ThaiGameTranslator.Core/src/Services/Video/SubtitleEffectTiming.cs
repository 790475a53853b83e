namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>
/// Framework-free timing constants and formulas shared by the subtitle
/// renderers, so every renderer animates off the same formulas and named
/// constants.
/// </summary>
public static class SubtitleEffectTiming
{
    /// <summary>Pop overshoots to 118% then eases down.</summary>
    public const double PopPeakScale = 1.18;

    /// <summary>Pop starts at 70% size.</summary>
    public const double PopStartScale = 0.7;

    /// <summary>Narration glow: an extra stroke width.</summary>
    public const double GlowExtraBorderPx = 5.0;

    /// <summary>Narration glow: outer blur radius.</summary>
    public const double GlowBlurPx = 5.0;

    /// <summary>Narration highlight-box padding around the active word, per
    /// side, scaled at render time.</summary>
    public const double HighlightBoxPaddingPx = 12.0;

    /// <summary>BounceDown: drops from 120px above to settle, with a
    /// squash-and-stretch pass at the end.</summary>
    public const double BounceDropPx = 120.0;

    /// <summary>BounceDown horizontal squash magnitude before settling back to 1.0.</summary>
    public const double BounceSquashX = 1.08;

    /// <summary>BounceDown vertical squash magnitude before settling back to 1.0.</summary>
    public const double BounceSquashY = 0.88;

    /// <summary>SlideUp: translates 40px while fading in.</summary>
    public const double SlideUpPx = 40.0;

    /// <summary>AnimationSpeed durations in milliseconds (fast / normal / slow).</summary>
    public static int AnimMs(AnimationSpeed speed) => speed switch
    {
        AnimationSpeed.Slow => 400,
        AnimationSpeed.Fast => 150,
        _ => 250,
    };

    /// <summary>Per-word rise (fade/scale in) duration, half of AnimMs.</summary>
    public static int RiseMs(AnimationSpeed speed) => Math.Max(60, AnimMs(speed) / 2);

    /// <summary>Per-word fall (highlight decay / word pop) duration, one third of AnimMs.</summary>
    public static int FallMs(AnimationSpeed speed) => Math.Max(60, AnimMs(speed) / 3);

    /// <summary>SpringPop's spring curve: the scale at each phase boundary.
    /// The last element doubles as the tail value (scale 1 once every phase
    /// elapsed).</summary>
    public static readonly double[] SpringScales = [0.6, 1.15, 0.94, 1.02, 1.0];

    /// <summary>SpringPop's per-segment phase durations, as a fraction of AnimMs.</summary>
    public static readonly double[] SpringPhases = [0.50, 0.35, 0.30, 0.25];

}
