/*
 * Keeps the source audio as back-to-back volume regions from 0 to the clip length, editing the
 * caller's list in place. SplitAt and MergeWithNext call Ensure so the chain stays gap-free after
 * each edit.
 */
namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>
/// แบ่งเสียงต้นฉบับเป็นช่วงต่อเนื่อง แต่ละช่วงมีระดับเสียงของตัวเอง
/// </summary>
public static class AudioRegionEditor
{
    public const double MinRegionSec = 0.05;

    /// <summary>เรียงช่วงให้ต่อกันครอบคลุมตั้งแต่ 0 ถึงความยาวคลิป</summary>
    public static List<AudioRegion> Ensure(List<AudioRegion> regions, double clipDurationSec)
    {
        if (clipDurationSec <= 0) return regions;
        if (regions.Count == 0)
        {
            regions.Add(new AudioRegion { StartSec = 0, EndSec = clipDurationSec, Volume = 1.0 });
            return regions;
        }
        // After sorting, each start snaps to the previous end, so gaps close and only the inner
        // regions' end times come from the input.
        regions.Sort((a, b) => a.StartSec.CompareTo(b.StartSec));
        regions[0].StartSec = 0;
        for (int i = 1; i < regions.Count; i++)
            regions[i].StartSec = regions[i - 1].EndSec;
        regions[^1].EndSec = clipDurationSec;
        return regions;
    }

    /// <summary>แยกช่วงที่เวลาที่กำหนด คืนดัชนีช่วงใหม่ หรือ -1 ถ้าแยกไม่ได้</summary>
    public static int SplitAt(List<AudioRegion> regions, double atSec, double clipDurationSec)
    {
        Ensure(regions, clipDurationSec);
        for (int i = 0; i < regions.Count; i++)
        {
            var r = regions[i];
            // A split must land more than MinRegionSec inside a region. For 0–10 s, splitting at 4
            // gives 0–4 and 4–10 with the same volume and returns 1; at 0.03 it returns -1.
            if (atSec <= r.StartSec + MinRegionSec || atSec >= r.EndSec - MinRegionSec)
                continue;
            var second = new AudioRegion { StartSec = atSec, EndSec = r.EndSec, Volume = r.Volume };
            r.EndSec = atSec;
            regions.Insert(i + 1, second);
            return i + 1;
        }
        return -1;
    }

    public static int MergeWithNext(List<AudioRegion> regions, int index, double clipDurationSec)
    {
        if (regions.Count <= 1 || index < 0 || index >= regions.Count) return index;
        // The last region merges with the one before it instead, and the merged region keeps the
        // earlier volume.
        if (index == regions.Count - 1) index--;
        regions[index].EndSec = regions[index + 1].EndSec;
        regions.RemoveAt(index + 1);
        Ensure(regions, clipDurationSec);
        return index;
    }

    /// <summary>
    /// Ranges are half-open, so the clip's end time matches no region and EffectiveVolume then uses
    /// 1.0; for example, base 0.8 × region 0.5 = 0.4.
    /// </summary>
    public static AudioRegion? At(IReadOnlyList<AudioRegion> regions, double sec) =>
        regions.FirstOrDefault(r => sec >= r.StartSec && sec < r.EndSec);

    public static double EffectiveVolume(double baseVolume, AudioRegion? region) =>
        baseVolume * (region?.Volume ?? 1.0);
}
