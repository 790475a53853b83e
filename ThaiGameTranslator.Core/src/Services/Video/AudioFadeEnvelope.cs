/*
 * Gives the source audio's volume envelope from time-sorted fade points joined by straight lines.
 * It returns either a value at one second or a nested if(lt(t,…)) expression of t. BurnRequest
 * carries the paths, source and export settings and audio levels for burning subtitles into a
 * video.
 */
using System.Globalization;
using System.Text;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>เส้นระดับเสียงต้นฉบับจากจุดเฟด เชื่อมระหว่างจุดแบบเส้นตรง</summary>
public static class AudioFadeEnvelope
{
    public const double MaxVolume = 2.0;

    public static double ValueAt(IReadOnlyList<AudioFadePoint> points, double sec)
    {
        // No points means unchanged volume, 1.0.
        if (points.Count == 0) return 1.0;
        var pts = Sorted(points);
        // Outside the span of the points, the nearest end point's volume holds flat.
        if (sec <= pts[0].Sec) return pts[0].Volume;
        if (sec >= pts[^1].Sec) return pts[^1].Volume;
        for (int i = 1; i < pts.Count; i++)
        {
            var p0 = pts[i - 1]; var p1 = pts[i];
            if (sec > p1.Sec) continue;
            var span = p1.Sec - p0.Sec;
            // Two points at the same second make a step; the one later in the sorted order wins,
            // and OrderBy keeps input order for equal times.
            if (span <= 1e-9) return p1.Volume;
            // Example: points (0 s, 1.0) and (2 s, 0.0) at 1 s give k = 0.5 and volume 0.5.
            var k = (sec - p0.Sec) / span;
            return p0.Volume + (p1.Volume - p0.Volume) * k;
        }
        return pts[^1].Volume;
    }

    public static string? FilterExpression(IReadOnlyList<AudioFadePoint> points, double shiftSec = 0)
    {
        if (points.Count == 0) return null;
        // Times are shifted back by shiftSec and held at 0 or above, and volumes are clamped to
        // 0–MaxVolume; ValueAt does neither.
        var pts = Sorted(points).Select(p => new AudioFadePoint
        {
            Sec = Math.Max(0, p.Sec - shiftSec),
            Volume = Math.Clamp(p.Volume, 0, MaxVolume)
        }).ToList();
        // Null means no volume change is needed, here when every point is within 0.001 of 1.
        if (pts.All(p => Math.Abs(p.Volume - 1.0) < 0.001)) return null;
        if (pts.Count == 1) return N(pts[0].Volume);

        // The expression is built from the last segment outwards, each step putting the rest in
        // the else branch; (0,1),(2,0) gives if(lt(t,2),(1+(-1)*(t-0)/2),0), which the return
        // wraps in if(lt(t,0),1,…).
        var expr = new StringBuilder(N(pts[^1].Volume));
        for (int i = pts.Count - 1; i >= 1; i--)
        {
            var p0 = pts[i - 1];
            var p1 = pts[i];
            var span = p1.Sec - p0.Sec;
            string seg = span <= 1e-9
                ? N(p1.Volume)
                : $"({N(p0.Volume)}+({N(p1.Volume - p0.Volume)})*(t-{N(p0.Sec)})/{N(span)})";
            expr = new StringBuilder($"if(lt(t,{N(p1.Sec)}),{seg},{expr})");
        }
        return $"if(lt(t,{N(pts[0].Sec)}),{N(pts[0].Volume)},{expr})";
    }

    private static List<AudioFadePoint> Sorted(IReadOnlyList<AudioFadePoint> points) =>
        points.OrderBy(p => p.Sec).ToList();

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark, so no comma clashes with the commas
    /// between arguments; at most four decimals are kept.
    /// </summary>
    private static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
}

/// <summary>คำขอเผาซับไตเติลลงวิดีโอ</summary>
public sealed class BurnRequest
{
    /// <summary>
    /// Required members must be set in the object initializer, or the compiler rejects the
    /// construction.
    /// </summary>
    public required string SourcePath { get; init; }
    public required string AssPath { get; init; }
    public required string OutputPath { get; init; }
    public required VideoSourceInfo Source { get; init; }
    public required VideoExportSpec Spec { get; init; }
    public string? WatermarkPngPath { get; init; }
    public string? FontsDir { get; init; }
    public string? MaskPath { get; init; }
    public VideoBackgroundMode Background { get; init; }

    /// <summary>เสียงพากย์ (ช่วงเลือก/อัดแทน) ว่าง = ใช้เสียงต้นฉบับ</summary>
    public IReadOnlyList<VoiceClip> VoiceClips { get; init; } = Array.Empty<VoiceClip>();

    /// <summary>ระดับเสียงต้นฉบับ 0–2 (1 = แบบเดิม)</summary>
    public double OriginalAudioVolume { get; init; } = 1.0;

    /// <summary>ช่วงระดับเสียงของเสียงต้นฉบับ</summary>
    public IReadOnlyList<AudioRegion> OriginalAudioRegions { get; init; } = Array.Empty<AudioRegion>();

    /// <summary>จุดเฟดระดับเสียงของเสียงต้นฉบับ</summary>
    public IReadOnlyList<AudioFadePoint> OriginalAudioFade { get; init; } = Array.Empty<AudioFadePoint>();

    public int Crf { get; init; } = 20;
    public string Preset { get; init; } = "veryfast";
    public double MaskFeatherSigma { get; init; } = 2.0;

    public bool TextBehind { get; init; } = true;
}
